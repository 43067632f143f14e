using System;
using System.Linq;

namespace RevitTools.Core.Styles
{
    /// <summary>
    /// Comparing text style names the way a person reads them.
    /// </summary>
    /// <remarks>
    /// "Base Plan Note 0.09&quot;(2)" and "Base Plan Note 0.09 Copy" are the same type: the
    /// name is the same words, the <c>(2)</c> and "Copy" say it was duplicated, and
    /// "0.09&quot;" is an inch mark rather than a part of the name. Font face, point size,
    /// arrowhead stay compared apart.
    /// </remarks>
    public static class StyleNames
    {
        /// <summary>The form of a name that is compared: lower case, without duplication markers or quote marks, its words sorted.</summary>
        /// <remarks>
        /// <c>(2)</c> and "copy" are what Revit appends to a duplicate, and a quote mark or an underscore reads as a space. "0.11&quot;" and
        /// "0.12&quot;" are different sizes and stay different: only the quote marks go.
        /// A number on its own stays in the comparison: "Detail 1" and "Detail 2" are two
        /// different types, not one type duplicated twice.
        /// </remarks>
        public static string Normalize(string name)
        {
            // Curly quotes and the double prime become straight quotes, then quotes, apostrophes
            // and underscores become spaces: "Note 0.09\"(2)" gives the words note, 0.09, (2).
            var words = (name ?? string.Empty).ToLowerInvariant()
                .Replace("\u201c", "\"").Replace("\u201d", "\"").Replace("\u2033", "\"")
                .Replace("\"", " ").Replace("'", " ").Replace("_", " ")
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            var cut = true;
            // A name's only word is never cut, so "Copy" alone stays "copy".
            while (cut && words.Count > 1)
            {
                cut = false;
                var w = words[words.Count - 1];
                // "(2)" needs at least one digit inside; "()" stays a word.
                if (w.StartsWith("(", StringComparison.Ordinal) && w.EndsWith(")", StringComparison.Ordinal)
                    && w.Length > 2 && w.Substring(1, w.Length - 2).All(char.IsDigit))
                {
                    words.RemoveAt(words.Count - 1);
                    cut = true;
                    continue;
                }
                if (w == "copy" || w == "-copy" || w == "kopie")
                {
                    words.RemoveAt(words.Count - 1);
                    cut = true;
                    continue;
                }
                // An earlier cut can leave "copy N" behind: Revit names a duplicate
                // "Same Name Copy 3", and the word group goes whole.
                if (words.Count > 2 && w.All(char.IsDigit) && words[words.Count - 2] == "copy")
                {
                    // The test above needs three words, so "Copy 3" keeps a word.
                    words.RemoveRange(words.Count - 2, 2);
                    cut = true;
                    continue;
                }
                // Windows names the second copy "... - Copy (2)": the dash left behind goes too.
                if (w == "-")
                {
                    // The loop repeats until a pass cuts nothing, so "- copy (2)" goes in three
                    // passes.
                    words.RemoveAt(words.Count - 1);
                    cut = true;
                }
            }
            // Word order is not identity: the same words in another order read as one name.
            words.Sort(StringComparer.Ordinal);
            // Sorting puts numbers first: "Detail 1" compares as "1 detail".
            return string.Join(" ", words);
        }

        /// <summary>The name with a trailing number removed: "Detail 1" reads as a near "Detail".</summary>
        public static string WithoutNumberAtEnd(string name)
        {
            var words = (name ?? string.Empty).Trim()
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // A name that is a lone number is kept whole.
            if (words.Count > 1 && words[words.Count - 1].All(char.IsDigit))
            {
                words.RemoveAt(words.Count - 1);
            }
            return string.Join(" ", words);
        }

        /// <summary>True when two names are the same type under the rule above.</summary>
        public static bool Same(string a, string b)
        {
            // A null name compares as an empty one.
            return string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// When a saved answer still stands.
    /// </summary>
    public static class SavedMappingRule
    {
        /// <summary>
        /// Whether a proposal's rule is worth saving: the user's own answers, answers
        /// already saved, and exact name or property matches.
        /// </summary>
        public static bool WorthSaving(ProposalRule rule)
        {
            // IsStandard, NoCandidate and Closest fall to the default and are not saved.
            switch (rule)
            {
                case ProposalRule.UserChoice:
                case ProposalRule.UserLeaveAsIs:
                case ProposalRule.SavedMapping:
                case ProposalRule.SavedLeaveAsIs:
                case ProposalRule.SameName:
                case ProposalRule.SameProperties:
                    return true;
                default:
                    return false;
            }
        }
    }
}
