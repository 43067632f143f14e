using System;
using System.Globalization;
using System.Linq;

namespace RevitTools.Core.Popups
{
    /// <summary>
    /// Text shaping for the window: what the caller wrote, cleaned just enough for the place it
    /// is drawn in. The page owns the wording — only the transformations live here.
    /// </summary>
    public static class PopupText
    {
        /// <summary>
        /// Beyond this a sentence is a paragraph and the worded heading became its first line.
        /// A heading that long is how the window came to drop "Continue?" from the question it
        /// was asking. Any heading a caller wants should be a caller's to give and
        /// worth reading — this only keeps a badly-formed one from doing damage.
        /// </summary>
        public const int MaxHeadingLength = 90;

        /// <summary>
        /// What a caller's Yes/No words are for, once the answer has moved onto its own buttons.
        /// Left in the text, the same words then stand above the buttons that already ask them.
        /// </summary>
        public static string WithoutContinue(string text)
        {
            // Only an exact, case-sensitive "Continue?" at the very end is removed, after trailing
            // whitespace. Only one is removed, and text in the middle is untouched.
            string left = (text ?? string.Empty).TrimEnd();
            return left.EndsWith("Continue?", StringComparison.Ordinal)
                ? left.Substring(0, left.Length - "Continue?".Length).TrimEnd()
                : left;
        }

        /// <summary>
        /// Splits a confirmation's text into the sentence the window is asking and the rest — so the
        /// question reads as a question and its exact details come second.
        /// </summary>
        /// <remarks>
        /// A trailing "Continue?" is dropped. The first sentence becomes the heading, as a question,
        /// when it is short enough and on one line; otherwise the fallback heading is used and the
        /// text is kept whole as the body.
        /// </remarks>
        public static (string Heading, string Body) SplitConfirm(string text, string fallbackHeading)
        {
            // Parts are separated by a blank line, and an empty side adds no separator.
            static string Join(string a, string b) => a.Length == 0 ? b : b.Length == 0 ? a : a + "\n\n" + b;

            string left = WithoutContinue(text);

            // A caller's lead-in is set off before "The new plan:", so where that marker is, the
            // sentence the window is asking is what follows it and the lead-in opens the body.
            string lead = string.Empty;
            // Only the first "The new plan:" counts. Text before it becomes the lead of the body,
            // and the question is looked for after it.
            int marker = left.IndexOf("The new plan:", StringComparison.Ordinal);
            if (marker >= 0)
            {
                lead = left.Substring(0, marker).Trim();
                left = left.Substring(marker + "The new plan:".Length).Trim();
            }

            // A sentence ends at '.' or '?' followed by a space, a newline or the end of the text.
            // So "1.5" does not end one, but "e.g. " does.
            int end = -1;
            for (int i = 0; i < left.Length; i++)
                if (left[i] == '.' || left[i] == '?')
                    if (i == left.Length - 1 || left[i + 1] == ' ' || left[i + 1] == '\n') { end = i; break; }

            // The fallback is used when no end is found, when the text opens with the mark (end
            // 0), when the first sentence with its mark runs over 90 characters, or when it spans
            // lines.
            if (end <= 0 || end + 1 > MaxHeadingLength || left.Substring(0, end).IndexOf('\n') >= 0)
                return (fallbackHeading, Join(lead, left));

            // The closing mark is replaced by "?". Example: "Move 12 sheets. They keep their
            // numbers." gives ("Move 12 sheets?", "They keep their numbers.").
            return (left.Substring(0, end).Trim() + "?", Join(lead, left.Substring(end + 1).Trim()));
        }

        /// <summary>"N thing" or "N things" — the numbers the summary strip is built from.</summary>
        public static string Count(int n, string noun) =>
            n.ToString(CultureInfo.InvariantCulture) + " " + noun + (n == 1 ? string.Empty : "s");
    }
}
