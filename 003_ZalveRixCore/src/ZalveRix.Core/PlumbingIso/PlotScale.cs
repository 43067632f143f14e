using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Ribbon;
using Align = ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// One of the sheet's plot scales (2.2): a name to show and pick, and the
    /// only number the writer needs, model inches per paper inch.
    /// </summary>
    public sealed class PlotScale
    {
        /// <summary>
        /// Scales are built only inside this assembly, such as the fixed list below.
        /// </summary>
        internal PlotScale(string name, double modelInchesPerPaperInch)
        {
            Name = name;
            // Example: 1/4" = 1'-0" is 12 / 0.25 = 48.
            ModelInchesPerPaperInch = modelInchesPerPaperInch;
        }

        public string Name { get; }
        public double ModelInchesPerPaperInch { get; }
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The dialog's label fields (2.5), defaulted (2.9). Held as words in
    /// key/value text; the height is stored as a fraction so 1/8" cannot come
    /// back as 0.1249999999.
    /// </summary>
    public sealed class LabelStyle
    {
        /// <summary>
        /// These keys name the stored settings. Under a renamed key, values saved before are no
        /// longer read.
        /// </summary>
        public const string FontKey = "isoFont";
        public const string HeightKey = "isoTextHeight";
        public const string UnderlineKey = "isoUnderlineFixtures";
        public const string DefaultFont = "Arial";
        public const double DefaultPrintedHeightIn = 0.125;

        public string Font { get; set; } = DefaultFont;
        public double PrintedHeightIn { get; set; } = DefaultPrintedHeightIn;
        public bool UnderlineFixtures { get; set; } = true;

        public static LabelStyle From(KeyValueText kv)
        {
            var style = new LabelStyle();
            if (kv == null) return style;
            string font = (kv.Get(FontKey) ?? string.Empty).Trim();
            // An empty font, or one over 64 characters, keeps the default.
            if (font.Length > 0 && font.Length <= 64) style.Font = font;
            // An unreadable or out-of-range height keeps the default.
            if (IsoLabels.ParseHeight(kv.Get(HeightKey)) is double h) style.PrintedHeightIn = h;
            string under = (kv.Get(UnderlineKey) ?? string.Empty).Trim();
            // An empty value keeps the default of on. Only "no", "0" or "false" turn it off; any
            // other text turns it on.
            if (under.Length > 0) style.UnderlineFixtures = !under.Equals("no", StringComparison.OrdinalIgnoreCase) && under != "0" && !under.Equals("false", StringComparison.OrdinalIgnoreCase);
            return style;
        }

        public void To(KeyValueText kv)
        {
            if (kv == null) throw new ArgumentNullException("kv");
            kv.Set(FontKey, string.IsNullOrWhiteSpace(Font) ? DefaultFont : Font.Trim());
            // Stored as a fraction where it can be, so 0.125 is saved as "1/8".
            kv.Set(HeightKey, IsoLabels.FormatHeight(PrintedHeightIn));
            kv.Set(UnderlineKey, UnderlineFixtures ? "yes" : "no");
        }
    }

    /// <summary>
    /// What the dialog's fields mean (2.2, 2.5, 2.9). One scale list and one
    /// printed-height range for both sheets: &quot;same dialog fields&quot; means same
    /// limits.
    /// </summary>
    public static class IsoLabels
    {
        /// <summary>
        /// The sheet's plot scales, fifteen of them (2.2). 1/4&quot; = 1'-0&quot; is the
        /// default.
        /// </summary>
        public static readonly IReadOnlyList<PlotScale> Scales = new[]
        {
            new PlotScale("1/8\" = 1'-0\"", 96d), new PlotScale("3/16\" = 1'-0\"", 64d),
            new PlotScale("1/4\" = 1'-0\"", 48d), new PlotScale("3/8\" = 1'-0\"", 32d),
            new PlotScale("1/2\" = 1'-0\"", 24d), new PlotScale("3/4\" = 1'-0\"", 16d),
            new PlotScale("1\" = 1'-0\"", 12d), new PlotScale("1-1/2\" = 1'-0\"", 8d),
            new PlotScale("3\" = 1'-0\"", 4d), new PlotScale("1\" = 10'", 120d),
            new PlotScale("1\" = 20'", 240d), new PlotScale("1\" = 30'", 360d),
            new PlotScale("1\" = 40'", 480d), new PlotScale("1\" = 50'", 600d),
            new PlotScale("1:1 (full size)", 1d),
        };

        /// <summary>
        /// This must equal one scale's name exactly. Scale falls back to it with First, which
        /// throws if nothing matches.
        /// </summary>
        public const string DefaultScaleName = "1/4\" = 1'-0\"";

        /// <summary>1/32&quot;: below this a printed label is a pixel.</summary>
        public const double MinHeightIn = 1.0 / 32.0;

        /// <summary>1&quot;: above this a label is a logo.</summary>
        public const double MaxHeightIn = 1.0;

        /// <summary>The MTEXT contents of an empty size marker: a non-breaking space.</summary>
        public const string EmptySizeContents = "\\~";

        /// <summary>
        /// The scale a name files as, ignoring spaces and case: &quot;1/4&quot;=1&apos;-0&quot; and
        /// &quot;1/4&quot; = 1&apos;-0&quot;&quot; are the same sheet (2.2). An unmatched name (written
        /// by a newer version) files as the default rather than refusing to draw.
        /// </summary>
        public static PlotScale Scale(string name)
        {
            string key = Squash(name);
            // Unmatched names, null included, fall back to the default scale.
            return Scales.FirstOrDefault(s => Squash(s.Name) == key) ?? Scales.First(s => s.Name == DefaultScaleName);
        }

        public static bool IsScale(string name)
        {
            return Scales.Any(s => Squash(s.Name) == Squash(name));
        }

        /// <summary>
        /// The character height a printed height is put down at (2.5): 0.125&quot;
        /// printed on a sheet at 1/4&quot; = 1&apos;-0&quot; puts down at six drawing inches,
        /// 48 times its printed size; the scale is the only place this number
        /// comes from.
        /// </summary>
        public static double DrawingHeight(double printedIn, PlotScale scale, double unitsPerFoot)
        {
            if (scale == null) throw new ArgumentNullException("scale");
            // A zero, negative or NaN scale is taken as inches.
            double upf = unitsPerFoot > 0 && !double.IsNaN(unitsPerFoot) ? unitsPerFoot : 12d;
            // 0.125 × 48 / 12 × 12 = 6 drawing inches; at 304.8 units per foot it is 152.4.
            return printedIn * scale.ModelInchesPerPaperInch / 12d * upf;
        }

        /// <summary>
        /// What the height field reads (2.9): inches, &quot;1/8&quot;, &quot;3/16&quot;, &quot;0.25&quot;, a bare
        /// number; null when it is not a height in range. Parsed, never trusted:
        /// the field has no validator and an empty one is normal, so every reader
        /// of it lands here.
        /// </summary>
        public static double? ParseHeight(string text)
        {
            // Drops a trailing inch mark or "in", so "1/8"" and "0.25 in" parse.
            string t = (text ?? string.Empty).Trim().TrimEnd('"').Trim();
            if (t.EndsWith("in", StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - 2).Trim();
            double value;
            Match m;
            // The mixed form goes first, since a whole fraction would not match it. "1 1/2" parses
            // to 1.5 and is then out of range.
            if ((m = Mixed.Match(t)).Success)
            {
                double den = double.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture);
                // A zero denominator returns null rather than an infinite height.
                if (den == 0d) return null;
                value = double.Parse(m.Groups["w"].Value, CultureInfo.InvariantCulture) + double.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) / den;
            }
            else if ((m = Fraction.Match(t)).Success)
            {
                double den = double.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture);
                if (den == 0d) return null;
                value = double.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) / den;
            }
            else if (!Regex.IsMatch(t, @"^\d*\.?\d+$") || !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return null;
            // The small tolerance keeps exact 1/32 and 1 inside the range.
            return value >= MinHeightIn - 1e-9 && value <= MaxHeightIn + 1e-9 ? value : (double?)null;
        }

        private static readonly Regex Mixed = new Regex(@"^(?<w>\d+)[ -](?<n>\d+)/(?<d>\d+)$", RegexOptions.CultureInvariant);
        private static readonly Regex Fraction = new Regex(@"^(?<n>\d+)/(?<d>\d+)$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The text the field shows (2.9): sixty-fourths that simplify into
        /// fractions, anything else in decimal inches.
        /// </summary>
        public static string FormatHeight(double inches)
        {
            double sixtyFourths = inches * 64d;
            // Only whole, positive sixty-fourths become fractions; zero and 0.1 (6.4/64) fall
            // through to decimals.
            if (Math.Abs(sixtyFourths - Math.Round(sixtyFourths)) < 1e-6 && Math.Round(sixtyFourths) > 0)
            {
                long n = (long)Math.Round(sixtyFourths);
                long d = 64;
                // Example: 0.1875 is 12/64, which reduces to 3/16. 1.0 is 64/64, which reduces to
                // "1".
                while (n % 2 == 0 && d > 1) { n /= 2; d /= 2; }
                return d == 1 ? n.ToString(CultureInfo.InvariantCulture) : n.ToString(CultureInfo.InvariantCulture) + "/" + d.ToString(CultureInfo.InvariantCulture);
            }
            // At most four decimals, with no trailing zeros.
            return inches.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The MTEXT a fixture label is written as (2.5): the fixture name,
        /// underlined by default — &quot;w/c&quot; must not read as &quot;w&quot; followed by an
        /// &quot;/&quot;. <c>\L</c> turns the underline on and <c>\l</c> off; nothing else in the
        /// string is a field, so the name's backslashes and braces are escaped.
        /// </summary>
        public static string MTextContents(string text, bool underline)
        {
            // Backslashes are escaped first, so the backslashes added for the braces are not
            // doubled.
            string body = (text ?? string.Empty).Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
            return underline ? "\\L" + body + "\\l" : body;
        }

        /// <summary>
        /// The size text written at a stack no fixture drains (3.17.14), one
        /// per system.
        /// </summary>
        public static string EmptySizeRoom(PipeSystem system)
        {
            switch (system)
            {
                case PipeSystem.Waste: return "2-1/2\"W";
                case PipeSystem.Vent: return "2-1/2\"V";
                case PipeSystem.ColdWater: return "2-1/2\"CW";
                case PipeSystem.HotWater: return "2-1/2\"HW";
                // Any other system gets the HWR text.
                default: return "2-1/2\"HWR";
            }
        }

        /// <summary>
        /// The margin of the empty-size highlight, in text heights.
        /// </summary>
        public const double EmptySizeHighlightH = 0.1;

        /// <summary>
        /// The rectangle &quot;Highlight empty sizes&quot; draws behind a marker text
        /// (3.17.14): the text's own box with a small margin, so the eye finds it
        /// first.
        /// </summary>
        public static Align.Vec[] EmptySizeHighlight(IsoTextItem t)
        {
            // The margin is a tenth of the text height.
            return t == null ? throw new ArgumentNullException("t") : IsoClashes.TextBox(t, EmptySizeHighlightH * t.Height);
        }

        private static string Squash(string s)
        {
            return Regex.Replace(s ?? string.Empty, @"\s+", string.Empty).ToUpperInvariant();
        }
    }
}
