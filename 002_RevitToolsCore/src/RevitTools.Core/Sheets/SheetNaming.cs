using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RevitTools.Core.Editing;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// Sheet number and name rules, used by both the dialog and the runner so the two cannot
    /// disagree about what is legal.
    /// </summary>
    public static class SheetNaming
    {
        /// <summary>Characters Revit refuses in a sheet number or name.</summary>
        public const string IllegalCharacters = "\\:{}[]|;<>?`~";

        /// <summary>
        /// Number matching that treats dashes of every kind and spaces of every kind as the
        /// same, drops invisible marks, and ignores case, so a number carrying an EN DASH or a
        /// soft hyphen still matches its plain spelling.
        /// </summary>
        public static readonly StringComparer LookAlikeComparer = new LookAlikeNumberComparer();

        /// <summary>The number as a key: invisible marks dropped, every dash made "-", every
        /// space made " ", letters upper-cased, and the result trimmed.</summary>
        public static string NumberKey(string number)
        {
            var b = new StringBuilder();
            var n = number ?? string.Empty;
            for (int i = 0; i < n.Length; i++)
            {
                var c = n[i];
                // The invisible check comes before the dash check. A soft hyphen is therefore
                // dropped, not turned into "-".
                if (Invisible.IndexOf(c) >= 0)
                {
                    continue;
                }
                if (Dashes.IndexOf(c) >= 0)
                {
                    b.Append('-');
                }
                else if (char.IsWhiteSpace(c))
                {
                    // Each whitespace character becomes one plain space, and runs are not
                    // collapsed. "A  101" keeps both spaces, so it never matches "A 101".
                    b.Append(' ');
                }
                else
                {
                    b.Append(char.ToUpperInvariant(c));
                }
            }
            // Trimming after the mapping also removes leading or trailing no-break spaces.
            return b.ToString().Trim();
        }

        /// <summary>True when the number holds a non-ASCII dash or an invisible mark.</summary>
        public static bool HasLookAlikeCharacters(string number)
        {
            // The plain ASCII "-" is not in Dashes, so an ordinary number is never flagged.
            // Unusual spaces are not flagged either.
            return (number ?? string.Empty).Any(c => Dashes.IndexOf(c) >= 0 || Invisible.IndexOf(c) >= 0);
        }

        /// <summary>
        /// This only ignores case. Unlike LookAlikeComparer, it treats a number with an EN DASH as
        /// different from the same number with "-".
        /// </summary>
        public static readonly StringComparer NumberComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>Which sheet holds a number, in words: the sheet that has it now when its
        /// current number is the wanted one (aside from case), else the sheet that is
        /// renumbered to it.</summary>
        public static string Holder(string currentNumber, string name, string wanted)
        {
            // Both sides are trimmed, and null counts as empty, before the case-blind comparison.
            return NumberComparer.Equals((currentNumber ?? string.Empty).Trim(), (wanted ?? string.Empty).Trim())
                ? "sheet \"" + name + "\", which has it now"
                : "sheet " + currentNumber + " \"" + name + "\", which is renumbered to it";
        }

        private const string Dashes = "‐‑‒–—―−﹘﹣－";
        private const string Invisible = "\u200B\u200C\u200D\u2060\uFEFF\u00AD";

        private sealed class LookAlikeNumberComparer : StringComparer
        {
            public override int Compare(string x, string y)
            {
                return string.CompareOrdinal(SheetNaming.NumberKey(x), SheetNaming.NumberKey(y));
            }

            public override bool Equals(string x, string y)
            {
                return string.Equals(SheetNaming.NumberKey(x), SheetNaming.NumberKey(y), StringComparison.Ordinal);
            }

            public override int GetHashCode(string obj)
            {
                // The hash is taken from the same key Equals uses, so numbers that compare equal
                // also land together in a dictionary or set.
                return SheetNaming.NumberKey(obj).GetHashCode();
            }
        }

        /// <summary>Trims, which is all that is ever safe to do silently.</summary>
        public static string Clean(string text)
        {
            return (text ?? string.Empty).Trim();
        }

        /// <summary>
        /// What is wrong with a sheet number, in one sentence the user can act on, else null.
        /// </summary>
        public static string NumberProblem(string number)
        {
            var n = Clean(number);
            if (n.Length == 0)
            {
                return "The sheet number is blank";
            }
            return CharacterProblem(n, "number");
        }

        /// <summary>What is wrong with a sheet name: blank, or holding refused characters; else null.</summary>
        public static string NameProblem(string name)
        {
            var n = Clean(name);
            return n.Length == 0 ? "The sheet name is blank" : CharacterProblem(n, "name");
        }

        /// <summary>
        /// Looks like a sheet number: short, has a digit, and contains nothing but the
        /// characters AEC numbering uses (letters, digits, "-", ".", "/", "_"). Used only to
        /// guess which pasted column is the number and which is the name, so it errs strict:
        /// a sentence, or any name with a space in it, reads as a name.
        /// </summary>
        public static bool LooksLikeNumber(string text)
        {
            var n = Clean(text);
            // Needs one to 20 characters with at least one digit. "A102" passes, "Ground floor"
            // and "A" fail.
            if (n.Length == 0 || n.Length > 20 || !n.Any(char.IsDigit))
            {
                return false;
            }
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits. Any space makes the
            // text read as a name.
            return n.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' || c == '/');
        }

        /// <summary>
        /// True when, after the first space, no-break space or tab in the number, three letters
        /// run together: a word rather than more of the number.
        /// </summary>
        public static bool HasWordsAfterSpace(string number)
        {
            var n = Clean(number);
            // Only the text after the first space, no-break space or tab is looked at.
            int i = n.IndexOfAny(new[] { ' ', '\u00A0', '\t' });
            if (i < 0)
            {
                return false;
            }
            int run = 0;
            for (int j = i + 1; j < n.Length; j++)
            {
                // The run restarts at any non-letter. "A101 GROUND" returns true, while "A101 B2"
                // and "A101 AB" return false.
                run = char.IsLetter(n[j]) ? run + 1 : 0;
                if (run >= 3)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when nothing is refused. Otherwise each refused character is listed once,
        /// in the order it first appears.
        /// </summary>
        public static string CharacterProblem(string text, string what)
        {
            var seen = new List<string>();
            var t = text ?? string.Empty;
            for (int i = 0; i < t.Length; i++)
            {
                var c = t[i];
                string shown = null;
                if (IllegalCharacters.IndexOf(c) >= 0)
                {
                    shown = c.ToString();
                }
                else if (char.IsControl(c))
                {
                    // Name the common ones in words; anything rarer is spelled by its code point.
                    shown = c == '\n' || c == '\r' ? "line break" : c == '\t' ? "tab" : "control character U+" + ((int)c).ToString("X4", CultureInfo.InvariantCulture);
                }
                // "\r" and "\n" both show as "line break", so a CRLF is listed once.
                if (shown != null && !seen.Contains(shown))
                {
                    seen.Add(shown);
                }
            }
            if (seen.Count == 0)
            {
                return null;
            }
            // Only single characters are quoted, so words like "tab" are not. "a:b|c" gives: The
            // name has characters Revit refuses: ":" "|".
            return "The " + what + " has " + (seen.Count == 1 ? "a character" : "characters") + " Revit refuses: " + string.Join(" ", seen.Select(s => s.Length == 1 ? "\"" + s + "\"" : s));
        }

        /// <summary>What <see cref="Discipline"/> returns when the number starts with no letter.</summary>
        public const string NoDiscipline = "(none)";

        /// <summary>
        /// The discipline: the letters at the start of the number, upper-cased ("A" from "A102").
        /// </summary>
        public static string Discipline(string number)
        {
            var n = Clean(number);
            var letters = new StringBuilder();
            foreach (var c in n)
            {
                if (!char.IsLetter(c))
                {
                    // Stops at the first non-letter. "AB-101" gives "AB", and "1A" gives the
                    // "(none)" value.
                    break;
                }
                letters.Append(char.ToUpperInvariant(c));
            }
            return letters.Length == 0 ? NoDiscipline : letters.ToString();
        }

        /// <summary>
        /// Splits a number at its last digit group: "A102" -> A / 102 / "". False when the
        /// number has no digit at all.
        /// </summary>
        public static bool SplitLastNumber(string number, out string head, out string digits, out string tail)
        {
            head = digits = tail = string.Empty;
            var n = number ?? string.Empty;
            int end = -1;
            // Scans from the end for the last digit. "A102b" gives head "A", digits "102", tail
            // "b". "A1-20" gives head "A1-", digits "20".
            for (int i = n.Length - 1; i >= 0; i--)
            {
                if (char.IsDigit(n[i]))
                {
                    end = i;
                    break;
                }
            }
            if (end < 0)
            {
                return false;
            }
            int start = end;
            while (start > 0 && char.IsDigit(n[start - 1]))
            {
                start--;
            }
            head = n.Substring(0, start);
            digits = n.Substring(start, end - start + 1);
            tail = n.Substring(end + 1);
            return true;
        }

        /// <summary>
        /// Everything in the number before its first digit, as written.
        /// </summary>
        public static string Prefix(string number)
        {
            var n = number ?? string.Empty;
            int i = 0;
            // With no digit at all, the whole number is the prefix.
            while (i < n.Length && !char.IsDigit(n[i]))
            {
                i++;
            }
            return n.Substring(0, i);
        }
    }
}
