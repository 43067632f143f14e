using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    internal static class IsoFinish
    {
        // Half the opening either side of a broken crossing, in text heights.
        public const double BreakHalfH = 0.6;

        // The title lettering height, in text heights.
        public const double TitleH = 1.4;

        // A floor line's half-length either side of its stem (2.5), so
        // the line is 5 text heights long.
        public const double StackFloorHalfH = 2.5;

        public static void Apply(IsoDiagram d, DiagramKind kind, double h,
            string floor, bool stackFloors = true)
        {
            // The checks are listed after the breaks are added, and the stack floors go in before
            // the title so that the title centres on and sits below them.
            if (d == null) throw new ArgumentNullException("d");
            // A zero or negative text height falls back to 6.
            if (h <= 0) h = 6;
            BreakCrossings(d, h);
            ListFalseJoints(d, h);
            ListCrossings(d, h);
            if (stackFloors) AddStackFloors(d, h);
            AddTitle(d, kind, h, floor);
        }

        /// <summary>At every stack, a short horizontal floor line across
        /// it, labelled with the floor it leads to (roof, floor below or
        /// the named floor above). The line goes at the first height that
        /// touches no other line or mark; the label goes beside or above
        /// it where it clashes with nothing, and is left out otherwise.</summary>
        public static void AddStackFloors(IsoDiagram d, double h)
        {
            var taken = d.Lines.Where(l => l.Kind != IsoLineKind.FloorLine)
                .Select(l => new[] { l.A, l.B }).ToList();
            taken.AddRange(d.Marks.Select(m => m.Outline(0)));
            // Text boxes are padded by 0.2 text heights, so labels keep that gap from existing
            // text.
            var words = d.Texts.Select(t => IsoClashes.TextBox(t, h * 0.2)).ToList();
            foreach (var rec in d.StackRecords)
            {
                var l = rec.Line;
                // High and low are picked by Y, whichever end is A.
                var high = l.B.Y >= l.A.Y ? l.B : l.A;
                var low = l.B.Y >= l.A.Y ? l.A : l.B;
                bool vent = !rec.Down && rec.System == PipeSystem.Vent
                    && RiserSymbols.IsVtr(rec.Note.Text);
                string words2 = vent ? "ROOF"
                    : rec.Down ? "FLOOR BELOW"
                    : IsoText.FloorNamed(rec.Note.Text) ?? "FLOOR ABOVE";
                double x = l.A.X, hl = StackFloorHalfH * h;
                double? fy = null;
                // These are the heights tried, as shares of the stack's rise, in order. For a
                // stack from Y 0 to 100 going up, that is 55, 70, 40, then 85. Vents and downward
                // stacks get a single try.
                foreach (double t in vent ? new[] { 0.55 }
                    : rec.Down ? new[] { 0.45 }
                    : new[] { 0.55, 0.70, 0.40, 0.85 })
                {
                    double fz = low.Y + (high.Y - low.Y) * t;
                    var aa = new Vec(x - hl, fz);
                    var bb = new Vec(x + hl, fz);
                    // A two-point vertical line at the stack's x, such as the stack itself, is
                    // ignored; otherwise every floor line would touch its own stack.
                    if (!taken.Any(o => o != null
                        && !(Math.Abs(o[0].X - x) < 1e-6 && o.Length == 2
                            && Math.Abs(o[1].X - x) < 1e-6)
                        && IsoClashes.PolygonsTouch(o, new[] { aa, bb })))
                    { fy = fz; break; }
                }
                // Where no height is clear, the stack gets neither a floor line nor a label.
                if (fy is double fg)
                {
                    var a = new Vec(x - hl, fg);
                    var b = new Vec(x + hl, fg);
                    double tw = IsoClashes.TextWidth(words2, h);
                    Vec? at = null;
                    foreach (var c in new[]
                    {
                        new Vec(b.X + 0.4 * h, fg - 0.5 * h),   // beside, the other side
                        new Vec(a.X - 0.4 * h - tw, fg - 0.5 * h),  // beside, this side
                        new Vec(b.X - tw, fg + 0.3 * h),            // over the line
                    })
                    {
                        var cand = new IsoTextItem(c, words2, h, 0, IsoTextKind.Level, null);
                        var cb = IsoClashes.TextBox(cand, h * 0.2);
                        // A label that is placed joins the word boxes, so later labels steer clear
                        // of it.
                        if (!taken.Any(o => IsoClashes.PolygonsTouch(o, cb))
                            && !words.Any(bx => IsoClashes.PolygonsTouch(bx, cb)))
                        { at = c; words.Add(cb); break; }
                    }
                    d.Lines.Add(new IsoLine(a, b, rec.System, IsoLineKind.FloorLine));
                    if (at is Vec av)
                        d.Texts.Add(new IsoTextItem(av, words2, h, 0,
                            IsoTextKind.Level, null));
                    // The line is added only after its label is placed, so that label is not
                    // tested against it.
                    taken.Add(new[] { a, b });
                }
            }
            // Bounds are recomputed because lines and texts were added.
            IsoBuilder.Bounds(d);
        }

        /// <summary>Where two pipe lines cross, the one chosen by the
        /// depth test gets a break either side of the crossing; the other
        /// is left whole.</summary>
        public static void BreakCrossings(IsoDiagram d, double h)
        {
            var pipes = d.Lines.Where(IsoClashes.IsPipeLine).ToList();
            // Each unordered pair is tested once. A line crossed several times collects several
            // breaks.
            for (int i = 0; i < pipes.Count; i++)
                for (int j = i + 1; j < pipes.Count; j++)
                {
                    var p = pipes[i];
                    var q = pipes[j];
                    if (!IsoClashes.Cross(p, q, h)) continue;
                    // The lower depth gets the break, and a tie goes to p. A line with no space
                    // points is never broken by one that has them.
                    var over = Depth(p, q) <= Depth(q, p) ? (IsoLine)p : q;
                    var under = ReferenceEquals(over, p) ? (IsoLine)q : p;
                    double len = (over.B - over.A).Length;
                    // A zero-length line is skipped, because the gap would divide by its length.
                    if (len < 1e-9) continue;
                    double at = Share(over, under);
                    // This is the gap converted to a share of the line. With h 6 and length 120,
                    // half is 0.03, so a crossing at 0.5 breaks from 0.47 to 0.53, clamped to 0
                    // and 1.
                    double half = BreakHalfH * h / len;
                    over.Breaks.Add((Math.Max(0, at - half), Math.Min(1, at + half)));
                }
        }

        /// <summary>The depth of pipe p at its crossing with q, from the
        /// line's space points; a line with none counts as infinitely
        /// far.</summary>
        private static double Depth(IsoLine p, IsoLine q)
        {
            if (p.Space == null) return double.MaxValue;
            var (a, da, c, dc) = p.Space.Value;
            double f = Share(p, q);
            var w = a + (c - a) * f;
            // The depth is the interpolated depth value less x and y of the interpolated space
            // point.
            return da + (dc - da) * f - w.X - w.Y;
        }

        /// <summary>Where p stands between its ends at the crossing with
        /// q, as a share of its length; 0.5 where the two are parallel.
        /// </summary>
        private static double Share(IsoLine p, IsoLine q)
        {
            Vec u = p.B - p.A, v = q.B - q.A;
            double den = u.Cross(v);
            if (Math.Abs(den) < 1e-12) return 0.5;
            // For example, p from (0,0) to (10,0) and q from (4,-1) to (4,1) give 8 / 20 = 0.4.
            return (q.A - p.A).Cross(v) / den;
        }

        /// <summary>The nearest fixture or part text within 15 text
        /// heights of a point, written as a note; empty where there is
        /// none.</summary>
        internal static string NearTag(IsoDiagram d, Vec at, double h)
        {
            // The 15-height limit is inclusive. On equal distances, the earlier text wins.
            var near = d.Texts
                .Where(t => t.Kind == IsoTextKind.Fixture || t.Kind == IsoTextKind.Part)
                .Select(t => (t.Text, (t.At - at).Length))
                .Where(x => x.Item2 <= 15 * h)
                .OrderBy(x => x.Item2).FirstOrDefault();
            // With no match, FirstOrDefault yields a default tuple whose text is null.
            return near.Item1 == null ? string.Empty
                : IsoText.AtFixture(near.Item1, false);
        }

        /// <summary>Every false joint between two pipe lines — ends that
        /// nearly meet without a joining mark — listed as a check at the
        /// place, naming the nearby fixture where there is one.</summary>
        public static void ListFalseJoints(IsoDiagram d, double h)
        {
            var pipes = d.Lines.Where(IsoClashes.IsPipeLine).ToList();
            var at = new List<Vec>();
            for (int i = 0; i < pipes.Count; i++)
                for (int j = 0; j < pipes.Count; j++)
                {
                    if (i == j) continue;
                    var a = pipes[i];
                    var b = pipes[j];
                    var got = IsoClashes.FalseJoint(a, b, h, d.Marks);
                    if (got is not Vec o) continue;
                    if (at.Any(s => (s - o).Length < h)) continue;
                    at.Add(o);
                    d.Checks.Add(new IsoCheck(IsoText.FalseJoint(
                        IsoBuilder.SystemWord(a.System), IsoBuilder.SystemWord(b.System),
                        NearTag(d, o, h)), o));
                }
        }

        /// <summary>Every crossing of two pipe lines that matters listed
        /// as a check at the crossing, with the reason given.</summary>
        public static void ListCrossings(IsoDiagram d, double h)
        {
            var pipes = d.Lines.Where(IsoClashes.IsPipeLine).ToList();
            var at = new List<Vec>();
            for (int i = 0; i < pipes.Count; i++)
                for (int j = i + 1; j < pipes.Count; j++)
                {
                    var p = pipes[i];
                    var q = pipes[j];
                    if (!IsoClashes.Cross(p, q, h)) continue;
                    Vec x = IsoClashes.CrossAt(p, q);
                    string why = IsoClashes.CrossingMatters(d, p, q, x, h, true);
                    if (why == null) continue;
                    // Crossings within one text height of one already listed are dropped.
                    if (at.Any(s => (s - x).Length < h)) continue;
                    at.Add(x);
                    // Whichever line is not taken as unbroken is named first in the check.
                    var unbroken = IsoClashes.Broken(p, q, h) ? p : q;
                    var over = ReferenceEquals(unbroken, p) ? q : p;
                    d.Checks.Add(new IsoCheck(IsoText.CrossingLine(
                        Word(over), Word(unbroken), why), x));
                }
        }

        /// <summary>The pipe's own word: tempered water where a hot water
        /// run is tempered.</summary>
        private static string Word(IsoLine l)
            => l.Tempered && l.System == PipeSystem.HotWater
                ? "tempered water" : IsoBuilder.SystemWord(l.System);

        /// <summary>The diagram's title, centred below the drawing, with
        /// a NOT TO SCALE note beneath it.</summary>
        public static void AddTitle(IsoDiagram d, DiagramKind kind, double h, string floor)
        {
            // Bounds are refreshed first so Min and Max cover everything drawn so far.
            IsoBuilder.Bounds(d);
            string title = IsoText.DiagramTitle(kind, floor);
            double t = TitleH * h;
            double cx = (d.Min.X + d.Max.X) / 2;
            // For h 6 the title height is 8.4, so the title sits 20.4 below the lowest point and
            // the note a further 10.8 below that.
            double bottom = d.Min.Y - 2 * h - t;          // clear of the lowest line
            d.Texts.Add(new IsoTextItem(
                new Vec(cx - IsoClashes.TextWidth(title, t) / 2, bottom),
                title, t, 0, IsoTextKind.Title, null));
            string note = "NOT TO SCALE";
            d.Texts.Add(new IsoTextItem(
                new Vec(cx - IsoClashes.TextWidth(note, h) / 2, bottom - 1.8 * h), note, h, 0,
                IsoTextKind.Title, null));
            // Recomputed so the title and note count in the bounds.
            IsoBuilder.Bounds(d);
        }
    }
}
