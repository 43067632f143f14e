using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Popups
{
    /// <summary>
    /// The result popup, for the answers that belong beside the operator rather than in Revit's
    /// command log — which nobody opens and which loses them when they collapse it for the day.
    /// </summary>
    public static class ResultText
    {
        /// <summary>The undo line, said the same way after every change.</summary>
        public const string Undo = "One Ctrl+Z in Revit undoes it.";

        /// <summary>The lead for an action that found nothing to do — said the way the
        /// command log once said it, so an operator who has read that still reads this the same.</summary>
        public const string NothingChanged = "Nothing was changed";

        /// <summary>Thousands separators where a count is read at all.</summary>
        /// <remarks>
        /// The caller's thread culture may format numbers its own way, so the invariant culture
        /// has to be asked for on the number itself.
        /// </remarks>
        private static string N(int n) => n.ToString("#,0", CultureInfo.InvariantCulture);

        /// <summary>
        /// "Updated 48 openings." — shaped the same every time one is edited.
        /// </summary>
        public static string Done(string verbPast, int count, string singular, string plural) =>
            verbPast + " " + N(count) + " " + (count == 1 ? singular : plural) + ".";

        /// <summary>
        /// "Placed 6 views on 4 sheets" — the number of sheets is what says the schedule did not
        /// end up scattered over pages nobody made it for.
        /// </summary>
        public static string Placed(int views, IEnumerable<string> sheets)
        {
            // Blank sheet names are dropped and repeats counted once, by ordinal comparison. The
            // view count is taken as given.
            var distinct = (sheets ?? System.Linq.Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).ToList();

            string text = "Placed " + N(views) + (views == 1 ? " view" : " views");
            // Example: Placed(6, ["A101", "A102", "A101"]) gives "Placed 6 views on 2 sheets.". A
            // single sheet is named, and no sheets leaves out the "on" part.
            if (distinct.Count == 1) return text + " on " + distinct[0] + ".";
            if (distinct.Count > 1) return text + " on " + N(distinct.Count) + " sheets.";
            return text + ".";
        }

        /// <summary>
        /// Why something could not be done, in the same words the command log already printed for it.
        /// Drops the tool's own opening "Nothing was changed", because the window draws its own lead
        /// line — and drawing both said the same thing twice one line apart.
        /// A sentence that does not follow that pattern is kept as written.
        /// </summary>
        public static IReadOnlyList<string> Reasons(IEnumerable<string> messages)
        {
            var reasons = new List<string>();
            foreach (string message in messages ?? Enumerable.Empty<string>())
            {
                string reason = (message ?? string.Empty).Trim();
                // The lead is matched ordinally and then its punctuation is stripped. "Nothing was
                // changed: no doors selected." becomes "no doors selected.", keeping the lower
                // case as written.
                if (reason.StartsWith(NothingChanged, StringComparison.Ordinal))
                    reason = reason.Substring(NothingChanged.Length).TrimStart('.', ':', ';', ' ');
                // A message that was only the lead, or blank, adds no reason, so the list can be
                // empty.
                if (reason.Length > 0) reasons.Add(reason);
            }
            return reasons;
        }
    }
}
