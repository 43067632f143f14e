/*
 * Turns a SheetPlan into a ReportDocument with a header, summary lines, one table row per plan row
 * and, when the plan has renumber steps, a second table of those steps. A null outcome marks a
 * preview. Otherwise the labels show whether the change was applied or rolled back, and rows that
 * carry changes are marked "Not applied" after a rollback. IndexTable builds the index table on
 * its own from IndexRows. SheetColumns defines the columns that each row array in Build must match
 * position for position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RevitTools.Core.Reports;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// The report: the plan turned into a report document with a summary,
    /// the preview or result table and, when there are any, the number steps.
    /// </summary>
    public static class SheetsReport
    {
        public const string CreateToolName = "Sheets";

        public static ReportDocument Build(
            SheetPlan plan,
            RunContext context,
            IEnumerable<KeyValuePair<string, string>> settings,
            ApplyOutcome outcome)
        {
            // The plan is required; the context, settings and outcome are passed on or tested for
            // null.
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            ReportDocument document = new ReportDocument(CreateToolName);
            ReportContext.AddHeader(document, context, settings);
            // Three states: no outcome is a preview, an applied outcome is one undo step, and
            // anything else was rolled back.
            document.AddSummary("Report", outcome == null
                ? "Dry run (preview): nothing has been changed"
                : outcome.Applied ? "Result: applied as one undo step" : "Result: nothing was changed (rolled back)");
            // Any kind other than Set, Create or Rename is labelled "Sheet X of Y".
            document.AddSummary("Part", plan.Kind == SheetPlanKind.Set ? "Sheets: new sheets, renames, renumbers and Sheet X of Y"
                : plan.Kind == SheetPlanKind.Create ? "Create sheets from a list"
                : plan.Kind == SheetPlanKind.Rename ? "Bulk rename and renumber" : "Sheet X of Y");
            document.AddSummary("Summary", plan.Summary());
            // Every SheetAction value gets a count line, including those whose count is zero.
            foreach (SheetAction a in Enum.GetValues(typeof(SheetAction)))
            {
                document.AddSummary("Count: " + SheetPlan.Title(a), plan.Count(a).ToString(CultureInfo.InvariantCulture));
            }
            foreach (string note in plan.Notes) document.AddSummary("Note", note);
            if (outcome != null)
            {
                foreach (string m in outcome.Messages) document.AddSummary("Revit", m);
            }

            ReportTable table = new ReportTable(outcome == null ? "Preview" : "Result", SheetColumns);
            foreach (SheetPlanRow r in plan.Rows)
            {
                long? id = r.SheetId;
                long created;
                // A sheet created by this run has no id in the plan, so its id comes from the
                // outcome, keyed by the plan line.
                if (!id.HasValue && outcome != null && outcome.CreatedIds.TryGetValue(r.Line, out created)) id = created;
                // The eleven values follow SheetColumns in order. A line of zero or less is left
                // empty, and after a rollback the status of a changing row becomes, for example,
                // "Not applied (Rename)".
                table.Add(new object[]
                {
                    r.Line > 0 ? (object)(long)r.Line : null,
                    outcome != null && !outcome.Applied && r.Changes ? "Not applied (" + r.Status + ")" : r.Status,
                    id, r.OldNumber, r.NewNumber, r.OldName, r.NewName, r.TitleBlock, r.ParametersText, r.Reason, r.Owner
                });
            }
            document.Tables.Add(table);

            if (plan.Steps.Count > 0)
            {
                ReportTable rename = new ReportTable("Number steps", new[]
                {
                    new ReportColumn("Step", ColumnKind.Integer, 8), new ReportColumn("Sheet id", ColumnKind.Integer, 12),
                    new ReportColumn("From", ColumnKind.Text, 18), new ReportColumn("To", ColumnKind.Text, 18),
                    new ReportColumn("Temporary", ColumnKind.Text, 10),
                });
                int n = 0;
                // Steps are numbered from 1 in plan order. The Temporary flag shows as Yes or No.
                foreach (RenumberStep s in plan.Steps) rename.Add(new object[] { (long)++n, s.SheetId, s.From, s.To, s.Temporary ? "Yes" : "No" });
                document.Tables.Add(rename);
            }
            return document;
        }

        /// <summary>The written X/Y index as its own table.</summary>
        public static ReportTable IndexTable(IEnumerable<IndexRow> rows)
        {
            ReportTable table = new ReportTable("Index", new[]
            {
                new ReportColumn("Group", ColumnKind.Text, 10), new ReportColumn("X", ColumnKind.Integer, 6), new ReportColumn("Y", ColumnKind.Integer, 6),
                new ReportColumn("Sheet number", ColumnKind.Text, 14), new ReportColumn("Sheet name", ColumnKind.Text, 36),
                new ReportColumn("Order value", ColumnKind.Text, 16), new ReportColumn("Placeholder", ColumnKind.Text, 10),
            });
            foreach (IndexRow r in rows)
            {
                // Position and Total are widened to long for the integer columns.
                table.Add(new object[] { r.Group, (long)r.Position, (long)r.Total, r.Number, r.Name, r.OrderValue, r.Placeholder ? "Yes" : "No" });
            }
            return table;
        }

        /// <summary>
        /// Column order must stay in step with the row arrays built in Build.
        /// </summary>
        public static IReadOnlyList<ReportColumn> SheetColumns { get; } = new[]
        {
            new ReportColumn("Line", ColumnKind.Integer, 8), new ReportColumn("Status", ColumnKind.Text, 18),
            new ReportColumn("Sheet id", ColumnKind.Integer, 12), new ReportColumn("Old number", ColumnKind.Text, 14),
            new ReportColumn("New number", ColumnKind.Text, 14), new ReportColumn("Old name", ColumnKind.Text, 30),
            new ReportColumn("New name", ColumnKind.Text, 30), new ReportColumn("Title block", ColumnKind.Text, 28),
            new ReportColumn("Parameters (old -> new)", ColumnKind.Text, 40), new ReportColumn("Reason", ColumnKind.Text, 50),
            new ReportColumn("Owner", ColumnKind.Text, 16),
        };
    }
}
