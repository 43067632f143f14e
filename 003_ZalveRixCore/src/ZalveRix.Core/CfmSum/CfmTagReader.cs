using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalveRix.Core.CfmSum
{
    /// <summary>
    /// Reads the CFM (or GPM) number out of a standard tag. The text
    /// is whatever stands in the tag drawing, with any mtext formatting still in
    /// it, so this strips the AutoCAD codes, finds every number-and-unit run in what
    /// remains, and reads the tag type off a letter written in front of it.
    /// </summary>
    public static class CfmTagReader
    {
        /// <summary>
        /// Either commas in groups of three ("1,200", "12,345,678") or plain digits. No sign or
        /// decimal part.
        /// </summary>
        private const string Number = @"(\d{1,3}(?:,\d{3})+|\d+)";

        /// <summary>
        /// The tag an object's text pieces stand for, or null when none does.
        /// A letter in one piece and a labelled number in another still read
        /// as one tag.
        /// </summary>
        public static CfmTag Read(IEnumerable<string> texts) => Read(texts, false);

        public static CfmTag Read(IEnumerable<string> texts, bool letteredAllowed)
        {
            var tagged = new List<CfmTag>();
            var letters = new List<string>();
            var numbers = new List<long>();
            // A null sequence counts as empty. Pieces that clean down to nothing are skipped.
            foreach (var raw in (texts ?? Enumerable.Empty<string>()).Select(Clean).Where(t => t.Length > 0))
            {
                var whole = WholeTag(raw);
                // In the default read, a letter-and-number piece with no unit word, such as "A
                // 1200", matches neither branch and is dropped.
                if (whole != null && (letteredAllowed || Labelled.IsMatch(raw)))
                    tagged.Add(whole);
                else if (whole == null)
                {
                    // Each labelled number becomes its own candidate, so two in one piece make the
                    // object ambiguous below.
                    var labels = Labelled.Matches(raw);
                    if (labels.Count > 0)
                    {
                        foreach (Match label in labels)
                        {
                            var value = ToNumber(label.Groups[1].Value);
                            if (value.HasValue)
                                tagged.Add(new CfmTag(null, value.Value, UnitOf(label.Groups[2].Value)));
                        }
                    }
                    else if (IsLetters(raw))
                        letters.Add(raw.ToUpperInvariant());
                    else if (NumberOnly.IsMatch(raw))
                    {
                        var value = ToNumber(raw);
                        if (value.HasValue)
                            numbers.Add(value.Value);
                    }
                }
            }
            // Repeated letter pieces collapse to one type. The check further down still uses
            // letters.Count, which needs exactly one letter piece.
            var types = letters.Distinct().ToList();

            // Several candidates are treated as ambiguous and rejected, never summed.
            if (tagged.Count > 1)
                return null;
            if (tagged.Count == 1)
            {
                var whole = tagged[0];
                // A tag with its own letter must stand alone. Any other letter or bare number
                // beside it rejects the object.
                if (whole.Letter != null)
                    return types.Count == 0 && numbers.Count == 0 ? whole : null;
                // A labelled number takes one separate letter as its type. Two different letters
                // are ambiguous.
                if (types.Count > 1)
                    return null;
                return new CfmTag(types.Count == 1 ? types[0] : null, whole.Value, whole.Unit);
            }
            // Only when allowed: one letter piece and one bare number. With no unit word, the flow
            // is read as CFM.
            if (letteredAllowed && types.Count == 1 && letters.Count == 1 && numbers.Count == 1)
                return new CfmTag(types[0], numbers[0], FlowUnit.Cfm);
            return null;
        }

        /// <summary>The tag hiding in one piece of tag text, or null.</summary>
        public static CfmTag Read(string text) => Read(new[] { text });

        private static CfmTag WholeTag(string text)
        {
            var whole = Whole.Match(text);
            // Stops "CFM 1200" being read as type "CFM". The match ignores case, so "cfm" is
            // caught too.
            if (!whole.Success || IsUnitWord(whole.Groups[1].Value))
                return null;
            var value = ToNumber(whole.Groups[2].Value);
            if (!value.HasValue)
                return null;
            var unit = whole.Groups[3].Success ? UnitOf(whole.Groups[3].Value) : FlowUnit.Cfm;
            return new CfmTag(whole.Groups[1].Value, value.Value, unit);
        }

        /// <summary>
        /// The tag a block reference stands for, or null when none does. An
        /// attribute whose tag or prompt names CFM or GPM holds the flow;
        /// failing that, the one attribute that reads as a tag or a plain
        /// number does. The type letter comes from a TYPE attribute, another
        /// attribute or the definition's text, in that order.
        /// </summary>
        public static CfmTag ReadBlock(IEnumerable<CfmAttribute> attributes,
            IEnumerable<string> definitionTexts = null)
        {
            CfmAttribute source;
            var kept = (attributes ?? Enumerable.Empty<CfmAttribute>()).Where(a => a != null).ToList();
            var definition = (definitionTexts ?? Enumerable.Empty<string>()).ToList();

            // An attribute named for GPM alone is read as GPM; every other
            // flow-named attribute as CFM.
            var unit = FlowUnit.Cfm;
            // Names matches a substring here, so a tag such as "SUPPLY_CFM" counts as flow-named.
            var flowNamed = kept.Where(a => Names(a, "CFM", false) || Names(a, "GPM", false)).ToList();
            var numberOnly = false;
            if (flowNamed.Count > 0)
            {
                var filled = flowNamed.Where(a => Clean(a.Value).Length > 0).ToList();
                // Once any attribute is flow-named, exactly one of them must hold text. None or
                // several gives null, with no fall back to other attributes.
                if (filled.Count != 1)
                    return null;
                source = filled[0];
                // Example: tag "GPM" with prompt "CFM" names both, so the flow stays CFM.
                if (Names(source, "GPM", false) && !Names(source, "CFM", false))
                    unit = FlowUnit.Gpm;
            }
            else
            {
                var spelled = kept.Where(a => Labelled.IsMatch(Clean(a.Value)) ||
                    WholeTag(Clean(a.Value)) != null).ToList();
                if (spelled.Count > 1)
                    return null;
                if (spelled.Count == 1)
                    source = spelled[0];
                else
                {
                    var numbered = kept.Where(a => NumberOnly.IsMatch(Clean(a.Value))).ToList();
                    if (numbered.Count > 1)
                        return null;
                    if (numbered.Count == 0)
                        return Read(kept.Select(a => a.Value).Concat(definition), true);
                    source = numbered[0];
                    numberOnly = true;
                }
            }

            var raw = Clean(source.Value);
            var whole = WholeTag(raw);
            if (whole != null)
                return new CfmTag(whole.Letter, whole.Value, flowNamed.Count > 0 ? unit : whole.Unit);
            var labels = Labelled.Matches(raw);
            if (labels.Count > 1)
                return null;
            long? value;
            if (labels.Count == 1)
            {
                value = ToNumber(labels[0].Groups[1].Value);
                // Here the written unit word wins over the attribute name.
                unit = UnitOf(labels[0].Groups[2].Value);
            }
            else
                value = NumberOnly.IsMatch(raw) ? ToNumber(raw) : null;
            if (!value.HasValue)
                return null;

            // Compared by reference, so another attribute with the same value still counts as an
            // other.
            var others = kept.Where(a => !ReferenceEquals(a, source)).ToList();
            // Letters are looked for first in an attribute named exactly TYPE, then in any other
            // attribute, then in the definition text.
            var letters = others
                .Where(a => Names(a, "TYPE", whole: true) && IsLetters(Clean(a.Value)))
                .Select(a => Clean(a.Value).ToUpperInvariant())
                .Distinct().ToList();
            if (letters.Count == 0)
                letters = others
                    .Select(a => Clean(a.Value))
                    .Where(IsLetters)
                    .Select(v => v.ToUpperInvariant())
                    .Distinct().ToList();
            if (letters.Count == 0)
                letters = definition.Select(Clean)
                    .Where(IsLetters).Select(v => v.ToUpperInvariant()).Distinct().ToList();

            if (letters.Count > 1)
                return null;
            // A bare number with no letter beside it is not taken for a tag.
            if (letters.Count == 0 && numberOnly)
                return null;
            return new CfmTag(letters.Count == 1 ? letters[0] : null, value.Value, unit);
        }

        /// <summary>
        /// Strips AutoCAD text codes down to what is read on screen: stacks
        /// (\S1^2;) keep their top over their bottom as a fraction, formatting
        /// codes and the %%u/%%o/%%k toggles disappear, and runs of white space
        /// become one space.
        /// </summary>
        public static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return string.Empty;

            var source = raw;
            var sb = new StringBuilder(source.Length);
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // A backslash as the last character is kept as written.
                if (c == '\\' && i + 1 < source.Length)
                {
                    char next = source[i + 1];
                    switch (next)
                    {
                        case '\\':
                        case '{':
                        case '}':
                            sb.Append(next);
                            i++;
                            continue;
                        // \P (paragraph) and \~ (hard space) become a space so the words on either
                        // side stay apart.
                        case 'P':
                        case '~':
                            sb.Append(' ');
                            i++;
                            continue;
                        case 'L':
                        case 'l':
                        case 'O':
                        case 'o':
                        case 'K':
                        case 'k':
                        case 'N':
                            i++;
                            continue;
                        case 'S':
                            // "\S1^2;" gives "1/2", and '#' becomes '/' too. A missing ';' takes
                            // the rest of the text. Setting i to the ';' lets the loop step past
                            // it.
                            int end = source.IndexOf(';', i + 2);
                            if (end < 0)
                                end = source.Length;
                            sb.Append(source
                                .Substring(i + 2, end - i - 2)
                                .Replace('^', '/')
                                .Replace('#', '/'));
                            i = end;
                            continue;
                        case 'A':
                        case 'C':
                        case 'F':
                        case 'H':
                        case 'Q':
                        case 'T':
                        case 'W':
                        case 'c':
                        case 'f':
                        case 'p':
                        case 'q':
                            // These codes run to their ';'. One left unterminated drops the rest
                            // of the text.
                            int semi = source.IndexOf(';', i + 2);
                            i = semi < 0 ? source.Length : semi;
                            continue;
                    }
                }
                // Unescaped braces only group formatting, so they are removed.
                if (c == '{' || c == '}')
                    continue;
                if (c == '%' && i + 2 < source.Length && source[i + 1] == '%' &&
                    "uUoOkK".IndexOf(source[i + 2]) >= 0)
                {
                    i += 2; // the %%u/%%o/%%k underline/overline/strike toggles
                    continue;
                }
                sb.Append(c);
            }
            // Spaces are collapsed after the codes are removed. For example,
            // "{\fArial|b0;A}\P1,200 CFM" gives "A 1,200 CFM".
            return Spaces.Replace(sb.ToString(), " ").Trim();
        }

        /// <summary>
        /// A lone "CFM" or "GPM" is never taken as a type letter.
        /// </summary>
        private static bool IsLetters(string text) =>
            LettersOnly.IsMatch(text) && !IsUnitWord(text);

        private static bool IsUnitWord(string text) =>
            string.Equals(text, "CFM", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "GPM", StringComparison.OrdinalIgnoreCase);

        private static FlowUnit UnitOf(string word) =>
            string.Equals(word, "GPM", StringComparison.OrdinalIgnoreCase)
                ? FlowUnit.Gpm
                : FlowUnit.Cfm;

        /// <summary>Whether the attribute's tag or prompt is the word, or holds it when not whole.</summary>
        private static bool Names(CfmAttribute a, string word, bool whole)
        {
            // A null tag or prompt counts as empty. Surrounding spaces are ignored.
            foreach (var name in new[] { a.Tag ?? string.Empty, a.Prompt ?? string.Empty })
            {
                var t = name.Trim();
                if (whole ? string.Equals(t, word, StringComparison.OrdinalIgnoreCase) :
                    t.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Commas are removed first because NumberStyles.None allows no group separator. Values
        /// beyond long give null.
        /// </summary>
        private static long? ToNumber(string digits) =>
            long.TryParse(digits.Replace(",", string.Empty), NumberStyles.None,
                CultureInfo.InvariantCulture, out var n) ? n : (long?)null;

        /// <summary>
        /// The whole piece must be 1 to 3 letters, an optional '-' or ':', the number, and an
        /// optional unit, e.g. "A-1,200 CFM".
        /// </summary>
        private static readonly Regex Whole = new Regex(
            @"^([A-Za-z]{1,3})\s*[-:]?\s*" + Number + @"(?:\s*(CFM|GPM))?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex LettersOnly = new Regex(
            @"^([A-Za-z]{1,3})$", RegexOptions.CultureInvariant);
        private static readonly Regex NumberOnly = new Regex(
            @"^" + Number + @"$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookbehind stops "12.5 CFM" reading as 5 and "1,2000 CFM" as part of a number. The
        /// lookahead stops the unit running into a longer word.
        /// </summary>
        private static readonly Regex Labelled = new Regex(
            @"(?<![\d,.])" + Number + @"\s*(CFM|GPM)(?![A-Za-z])",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.CultureInvariant);
    }
}
