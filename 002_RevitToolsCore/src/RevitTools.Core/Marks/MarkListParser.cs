using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RevitTools.Core.Marks
{
    /// <summary>
    /// One mark from the schedule's cell, and the row it came from.
    /// </summary>
    public sealed class ScheduleMark
    {
        /// <summary>
        /// A null cellText is read without a check, so callers pass an empty string, not null, when
        /// there is no cell text.
        /// </summary>
        public ScheduleMark(string text, int row, string expandedFrom = null, string cellText = "")
        {
            Text = text ?? throw new ArgumentNullException(nameof(text));
            Row = row;
            ExpandedFrom = expandedFrom;
            CellText = cellText.Length == 0 ? text : cellText;
        }

        /// <summary>
        /// The mark as written in the schedule, tidied of spacing.
        /// When the cell lists marks, one ScheduleMark is made for each.
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// The row of the schedule it came from, so a problem can point at it.
        /// </summary>
        public int Row { get; }

        /// <summary>
        /// Non-null when this mark came out of a range such as "DP-1 THRU DP-7", and says
        /// what the range was, so the matcher can say what it was reading.
        /// </summary>
        public string ExpandedFrom { get; }

        /// <summary>
        /// The whole of the cell as written, tidied, for showing on a row that did not
        /// match; the mark itself when none was given.
        /// </summary>
        public string CellText { get; }
    }

    /// <summary>
    /// Splits a mark cell that holds several marks, and grows "DP-1 THRU DP-7" out of it.
    /// </summary>
    /// <remarks>
    /// A cell may hold several marks divided by commas or line breaks, or a range such as
    /// "DP-1 THRU DP-7" or "DP-1-7". Nothing changes for a cell that holds one mark, and an
    /// empty part is skipped.
    ///
    /// Ranges are only ever grown, never guessed: when the two ends' prefixes differ, or
    /// nothing about the marks looks like a run, the text is returned whole and the Mark
    /// speaks for itself.
    /// </remarks>
    public static class MarkListParser
    {
        /// <summary>
        /// A range may not grow a schedule without bound. One that holds more marks than
        /// this is returned whole.
        /// </summary>
        public const int MaxRange = 500;

        /// <summary>
        /// Both prefixes are lazy, so each number takes every digit before the end or the THRU:
        /// "DP-10 THRU DP-17" gives p "DP-", n 10, q "DP-", m 17.
        /// </summary>
        private static readonly Regex Thru = new Regex(
            @"^(?<p>.*?)(?<n>\d+)\s+(?:THRU|THROUGH)\s+(?<q>.*?)(?<m>\d+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The prefix must end in something other than a digit or blank, so the number cannot be
        /// split: "DP-1-7" gives p "DP-", n 1, m 7, and "DP12-15" gives p "DP", n 12, m 15.
        /// </summary>
        private static readonly Regex Dash = new Regex(
            @"^(?<p>.*[^\d\s])(?<n>\d+)-(?<m>\d+)$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The marks in one cell. The cell is split at commas and line breaks, and every
        /// non-empty part of it is read in order.
        /// </summary>
        /// <param name="cell">The cell's text, line breaks and all.</param>
        /// <param name="row">Which row it came from.</param>
        /// <param name="expandRanges">Grow "A THRU B" and "A-B" with letters in the name.</param>
        public static List<ScheduleMark> Parse(string cell, int row, bool expandRanges)
        {
            List<ScheduleMark> result = new List<ScheduleMark>();
            // Every mark from this cell shares this tidied whole-cell text as its CellText.
            string whole = MarkMatcher.Tidy(cell);
            // A null, empty or all-blank cell yields an empty list.
            if (whole.Length == 0) { return result; }

            // Commas, line breaks and carriage returns divide marks within a cell.
            string[] parts = (cell ?? string.Empty)
                .Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // A "\r\n" break leaves an empty piece between its two characters; RemoveEmptyEntries
            // drops it, and a part that tidies to nothing is skipped below.
            foreach (string part in parts)
            {
                string text = MarkMatcher.Tidy(part);
                if (text.Length == 0) { continue; }

                // With expansion off, every part is one mark as written, ranges included.
                List<string> range = expandRanges ? Expand(text) : null;
                if (range == null) { result.Add(new ScheduleMark(text, row, null, whole)); continue; }

                foreach (string mark in range)
                {
                    // Each grown mark keeps the range's text as ExpandedFrom, so a report can show
                    // where it came from.
                    result.Add(new ScheduleMark(mark, row, text, whole));
                }
            }

            return result;
        }

        /// <summary>
        /// The marks in "DP-1 THRU DP-7" (or "DP-1 THROUGH DP-7", or "DP-1-7"), or null when
        /// this is not one: the two ends' prefixes differ, the prefix has no letter, or the
        /// run is backwards or would be too long.
        /// </summary>
        public static List<string> Expand(string text)
        {
            Match thru = Thru.Match(text);
            if (thru.Success)
            {
                // An end with nothing before its number (DP-1 THRU 7) names no run:
                // "7" is not "DP-7", and turning it into that would be a guess.
                string lead = MarkMatcher.Tidy(thru.Groups["p"].Value);
                string end = MarkMatcher.Tidy(thru.Groups["q"].Value);
                // An empty lead turns away "7 THRU 9", and "DP-1 THRU 7" fails because its end is
                // empty. The ends are compared ignoring case, so "dp-1 thru DP-7" is still a run.
                if (lead.Length == 0
                    || !string.Equals(lead, end, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Marks are written with the first end's prefix, trimmed only at the start, so a
                // blank before the number stays: "DP 1 THRU DP 3" gives "DP 1", "DP 2", "DP 3".
                return Range(thru.Groups["p"].Value.TrimStart(), thru.Groups["n"].Value, thru.Groups["m"].Value);
            }

            Match dash = Dash.Match(text);
            if (dash.Success)
            {
                // A prefix without a letter, as in "10-12-14", names no run.
                string prefix = dash.Groups["p"].Value;
                bool hasLetter = false;
                foreach (char c in prefix) { hasLetter |= char.IsLetter(c); }
                // Without a letter, "10-12-14" would grow into "10-12", "10-13", "10-14".
                if (!hasLetter) { return null; }
                return Range(prefix, dash.Groups["n"].Value, dash.Groups["m"].Value);
            }

            return null;
        }

        private static List<string> Range(string prefix, string first, string last)
        {
            // Nine digits is at most 999,999,999, which int.Parse always holds; a longer number
            // could overflow it, so the text is returned whole instead.
            if (first.Length > 9 || last.Length > 9) { return null; }
            int a = int.Parse(first, CultureInfo.InvariantCulture);
            int b = int.Parse(last, CultureInfo.InvariantCulture);
            // Equal or backwards ends give null, so "DP-7 THRU DP-7" stays one mark. "DP-1 THRU
            // DP-500" makes exactly 500 marks and is allowed; DP-501 would not be.
            if (b <= a || b - a + 1 > MaxRange) { return null; }

            // "DP-01 THRU DP-09" keeps the zero: the width of the first end is followed,
            // and nothing is padded when it is written without one.
            int width = first.Length > 1 && first[0] == '0' ? first.Length : 0;
            List<string> result = new List<string>(b - a + 1);
            for (int n = a; n <= b; n++)
            {
                // PadLeft never shortens, so with width 2 "DP-01 THRU DP-12" gives DP-01 … DP-09,
                // then DP-10 … DP-12. Only the first end sets the width: "DP-1 THRU DP-012" pads
                // nothing.
                result.Add(prefix + (width > 0
                    ? n.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0')
                    : n.ToString(CultureInfo.InvariantCulture)));
            }

            return result;
        }
    }
}
