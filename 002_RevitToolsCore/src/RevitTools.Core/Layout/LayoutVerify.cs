/*
 * Compares a plan with the inventory read after applying it, filling the outcome's read-back
 * positions, verified count and largest model error.
 */
using System;
using System.Linq;

namespace RevitTools.Core.Layout
{
    /// <summary>Reads back what an alignment moved: where each moved item stands now, and how far a plan's model point is from the reference's.</summary>
    public static class LayoutVerify
    {
        public static void Check(LayoutPlan plan, LayoutInventory after, LayoutApplyOutcome outcome)
        {
            var reference = after.Item(plan.ReferenceId);
            var refOrigin = AlignPlanner.Origin(after, reference?.SheetId ?? 0);
            foreach (var row in plan.Rows.Where(r => r.Status == LayoutRowStatus.Move))
            {
                var item = after.Item(row.ItemId);
                if (item == null) continue;
                outcome.ReadBack[row.ItemId] = item.Position;
                // Counts the row as verified when the item now stands within tolerance of the
                // planned After; items no longer present are skipped.
                if ((item.Position - row.After).Length <= LayoutUnits.Tolerance) outcome.Verified++;
                if (plan.Method != AlignMethod.ExactPosition || !item.ModelToSheet.HasValue || reference?.ModelToSheet == null) continue;
                // Exact-position items should now differ from the reference's translation by
                // exactly the title block origin difference, and the length of the remainder is
                // the error.
                var expected = AlignPlanner.Origin(after, item.SheetId) - refOrigin;
                var error = (new Vec2(item.ModelToSheet.Value.Tx - reference.ModelToSheet.Value.Tx,
                    item.ModelToSheet.Value.Ty - reference.ModelToSheet.Value.Ty) - expected).Length;
                outcome.LargestModelError = Math.Max(outcome.LargestModelError ?? 0, error);
            }
        }
    }
}
