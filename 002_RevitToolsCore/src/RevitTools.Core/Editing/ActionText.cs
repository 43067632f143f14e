using System;

namespace RevitTools.Core.Editing
{
    /// <summary>What the Apply button shows and what confirming asks with,
    /// both taken from the same verb and count.</summary>
    public static class ActionText
    {
        /// <summary>What the button shows when there is nothing to say.</summary>
        public const string Fallback = "Apply...";

        /// <summary>A family-and-type name as it is shown: "X: X" becomes "X",
        /// anything else stays as written.</summary>
        public static string Shown(string familyAndType)
        {
            string f = familyAndType ?? string.Empty;
            int s = f.IndexOf(": ", StringComparison.Ordinal);
            // With no ": ", or one at the very start, the text stays as written. "Door: Door"
            // gives "Door"; "Door: Single" and ": Door" stay whole.
            if (s <= 0) return f;
            string head = f.Substring(0, s);
            return string.Equals(head, f.Substring(s + 2), StringComparison.Ordinal) ? head : f;
        }

        public static string Button(string verb, int count, string singular, string plural)
        {
            if (string.IsNullOrWhiteSpace(verb)) throw new ArgumentException("A verb is needed.", "verb");
            // The verb is checked first, so a blank verb throws even when count is zero or
            // negative.
            if (count <= 0) return Fallback;
            // The count follows the current culture. EditPlan.ConfirmText uses "#,0" invariant
            // instead.
            return verb.Trim() + " "
                + count.ToString(System.Globalization.CultureInfo.CurrentCulture) + " "
                + (count == 1 ? singular : plural) + "...";
        }

        /// <summary>The word the question is asked with: the button without its
        /// trailing three dots, or "Apply" where the button falls back.</summary>
        public static string Confirm(string verb, int count, string singular, string plural)
        {
            string word = Button(verb, count, singular, plural);
            // Button always ends in "...". For example, "Rename 3 views..." becomes "Rename 3
            // views".
            return word == Fallback ? "Apply" : word.Substring(0, word.Length - 3);
        }

        public static string PreviewDone(string confirmLabel, bool canApply)
        {
            return "Preview only: nothing has been changed. "
                + (canApply ? ("Click " + (confirmLabel ?? "Apply")
                    + " to make these changes.") : "Nothing to apply.");
        }
    }
}
