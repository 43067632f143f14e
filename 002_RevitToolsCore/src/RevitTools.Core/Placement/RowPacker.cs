using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Layout;

namespace RevitTools.Core.Placement
{
    /// <summary>
    /// Second-pass placement for the views the tile arranger could not fit: they
    /// fill the blank space left around the tiles, left to right in rows.
    ///
    /// It is a pure function over boxes, like <see cref="TileArranger"/>, and is
    /// run only on what the first pass left over, so the tiling itself does not
    /// change when this is added.
    /// </summary>
    /// <remarks>
    /// Rows this shape are stacked naturally through the overlap test: a view
    /// lying partly on the outside of the zone only blocks where it really
    /// overlaps, so the strip of sheet above the body that belongs to the title
    /// block is free again for the next row.
    /// </remarks>
    public static class RowPacker
    {
        /// <summary>A thousandth of an inch, in feet.</summary>
        private const double Tolerance = 8.333333333333333e-05;

        /// <summary>Fill <paramref name="area"/> with <paramref name="sizes"/>, left to right from the top left corner, stepping down a row when the space under a row runs out.</summary>
        /// <param name="obstacles">Boxes the new views may not overlap.</param>
        /// <param name="gap">Space kept around every box, in feet.</param>
        /// <returns>What was placed; the views that did not fit have no entry.</returns>
        public static List<PackedItem> Fill(Box2 area, IEnumerable<Box2> obstacles, IReadOnlyList<Size2> sizes, double gap)
        {
            if (sizes == null) throw new ArgumentNullException(nameof(sizes));
            if (gap < 0 || double.IsNaN(gap) || double.IsInfinity(gap)) throw new ArgumentOutOfRangeException(nameof(gap), "The gap must be zero or more.");

            // Obstacles are grown by the gap once here, so every overlap test below keeps the gap
            // as well. Obstacles that do not reach the area are dropped, and a null list counts as
            // none.
            var blocked = (obstacles ?? Enumerable.Empty<Box2>())
                .Select(o => Grow(o, gap))
                .Where(b => b.Overlap(area, Tolerance) != null)
                .ToList();

            var result = new List<PackedItem>();
            var rowTop = area.MaxY;
            var row = 0;
            var i = 0;
            while (i < sizes.Count)
            {
                var size = sizes[i];
                // A view with no width or height ends the fill, so it and every view after it get
                // no entry.
                if (size.Width <= Tolerance || size.Height <= Tolerance) break;

                var x = area.MinX;
                var rowHeight = 0.0;
                var placed = 0;
                while (i < sizes.Count)
                {
                    size = sizes[i];
                    if (size.Width <= Tolerance || size.Height <= Tolerance) break;

                    // Views go in list order and are never skipped. When the next one does not
                    // fit, the row ends and that view starts the next row.
                    var left = FindX(area, blocked, x, rowTop, size);
                    if (left == null) break;

                    var box = new Box2(left.Value, rowTop - size.Height, left.Value + size.Width, rowTop);
                    result.Add(new PackedItem(i, box, row + 1));
                    blocked.Add(Grow(box, gap));
                    // No gap is added here, because the grown box just added makes FindX jump past
                    // it.
                    x = left.Value + size.Width;
                    rowHeight = Math.Max(rowHeight, size.Height);
                    placed++;
                    i++;
                }

                if (placed > 0)
                {
                    row++;
                    // Example: a row whose tallest view is 0.5 ft, with a 0.02 ft gap, moves the
                    // next top down 0.52 ft.
                    rowTop -= rowHeight + gap;
                    continue;
                }

                /* Nothing fits under the current top edge. The next row can only
                   start just below something already there, so look for the
                   lowest blocked edge that is still above this row. */
                var lowest = blocked.Where(b => b.MinY < rowTop - Tolerance).Select(b => b.MinY).ToList();
                if (lowest.Count == 0) break;

                // This is the highest such edge. Each retry moves the top strictly down, so the
                // loop ends.
                var top = lowest.Max();
                // Tops only move down from here, so if the view runs past the bottom even from
                // this one, no later top can hold it.
                if (top - sizes[i].Height < area.MinY - Tolerance) break;

                rowTop = top;
            }

            return result;
        }

        /// <summary>True when one view of <paramref name="size"/> fits in <paramref name="area"/> around the obstacles.</summary>
        public static bool FitsAlone(Box2 area, IEnumerable<Box2> obstacles, Size2 size, double gap)
            => Fill(area, obstacles, new[] { size }, gap).Count == 1;

        private static double? FindX(Box2 area, List<Box2> blocks, double x, double top, Size2 s)
        {
            // The row must start inside the area and the view must not reach below its bottom.
            if (top > area.MaxY + Tolerance || top - s.Height < area.MinY - Tolerance) return null;

            while (x + s.Width <= area.MaxX + Tolerance)
            {
                var box = new Box2(x, top - s.Height, x + s.Width, top);

                /* Step past the right edge of everything in the way: stepping a
                   little at a time would re-test the same blocks over and over. */
                var jump = double.NaN;
                foreach (var block in blocks)
                {
                    if (box.Overlap(block, Tolerance) == null) continue;
                    // Take the farthest right edge of all blocks in the way, so one step clears
                    // them all.
                    jump = double.IsNaN(jump) ? block.MaxX : Math.Max(jump, block.MaxX);
                }

                if (double.IsNaN(jump)) return x;
                // A jump that does not move x forward would repeat the same test forever.
                if (jump <= x + Tolerance) return null;

                x = jump;
            }

            return null;
        }

        /// <summary>The box grown by <paramref name="d"/> on every side.</summary>
        public static Box2 Grow(Box2 b, double d) => new Box2(b.MinX - d, b.MinY - d, b.MaxX + d, b.MaxY + d);
    }
}
