using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// The built-in sheet index: a counter written into a sheet parameter.
    ///
    /// Two numbers go with every sheet - its place in the set (X) and how many it
    /// is part of (Y) - and the count is per discipline when the option is on.
    /// Sheets are put in sheet-number order, or in the order of a chosen
    /// parameter. X goes into one parameter and Y beside it into a second one, or
    /// both into the same one as text when no second parameter is picked.
    ///
    /// Placeholder sheets are left out unless the option asks for them.
    /// </summary>
    public static class SheetIndexPlanner
    {
        /// <summary>The one group when the count is not per discipline.</summary>
        public const string AllGroup = "All";

        /// <summary>
        /// One row of the sequence: which sheet holds this position in its group.
        /// The wizard's preview lists these before anything is changed.
        /// </summary>
        public static List<IndexRow> Rows(SheetModel model, SheetIndexOptions options)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (options == null) options = new SheetIndexOptions();

            var visible = model.Sheets
                .Where(s => s.AppearsInSheetList && (options.IncludePlaceholders || !s.IsPlaceholder))
                .ToList();

            var rows = new List<IndexRow>();
            foreach (var group in visible.GroupBy(s => options.PerDiscipline ? SheetNaming.Discipline(s.Number) : AllGroup,
                                                  StringComparer.Ordinal)
                                         .OrderBy(g => g.Key == "(none)" ? 1 : 0).ThenBy(g => g.Key, NaturalComparer.Instance))
            {
                var ordered = options.Order == IndexOrder.Parameter && options.OrderParameter.Length > 0
                    ? group.OrderBy(s => s.Value(options.OrderParameter).Length == 0 ? 1 : 0)
                           .ThenBy(s => s.Value(options.OrderParameter), NaturalComparer.Instance)
                           .ThenBy(s => s.Number, NaturalComparer.Instance)
                    : group.OrderBy(s => s.Number, NaturalComparer.Instance);
                var list = ordered.ToList();

                for (int i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    rows.Add(new IndexRow
                    {
                        Group = group.Key,
                        Position = i + 1,
                        Total = list.Count,
                        SheetId = s.Id,
                        Number = s.Number,
                        Name = s.Name,
                        OrderValue = options.Order == IndexOrder.Parameter ? s.Value(options.OrderParameter) : string.Empty,
                        Placeholder = s.IsPlaceholder
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// Why these options cannot be run, written as the next thing to fix, or
        /// null.
        /// </summary>
        public static string OptionsProblem(SheetModel model, SheetIndexOptions options)
        {
            if (options.SequenceParameter.Trim().Length == 0)
                return "Pick the sheet parameter for X (the sheet's place in the set).";
            var x = model.Parameter(options.SequenceParameter);
            if (x == null) return "There is no sheet parameter named \"" + options.SequenceParameter + "\".";
            if (!x.Writable) return x.Name + ": " + x.NotWritableReason + ".";
            if (options.Order == IndexOrder.Parameter && model.Parameter(options.OrderParameter) == null)
                return "Pick the parameter to order by.";
            if (options.TotalParameter.Trim().Length == 0)
            {
                if (x.Kind != ValueKind.Text)
                    return x.Name + " holds a whole number, so it cannot hold \"X of Y\": pick a text parameter, or pick a second parameter for Y.";
                if (!options.Format.Contains("{0}") || !options.Format.Contains("{1}"))
                    return "The text format needs {0} for X and {1} for Y.";
                return null;
            }
            var y = model.Parameter(options.TotalParameter);
            if (y == null) return "There is no sheet parameter named \"" + options.TotalParameter + "\".";
            if (!y.Writable) return y.Name + ": " + y.NotWritableReason + ".";
            if (string.Equals(x.Name, y.Name, StringComparison.Ordinal))
                return "Pick two different parameters for X and Y, or leave Y empty to write \"X of Y\" into one text parameter.";
            foreach (var p in new[] { x, y })
                if (p.Kind != ValueKind.Text && p.Kind != ValueKind.Integer)
                    return p.Name + " must be a text or whole-number parameter.";
            return null;
        }

        /// <summary>
        /// The write list for the counter. Pure: same document, same options, same
        /// culture, same list. [culture] reads the values for text parameters;
        /// whole-number parameters are read invariant.
        /// </summary>
        public static SheetPlan Plan(SheetModel model, SheetIndexOptions options, CultureInfo culture = null)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (options == null) options = new SheetIndexOptions();
            culture = culture ?? CultureInfo.CurrentCulture;
            var plan = new SheetPlan(SheetPlanKind.Index);

            var problem = OptionsProblem(model, options);
            if (problem != null) { plan.Refused = true; plan.RefusedReason = problem; return plan; }

            var byId = model.Sheets.ToDictionary(s => s.Id);
            var x = model.Parameter(options.SequenceParameter);
            var y = options.TotalParameter.Trim().Length == 0 ? null : model.Parameter(options.TotalParameter);

            var rows = Rows(model, options);

            foreach (var row in rows)
            {
                var s = byId[row.SheetId];
                var target = new SheetPlanRow
                {
                    SheetId = s.Id, OldNumber = s.Number, NewNumber = s.Number,
                    OldName = s.Name, NewName = s.Name, TitleBlock = s.TitleBlock,
                    Reason = row.Group == AllGroup ? string.Empty : "Discipline " + row.Group
                };
                plan.Rows.Add(target);

                if (y == null)
                    Add(target, s, x, string.Format(CultureInfo.InvariantCulture, options.Format, row.Position, row.Total), culture);
                else
                {
                    Add(target, s, x, row.Position.ToString(CultureInfo.InvariantCulture), culture);
                    Add(target, s, y, row.Total.ToString(CultureInfo.InvariantCulture), culture);
                }

                if (s.SkipReason != null)
                {
                    target.Action = SheetAction.Skipped;
                    target.Reason = s.SkipReason + " (its X of Y stays as it is)";
                    target.Owner = s.Owner;
                    target.Parameters.Clear();
                }
                else
                    target.Action = target.Parameters.Count > 0 ? SheetAction.SetParameters : SheetAction.Unchanged;
            }

            var left = model.Sheets.Count - plan.Rows.Count;
            if (left > 0)
                plan.Notes.Add(left + " sheet" + (left == 1 ? " is" : "s are") + " not counted (not in the sheet list" +
                               (options.IncludePlaceholders ? string.Empty : ", or placeholder") + ") and " +
                               (left == 1 ? "is" : "are") + " not touched.");
            plan.Notes.Add("The values are correct as of this run; run Sheet Index again after adding, removing or renumbering sheets.");
            return plan;
        }

        private static void Add(SheetPlanRow row, ExistingSheet s, ParameterInfo p, string text, CultureInfo culture)
        {
            var value = p.Kind == ValueKind.Integer
                ? ValueParser.Parse(p, text, CultureInfo.InvariantCulture)
                : ValueParser.Parse(p, text, culture);
            if (value.Value == null) return;
            var old = s.Value(p.Name);
            if (value.Value.SameAs(old, p.Kind == ValueKind.Integer ? CultureInfo.InvariantCulture : culture)) return;
            row.Parameters.Add(new ParameterChange
            {
                Parameter = p.Name, OldValue = old, NewValue = value.Value.Text, Value = value.Value
            });
        }

        /// <summary>A hash of the sequence, so a preview can be matched to the set it was made for.</summary>
        public static string SetFingerprint(SheetModel model, SheetIndexOptions options)
        {
            return SheetPlan.Hash(string.Join("\n", Rows(model, options)
                .Select(r => r.Group + "|" + r.Position + "|" + r.Total + "|" + r.Number)));
        }
    }
}
