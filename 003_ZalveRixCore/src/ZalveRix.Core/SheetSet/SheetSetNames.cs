using System.Linq;

namespace ZalveRix.Core.SheetSet
{
    /// <summary>Sheet number and name rules the paste and the list reader share.</summary>
    public static class SheetSetNames
    {
        /// <summary>What a file-name pattern may hold, each filled from the sheet's row.</summary>
        public static readonly string[] Placeholders = { "{number}", "{title}", "{project}" };

        /// <summary>
        /// True for a short run of letters, digits and - . _ / holding a digit (M-101, A2.01).
        /// Strict on purpose: a sentence, or anything with a space, reads as a name.
        /// </summary>
        public static bool LooksLikeNumber(string text)
        {
            string n = (text ?? string.Empty).Trim();
            if (n.Length == 0 || n.Length > 20 || !n.Any(char.IsDigit)) return false;
            return n.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' || c == '/');
        }

        /// <summary>True when three letters run together after the first space: a word, not more of a number.</summary>
        public static bool HasWordsAfterSpace(string text)
        {
            string n = (text ?? string.Empty).Trim();
            int i = n.IndexOfAny(new[] { ' ', '\u00A0', '\t' });
            int run = 0;
            for (int j = i + 1; i >= 0 && j < n.Length; j += 1)
            {
                run = char.IsLetter(n[j]) ? run + 1 : 0;
                if (run >= 3) return true;
            }
            return false;
        }
    }
}
