using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using RevitTools.Core.Marks;

namespace RevitTools.Core.Placement
{
    /// <summary>
    /// Picks the number for a sheet created from the placement screen, and the
    /// <see cref="NewSheetRule"/> that writes the numbers after it.
    /// </summary>
    public static class NewSheetNumber
    {
        /// <summary>
        /// The number a new sheet starts from: the first one after the highest
        /// existing number, kept on the same number series, that is not in use yet.
        /// Empty when there is none.
        /// </summary>
        /// <param name="existing">Numbers of sheets to count on from.</param>
        /// <param name="allInUse">Numbers in use in the project, or queued this time.</param>
        public static string Next(IEnumerable<string> existing, IEnumerable<string> allInUse)
        {
            // Compared without case, so a candidate that differs from a used number only in letter
            // case counts as taken.
            var used = new HashSet<string>(allInUse, StringComparer.OrdinalIgnoreCase);
            // Only numbers with a run of digits can be counted on. NaturalComparer decides which
            // one is the highest, so the series follows that ordering.
            string last = existing
                .Where(n => Split(n) != null)
                .OrderBy(n => n, NaturalComparer.Instance)
                .LastOrDefault();
            // No existing number has digits (or none exist), so there is nothing to continue.
            if (last == null)
                return string.Empty;

            // The prefix, width and suffix of the highest number are kept, so "M-509" goes on to
            // "M-510" and "A-009" to "A-010". PadLeft never cuts digits, so "A-99" becomes
            // "A-100".
            var (prefix, number, width, suffix) = Split(last).Value;
            // At most 9999 tries, then empty. Split allows nine digits at most, so number + step
            // stays below int.MaxValue.
            for (int step = 1; step < 10000; step++)
            {
                string candidate = prefix + (number + step).ToString(CultureInfo.InvariantCulture)
                    .PadLeft(width, '0') + suffix;
                if (!used.Contains(candidate))
                    return candidate;
            }

            return string.Empty;
        }

        /// <summary>
        /// The rule the screen shows for a number the designer typed, or null
        /// with <paramref name="problem"/> saying why there is none.
        ///
        /// The typed number stays for the first sheet; the rest follow on one
        /// at a time. The number is padded only when the designer typed it with
        /// leading zeros.
        /// </summary>
        /// <param name="number">The number typed for this batch.</param>
        /// <param name="name">The sheet name typed for this batch.</param>
        /// <param name="problem">Why no rule could be made, or null.</param>
        public static NewSheetRule Rule(string number, string name, out string problem)
        {
            problem = null;
            // The name is checked first, so a missing name is reported even when the number is
            // also bad.
            if (string.IsNullOrWhiteSpace(name))
            { problem = "Type a sheet name."; return null; }

            // A null number is read as empty. Trimming keeps stray spaces out of the prefix and
            // suffix.
            var split = Split((number ?? string.Empty).Trim());
            if (split == null)
            {
                problem = "Type a sheet number that has digits in it, for example M-502.";
                return null;
            }

            var (prefix, start, width, suffix) = split.Value;
            // Pad is kept only when zeros were typed in front. "M-007" gives width 3 and "7", so
            // Pad 3. "M-502" gives Pad 0, and its numbers grow without padding.
            return new NewSheetRule
            {
                Prefix = prefix,
                Start = start,
                Step = 1,
                Pad = width > start.ToString(CultureInfo.InvariantCulture).Length ? width : 0,
                Suffix = suffix,
                Name = name.Trim()
            };
        }

        /// <summary>
        /// The text split around its last run of digits: what stands before it,
        /// those digits read as a number, how many digits there are, and what
        /// stands after it. Null when there are no digits or more than nine.
        /// </summary>
        private static (string Prefix, int Number, int Width, string Suffix)? Split(string text)
        {
            // The last digit run is used, so "L2-03" splits as "L2-" + 3 (width 2) + "".
            int last = -1;
            for (int i = text.Length - 1; i >= 0; i--)
                if (char.IsDigit(text[i])) { last = i; break; }
            if (last < 0)
                return null;

            int first = last;
            while (first > 0 && char.IsDigit(text[first - 1]))
                first--;

            string digits = text.Substring(first, last - first + 1);
            // Nine digits always fit in an int. NumberStyles.None takes digits only, so no sign or
            // spaces. A run of non-ASCII digits that char.IsDigit accepted fails the parse, and
            // the result is null.
            if (digits.Length > 9
                || !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                return null;
            return (
                text.Substring(0, first),
                number,
                digits.Length,
                text.Substring(last + 1));
        }
    }
}
