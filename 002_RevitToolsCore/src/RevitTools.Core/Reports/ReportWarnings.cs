using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Reports
{
    /// <summary>
    /// Caveats worth printing only when they are true for the model in hand, so a clean report
    /// has nothing in it to ignore.
    /// </summary>
    public static class ReportWarnings
    {
        /// <summary>
        /// What it means that a count was taken from a view left in Temporary Hide/Isolate, or
        /// <b>null</b> when none was.
        /// </summary>
        /// <remarks>
        /// Why this is worth saying at all: an audit of the drawing as it stands can report
        /// nothing placed — which is true of the view and surprising of the model. And why it
        /// must not be said otherwise: a caveat printed every time stops being read, which is
        /// how the next one passes unnoticed.
        /// </remarks>
        public static string TemporaryHideIsolate(IEnumerable<string> views, string what)
        {
            // Duplicate names are removed case-sensitively and sorted naturally, so "View 2" comes
            // before "View 10".
            var names = (views ?? System.Linq.Enumerable.Empty<string>())
                .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct()
                .OrderBy(v => v, NaturalComparer.Instance).ToList();
            // Null when no view was in Temporary Hide/Isolate, which is the signal to print
            // nothing at all.
            if (names.Count == 0) return null;

            // At most five names are quoted. Seven views list five and then " and 2 more".
            string listed = string.Join(", ", names.Take(5).Select(n => "\"" + n + "\""))
                + (names.Count > 5 ? " and " + (names.Count - 5) + " more" : "");

            // Singular and plural wording follow the count, for both "the view/views" and
            // "that/those views".
            return "Warning: " + what + " reflect a Temporary Hide/Isolate in "
                + (names.Count == 1 ? "the view " : "the views ") + listed
                + ", so elements hidden there for now are left out. Click Reset Temporary Hide/Isolate in "
                + (names.Count == 1 ? "that view" : "those views") + " and run again to count what the saved views show.";
        }
    }
}
