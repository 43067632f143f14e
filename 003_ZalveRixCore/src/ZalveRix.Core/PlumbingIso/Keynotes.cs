using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Align = ZalveRix.Core.Align;
using Tags = ZalveRix.Core.RoomExposure.RoomTags;
using WallLayers = ZalveRix.Core.RoomExposure.WallLayers;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// The pure half of architectural keynotes (3.1.48). A keynote is a small
    /// bubble bearing a number that the sheet's notes list resolves — "8"
    /// becomes "CONTINUE TO CIVIL FOR CONTINUATION". This reads the numbers,
    /// the list's heading, what a note means, and the bubbles and leaders
    /// that mark the notes on the plan.
    /// </summary>
    public static class Keynotes
    {
        /// <summary>
        /// How far a marker's own numbering is trusted, in feet (3.1.49).
        /// </summary>
        public const double MarkerReachFt = 3d;

        /// <summary>
        /// The largest bubble radius searched around a number, in multiples of
        /// the number's text height.
        /// </summary>
        public const double MaxBubbleTextHeights = 3d;

        /// <summary>
        /// One or two digits and at most one trailing letter, any case: "5", "12" and "3a" pass,
        /// while "123" and "5AB" do not.
        /// </summary>
        private static readonly Regex NumberShape = new Regex(@"^[0-9]{1,2}[A-Z]?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex Heading = new Regex(@"\b(KEY\s*NOTES?|KEYED\s+NOTES?|SHEET\s+(KEY\s*)?NOTES?|KEYNOTE\s+LEGEND|NOTES\s+BY\s+SYMBOL|REFERENCE\s+NOTES)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The SEE branch takes a sheet number after an optional SHEET, DWG or DRAWING, so "SEE
        /// A-101" and "SEE SHEET P2.1" both read as continuations.
        /// </summary>
        private static readonly Regex Continuation = new Regex(@"\b(CONT|CONTD|CONT'D|CONTINUATION|CONTINUED|CONTINUES|CONTINUE|TO CIVIL|SEE CIVIL|TO SITE|SEE SITE|SEE (SHEET |DWG |DRAWING )?[A-Z]{1,2}-?[0-9]{1,3}(\.[0-9]{1,3})?[A-Z]?)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// "CO" counts only as a whole word, so words that merely contain those letters do not
        /// match; "C.O." is listed separately.
        /// </summary>
        private static readonly Regex Cleanout = new Regex(@"\b(CLEANOUT|CLEAN OUT|CO|FCO|WCO|ECO|GCO)\b|\bC\.O\.", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Whether a text is a keynote number: one or two digits and at most
        /// one letter. The room-tag reader discards these under its three-glyph
        /// floor, which is why they are read here.
        /// </summary>
        public static bool IsNumber(string text)
        {
            // Cleaned first, so " 05 " is tested as "5".
            return NumberShape.IsMatch(CleanNumber(text));
        }

        /// <summary>
        /// A keynote number's own digit: models write &quot;05&quot; where &quot;5&quot; is meant,
        /// so a sheet can hold both &quot;5&quot; and &quot;05&quot;. The leading zero is dropped,
        /// never the number.
        /// </summary>
        public static string CleanNumber(string text)
        {
            // Inner spaces go too, so "0 5" becomes "05" and then "5".
            string number = Regex.Replace(Tags.Clean(text ?? string.Empty), @"\s+", string.Empty).ToUpperInvariant();
            // Only a zero followed by a digit is dropped, so a lone "0" or "0A" is kept as it is.
            return number.Length > 1 && number[0] == '0' && char.IsDigit(number[1])
                ? number.TrimStart('0')
                : number;
        }

        /// <summary>
        /// Whether a text titles the list (&quot;KEY NOTES&quot;, &quot;SHEET NOTES&quot;,
        /// &quot;KEYNOTE LEGEND&quot;, &quot;REFERENCE NOTES&quot;): the header row the numbered
        /// entries stand under, exempt from the room-tag floor for the reason
        /// the numbers are.
        /// </summary>
        public static bool IsHeading(string line)
        {
            string text = (line ?? string.Empty).Trim();
            // A line that starts with a digit, or runs past 40 characters, is not a heading, even
            // when it contains the heading words.
            return text.Length > 0 && text.Length <= 40 && !char.IsDigit(text[0]) && Heading.IsMatch(text);
        }

        /// <summary>
        /// What a marked note means beyond what it drew (3.1.48). A stack is
        /// forced first: &quot;FROM MAIN &amp; SEE STUB ABOVE&quot; holds &quot;SEE&quot; and means a
        /// remote stack. Continuation is a cross-reference to another sheet,
        /// then a cleanout.
        /// </summary>
        public static KeynoteMeaning Meaning(string note)
        {
            string text = note ?? string.Empty;
            // Order is the rule: stack, then continuation, then cleanout. A note naming both a
            // sheet and a cleanout reads as a continuation.
            if (IsoBuilder.IsStackNote(text)) return KeynoteMeaning.Stack;
            if (Continuation.IsMatch(text)) return KeynoteMeaning.Continuation;
            if (Cleanout.IsMatch(text)) return KeynoteMeaning.Cleanout;
            return KeynoteMeaning.None;
        }

        /// <summary>
        /// The system a note's own words name (3.1.49): a vent or waste.
        /// Null when the note names neither or both.
        /// </summary>
        public static PipeSystem? SystemOf(string note)
        {
            string text = note ?? string.Empty;
            // The vent pattern has no closing word boundary, so "VENTS" and "VENTING" count; the
            // waste words must stand whole.
            bool vent = Regex.IsMatch(text, @"\b(VENT|VTR|V\.T\.R\.)", RegexOptions.IgnoreCase);
            bool waste = Regex.IsMatch(text, @"\b(WASTE|SAN|SANITARY|SOIL|DRAIN)\b", RegexOptions.IgnoreCase);
            // Both named, or neither, gives null.
            return vent == waste ? (PipeSystem?)null : vent ? PipeSystem.Vent : PipeSystem.Waste;
        }

        /// <summary>
        /// Whether a name is a keynote block. The shared callout blocks carry
        /// this word in the base name across publishers and versions
        /// (&quot;KeyNoteBloc21..30&quot;, &quot;SH-KeyedToNote&quot;, &quot;KN_25590_...&quot;); separator words
        /// catch the &quot;KN-4&quot; and &quot;SH-KN1&quot; variants.
        /// </summary>
        public static bool IsKeynoteBlockName(string blockName)
        {
            string name = WallLayers.BaseName(blockName).ToUpperInvariant();
            // With everything but letters removed, "Key_Note", "KEY-NOTE" and "KeyNoteBloc21" all
            // contain KEYNOTE.
            string flat = Regex.Replace(name, @"[^A-Z]+", string.Empty);
            if (flat.Contains("KEYNOTE") || flat.Contains("KEYEDNOTE") || flat.Contains("SHEETNOTE")) return true;
            // KN and KNOTE must be whole tokens between separators, so a longer word that starts
            // with KN does not count.
            return Regex.Split(name, @"[^A-Z0-9]+").Any(w => w == "KN" || w == "KNOTE");
        }

        /// <summary>
        /// Whether a name is a section or callout cut: a circle bearing a sheet
        /// number instead of a keynote, which the number shape alone cannot tell
        /// apart. &quot;SEC&quot; and &quot;DET&quot; hide inside other words, so these are named
        /// whole-word or as substrings the words cannot contain.
        /// </summary>
        public static bool IsCalloutBlockName(string blockName)
        {
            string name = WallLayers.BaseName(blockName).ToUpperInvariant();
            // The long words match anywhere in the name, so "DETAILS" counts.
            if (name.Contains("SECTION") || name.Contains("CALLOUT") || name.Contains("DETAIL") || name.Contains("VIEWREF") || name.Contains("VIEW REF")) return true;
            // SEC and DET match only as whole tokens, since as substrings they would catch
            // unrelated words.
            return Regex.Split(name, @"[^A-Z0-9]+").Any(w => w == "SECT" || w == "SEC" || w == "DET" || w == "ELEVATION");
        }

        /// <summary>
        /// Whether a text is a sheet reference: a sheet number such as
        /// &quot;A-101&quot; or &quot;P2.1&quot;, a bare dash, or &quot;SIM&quot;.
        /// </summary>
        public static bool IsSheetNumber(string text)
        {
            // Spaces are removed first, so "A - 101" matches as "A-101".
            return SheetNumber.IsMatch(Regex.Replace(text ?? string.Empty, @"\s+", string.Empty));
        }

        /// <summary>
        /// Accepts "A-101", "P2.1", "M1.01A", "-", "--", "SIM" and "SIM.".
        /// </summary>
        private static readonly Regex SheetNumber = new Regex(@"^([A-Z]{1,2}[-.]?[0-9]{1,3}(\.[0-9]{1,3})?[A-Z]?|--|-|SIM\.?)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Whether a layer is a grid layer: a grid line's text is a grid label
        /// whatever it reads.
        /// </summary>
        public static bool IsGridLayer(string layer)
        {
            return WallLayers.BaseName(layer).ToUpperInvariant().Contains("GRID");
        }

        /// <summary>
        /// Let the notes that mark themselves say so (3.1.49). A stroked circle
        /// holding a number is a bubble whatever it is called, unless it reads
        /// as a callout; every marker without pointers then gets its leaders.
        /// </summary>
        public static void FindMarkers(IsoInput input, IReadOnlyList<PlanLine> lines)
        {
            if (input == null) throw new ArgumentNullException("input");
            // Without a usable scale the drawing is taken as inches, 12 units to the foot.
            double upf = input.UnitsPerFoot > 0 ? input.UnitsPerFoot : 12d;
            // Grid lines and zero-length lines are dropped once, before any bubble search or
            // leader tracing.
            List<PlanLine> walls = (lines ?? new List<PlanLine>()).Where(l => !IsGridLayer(l.Layer) && (l.B - l.A).Length > 1e-9).ToList();
            foreach (PlanText t in input.Texts)
            {
                if (!IsNumber(t.Text) || IsGridLayer(t.Layer)) continue;
                // Example: text 6 units high searches up to 18 units; text without a height
                // searches two feet.
                double maxR = t.Height > 0d ? t.Height * MaxBubbleTextHeights : 2d * upf;
                // A cheap box filter at 1.2 times the search radius, so each ray is tested against
                // nearby lines only.
                List<PlanLine> local = walls.Where(l =>
                    Math.Min(l.A.X, l.B.X) <= t.At.X + maxR * 1.2 && Math.Max(l.A.X, l.B.X) >= t.At.X - maxR * 1.2 &&
                    Math.Min(l.A.Y, l.B.Y) <= t.At.Y + maxR * 1.2 && Math.Max(l.A.Y, l.B.Y) >= t.At.Y - maxR * 1.2).ToList();
                Align.Vec center;
                double r;
                var found = Enclosure(t.At, local, maxR);
                if (!found.HasValue) continue;
                center = found.Value.Item1; r = found.Value.Item2;
                // A circle whose center lies within the larger radius of an existing marker is the
                // same bubble, so it is not added twice.
                if (input.Markers.Any(mk => (mk.At - center).Length <= Math.Max(mk.Radius, r))) continue;
                if (IsCallout(t, center, r, local, input.Texts)) continue;
                // The marker keeps the text as drawn, not the cleaned number.
                input.Markers.Add(new KeynoteMarker(center, t.Text, r));
            }
            // A number's marker (3.1.48): the arrowed leaders that leave it,
            // else the leader runs that lead away from it.
            foreach (KeynoteMarker mk in input.Markers.Where(x => x.Pointers.Count == 0)) mk.SetPointers(LeadersOf(mk, input.Leaders, walls, upf));
        }

        /// <summary>
        /// The bubble of an enclosing stroked circle (3.1.49): sixteen rays from
        /// the text, and the axis bounds of where each first meets a line within
        /// reach. More than four misses, or misses in more than one gap, refuse:
        /// an open span defines no circle.
        /// </summary>
        internal static (Align.Vec, double)? Enclosure(Align.Vec at, IReadOnlyList<PlanLine> lines, double maxR)
        {
            const int rays = 16;
            List<Align.Vec> hits = new List<Align.Vec>();
            bool[] hit = new bool[rays];
            for (int k = 0; k < rays; k++)
            {
                double angle = Math.PI * 2 * k / rays;
                var d = new Align.Vec(Math.Cos(angle), Math.Sin(angle));
                double? nearest = null;
                foreach (PlanLine l in lines)
                {
                    double? t = RayHit(at, d, l.A, l.B);
                    // Hits at the text point itself and beyond the search radius are ignored; only
                    // the nearest hit per ray counts.
                    if (t.HasValue && t.Value > 1e-9 && t.Value <= maxR && (!nearest.HasValue || t.Value < nearest.Value)) nearest = t.Value;
                }
                if (nearest.HasValue) { hit[k] = true; hits.Add(at + d * nearest.Value); }
            }
            int missing = hit.Count(x => !x);
            // At least 12 of the 16 rays must hit, so the bounds below always have points.
            if (missing > 4) return null;
            // Counts hit-to-miss edges around the circle. More than one edge means the misses fall
            // in separate gaps.
            if (missing > 0 && Enumerable.Range(0, rays).Count(k => hit[k] && !hit[(k + 1) % rays]) > 1) return null;
            var a = new Align.Vec(hits.Min(p => p.X), hits.Min(p => p.Y));
            var b = new Align.Vec(hits.Max(p => p.X), hits.Max(p => p.Y));
            // Center of the hit box, and half its wider side. Example: hits over x 10..16 and y
            // 20..25 give (13, 22.5), radius 3.
            return ((a + b) * 0.5, Math.Max(b.X - a.X, b.Y - a.Y) * 0.5);
        }

        private static double? RayHit(Align.Vec o, Align.Vec d, Align.Vec a, Align.Vec b)
        {
            Align.Vec e = b - a;
            double cross = d.X * e.Y - d.Y * e.X;
            // Parallel or near-parallel lines give no hit.
            if (Math.Abs(cross) < 1e-12) return null;
            Align.Vec f = a - o;
            // d is a unit vector, so t is the distance along the ray; it can be negative, and the
            // caller filters that.
            double t = (f.X * e.Y - f.Y * e.X) / cross;
            double u = (f.X * d.Y - f.Y * d.X) / cross;
            // u is the fraction along the segment, with a small tolerance at both ends.
            return u < -1e-9 || u > 1 + 1e-9 ? (double?)null : t;
        }

        /// <summary>
        /// Whether a numbered bubble is a sheet or detail reference (3.1.49).
        /// A section cut draws its sheet number inside the circle below the
        /// number, or divides the circle with a near-horizontal line through
        /// its middle or just below the number.
        /// </summary>
        internal static bool IsCallout(PlanText number, Align.Vec center, double r, IEnumerable<PlanLine> lines, IEnumerable<PlanText> texts)
        {
            // A sheet number within 1.1 radii of the center, and below the keynote's own text
            // point.
            if (texts.Any(o => !ReferenceEquals(o, number) && IsSheetNumber(o.Text) && (o.At - center).Length <= r * 1.1 && o.At.Y < number.At.Y)) return true;
            foreach (PlanLine l in lines)
            {
                Align.Vec d = l.B - l.A;
                double len = d.Length;
                // Skips lines shorter than 1.2 radii, and lines steeper than about 15 degrees
                // (sine 0.26).
                if (len < r * 1.2 || Math.Abs(d.Y) > len * 0.26) continue;
                double x1 = Math.Min(l.A.X, l.B.X), x2 = Math.Max(l.A.X, l.B.X);
                if (center.X < x1 || center.X > x2) continue;
                double y = Math.Abs(d.X) < 1e-12 ? l.A.Y : l.A.Y + d.Y * (center.X - l.A.X) / d.X;
                // Within 0.4 radii of the center it is a divider, wherever the number sits.
                if (Math.Abs(y - center.Y) <= r * 0.4) return true; // a divider through the bubble
                // Otherwise the line must lie below the number, by no more than 0.6 radii.
                if (Math.Abs(y - number.At.Y) > r * 0.6 || y >= number.At.Y) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// What a numbered bubble points at (3.1.48): arrowed leaders whose tail
        /// rests within a bubble of it, else the connected runs of lines that
        /// leave the bubble, each ending where the run stops. At most four.
        /// </summary>
        internal static List<Align.Vec> LeadersOf(KeynoteMarker mk, IEnumerable<PlanLeader> leaders, IReadOnlyList<PlanLine> lines, double upf)
        {
            // At least 0.05 ft, so very small bubbles still catch their leaders.
            double join = Math.Max(mk.Radius, 0.05 * upf);
            // The tail starts near the bubble, and the arrow ends clear of it.
            var tips = leaders.Where(l => (l.Tail - mk.At).Length <= join * 2.2 && (l.Arrow - mk.At).Length > join * 1.2).Select(l => l.Arrow).ToList();
            // Arrowed leaders win outright; line tracing is only the fallback.
            if (tips.Count > 0) return tips;
            double snap = 0.1 * upf;
            HashSet<PlanLine> used = new HashSet<PlanLine>();
            foreach (PlanLine l in lines)
                foreach (var seed in new[] { (l.A, l.B), (l.B, l.A) })
                {
                    double toM = (seed.Item1 - mk.At).Length, toFar = (seed.Item2 - mk.At).Length;
                    // A seed line starts on the bubble's rim (0.7 to 1.8 joins out), and its far
                    // end must lie at least half a join farther away, leading outward.
                    if (used.Contains(l) || toM < join * 0.7 || toM > join * 1.8 || toFar < toM + join * 0.5) continue;
                    used.Add(l);
                    Stack<Align.Vec> stack = new Stack<Align.Vec>();
                    stack.Push(seed.Item2);
                    // At most 16 steps per seed, so a dense line mesh cannot run on.
                    for (int i = 0; i < 16 && stack.Count > 0; i++)
                    {
                        Align.Vec tip = stack.Pop();
                        double rr = (tip - mk.At).Length;
                        List<Align.Vec> far = new List<Align.Vec>();
                        foreach (PlanLine o in lines)
                        {
                            if (used.Contains(o)) continue;
                            // A run is followed only where the next end lies farther from the
                            // marker, so it never turns back. Each line is used once.
                            if ((o.A - tip).Length <= snap && (o.B - mk.At).Length > rr) { far.Add(o.B); }
                            else if ((o.B - tip).Length <= snap && (o.A - mk.At).Length > rr) { far.Add(o.A); }
                            else continue;
                            used.Add(o);
                        }
                        if (far.Count == 0)
                        {
                            // A dead end becomes a pointer if it lies past 1.5 joins and within 20
                            // ft, and is not already a tip within snap distance.
                            if (rr > join * 1.5 && rr <= 20d * upf && tips.All(t => (t - tip).Length > snap)) tips.Add(tip);
                        }
                        else foreach (Align.Vec f in far) stack.Push(f);
                    }
                }
            // The first four found, in line order.
            return tips.Take(4).ToList(); // at most four pointers
        }

        /// <summary>
        /// The pipe size a line text carries: &quot;3&quot;&quot; from &quot;3&quot;CW&quot;,
        /// &quot;4&quot;&quot; from &quot;4&quot;G SAN&quot;. The size is the inches mark and what precedes
        /// it; empty when the text holds no inches mark.
        /// </summary>
        internal static string Inches(string size)
        {
            // Everything up to and including the first inch mark: "2-1/2"W" gives "2-1/2"". A text
            // with no inch mark gives empty.
            Match m = Regex.Match(size ?? string.Empty, @"^[^""]*""");
            return m.Success ? m.Value : string.Empty;
        }

        /// <summary>
        /// A sort key for a keynote number: the leading digits padded to three,
        /// so &quot;9&quot; files before &quot;25&quot;.
        /// </summary>
        internal static string SortKey(string number)
        {
            Match m = Regex.Match(number ?? string.Empty, @"^([0-9]+)(.*)$");
            // "9" becomes "009" and "25A" becomes "025A". Text that does not start with a digit
            // sorts as it is.
            return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture).ToString("000", System.Globalization.CultureInfo.InvariantCulture) + m.Groups[2].Value : number ?? string.Empty;
        }
    }
}
