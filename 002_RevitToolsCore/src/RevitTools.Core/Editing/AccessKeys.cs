using System;
using System.Collections.Generic;

namespace RevitTools.Core.Editing
{
    /// <summary>Picks the letter a label underlines as its access key: one
    /// that nothing else on the form takes.</summary>
    public static class AccessKeys
    {
        /// <summary>The first ASCII letter or digit of the text that is not
        /// already taken, in lower case. Null where every one of them is
        /// taken: then the text has no access key.</summary>
        public static char? Pick(string text, ICollection<char> taken)
        {
            // A null text has no letters, so it gets no key.
            string t = text ?? string.Empty;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Only ASCII letters and digits qualify. Accented letters, spaces and punctuation
                // are passed over.
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z')
                    && (c < '0' || c > '9')) continue;
                // The key is lower-cased before the lookup, so taken must hold lower-case keys.
                char k = char.ToLowerInvariant(c);
                // A null taken means nothing is taken yet.
                if (taken == null || !taken.Contains(k)) return k;
            }
            return null;
        }
    }
}
