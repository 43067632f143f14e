/*
 * Finds enclosed corridors by drawing the wall-layer lines onto a grid of cells and flood filling
 * outward from each corridor tag, then reports where a line crosses walls next to those corridors.
 * Corridors builds one grid over the bounding box of the walls and, for each wall clearance in
 * turn, blocks the cells near a wall. It then uses Start to pick a seed cell for each tag before
 * filling. The second, wider pass runs only when Near does not yet place every tag inside a found
 * corridor. Crossings takes those corridors with the same input and intersects one segment with
 * every wall-layer line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    /// <summary>
    /// Finds corridors from the wall lines drawn around each corridor tag.
    ///
    /// A tag only counts when a corridor begins there. A corridor is the floor inside
    /// the walls reachable from the tag, and it must be enclosed: a fill that reaches
    /// the edge of the drawing or grows past MaxCorridorSqFt is not one.
    /// </summary>
    public static class DuctWalls
    {
        /// <summary>
        /// A fill larger than this area, converted to cells through the units per foot, is treated
        /// as a leak rather than a corridor.
        /// </summary>
        public const double MaxCorridorSqFt = 6000.0;
        /// <summary>
        /// Cell side in feet; at 12 units per foot a cell is 6 units.
        /// </summary>
        public const double CellFt = 0.5;

        /// <summary>
        /// Tested against upper-cased text, so CORR or CORRIDOR matches as a whole word in any
        /// case.
        /// </summary>
        static readonly Regex CorridorWord = new Regex(@"\bCORR(?:IDOR)?\b", RegexOptions.CultureInvariant);
        /// <summary>
        /// Wall clearances in feet, tried in order; at 12 units per foot they give 6 and 19.2
        /// units, and the wider one can close gaps the first fill leaked through.
        /// </summary>
        public static readonly double[] WallAirFt = { 0.5, 1.6 };

        public static List<DuctCorridor> Corridors(DuctInput input)
        {
            if (input == null) throw new ArgumentNullException("input");
            // Falls back to 12 units per foot when the input gives none that is positive.
            double upf = input.UnitsPerFoot > 0 ? input.UnitsPerFoot : 12.0;
            var found = new List<DuctCorridor>();

            // Whitespace is collapsed first, so a tag broken across lines still matches.
            var tags = input.Texts.Where(t => CorridorWord.IsMatch(Regex.Replace(t.Text ?? string.Empty, @"\s+", " ").Trim().ToUpperInvariant()) && !DuctRisesDrops.IsNote(t.Text)).ToList();
            if (tags.Count == 0) return found;

            var walls = input.OtherLines.Where(w => DuctRisesDrops.IsWallLayer(w.Layer) && (w.B - w.A).Length > 1e-9).ToList();
            if (walls.Count == 0) return found;

            // The two-foot margin leaves open cells around the walls, so a fill that escapes them
            // reaches the grid border and is rejected.
            double margin = 2.0 * upf;
            Vec min = new Vec(walls.Min(w => Math.Min(w.A.X, w.B.X)) - margin, walls.Min(w => Math.Min(w.A.Y, w.B.Y)) - margin);
            Vec max = new Vec(walls.Max(w => Math.Max(w.A.X, w.B.X)) + margin, walls.Max(w => Math.Max(w.A.Y, w.B.Y)) + margin);

            double cell = CellFt * upf;
            double areaFt2 = (max.X - min.X) * (max.Y - min.Y);
            // Caps the grid near four million cells by widening each cell until the bounding area
            // divided by the cell's square is 4,000,000.
            if (areaFt2 / (cell * cell) > 4_000_000) cell = Math.Sqrt(areaFt2 / 4_000_000);
            int nx = Math.Max(1, (int)Math.Ceiling((max.X - min.X) / cell));
            int ny = Math.Max(1, (int)Math.Ceiling((max.Y - min.Y) / cell));
            int cells = nx * ny;

            foreach (double inches in WallAirFt)
            {
                // A point inside a cell lies at most about 0.71 cell from its centre, so a floor
                // of 0.75 cell blocks every cell a wall passes through.
                double air = Math.Max(inches * upf, cell * 0.75);
                var blocked = new bool[cells];

                foreach (var (a, b, _) in walls)
                {
                    // Only the wall's bounding box, widened by the clearance, is scanned; each
                    // cell centre in it is then tested by its true distance to the segment.
                    int i0 = Math.Max(0, (int)Math.Floor((Math.Min(a.X, b.X) - air - min.X) / cell));
                    int i1 = Math.Min(nx - 1, (int)Math.Floor((Math.Max(a.X, b.X) + air - min.X) / cell));
                    int j0 = Math.Max(0, (int)Math.Floor((Math.Min(a.Y, b.Y) - air - min.Y) / cell));
                    int j1 = Math.Min(ny - 1, (int)Math.Floor((Math.Max(a.Y, b.Y) + air - min.Y) / cell));

                    for (int y = j0; y <= j1; y++)
                        for (int x = i0; x <= i1; x++)
                        {
                            Vec c = new Vec(min.X + (x + 0.5) * cell, min.Y + (y + 0.5) * cell);
                            if (!blocked[y * nx + x] && AlignGeometry.SegmentDistance(a, b, c) <= air) blocked[y * nx + x] = true;
                        }
                }

                foreach (var tag in tags)
                {
                    // A tag already inside a corridor from this pass or an earlier one is not
                    // filled again.
                    if (found.Any(c => c.Near(tag.At, 0.0))) continue;
                    // Tags with no open cell within two feet are skipped.
                    int seed = Start(tag.At, blocked, nx, ny, min, cell, 2.0 * upf);
                    if (seed < 0) continue;

                    var seen = new bool[cells];
                    var queue = new Queue<int>();
                    queue.Enqueue(seed);
                    seen[seed] = true;
                    int count = 0;
                    bool reached_edge = false;
                    // Example: 12 units per foot and 6-unit cells give 6000 * 144 / 36 = 24000
                    // cells.
                    double limit = MaxCorridorSqFt * upf * upf / (cell * cell);

                    while (queue.Count > 0)
                    {
                        int c = queue.Dequeue();
                        count++;
                        int x = c % nx, y = c / nx;
                        // The border test runs before any neighbours are queued, so c-1, c+1, c-nx
                        // and c+nx always stay inside the grid and within the cell's own row.
                        if (x == 0 || y == 0 || x == nx - 1 || y == ny - 1 || count > limit)
                        {
                            reached_edge = true;
                            break;
                        }
                        foreach (int n in new[] { c - 1, c + 1, c - nx, c + nx })
                            if (!seen[n] && !blocked[n]) { seen[n] = true; queue.Enqueue(n); }
                    }

                    if (reached_edge) continue;

                    found.Add(new DuctCorridor(Regex.Replace(tag.Text, @"\s+", " ").Trim(), seen, nx, ny, min, cell, air));
                }

                // Stops before the wider pass once every tag lies in a corridor; otherwise the
                // next pass fills only the tags still outside one.
                if (found.Count > 0 && tags.All(t => found.Any(c => c.Near(t.At, 0.0)))) break;
            }

            return found;
        }

        /// <summary>
        /// Scans a square of cells around the cell holding p, clamped to the grid, and keeps the
        /// open cell whose centre is nearest p and within reach; returns -1 when no cell qualifies.
        /// </summary>
        static int Start(Vec p, bool[] blocked, int nx, int ny, Vec min, double cell, double reach)
        {
            int best = -1;
            double bestd = double.MaxValue;
            int searchCells = (int)Math.Ceiling(reach / cell);
            int cx = (int)Math.Floor((p.X - min.X) / cell);
            int cy = (int)Math.Floor((p.Y - min.Y) / cell);
            for (int y = Math.Max(0, cy - searchCells); y <= Math.Min(ny - 1, cy + searchCells); y++)
                for (int x = Math.Max(0, cx - searchCells); x <= Math.Min(nx - 1, cx + searchCells); x++)
                {
                    if (blocked[y * nx + x]) continue;
                    Vec c = new Vec(min.X + (x + 0.5) * cell, min.Y + (y + 0.5) * cell);
                    double d = (c - p).Length;
                    if (d < bestd && d <= reach) { bestd = d; best = y * nx + x; }
                }
            return best;
        }

        /// <summary>
        /// Where the line from a to b crosses a wall next to a corridor, in order along
        /// the line, with crossings closer together than merge kept once.
        /// </summary>
        public static List<(Vec At, string Corridor)> Crossings(DuctInput input, IReadOnlyList<DuctCorridor> corridors, Vec a, Vec b, double merge)
        {
            if (input == null) throw new ArgumentNullException("input");
            var raw = new List<(Vec At, string Corridor, double T)>();
            if (corridors == null || corridors.Count == 0) return new List<(Vec, string)>();
            double upf = input.UnitsPerFoot > 0 ? input.UnitsPerFoot : 12.0;

            Vec d = b - a;
            foreach (var w in input.OtherLines)
            {
                if (!DuctRisesDrops.IsWallLayer(w.Layer)) continue;
                Vec e = w.B - w.A;
                // A cross product near zero means the line and the wall are parallel, or the wall
                // has no length, so there is no single crossing.
                double den = d.Cross(e);
                if (Math.Abs(den) < 1e-12) continue;
                // t runs along a to b and u along the wall; t must fall strictly between the ends,
                // dropping crossings at a or b, while u admits the wall's own ends within a small
                // tolerance.
                double t = (w.A - a).Cross(e) / den;
                double u = (w.A - a).Cross(d) / den;
                if (t <= 1e-9 || t >= 1.0 - 1e-9 || u < -1e-9 || u > 1.0 + 1e-9) continue;
                Vec at = a + d * t;
                // Only crossings within one foot of a corridor count, named after the first
                // corridor that is near enough.
                var corridor = corridors.FirstOrDefault(c => c.Near(at, 1.0 * upf));
                if (corridor != null) raw.Add((at, corridor.Name, t));
            }

            var kept = new List<(Vec At, string Corridor)>();
            // Sorted along the line, a crossing closer than merge to one already kept is dropped,
            // so the earlier one wins.
            foreach (var x in raw.OrderBy(x => x.T))
                if (!kept.Any(o => (o.At - x.At).Length < merge))
                    kept.Add((x.At, x.Corridor));
            return kept;
        }
    }
}
