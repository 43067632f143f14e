/*
 * Turns the tool's results into ReportDocuments for three runs: Analysis describes the project's
 * text and dimension types without changing anything, Build reports a type-mapping plan as a
 * preview or as an applied result, and CopyIn reports copying standard types in from a source
 * document. Each report gets a ReportContext header, then summary lines, then tables. The column
 * lists under Columns fix each table's layout, and the object arrays built row by row must match
 * them in count and order. A null StyleApplyOutcome means a dry run; a non-null outcome with
 * Applied false means the transaction was rolled back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Reports;

namespace RevitTools.Core.Styles
{
    public static class StyleReport
    {
        /// <summary>
        /// Every report built here is constructed with this name, so all three report kinds carry
        /// the same tool title.
        /// </summary>
        public const string ToolName = "Style Cleanup";

        // A flag nobody set is a blank cell. It is not "Off": a question never on is not the same
        // as an answer of no.
        private static string YesNo(bool? b)
        {
            // A null flag becomes an empty cell rather than "No": null gives "", true gives "Yes",
            // false gives "No".
            if (!b.HasValue)
            {
                return string.Empty;
            }

            return b.Value ? "Yes" : "No";
        }

        public static string RuleTitle(ProposalRule r)
        {
            // Every value not listed above, including a number cast to ProposalRule that names no
            // member, gets the default title.
            switch (r)
            {
                case ProposalRule.IsStandard: return "Standard";
                case ProposalRule.SavedMapping: return "Saved mapping";
                case ProposalRule.SavedLeaveAsIs: return "Saved: leave as is";
                case ProposalRule.SameName: return "Same name";
                case ProposalRule.SameProperties: return "Same properties";
                case ProposalRule.Closest: return "Closest match";
                case ProposalRule.NoCandidate: return "No candidate";
                case ProposalRule.UserChoice: return "Your choice";
                default: return "Your choice: leave as is";
            }
        }

        // One value for every column in TypeColumns, in the same order.
        public static object[] TypeValues(StyleAnalysisRow r, bool metric)
        {
            // Position matters: value i lands under TypeColumns[i], so adding or moving a column
            // means changing both lists together. The letter comments A to T count the twenty
            // cells.
            StyleType t = r.Type;
            StyleProperties p = t.Properties;

            // Standard rows always show "(standard)" whatever the proposal holds; otherwise the
            // target's name is shown, or "Leave as is" when Proposal.Target is null.
            string proposed = r.Status == StyleStatus.Standard ? "(standard)"
                : (r.Proposal.Target?.Name ?? "Leave as is");

            // Column L holds the arrowhead for text types and the tick mark for any other kind,
            // and column M is blank unless the type is a dimension type. Instance and view counts
            // are boxed as long for the integer columns.
            return new object[]
            {
                r.StatusText,                 // A Status
                t.KindText,                   // B Kind
                t.Name,                       // C Type
                t.Id,                         // D Type id
                p.Font ?? string.Empty,       // E Font
                StyleText.Size(p.SizeFeet, metric),  // F Size
                StyleText.Number(p.WidthFactor),     // G Width factor
                YesNo(p.Bold),                // H Bold
                YesNo(p.Italic),              // I Italic
                YesNo(p.Underline),           // J Underline
                p.Transparent.HasValue ? (p.Transparent.Value ? "Transparent" : "Opaque") : string.Empty, // K Background
                (t.Kind == StyleKind.Text ? p.Arrowhead : p.TickMark) ?? string.Empty, // L
                t.Kind == StyleKind.Dimension ? (p.UnitsFormat ?? string.Empty) : string.Empty, // M
                (long)r.Instances,            // N Instances
                (long)r.Views,                // O Views
                string.Join(", ", r.Sheets),  // P Sheets
                r.WhereUsed,                  // Q Where used
                string.Join("; ", r.DiffersFromStandard), // R Differs from standard
                proposed,                     // S Proposed target
                r.Status == StyleStatus.Standard ? string.Empty : r.Proposal.Reason, // T Why
            };
        }

        // The whole of the work: what this project's text types and dimension types are, and which
        // of them are the same type with a dress on. Nothing was changed to take it.
        public static ReportDocument Analysis(StyleAnalysis analysis, StyleInventory inventory,
            RunContext context, IEnumerable<KeyValuePair<string, string>> settings)
        {
            // Read-only report: it only reads analysis and inventory, and its first summary line
            // tells the reader nothing was changed.
            ReportDocument report = new ReportDocument(ToolName);

            // The header takes the run context and the caller's settings before any summary line
            // is added.
            ReportContext.AddHeader(report, context, settings);

            report.AddSummary("Report", "Analysis: nothing has been changed");
            report.AddSummary("Summary", analysis.Summary());

            // Enum.GetValues walks every StyleStatus in declaration order and writes two lines for
            // each, text then dimension, including zero counts; with four statuses that gives
            // eight lines.
            foreach (StyleStatus s in Enum.GetValues(typeof(StyleStatus)))
            {
                report.AddSummary("Text types: " + StyleAnalysisRow.StatusTitle(s),
                    analysis.Count(s, StyleKind.Text).ToString(CultureInfo.InvariantCulture));
                report.AddSummary("Dimension types: " + StyleAnalysisRow.StatusTitle(s),
                    analysis.Count(s, StyleKind.Dimension).ToString(CultureInfo.InvariantCulture));
            }

            // These totals count placed instances in the inventory by kind, not types, so they can
            // differ from the per-status type counts above.
            report.AddSummary("Text notes", inventory.Instances.Count(i => i.Kind == StyleKind.Text)
                .ToString(CultureInfo.InvariantCulture));
            report.AddSummary("Dimensions", inventory.Instances.Count(i => i.Kind == StyleKind.Dimension)
                .ToString(CultureInfo.InvariantCulture));

            foreach (string note in analysis.Notes)
            {
                report.AddSummary("Note", note);
            }

            // One row per analysis row, in the analysis's own order; sizes follow the inventory's
            // unit setting.
            ReportTable table = new ReportTable("Types", TypeColumns);

            foreach (StyleAnalysisRow r in analysis.Rows)
            {
                table.Add(TypeValues(r, inventory.Metric));
            }

            report.Tables.Add(table);

            // This table is added even when no standard type is missing, so the report has the
            // same tables on every run.
            ReportTable missing = new ReportTable("Missing standard types",
                new[] {
                    new ReportColumn("Kind", ColumnKind.Text, 22),
                    new ReportColumn("Standard type", ColumnKind.Text, 30),
                    new ReportColumn("Properties", ColumnKind.Text, 60) });

            foreach (StandardType s in analysis.MissingStandardTypes)
            {
                missing.Add(new object[] { StyleText.KindTitle(s.Kind, s.DimensionStyle), s.Name,
                    StyleText.Describe(s.Kind, s.Properties, inventory.Metric) });
            }

            report.Tables.Add(missing);

            return report;
        }

        public static ReportDocument Build(StylePlan plan, RunContext context,
            IEnumerable<KeyValuePair<string, string>> settings, StyleApplyOutcome outcome)
        {
            // Only plan is required; a null outcome is allowed and turns the report into a dry
            // run.
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            // Applied here means an outcome exists at all, even a rolled-back one; outcome.Applied
            // is what tells a committed run from a rollback.
            bool applied = outcome != null;

            ReportDocument report = new ReportDocument(ToolName);

            ReportContext.AddHeader(report, context, settings);

            // Three wordings: null outcome is a preview, Applied true is one undo step, Applied
            // false says nothing changed.
            report.AddSummary("Report", outcome == null ? "Dry run (preview): nothing has been changed"
                : (outcome.Applied ? "Result: applied as one undo step" : "Result: nothing was changed (rolled back)"));
            report.AddSummary("Summary", plan.Summary());

            // One line per StyleChangeStatus, labelled with the enum's own name, with zero counts
            // listed as well.
            foreach (StyleChangeStatus s in Enum.GetValues(typeof(StyleChangeStatus)))
            {
                report.AddSummary("Instances: " + s.ToString(),
                    plan.Count(s).ToString(CultureInfo.InvariantCulture));
            }

            // Style Cleanup does not delete types. Say so in the report.
            report.AddSummary("Deleted types", "0 (Style Cleanup never deletes a type; remove unused types with Revit's Purge Unused)");

            // Read-back and before/after type counts exist only on an outcome, so a dry run shows
            // none of them.
            if (applied)
            {
                report.AddSummary("Read back with the new type", outcome.Verified.ToString(CultureInfo.InvariantCulture));
                report.AddSummary("Text and dimension types before", outcome.TypesBefore.ToString(CultureInfo.InvariantCulture));
                report.AddSummary("Text and dimension types after", outcome.TypesAfter.ToString(CultureInfo.InvariantCulture));

                foreach (string m in outcome.Messages)
                {
                    report.AddSummary("Revit", m);
                }
            }

            foreach (string note in plan.Notes)
            {
                report.AddSummary("Note", note);
            }

            ReportTable mappings = new ReportTable("Mappings", MappingColumns);

            foreach (StyleMappingRow m in plan.Mappings)
            {
                // Same order as MappingColumns. An empty target name reads as "(leave as is)".
                // "Left unused" is Yes only when the type becomes unused and this row actually
                // changes something: BecomesUnused true with 0 changes shows No. The last cell
                // shows the problem when there is one, otherwise what still uses the type.
                mappings.Add(new object[]
                {
                    m.Status,
                    m.KindText,
                    m.FromName,
                    m.FromTypeId,
                    m.TargetName.Length == 0 ? "(leave as is)" : m.TargetName,
                    m.TargetTypeId,
                    RuleTitle(m.Rule),
                    (long)m.Instances,
                    (long)m.Changes,
                    (long)m.Skipped,
                    (long)m.Refused,
                    (long)m.Views,
                    (m.BecomesUnused && m.Changes > 0) ? "Yes" : "No",
                    m.Problem.Length > 0 ? m.Problem : m.StillUsedBy
                });
            }

            report.Tables.Add(mappings);

            // The table title follows the run: "Result" when an outcome exists, even a rolled-back
            // one, and "Preview" for a dry run.
            ReportTable changes = new ReportTable(applied ? "Result" : "Preview", ChangeColumns);

            foreach (StyleChangeRow c in plan.Changes)
            {
                // Only Change rows are reworded: "Change" in a preview, "Changed" after a
                // committed apply, "Not applied" after a rollback. Other statuses keep their enum
                // name.
                string status = c.Status == StyleChangeStatus.Change
                    ? (applied ? (outcome.Applied ? "Changed" : "Not applied") : "Change")
                    : c.Status.ToString();

                // A view id of 0 becomes a null cell rather than a 0 in the integer column; the
                // per-view table below does the same.
                changes.Add(new object[]
                {
                    status,
                    c.InstanceId,
                    c.What,
                    c.FromName,
                    c.FromTypeId,
                    c.ToName,
                    c.ToTypeId,
                    c.ViewName,
                    c.ViewId == 0 ? null : (object)c.ViewId,
                    c.ViewKind,
                    c.Sheets,
                    c.Reason,
                    c.Owner
                });
            }

            report.Tables.Add(changes);

            // One row per view in the plan, with the change, skip and refuse counts for that view.
            ReportTable views = new ReportTable("Per view", ViewColumns);

            foreach (StyleViewRow v in plan.Views)
            {
                views.Add(new object[]
                {
                    v.ViewName,
                    v.ViewId == 0 ? null : (object)v.ViewId,
                    v.ViewKind,
                    v.Sheets,
                    (long)v.Changes,
                    (long)v.Skipped,
                    (long)v.Refused
                });
            }

            report.Tables.Add(views);

            // The list and its title depend on the run: a dry run lists the plan's predicted
            // LeftUnused names, and an outcome lists its NowUnused names.
            ReportTable unused = new ReportTable(outcome == null ? "Left unused (dry run)" : "Now unused",
                new[]
                {
                    new ReportColumn("Type", ColumnKind.Text, 30),
                    new ReportColumn("Note", ColumnKind.Text, 70)
                });

            foreach (string u in (outcome == null ? plan.LeftUnused : outcome.NowUnused))
            {
                // Only the dry-run note adds " after Apply", because there the type is still in
                // use until the change is made.
                unused.Add(new object[] { u, "No instances" + (outcome == null ? " after Apply" : string.Empty)
                    + ". Not deleted: remove it with Revit's Purge Unused if you want, which shows its own list." });
            }

            report.Tables.Add(unused);

            return report;
        }

        public static ReportDocument CopyIn(CopyInPlan plan, RunContext context, StyleApplyOutcome outcome)
        {
            // Unlike Build, plan is not null-checked here, and the caller's settings are not used:
            // the header gets a single "Source document" pair instead.
            ReportDocument report = new ReportDocument(ToolName);

            ReportContext.AddHeader(report, context, new[] { new KeyValuePair<string, string>("Source document", plan.Source) });

            // Same three-way wording as Build: null outcome is a dry run, Applied true is one undo
            // step, Applied false is a rollback.
            report.AddSummary("Report", outcome == null ? "Copy standard types in, dry run: nothing has been changed"
                : (outcome.Applied ? "Copy standard types in: applied as one undo step"
                    : "Copy standard types in: nothing was changed (rolled back)"));
            // The copy count comes from the plan, while skipped and not-in-source are counted from
            // the rows by action. For example, rows with actions SkipExists, SkipExists and
            // NotInSource give 2 and 1.
            report.AddSummary("Copy", plan.CopyCount.ToString(CultureInfo.InvariantCulture));
            report.AddSummary("Skipped (name exists)", plan.Rows.Count(r => r.Action == CopyInAction.SkipExists).ToString(CultureInfo.InvariantCulture));
            report.AddSummary("Not in the source", plan.Rows.Count(r => r.Action == CopyInAction.NotInSource).ToString(CultureInfo.InvariantCulture));

            // Created type names and Revit messages come only from an outcome, so a dry run lists
            // none.
            if (outcome != null)
            {
                foreach (string c in outcome.Created)
                {
                    report.AddSummary("Created", c);
                }

                foreach (string m in outcome.Messages)
                {
                    report.AddSummary("Revit", m);
                }
            }

            ReportTable table = new ReportTable("Copy in",
                new[]
                {
                    new ReportColumn("Action", ColumnKind.Text, 20),
                    new ReportColumn("Kind", ColumnKind.Text, 22),
                    new ReportColumn("Standard type", ColumnKind.Text, 30),
                    new ReportColumn("Source type id", ColumnKind.Integer, 14),
                    new ReportColumn("Existing type id", ColumnKind.Integer, 14),
                    new ReportColumn("Reason", ColumnKind.Text, 70)
                });

            // Row values follow the six columns above in order; the ids are passed as the row
            // holds them.
            foreach (CopyInRow r in plan.Rows)
            {
                table.Add(new object[] { r.ActionText, r.KindText, r.Name, r.SourceTypeId, r.ExistingTypeId, r.Reason });
            }

            report.Tables.Add(table);

            return report;
        }

        #region Columns

        /// <summary>
        /// Twenty columns, matched one for one by the twenty values TypeValues returns.
        /// </summary>
        public static IReadOnlyList<ReportColumn> TypeColumns { get; } = new[]
        {
            new ReportColumn("Status", ColumnKind.Text, 14),
            new ReportColumn("Kind", ColumnKind.Text, 22),
            new ReportColumn("Type", ColumnKind.Text, 30),
            new ReportColumn("Type id", ColumnKind.Integer, 12),
            new ReportColumn("Font", ColumnKind.Text, 16),
            new ReportColumn("Size", ColumnKind.Text, 10),
            new ReportColumn("Width factor", ColumnKind.Text, 10),
            new ReportColumn("Bold", ColumnKind.Text, 7),
            new ReportColumn("Italic", ColumnKind.Text, 7),
            new ReportColumn("Underline", ColumnKind.Text, 9),
            new ReportColumn("Background", ColumnKind.Text, 12),
            new ReportColumn("Arrowhead or tick mark", ColumnKind.Text, 22),
            new ReportColumn("Units format", ColumnKind.Text, 22),
            new ReportColumn("Instances", ColumnKind.Integer, 10),
            new ReportColumn("Views", ColumnKind.Integer, 8),
            new ReportColumn("Sheets", ColumnKind.Text, 24),
            new ReportColumn("Where used", ColumnKind.Text, 50),
            new ReportColumn("Differs from standard", ColumnKind.Text, 40),
            new ReportColumn("Proposed target", ColumnKind.Text, 30),
            new ReportColumn("Why", ColumnKind.Text, 50)
        };

        /// <summary>
        /// Fourteen columns, matched by the fourteen-value rows Build writes from plan.Mappings.
        /// </summary>
        public static IReadOnlyList<ReportColumn> MappingColumns { get; } = new[]
        {
            new ReportColumn("Status", ColumnKind.Text, 16),
            new ReportColumn("Kind", ColumnKind.Text, 22),
            new ReportColumn("From type", ColumnKind.Text, 30),
            new ReportColumn("From type id", ColumnKind.Integer, 12),
            new ReportColumn("To standard type", ColumnKind.Text, 30),
            new ReportColumn("To type id", ColumnKind.Integer, 12),
            new ReportColumn("Chosen by", ColumnKind.Text, 18),
            new ReportColumn("Instances", ColumnKind.Integer, 10),
            new ReportColumn("Change", ColumnKind.Integer, 9),
            new ReportColumn("Skipped", ColumnKind.Integer, 9),
            new ReportColumn("Refused", ColumnKind.Integer, 9),
            new ReportColumn("Views", ColumnKind.Integer, 8),
            new ReportColumn("Left unused", ColumnKind.Text, 12),
            new ReportColumn("Problem or still used by", ColumnKind.Text, 50)
        };

        /// <summary>
        /// Thirteen columns, matched by the thirteen-value rows Build writes from plan.Changes.
        /// </summary>
        public static IReadOnlyList<ReportColumn> ChangeColumns { get; } = new[]
        {
            new ReportColumn("Status", ColumnKind.Text, 14),
            new ReportColumn("Element id", ColumnKind.Integer, 12),
            new ReportColumn("Element", ColumnKind.Text, 12),
            new ReportColumn("Old type", ColumnKind.Text, 30),
            new ReportColumn("Old type id", ColumnKind.Integer, 12),
            new ReportColumn("New type", ColumnKind.Text, 30),
            new ReportColumn("New type id", ColumnKind.Integer, 12),
            new ReportColumn("View", ColumnKind.Text, 30),
            new ReportColumn("View id", ColumnKind.Integer, 12),
            new ReportColumn("View kind", ColumnKind.Text, 14),
            new ReportColumn("Sheets", ColumnKind.Text, 20),
            new ReportColumn("Reason", ColumnKind.Text, 50),
            new ReportColumn("Owner", ColumnKind.Text, 16)
        };

        /// <summary>
        /// Seven columns, matched by the seven-value rows Build writes from plan.Views.
        /// </summary>
        public static IReadOnlyList<ReportColumn> ViewColumns { get; } = new[]
        {
            new ReportColumn("View", ColumnKind.Text, 30),
            new ReportColumn("View id", ColumnKind.Integer, 12),
            new ReportColumn("View kind", ColumnKind.Text, 14),
            new ReportColumn("Sheets", ColumnKind.Text, 20),
            new ReportColumn("Change", ColumnKind.Integer, 9),
            new ReportColumn("Skipped", ColumnKind.Integer, 9),
            new ReportColumn("Refused", ColumnKind.Integer, 9)
        };

        #endregion
    }
}
