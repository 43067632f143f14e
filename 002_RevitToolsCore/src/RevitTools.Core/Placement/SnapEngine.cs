/*
 * Computes where a dragged rectangle should snap on a sheet, one axis at a time. Snap gathers
 * horizontal candidates: area margins and center, title block frame and straight lines, shared
 * columns, evenly spaced rows, each other box's edges, center and standard gap, and middles of
 * gaps between boxes. It then builds the same kinds of candidates vertically. Best picks, per
 * axis, the candidate closest to the matching edge of the moving box within the threshold. The two
 * shifts are applied independently to the lower-left corner, each with a guide line that says why.
 * Groups, EvenGap and Overlaps1D find shared lines, equal spacing and overlapping extents for
 * Snap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Layout;
using Vec = RevitTools.Core.Layout.Vec2;
using Seg = RevitTools.Core.Layout.Segment2;

namespace RevitTools.Core.Placement
{
    public static class SnapEngine
    {
        // two lines 1/64" apart (in feet) are the same line; do not try to snap with a gap that small
        const double Same = 1.0 / 768;

        /// <summary>
        /// Returns the new lower-left corner of moving and at most two guides, one vertical and one
        /// horizontal; the box is only translated, never resized, and an axis with no candidate
        /// within threshold keeps its coordinate. titleBottom is extra depth below the box: the
        /// bottom-margin, title block, next-place-in-column and gap-above targets, and the vertical
        /// fit test, treat the bottom as MinY - titleBottom.
        /// </summary>
        public static SnapResult Snap(Box2 moving, IReadOnlyList<(string Label, Box2 Box)> others,
            Box2 area, double gap, double threshold, double titleBottom = 0,
            Box2? titleBlock = null, IReadOnlyList<Seg> titleBlockLines = null)
        {
            // The starting corner is the box's current lower-left, and snapping only adds shifts
            // to it.
            var result = new SnapResult { Corner = new Vec(moving.MinX, moving.MinY) };
            // A zero or negative threshold turns snapping off, so the box keeps its corner and
            // gets no guides.
            if (threshold <= 0) return result;

            // what we may slide against: the title block's frame plus its straight lines
            var vEdges = new List<(double At, double From, double To)>();
            // Each entry is a line's fixed coordinate plus the span it covers on the other axis:
            // vEdges hold x positions with y spans, hEdges y positions with x spans.
            var hEdges = new List<(double At, double From, double To)>();
            // The title block frame contributes its four sides.
            if (titleBlock.HasValue)
            {
                var frame = titleBlock.Value;
                vEdges.Add((frame.MinX, frame.MinY, frame.MaxY));
                vEdges.Add((frame.MaxX, frame.MinY, frame.MaxY));
                hEdges.Add((frame.MinY, frame.MinX, frame.MaxX));
                hEdges.Add((frame.MaxY, frame.MinX, frame.MaxX));
            }
            // A null list counts as empty. Only lines that are vertical or horizontal within Same
            // are kept, and diagonal ones are ignored. Lines no longer than Same are dropped
            // first, so a near-point is not taken as a vertical edge.
            foreach (var line in titleBlockLines ?? Array.Empty<Seg>())
            {
                if (line.Length <= Same) continue;
                if (Math.Abs(line.A.X - line.B.X) <= Same)
                    vEdges.Add((line.A.X, Math.Min(line.A.Y, line.B.Y), Math.Max(line.A.Y, line.B.Y)));
                else if (Math.Abs(line.A.Y - line.B.Y) <= Same)
                    hEdges.Add((line.A.Y, Math.Min(line.A.X, line.B.X), Math.Max(line.A.X, line.B.X)));
            }

            // These are declared before the local functions because TitleX and TitleY read them.
            // Each is set after the margin targets are added and before any title block call.
            bool fitsX;
            bool fitsY;
            // These are the horizontal candidates. Each pairs a target x with the current x of the
            // moving edge (left, right or center) that would land on it.
            var xs = new List<Target>();
            // label tells what the edge lines up with; from/along are the span of the guide line
            void X(double to, double edge, string label, double from, double along)
            { xs.Add(new Target(to, edge, label, from, along)); }
            // Adds a title block target only if the drawing fits across the area and, after the
            // shift, still lies within the area to Same. The guide span is stretched to cover the
            // moving box. Example: area 0..10 and box 7..9 with target 10.5 for its right side
            // give shift 1.5 and MaxX 10.5, so the target is dropped.
            void TitleX(double to, double edge, string label, double from, double along)
            {
                var shift = to - edge;
                if (!fitsX) return;
                // the moved drawing must stay inside the area
                if (moving.MinX + shift < area.MinX - Same || moving.MaxX + shift > area.MaxX + Same) return;
                X(to, edge, label,
                    Math.Min(from, moving.MinY), Math.Max(along, moving.MaxY));
            }

            // Margin and center targets skip the fit and containment tests, so an oversized box
            // can still align to a margin.
            X(area.MinX, moving.MinX, "left margin", area.MinY, area.MaxY);
            X(area.MaxX, moving.MaxX, "right margin", area.MinY, area.MaxY);
            X((area.MinX + area.MaxX) / 2, (moving.MinX + moving.MaxX) / 2,
                "sheet center", area.MinY, area.MaxY);

            // the drawing must fit within the area's width
            fitsX = moving.Width <= area.Width + Same;
            // Each vertical title block line yields four targets: either side flush with it, the
            // left side a gap to its right, or the right side a gap to its left.
            foreach (var (frame, from, along) in vEdges)
            {
                TitleX(frame, moving.MinX, "title block edge", from, along);
                TitleX(frame, moving.MaxX, "title block edge", from, along);
                TitleX(frame + gap, moving.MinX, "standard gap from the title block edge", from, along);
                TitleX(frame - gap, moving.MaxX, "standard gap from the title block edge", from, along);
            }
            // Columns are groups of two or more boxes sharing a left edge, or sharing a right
            // edge, within Same. The moving box's matching side aligns to that shared line, and
            // the label lists the members.
            foreach (var column in Groups(others, b => b.MinX).Select(g => (Sides: g, Left: true))
                .Concat(Groups(others, b => b.MaxX).Select(g => (Sides: g, Left: false))))
            {
                var sides = column.Sides;
                var what = string.Join(", ", sides.Select(m => m.Label));
                var from = Math.Min(sides.Min(m => m.Box.MinY), moving.MinY);
                var along = Math.Max(sides.Max(m => m.Box.MaxY), moving.MaxY);
                // left edges line up at the left, right edges at the right
                if (column.Left)
                    X(sides[0].Box.MinX, moving.MinX, "left side of the column " + what, from, along);
                else
                    X(sides[0].Box.MaxX, moving.MaxX, "right side of the column " + what, from, along);
            }
            // Rows share a top or a bottom. When their horizontal spacing is even and the moving
            // box overlaps the row's height, it may continue the row with the same gap. Example:
            // spans 0..2, 3..5 and 6..8 give gap 1, so MinX 9 after the last box or MaxX -1 before
            // the first.
            foreach (var row in Groups(others, b => b.MaxY).Concat(Groups(others, b => b.MinY)))
            {
                // Sorting by left edge puts the spans in order, which EvenGap expects.
                var sides = row.OrderBy(m => m.Box.MinX).ToList();
                var gaps = EvenGap(sides.Select(m => (m.Box.MinX, m.Box.MaxX)).ToList());
                if (gaps != null && Overlaps1D(moving.MinY, moving.MaxY,
                    sides.Min(m => m.Box.MinY), sides.Max(m => m.Box.MaxY)))
                {
                    var what = string.Join(", ", sides.Select(m => m.Label));
                    var from = Math.Min(sides.Min(m => m.Box.MinY), moving.MinY);
                    var along = Math.Max(sides.Max(m => m.Box.MaxY), moving.MaxY);
                    X(sides[sides.Count - 1].Box.MaxX + gaps.Value, moving.MinX,
                        "next place in the row " + what, from, along);
                    X(sides[0].Box.MinX - gaps.Value, moving.MaxX,
                        "next place in the row " + what, from, along);
                }
            }

            // Every other box offers five targets: left, right and center alignment, and placement
            // a standard gap after or before it.
            foreach (var (edgeLabel, edge) in others)
            {
                var from = Math.Min(edge.MinY, moving.MinY);      // the line spans both
                var along = Math.Max(edge.MaxY, moving.MaxY);     // objects
                X(edge.MinX, moving.MinX, "left edge of " + edgeLabel, from, along);
                X(edge.MaxX, moving.MaxX, "right edge of " + edgeLabel, from, along);
                X((edge.MinX + edge.MaxX) / 2, (moving.MinX + moving.MaxX) / 2,
                    "center of " + edgeLabel, from, along);
                X(edge.MaxX + gap, moving.MinX, "standard gap after " + edgeLabel, from, along);
                X(edge.MinX - gap, moving.MaxX, "standard gap before " + edgeLabel, from, along);
            }
            // between two places side by side: mark the middle of the gap
            for (var a = 0; a < others.Count; a++)
            for (var b = 0; b < others.Count; b++)
            {
                // Every ordered pair is tried. The next test keeps the order in which first ends
                // at or before the start of second.
                if (a == b) continue;
                var (firstLabel, first) = others[a];
                var (secondLabel, second) = others[b];
                if (first.MaxX > second.MinX + 1e-9) continue;
                if (second.MinX - first.MaxX < moving.Width - 1e-9) continue;   // it would not fit in between
                // The moving box must overlap both boxes vertically. Example: first ends at 2 and
                // second starts at 8, so a width of 3 fits in the space of 6, and the target
                // center is 5.
                if (!Overlaps1D(moving.MinY, moving.MaxY, first.MinY, first.MaxY)) continue;
                if (!Overlaps1D(moving.MinY, moving.MaxY, second.MinY, second.MaxY)) continue;
                X((first.MaxX + second.MinX) / 2, (moving.MinX + moving.MaxX) / 2,
                    "equal gaps between " + firstLabel + " and " + secondLabel,
                    Math.Min(Math.Min(first.MinY, second.MinY), moving.MinY),
                    Math.Max(Math.Max(first.MaxY, second.MaxY), moving.MaxY));
            }

            // The horizontal snap is chosen before any vertical target is built, so neither axis
            // affects the other.
            var snapx = Best(xs, threshold);

            var ys = new List<Target>();
            // 'from'/'along' are the lines explaining it: along the guide / along the row of the objects
            void Y(double to, double edge, string label, double from, double along)
            { ys.Add(new Target(to, edge, label, from, along)); }
            // Applies the same rule as TitleX on the vertical axis, with the bottom taken as MinY
            // - titleBottom in both the fit test and the containment test.
            void TitleY(double to, double edge, string label, double from, double along)
            {
                var shift = to - edge;
                if (!fitsY) return;
                if (moving.MinY - titleBottom + shift < area.MinY - Same || moving.MaxY + shift > area.MaxY + Same) return;
                Y(to, edge, label,
                    Math.Min(from, moving.MinX), Math.Max(along, moving.MaxX));
            }

            // The bottom margin aligns MinY - titleBottom, so the extra depth below the box sits
            // on the margin.
            Y(area.MinY, moving.MinY - titleBottom, "bottom margin", area.MinX, area.MaxX);
            Y(area.MaxY, moving.MaxY, "top margin", area.MinX, area.MaxX);
            Y((area.MinY + area.MaxY) / 2, (moving.MinY + moving.MaxY) / 2,
                "sheet center", area.MinX, area.MaxX);

            // The vertical fit counts the extra depth: height 8 plus titleBottom 0.5 fits an area
            // of height 8.5 but not 8.4.
            fitsY = moving.Height + titleBottom <= area.Height + Same;
            foreach (var (frame, from, along) in hEdges)
            {
                TitleY(frame, moving.MinY - titleBottom, "title block edge", from, along);
                TitleY(frame, moving.MaxY, "title block edge", from, along);
                TitleY(frame + gap, moving.MinY - titleBottom, "standard gap from the title block edge", from, along);
                TitleY(frame - gap, moving.MaxY, "standard gap from the title block edge", from, along);
            }
            // Rows of two or more boxes sharing a top or a bottom give top-to-top and
            // bottom-to-bottom alignment. The bottom target uses MinY without titleBottom.
            foreach (var row in Groups(others, b => b.MaxY).Select(g => (Sides: g, Top: true))
                .Concat(Groups(others, b => b.MinY).Select(g => (Sides: g, Top: false))))
            {
                var sides = row.Sides;
                var what = string.Join(", ", sides.Select(m => m.Label));
                var from = Math.Min(sides.Min(m => m.Box.MinX), moving.MinX);
                var along = Math.Max(sides.Max(m => m.Box.MaxX), moving.MaxX);
                // tops line up at the top, bottoms at the bottom
                if (row.Top)
                    Y(sides[0].Box.MaxY, moving.MaxY, "top of the row " + what, from, along);
                else
                    Y(sides[0].Box.MinY, moving.MinY, "bottom of the row " + what, from, along);
            }
            // Columns sharing a left or right edge with even vertical spacing let the box continue
            // the stack above the top member or below the bottom one, provided the box overlaps
            // the column horizontally.
            foreach (var column in Groups(others, b => b.MinX).Concat(Groups(others, b => b.MaxX)))
            {
                // Sorting by bottom edge orders the stack from lowest to highest for EvenGap.
                var sides = column.OrderBy(m => m.Box.MinY).ToList();
                var gaps = EvenGap(sides.Select(m => (m.Box.MinY, m.Box.MaxY)).ToList());
                if (gaps != null && Overlaps1D(moving.MinX, moving.MaxX,
                    sides.Min(m => m.Box.MinX), sides.Max(m => m.Box.MaxX)))
                {
                    var what = string.Join(", ", sides.Select(m => m.Label));
                    var from = Math.Min(sides.Min(m => m.Box.MinX), moving.MinX);
                    var along = Math.Max(sides.Max(m => m.Box.MaxX), moving.MaxX);
                    Y(sides[sides.Count - 1].Box.MaxY + gaps.Value, moving.MinY - titleBottom,
                        "next place in the column " + what, from, along);
                    Y(sides[0].Box.MinY - gaps.Value, moving.MaxY,
                        "next place in the column " + what, from, along);
                }
            }
            // These are the per-box vertical targets. Only the gap-above target counts
            // titleBottom.
            foreach (var (edgeLabel, edge) in others)
            {
                var from = Math.Min(edge.MinX, moving.MinX);      // the line spans both
                var along = Math.Max(edge.MaxX, moving.MaxX);     // objects
                Y(edge.MaxY, moving.MaxY, "top edge of " + edgeLabel, from, along);
                Y(edge.MinY, moving.MinY, "bottom edge of " + edgeLabel, from, along);
                Y((edge.MinY + edge.MaxY) / 2, (moving.MinY + moving.MaxY) / 2,
                    "center of " + edgeLabel, from, along);
                Y(edge.MinY - gap, moving.MaxY, "standard gap below " + edgeLabel, from, along);
                Y(edge.MaxY + gap, moving.MinY - titleBottom, "standard gap above " + edgeLabel, from, along);
            }
            // This is the vertical counterpart of the mid-gap search. First must end at or below
            // the start of second with room for the box's height, and the box must overlap both
            // horizontally.
            for (var a = 0; a < others.Count; a++)
            for (var b = 0; b < others.Count; b++)
            {
                if (a == b) continue;
                var (firstLabel, first) = others[a];
                var (secondLabel, second) = others[b];
                if (first.MaxY > second.MinY + 1e-9) continue;
                if (second.MinY - first.MaxY < moving.Height - 1e-9) continue;   // it would not fit in between
                if (!Overlaps1D(moving.MinX, moving.MaxX, first.MinX, first.MaxX)) continue;
                if (!Overlaps1D(moving.MinX, moving.MaxX, second.MinX, second.MaxX)) continue;
                Y((first.MaxY + second.MinY) / 2, (moving.MinY + moving.MaxY) / 2,
                    "equal gaps between " + firstLabel + " and " + secondLabel,
                    Math.Min(Math.Min(first.MinX, second.MinX), moving.MinX),
                    Math.Max(Math.Max(first.MaxX, second.MaxX), moving.MaxX));
            }

            var snapy = Best(ys, threshold);
            // A missing snap on an axis leaves its shift at zero.
            var dx = 0.0;
            var dy = 0.0;
            if (snapx != null)
            {
                // The shift is the target minus the current edge. For example, a left margin at
                // 1.0 and box MinX 1.02 give dx -0.02. The guide is a vertical line at x = To,
                // spanning From to ToAlong in y.
                dx = snapx.Value.To - snapx.Value.MovingEdge;
                result.Guides.Add(new SnapGuide { Vertical = true, At = snapx.Value.To,
                    From = snapx.Value.From, To = snapx.Value.ToAlong, Label = snapx.Value.Label });
            }
            if (snapy != null)
            {
                dy = snapy.Value.To - snapy.Value.MovingEdge;
                result.Guides.Add(new SnapGuide { Vertical = false, At = snapy.Value.To,
                    From = snapy.Value.From, To = snapy.Value.ToAlong, Label = snapy.Value.Label });
            }
            result.Corner = new Vec(moving.MinX + dx, moving.MinY + dy);
            return result;
        }

        /// <summary>
        /// Returns true only when the intervals overlap by more than 1e-9. Intervals that merely
        /// touch, such as 0..2 and 2..3, do not count.
        /// </summary>
        static bool Overlaps1D(double aMin, double aMax, double bMin, double bMax)
        {
            return aMin < bMax - 1e-9 && bMin < aMax - 1e-9;
        }

        /// <summary>
        /// Holds one snap candidate. To is where the matching moving edge should go, MovingEdge is
        /// where that edge is now, and From and ToAlong are the span of the guide drawn at To.
        /// </summary>
        readonly struct Target
        {
            public Target(double to, double moving, string label, double from, double toAlong)
            {
                To = to; MovingEdge = moving; Label = label; From = from; ToAlong = toAlong;
            }
            public double To { get; }
            public double MovingEdge { get; }
            public string Label { get; }
            public double From { get; }
            public double ToAlong { get; }
        }

        // Groups of objects that share a line (a column has a common vertical, a row a common horizontal)
        static List<List<(string Label, Box2 Box)>> Groups(IReadOnlyList<(string Label, Box2 Box)> items, Func<Box2, double> key)
        {
            // Each unused item seeds a group and pulls in later unused items whose key is within
            // Same of the seed's key, not of the other members. Keys 0, 0.001 and 0.0025 group the
            // first two and leave the third alone. Groups of one are discarded, and an item joins
            // at most one group.
            var all = new List<List<(string, Box2)>>();
            var used = new bool[items.Count];
            for (var i = 0; i < items.Count; i++)
            {
                if (used[i]) continue;
                var group = new List<(string, Box2)> { items[i] };
                for (var b = i + 1; b < items.Count; b++)
                {
                    if (!used[b] && Math.Abs(key(items[b].Item2) - key(items[i].Item2)) <= Same)
                    {
                        used[b] = true;
                        group.Add(items[b]);
                    }
                }
                if (group.Count >= 2) all.Add(group);
            }
            return all;
        }

        // If the gaps between the spans are all equal (and not zero), that gap is the distance to keep adding them
        static double? EvenGap(List<(double MinX, double MaxX)> spans)
        {
            // Expects spans in ascending order and is also used for vertical spans. The first gap
            // must exceed Same, so touching or overlapping neighbours give no spacing. Every later
            // gap must match it within Same, so 0..2, 3..5, 6.5..8 give null because 1.5 differs
            // from 1.
            if (spans.Count < 2) return null;
            var gap = spans[1].MinX - spans[0].MaxX;
            if (gap <= Same) return null;
            for (var i = 2; i < spans.Count; i++)
                if (Math.Abs(spans[i].MinX - spans[i - 1].MaxX - gap) > Same) return null;
            return gap;
        }

        /// <summary>
        /// Keeps the closest target within threshold. A later target must be closer by more than
        /// 1e-9 to replace it, so on ties the target added first wins. Margins therefore beat the
        /// title block, which beats columns, rows, single boxes and gap middles, following the
        /// order in which Snap adds them.
        /// </summary>
        static Target? Best(List<Target> targets, double threshold)
        {
            Target? best = null;
            var bestDist = double.MaxValue;
            foreach (var target in targets)
            {
                var dist = Math.Abs(target.To - target.MovingEdge);
                if (dist <= threshold && dist < bestDist - 1e-9)
                { best = target; bestDist = dist; }
            }
            return best;
        }
    }
}
