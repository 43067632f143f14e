using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;
using ZalveRix.Core.PplBlocks;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>Count the ways an isometric drawing is wrong.</summary>
    public static class IsoClashes
    {
        /// <summary>Collinear pipes within this many text heights: one buries the other.</summary>
        public const double ParallelGapH = 1.0;

        /// <summary>Ignore an overlap shorter than this: it is a meeting at a point.</summary>
        public const double OverlapLengthH = 0.5;

        /// <summary>Pipes of different systems closer than this run too close together.</summary>
        public const double SystemGapH = 2.0;

        /// <summary>A crossing this near a pipe end is too near a joint.</summary>
        public const double JointClearH = 2.0;

        /// <summary>A crossing this near a point where three ends meet is too near a tee.</summary>
        public const double TeeClearH = 3.0;

        /// <summary>A pipe reversing on itself within this angle is a bend's return crossing itself.</summary>
        public const double DoubleBackDegrees = 35.0;

        /// <summary>Two joints closer than this read as one.</summary>
        public const double FalseJointH = 0.5;

        /// <summary>How near a pipe of another system may come to an end connection.</summary>
        public const double EndPartClearH = 1.5;

        /// <summary>A mark's size over this gives a text height when a drawing has no text.</summary>
        public const double EmptyOffClearH = 1.6;

        /// <summary>A diameter tag's own stack leaves its pipe by more than this.</summary>
        public const double SizeTeeClearH = 1.5;

        /// <summary>A label's border crosses a line from <i>this</i> well inside it.</summary>
        public const double LabelClearH = 0.2;

        /// <summary>A label touches a line that passes this far outside its border.</summary>
        public const double LabelGapH = 0.2;

        /// <summary>An empty size tag's border clears its neighbours by this much outside it.</summary>
        public const double EmptyGapH = 0.6;

        /// <summary>An empty size tag's border must miss other pipes by this much.</summary>
        public const double EmptyClearH = 0.8;

        /// <summary>An empty size tag must stand this far from a crossing of its own pipe.</summary>
        public const double EmptyCrossClearH = 2.0;

        /// <summary>A fixture with a line through it has a cross-over.</summary>
        public const double BelowFixtureH = 4.0;

        /// <summary>A pipe may cross a part's outline by this much.</summary>
        public const double CrossPartH = 0.6;

        /// <summary>A pipe checks a line's words from further off: a crossing is long.</summary>
        public const double CrossLabelH = 0.4;

        /// <summary>A tag must be clear of others by this margin or it is misattributed.</summary>
        public const double TagOwnMarginH = 0.75;

        /// <summary>The font's cap height is this fraction of its point size.</summary>
        private const double CapHeightEm = 0.716;

        /// <summary>Two labels this close together run together as one wrong word.</summary>
        public const double WordGapH = 1.2;

        /// <summary>Stacked notes below this are one wrapped note.</summary>
        public const double NoteApartH = 3.0;

        /// <summary>Joins closer than this are one wrap enlarged.</summary>
        public const double JoinApartH = 2.0;

        /// <summary>
        /// Where two segments cross, or <c>null</c> if they are parallel or meet only at an end.
        /// Asking where does not ask whether: the caller owns the systems.
        /// </summary>
        internal static Vec? CrossingAt(IsoLine p, IsoLine q)
        {
            Vec r = p.B - p.A, s = q.B - q.A;
            var den = r.Cross(s);
            if (Math.Abs(den) < 1e-12) return null;                         // parallel

            // t runs along p and u along q, each 0 at the start and 1 at the end. Example: for p
            // from (0,0) to (2,0) and q from (1,-1) to (1,1), den is 4, t and u are both 0.5, and
            // the crossing is (1,0).
            var t = (q.A - p.A).Cross(s) / den;
            var u = (q.A - p.A).Cross(r) / den;
            const double inside = 1e-6;
            // Both parameters must lie strictly inside their segments. Pipes that only touch at an
            // end, or where one ends on the other, do not cross here.
            return t > inside && t < 1 - inside && u > inside && u < 1 - inside
                ? p.A + r * t : null;
        }

        /// <summary>
        /// Say what lies at a crossing: a part, a fixture a drop falls from, or a label;
        /// <c>null</c> if nothing does.
        /// </summary>
        internal static string? CrossingMatters(IsoDiagram d, IsoLine a, IsoLine b, Vec x, double h, bool labels)
        {
            // What lies at the crossing: a valve or a piece of equipment.
            foreach (var q in d.Parts)
                if (InsideConvex(q.Mark.Outline(0.6 * h), x))
                {
                    // A part with no tag is described from its kind.
                    var tg = q.Tag.Length > 0 ? q.Tag : PlumbingParts.Describe(q.Part, q.Tag);
                    return q.IsValve ? IsoText.CrossAtValve(tg) : IsoText.CrossAtEquipment(tg);
                }

            // A vertical riser is a drop: to an end part, or from a fixture just above the crossing.
            foreach (var l in new[] { a, b })
                if (l.Kind == IsoLineKind.Riser && Math.Abs(l.A.X - l.B.X) <= 1e-6 * Math.Max(1.0, h))
                {
                    // A drop that starts or ends in an end part's outline is named for that part
                    // before any fixture is looked for.
                    foreach (var m in d.Parts)
                        if (m.Placement == PartPlacement.End && (InsideConvex(m.Mark.Outline(0.6 * h), l.A) || InsideConvex(m.Mark.Outline(0.6 * h), l.B)))
                            return IsoText.CrossOnDropTo(m.Tag.Length > 0 ? m.Tag : PlumbingParts.Describe(m.Part, m.Tag));

                    // The end of the riser with the greater Y is taken as its foot.
                    var foot = l.A.Y >= l.B.Y ? l.A : l.B;
                    // The crossing must lie at or below the foot's Y, by no more than four text
                    // heights.
                    if (foot.Y - x.Y <= 4 * h && foot.Y - x.Y >= 0)
                    {
                        foreach (var m in d.Marks)
                        {
                            // Marks that belong to a part were already judged above. Only plain
                            // fixture marks that hold the foot count here.
                            if (!IsFixtureMark(m) || d.Parts.Any(p => ReferenceEquals(p.Mark, m)) || !InsideConvex(m.Outline(0.6 * h), foot))
                                continue;
                            // Named by the nearest fixture label.
                            return IsoText.CrossBelowFixture(d.Texts
                                .Where(t => t.Kind == IsoTextKind.Fixture && t.Text.Length > 0)
                                .OrderBy(t => (t.At - m.Center).Length)
                                .Select(t => t.Text)
                                .FirstOrDefault() ?? "the fixture");
                        }
                    }
                }

            // Parts and drops are reported whether or not labels are asked for, but labels only
            // when asked. Title and level texts never count, and a label's name is given with its
            // spaces and no-break spaces trimmed.
            if (!labels) return null;

            // What lies in it as text: a label.
            foreach (var t in d.Texts)
                if (t.Kind != IsoTextKind.Title && t.Kind != IsoTextKind.Level && InsideConvex(TextBox(t, CrossLabelH * h), x))
                    return IsoText.CrossAtLabel(t.Text.Trim(' ', '\u00A0'));

            return null;
        }

        /// <summary>Whether a point is in a convex loop or on its border.</summary>
        internal static bool InsideConvex(Vec[] poly, Vec p)
        {
            // side remembers which way the first decisive edge turned, so the loop may run either
            // way round.
            int side = 0;
            for (int i = 0; i < poly.Length; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Length];
                if ((b - a).Length < 1e-12) continue;                       // a degenerate edge sides with nothing
                var s = (b - a).Cross(p - a);
                var sd = s > 1e-12 ? 1 : s < -1e-12 ? -1 : 0;
                // A point on an edge's line takes no side, which puts border points inside.
                if (sd == 0) continue;
                if (side == 0) side = sd; else if (sd != side) return false;
            }
            // This is also reached when every edge is degenerate or the loop is empty.
            return true;
        }

        /// <summary>
        /// The body of a mark: the box of <i>what is drawn</i>, with a symbol's one-sided widening
        /// cut back to the middle.
        /// </summary>
        internal static (Vec Lo, Vec Hi) FixtureBody(IsoMark m)
        {
            var lo = m.Center + m.Lo; var hi = m.Center + m.Hi;
            if (m.Symbol == null) return (lo, hi);
            var cx = m.Center.X; var xMid = (lo.X + hi.X) / 2;
            // Example: centre x 10 and a box from 8 to 20. The box reaches 10 east and 2 west, so
            // its west side moves to the middle, 14, leaving 14 to 20.
            if (hi.X - cx > cx - lo.X + 1e-9) lo = new Vec(xMid, lo.Y);      // the widening crossed eastward
            else if (cx - lo.X > hi.X - cx + 1e-9) hi = new Vec(xMid, hi.Y); // and westward
            return (lo, hi);
        }

        /// <summary>
        /// Whether a mark is something a tag may be out of the way of: a fixture. Markers with no
        /// symbol count as fixtures.
        /// </summary>
        internal static bool IsFixtureMark(IsoMark m) => m.Symbol == null || m.Symbol.IsFixture;

        /// <summary>The gap between an axis-aligned box and a body's rectangle: zero across a face.</summary>
        internal static double BoxGap(Vec at, double w, double h, (Vec Lo, Vec Hi) b)
        {
            // at is the box's low corner, and w and h are its size. dx and dy are the clear space
            // on each axis, zero where the spans overlap, so corner to corner the gap is the
            // straight-line distance.
            var dx = Math.Max(0.0, Math.Max(b.Lo.X - (at.X + w), at.X - b.Hi.X));
            var dy = Math.Max(0.0, Math.Max(b.Lo.Y - (at.Y + h), at.Y - b.Hi.Y));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Whether a tag sits as near another fixture's body as its own.</summary>
        internal static bool TagAmbiguous(Vec at, double w, double h, IsoMark own, IEnumerable<IsoMark> marks)
        {
            var mine = BoxGap(at, w, h, FixtureBody(own));
            // Only fixture marks compete, and the own mark is excluded by reference. Example: a
            // tag 2 from its own fixture with h 4 is ambiguous if another fixture's body lies
            // nearer than 5.
            return marks.Any(m => !ReferenceEquals(m, own) && IsFixtureMark(m)
                && BoxGap(at, w, h, FixtureBody(m)) < mine + TagOwnMarginH * h);
        }

        /// <summary>Whether a crossing of a tag's own pipe with another lies inside the tag's grown box.</summary>
        internal static bool EmptyTagAtCrossing(Vec[] tagBoxGrown, IsoLine own, IEnumerable<IsoLine> others)
            => others.Any(o => ReferenceEquals(o, own) is false
                && CrossingAt(own, o) is { } x && InsideConvex(tagBoxGrown, x));

        /// <summary>
        /// The width, in drawing units, of <paramref name="text"/> at cap height <paramref name="h"/>:
        /// the sum of its characters' widths in a sans whose cap height is 0.716 em.
        /// </summary>
        public static double TextWidth(string text, double h)
        {
            var w = 0.0;
            // A null text measures zero.
            foreach (var c in text ?? string.Empty)
                w += CharEm(c);
            // Example: "10" is 2 × 0.556 = 1.112 em, which over 0.716 is about 1.55 cap heights,
            // so at h 2.5 it is about 3.9 wide.
            return w / CapHeightEm * h;
        }

        /// <summary>
        /// A character's advance in em. An unknown glyph measures 0.6 em, between the narrow and
        /// wide letters.
        /// </summary>
        private static double CharEm(char c)
        {
            switch (c)
            {
                case ' ': case ',': case '.': case '/': case ':': case 'I': case 'i': case 'j': case 'l': case 'f': case 't':
                    return 0.278;
                case '\'': return 0.191;                                  // feet
                case '"': return 0.355;                                   // inches
                case '(': case ')': case '-': case 'r':
                    return 0.333;
                case 'W': return 0.944;
                case 'M': case 'm': return 0.833;
                case 'w': return 0.722;
                case '@': return 1.015;
                case '%': return 0.889;
                case 'C': case 'D': case 'H': case 'N': case 'R': case 'U':
                    return 0.722;
                case 'G': case 'O': case 'Q':
                    return 0.778;
                case 'F': case 'T': case 'Z':
                    return 0.611;
                case 'J':
                    return 0.5;
                case 'L':
                    return 0.556;
                default:
                    if (c >= '0' && c <= '9') return 0.556;
                    if (c >= 'A' && c <= 'Z') return 0.667;
                    if (c >= 'a' && c <= 'z') return 0.556;
                    return 0.6;
            }
        }

        /// <summary>The four corners of a text's box, turned to its angle, grown by <paramref name="grow"/>.</summary>
        public static Vec[] TextBox(IsoTextItem t, double grow = 0)
        {
            if (t == null) throw new ArgumentNullException(nameof(t));
            // Width comes from Room rather than Text.
            return Box(t.At, t.Angle, TextWidth(t.Room, t.Height), t.Height, grow);
        }

        /// <summary>
        /// The box of a text at <paramref name="at"/>, turned to <paramref name="angle"/>, grown
        /// by <paramref name="grow"/>.
        /// </summary>
        internal static Vec[] Box(Vec at, double angle, double width, double height, double grow)
        {
            var along = new Vec(Math.Cos(angle), Math.Sin(angle));
            var across = along.Perp;
            var o = at - along * grow - across * grow;
            var w = width + 2 * grow;
            var h = height + 2 * grow;
            // The corners run in order round the box, as InsideConvex and PolygonsTouch need.
            // Width and height each grow by twice grow.
            return new[] { o, o + along * w, o + along * w + across * h, o + across * h };
        }

        /// <summary>Whether a label would read as part of <paramref name="a"/> but is not.</summary>
        internal static bool RunTogether(IsoTextItem a, IsoTextItem b)
        {
            if (a.Kind == IsoTextKind.Title || b.Kind == IsoTextKind.Title) return false;
            if (a.Text.Length == 0 || b.Text.Length == 0) return false;
            // Titles and empty texts never run together, and the taller of the two heights sets
            // the gap.
            return RunTogether(a.At, a.Angle, TextWidth(a.Room, a.Height),
                b.At, b.Angle, TextWidth(b.Room, b.Height), Math.Max(a.Height, b.Height));
        }

        /// <summary>Whether two texts, one of them a note, read as one when set end to end.</summary>
        internal static bool NotesEndToEnd(IsoTextItem a, IsoTextItem b)
        {
            if (a.Kind == IsoTextKind.Title || b.Kind == IsoTextKind.Title) return false;
            if (a.Text.Length == 0 || b.Text.Length == 0) return false;
            // At least one of the pair must be a stack or continuation note.
            return (IsNote(a.Kind) || IsNote(b.Kind))
                && NotesEndToEnd(a.At, a.Angle, TextWidth(a.Room, a.Height),
                    b.At, b.Angle, TextWidth(b.Room, b.Height), Math.Max(a.Height, b.Height));
        }

        /// <summary>Whether a text is a stack note or a continuation note.</summary>
        internal static bool IsNote(IsoTextKind kind) => kind == IsoTextKind.Stack || kind == IsoTextKind.Continuation;

        /// <summary>
        /// Whether two level notes' words stand end to end on one line: within a word gap of the
        /// same height and closer than three text heights apart along it.
        /// </summary>
        internal static bool NotesEndToEnd(Vec a, double angleA, double wa, Vec b, double angleB, double wb, double h)
        {
            // Only texts set level, within 1e-3 radians, are judged.
            if (Math.Abs(angleA) > 1e-3 || Math.Abs(angleB) > 1e-3) return false;
            if (Math.Abs(b.Y - a.Y) > WordGapH * h) return false;
            // This is the clear space along x, negative when the texts overlap.
            var gap = Math.Max(b.X - (a.X + wa), a.X - (b.X + wb));
            return gap < 3 * h;
        }

        /// <summary>Whether two runs of text read as one word when set end to end.</summary>
        internal static bool RunTogether(Vec a, double angleA, double wa, Vec b, double angleB, double wb, double h)
        {
            // Texts turned to different angles never read as one word.
            if (Math.Abs(angleA - angleB) > 1e-3) return false;
            var along = new Vec(Math.Cos(angleA), Math.Sin(angleA));
            var across = along.Perp;
            // An offset across the line of over 0.6 height puts the texts on different lines.
            if (Math.Abs((b - a).Dot(across)) > 0.6 * h) return false;

            double lo1 = 0, hi1 = wa, lo2 = (b - a).Dot(along), hi2 = lo2 + wb;
            // gap is the clear space along the line between the two runs, negative when they
            // overlap, which also counts. Example: a is 10 wide at 0 and b is 5 wide at 11, with h
            // 2. The gap of 1 is under 2.4, so they run together.
            var gap = Math.Max(lo2 - hi1, lo1 - hi2);
            return gap < WordGapH * h;
        }

        /// <summary>Short pipes whose two ends are both joins of three or more ends: one wrap enlarged.</summary>
        internal static IEnumerable<(int Index, Vec At)> JoinsTooClose(IReadOnlyList<IsoLine> pipes, double h)
        {
            var tol = 0.01 * h;
            // EndsAt counts the pipe's own end too, so an end where two other pipes meet scores 3.
            int EndsAt(Vec p) => pipes.Sum(l => ((l.A - p).Length <= tol ? 1 : 0) + ((l.B - p).Length <= tol ? 1 : 0));

            for (int i = 0; i < pipes.Count; i++)
            {
                var l = pipes[i];
                var len = (l.B - l.A).Length;
                // Zero-length pipes, and those at least JoinApartH heights long, are skipped.
                // Example: with h 4, tol is 0.04, and a pipe shorter than 8 qualifies if both its
                // ends sit on such joins.
                if (len <= tol || len >= JoinApartH * h - 1e-6 || EndsAt(l.A) < 3 || EndsAt(l.B) < 3)
                    continue;
                yield return (i, (l.A + l.B) * 0.5);
            }
        }

        /// <summary>Whether a line is a pipe, not a floor line or a leader.</summary>
        internal static bool IsPipeLine(IsoLine l) => l.Kind != IsoLineKind.FloorLine && l.Kind != IsoLineKind.Leader;

        /// <summary>Count every fault in a drawing, and where each lies.</summary>
        public static IsoClashCount Count(IsoDiagram d)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));
            var count = new IsoClashCount();

            // This is the text height that every tolerance is scaled by: the tallest text that is
            // not a title. With no such text it is the largest mark size over 1.6, so a mark of
            // size 8 gives 5. With neither texts nor marks it is 6.
            var h = d.Texts.Any(t => t.Kind != IsoTextKind.Title)
                ? d.Texts.Where(t => t.Kind != IsoTextKind.Title).Max(t => t.Height)
                : d.Marks.Select(m => m.Size / EmptyOffClearH).DefaultIfEmpty(6.0).Max();
            // If every text had zero height, every tolerance would be zero.
            if (h <= 0) h = 6.0;

            var pipes = d.Lines.Where(IsPipeLine).ToList();

            for (int i = 0; i < pipes.Count; i++)
                for (int k = i + 1; k < pipes.Count; k++)
                    if (Overlap(pipes[i], pipes[k], h) is { } at)
                    {
                        count.PipeOverlaps++;
                        count.Where.Add(at);
                    }

            // This holds both ends of every pipe, with repeats. A point where three pipes end
            // appears three times, which is how CrossNearJoint tells a tee.
            var ends = pipes.SelectMany(l => new[] { l.A, l.B }).ToList();
            for (int i = 0; i < pipes.Count; i++)
                for (int k = i + 1; k < pipes.Count; k++)
                {
                    // The near-joint test runs only on crossings already counted.
                    if (Cross(pipes[i], pipes[k], h))
                    {
                        count.Crossings++;
                        if (CrossNearJoint(pipes[i], pipes[k], ends, h) is { } near)
                        {
                            count.CrossNearJoint++;
                            count.Where.Add(near);
                        }
                    }
                    if (DoublesBack(pipes[i], pipes[k], h) is { } back)
                    {
                        count.DoubleBack++;
                        count.Where.Add(back);
                    }
                    // Pipes already counted as lying on each other are not counted again as too
                    // close. This test widens the gap to two text heights and asks for a shared
                    // run of one text height.
                    if (pipes[i].System != pipes[k].System
                        && Overlap(pipes[i], pipes[k], h) == null
                        && Overlap(pipes[i], pipes[k], h, SystemGapH, 1.0) is { } close)
                    {
                        count.CloseParallel++;
                        count.Where.Add(close);
                    }
                }

            foreach (var at in JoinsTooClose(pipes, h).Select(j => j.At))
            {
                count.JoinsClose++;
                count.Where.Add(at);
            }

            // Chains that double back add to the same count as pairs that do.
            foreach (var at in DoublingBack(pipes, h))
            {
                count.DoubleBack++;
                count.Where.Add(at);
            }

            // This runs over every ordered pair, because only the ends of the first pipe are
            // tested against the body of the second.
            for (int i = 0; i < pipes.Count; i++)
                for (int k = 0; k < pipes.Count; k++)
                    if (i != k && FalseJoint(pipes[i], pipes[k], h, d.Marks) is { } at)
                    {
                        count.FalseJoint++;
                        count.Where.Add(at);
                    }

            // A crossing counts as unbroken only when neither pipe has a break in its line at the
            // crossing.
            for (int i = 0; i < pipes.Count; i++)
                for (int k = i + 1; k < pipes.Count; k++)
                    if (Cross(pipes[i], pipes[k], h) && !Broken(pipes[i], pipes[k], h) && !Broken(pipes[k], pipes[i], h))
                    {
                        count.CrossUnbroken++;
                        count.Where.Add(CrossAt(pipes[i], pipes[k]));
                    }

            foreach (var t in d.Texts)
                if (LeaderAlongPipe(t, pipes, h) is { } at)
                {
                    count.LeaderOnPipe++;
                    count.Where.Add(at);
                }

            // There is one count per mark and pipe, placed at the mark's centre.
            foreach (var m in d.Marks)
                foreach (var l in pipes)
                    if (ThroughSquare(l, m, h))
                    {
                        count.PipeOnFixture++;
                        count.Where.Add(m.Center);
                    }

            var obstacles = Obstacles(d);
            // Each box grows by 0.2 of its own text's height.
            var lineBoxes = d.Texts.Select(t => TextBox(t, 0.2 * t.Height)).ToList();
            for (int i = 0; i < d.Texts.Count; i++)
            {
                var t = d.Texts[i];
                // A text's own leader does not count against it. Marks carry no line, so they
                // never match a leader. Each obstacle touched adds one to the count.
                foreach (var o in obstacles)
                    if ((t.Leader == null || !ReferenceEquals(o.Line, t.Leader)) && PolygonsTouch(lineBoxes[i], o.Points))
                    {
                        count.LabelOnLine++;
                        count.Where.Add(Middle(lineBoxes[i]));
                    }
            }

            foreach (var t in d.Texts)
                if (OffOwnPipe(t, pipes) is { } at)
                {
                    count.SizeOffPipe++;
                    count.Where.Add(at);
                }

            // Each box grows by half the allowed gap, so two boxes meet when their texts stand
            // nearer than the whole gap. Two labels of height 2 grow by 0.2 each and meet across a
            // gap under 0.4. An empty size tag grows by 0.3 of its height.
            var labelBoxes = d.Texts
                .Select(t => TextBox(t, (t.Kind == IsoTextKind.EmptySize ? 0.6 : 0.2) * 0.5 * t.Height))
                .ToList();

            // An empty size tag set on its own pipe without a leader is held to wider clearances.
            // Its box grown by 0.8 height must miss every other pipe, and its box grown by 2
            // heights must hold no crossing of its own pipe. Both failures count as a label on a
            // line.
            foreach (var t in d.Texts.Where(x => x.Kind == IsoTextKind.EmptySize && x.Leader == null && x.Pipe != null))
            {
                var wide = TextBox(t, EmptyClearH * t.Height);
                if (pipes.Any(l => !ReferenceEquals(l, t.Pipe) && PolygonsTouch(wide, new[] { l.A, l.B }))
                    || EmptyTagAtCrossing(TextBox(t, EmptyCrossClearH * t.Height), t.Pipe, pipes))
                {
                    count.LabelOnLine++;
                    count.Where.Add(Middle(wide));
                }
            }

            for (int i = 0; i < d.Texts.Count; i++)
                for (int k = i + 1; k < d.Texts.Count; k++)
                    if (PolygonsTouch(labelBoxes[i], labelBoxes[k]) || RunTogether(d.Texts[i], d.Texts[k]) || NotesEndToEnd(d.Texts[i], d.Texts[k]))
                    {
                        count.LabelOnLabel++;
                        // The fault is placed at the middle of the first label's box.
                        count.Where.Add(Middle(labelBoxes[i]));
                    }

            return count;
        }

        /// <summary>What a label may not sit on: every line but floor lines, and every mark's outline.</summary>
        internal static List<Obstacle> Obstacles(IsoDiagram d)
        {
            var list = new List<Obstacle>();
            // Leaders are obstacles too. Count exempts only a text's own leader.
            foreach (var l in d.Lines.Where(x => x.Kind != IsoLineKind.FloorLine))
                list.Add(new Obstacle(new[] { l.A, l.B }, l));
            foreach (var m in d.Marks)
                list.Add(new Obstacle(m.Outline(0), null));
            return list;
        }

        /// <summary>Where two near-collinear pipes lie on each other, at the default gap and length.</summary>
        internal static Vec? Overlap(IsoLine p, IsoLine q, double h) => Overlap(p, q, h, ParallelGapH, OverlapLengthH);

        /// <summary>
        /// The middle of the stretch where two pipes within 3° of each other run closer than
        /// <paramref name="gapH"/> for longer than <paramref name="lengthH"/>, or <c>null</c>.
        /// </summary>
        internal static Vec? Overlap(IsoLine p, IsoLine q, double h, double gapH, double lengthH)
        {
            var r = p.B - p.A;
            var lenP = r.Length;
            var lenQ = (q.B - q.A).Length;
            // A zero-length pipe has no direction and lies on nothing.
            if (lenP < 1e-9 || lenQ < 1e-9) return null;

            var u = r * (1.0 / lenP);
            var v = (q.B - q.A) * (1.0 / lenQ);
            // The cross product of two unit vectors is the sine of the angle between them. More
            // than 3° off parallel is no overlap, whichever way each pipe runs.
            if (Math.Abs(u.Cross(v)) > Math.Sin(3.0 * Math.PI / 180)) return null;

            var across = u.Perp;
            var offA = (q.A - p.A).Dot(across);
            var offB = (q.B - p.A).Dot(across);
            // One end of q within the gap is enough. Only both ends beyond it rule the pair out.
            if (Math.Abs(offA) >= gapH * h && Math.Abs(offB) >= gapH * h) return null;

            // q is projected onto p and clipped to p's length, so the overlap is measured on p.
            // Example: p from (0,0) to (10,0), q from (4,0.5) to (20,0.5), h 1. The offset 0.5 is
            // under 1, the shared stretch runs from 4 to 10 and is 6 long, over 0.5, so the answer
            // is (7,0).
            var alongA = (q.A - p.A).Dot(u);
            var alongB = (q.B - p.A).Dot(u);
            var lo = Math.Max(0.0, Math.Min(alongA, alongB));
            var hi = Math.Min(lenP, Math.Max(alongA, alongB));
            if (hi - lo <= lengthH * h) return null;
            return p.A + u * ((lo + hi) / 2);
        }

        /// <summary>Whether a pipe runs through a mark's square rather than into one of its ports.</summary>
        internal static bool ThroughSquare(IsoLine l, IsoMark m, double h)
        {
            if (m.Symbol != null)
            {
                if (m.Symbol.Water)
                {
                    // A pipe rising from the top face is the fixture's own supply.
                    var eps = Math.Max(h, 1.0) * 0.001;
                    // The far end must lie straight above the end that sits on the top face.
                    var top = m.Center.Y + m.Hi.Y;
                    foreach (var (p, q) in new[] { (l.A, l.B), (l.B, l.A) })
                        if (Math.Abs(p.Y - top) <= eps
                            && p.X >= m.Center.X + m.Lo.X - eps && p.X <= m.Center.X + m.Hi.X + eps
                            && Math.Abs(q.X - p.X) <= eps && q.Y > p.Y)
                            return false;
                    // Any other pipe within 0.2 height of a water fixture's outline passes through
                    // it.
                    return PolygonsTouch(m.Outline(0.2 * h), new[] { l.A, l.B });
                }

                // A pipe ending at the mark's centre connects to it.
                var same = Math.Max(h, 1.0) * 1e-6;
                if ((l.A - m.Center).Length <= same || (l.B - m.Center).Length <= same) return false;

                var tol = Math.Max(h, 1.0) * 0.001;
                if (m.Symbol.Axis is { } axis)
                {
                    // A pipe along the symbol's axis through its centre is the line it sits on.
                    var s = l.B - l.A;
                    // The pipe must lie within 3° of the axis and pass within tol of the centre.
                    if (s.Length > tol && Math.Abs(s.Unit.Cross(axis)) < Math.Sin(3.0 * Math.PI / 180)
                        && Math.Abs((m.Center - l.A).Cross(s.Unit)) <= tol)
                        return false;
                }

                if (m.Symbol.SidePort is { } sidePort)
                {
                    // A drop from the side port.
                    var port = m.Center + sidePort;
                    // A pipe leaving the side port straight toward lower Y is the drop, not a
                    // pass-through.
                    foreach (var (u, v) in new[] { (l.A, l.B), (l.B, l.A) })
                        if ((u - port).Length <= tol && Math.Abs(v.X - u.X) <= tol && v.Y < u.Y)
                            return false;
                }

                if (m.Symbol.HasPorts)
                {
                    var lo = m.Center + m.Lo;
                    var hi = m.Center + m.Hi;
                    bool In(Vec p, double grow) => p.X > lo.X - grow && p.X < hi.X + grow && p.Y > lo.Y - grow && p.Y < hi.Y + grow;
                    bool OnEdge(Vec p) => In(p, tol) && !In(p, -tol);

                    // A pipe ending on the box's edge from outside connects to it.
                    if ((OnEdge(l.A) && !In(l.B, -tol) || OnEdge(l.B) && !In(l.A, -tol))
                        && !In((l.A + l.B) * 0.5, -tol))
                        return false;
                }

                // A symbol that ends a system keeps other systems 1.5 heights off. Its own system
                // is judged by the 0.2 height margin below.
                if (m.Symbol.EndOf is { } system && l.System != system
                    && PolygonsTouch(m.Outline(1.5 * h), new[] { l.A, l.B }))
                    return true;
                return PolygonsTouch(m.Outline(0.2 * h), new[] { l.A, l.B });
            }

            var half = m.Size / 2;
            bool Inside(Vec p) => Math.Abs(p.X - m.Center.X) <= half + 1e-6 && Math.Abs(p.Y - m.Center.Y) <= half + 1e-6;
            // With no symbol the mark is a square of side Size, and a pipe ending inside it
            // connects.
            if (Inside(l.A) || Inside(l.B)) return false;

            // Example: size 4 and h 5 give a square reaching 3 each way from the centre.
            var r = half + 0.2 * h;
            return PolygonsTouch(new[]
            {
                m.Center + new Vec(-r, -r), m.Center + new Vec(r, -r),
                m.Center + new Vec(r, r), m.Center + new Vec(-r, r),
            }, new[] { l.A, l.B });
        }

        /// <summary>Whether two pipes cross clear of their ends by a quarter text height.</summary>
        internal static bool Cross(IsoLine p, IsoLine q, double h)
        {
            Vec r = p.B - p.A, s = q.B - q.A;
            var den = r.Cross(s);
            if (Math.Abs(den) < 1e-12) return false;

            var t = (q.A - p.A).Cross(s) / den;
            var u = (q.A - p.A).Cross(r) / den;
            // The end clearance is a quarter text height in length, turned into a fraction of each
            // pipe. Example: h 4 on a pipe 10 long gives 0.1, so the crossing must lie between 1
            // and 9 along it.
            var endP = h * 0.25 / Math.Max(r.Length, 1e-12);
            var endQ = h * 0.25 / Math.Max(s.Length, 1e-12);
            return t > endP && t < 1 - endP && u > endQ && u < 1 - endQ;
        }

        /// <summary>Where two pipes sharing an end turn back on each other by less than the double-back angle.</summary>
        internal static Vec? DoublesBack(IsoLine p, IsoLine q, double h)
        {
            var eps = Math.Max(h, 1.0) * 1e-4;
            foreach (var (at, other) in new[] { (p.A, p.B), (p.B, p.A) })
            {
                Vec far;
                if ((q.A - at).Length <= eps) far = q.B;
                else if ((q.B - at).Length <= eps) far = q.A;
                else continue;

                var u = other - at;
                var v = far - at;
                // A zero-length pipe at the shared end cannot be judged.
                if (u.Length < eps || v.Length < eps) return null;
                // This is the cosine of the angle between the two pipes as seen from the joint.
                // Over cos 35°, they leave the joint within 35° of each other, one folded back
                // along the other.
                if (u.Dot(v) / (u.Length * v.Length) > Math.Cos(DoubleBackDegrees * Math.PI / 180)) return at;
                // Only the first shared end found is judged, so a pair sharing both ends is
                // decided at p.A.
                return null;
            }
            return null;
        }

        /// <summary>
        /// Where a chain of short runs of one system keeps turning one way past a right angle, and
        /// where a pipe crosses one of its own system's pipes across a short connector.
        /// </summary>
        public static List<Vec> DoublingBack(IReadOnlyList<IsoLine> pipes, double h)
        {
            var found = new List<Vec>();
            var eps = Math.Max(h, 1.0) * 1e-4;
            bool Same(Vec p, Vec q) => (p - q).Length <= eps;

            var n = pipes.Count;
            // touching lists the same-system pipes that meet pipe i, either end to end or with
            // one's end on the other's body, so a tee counts.
            var touching = new List<int>[n];
            for (int i = 0; i < n; i++)
            {
                touching[i] = new List<int>();
                for (int j = 0; j < n; j++)
                {
                    if (i == j || pipes[i].System != pipes[j].System) continue;
                    var a = pipes[i];
                    var b = pipes[j];
                    if (AlignGeometry.SegmentDistance(b.A, b.B, a.A) <= eps || AlignGeometry.SegmentDistance(b.A, b.B, a.B) <= eps
                        || AlignGeometry.SegmentDistance(a.A, a.B, b.A) <= eps || AlignGeometry.SegmentDistance(a.A, a.B, b.B) <= eps)
                        touching[i].Add(j);
                }
            }

            var shortRun = 1.5 * h;
            var seen = new HashSet<int>();
            for (int i = 0; i < n; i++)
            {
                // Only short runs, 1.5 heights or less, start or join a chain. Each pipe joins at
                // most one chain.
                if (seen.Contains(i) || (pipes[i].B - pipes[i].A).Length > shortRun) continue;

                var chain = new List<int> { i };
                seen.Add(i);
                foreach (var forward in new[] { true, false })
                {
                    var cur = i;
                    var at = forward ? pipes[i].B : pipes[i].A;
                    // 64 steps each way bound the walk.
                    for (int step = 0; step < 64; step++)
                    {
                        var next = Enumerable.Range(0, n)
                            .Where(j => j != cur && pipes[j].System == pipes[cur].System
                                && (Same(pipes[j].A, at) || Same(pipes[j].B, at)
                                    || AlignGeometry.SegmentDistance(pipes[j].A, pipes[j].B, at) <= eps))
                            .ToList();
                        // The chain stops where the path branches or ends: exactly one same-system
                        // pipe must meet the free end.
                        if (next.Count != 1) break;
                        var k = next[0];
                        if (seen.Contains(k)) break;
                        // It also stops at a long pipe, or at one that the free end touches
                        // mid-way rather than at an end.
                        if ((pipes[k].B - pipes[k].A).Length > shortRun || !Same(pipes[k].A, at) && !Same(pipes[k].B, at)) break;

                        seen.Add(k);
                        if (forward) chain.Add(k); else chain.Insert(0, k);
                        at = Same(pipes[k].A, at) ? pipes[k].B : pipes[k].A;
                        cur = k;
                    }
                }

                // A lone short run has no turn to add up.
                if (chain.Count < 2) continue;

                var first = pipes[chain[0]];
                var second = pipes[chain[1]];
                // start is the first pipe's end not shared with the second, so the points run in
                // order along the chain.
                var start = Same(first.A, second.A) || Same(first.A, second.B) ? first.B : first.A;
                var points = new List<Vec> { start };
                var last = start;
                foreach (var k in chain)
                {
                    var end = Same(pipes[k].A, last) ? pipes[k].B : pipes[k].A;
                    points.Add(end);
                    last = end;
                }

                var turn = 0.0;
                var oneWay = true;
                var sense = 0;
                for (int k = 1; k + 1 < points.Count; k++)
                {
                    var u = points[k] - points[k - 1];
                    var v = points[k + 1] - points[k];
                    if (u.Length < eps || v.Length < eps) continue;
                    // This is the signed turn at each corner, between -π and π.
                    var angle = Math.Atan2(u.Cross(v), u.Dot(v));
                    var sign = Math.Sign(angle);
                    if (sense != 0 && sign != 0 && sign != sense) oneWay = false;
                    if (sign != 0) sense = sign;
                    turn += angle;
                }
                // Example: three corners each turning 60° the same way total 180°, over the right
                // angle, so the chain is reported at its middle point. A single turn the other way
                // clears it.
                if (oneWay && Math.Abs(turn) > Math.PI / 2 + 1e-6)
                    found.Add(points[points.Count / 2]);
            }

            for (int i = 0; i < n; i++)
            {
                // Only lines of kind Pipe take part in the crossing test.
                if (pipes[i].Kind != IsoLineKind.Pipe) continue;
                foreach (var j in touching[i])
                {
                    // j must be shorter than i: it is the short connector.
                    if ((pipes[j].B - pipes[j].A).Length >= (pipes[i].B - pipes[i].A).Length) continue;
                    foreach (var k in touching[j])
                    {
                        // k meets the connector but not i itself, and it crosses i clear of i's
                        // ends.
                        if (k == i || pipes[k].Kind != IsoLineKind.Pipe || touching[i].Contains(k) || !Cross(pipes[i], pipes[k], h))
                            continue;
                        var x = CrossAt(pipes[i], pipes[k]);
                        // A crossing already found is not added twice.
                        if (!found.Any(f => (f - x).Length <= eps))
                            found.Add(x);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Where two pipes cross within two text heights of a pipe end, or within three of a
        /// point where three or more ends meet.
        /// </summary>
        internal static Vec? CrossNearJoint(IsoLine p, IsoLine q, IEnumerable<Vec> ends, double h)
        {
            Vec r = p.B - p.A, s = q.B - q.A;
            var den = r.Cross(s);
            if (Math.Abs(den) < 1e-12) return null;

            // x is where the lines through the two pipes meet. It is not checked against the
            // segments here: Count calls this only for pairs that Cross has passed.
            var x = p.A + r * ((q.A - p.A).Cross(s) / den);
            var near = 2 * h;
            var tee = 3 * h;
            var all = ends as IList<Vec> ?? ends.ToList();
            var same = 1e-6 * Math.Max(h, 1.0);
            foreach (var e in all)
            {
                var dx = e.X - x.X;
                var dy = e.Y - x.Y;
                if (Math.Abs(dx) > tee || Math.Abs(dy) > tee) continue;
                var d2 = dx * dx + dy * dy;
                if (d2 < near * near) return x;
                // Example: with h 2, an end 5 away is past the 4 allowed near a joint but inside
                // the 6 allowed near a tee. So it counts only if three or more ends sit at that
                // point.
                if (d2 < tee * tee && all.Count(o => Math.Abs(o.X - e.X) <= same && Math.Abs(o.Y - e.Y) <= same) >= 3)
                    return x;
            }
            return null;
        }

        /// <summary>Where a size tag sits nearer another pipe than its own.</summary>
        internal static Vec? OffOwnPipe(IsoTextItem t, IReadOnlyList<IsoLine> pipes)
        {
            // Only size tags set on a pipe without a leader are judged.
            if (t.Pipe == null || t.Leader != null || t.Kind != IsoTextKind.Size && t.Kind != IsoTextKind.EmptySize)
                return null;

            var mid = Middle(TextBox(t));
            var own = AlignGeometry.SegmentDistance(t.Pipe.A, t.Pipe.B, mid);
            foreach (var l in pipes)
                if (!ReferenceEquals(l, t.Pipe) && AlignGeometry.SegmentDistance(l.A, l.B, mid) < own - 0.05 * t.Height)
                    return mid;
            return null;
        }

        /// <summary>
        /// Where an end of <paramref name="l"/> sits on <paramref name="m"/> in the drawing though the
        /// two may not join, or lie apart in space.
        /// </summary>
        internal static Vec? FalseJoint(IsoLine l, IsoLine m, double h, IReadOnlyList<IsoMark> bodies = null)
        {
            // Both pipes need their positions in space. Without them there is nothing to compare.
            if (!(l.Space is { } ls) || !(m.Space is { } ms)) return null;

            var reach = FalseJointH * h;
            // Item1 and Item2 go with A, and Item3 and Item4 with B.
            foreach (var (at, space, z) in new[] { (l.A, ls.Item1, ls.Item2), (l.B, ls.Item3, ls.Item4) })
            {
                // This cheap box test runs before the segment distance.
                if (at.X < Math.Min(m.A.X, m.B.X) - reach || at.X > Math.Max(m.A.X, m.B.X) + reach
                    || at.Y < Math.Min(m.A.Y, m.B.Y) - reach || at.Y > Math.Max(m.A.Y, m.B.Y) + reach)
                    continue;
                var gap = AlignGeometry.SegmentDistance(m.A, m.B, at);
                if (gap > reach) continue;
                // Example: with h 4, ends 1 apart in the drawing are a false joint if the systems
                // may not join, or if in space they lie more than 5 apart.
                if (!MayJoin(l.System, m.System) || SpaceDistance(space, z, ms.Item1, ms.Item2, ms.Item3, ms.Item4) > gap + h)
                    return at;
            }
            return null;
        }

        /// <summary>Whether a point lies in a mark's box grown by <paramref name="grow"/>.</summary>
        private static bool InOutline(IsoMark b, Vec p, double grow)
        {
            var lo = b.Center + b.Lo;
            var hi = b.Center + b.Hi;
            return p.X >= lo.X - grow && p.X <= hi.X + grow && p.Y >= lo.Y - grow && p.Y <= hi.Y + grow;
        }

        /// <summary>Whether pipes of two systems may join: the same system, drain with vent, or the hot pair.</summary>
        internal static bool MayJoin(PipeSystem a, PipeSystem b)
        {
            bool Drain(PipeSystem s) => s == PipeSystem.Waste || s == PipeSystem.Vent;
            bool Hot(PipeSystem s) => s == PipeSystem.HotWater || s == PipeSystem.HotWaterReturn;

            // The same system may always join. Otherwise only waste with vent, or the two hot
            // systems, may join, in either order.
            if (a == b) return true;
            return Drain(a) && Drain(b) || Hot(a) && Hot(b);
        }

        /// <summary>The distance in space from a point to a segment.</summary>
        internal static double SpaceDistance(Vec p, double pz, Vec a, double az, Vec b, double bz)
        {
            var sx = b.X - a.X;
            var sy = b.Y - a.Y;
            var sz = bz - az;
            var px = p.X - a.X;
            var py = p.Y - a.Y;
            var pzr = pz - az;
            var len2 = sx * sx + sy * sy + sz * sz;
            // t is clamped so the nearest point stays on the segment. A zero-length segment is
            // measured from a. Example: a at (0,0) height 0, b at (10,0) height 0, and p at (5,0)
            // height 3 give 3.
            var t = len2 < 1e-18 ? 0.0 : Math.Max(0.0, Math.Min(1.0, (px * sx + py * sy + pzr * sz) / len2));
            var dx = px - sx * t;
            var dy = py - sy * t;
            var dz = pzr - sz * t;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Whether <paramref name="behind"/> is broken where <paramref name="front"/> crosses it.</summary>
        internal static bool Broken(IsoLine behind, IsoLine front, double h)
        {
            if (behind.Breaks.Count == 0) return false;

            Vec r = behind.B - behind.A, s = front.B - front.A;
            var den = r.Cross(s);
            if (Math.Abs(den) < 1e-12) return false;

            var t = (front.A - behind.A).Cross(s) / den;
            // Breaks are ranges of behind's parameter, 0 at A and 1 at B, with 1e-9 of slack at
            // both ends.
            return behind.Breaks.Any(b => t > b.Item1 - 1e-9 && t < b.Item2 + 1e-9);
        }

        /// <summary>Where the lines through two pipes meet; the first pipe's start if they are parallel.</summary>
        internal static Vec CrossAt(IsoLine p, IsoLine q)
        {
            Vec r = p.B - p.A, s = q.B - q.A;
            var den = r.Cross(s);
            if (Math.Abs(den) < 1e-12) return p.A;
            return p.A + r * ((q.A - p.A).Cross(s) / den);
        }

        /// <summary>Where a text's leader runs along a pipe.</summary>
        internal static Vec? LeaderAlongPipe(IsoTextItem t, IReadOnlyList<IsoLine> pipes, double h)
        {
            if (t.Leader == null) return null;
            foreach (var l in pipes)
                if (Overlap(t.Leader, l, h, 0.5, 1.0) is { } at)
                    return at;
            return null;
        }

        /// <summary>Whether two convex polygons (or segments) touch.</summary>
        internal static bool PolygonsTouch(Vec[] a, Vec[] b)
        {
            // The bounding-box test is a cheap reject before the separating-axis test.
            if (!BoxesMeet(a, b)) return false;
            // Shapes that meet along an edge or at a corner count as touching, since only a strict
            // gap separates them.
            return !Separated(a, b) && !Separated(b, a);
        }

        private static bool BoxesMeet(Vec[] a, Vec[] b)
        {
            double aMinX = double.MaxValue, aMinY = double.MaxValue, aMaxX = double.MinValue, aMaxY = double.MinValue;
            foreach (var p in a)
            {
                aMinX = Math.Min(aMinX, p.X);
                aMinY = Math.Min(aMinY, p.Y);
                aMaxX = Math.Max(aMaxX, p.X);
                aMaxY = Math.Max(aMaxY, p.Y);
            }
            // A point of b inside a's box is a quick yes.
            foreach (var p in b)
                if (p.X >= aMinX && p.X <= aMaxX && p.Y >= aMinY && p.Y <= aMaxY)
                    return true;

            double bMinX = double.MaxValue, bMinY = double.MaxValue, bMaxX = double.MinValue, bMaxY = double.MinValue;
            foreach (var p in b)
            {
                bMinX = Math.Min(bMinX, p.X);
                bMinY = Math.Min(bMinY, p.Y);
                bMaxX = Math.Max(bMaxX, p.X);
                bMaxY = Math.Max(bMaxY, p.Y);
            }
            return aMinX <= bMaxX && bMinX <= aMaxX && aMinY <= bMaxY && bMinY <= aMaxY;
        }

        /// <summary>Whether an edge normal of <paramref name="a"/> separates the two shapes.</summary>
        private static bool Separated(Vec[] a, Vec[] b)
        {
            // A two-point array is a segment with one edge. Wrapping round would test the same
            // edge twice.
            var edges = a.Length == 2 ? 1 : a.Length;
            for (int i = 0; i < edges; i++)
            {
                var edge = a[(i + 1) % a.Length] - a[i];
                if (edge.Length < 1e-12) continue;
                // The normal need not be unit length, because both shapes are projected onto the
                // same one.
                var normal = edge.Perp;

                double aLo = double.MaxValue, aHi = double.MinValue, bLo = double.MaxValue, bHi = double.MinValue;
                foreach (var p in a)
                {
                    var d = p.Dot(normal);
                    aLo = Math.Min(aLo, d);
                    aHi = Math.Max(aHi, d);
                }
                foreach (var p in b)
                {
                    var d = p.Dot(normal);
                    bLo = Math.Min(bLo, d);
                    bHi = Math.Max(bHi, d);
                }
                if (aHi < bLo || bHi < aLo) return true;
            }
            return false;
        }

        private static Vec Middle(Vec[] pts)
        {
            var sum = new Vec(0, 0);
            foreach (var p in pts)
                sum += p;
            return sum * (1.0 / pts.Length);
        }

        /// <summary>Something a label may not sit on, and the line it is, if any.</summary>
        internal readonly struct Obstacle
        {
            public Obstacle(Vec[] points, IsoLine line)
            {
                Points = points;
                Line = line;
            }

            public Vec[] Points { get; }

            public IsoLine Line { get; }
        }
    }
}
