using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    public static partial class IsoBuilder
    {
        /// <summary>Places a diagram's artwork's corner — its lower-left — at <paramref name="corner"/>: the artwork once more, shifted by one offset.</summary>
        public static void Place(IsoDiagram d, Vec corner)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));
            // After this shift d.Min equals corner exactly. For example, Min (3, -2) and corner
            // (0, 0) give a shift of (-3, 2).
            Vec shift = corner - d.Min;
            // Place and Offset move the same kinds of item. A kind added to one has to be added to
            // the other, and also to Bounds if it takes up room.
            foreach (IsoLine l in d.Lines) { l.A += shift; ShiftSpace(l, shift); l.B += shift; }
            foreach (IsoTextItem t in d.Texts) t.At += shift;
            foreach (IsoMark m in d.Marks) m.Center += shift;
            foreach (Unlabeled u in d.Unlabeled) u.DiagramAt += shift;
            foreach (UntaggedFixture u in d.Untagged) u.DiagramAt += shift;
            foreach (UntaggedFixture u in d.GuessedTags) u.DiagramAt += shift;
            // Ports hold tuples. Each one is rebuilt with its point moved and its other two fields
            // kept, then stored back at the same index.
            foreach (IsoPart p in d.Parts)
                for (int i = 0; i < p.Ports.Count; i++) p.Ports[i] = (p.Ports[i].Item1 + shift, p.Ports[i].Item2, p.Ports[i].Item3);
            foreach (IsoCheck c in d.Checks) c.DiagramAt += shift;
            // The bounds move with the drawing instead of being measured again, so Bounds need not
            // run after a move.
            d.Min += shift;
            d.Max += shift;
        }

        /// <summary>Moves everything on a diagram — ink, marks, parts, spaces — by <paramref name="shift"/>, keeping the bounds in step.</summary>
        internal static void Offset(IsoDiagram d, Vec shift)
        {
            foreach (IsoLine l in d.Lines) { l.A += shift; ShiftSpace(l, shift); l.B += shift; }
            foreach (IsoTextItem t in d.Texts) t.At += shift;
            foreach (IsoMark m in d.Marks) m.Center += shift;
            foreach (Unlabeled u in d.Unlabeled) u.DiagramAt += shift;
            foreach (UntaggedFixture u in d.Untagged) u.DiagramAt += shift;
            foreach (UntaggedFixture u in d.GuessedTags) u.DiagramAt += shift;
            foreach (IsoPart p in d.Parts)
                for (int i = 0; i < p.Ports.Count; i++) p.Ports[i] = (p.Ports[i].Item1 + shift, p.Ports[i].Item2, p.Ports[i].Item3);
            foreach (IsoCheck c in d.Checks) c.DiagramAt += shift;
            d.Min += shift;
            d.Max += shift;
        }

        /// <summary>Settles what a diagram's drawing amounts to: the space from the outermost things on it to where they end, so the sheet's
        /// corner can be laid at one fixed point whatever the drawing holds.</summary>
        internal static void Bounds(IsoDiagram d)
        {
            var ends = new System.Collections.Generic.List<Vec>();
            foreach (IsoLine l in d.Lines) { ends.Add(l.A); ends.Add(l.B); }
            // A note's extent is its anchor, the end of its row along Angle, and the point Height
            // across from the anchor. For example, Room.Length 10 at Height 2.5 spans 10 × 2.5 ×
            // 0.8 = 20 units along the row.
            foreach (IsoTextItem t in d.Texts) { ends.Add(t.At); var span = t.Room.Length * t.Height * (2.0 / 2.5); ends.Add(t.At + new Vec(Math.Cos(t.Angle) * span, Math.Sin(t.Angle) * span)); ends.Add(t.At + new Vec(-Math.Sin(t.Angle) * t.Height, Math.Cos(t.Angle) * t.Height)); }
            // A mark without a symbol reaches Size each way from its centre. One with a symbol
            // reaches its Lo and Hi offsets.
            foreach (IsoMark m in d.Marks) { if (m.Symbol == null) { ends.Add(m.Center - new Vec(m.Size, m.Size)); ends.Add(m.Center + new Vec(m.Size, m.Size)); } else { ends.Add(m.Center + m.Lo); ends.Add(m.Center + m.Hi); } }
            // When nothing is drawn, Min and Max keep whatever they already held.
            if (ends.Count == 0) return;
            d.Min = new Vec(ends.Min(p => p.X), ends.Min(p => p.Y));
            d.Max = new Vec(ends.Max(p => p.X), ends.Max(p => p.Y));
        }

        /// <summary>A note about the sewer, the site, the civil work, the street or a utility.</summary>
        internal static bool IsSewerNote(string text) => Regex.IsMatch(text ?? string.Empty, @"\b(SEWER|SITE|CIVIL|STREET|UTILITY)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // A tag already spoken for on the plan is not spoken for again.

        /// <summary>The number the next new right cleanout is called — one higher than any C.O.-n already on the plan, whoever gave it.</summary>
        internal static int NextCleanoutNumber(IsoInput input)
        {
            int next = 0;
            // Both plan notes and cleanout labels count, so a number used in either place is not
            // handed out again.
            foreach (string s in input.Texts.Select(t => t.Text).Concat(input.Cleanouts.Select(c => c.Label ?? string.Empty)))
            {
                // The pattern has to match the whole string, so a longer note that mentions a
                // cleanout does not count.
                Match m = CleanoutNumber.Match(s ?? string.Empty);
                // Numbers of 100000 or more, and ones too large for an int, are skipped, so next +
                // 1 cannot overflow.
                if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n < 100000) next = Math.Max(next, n);
            }
            // For example, "C.O.-3" and "CO 7" on the plan give 8. With none on the plan the
            // result is 1.
            return next + 1;
        }

        /// <summary>The tag a cleanout is called on the isometric: its own block's name when that is tag-like, else any tag-looking note near the
        /// block, else plain CO.</summary>
        internal static string CleanoutTag(FixturePoint block, IEnumerable<PlanText> texts, double upf)
        {
            if (block == null) return "CO";
            // Runs of whitespace collapse to one space before matching and in the returned tag.
            string own = Regex.Replace(block.Label ?? string.Empty, @"\s+", " ").Trim();
            if (CleanoutTagText.IsMatch(own)) return own.ToUpperInvariant();
            // Notes count only within three upf of the block, measured to its box or its insertion
            // point, whichever is nearer.
            double reach = 3.0 * upf;
            // When two notes are equally near, the one earlier in texts wins, since OrderBy keeps
            // the order of equal keys.
            string near = texts.Where(t => CleanoutTagText.IsMatch(t.Text)).Select(t => (t.Text, d: DistanceToBlock(block, t.At))).Where(x => x.d <= reach).OrderBy(x => x.d).Select(x => x.Text).FirstOrDefault();
            return near == null ? "CO" : Regex.Replace(near, @"\s+", " ").Trim().ToUpperInvariant();
        }

        private static double DistanceToBlock(FixturePoint f, Vec p)
        {
            // This is the distance to the box Min..Max, and it is zero inside the box. For
            // example, box (0,0)-(2,2) and point (5,6) give dx 3, dy 4 and a distance of 5.
            double dx = Math.Max(0.0, Math.Max(f.Min.X - p.X, p.X - f.Max.X)), dy = Math.Max(0.0, Math.Max(f.Min.Y - p.Y, p.Y - f.Max.Y));
            // The insertion point also counts, so a point near At is near even when At lies
            // outside the box.
            return Math.Min(Math.Sqrt(dx * dx + dy * dy), (f.At - p).Length);
        }

        /// <summary>Walks one way along straight pipe and answers the length it can see.</summary>
        private static double StraightRun(PipeEdge e, PipeNode from)
        {
            double run = 0.0;
            PipeEdge cur = e;
            PipeNode came = from;
            // The step cap ends the walk if straight edges ever lead round in a circle. The first
            // edge's length is always counted.
            for (int i = 0; i < 10000 && cur != null; i++)
            {
                run += cur.Length;
                came = cur.Other(came);
                cur = PipeGraph.StraightOn(cur, came);
            }
            return run;
        }

        /// <summary>How close a note and a pipe lie to one another: zero where the note's row crosses the pipe, else the nearest distance
        /// between the row and the pipe; a note without a corner counts as its anchor point.</summary>
        private static double TextDistance(PipeEdge e, PlanText t)
        {
            Vec a = e.A.At, b = e.B.At, c, d;
            // d mirrors the corner through At, so the row runs from corner to corner with At at
            // its middle.
            if (t.Corner != null) { c = t.Corner.Value; d = t.At * 2.0 - c; }
            else return AlignGeometry.SegmentDistance(a, b, t.At);
            return SegmentsDistance(a, b, c, d);
        }

        internal static double SegmentsDistance(Vec a, Vec b, Vec c, Vec d)
        {
            Vec r = b - a, s = d - c;
            double k = r.Cross(s);
            // Near-parallel pairs skip the crossing test and fall through to the end-point
            // distances below.
            if (Math.Abs(k) > 1e-12)
            {
                double u = (c - a).Cross(s) / k, v = (c - a).Cross(r) / k;
                // u and v are the fractions along each segment where their lines meet. Both lying
                // within 0..1 means the segments cross.
                if (u >= 0.0 && u <= 1.0 && v >= 0.0 && v <= 1.0) return 0.0;
            }
            // Segments that do not cross are nearest at an end of one of them, so four
            // point-to-segment distances are enough.
            return Math.Min(Math.Min(AlignGeometry.SegmentDistance(a, b, c), AlignGeometry.SegmentDistance(a, b, d)), Math.Min(AlignGeometry.SegmentDistance(c, d, a), AlignGeometry.SegmentDistance(c, d, b)));
        }

        /// <summary>The fixture nearest a point within the given reach, or null.</summary>
        private static FixturePoint NearestFixture(IEnumerable<FixturePoint> fixtures, Vec p, double reach)
        {
            FixturePoint best = null;
            double bestD = double.MaxValue;
            foreach (FixturePoint f in fixtures)
            {
                double dx = Math.Max(0.0, Math.Max(f.Min.X - p.X, p.X - f.Max.X)), dy = Math.Max(0.0, Math.Max(f.Min.Y - p.Y, p.Y - f.Max.Y));
                double d = Math.Min(Math.Sqrt(dx * dx + dy * dy), (f.At - p).Length);
                // Strict < keeps the earliest fixture when distances are equal.
                if (d <= reach && d < bestD) { best = f; bestD = d; }
            }
            return best;
        }

        /// <summary>A pipe system in plain words.</summary>
        public static string SystemWord(PipeSystem s)
        {
            switch (s)
            {
                case PipeSystem.Waste: return "waste";
                case PipeSystem.Vent: return "vent";
                case PipeSystem.ColdWater: return "cold water";
                case PipeSystem.HotWater: return "hot water";
                // Every value not named above, HotWaterReturn among them, reads as "hot water
                // return".
                default: return "hot water return";
            }
        }

        /// <summary>A length in whole feet, or "under 1 ft" when it rounds below one.</summary>
        internal static string Feet(double ft) =>
            Math.Round(ft) < 1.0 ? "under 1 ft" : Math.Round(ft).ToString("0", CultureInfo.InvariantCulture) + " ft";

        /// <summary>The cosine of 30°, the slope of the iso axes.</summary>
        private static readonly double Cos30 = Math.Cos(Math.PI / 6.0);

        /// <summary>A pipe size as a drawing states it: a whole number, a mixed or plain fraction, or a decimal, carrying the inch mark or
        /// saying `IN`, with up to five letters after it.</summary>
        private static readonly Regex SizeText = new Regex(@"^\s*(?<n>[0-9]+(?:[- ][0-9]+/[0-9]+)?|[0-9]+/[0-9]+|[0-9]*\.[0-9]+)\s*(?:""|''|IN\b)\s*(?<s>[A-Z]{0,5})\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Words a vertical run carries about where it goes: below, above, or into the roof.</summary>
        private static readonly Regex StackWords = new Regex(@"\b(VTR|V\.T\.R\.|UP|DN|DOWN|TO ROOF|THRU ROOF|THROUGH ROOF|RISER|DROP|FROM BELOW|FROM ABOVE)(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>Words that say a run goes on elsewhere: to or from the site, street, meter or service, to the building sewer, see civil,
        /// continued.</summary>
        private static readonly Regex ContinuationWords = new Regex(@"\b(?:(?:FROM|TO)\s+(?:SITE|STREET|METER|CITY|UTILITY|WELL|CIVIL|SERVICE)|TO\s+(?:BLDG\.?|BUILDING)\s+SEWER|SEE\s+(?:CIVIL|SITE)|CONT(?:INUED|INUATION)?|CONT'D)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>A cleanout's printed number standing alone, `C.O.-5` or `CO5`.</summary>
        private static readonly Regex CleanoutNumber = new Regex(@"^\s*C\.?O\.?\s*-?\s*([0-9]+)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>A cleanout's printed name on a drawing: `CO`/`C.O.` with an optional number, or the schedule's full tags — `WCO`, `DCO`,
        /// `CODP`, `COTG`. What a cleanout is called on its own drawing, and what the isometric therefore repeats.</summary>
        private static readonly Regex CleanoutTagText = new Regex(@"^\s*(C\.?O\.?|[WFEGDY]CO|CODP|COTG)(\s*-?\s*[A-Z]?[0-9]+[A-Z]?)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The axis a direction mostly follows, as a unit step, or null when it follows neither clearly.</summary>
        internal static Vec? AxisDirection(Vec d)
        {
            // A direction too short to judge has no axis.
            if (d.Length < 1e-9) return null;
            // A ratio of 3.7 to 1 allows about 15° off an axis. For example, (10, 2) gives (1, 0),
            // while (10, 3) follows neither axis and gives null.
            if (Math.Abs(d.X) > Math.Abs(d.Y) * 3.7) return new Vec(Math.Sign(d.X), 0);
            return Math.Abs(d.Y) > Math.Abs(d.X) * 3.7 ? new Vec(0, Math.Sign(d.Y)) : (Vec?)null;
        }

        /// <summary>What a sketched part is called: its tag, or its kind described when it has none.</summary>
        internal static string PartName(SketchPart p) => p.Tag.Length > 0 ? p.Tag : PlumbingParts.Describe(p.Part, p.Tag);

        /// <summary>The closest point of a run, as a position along it.</summary>
        internal static PlanPt ClosestOnEdge(PipeEdge e, Vec q)
        {
            Vec d = e.B.At - e.A.At;
            // The projection is clamped to the edge's ends. On a zero-length edge the divisor
            // becomes 1e-12, so the result lands at A.
            return OnEdge(e, Math.Max(0.0, Math.Min(1.0, (q - e.A.At).Dot(d) / Math.Max(d.Dot(d), 1e-12))));
        }

        /// <summary>Whether a run runs one way or the other — the side beside it is then a side of the run.</summary>
        internal static bool IsAxisAligned(PipeEdge e) => Math.Abs(e.B.At.X - e.A.At.X) < 1e-9 || Math.Abs(e.B.At.Y - e.A.At.Y) < 1e-9;

        /// <summary>The coordinate across a run.</summary>
        internal static double AcrossCoordinate(PipeEdge e, bool x) => x ? e.A.At.Y : e.A.At.X;

        /// <summary>The span a run covers, along its length.</summary>
        internal static (double Lo, double Hi) AlongSpan(PipeEdge e, bool x) => x ? (Math.Min(e.A.At.X, e.B.At.X), Math.Max(e.A.At.X, e.B.At.X)) : (Math.Min(e.A.At.Y, e.B.At.Y), Math.Max(e.A.At.Y, e.B.At.Y));

        /// <summary>The amount two spans overlap.</summary>
        internal static double Overlap((double Lo, double Hi) a, (double Lo, double Hi) b) => Math.Min(a.Hi, b.Hi) - Math.Max(a.Lo, b.Lo);
    }
}
