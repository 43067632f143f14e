/*
 * Turns one takeoff into a report document: a header and summary lines, then four tables added in
 * a fixed order, which are grouped rows, measured elements, counts, and the weight rules used. The
 * figures come from the takeoff engine's Summary, Table, Measure and Counts methods and from the
 * rules' own description; this class only chooses the columns, orders the elements and fills the
 * cells. One flag runs through every table: while the rules are unconfirmed, each weight cell
 * reads "Off" and the lengths, areas and counts are still printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Reports;

namespace RevitTools.Core.Takeoff
{
    /// <summary>
    /// Builds the estimator's report from a takeoff.
    ///
    /// It is the same result the sheet prints, but as data instead of formatted cells: one table for
    /// the line rows, one for the measured pieces, one for the counts, and one for the weight rules
    /// as they stood, so a printed report still says what it was based on. Grouping order is the
    /// order the user picked.
    /// </summary>
    public static class TakeoffReport
    {
        /// <summary>
        /// Used both as the report's name and as the title of its first table.
        /// </summary>
        public const string ToolName = "Takeoff";

        /// <summary>
        /// Only input and rules are checked here. The grouping list is cleaned before use, so a
        /// caller may pass None entries or repeats.
        /// </summary>
        public static ReportDocument Build(
            TakeoffInput input, IList<TakeoffGroup> groupings, ICollection<TakeoffKind> countKinds,
            CountBy countBy, bool countBySize, WeightRules rules, RunContext context)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (rules == null) throw new ArgumentNullException("rules");

            ReportDocument report = new ReportDocument(ToolName);

            // Drops None, keeps the first occurrence of each group in the user's order, and caps
            // the list at three. For example, System, None, System, Size becomes System, Size.
            List<TakeoffGroup> keys = groupings.Where(g => g != TakeoffGroup.None).Distinct().Take(3).ToList();

            // What was read, and how it is grouped and counted.
            ReportContext.AddHeader(report, context, new[] {
                new KeyValuePair<string, string>("Scope", input.ScopeText),
                new KeyValuePair<string, string>("Group by", keys.Count == 0 ? "(none)" : string.Join(", then ", keys.Select(TakeoffEngine.GroupName))),
                new KeyValuePair<string, string>("Count by", countBy == CountBy.Level ? "Level" : countBy == CountBy.Model ? "Whole scope" : "Sheet (an element shown twice on one sheet counts once)") });

            // Unconfirmed weight rules say so here: the lengths, areas and counts still stand.
            report.AddSummary("Notice", rules.Confirmed
                ? "Weights are estimates from your weight rules. Check them against your project specification before you rely on them, including for pricing or bidding."
                : "Weights are off: the weight rules have not been reviewed yet. Lengths, areas and counts are complete.");
            report.AddSummary("Units", "Feet, square feet and pounds.");
            // The one-line result is built by the engine from the same input, rules and count
            // kinds as the tables below, so the summary and the tables come from the same figures.
            report.AddSummary("Result", TakeoffEngine.Summary(input, rules, countKinds));

            // These rows are built from the same cleaned keys that name the columns, so each row's
            // Path lines up with the group columns.
            List<TakeoffRow> rows = TakeoffEngine.Table(input, keys, rules);

            // At least one group column is kept even with no grouping. In that case it is headed
            // "Group", and each row fills it from the first entry of its path, if the path has
            // one.
            int keyCount = Math.Max(1, keys.Count);

            ReportTable table = new ReportTable(ToolName,
                Enumerable.Range(0, keyCount).Select(k => new ReportColumn(keys.Count > k ? Header(keys[k]) : "Group", ColumnKind.Text, 24)).Concat(new[]
                {
                    new ReportColumn("Length (ft)", ColumnKind.Text, 12),
                    new ReportColumn("Surface area (sf)", ColumnKind.Text, 14),
                    new ReportColumn("Insulated length (ft)", ColumnKind.Text, 14),
                    new ReportColumn("Insulation area (sf)", ColumnKind.Text, 14),
                    new ReportColumn("Weight (lb)", ColumnKind.Text, 12),
                    new ReportColumn("No weight rule", ColumnKind.Integer, 12),
                    new ReportColumn("Pieces", ColumnKind.Integer, 10),
                }));

            foreach (TakeoffRow row in rows)
            {
                // Seven value columns follow the group columns. With two keys, length goes to cell
                // 2 and pieces to cell 8, in an array of nine.
                object[] cells = new object[keyCount + 7];
                for (int k = 0; k < keyCount; k++)
                {
                    // A row whose path is shorter than the key count gets blank cells on the
                    // right, not a repeated name.
                    cells[k] = k < row.Path.Count ? row.Path[k] : null;
                }

                cells[keyCount] = Round(row.LengthFt);
                cells[keyCount + 1] = Round(row.AreaSf);
                cells[keyCount + 2] = Round(row.InsulatedFt);
                cells[keyCount + 3] = Round(row.InsulationSf);
                // Rounded pounds when at least one piece was weighed. Otherwise the row supplies
                // its own wording, so a row with nothing weighed does not print as 0 lb.
                cells[keyCount + 4] = !rules.Confirmed ? "Off" : row.Weighed > 0 ? (object)Round(row.WeightLb) : row.WeightText(true);
                cells[keyCount + 5] = row.NoRule;
                cells[keyCount + 6] = row.Pieces;

                table.Add(cells);
            }

            report.Tables.Add(table);

            ReportTable pieces = new ReportTable("Elements", new[]
            {
                new ReportColumn("Element id", ColumnKind.Integer, 12),
                new ReportColumn("Kind", ColumnKind.Text, 14),
                new ReportColumn("System", ColumnKind.Text, 24),
                new ReportColumn("System name", ColumnKind.Text, 14),
                new ReportColumn("Level", ColumnKind.Text, 14),
                new ReportColumn("Size", ColumnKind.Text, 14),
                new ReportColumn("Type", ColumnKind.Text, 24),
                new ReportColumn("Fitting", ColumnKind.Text, 16),
                new ReportColumn("Length (ft)", ColumnKind.Text, 12),
                new ReportColumn("Surface area (sf)", ColumnKind.Text, 14),
                new ReportColumn("Insulation", ColumnKind.Text, 22),
                new ReportColumn("Insulation area (sf)", ColumnKind.Text, 14),
                new ReportColumn("Weight (lb)", ColumnKind.Text, 12),
                new ReportColumn("Rule used", ColumnKind.Text, 34),
            });

            // Only measured kinds are listed. They are sorted by kind in enum order, then by
            // system label ignoring case, then by element id, so the same takeoff always lists its
            // elements in the same order.
            foreach (TakeoffItem item in input.Items.Where(x => x.Measured).OrderBy(x => (int)x.Kind).ThenBy(x => TakeoffText.System(x), StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Id))
            {
                // Each element is measured again here with the current rules, not taken from the
                // grouped rows, so its area, weight and rule label come from this call.
                ItemMeasure measure = TakeoffEngine.Measure(item, rules);

                // Zero lengths and areas become null, so they print blank rather than 0. For pipe
                // and pipe fittings the pipe type is shown, falling back to the type name. The
                // fitting label appears only on fittings. Weight goes Off, then pounds, then "no
                // rule", then "in allowance", then blank.
                pieces.Add(new object[]
                {
                    item.Id,
                    TakeoffText.KindName(item.Kind),
                    TakeoffText.System(item),
                    item.SystemName,
                    item.Level,
                    TakeoffText.Size(item),
                    item.Kind == TakeoffKind.Pipe || item.Kind == TakeoffKind.PipeFitting
                        ? (item.PipeType.Length > 0 ? item.PipeType : item.TypeName)
                        : item.TypeName,
                    item.Kind == TakeoffKind.DuctFitting || item.Kind == TakeoffKind.PipeFitting
                        ? TakeoffText.Fitting(item) : null,
                    item.LengthFt > 0 ? (object)Round(item.LengthFt) : null,
                    measure.AreaSf > 0 ? (object)Round(measure.AreaSf) : null,
                    item.InsulationType.Length > 0 ? TakeoffEngine.InsulationLabel(item) : null,
                    measure.InsulationSf > 0 ? (object)Round(measure.InsulationSf) : null,
                    !rules.Confirmed ? "Off" : measure.WeightLb != null ? (object)Round(measure.WeightLb.Value) : measure.NoRule ? "no rule" : measure.InAllowance ? "in allowance" : null,
                    measure.Rule,
                });
            }

            report.Tables.Add(pieces);

            // The counts are built from the count choices alone; the weight rules only decide
            // whether the Revit weight cell reads "Off".
            CountTable counts = TakeoffEngine.Counts(input, countKinds, countBy, countBySize);

            ReportTable countTable = new ReportTable("Counts", new[]
                {
                    new ReportColumn("Category", ColumnKind.Text, 22),
                    new ReportColumn("Kind or type", ColumnKind.Text, 30),
                    new ReportColumn("Size", ColumnKind.Text, 14),
                }.Concat(counts.Columns.Select(c => new ReportColumn(c, ColumnKind.Integer, 10)))
                .Concat(new[]
                {
                    new ReportColumn("Total", ColumnKind.Integer, 10),
                    new ReportColumn("Weight in Revit (lb)", ColumnKind.Text, 14),
                    new ReportColumn("No weight in Revit", ColumnKind.Integer, 12),
                }));

            foreach (CountRow c in counts.Rows)
            {
                // Three leading cells are filled from the count row's path, one each for category,
                // kind or type, and size, with blanks where the path is shorter.
                List<object> cells = new List<object>
                {
                    c.Path.Count > 0 ? (object)c.Path[0] : null,
                    c.Path.Count > 1 ? (object)c.Path[1] : null,
                    c.Path.Count > 2 ? (object)c.Path[2] : null,
                };

                // One integer per column the count table produced, so the header and the cells
                // both follow counts.Columns.
                cells.AddRange(c.Counts.Select(n => (object)n));
                cells.Add(c.Total);
                // Weight comes from Revit's own values. It is blank rather than 0 when nothing
                // counted carried one.
                cells.Add(!rules.Confirmed ? "Off" : c.KnownWeightLb > 0 ? (object)Round(c.KnownWeightLb) : null);
                cells.Add(c.NoWeight);

                countTable.Add(cells.ToArray());
            }

            report.Tables.Add(countTable);

            ReportTable used = new ReportTable("Weight rules", new[]
            {
                new ReportColumn("Rule", ColumnKind.Text, 40),
                new ReportColumn("Value", ColumnKind.Text, 60),
            });

            // The notice is repeated in the rules table so that it still reads correctly when this
            // table is printed or exported alone.
            used.Add(new object[] { "Notice", rules.Confirmed
                ? "Weights are estimates from your weight rules. Check them against your project specification before you rely on them, including for pricing or bidding."
                : "Weights are off: the weight rules have not been reviewed yet." });

            // Rows come out in the order the rules give them: on or off state, gauge table and its
            // rows, seams, fittings, water, then pipe type mappings.
            foreach ((string Label, string Text) row in rules.Describe())
            {
                used.Add(new object[] { row.Label, row.Text });
            }

            report.Tables.Add(used);

            return report;
        }

        private static string Header(TakeoffGroup g)
        {
            switch (g)
            {
                case TakeoffGroup.System: return "System";
                case TakeoffGroup.SystemName: return "System name";
                case TakeoffGroup.Type: return "Type";
                case TakeoffGroup.Kind: return "Kind";
                // Any other group, for example Size or Level, is headed by its enum name.
                default: return g.ToString();
            }
        }

        /// <summary>
        /// One decimal place with .NET's default to-even rounding on midpoints, so an exact 2.25
        /// prints as 2.2. This is used only for cells; the weights themselves are computed
        /// unrounded.
        /// </summary>
        private static double Round(double v) => Math.Round(v, 1);
    }
}
