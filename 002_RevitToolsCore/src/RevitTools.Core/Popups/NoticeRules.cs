using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Popups
{
    /// <summary>
    /// The window that replaces Revit's message banner for outcomes somebody reads.
    /// </summary>
    /// <remarks>
    /// Banners were the wrong channel for an outcome: the same install showed a Trace report and a
    /// licence notice in two different places, the licence notice's action was not clickable, and a banner is
    /// dismissed on Revit's own say-so about clicks and keys of its own. The window is the right channel
    /// because it is ours and it carries its own Close.
    ///
    /// This class says what the notice is and how long it stays. The page itself owns how it
    /// fades up and how it is told apart from a modal: those are how it looks, and this file
    /// is what is tested.
    /// </remarks>
    public static class NoticeRules
    {
        /// <summary>No notice is wider than this: a licence notice is the longest and still fits.</summary>
        public const double MaxWidth = 475;

        /// <summary>How long a plain Done notice stays before it closes, in seconds.</summary>
        public const int DoneSeconds = 4;

        /// <summary>How long an outcome with something to read gets. Long enough to read it once.</summary>
        public const int LongSeconds = 12;

        /// <summary>
        /// Closes what the trial sentence tells somebody to do, because the notice is the one
        /// place a trial add-in has to tell them once — Revit asks no further questions.
        /// </summary>
        public const string LicenseNextStep = "Enter a license key in About / License.";

        /// <summary>
        /// How long a notice holds, or <b>null</b> for one that does not close itself.
        /// </summary>
        public static int? Seconds(NoticeKind kind)
        {
            // Problem and any other kind return null and stay until they are closed.
            switch (kind)
            {
                case NoticeKind.Done: return DoneSeconds;
                case NoticeKind.DoneWithNotes: return LongSeconds;
                case NoticeKind.License: return LongSeconds;
                default: return null;
            }
        }

        /// <summary>
        /// Whether the notice has a Copy. An outcome with nothing worth copying does not get a
        /// button for it.
        /// </summary>
        public static bool ShowsCopy(NoticeKind kind) => kind == NoticeKind.Problem;

        /// <summary>
        /// What the notice says when a run finished, from what it reported.
        /// </summary>
        public static NoticeKind ForResult(bool done, int noteCount) =>
            !done ? NoticeKind.Problem
            : noteCount > 0 ? NoticeKind.DoneWithNotes : NoticeKind.Done;

        /// <summary>
        /// The licence notice: what it says, and the next step word for word — a trial notice
        /// names its next step, so the heading and a "Next" row cannot say it twice.
        /// One table so it cannot drift.
        /// </summary>
        /// <param name="product">The licensed Setwise add-in asking for a key.</param>
        /// <param name="text">The licence sentence to show.</param>
        /// <param name="trial">Whether the notice is about a trial.</param>
        public static (string Heading, IReadOnlyList<string> Details) License(string product, string text, bool trial)
        {
            // A trial sentence already says what it is and how long it has ("…(59 days left)."),
            // so where the notice is for a trial its first sentence becomes the heading and the
            // rest follows as the detail. Whatever detail is left ends with the next step,
            // added where it is missing.
            string value = (text ?? string.Empty).Trim();
            string status = product + " license";
            string tag = product + " trial:";
            // Example: "X trial: 59 days left. Buy now." gives the heading "X trial: 59 days
            // left." and the detail "Buy now.", with the next step then appended. A trial sentence
            // that does not start with the exact tag keeps the whole text as detail, under the
            // heading "X trial".
            if (trial && value.StartsWith(tag, StringComparison.Ordinal))
            {
                // Only a period followed by a space ends the first sentence, so "v1.2" or a final
                // period does not split. With no ". " the whole text is the heading and the detail
                // starts empty.
                int end = value.IndexOf(". ", StringComparison.Ordinal);
                status = end < 0 ? value : value.Substring(0, end + 1);
                value = end < 0 ? string.Empty : value.Substring(end + 2).Trim();
            }
            else if (trial)
                status = product + " trial";

            // Ordinal comparison, so a text that already ends with the exact step does not get it
            // twice. Details always has exactly one entry, and for empty text that entry is the
            // step alone.
            if (!value.EndsWith(LicenseNextStep, StringComparison.Ordinal))
                value = (value.Length == 0 ? string.Empty : value + " ") + LicenseNextStep;

            return (status, new[] { value });
        }

        /// <summary>
        /// What the window puts on the clipboard: the heading and every detail, on their own lines,
        /// so the report reads back without the box.
        /// </summary>
        public static string CopyText(string heading, IEnumerable<string> lines)
        {
            var joined = new List<string>();
            // Blank heading and blank lines are dropped and the rest trimmed. With nothing left,
            // the result is an empty string.
            if (!string.IsNullOrWhiteSpace(heading)) joined.Add(heading.Trim());
            if (lines != null) joined.AddRange(lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()));
            return string.Join(Environment.NewLine, joined);
        }
    }
}
