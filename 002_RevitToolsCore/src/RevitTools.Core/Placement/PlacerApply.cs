/*
 * Compares a placement plan with inventories taken before and after a placement pass, then turns
 * the plan and any result into a report. PlacerVerify.Check fills a PlacerApplyOutcome in place.
 * It counts sheets and non-content items on both sides, reads back each row marked Place, and
 * counts earlier items that are gone or have shifted. PlacerReport.Build reads that outcome, or
 * null for a dry run, and writes summary lines, a table of views and a table of sheets. Read-back
 * boxes are stored under PlacerVerify.Key, so Build can join them back to plan rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Json;
using RevitTools.Core.Layout;
using RevitTools.Core.Reports;
using RevitTools.Core.Sheets;

namespace RevitTools.Core.Placement
{
    /// <summary>What <see cref="PlacerApply"/> did, or fell back to.</summary>
    public sealed class PlacerApplyOutcome
    {
        /// <summary>False when the work was rolled back.</summary>
        public bool Applied { get; set; }

        /// <summary>Viewports and schedules placed and read back at the planned point.</summary>
        public int Verified { get; set; }

        /// <summary>
        /// Viewports and schedules that were already on a sheet and are not where
        /// they were.
        /// </summary>
        public int ExistingMoved { get; set; }

        /// <summary>
        /// Counts of sheets and of non-content items in the before and after inventories, written
        /// by PlacerVerify.Check.
        /// </summary>
        public int SheetsBefore { get; set; }
        public int SheetsAfter { get; set; }
        public int ItemsBefore { get; set; }
        public int ItemsAfter { get; set; }
        /// <summary>
        /// Build copies each message into the summary under the label Revit; nothing in this file
        /// adds to the list.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>What each placed viewport really measured after the pass.</summary>
        public Dictionary<string, Box2> ReadBack { get; } =
            new Dictionary<string, Box2>(StringComparer.Ordinal);

        /// <summary>Placed boxes that read back larger than they were planned.</summary>
        public List<string> Larger { get; } = new List<string>();
    }

    /// <summary>Checks a placement pass against the plan.</summary>
    public static class PlacerVerify
    {
        /// <summary>
        /// Checks that each viewport read back where it was planned and that nothing
        /// already on a sheet moved. Fills in <paramref name="outcome"/>.
        /// </summary>
        public static void Check(PlacementPlan plan, PlacerInventory before,
            PlacerInventory after, PlacerApplyOutcome outcome)
        {
            // All four arguments are required, and the results are written into outcome rather
            // than returned.
            if (plan is null) throw new ArgumentNullException(nameof(plan));
            if (before is null) throw new ArgumentNullException(nameof(before));
            if (after is null) throw new ArgumentNullException(nameof(after));
            if (outcome is null) throw new ArgumentNullException(nameof(outcome));

            // Allowed distance, in box units, for both the top-left drift check and the size
            // check; a read-back corner 0.00005 away from the expected one is within it and still
            // counts as verified.
            const double offsetTolerance = 8.333333333333333e-05;

            // Resets the results that build up over the loop, so a reused outcome does not carry
            // read-backs or counts from an earlier call; ExistingMoved is overwritten at the end.
            outcome.Verified = 0;
            outcome.ReadBack.Clear();
            outcome.Larger.Clear();
            outcome.SheetsBefore = before.Sheets.Count;
            outcome.SheetsAfter = after.Sheets.Count;
            // Items flagged IsContent are left out of both item counts, so before and after
            // compare only non-content items.
            outcome.ItemsBefore = before.Sheets.Sum(s => s.Items.Count(i => !i.IsContent));
            outcome.ItemsAfter = after.Sheets.Sum(s => s.Items.Count(i => !i.IsContent));

            // Match the planned sheet by number.
            foreach (PlacementRow row in plan.Rows.Where(r => r.Status == PlacementStatus.Place))
            {
                // An out-of-range SheetIndex yields no planned sheet, and the row is then skipped
                // below instead of throwing.
                PlannedSheet planned = row.SheetIndex >= 0 && row.SheetIndex < plan.Sheets.Count
                    ? plan.Sheets[row.SheetIndex]
                    : null;
                // The sheet is found in the after inventory by number through
                // SheetNaming.NumberComparer, not by index; the first match wins.
                PlacerSheet sheet = after.Sheets.FirstOrDefault(
                    s => SheetNaming.NumberComparer.Equals(s.Number, row.SheetNumber));
                // On that sheet, the first non-content item showing the row's view is taken as the
                // placed one.
                PlacedItem item = sheet?.Items.FirstOrDefault(
                    i => !i.IsContent && i.ViewId == row.ViewId);
                // A row missing its planned sheet, its read-back sheet or its item adds nothing at
                // all: it is not verified, read back or size-checked.
                if (planned is null || sheet is null || item is null) continue;

                // ViewBox is measured when present; otherwise the item's Box is used.
                Box2 actual = item.ViewBox ?? item.Box;
                // Stored under the same key the report later uses for the read-back columns; a
                // second row with the same view and sheet number overwrites the first.
                outcome.ReadBack[Key(row)] = actual;

                // Planned boxes are relative to the planned sheet origin, so they are shifted by
                // the difference to the real title block origin; planned origin (0,0) and title
                // block at (1,2) move a box with left edge 3 to left edge 4.
                Vec2 shift = sheet.TitleBlockOrigin - planned.Origin;
                Box2 expected = row.Box.Moved(shift);
                // Only the top-left corners are compared, so a box that grew to the right or
                // downward still verifies if its corner landed.
                double drift = actual.Anchor(BoxAnchor.TopLeft).DistanceTo(
                    expected.Anchor(BoxAnchor.TopLeft));
                if (drift <= offsetTolerance) outcome.Verified++;

                // Size is judged apart from position: a box wider or taller than expected by more
                // than the tolerance is listed whether or not it verified, and smaller boxes are
                // never listed.
                if (actual.Width > expected.Width + offsetTolerance
                    || actual.Height > expected.Height + offsetTolerance)
                {
                    outcome.Larger.Add($"{row.SheetNumber}: {row.ViewName} " +
                                       $"({actual.SizeText()}, planned {expected.SizeText()})");
                }
            }

            // Every item that was already on a sheet must be exactly where it was.
            Dictionary<long, PlacedItem> afterItems = after.Sheets.SelectMany(s => s.Items)
                .GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
            // Every item from before, content or not, is looked up by Id among all items after the
            // pass (the first one when an Id repeats); it counts as moved when it is absent or its
            // top-left corner shifted beyond the tolerance.
            outcome.ExistingMoved = before.Sheets.SelectMany(s => s.Items)
                .Count(i =>
                {
                    // An item that no longer exists after the pass counts as moved.
                    if (!afterItems.TryGetValue(i.Id, out PlacedItem now)) return true;
                    return now.Box.Anchor(BoxAnchor.TopLeft)
                               .DistanceTo(i.Box.Anchor(BoxAnchor.TopLeft))
                           > offsetTolerance;
                });
        }

        /// <summary>The key of a planned view on its sheet.</summary>
        public static string Key(PlacementRow row) =>
            row.ViewId.ToString(CultureInfo.InvariantCulture) + "@" + row.SheetNumber;
    }

    /// <summary>Writes what <see cref="PlacerApply"/> did.</summary>
    public static class PlacerReport
    {
        public const string ToolName = "Place Views";

        /// <summary>
        /// Column order must match the argument order of rows.Add in Build; view id, Row and Order
        /// are integers, while lengths are text from LayoutUnits.Inches.
        /// </summary>
        public static IReadOnlyList<ReportColumn> ViewColumns { get; } = new[]
        {
            new ReportColumn("Status", ColumnKind.Text, 10),
            new ReportColumn("View", ColumnKind.Text, 32),
            new ReportColumn("Kind", ColumnKind.Text, 14),
            new ReportColumn("View id", ColumnKind.Integer, 12),
            new ReportColumn("Sheet", ColumnKind.Text, 12),
            new ReportColumn("Sheet name", ColumnKind.Text, 24),
            new ReportColumn("New sheet", ColumnKind.Text, 10),
            new ReportColumn("Row", ColumnKind.Integer, 6),
            new ReportColumn("Order", ColumnKind.Integer, 6),
            new ReportColumn("Left (in)", ColumnKind.Text, 10),
            new ReportColumn("Top (in)", ColumnKind.Text, 10),
            new ReportColumn("Width (in)", ColumnKind.Text, 10),
            new ReportColumn("Height (in)", ColumnKind.Text, 10),
            new ReportColumn("Read back left (in)", ColumnKind.Text, 12),
            new ReportColumn("Read back top (in)", ColumnKind.Text, 12),
            new ReportColumn("Reason", ColumnKind.Text, 50),
            new ReportColumn("Owner", ColumnKind.Text, 16),
        };

        /// <summary>
        /// One line per planned sheet, in the argument order used by sheets.Add in Build.
        /// </summary>
        public static IReadOnlyList<ReportColumn> SheetColumns { get; } = new[]
        {
            new ReportColumn("Sheet", ColumnKind.Text, 12),
            new ReportColumn("Sheet name", ColumnKind.Text, 28),
            new ReportColumn("New", ColumnKind.Text, 8),
            new ReportColumn("Sheet id", ColumnKind.Integer, 12),
            new ReportColumn("Views placed", ColumnKind.Integer, 12),
            new ReportColumn("Already on it", ColumnKind.Integer, 12),
            new ReportColumn("Status", ColumnKind.Text, 10),
            new ReportColumn("Note", ColumnKind.Text, 50),
            new ReportColumn("Owner", ColumnKind.Text, 16),
        };

        /// <summary>The status text of a row; rows to place show the result of the run.</summary>
        public static string Status(PlacementRow r, PlacerApplyOutcome outcome)
        {
            // Rows not marked Place keep their own status text; rows to place read Place when
            // there is no outcome, otherwise Placed or Not applied depending on Applied.
            if (r.Status != PlacementStatus.Place) return r.StatusText;
            if (outcome is null) return nameof(PlacementStatus.Place);
            return outcome.Applied ? "Placed" : "Not applied";
        }

        /// <summary>
        /// A null outcome means a preview: it picks the dry-run summary text and the Preview table
        /// title, and leaves out every result line and read-back value.
        /// </summary>
        public static ReportDocument Build(PlacementPlan plan, RunContext context,
            IEnumerable<KeyValuePair<string, string>> settings, PlacerApplyOutcome outcome)
        {
            if (plan is null) throw new ArgumentNullException(nameof(plan));

            var doc = new ReportDocument(ToolName);
            ReportContext.AddHeader(doc, context, settings);

            // Three cases: no outcome is a dry run, an applied outcome is one undo step, and
            // anything else was rolled back.
            doc.AddSummary("Report", outcome is null
                ? "Dry run (preview): nothing has been changed"
                : outcome.Applied ? "Result: applied as one undo step"
                                  : "Result: nothing was changed (rolled back)");
            doc.AddSummary("Title block", plan.TitleBlockType);
            doc.AddSummary("Viewport type", plan.ViewportTypeText);
            doc.AddSummary("Summary", plan.Summary());
            // One line per PlacementStatus value, including statuses whose count is zero.
            foreach (PlacementStatus status in Enum.GetValues(typeof(PlacementStatus)))
            {
                doc.AddSummary("Views: " + status, plan.Count(status).ToString(CultureInfo.InvariantCulture));
            }
            // Two new sheets numbered D-101 and D-102 give "2 (D-101, D-102)"; with none the line
            // is just "0".
            doc.AddSummary("New sheets", plan.NewSheets.Count.ToString(CultureInfo.InvariantCulture) +
                (plan.NewSheets.Count > 0
                    ? " (" + string.Join(", ", plan.NewSheets.Select(s => s.Number)) + ")"
                    : string.Empty));
            // This line is fixed text whatever happened; the measured count of moved items is
            // added under its own label when an outcome exists.
            doc.AddSummary("Moved or deleted", "0 (View Placer never moves or deletes a viewport or schedule " +
                                               "that was already on a sheet)");

            if (outcome is not null)
            {
                doc.AddSummary("Read back at the planned point", outcome.Verified.ToString(CultureInfo.InvariantCulture));
                doc.AddSummary("Read back larger than planned", outcome.Larger.Count.ToString(CultureInfo.InvariantCulture));
                // Each larger box also gets its own summary line after the count.
                foreach (string larger in outcome.Larger) doc.AddSummary("Larger than planned", larger);
                doc.AddSummary("Viewports and schedules already on sheets that moved",
                    outcome.ExistingMoved.ToString(CultureInfo.InvariantCulture));
                doc.AddSummary("Sheets before", outcome.SheetsBefore.ToString(CultureInfo.InvariantCulture));
                doc.AddSummary("Sheets after", outcome.SheetsAfter.ToString(CultureInfo.InvariantCulture));
                doc.AddSummary("Viewports and schedules on sheets before", outcome.ItemsBefore.ToString(CultureInfo.InvariantCulture));
                doc.AddSummary("Viewports and schedules on sheets after", outcome.ItemsAfter.ToString(CultureInfo.InvariantCulture));
                foreach (string message in outcome.Messages) doc.AddSummary("Revit", message);
            }
            // Plan notes appear in both a preview and a result report.
            foreach (string note in plan.Notes) doc.AddSummary("Note", note);

            var rows = new ReportTable(outcome is null ? "Preview" : "Result", ViewColumns);
            foreach (PlacementRow r in plan.Rows)
            {
                bool placed = r.Status == PlacementStatus.Place;
                Box2? read = null;
                // The read-back is looked up with the same key Check stored, so only rows Check
                // matched on a sheet get read-back columns.
                if (outcome is not null && outcome.ReadBack.TryGetValue(PlacerVerify.Key(r), out Box2 box)) read = box;

                // Positions are written as left edge (MinX) and top edge (MaxY), the same top-left
                // corner Check compares. Rows not being placed leave the row, order and box
                // columns blank. The new-sheet column is blank when there is no sheet number, and
                // warnings are appended to the reason after "; ".
                rows.Add(Status(r, outcome), r.ViewName,
                    PlacerText.Kind(r.Kind) + (r.EverySheet ? " (every sheet)" : string.Empty),
                    r.ViewId, r.SheetNumber, r.SheetName,
                    r.SheetNumber.Length == 0 ? string.Empty : r.NewSheet ? "Yes" : "No",
                    placed ? r.Row : null,
                    placed ? r.Order : null,
                    placed ? LayoutUnits.Inches(r.Box.MinX) : string.Empty,
                    placed ? LayoutUnits.Inches(r.Box.MaxY) : string.Empty,
                    placed ? LayoutUnits.Inches(r.Box.Width) : string.Empty,
                    placed ? LayoutUnits.Inches(r.Box.Height) : string.Empty,
                    read.HasValue ? LayoutUnits.Inches(read.Value.MinX) : string.Empty,
                    read.HasValue ? LayoutUnits.Inches(read.Value.MaxY) : string.Empty,
                    r.Reason + (r.Warnings.Count > 0
                        ? (r.Reason.Length > 0 ? "; " : string.Empty) + r.WarningText : string.Empty),
                    r.Owner);
            }
            doc.Tables.Add(rows);

            var sheets = new ReportTable("Sheets", SheetColumns);
            foreach (PlannedSheet s in plan.Sheets)
            {
                // Skipped wins over the other statuses; otherwise a sheet that received at least
                // one placement is Used and one with none is Full.
                sheets.Add(s.Number, s.Name, s.New ? "Yes" : "No",
                    s.ExistingId, s.Placements.Count, s.Existing.Count,
                    s.Skipped ? "Skipped" : s.Placements.Count > 0 ? "Used" : "Full",
                    s.Reason, s.Owner);
            }
            doc.Tables.Add(sheets);

            return doc;
        }
    }
}
