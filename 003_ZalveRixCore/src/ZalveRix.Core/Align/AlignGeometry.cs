using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.Align
{
    /// <summary>
    /// What kind of thing a spot on a drawing is.
    /// </summary>
    public enum AlignPartKind
    {
        /// <summary>An edge of the object being moved.</summary>
        Edge,
        /// <summary>The center or middle of the object.</summary>
        Center,
        /// <summary>A whole straight segment.</summary>
        Segment,
    }

    /// <summary>
    /// How a line-up settled.
    /// </summary>
    public enum AlignOutcome
    {
        /// <summary>It moves.</summary>
        Move,
        /// <summary>It was already lined up. Nothing moves.</summary>
        AlreadyLinedUp,
        /// <summary>Nothing on it is parallel to the reference.</summary>
        NotParallel,
        /// <summary>There is nothing in it to line up at all.</summary>
        NothingToLineUp,
    }

    /// <summary>
    /// The geometry of the Align command, and nothing else. No AutoCAD, so it is
    /// tested on its own: the parallel test, the parts of each object, which part
    /// lines up, and how close counts as already lined up.
    /// </summary>
    public static class AlignGeometry
    {
        // One hundredth of a degree.
        public const double ParallelToleranceDegrees = 0.01;

        /// <summary>
        /// Comparing against the sine of the angle rather than the angle needs no arcsin. Sin of
        /// 0.01 degrees is about 0.000175.
        /// </summary>
        private static readonly double SinTolerance =
            Math.Sin(ParallelToleranceDegrees * Math.PI / 180.0);

        /// <summary>
        /// True when two directions are the same line of the drawing, whichever way
        /// either of them points.
        /// </summary>
        public static bool Parallel(Vec a, Vec b)
        {
            var ua = a.Unit;
            var ub = b.Unit;
            // A zero vector has no direction, so it is never parallel to anything.
            if (ua.Length <= 0 || ub.Length <= 0) return false;
            // The cross product of two unit vectors is the sine of the angle between them. It is
            // the same size at θ and 180°−θ, so opposite directions also count as parallel.
            return Math.Abs(ua.Cross(ub)) <= SinTolerance;
        }

        /// <summary>
        /// The edges, center and middle of a rectangle from its bottom-left corner,
        /// the direction it runs along, and its size.
        /// </summary>
        public static IReadOnlyList<AlignPart> BoxParts(Vec corner, Vec along, double width, double height)
        {
            var u = along.Unit;
            // A zero direction falls back to (1, 0), so the box still gets its six parts.
            if (u.Length <= 0) u = new Vec(1.0, 0.0);
            var v = u.Perp;
            return new[]
            {
                // The left edge, the center and the right edge, running across.
                new AlignPart("left edge", AlignPartKind.Edge, corner, v),
                new AlignPart("center", AlignPartKind.Center, corner + u * (width / 2.0), v),
                new AlignPart("right edge", AlignPartKind.Edge, corner + u * width, v),

                // The bottom, the middle and the top.
                new AlignPart("bottom edge", AlignPartKind.Edge, corner, u),
                new AlignPart("middle", AlignPartKind.Center, corner + v * (height / 2.0), u),
                new AlignPart("top edge", AlignPartKind.Edge, corner + v * height, u),
            };
        }

        /// <summary>
        /// The parts of a circle. With a reference direction: the two edges parallel
        /// to it and the center, which carries no direction. Otherwise the parts of
        /// the square around it, along the drawing's X axis.
        /// </summary>
        public static IReadOnlyList<AlignPart> CircleParts(Vec center, double radius, AlignReference reference, Vec axisX)
        {
            if (reference.Direction is { } d)
            {
                // The two edges sit one radius either side of the center, across the reference,
                // and both run along it.
                var u = d.Perp;
                return new[]
                {
                    new AlignPart("edge", AlignPartKind.Edge, center + u * radius, d),
                    new AlignPart("edge", AlignPartKind.Edge, center - u * radius, d),
                    new AlignPart("center", AlignPartKind.Center, center, null),
                };
            }
            var axis = axisX.Unit.Length > 0 ? axisX.Unit : new Vec(1.0, 0.0);
            // Shifting back one radius along and one across puts the center in the middle. For a
            // radius of 2 the square is 4 by 4, with its center at the circle's center.
            return BoxParts(center - axis * radius - axis.Perp * radius, axis, 2.0 * radius, 2.0 * radius);
        }

        /// <summary>
        /// The segment as one part. A segment with no length gives nothing.
        /// </summary>
        public static IReadOnlyList<AlignPart> SegmentParts(Vec a, Vec b)
        {
            // A zero-length segment has no direction to line up, so it gives no part.
            if ((b - a).Length <= 0) return Array.Empty<AlignPart>();
            return new[] { new AlignPart("segment", AlignPartKind.Segment, a, b - a) };
        }

        /// <summary>
        /// Distance from a click to a part: across its line when it has a direction,
        /// else straight to its point.
        /// </summary>
        public static double Distance(AlignPart part, Vec click)
        {
            if (part.Direction is not { } dir)
                return (click - part.Point).Length;               // a bare point
            return Math.Abs(dir.Cross(click - part.Point));       // perpendicular to the line
        }

        /// <summary>The edge nearest to where it was clicked; centers and bare points are skipped.</summary>
        public static AlignPart NearestEdge(IReadOnlyList<AlignPart> parts, Vec click)
        {
            // Gives null when no part has a direction and is not a center.
            return parts.Where(p => p.Direction.HasValue && p.Kind != AlignPartKind.Center).OrderBy(p => Distance(p, click)).FirstOrDefault();
        }

        /// <summary>
        /// Decide what a pick does, given the reference to line up to: which part
        /// lines up, and how far it moves, if at all.
        /// </summary>
        public static AlignResult Solve(AlignReference reference, IReadOnlyList<AlignPart> parts, Vec click, Vec axisX)
        {
            // An empty list never reaches the sort below, which would throw on no candidates.
            if (parts.Count == 0) return new AlignResult(AlignOutcome.NothingToLineUp, default(Vec), null);

            // Only parts parallel to the reference, whichever way they point, and bare points.
            List<AlignPart> cands;
            if (reference.Direction is { } rd)
            {
                // A bare point can be moved onto any line, so it is always kept.
                cands = parts.Where(p => !p.Direction.HasValue  || Parallel (p.Direction.Value, rd)).ToList();
                if (cands.Count == 0) return new AlignResult(AlignOutcome.NotParallel, default(Vec), null);
            }
            else
            {
                // A point reference takes any edge as it is; a bare point is tried
                // along both axes of the drawing.
                var axis = axisX.Unit;
                var ax = axis.Length > 0 ? axisX.Unit : new Vec(1.0, 0.0);
                cands = new List<AlignPart>();
                foreach (var p in parts)
                {
                    if (p.Direction.HasValue) cands.Add(p);   // an edge keeps its own direction
                    else
                    {
                        // A directionless handle (circle center, arc end, midpoint)
                        // carries no orientation.
                        cands.Add(new AlignPart(p.Label, p.Kind, p.Point, ax.Perp));
                        // Trying both axes lets the click pick which way the point moves. The line
                        // that passes nearest the click wins.
                        cands.Add(new AlignPart(p.Label, p.Kind, p.Point, ax));
                    }
                }
            }

            // The list is never empty here: an empty list returned early, and with no reference
            // direction every part adds at least one candidate.
            var part = cands.OrderBy(p => Distance(p, click)).First();
            var move = MoveFor(reference, part);

            // Distance wobbles in its last bit. Relative to the size of the
            // coordinates, not to zero, so that wobble does not count as a move.
            double scale = Math.Max(1.0, Math.Max(Math.Abs(part.Point.X), Math.Abs(part.Point.Y)));
            // At coordinates near 1,000,000 the cutoff is 0.001. Near the origin it stays 1e-9.
            if (move.Length <= 1e-9 * scale)
                return new AlignResult(AlignOutcome.AlreadyLinedUp, default(Vec), part);

            return new AlignResult(AlignOutcome.Move, move, part);
        }

        /// <summary>
        /// The move that puts the part on the reference: across the reference's
        /// direction when it has one, else across the part's own direction, else
        /// straight to the reference point.
        /// </summary>
        public static Vec MoveFor(AlignReference reference, AlignPart part)
        {
            if (reference.Direction is { } rd)
            {
                var n = rd.Perp;
                // Only the part of the offset across the reference is kept. The part lands on the
                // line without sliding along it.
                return n * n.Dot(reference.Point - part.Point);
            }
            if (part.Direction is { } pd)
            {
                var n = pd.Perp;
                return n * n.Dot(reference.Point - part.Point);
            }
            // Two bare points: the part moves all the way onto the reference point.
            return reference.Point - part.Point;        // neither carries a line
        }

        /// <summary>
        /// The index of the segment nearest to the click, or -1 when there are none.
        /// </summary>
        public static int NearestSegment(IReadOnlyList<(Vec A, Vec B)> segments, Vec click)
        {
            // Gives -1 for an empty list. On a tie the earlier segment wins, because the test is
            // strictly less.
            int best = -1; double bestD = double.MaxValue;
            for (int i = 0; i < segments.Count; i++)
            {
                double d = SegmentDistance(segments[i].A, segments[i].B, click);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Distance to the nearest point of the segment, not of its endless line, since t is held
        /// between 0 and 1. For a = (0,0), b = (10,0) and p = (15,3), t is 1, so the distance is to
        /// (10,0): √34 ≈ 5.83.
        /// </summary>
        public static double SegmentDistance(Vec a, Vec b, Vec p)
        {
            var ab = b - a;
            double len2 = ab.Dot(ab);
            // A zero-length segment is treated as its one point.
            if (len2 <= 0) return (p - a).Length;
            double t = Math.Max(0.0, Math.Min(1.0, (p - a).Dot(ab) / len2));
            return (p - (a + ab * t)).Length;
        }

        /// <summary>Dash,gap pairs along one segment. Caps the count at 400, stretching the dash and gap rather than letting a long line take long to draw.</summary>
        public static IReadOnlyList<(Vec A, Vec B)> Dashes(Vec a, Vec b, double dash, double gap)
        {
            var pairs = new List<(Vec, Vec)>();
            double len = (b - a).Length;
            // No length or no dash gives no pairs. A negative gap is drawn as no gap.
            if (len <= 0 || dash <= 0) return pairs;
            if (gap < 0) gap = 0;
            double period = dash + gap;
            // The dash and the period grow by the same factor, so the gap grows too. For a length
            // of 1000 with dash 1 and gap 1 there are 500 periods. That gives s = 1.25, dash 1.25,
            // period 2.5 and 400 pairs.
            if (len / period > 400) { double s = (len / period) / 400.0; dash *= s; period *= s; }
            var u = (b - a).Unit;
            for (double t = 0; t < len; t += period)
                pairs.Add((a + u * t, a + u * Math.Min(len, t + dash)));
            return pairs;
        }

        /// <summary>
        /// Which way a move goes along the drawing's axes, within one degree: left,
        /// right, up or down, else across.
        /// </summary>
        public static string DirectionWord(Vec move, Vec axisX)
        {
            var axis = axisX.Unit.Length > 0 ? axisX.Unit : new Vec(1.0, 0.0);
            var perp = axis.Perp;
            double along = move.Dot(axis), across = move.Dot(perp);
            // Sin of one degree is about 0.01745. A move counts as along an axis when its sideways
            // part is at most that share of its length.
            double tol = Math.Sin(Math.PI / 180.0);
            double len = move.Length;
            // A zero move has no way to go, so it reads "across".
            if (len <= 0) return "across";
            if (Math.Abs(across) <= tol * len) return along < 0 ? "left" : "right";
            if (Math.Abs(along) <= tol * len) return across < 0 ? "down" : "up";
            return "across";
        }
    }
}
