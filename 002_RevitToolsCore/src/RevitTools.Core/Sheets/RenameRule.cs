/*
 * Describes one sheet rename as a rule object and uses it two ways: Describe turns it into the
 * dialog's sentence, and Apply computes each sheet's new number or name. RenameFieldRules maps
 * each operation to the groups of inputs a form shows. The same RenameOperation switch therefore
 * drives which fields appear, how the rule is worded and what it produces. Apply is called once
 * per sheet with that sheet's zero-based position, and only the Sequence branch reads it.
 * ReplaceAll and TitleCase are the string helpers behind find/replace and title case.
 */
using System;
using System.Globalization;
using System.Text;

namespace RevitTools.Core.Sheets
{
    /// <summary>Which controls a rename surfaces must show.</summary>
    [Flags]
    public enum RenameFields
    {
        /// <summary>
        /// Returned by For for SwapNumbers and for any operation it does not list, so such a form
        /// shows no rename inputs.
        /// </summary>
        None = 0,
        /// <summary>
        /// The values are powers of two, so For can combine groups with | and a caller can test
        /// each one separately.
        /// </summary>
        Target = 1,
        /// <summary>Find, replace and Match case.</summary>
        FindReplace = 2,
        /// <summary>Text, suffix and discipline.</summary>
        Affix = 4,
        /// <summary>Start, step, padding and suffix.</summary>
        Sequence = 8,
        /// <summary>Case.</summary>
        Case = 16,
    }

    public static class RenameFieldRules
    {
        /// <summary>
        /// Sequence includes Affix because Apply uses Text as the fixed prefix of every sequence
        /// number.
        /// </summary>
        public static RenameFields For(RenameOperation op)
        {
            switch (op)
            {
                case RenameOperation.FindReplace: return RenameFields.Target | RenameFields.FindReplace;
                case RenameOperation.AddPrefix:
                case RenameOperation.AddSuffix:
                case RenameOperation.RemovePrefix:
                case RenameOperation.RemoveSuffix: return RenameFields.Target | RenameFields.Affix;
                case RenameOperation.Sequence: return RenameFields.Target | RenameFields.Affix | RenameFields.Sequence;
                case RenameOperation.ChangeCase: return RenameFields.Target | RenameFields.Case;
                default: return RenameFields.None;
            }
        }
    }

    /// <summary>
    /// One transformation applied to each picked sheet's number or name, pure so the dialog's "what will
    /// happen" sentence and the planner work on the same rules.
    /// </summary>
    public sealed class RenameRule
    {
        /// <summary>
        /// Describe treats every value other than Number as names, and Apply reads it only to pick
        /// the source of a kept prefix.
        /// </summary>
        public RenameTarget Target { get; set; }
        public RenameOperation Operation { get; set; }

        /// <summary>
        /// An empty Find makes FindReplace return the value unchanged, so ReplaceAll never gets an
        /// empty search string, which IndexOf would match at the same position forever.
        /// </summary>
        public string Find { get; set; } = string.Empty;
        public string Replace { get; set; } = string.Empty;
        /// <summary>
        /// Picks Ordinal or OrdinalIgnoreCase for Find and for the RemovePrefix and RemoveSuffix
        /// matches alike.
        /// </summary>
        public bool MatchCase { get; set; }
        /// <summary>
        /// The prefix or suffix for the add and remove operations, and the prefix for Sequence when
        /// KeepOwnPrefix is off.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>Sequence start and step; the start defaults to 101.</summary>
        public int Start { get; set; } = 101;
        /// <summary>
        /// May be zero or negative, since Apply computes the number in long arithmetic and keeps
        /// its sign.
        /// </summary>
        public int Step { get; set; } = 1;
        /// <summary>Pad the number with zeros to this width; 0 leaves it as it comes out.</summary>
        public int Pad { get; set; }
        /// <summary>
        /// Appended after the padded number, e.g. suffix "A" on 101 gives "101A".
        /// </summary>
        public string SequenceSuffix { get; set; } = string.Empty;
        /// <summary>Keep each sheet's own discipline letters instead of using <see cref="Text"/>.</summary>
        public bool KeepOwnPrefix { get; set; }
        /// <summary>Restart the sequence at every discipline.</summary>
        public bool RestartPerDiscipline { get; set; }

        /// <summary>
        /// Read only by Apply's default branch: Upper and Lower map directly, and every other value
        /// gives title case.
        /// </summary>
        public CaseChange Case { get; set; }

        /// <summary>
        /// Any operation not listed falls to the change-case wording, e.g. Case Upper on names
        /// gives "Change names to upper case".
        /// </summary>
        public string Describe()
        {
            var thing = Target == RenameTarget.Number ? "numbers" : "names";
            switch (Operation)
            {
                case RenameOperation.FindReplace:
                    return "Find \"" + Find + "\" and replace with \"" + Replace + "\" in " + thing + (MatchCase ? " (match case)" : string.Empty);
                case RenameOperation.AddPrefix: return "Add prefix \"" + Text + "\" to " + thing;
                case RenameOperation.AddSuffix: return "Add suffix \"" + Text + "\" to " + thing;
                case RenameOperation.RemovePrefix: return "Remove prefix \"" + Text + "\" from " + thing;
                case RenameOperation.RemoveSuffix: return "Remove suffix \"" + Text + "\" from " + thing;
                case RenameOperation.SwapNumbers: return "Swap the numbers of the two picked sheets";
                case RenameOperation.Sequence:
                    // With Text "A", Start 101, Step 1 and Pad 0 this reads: Renumber numbers in a
                    // sequence: prefix "A", start 101, step 1, no padding.
                    return "Renumber " + thing + " in a sequence: "
                        + (KeepOwnPrefix ? "each sheet's own prefix" : "prefix \"" + Text + "\"")
                        + ", start " + Start.ToString(CultureInfo.InvariantCulture)
                        + ", step " + Step.ToString(CultureInfo.InvariantCulture)
                        + ", " + (Pad > 0 ? Pad.ToString(CultureInfo.InvariantCulture) + " digits" : "no padding")
                        + (SequenceSuffix.Length > 0 ? ", suffix \"" + SequenceSuffix + "\"" : string.Empty)
                        + (RestartPerDiscipline ? ", restarting per discipline" : string.Empty);
                default: return "Change " + thing + " to " + Case.ToString().ToLowerInvariant() + " case";
            }
        }

        /// <summary>The new <paramref name="value"/> for the sheet at zero-based <paramref name="index"/>.</summary>
        public string Apply(string value, int index, string number)
        {
            // A null value becomes empty, so every branch can call string methods on s.
            var s = value ?? string.Empty;
            var cmp = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            switch (Operation)
            {
                case RenameOperation.FindReplace:
                    return Find.Length == 0 ? s : ReplaceAll(s, Find, Replace ?? string.Empty, cmp);
                case RenameOperation.AddPrefix: return Text + s;
                case RenameOperation.AddSuffix: return s + Text;
                case RenameOperation.RemovePrefix:
                    // The length check keeps an empty Text from matching every value; with
                    // MatchCase off, Text "A-" on "a-101" gives "101".
                    return Text.Length > 0 && s.StartsWith(Text, cmp) ? s.Substring(Text.Length) : s;
                case RenameOperation.RemoveSuffix:
                    return Text.Length > 0 && s.EndsWith(Text, cmp) ? s.Substring(0, s.Length - Text.Length) : s;
                case RenameOperation.SwapNumbers:
                    // The value is returned as is because the planner assigns the other sheet's
                    // number itself.
                    return s;
                case RenameOperation.Sequence:
                {
                    // The long cast keeps Start + index * Step from overflowing int; Start 101,
                    // Step 5 and index 3 give 116.
                    var sequenceNumber = Start + (long)index * Step;
                    // Padding is applied to the digits without the sign, so Pad 4 on -7 gives
                    // "-0007" rather than "00-7".
                    var magnitude = Math.Abs(sequenceNumber).ToString(CultureInfo.InvariantCulture);
                    // Pad 3 on 5 gives "005"; a number already as wide as Pad or wider is left
                    // whole.
                    if (Pad > 0 && magnitude.Length < Pad) magnitude = new string('0', Pad - magnitude.Length) + magnitude;
                    if (sequenceNumber < 0) magnitude = "-" + magnitude;
                    // A kept prefix is taken from the sheet number: from the value itself when
                    // numbers are renamed, and from the number argument when names are. With Text
                    // "A", Start 101, Step 1 and index 2, the result is "A103".
                    return (KeepOwnPrefix ? SheetNaming.Prefix(Target == RenameTarget.Number ? s : number) : Text) + magnitude + SequenceSuffix;
                }
                default:
                    switch (Case)
                    {
                        case CaseChange.Upper: return s.ToUpperInvariant();
                        case CaseChange.Lower: return s.ToLowerInvariant();
                        default: return TitleCase(s);
                    }
            }
        }

        /// <summary>
        /// Resumes the scan after each match, so inserted text is never scanned again: replacing
        /// "a" with "aa" in "aba" gives "aabaa".
        /// </summary>
        internal static string ReplaceAll(string s, string find, string replace, StringComparison cmp)
        {
            var sb = new StringBuilder();
            int start = 0;
            for (; ; )
            {
                var hit = s.IndexOf(find, start, cmp);
                if (hit < 0) break;
                sb.Append(s, start, hit - start).Append(replace);
                start = hit + find.Length;
            }
            sb.Append(s, start, s.Length - start);
            return sb.ToString();
        }

        /// <summary>
        /// Uppercases the first character and each character after whitespace, '-', '/' or '(';
        /// every other character is lowercased, so "MEP-first floor" becomes "Mep-First Floor".
        /// </summary>
        internal static string TitleCase(string s)
        {
            var sb = new StringBuilder(s.Length);
            bool upper = true;
            foreach (var c in s)
            {
                sb.Append(upper ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
                upper = char.IsWhiteSpace(c) || c == '-' || c == '/' || c == '(';
            }
            return sb.ToString();
        }
    }
}
