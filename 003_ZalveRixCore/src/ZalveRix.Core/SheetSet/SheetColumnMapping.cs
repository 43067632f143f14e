using System;
using System.Collections.Generic;

namespace ZalveRix.Core.SheetSet
{
    /// <summary>
    /// Which source column is which sheet field.
    /// </summary>
    /// <remarks>
    /// Columns are found by what the header names, and any other named column becomes
    /// an extra carried under its header.
    /// </remarks>
    public sealed class SheetColumnMapping
    {
        public int Number { get; set; }
        public int Name { get; set; } = 1;
        public int TitleBlock { get; set; } = -1;

        /// <summary>The other named source columns, in order, each keeping its header.</summary>
        public List<KeyValuePair<int, string>> Extras { get; } = new List<KeyValuePair<int, string>>();

        /// <summary>The mapping by headers, falling back to positions: number first, then
        /// name, then title block when there are three columns or more. With headers, the
        /// title block is only a column named as one.</summary>
        public static SheetColumnMapping Guess(IReadOnlyList<string> headers, int columnCount)
        {
            // These positional defaults are returned unchanged when there are no headers.
            SheetColumnMapping result = new SheetColumnMapping { Number = 0, Name = 1, TitleBlock = columnCount >= 3 ? 2 : -1 };

            if (headers == null || headers.Count == 0) return result;

            int TitleColumn()
            {
                for (int i = 0; i < headers.Count; i += 1)
                {
                    string h = (headers[i] ?? string.Empty).Trim().ToLowerInvariant();
                    if (h.Replace(" ", string.Empty) == "titleblock" || h.Contains("title block")
                        || h.Contains("titleblock") || h == "tb") return i;
                }
                return -1;
            }

            int Find(Func<string, bool> test)
            {
                for (int i = 0; i < headers.Count; i += 1)
                {
                    string h = (headers[i] ?? string.Empty).Trim().ToLowerInvariant();
                    if (test(h)) return i;
                }
                return -1;
            }

            int title = TitleColumn();

            // Title-block headers are left out here and in the name search, so "Title Block" is
            // never taken as the name through "title".
            int number = Find(h => !IsTitleBlock(h) && (h.Contains("number") || h == "no" || h == "no."
                || h.EndsWith(" no", StringComparison.Ordinal) || h.EndsWith(" no.", StringComparison.Ordinal)
                || h == "#" || h == "num" || h.EndsWith(" #", StringComparison.Ordinal)));

            int name = Find(h => !IsTitleBlock(h) && (h.Contains("name") || h.Contains("title") || h.Contains("description")));

            // With no number header, the number falls to column 0. If 0 is the title block, it
            // falls to 1, or to 2 when 1 is the name. For example, headers ["Title Block", "Name",
            // "Sheet"] give number 2.
            result.Number = number >= 0 ? number : (title == 0 ? (name == 1 ? 2 : 1) : 0);
            int spare = 0;
            while (spare == result.Number || spare == title) spare += 1;
            // spare is the lowest index that is neither the number nor the title block. The name
            // falls back to it when no header names it or when it matched the number.
            result.Name = name >= 0 && name != result.Number ? name : spare;
            result.TitleBlock = title;

            for (int i = 0; i < headers.Count; i += 1)
            {
                string h = (headers[i] ?? string.Empty).Trim();
                // Only columns with a non-empty header become extras. TitleBlock may be -1, which
                // no index equals.
                if (i != result.Number && i != result.Name && i != result.TitleBlock && h.Length != 0) result.Extras.Add(new KeyValuePair<int, string>(i, h));
            }

            return result;
        }

        internal static bool IsTitleBlock(string h)
        {
            return h.Replace(" ", string.Empty) == "titleblock" || h.Contains("title block") || h.Contains("titleblock") || h == "tb";
        }
    }
}
