/*
 * Builds the two Viewport Align reports from plain data. One is a layout plan, with an outcome
 * that is present only after an apply attempt. The other is a list of overlap rows. Each report
 * gets the shared header from ReportContext, then labelled summary lines, then one table whose
 * cells follow PlanColumns or OverlapColumns position by position. Whether the outcome is null
 * alone decides between preview and result wording, the table title and the status shown for
 * moving rows.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Reports;

namespace RevitTools.Core.Layout
{
    /// <summary>Turns a plan into a tool report: one summary block, one table of rows.</summary>
    public static class LayoutReport
    {
        /// <summary>The page heading Viewport Align gives its report.</summary>
        public const string ToolName = "Viewport Align";

        /// <summary>Builds the report for a plan. <paramref name="outcome"/> is null on a preview.</summary>
        public static ReportDocument Build(LayoutPlan plan, RunContext context,
            System.Collections.Generic.IEnumerable<KeyValuePair<string, string>> settings, LayoutApplyOutcome outcome)
        {
            // Only the plan is required here; a null outcome is allowed and means a preview.
            if (plan == null) { throw new System.ArgumentNullException(nameof(plan)); }

            var document = new ReportDocument(ToolName);
            Reports.ReportContext.AddHeader(document, context, settings);

            // There are three wordings. A null outcome means a preview. Otherwise outcome.Applied
            // chooses between applied and rolled back.
            document.AddSummary("Report", outcome == null
                ? "Dry run (preview): nothing has been changed"
                : outcome.Applied ? "Result: applied as one undo step" : "Result: nothing was changed (rolled back)");
            document.AddSummary("Plan", plan.Title);
            // The reference line is left out when the plan's reference is empty.
            if (plan.Reference.Length > 0) { document.AddSummary("Reference", plan.Reference); }
            document.AddSummary("Summary", plan.Summary());
            // Every value of LayoutRowStatus gets its own line in enum order, so a status with no
            // rows still shows 0.
            foreach (LayoutRowStatus status in System.Enum.GetValues(typeof(LayoutRowStatus))) {
                document.AddSummary("Rows: " + status, plan.Count(status).ToString(CultureInfo.InvariantCulture));
            }
            document.AddSummary("Deleted", "0 (Viewport Align never deletes anything and never changes "
                + "crops, scales, rotations or title blocks)");

            // These lines appear only after an apply attempt; a preview shows none of them.
            if (outcome != null) {
                document.AddSummary("Read back at the planned position", outcome.Verified.ToString(CultureInfo.InvariantCulture));
                // The error is held in feet and shown in inches with six decimals: 0.0001 ft
                // prints as 0.001200. The line is skipped when there is no value.
                if (outcome.LargestModelError.HasValue) {
                    document.AddSummary("Largest model-point difference from the reference (in)",
                        (outcome.LargestModelError.Value * 12d).ToString("0.000000", CultureInfo.InvariantCulture));
                }
                if (outcome.SavedPositionCreated.Length > 0) {
                    document.AddSummary("Saved Position created", outcome.SavedPositionCreated);
                }
                document.AddSummary("Viewports and schedules on sheets before", outcome.ItemsBefore.ToString(CultureInfo.InvariantCulture));
                document.AddSummary("Viewports and schedules on sheets after", outcome.ItemsAfter.ToString(CultureInfo.InvariantCulture));
                // Each outcome message becomes its own "Revit" line, in order.
                foreach (string message in outcome.Messages) { document.AddSummary("Revit", message); }
            }

            foreach (string note in plan.Notes) { document.AddSummary("Note", note); }

            // Each row's cells must stay in the same order as PlanColumns.
            var table = new ReportTable(outcome == null ? "Preview" : "Result", PlanColumns);
            foreach (LayoutRow row in plan.Rows) {
                // Only Move rows have their status rewritten. On a preview they show StatusText.
                // Once applied, they show "Assigned" if StatusText is "Assign" and "Moved"
                // otherwise. When rolled back, they show "Not applied". Every other row shows its
                // enum name.
                string status = row.Status != LayoutRowStatus.Move
                    ? row.Status.ToString()
                    : outcome == null ? row.StatusText
                        : outcome.Applied
                            ? (row.StatusText == "Assign" ? "Assigned" : "Moved")
                            : "Not applied";
                Vec2 after;
                // After an apply, the position read back for this element replaces the planned
                // one. Rows with no read-back entry, and every row on a preview, show row.After.
                Vec2 shown = outcome != null && outcome.ReadBack.TryGetValue(row.ItemId, out after) ? after : row.After;
                // A row with ItemId 0 gets an empty kind and a null element id. Positions and the
                // move distance go through LayoutUnits.Inches into text columns.
                table.Add(new object[] {
                    status,
                    row.SheetNumber,
                    row.SheetName,
                    row.ItemId == 0 ? string.Empty : row.Kind.ToString(),
                    row.ViewName,
                    row.Scale,
                    row.ItemId == 0 ? (object)null : row.ItemId,
                    LayoutUnits.Inches(row.Before.X),
                    LayoutUnits.Inches(row.Before.Y),
                    LayoutUnits.Inches(shown.X),
                    LayoutUnits.Inches(shown.Y),
                    LayoutUnits.Inches(row.Distance),
                    row.Unpin ? "Yes" : "No",
                    row.Reason,
                    row.Owner,
                    row.WarningText });
            }
            document.Tables.Add(table);
            return document;
        }

        /// <summary>Builds the overlap report.</summary>
        public static ReportDocument Overlaps(IReadOnlyList<OverlapRow> rows, int sheets,
            RunContext context, System.Collections.Generic.IEnumerable<KeyValuePair<string, string>> settings)
        {
            // The sheets argument is the number of sheets checked, which can be larger than the
            // number of sheets that appear in the rows.
            if (rows == null) { throw new System.ArgumentNullException(nameof(rows)); }

            var document = new ReportDocument(ToolName);
            Reports.ReportContext.AddHeader(document, context, settings);
            document.AddSummary("Report", "Overlap check: a report only, nothing has been changed");
            document.AddSummary("Sheets checked", sheets.ToString(CultureInfo.InvariantCulture));
            document.AddSummary("Summary", OverlapSummary(rows, sheets));

            var table = new ReportTable("Overlaps", OverlapColumns);
            foreach (OverlapRow row in rows) {
                // Cell order must match OverlapColumns.
                table.Add(new object[] {
                    row.SheetNumber, row.SheetName, row.Problem, row.Kind, row.Item, row.ItemId,
                    row.OtherKind, row.Other, row.OtherId, row.Size });
            }
            document.Tables.Add(table);
            return document;
        }

        /// <summary>The sentence at the top of the overlap report.</summary>
        public static string OverlapSummary(IReadOnlyList<OverlapRow> rows, int sheets)
        {
            // Counts are printed with invariant thousands separators, for example 1234 becomes
            // "1,234".
            string N(int n) { return n.ToString("#,0", CultureInfo.InvariantCulture); }

            // With no rows, only the sheet count is reported, and "sheet" is singular when exactly
            // one sheet was checked.
            if (rows.Count == 0) {
                return "No overlaps on " + N(sheets) + (sheets == 1 ? " sheet." : " sheets.");
            }

            // Sheets are counted by distinct SheetId. The three counts match exact Problem
            // strings. For example, 3 rows on 2 of 10 sheets, with 2 "Overlap" and 1 "Keep-out
            // zone", give "3 problems on 2 of 10 sheets: 2 overlaps, 1 in keep-out zones, 0
            // outside the title block."
            int onSheets = rows.Select(r => r.SheetId).Distinct().Count();
            int overlaps = rows.Count(r => r.Problem == "Overlap");
            int zones = rows.Count(r => r.Problem == "Keep-out zone");
            int outside = rows.Count(r => r.Problem == "Outside the title block");
            return N(rows.Count) + (rows.Count == 1 ? " problem" : " problems") + " on " + N(onSheets)
                + " of " + N(sheets) + (sheets == 1 ? " sheet" : " sheets") + ": " + N(overlaps)
                + " overlaps, " + N(zones) + " in keep-out zones, " + N(outside) + " outside the title block.";
        }

        /// <summary>Columns of the layout plan table.</summary>
        public static IReadOnlyList<ReportColumn> PlanColumns { get; } = new ReportColumn[]
        {
            new ReportColumn("Status", ColumnKind.Text, 12),
            new ReportColumn("Sheet", ColumnKind.Text, 12),
            new ReportColumn("Sheet name", ColumnKind.Text, 28),
            new ReportColumn("Kind", ColumnKind.Text, 10),
            new ReportColumn("View", ColumnKind.Text, 30),
            new ReportColumn("Scale", ColumnKind.Text, 8),
            new ReportColumn("Element id", ColumnKind.Integer, 12),
            new ReportColumn("Before X (in)", ColumnKind.Text, 12),
            new ReportColumn("Before Y (in)", ColumnKind.Text, 12),
            new ReportColumn("After X (in)", ColumnKind.Text, 12),
            new ReportColumn("After Y (in)", ColumnKind.Text, 12),
            new ReportColumn("Move (in)", ColumnKind.Text, 10),
            new ReportColumn("Unpin and re-pin", ColumnKind.Text, 10),
            new ReportColumn("Reason", ColumnKind.Text, 50),
            new ReportColumn("Owner", ColumnKind.Text, 16),
            new ReportColumn("Warnings", ColumnKind.Text, 60),
        };

        /// <summary>Columns of the overlap table.</summary>
        public static IReadOnlyList<ReportColumn> OverlapColumns { get; } = new ReportColumn[]
        {
            new ReportColumn("Sheet", ColumnKind.Text, 12),
            new ReportColumn("Sheet name", ColumnKind.Text, 28),
            new ReportColumn("Problem", ColumnKind.Text, 22),
            new ReportColumn("Kind", ColumnKind.Text, 10),
            new ReportColumn("Item", ColumnKind.Text, 30),
            new ReportColumn("Element id", ColumnKind.Integer, 12),
            new ReportColumn("Other kind", ColumnKind.Text, 14),
            new ReportColumn("Other", ColumnKind.Text, 30),
            new ReportColumn("Other element id", ColumnKind.Integer, 14),
            new ReportColumn("Overlapping part", ColumnKind.Text, 22),
        };
    }
}
