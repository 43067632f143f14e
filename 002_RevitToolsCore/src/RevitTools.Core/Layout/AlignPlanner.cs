/*
 * Builds a LayoutPlan that lines drawings up with one reference drawing, one row per target,
 * without touching the model. Plan checks the request once, works out each target's displacement
 * and hands it to Decide, which PositionPlanner also calls. Decide settles the row's status and
 * passes moved rows to Check for placement warnings. Positions are compared relative to each
 * sheet's title block origin, so drawings on different sheets line up at the same place within
 * their title blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Editing;

namespace RevitTools.Core.Layout
{
    /// <summary>
    /// Plans Viewport Align: every target is moved so that it lines up with the reference, either the same
    /// model point on the same sheet point (<see cref="AlignMethod.ExactPosition"/>) or the same corner of the
    /// outline, both measured from the title block's origin.
    /// </summary>
    public static class AlignPlanner
    {
        /// <summary>The start of a warning that says the new place is bad.</summary>
        public const string ProblemStart = "Would ";

        public static LayoutPlan Plan(LayoutInventory inventory, AlignRequest request, ViewportAlignSettings settings)
        {
            if (inventory == null) throw new ArgumentNullException(nameof(inventory));
            var plan = new LayoutPlan
            {
                ReferenceId = request.ReferenceId, Method = request.Method, Anchor = request.Anchor,
                NativeSavedPosition = (request.NativeSavedPosition ?? "").Trim()
            };
            // A missing reference ends the plan with a problem and no rows.
            var reference = inventory.Item(request.ReferenceId);
            if (reference == null) { plan.Problem = "Pick the reference viewport first."; return plan; }
            plan.Reference = reference.Label;
            plan.Title = "Align to " + reference.Label;
            // Only the first failing check sets Problem, and any problem returns before rows are
            // made.
            if (request.Method == AlignMethod.ExactPosition && !reference.ModelToSheet.HasValue)
                plan.Problem = "The reference cannot be aligned by exact position: " + reference.TransformProblem + ".";
            else if (plan.NativeSavedPosition.Length > 0 && !inventory.NativeSavedPositions)
                plan.Problem = "This Revit has no Saved Positions.";
            else if (inventory.SavedPositionNames.Contains(plan.NativeSavedPosition, StringComparer.OrdinalIgnoreCase))
                plan.Problem = "The Saved Position \"" + plan.NativeSavedPosition + "\" already exists: give it another name.";
            if (plan.Problem.Length > 0) return plan;

            var refOrigin = Origin(inventory, reference.SheetId);
            // With no explicit targets, every drawing of the reference's kind is aligned; explicit
            // ids are deduplicated and ids the inventory lacks are dropped.
            var targets = request.TargetIds.Count > 0
                ? request.TargetIds.Distinct().Select(inventory.Item).Where(i => i != null)
                : inventory.Items.Where(i => i.Kind == reference.Kind);
            // The reference itself never gets a row, even when listed as a target.
            foreach (var item in targets.Where(i => i.Id != reference.Id))
            {
                var row = Row(item);
                plan.Rows.Add(row);
                if (request.Method == AlignMethod.ExactPosition)
                {
                    // Exact position needs both transforms to share scale and rotation, since only
                    // then does a pure move make the model points coincide.
                    if (!item.ModelToSheet.HasValue) { Refuse(row, "it cannot be aligned by exact position: " + item.TransformProblem); continue; }
                    if (!item.ModelToSheet.Value.SameLinearPart(reference.ModelToSheet.Value))
                    { Refuse(row, "its scale or rotation differs from the reference's (" + item.ScaleText + " against " + reference.ScaleText + ")"); continue; }
                }
                // For exact position the move is the difference of the translation parts:
                // reference Tx 1.0 and item Tx 0.8 give x 0.2. For outline it is the distance
                // between the chosen corners.
                Vec2 delta = request.Method == AlignMethod.ExactPosition
                    ? new Vec2(reference.ModelToSheet.Value.Tx - item.ModelToSheet.Value.Tx, reference.ModelToSheet.Value.Ty - item.ModelToSheet.Value.Ty)
                    : reference.Box.Anchor(request.Anchor) - item.Box.Anchor(request.Anchor);
                // Adding the difference between title block origins keeps the alignment relative
                // to each sheet: if the item's origin is 0.1 further right than the reference's,
                // an x move of 0.2 becomes 0.3.
                Decide(inventory, settings, plan, row, item, delta + (Origin(inventory, item.SheetId) - refOrigin), request.IncludePinned);
            }
            if (plan.NativeSavedPosition.Length > 0)
                plan.Notes.Add("The Saved Position \"" + plan.NativeSavedPosition + "\" is created from " + reference.Label + ".");
            return plan;
        }

        /// <summary>The warnings of a row that say its new place overlaps something or leaves the title block.</summary>
        public static List<string> PlacementProblems(LayoutRow row) =>
            row.Warnings.Where(w => w.StartsWith(ProblemStart, StringComparison.Ordinal)).ToList();

        internal static LayoutRow Row(SheetItem item) => new LayoutRow
        {
            ItemId = item.Id, Kind = item.Kind, SheetId = item.SheetId, SheetNumber = item.SheetNumber,
            SheetName = item.SheetName, ViewName = item.ViewName, Scale = item.ScaleText,
            Before = item.Position, After = item.Position
        };

        /// <summary>
        /// A sheet missing from the inventory counts as having its origin at zero.
        /// </summary>
        internal static Vec2 Origin(LayoutInventory inventory, long sheetId) => inventory.Sheet(sheetId)?.TitleBlockOrigin ?? Vec2.Zero;

        internal static void Refuse(LayoutRow row, string why)
        {
            row.Status = LayoutRowStatus.Refused;
            row.Reason = "Refused: " + why;
        }

        /// <summary>Settles a row that would move by <paramref name="delta"/>: skipped, unchanged or moved, with
        /// the warnings its new place earns.</summary>
        internal static void Decide(LayoutInventory inventory, ViewportAlignSettings settings, LayoutPlan plan, LayoutRow row,
            SheetItem item, Vec2 delta, bool includePinned)
        {
            // After is set even for rows that end up skipped, so the preview still shows where
            // they would go.
            row.After = item.Position + delta;
            var assign = plan.NativeSavedPosition.Length > 0;
            // The item's own decision wins when it is not Edit; otherwise the view's decision
            // counts only while a Saved Position is being assigned, and the reported owner follows
            // whichever decision was used.
            var decision = item.Decision != EditDecision.Edit ? item.Decision : assign ? item.ViewDecision : EditDecision.Edit;
            // The checks run in order (ownership, dependent view, pinned, Saved Position in use,
            // already in place), and the first that applies settles the row.
            if (decision != EditDecision.Edit)
            {
                row.Status = LayoutRowStatus.Skipped;
                row.Reason = OwnershipRules.Reason(decision, item.Decision != EditDecision.Edit ? item.Owner : item.ViewOwner);
                if (decision == EditDecision.SkipOwnedByOther) row.Owner = item.Decision != EditDecision.Edit ? item.Owner : item.ViewOwner;
            }
            else if (item.Dependent) { row.Status = LayoutRowStatus.Skipped; row.Reason = "Skipped: a dependent view"; }
            else if (item.Pinned && !includePinned) { row.Status = LayoutRowStatus.Skipped; row.Reason = "Skipped: pinned"; }
            else if (item.SavedPosition.Length > 0 && !assign)
            { row.Status = LayoutRowStatus.Skipped; row.Reason = "Skipped: uses a Saved Position (" + item.SavedPosition + ")"; }
            else if (row.Distance <= LayoutUnits.Tolerance && !assign) { row.Status = LayoutRowStatus.Unchanged; row.Reason = "Already in place"; }
            else
            {
                // Assigning a Saved Position makes a Move row even when the distance is within
                // tolerance; Unpin marks a pinned item that includePinned allowed to move.
                row.Status = LayoutRowStatus.Move;
                row.Unpin = item.Pinned;
                row.AssignSavedPosition = assign;
                row.Reason = "Moves " + LayoutUnits.Inches(row.Distance) + " in";
                // Warnings are checked against the outline moved by the same delta.
                Check(inventory, settings, row, item, item.Box.Moved(delta));
            }
        }

        /// <summary>
        /// Each warning starts with ProblemStart so PlacementProblems can pick it out, and one is
        /// added per overlapped drawing, annotation or zone.
        /// </summary>
        private static void Check(LayoutInventory inventory, ViewportAlignSettings settings, LayoutRow row, SheetItem item, Box2 box)
        {
            var sheet = inventory.Sheet(item.SheetId);
            if (sheet?.TitleBlockBox != null && !sheet.TitleBlockBox.Value.Contains(box))
                row.Warnings.Add(ProblemStart + "leave the title block");
            foreach (var other in inventory.OnSheet(item.SheetId).Where(o => o.Id != item.Id && box.Overlap(o.Box).HasValue))
                row.Warnings.Add(ProblemStart + "overlap " + other.ViewName);
            foreach (var note in inventory.AnnotationsOn(item.SheetId).Where(a => box.Overlap(a.Box).HasValue))
                row.Warnings.Add(ProblemStart + "overlap " + note.Label);
            // Keep-out zones are kept per title block type and placed from the sheet's title block
            // origin; without settings or a known sheet, no zone is checked.
            if (sheet != null && settings != null)
                foreach (var zone in settings.Zones(sheet.TitleBlockType).Where(z => box.Overlap(z.OnSheet(sheet.TitleBlockOrigin)).HasValue))
                    row.Warnings.Add(ProblemStart + "stand in the keep-out zone \"" + zone.Name + "\"");
        }
    }
}
