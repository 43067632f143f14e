using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Reports
{
    /// <summary>
    /// The Filter control, written once. Before this every tool grew its own Category box and
    /// Contains box, with its own field map and its own answer to a value carrying the
    /// separator its own report columns join on.
    /// </summary>
    /// <remarks>
    /// Joined report values are split on <c>; </c>, so a cell carrying several values offers
    /// and matches each of them on its own.
    /// </remarks>
    public sealed class RowFilter
    {
        /// <summary>
        /// The choice that means no filter on a column. Pick treats it like an empty value.
        /// </summary>
        public const string All = "All";

        /// <summary>
        /// The text a row has to contain — the Search box. Set by its own control rather than
        /// through Pick, so neither owns the other.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Column names are matched ordinally, so "Level" and "level" are separate picks.
        /// </summary>
        private readonly Dictionary<string, string> _picked = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Sets what one column must show, giving <see cref="All"/> or an empty value the column
        /// back — so a control's "All" item and a cleared entry read the same as having picked
        /// nothing.
        /// </summary>
        public void Pick(string field, string value)
        {
            // Clearing a column removes it, so only real picks constrain rows.
            if (string.IsNullOrEmpty(value) || value == All) _picked.Remove(field);
            else _picked[field] = value;
        }

        /// <summary>What a column is set to, or <b>null</b> for All.</summary>
        public string Picked(string field) => _picked.TryGetValue(field, out var v) ? v : null;

        /// <summary>Whether a row shows, given how to read a field of it by name.</summary>
        public bool Matches(Func<string, string> field, System.Collections.Generic.IEnumerable<string> textFields)
        {
            // Every picked column has to match; one miss hides the row.
            foreach (KeyValuePair<string, string> pick in _picked)
            {
                string cell = field(pick.Key) ?? string.Empty;
                // A whole-cell match is accepted before splitting.
                if (cell == pick.Value) continue;
                // A joined column shows every value it carries, split on the one separator a
                // report uses. A match where the value is only part of one value is not a match.
                string[] carried = cell.Split(new[] { "; " }, StringSplitOptions.None);
                // A value must equal one of the parts exactly: "A101; A102" matches "A102" but not
                // "A10". The separator is "; " with its space.
                if (!carried.Contains(pick.Value)) return false;
            }

            // The search is trimmed and matched case-insensitively as a substring of any text
            // field. A blank search passes every row that survived the picks.
            string text = (Text ?? string.Empty).Trim();
            if (text.Length == 0) return true;
            return textFields.Any(v => (v ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>The choices a column contributes to its control, <see cref="All"/> first.</summary>
        public static List<string> Choices(IEnumerable<string> values)
        {
            // A report joins a row's several values into one cell — "Visible in views" runs to
            // six when a family is on that many sheets — so choosing "Visible in views" matched
            // the whole joined string and showed zero, which read as the report being wrong.
            // Each value a cell carries becomes its own choice; matching one still returns the
            // full join, so every row it appears on shows.
            var choices = new List<string> { All };
            // Each joined value counts once, with empties dropped, sorted naturally behind All,
            // which always stays first.
            choices.AddRange(ReportContext.Distinct(values
                .SelectMany(v => (v ?? string.Empty).Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries))));
            return choices;
        }
    }
}
