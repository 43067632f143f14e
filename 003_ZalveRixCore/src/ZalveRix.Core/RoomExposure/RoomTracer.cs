using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// The outline the room tool picked and the gaps its boundary ran through
    /// that were not walls.
    /// </summary>
    public sealed class TraceResult
    {
        public TraceResult(
            IReadOnlyList<Vec> outline,
            IReadOnlyList<(Vec A, Vec B)> gapsClosed,
            IReadOnlyList<(Vec A, Vec B)> unconfirmed = null)
        {
            Outline = outline;
            GapsClosed = gapsClosed;
            // With no unconfirmed list given, every closing counts as unconfirmed.
            Unconfirmed = unconfirmed ?? gapsClosed;
        }

        /// <summary>
        /// The closings a door cannot explain. They are bridged still; they
        /// just are not announced as doors.
        /// </summary>
        public IReadOnlyList<(Vec A, Vec B)> Unconfirmed { get; private set; }

        /// <summary>Null when no room enclosed the click.</summary>
        public IReadOnlyList<Vec> Outline { get; private set; }

        /// <summary>The gaps bridged to make that boundary.</summary>
        public IReadOnlyList<(Vec A, Vec B)> GapsClosed { get; private set; }

    }

    /// <summary>The segment tests and the door rules the room tools trace walls with.</summary>
    public static class RoomTracer
    {
        /// <summary>A door opening is at least this wide, and at most the upper bound.</summary>
        public const double MinDoorFt = 2.0;
        public const double MaxDoorFt = 6.0;

        /// <summary>
        /// Where the segments p1-p2 and q1-q2 cross, as the share along each; false when they
        /// are parallel or do not meet.
        /// </summary>
        public static bool Intersect(Vec p1, Vec p2, Vec q1, Vec q2, out double t, out double u)
        {
            Vec a = p2 - p1, b = q2 - q1;
            double den = a.Cross(b);
            t = u = 0;
            // The cutoff scales with the segment lengths, so drawing units do not matter; a
            // zero-length segment always returns false.
            if (Math.Abs(den) < 1e-12 * Math.Max(1, a.Length * b.Length)) return false;
            t = (q1 - p1).Cross(b) / den;
            u = (q1 - p1).Cross(a) / den;
            // Both ends are inclusive, so segments that only touch still count as meeting.
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }

        /// <summary>
        /// The door openings in the walls as drawn: two wall ends on one line, facing each other
        /// across a door's width, with no wall running through the span between them.
        /// </summary>
        public static List<(Vec A, Vec B)> DoorGaps(List<(Vec A, Vec B)> walls, double unitsPerFoot)
        {
            // tol is one inch and reach six feet: at 12 units per foot, 1 and 72 units.
            double tol = unitsPerFoot / 12.0, reach = MaxDoorFt * unitsPerFoot;
            var gaps = new List<(Vec A, Vec B)>();
            var ends = walls.SelectMany((w, i) => new[] { (Wall: i, At: w.A, Out: (w.A - w.B).Unit), (Wall: i, At: w.B, Out: (w.B - w.A).Unit) }).ToList();
            // Ends by grid cell a door wide, so each end is asked only of the ends near it.
            var grid = ends.Select((e, i) => (e, i)).ToLookup(x => ((long)Math.Floor(x.e.At.X / reach), (long)Math.Floor(x.e.At.Y / reach)), x => x.i);
            foreach (var p in ends)
            {
                long cx = (long)Math.Floor(p.At.X / reach), cy = (long)Math.Floor(p.At.Y / reach);
                // Ends must point at each other within about 2.6 degrees, the far end must lie
                // within an inch of this end's line, and it must be ahead of it.
                var best = Enumerable.Range(-1, 3).SelectMany(dx => Enumerable.Range(-1, 3).SelectMany(dy => grid[(cx + dx, cy + dy)]))
                    .Select(i => ends[i]).Where(q => q.Wall != p.Wall && q.Out.Dot(p.Out) < -0.999)
                    .Select(q => (q, Span: (q.At - p.At).Length))
                    .Where(x => x.Span >= MinDoorFt * unitsPerFoot && x.Span <= reach
                        && Math.Abs((x.q.At - p.At).Cross(p.Out)) <= tol && (x.q.At - p.At).Dot(p.Out) > 0)
                    .OrderBy(x => x.Span).Select(x => (Vec?)x.q.At).FirstOrDefault();
                if (best is not Vec b) continue;
                // A crossing within an inch of either end is ignored, so the two walls ending at
                // the gap do not block it.
                bool walled = walls.Any(w => Intersect(p.At, b, w.A, w.B, out double t, out _) && t * (b - p.At).Length > tol
                    && (1 - t) * (b - p.At).Length > tol);
                // Each opening is found from both its ends; the reversed pair is skipped so it is
                // recorded once.
                if (!walled && !gaps.Any(g => (g.A - b).Length <= tol && (g.B - p.At).Length <= tol)) gaps.Add((p.At, b));
            }
            return gaps;
        }

        /// <summary>Whether a door drawn in the plan (its leaf or swing) stands in the gap.</summary>
        public static bool IsConfirmedDoor((Vec A, Vec B) gap, IReadOnlyList<(Vec A, Vec B)> doors, double unitsPerFoot)
        {
            Vec mid = (gap.A + gap.B) * 0.5;
            // Three quarters of the gap width, but never under half a foot: a 3 ft gap at 12 units
            // per foot reaches 27 units.
            double reach = Math.Max(0.75 * (gap.B - gap.A).Length, 0.5 * unitsPerFoot);
            return doors.Any(d => AlignGeometry.SegmentDistance(d.A, d.B, mid) <= reach);
        }
    }
}
