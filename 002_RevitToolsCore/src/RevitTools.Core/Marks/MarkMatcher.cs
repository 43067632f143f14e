using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RevitTools.Core.Marks
{
    /// <summary>
    /// How a schedule's marks are read against the model, and decides when they are
    /// the same one.
    /// </summary>
    /// <remarks>
    /// A Mark is exact about characters. Two things are controllable, because both can
    /// join marks that were different as written:
    ///   - IgnoreCase (on by default) treats letters of different case as one;
    ///   - IgnoreSpacesAndHyphens (off by default) removes blanks, hyphens and underscores,
    ///     and the kinds of hyphen and dash a spreadsheet or a word processor writes.
    /// Turning on "ignore spaces and hyphens" is what a schedule written as "DP1" against
    /// a model "DP-1" needs.
    /// </remarks>
    public sealed class MarkOptions
    {
        /// <summary>Letters of different case are the same mark.</summary>
        public bool IgnoreCase { get; set; } = true;

        /// <summary>Blanks, hyphens and underscores do not take part in the comparison.</summary>
        public bool IgnoreSpacesAndHyphens { get; set; } = false;

        /// <summary>
        /// A mark written as a range, such as "DP-1 THRU DP-7" or "DP-1-7", is read as every
        /// mark in it and each one is looked for in the model. On by default.
        /// </summary>
        public bool ExpandRanges { get; set; } = true;

        /// <summary>
        /// Marks to leave out of the check. Blank entries are skipped.
        /// </summary>
        public List<string> IgnoreMarks { get; set; } = new List<string>();
    }

    /// <summary>
    /// Compares one mark with another, and says why two near ones differ.
    /// </summary>
    /// <remarks>
    /// Kept apart from the work with the Mark parameter and the schedule.
    /// </remarks>
    public sealed class MarkMatcher
    {
        /// <summary>
        /// Built once, in the constructor: entries added to IgnoreMarks later are not seen. Keys
        /// follow the options, so "dp-1" is ignored as "DP-1" only while IgnoreCase is on.
        /// </summary>
        private readonly HashSet<string> _ignored;

        public MarkMatcher(MarkOptions options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
            // Blank entries are left out because Key turns every one of them into "", the same
            // key.
            _ignored = new HashSet<string>(
                options.IgnoreMarks.Where(m => !IsBlank(m)).Select(Key),
                StringComparer.Ordinal);
        }

        public MarkOptions Options { get; }

        /// <summary>
        /// True when the mark holds nothing but blanks and line breaks. Invisible
        /// characters are not blank.
        /// </summary>
        public static bool IsBlank(string mark) => string.IsNullOrWhiteSpace(Tidy(mark));

        /// <summary>
        /// True when the mark is one of those chosen to be ignored.
        /// </summary>
        public bool IsIgnored(string mark) => !IsBlank(mark) && _ignored.Contains(Key(mark));

        /// <summary>
        /// The names of the invisible characters a mark is carrying, in the order they
        /// are met, each once. Empty unless something is there.
        /// </summary>
        public static List<string> InvisibleNames(string mark)
        {
            return (mark ?? string.Empty)
                .Where(IsInvisible)
                .Select(c => InvisibleCharacters.First(i => i.Character == c).Name)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// A mark written the way it shows (tidied), with anything that does not show
        /// named after it.
        /// </summary>
        public static string Shown(string mark)
        {
            List<string> hidden = InvisibleNames(mark);
            string tidy = Tidy(mark);
            if (hidden.Count == 0) { return tidy; }

            string letters = new string(tidy.Where(c => !IsInvisible(c)).ToArray());
            // A mark "DP-1" carrying a soft hyphen shows as "DP-1 (has a soft hyphen)".
            return letters + " (has " + string.Join(" and ", hidden.Select(n => "a " + n)) + ")";
        }

        /// <summary>
        /// The form two marks are compared in when looking for a near match: the loose
        /// key of the printable characters, without a trailing bracketed note or
        /// trailing asterisks and daggers, and with a zero that leads a number left out.
        /// </summary>
        public static string NearKey(string mark)
        {
            // Steps, in order: tidy, drop invisible characters, remove one trailing bracketed note
            // without nested brackets, trim trailing asterisks, daggers and blanks, then take the
            // loose key. Because the note is removed before the asterisks, "DP-7 (typ)*" keeps its
            // note.
            string key = LooseKey(Regex.Replace(
                new string(Tidy(mark).Where(c => !IsInvisible(c)).ToArray()),
                @"\s*\([^()]*\)\s*$", string.Empty).TrimEnd('*', '†', '‡', ' '));

            StringBuilder allowed = new StringBuilder(key.Length);
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                // The check looks at the kept text, not the key, so a run of dropped zeros still
                // counts as the start of a number.
                bool startsNumber = allowed.Length == 0 || !char.IsDigit(allowed[allowed.Length - 1]);
                // A zero is dropped only when it starts a number and another digit follows:
                // "DP-007" becomes "DP7", "DP-10" stays "DP10", and "DP-0" keeps its "0".
                bool leadingZero = c == '0' && startsNumber
                    && i + 1 < key.Length && char.IsDigit(key[i + 1]);
                if (!leadingZero)
                {
                    allowed.Append(c);
                }
            }

            return allowed.ToString();
        }

        /// <summary>
        /// The letters at the front of a mark, before its number, in upper case:
        /// "TD-002-4*" -> "TD", "DP-09" -> "DP", "19" -> "".
        /// </summary>
        public static string Prefix(string mark)
        {
            StringBuilder prefix = new StringBuilder();
            foreach (char c in Tidy(mark))
            {
                if (char.IsDigit(c)) { break; }
                if (char.IsLetter(c)) { prefix.Append(char.ToUpperInvariant(c)); }
            }

            return prefix.ToString();
        }

        /// <summary>
        /// A short reason two near marks did not match, so a near one is listed with
        /// what to change rather than counted as a match. Plain language, ending in
        /// what to do.
        /// </summary>
        public static string NearReason(string modelMark, string scheduleMark)
        {
            List<string> reasons = new List<string>();

            List<string> hidden = InvisibleNames(scheduleMark).Concat(InvisibleNames(modelMark))
                .Distinct(StringComparer.Ordinal).ToList();
            if (hidden.Count > 0)
            {
                reasons.Add("one has " + string.Join(" and ", hidden.Select(n => "a " + n))
                    + " that does not show; retype the mark to remove it");
            }

            // Leading zeros of a number, so "DP-07" and "DP-7" can be told apart.
            string Zeros(string s) => Regex.Replace(s, @"(?<!\d)0+(?=\d)", string.Empty);
            string a = Printable(modelMark);
            string b = Printable(scheduleMark);
            if (Regex.IsMatch(b, @"(\([^()]*\)|[*†‡])\s*$") || Regex.IsMatch(a, @"(\([^()]*\)|[*†‡])\s*$"))
            {
                reasons.Add("the schedule has extra text after the mark; put notes in another column");
            }

            // Zeros removes only a zero that leads a number: the loose key "DP07" becomes "DP7",
            // while "DP10" is unchanged.
            if (Zeros(LooseKey(a)) != LooseKey(a) || Zeros(LooseKey(b)) != LooseKey(b))
            {
                reasons.Add("the numbers differ by a leading zero; spell the mark the same in the schedule and the model");
            }

            // && binds before ||, so the spaces-and-hyphens hint is given when no reason was
            // found, or when the loose keys already agree and nothing invisible is present.
            if (reasons.Count == 0 || LooseKey(a) == LooseKey(b) && hidden.Count == 0)
            {
                return "Turn on \"Ignore spaces and hyphens\" to treat them as a match.";
            }

            // reasons cannot be empty here. Only the first letter of the joined text is raised,
            // for example "One has a soft hyphen that does not show; retype the mark to remove it;
            // the numbers differ ...".
            return char.ToUpperInvariant(reasons[0][0]) + string.Join("; ", reasons).Substring(1) + ".";
        }

        internal static string Printable(string s) => new string(Tidy(s).Where(c => !IsInvisible(c)).ToArray());

        /// <summary>
        /// Trims the mark and reduces each run of whitespace and line breaks inside it to
        /// a single space. Ordinary blanks are preserved, so "A 1" and "A1" still compare
        /// as different.
        /// </summary>
        public static string Tidy(string mark)
        {
            if (string.IsNullOrEmpty(mark)) { return string.Empty; }

            // No-break, figure and narrow no-break spaces and tabs read as a space.
            System.Text.StringBuilder kept = new System.Text.StringBuilder(mark.Length);
            bool sawBreak = false;
            foreach (char c in mark)
            {
                // char.IsWhiteSpace also covers line breaks, so any run of these becomes one
                // space.
                char k = c == '\u00A0' || c == '\u2007' || c == '\u202F' || c == '\t' ? ' ' : c;
                if (char.IsWhiteSpace(k) || k == ' ')
                {
                    sawBreak = true;
                    continue;
                }

                // A space is written only before a kept character, and never first, so leading and
                // trailing blanks vanish: "  DP\r\n 1 " becomes "DP 1".
                if (sawBreak && kept.Length > 0) { kept.Append(' '); }
                sawBreak = false;
                kept.Append(k);
            }

            return kept.ToString();
        }

        /// <summary>
        /// The form two marks are compared in. Empty for every blank, which is why
        /// blanks are handled before this is ever called.
        /// </summary>
        public string Key(string mark)
        {
            string tidy = Tidy(mark);
            // The loose key is always upper case, so when spaces and hyphens are ignored, case is
            // ignored too, whatever IgnoreCase says.
            if (Options.IgnoreSpacesAndHyphens) { return LooseKey(tidy); }
            return Options.IgnoreCase ? tidy.ToUpperInvariant() : tidy;
        }

        /// <summary>
        /// The tidied mark in upper case, without blanks, hyphens, underscores and the
        /// other kinds of hyphen, dash and minus sign.
        /// </summary>
        public static string LooseKey(string mark)
        {
            string tidy = Tidy(mark);
            StringBuilder key = new StringBuilder(tidy.Length);
            foreach (char c in tidy)
            {
                switch (c)
                {
                    // Only ' ' needs removing among blanks, because Tidy has already turned every
                    // other run of whitespace into one.
                    case ' ':
                    case '-':
                    case '_':
                    case '\u2010':
                    case '\u2011':
                    case '\u2012':
                    case '\u2013':
                    case '\u2014':
                    case '\u2212':
                        continue;
                }

                key.Append(char.ToUpperInvariant(c));
            }

            return key.ToString();
        }

        // Characters a mark can be carrying that do not show.
        private static readonly (char Character, string Name)[] InvisibleCharacters =
        {
            ('\u200B', "zero-width space"),
            ('\u200C', "zero-width non-joiner"),
            ('\u200D', "zero-width joiner"),
            ('\u2060', "word joiner"),
            ('\uFEFF', "zero-width no-break space"),
            ('\u00AD', "soft hyphen"),
            ('\u180E', "Mongolian vowel separator")
        };

        private static bool IsInvisible(char c) => InvisibleCharacters.Any(i => i.Character == c);
    }
}
