/*
 * Classifies drawing blocks for duct work by breaking each block's name and layer into uppercase
 * alphanumeric words and matching them against fixed word sets, with size checks and nearby text
 * labels as further evidence. Nearby-text lookups convert foot distances into drawing units with
 * the units-per-foot value, falling back to 12 when that value is not positive, and keep only the
 * closest matching text outside the block. The remaining types are plain holders for outlet links,
 * dampers, polylines and report lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    public static class DuctOutlets
    {
        /// <summary>
        /// Distances here are in feet and are multiplied by units per foot before they are compared
        /// with drawing coordinates.
        /// </summary>
        public const double MaxOutletFt = 4.0;
        public const double ShortReachFt = 3.0;
        public const double RunOnReachFt = 2.0;
        public const double TagReachFt = 4.0;
        /// <summary>
        /// True when the block's name or layer holds a terminal word; otherwise a text within 2 ft
        /// whose first word is a terminal word also counts, e.g. a non-positive unitsPerFoot gives
        /// a reach of 2 × 12 = 24 units.
        /// </summary>
        public static bool IsTerminal(DuctInput input, DuctBlock block, double unitsPerFoot)
        {
            if (block == null) return false;
            if (Words(block.Name).Concat(DuctLayers.Words(block.Layer)).Any(TerminalWords.Contains)) return true;
            if (input == null) return false;
            var reach = RunOnReachFt * (unitsPerFoot > 0 ? unitsPerFoot : 12.0);
            return input.Texts.Any(t => block.Distance(t.At) <= reach && Words(t.Text).Take(1).Any(TerminalWords.Contains));
        }
        /// <summary>
        /// Null becomes an empty list; "sd-2 Diff" gives SD, 2, DIFF, so matching against the sets
        /// below is case-insensitive.
        /// </summary>
        static List<string> Words(string s) => Regex.Split((s ?? string.Empty).ToUpperInvariant(), "[^A-Z0-9]+").Where(w => w.Length > 0).ToList();
        /// <summary>
        /// Annotation words are tested before equipment words, so a block named "VAV TAG" is None,
        /// not Equipment. With 12 units per foot, a block wider or taller than 48 units (plus 1e-6
        /// slack) is rejected as too large for an outlet.
        /// </summary>
        public static DuctBlockKind Kind(DuctBlock block, double unitsPerFoot)
        {
            if (block == null) return DuctBlockKind.None;
            var words = Words(block.Name).Concat(DuctLayers.Words(block.Layer)).ToList();
            if (words.Any(AnnotationWords.Contains)) return DuctBlockKind.None;
            if (words.Any(EquipmentWords.Contains)) return DuctBlockKind.Equipment;
            var fts = unitsPerFoot > 0 ? unitsPerFoot : 12.0;
            var max = MaxOutletFt * fts + 1e-6;
            if (block.Max.X - block.Min.X > max || block.Max.Y - block.Min.Y > max) return DuctBlockKind.None;
            return DuctBlockKind.Outlet;
        }
        /// <summary>
        /// An outlet word in the name or layer is enough; otherwise any tag-like text within reach
        /// of the block counts.
        /// </summary>
        public static bool LooksLikeOutlet(DuctInput input, DuctBlock block)
        {
            if (block == null) return false;
            if (Words(block.Name).Concat(DuctLayers.Words(block.Layer)).Any(OutletWords.Contains)) return true;
            return input != null && TagIndex(input, block) >= 0;
        }
        /// <summary>
        /// A duct counts only if both ends lie in the block (with tolerance) and it is long enough
        /// to be more than a stray stub: with a largest side of 10 and tolerance 1, segments
        /// shorter than max(7.5, 3) = 7.5 are skipped.
        /// </summary>
        public static bool HoldsDuct(DuctBlock block, IEnumerable<(Vec A, Vec B)> ducts, double tolerance)
        {
            if (block == null || ducts == null) return false;
            var size = Math.Max(block.Max.X - block.Min.X, block.Max.Y - block.Min.Y);
            foreach (var duct in ducts)
            {
                var length = (duct.B - duct.A).Length;
                if (length < Math.Max(0.75 * size, 3 * tolerance)) continue;
                if (block.Contains(duct.A, tolerance) && block.Contains(duct.B, tolerance)) return true;
            }
            return false;
        }
        /// <summary>
        /// Return words are tested before exhaust words, and anything matching neither, including
        /// an empty layer, is Supply.
        /// </summary>
        public static DuctSystem SystemOf(string layer)
        {
            var words = DuctLayers.Words(layer);
            if (words.Any(x => x == "RETN" || x == "RETURN" || x == "RTRN" || x == "RA" || x == "RET")) return DuctSystem.Return;
            if (words.Any(x => x == "EXHS" || x == "EXHAUST" || x == "EXH" || x == "EA" || x == "EXHA")) return DuctSystem.Exhaust;
            return DuctSystem.Supply;
        }
        public static string Word(DuctBlock block)
            => Words(block?.Name).Concat(DuctLayers.Words(block?.Layer)).Any(GrilleWords.Contains) ? "grille" : "diffuser";
        /// <summary>
        /// Whitespace runs are collapsed and the text uppercased first, so "cd-1" and "SD   150"
        /// both match.
        /// </summary>
        public static bool LooksLikeTag(string text)
            => TagText.IsMatch(Regex.Replace(text ?? string.Empty, "\\s+", " ").Trim().ToUpperInvariant());
        /// <summary>
        /// Expects non-null input and block. Texts inside the block are skipped; each accepted text
        /// shrinks the reach to its distance, so the closest wins and, on equal distance, the later
        /// text replaces the earlier. Returns -1 when no tag lies within 4 ft.
        /// </summary>
        public static int TagIndex(DuctInput input, DuctBlock block)
        {
            var fts = input.UnitsPerFoot > 0 ? input.UnitsPerFoot : 12.0;
            int index = -1;
            var reach = TagReachFt * fts;
            for (int i = 0; i < input.Texts.Count; i++)
            {
                var t = input.Texts[i];
                if (!LooksLikeTag(t.Text) || block.Contains(t.At, 0)) continue;
                var distance = block.Distance(t.At);
                if (distance > reach) continue;
                reach = distance;
                index = i;
            }
            return index;
        }
        /// <summary>
        /// Uses the same nearest-within-reach scan as TagIndex. The airflow comes from group a
        /// ("150 CFM") or group b ("SD 150"); "A2 200" yields 200. Null when no such text is in
        /// reach.
        /// </summary>
        public static double? Cfm(DuctInput input, DuctBlock block)
        {
            if (input == null || block == null) return null;
            var fts = input.UnitsPerFoot > 0 ? input.UnitsPerFoot : 12.0;
            double? cfm = null;
            var reach = TagReachFt * fts;
            foreach (var t in input.Texts)
            {
                var text = Regex.Replace(t.Text ?? string.Empty, "\\s+", " ").Trim();
                var match = CfmText.Match(text);
                if (!match.Success || block.Contains(t.At, 0)) continue;
                var distance = block.Distance(t.At);
                if (distance > reach) continue;
                reach = distance;
                cfm = double.Parse(match.Groups["a"].Success ? match.Groups["a"].Value : match.Groups["b"].Value,
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            return cfm;
        }
        /// <summary>
        /// Only square-ish diffusers pass: 24 × 30 passes since 30 ≤ 36, while 24 × 40 fails; a
        /// zero-width or zero-height block never passes.
        /// </summary>
        public static bool IsCeilingDiffuser(DuctBlock block)
        {
            if (block == null || Word(block) != "diffuser") return false;
            var w = block.Max.X - block.Min.X;
            var h = block.Max.Y - block.Min.Y;
            return w > 0 && h > 0 && Math.Max(w, h) <= 1.5 * Math.Min(w, h);
        }
        /// <summary>
        /// Returns the nearest tag with whitespace collapsed and trimmed, or an empty string when
        /// TagIndex finds none.
        /// </summary>
        public static string Tag(DuctInput input, DuctBlock block)
        {
            var index = TagIndex(input, block);
            return index < 0 ? string.Empty : Regex.Replace(input.Texts[index].Text, "\\s+", " ").Trim();
        }
        /// <summary>
        /// Ordinal comparison is enough because Words already uppercases its output.
        /// </summary>
        static readonly HashSet<string> EquipmentWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "VAV", "FPB", "FPVAV", "BOX", "AHU", "RTU", "FCU", "FAN", "EF",
            "SF", "RF", "UNIT", "EQPM", "EQUIP", "EQUIPMENT", "CAV", "ERV",
            "HRV", "MAU", "DOAS", "HP", "CUH", "UH", "COIL", "HUMIDIFIER",
            "TERMINAL", "TU"
        };
        static readonly HashSet<string> AnnotationWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "TAG", "TAGS", "KEYNOTE", "KEY", "NOTE", "HEX", "SYMB", "ANNO", "TEXT", "IDEN",
            "TITLE", "NORTH", "ARROW", "SECTION", "DETAIL", "GRID", "BUBBLE", "DIM", "LEADER", "REV", "CLOUD"
        };
        static readonly HashSet<string> GrilleWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "GRILLE", "GRILL", "GRIL", "RG", "EG", "TG", "REG", "REGISTER", "RA", "EA", "RETURN", "EXHAUST", "EXH", "RETN", "EXHS"
        };
        static readonly HashSet<string> TerminalWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "VAV", "FPB", "FPVAV", "FPTU", "CAV", "VVT", "TERMINAL", "TU"
        };
        static readonly HashSet<string> OutletWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "DIFF", "DIFFUSER", "DIFFUSERS", "GRILLE", "GRILLES", "GRILL", "GRIL", "REG", "REGISTER",
            "CD", "SD", "RG", "EG", "TG", "SG", "LD", "SLOT", "LINEAR", "LOUVER",
            "AIR", "HVAC", "SA", "RA", "EA", "SUPPLY", "RETURN", "EXHAUST"
        };
        /// <summary>
        /// Accepts either a short letter code, optional digits, a space and then 2–5 digits or a
        /// dash ("SD 150", "RG -"), or a hyphenated form such as "CD-1" or "EG-12A".
        /// </summary>
        static readonly Regex TagText = new Regex("^(?:[A-Z]{1,3}[0-9]{0,2}\\s+(?:[0-9]{2,5}|[-–])|[A-Z]{1,3}-[0-9]{1,2}[A-Z]?)$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Group a covers a number followed by CFM and group b the code-plus-number form;
        /// IgnoreCase lets "cfm" match.
        /// </summary>
        static readonly Regex CfmText = new Regex("^(?:(?<a>[0-9]{2,5})\\s*CFM|[A-Z]{1,3}[0-9]{0,2}\\s+(?<b>[0-9]{2,5}))$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Every value is fixed at construction except ShortNeck, which only code in this assembly can
    /// set after the link is created.
    /// </summary>
    public sealed class DuctOutletLink
    {
        internal DuctOutletLink(DuctBlock outlet, string tag, DuctSystem system, bool flex, double flexLength,
                                bool damper, Vec end)
        { Outlet = outlet; Tag = tag; System = system; Flex = flex; FlexLength = flexLength; Damper = damper; End = end; }
        public DuctBlock Outlet { get; }
        public string Tag { get; }
        public DuctSystem System { get; }
        public bool Flex { get; }
        public double FlexLength { get; }
        public bool Damper { get; }
        public Vec End { get; }
        public bool ShortNeck { get; internal set; }
    }

    public readonly struct DuctDamper
    {
        public DuctDamper(Vec a, Vec b, Vec handle, double handleRadius, string layer)
        { A = a; B = b; Handle = handle; HandleRadius = handleRadius; Layer = layer; }
        public Vec A { get; }
        public Vec B { get; }
        public Vec Handle { get; }
        public double HandleRadius { get; }
        public string Layer { get; }
    }

    public sealed class DuctPolyline
    {
        /// <summary>
        /// A null point list becomes a new empty list and a null layer becomes an empty string, so
        /// readers need no null checks.
        /// </summary>
        public DuctPolyline(List<Vec> points, string layer, bool ribs = false) { Points = points ?? new List<Vec>(); Layer = layer ?? string.Empty; Ribs = ribs; }
        public List<Vec> Points { get; }
        public string Layer { get; }
        public bool Ribs { get; }
    }

    public sealed class DuctReportItem
    {
        /// <summary>
        /// Steps defaults to an empty array when null, and SwapRiseDrop defaults to -1 when not
        /// given.
        /// </summary>
        public DuctReportItem(string chip, bool warning, string text, Vec? zoomAt = null, double zoomSize = 0,
                               int swapRiseDrop = -1, DuctCheckRank rank = DuctCheckRank.Build,
                               IReadOnlyList<DuctReportStep> steps = null, bool stepsListed = false)
        { Rank = rank; Steps = steps ?? Array.Empty<DuctReportStep>(); StepsListed = stepsListed;
            Chip = chip; Warning = warning; Text = text; ZoomAt = zoomAt; ZoomSize = zoomSize; SwapRiseDrop = swapRiseDrop; }
        public string Chip { get; }
        public bool Warning { get; }
        public string Text { get; }
        public Vec? ZoomAt { get; }
        public double ZoomSize { get; }
        public int SwapRiseDrop { get; }
        public DuctCheckRank Rank { get; }
        public IReadOnlyList<DuctReportStep> Steps { get; }
        public bool StepsListed { get; }
    }
}
