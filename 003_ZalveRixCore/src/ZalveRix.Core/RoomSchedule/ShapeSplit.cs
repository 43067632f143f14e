using System.Collections.Generic;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.RoomSchedule
{
    /// <summary>
    /// Split a shaped room's outline into pieces along its partition lines.
    /// Each line cuts the piece that holds its midpoint, as long as both
    /// halves keep real area.
    /// </summary>
    public static class ShapeSplit
    {
        /// <summary>
        /// The shape's pieces, in split order: each cut keeps the left half in
        /// place and inserts the right half after it.
        /// </summary>
        public static List<IReadOnlyList<Vec>> Pieces(
            IReadOnlyList<Vec> outline, IEnumerable<(Vec A, Vec B)> lines)
        {
            // The outline is wound CCW first. Clip also returns CCW, so the meaning of left stays
            // the same for every cut.
            var pieces = new List<IReadOnlyList<Vec>> { ExposureGeometry.Ccw(outline) };
            foreach (var (a, b) in lines)
            {
                // A zero-length line has no direction to cut along.
                if ((b - a).Length <= 0) continue;
                // The line runs wall to wall, so a midpoint inside is close enough
                // to pick the piece it bisects.
                var mid = (a + b) * 0.5;
                var hit = pieces.FindIndex(p => ExposureGeometry.Contains(p, mid));
                // Lines apply in order, and later lines may cut pieces made by earlier ones. A
                // line whose midpoint is in no piece is dropped.
                if (hit < 0) continue;

                var left = Clip(pieces[hit], a, b, keepLeft: true);
                var right = Clip(pieces[hit], a, b, keepLeft: false);
                // Each half must keep at least 1e-4 of the piece. For a piece of 10000 square
                // units, that is 1 square unit.
                var whole = ExposureGeometry.Area(pieces[hit]);

                // A seam that touches an edge only grazes the piece: both halves
                // must keep real area.
                if (left.Count < 3 || right.Count < 3 ||
                    ExposureGeometry.Area(left) < whole * 1e-4 ||
                    ExposureGeometry.Area(right) < whole * 1e-4) continue;

                pieces[hit] = left;
                // The right half goes straight after the left, so pieces stay in split order.
                pieces.Insert(hit + 1, right);
            }
            return pieces;
        }

        /// <summary>The part of the polygon keeping one side of the line through a—b.</summary>
        public static IReadOnlyList<Vec> Clip(
            IReadOnlyList<Vec> polygon, Vec a, Vec b, bool keepLeft)
        {
            var d = b - a;
            // The sign is flipped for the right side so one loop serves both halves. Corners on
            // the line (side 0) are kept by both.
            double Side(Vec p) => (keepLeft ? 1 : -1) * d.Cross(p - a);

            var kept = new List<Vec>();
            for (var i = 0; i < polygon.Count; i++)
            {
                var p = polygon[i];
                var q = polygon[(i + 1) % polygon.Count];
                var sp = Side(p);
                var sq = Side(q);

                if (sp >= 0) kept.Add(p);
                // Crossing either way puts the cut point between two kept corners.
                if ((sp >= 0) != (sq >= 0))
                {
                    // One side is >= 0 and the other < 0, so the divisor is never zero. sp=2,
                    // sq=-6 gives t=0.25.
                    var t = sp / (sp - sq);
                    kept.Add(p + (q - p) * t);
                }
            }
            // The result may have fewer than 3 points; Pieces rejects such halves.
            return ExposureGeometry.Ccw(kept);
        }
    }
}
