using System;
using System.Collections.Generic;
using System.Linq;

using RevitTools.Core.Layout;

namespace RevitTools.Core.Placement
{
    /// <summary>
    /// Writes a plan to the host. It only moves what it made and only places the
    /// views it was given, so what it does is undone by the host's undo.
    ///
    /// Screen from abstraction: the host does the writing through the seam,
    /// through which this screen can be tested without Revit.
    /// </summary>
    public static class PlacementApply
    {
        /// <summary>A thousandth of an inch, in feet.</summary>
        private const double Epsilon = 8.333333333333333e-05;

        /// <summary>
        /// The move that puts an item's top left corner where it should be.
        /// Null when it already is, so the placing is not churned.
        /// </summary>
        public static Vec2? LineUp(Box2 actual, Box2 target)
        {
            // Only top-left corners are compared, so a box whose size differs from the plan still
            // lines up at that corner.
            var move = target.Anchor(BoxAnchor.TopLeft) - actual.Anchor(BoxAnchor.TopLeft);
            // Differences within a thousandth of an inch give null, so rounding noise does not
            // cause a move.
            return move.Length <= Epsilon ? null : (Vec2?)move;
        }

        /// <summary>What the placing made, and where it was put.</summary>
        public sealed class Created
        {
            public long PlacedId { get; set; }
            public Box2 Target { get; set; }
            public long SheetId { get; set; }
            public PlacementRow Row { get; set; } = new PlacementRow();
        }

        /// <summary>
        /// Places the plan and returns what it made.
        ///
        /// New sheets are made first, then every view and schedule is placed.
        /// Only after the document has been regenerated is each placing measured
        /// and moved so its top left corner lines up with the plan.
        /// </summary>
        public static List<Created> Run(
            PlacementPlan plan,
            IPlacementTarget target,
            Func<string, int, int, bool> progress = null)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (target == null) throw new ArgumentNullException(nameof(target));
            // With no callback, the run never cancels.
            if (progress == null)
                progress = (s, d, t) => true;

            // Only rows marked Place are written. Every other status is left out.
            var todo = plan.Rows.Where(r => r.Status == PlacementStatus.Place).ToList();

            // The sheets first, so every placing knows the sheet it goes on.
            var sheetIds = new Dictionary<int, long>();
            // Keyed by the index into plan.Sheets, because rows name their sheet by SheetIndex.
            for (int s = 0; s < plan.Sheets.Count; s++)
            {
                var sheet = plan.Sheets[s];
                // Skipped or empty sheets get no id. A row pointing at one of them throws below.
                if (sheet.Skipped || sheet.Placements.Count == 0)
                    continue;
                // A sheet that is not new must carry ExistingId, or .Value throws.
                sheetIds[s] = sheet.New
                    ? target.CreateSheet(plan.TitleBlockTypeId, sheet.Number, sheet.Name)
                    : sheet.ExistingId.Value;
            }
            // Regenerated so the new title blocks can be measured.
            target.Regenerate();

            // Where each new sheet's title block actually stands against where
            // the plan expected it, measured once per sheet.
            var origins = new Dictionary<int, Vec2>();
            foreach (var pair in sheetIds)
            {
                var sheet = plan.Sheets[pair.Key];
                var corner = sheet.New
                    ? target.TitleBlockOrigin(pair.Value)
                    : null;
                // Existing sheets and unreadable corners get no shift. If the plan expected (0, 0)
                // and the block stands at (0.1, 0.05), every box on that sheet moves by (0.1,
                // 0.05).
                origins[pair.Key] = corner.HasValue ? corner.Value - sheet.Origin : Vec2.Zero;
            }

            var made = new List<Created>();
            int done = 0;
            foreach (var row in todo)
            {
                // Cancelling throws after the sheets and the earlier rows are already written.
                // Nothing here removes them.
                if (!progress("Placing views", done++, todo.Count))
                    throw new OperationCanceledException();
                if (!sheetIds.TryGetValue(row.SheetIndex, out long sheetId))
                    throw new InvalidOperationException(
                        $"The plan places \"{row.ViewName}\" on a sheet it does not use.");

                var target_box = row.Box.Moved(origins[row.SheetIndex]);
                long created;
                // Schedules are placed by their top left and views by their centre. Either way,
                // the corner is corrected after the regenerate.
                if (target.IsSchedule(row.ViewId))
                {
                    created = target.PlaceSchedule(
                        sheetId, row.ViewId, target_box.Anchor(BoxAnchor.TopLeft));
                }
                else
                {
                    created = target.PlaceView(sheetId, row.ViewId, target_box.Center);
                    // The type is set before measuring, so the box measured later includes that
                    // type's title.
                    if (plan.ViewportTypeId.HasValue)
                        target.SetViewportType(created, plan.ViewportTypeId.Value);
                }
                made.Add(new Created { PlacedId = created, Target = target_box, SheetId = sheetId, Row = row });
            }
            // Boxes are read only after this regenerate, so they reflect the placing and the
            // viewport type.
            target.Regenerate();

            // Measured and moved last, when every box can be asked.
            foreach (var placing in made)
            {
                var actual = target.Box(placing.PlacedId);
                // An item whose box cannot be read stays where it was placed, and it is still
                // returned.
                if (!actual.HasValue)
                    continue;
                var move = LineUp(actual.Value, placing.Target);
                if (move.HasValue)
                    target.Move(placing.PlacedId, move.Value);
            }

            return made;
        }
    }
}
