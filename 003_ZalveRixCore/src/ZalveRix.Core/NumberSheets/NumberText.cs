using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>One number found inside text.</summary>
    public sealed class NumberRun
    {
        public int Start { get; set; }
        public int Length { get; set; }
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// X, Y, # or dashes: something written in the number's place. In a run of its own,
        /// with no letters around it, so it is not a word.
        /// </summary>
        public bool IsPlaceholder { get; set; }

        /// <summary>A number the tool can write a new one over. Placeholders always, plain digits when they make a whole number.</summary>
        public bool IsUsable => IsPlaceholder || NumberText.ToNumber(Value) != null;
    }

    /// <summary>Every number in one text, and whether the text holds exactly one.</summary>
    public sealed class NumberFind
    {
        /// <summary>How many numbers the text holds. Start, Length and Value are the first one's.</summary>
        public int Count { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public string Value { get; set; } = string.Empty;

        /// <summary>Every number, in the order the text writes them.</summary>
        public List<NumberRun> Runs { get; } = new List<NumberRun>();

        /// <summary>The text holds a stacked fraction, which is not rewritten.</summary>
        public bool Unsupported { get; set; }

        /// <summary>
        /// Exactly one number, and no stacked fraction anywhere in the text.
        /// </summary>
        public bool IsSingle => Count == 1 && !Unsupported;

        /// <summary>Two numbers, as on a combined sheet number: the sheet number, then the total.</summary>
        public bool IsPair => Count == 2 && !Unsupported;
    }

    /// <summary>
    /// Finds the numbers inside sheet number text.
    /// A text counts only when it holds exactly the numbers expected; anything else is left for the
    /// user to look at rather than guessed at (<see cref="NumberFind.IsSingle"/>).
    /// </summary>
    public static class NumberText
    {
        /// <summary>
        /// MTEXT codes that take an argument ending in ';' (\H2;, \fArial|b0|i0|c0|p34;). Listed so
        /// the digits inside them are never mistaken for numbers.
        /// </summary>
        private const string ArgumentCodes = "fFHWCcQTAp";

        public static NumberFind Find(string contents, bool multiline)
        {
            var find = new NumberFind();
            // Null contents read as an empty text: no numbers, Count 0.
            var text = contents ?? string.Empty;

            // The words left when the numbers are taken out, so a placeholder can be told apart
            // from a word written on the sheet. "SHEET OF" alone holds none.
            var words = new StringBuilder();
            var i = 0;
            // Starting from a space means a placeholder at the very start is on a word boundary.
            var previous = ' ';

            while (i < text.Length)
            {
                var c = text[i];

                // %%d and %%p are one symbol each, so %%d0 is not a zero and %%p2 is not a two.
                if (c == '%' && i + 1 < text.Length && text[i + 1] == '%')
                {
                    var j = i + 2;
                    // %% followed by digits takes up to three of them. In "%%1275", "127" is
                    // skipped and "5" is still read as a number. Otherwise only the one character
                    // after %% is skipped.
                    if (j < text.Length && char.IsDigit(text[j]))
                    {
                        var end = j;
                        for (; end < text.Length && end < j + 3 && char.IsDigit(text[end]); end++)
                        {
                        }

                        i = end;
                    }
                    else
                    {
                        i = Math.Min(text.Length, j + 1);
                    }

                    continue;
                }

                // Letters after a backslash are MTEXT codes, and their digits are parameters,
                // so \H2.5x; and \C7; are not numbers.
                if (multiline && c == '\\' && i + 1 < text.Length)
                {
                    var code = text[i + 1];
                    if (code == 'S')
                    {
                        // \S...; builds a number out of numerator, separator, denominator.
                        find.Unsupported = true;
                        // With no closing ';', the rest of the text is skipped.
                        var end = text.IndexOf(';', i);
                        i = end < 0 ? text.Length : end + 1;
                        continue;
                    }

                    if (code == 'U' && i + 2 < text.Length && text[i + 2] == '+')
                    {
                        i = Math.Min(text.Length, i + 7); // \U+0031
                        continue;
                    }

                    if (code == 'M' && i + 2 < text.Length && text[i + 2] == '+')
                    {
                        i = Math.Min(text.Length, i + 8); // \M+2262D
                        continue;
                    }

                    if (ArgumentCodes.IndexOf(code) >= 0)
                    {
                        // \fArial;, \H4;: an argument ending in ';'. The digits are parameters.
                        var end = text.IndexOf(';', i);
                        i = end < 0 ? text.Length : end + 1;
                        continue;
                    }

                    i += 2; // everything else is two characters, \P, \N, \~, \\.
                    continue;
                }

                // MTEXT grouping braces are skipped; their contents are still read.
                if (multiline && (c == '{' || c == '}'))
                {
                    i++;
                    continue;
                }

                // A placeholder on its own: X, Y, #, ## or dashes. Only a run of one kind, only on
                // word boundaries, so words like XREF or #12 are not placeholders.
                if (IsPlaceholderStart(c) && !char.IsLetterOrDigit(previous))
                {
                    var end = i + 1;
                    if (c == '#')
                    {
                        while (end < text.Length && text[end] == '#')
                        {
                            end++;
                        }
                    }
                    else if (IsDash(c))
                    {
                        while (end < text.Length && IsDash(text[end]))
                        {
                            end++;
                        }
                    }

                    // "-5" is not a placeholder, because a digit follows. The dash then reads as a
                    // space, so 5 is a positive number.
                    if (end >= text.Length || !char.IsLetterOrDigit(text[end]))
                    {
                        var runVal = text.Substring(i, end - i);
                        i = end;
                        find.Count++;
                        find.Runs.Add(new NumberRun { Start = i - runVal.Length, Length = runVal.Length, Value = runVal, IsPlaceholder = true });
                        if (find.Count == 1)
                        {
                            find.Start = i - runVal.Length;
                            find.Length = runVal.Length;
                            find.Value = runVal;
                        }

                        previous = c;
                        continue;
                    }
                }

                // A run of digits is one number, "00011" too.
                if (c >= '0' && c <= '9')
                {
                    var start = i;
                    // Only ASCII digits make a run. Leading zeros stay in Value.
                    while (i < text.Length && text[i] >= '0' && text[i] <= '9')
                    {
                        i++;
                    }

                    var value = text.Substring(start, i - start);

                    find.Count++;
                    find.Runs.Add(new NumberRun { Start = start, Length = value.Length, Value = value });
                    if (find.Count == 1)
                    {
                        find.Start = start;
                        find.Length = value.Length;
                        find.Value = value;
                    }

                    // Marks the end of a number, so "12X" does not make X a placeholder.
                    previous = '0';
                    continue;
                }

                if (char.IsLetter(c))
                {
                    words.Append(char.ToUpperInvariant(c));
                }
                else
                {
                    words.Append(' ');
                }

                previous = c;
                i++;
            }

            if (find.Runs.Exists(r => r.IsPlaceholder))
            {
                // Only SHEET and OF may stand beside placeholders. "SHEET X OF Y" keeps both; any
                // other word removes every placeholder.
                var hasWords = Array.Exists(words.ToString().Split(new[] { ' ' }), w => w.Length > 0 && w != "OF" && w != "SHEET");
                if (hasWords)
                {
                    var digits = new List<NumberRun>(find.Runs.FindAll(r => !r.IsPlaceholder));
                    find.Runs.Clear();
                    find.Runs.AddRange(digits);
                    find.Count = digits.Count;
                    // The first-run fields are reset to the first digit run left, or to zero and
                    // empty when none is left.
                    find.Start = digits.Count > 0 ? digits[0].Start : 0;
                    find.Length = digits.Count > 0 ? digits[0].Length : 0;
                    find.Value = digits.Count > 0 ? digits[0].Value : string.Empty;
                }
            }

            return find;
        }

        private static bool IsPlaceholderStart(char c)
        {
            return c == 'X' || c == 'x' || c == 'Y' || c == 'y' || c == '#' || IsDash(c);
        }

        private static bool IsDash(char c)
        {
            return c == '-' || c == '–' || c == '—';
        }

        /// <summary>The whole text with the number replaced, in the same text shape as it was read. Null when the text holds no single number.</summary>
        public static string Replace(string contents, bool multiline, int number)
        {
            var find = Find(contents, multiline);
            if (!find.IsSingle)
            {
                return null;
            }

            var text = contents ?? string.Empty;
            // The text around the number is kept byte for byte. Plain writes no leading zeros, so
            // "007" with 8 gives "8".
            return text.Substring(0, find.Start) + Plain(number) + text.Substring(find.Start + find.Length);
        }

        /// <summary>X then Y, where the text holds exactly two numbers. Null otherwise.</summary>
        public static string ReplacePair(string contents, bool multiline, int x, int y)
        {
            var find = Find(contents, multiline);
            if (!find.IsPair)
            {
                return null;
            }

            var text = contents ?? string.Empty;
            var a = find.Runs[0];
            var b = find.Runs[1];
            // The text between the two runs is kept as it was: "SHEET 3 OF 12" with 4 and 13 gives
            // "SHEET 4 OF 13".
            return text.Substring(0, a.Start) + Plain(x) + text.Substring(a.Start + a.Length, b.Start - a.Start - a.Length) + Plain(y) + text.Substring(b.Start + b.Length);
        }

        /// <summary>
        /// True when the two texts have the given number of number runs and are identical around them.
        /// Used after writing: the saved text must still read the same with only the numbers replaced.
        /// </summary>
        public static bool DiffersOnlyInNumbers(string before, string after, bool multiline, int count)
        {
            var a = Find(before, multiline);
            var b = Find(after, multiline);
            if (a.Unsupported || b.Unsupported || a.Count != count || b.Count != count)
            {
                return false;
            }

            return string.Equals(WithoutRuns(before ?? string.Empty, a), WithoutRuns(after ?? string.Empty, b), StringComparison.Ordinal);
        }

        private static string WithoutRuns(string s, NumberFind find)
        {
            var sb = new StringBuilder();
            var prev = 0;
            foreach (var run in find.Runs)
            {
                // Each number becomes one '#', so "SHEET 3 OF 12" and "SHEET 4 OF 13" both read
                // "SHEET # OF #".
                sb.Append(s, prev, run.Start - prev).Append('#');
                prev = run.Start + run.Length;
            }

            return sb.Append(s.Substring(prev)).ToString();
        }

        public static string Plain(int number)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Both texts hold just one number, at the same place, and the rest is the same.</summary>
        public static bool DiffersOnlyInDigits(string before, string after, bool multiline)
        {
            var a = Find(before, multiline);
            var b = Find(after, multiline);
            if (!a.IsSingle || !b.IsSingle)
            {
                return false;
            }

            var aRest = (before ?? string.Empty).Remove(a.Start, a.Length);
            var bRest = (after ?? string.Empty).Remove(b.Start, b.Length);
            // The number must also start at the same index, not only leave the same text around
            // it.
            return string.Equals(aRest, bRest, StringComparison.Ordinal) && a.Start == b.Start;
        }

        public static int? ToNumber(string digits)
        {
            // NumberStyles.None allows no sign, spaces or separators. "007" gives 7; above
            // 2147483647, empty, or a placeholder gives null.
            if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            {
                return n;
            }

            return null;
        }
    }
}
