/*
 * Builds a LayoutPlan that moves one matching drawing per chosen sheet so the saved position's
 * corner lands on a point given as fractions of the title block outline. A sheet with the wrong
 * title block type, no outline or no match adds one Skipped row without an item. Other sheets are
 * settled through AlignPlanner.Decide, which supplies the ownership, pin and placement checks.
 */
using System;
using System.Linq;

namespace RevitTools.Core.Layout
{
    /// <summary>
    /// Plans putting a saved position on sheets: on each sheet of the position's title block, the drawing of the
    /// position's kind (and matching text) is moved so that the position's corner lands on the position's point,
    /// a fraction of the title block.
    /// </summary>
    public static class PositionPlanner
    {
        public static LayoutPlan Plan(LayoutInventory inventory, PositionRequest request, ViewportAlignSettings settings)
        {
            if (inventory == null) throw new ArgumentNullException(nameof(inventory));
            var position = request.Position;
            var plan = new LayoutPlan { Title = "Saved position " + position.Label, Reference = position.Label, Anchor = position.Anchor };
            // An empty match text lets every drawing of the position's kind match; otherwise the
            // text must appear in the view name, ignoring case.
            var match = (request.MatchText ?? "").Trim();
            foreach (var sheet in request.SheetIds.Distinct().Select(inventory.Sheet).Where(s => s != null))
            {
                var items = inventory.OnSheet(sheet.Id).Where(i => i.Kind == position.Kind
                    && (match.Length == 0 || i.ViewName.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                string why = !string.Equals(sheet.TitleBlockType, position.TitleBlockType, StringComparison.OrdinalIgnoreCase)
                        ? "Skipped: the title block is " + (sheet.TitleBlockType.Length == 0 ? "missing" : sheet.TitleBlockType)
                    : sheet.TitleBlockBox == null ? "Skipped: the title block has no outline"
                    : items.Count == 0 ? "Skipped: nothing on the sheet matches" : "";
                if (why.Length > 0)
                {
                    plan.Rows.Add(new LayoutRow { SheetId = sheet.Id, SheetNumber = sheet.Number, SheetName = sheet.Name, Status = LayoutRowStatus.Skipped, Reason = why });
                    continue;
                }
                var tb = sheet.TitleBlockBox.Value;
                // Point holds fractions of the outline: with MinX 0.1, Width 3 and Point.X 0.5,
                // the target x is 1.6.
                var target = new Vec2(tb.MinX + position.Point.X * tb.Width, tb.MinY + position.Point.Y * tb.Height);
                foreach (var item in items)
                {
                    var row = AlignPlanner.Row(item);
                    plan.Rows.Add(row);
                    // When several drawings match, each is refused rather than one being picked.
                    if (items.Count > 1) AlignPlanner.Refuse(row, items.Count + " drawings on the sheet match; type a text that tells them apart");
                    else AlignPlanner.Decide(inventory, settings, plan, row, item, target - item.Box.Anchor(position.Anchor), request.IncludePinned);
                }
            }
            // No rows means none of the chosen sheet ids was found in the inventory.
            if (plan.Rows.Count == 0) plan.Problem = "Pick the sheets to put \"" + position.Name + "\" on.";
            return plan;
        }
    }
}
