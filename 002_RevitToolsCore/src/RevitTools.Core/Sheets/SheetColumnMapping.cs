using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// Which columns of the pasted sheet list are the number, the name, the title block, and
    /// anything else.
    /// </summary>
    public sealed class SheetColumnMapping
    {
        public int Number { get; set; }
        public int Name { get; set; } = 1;

        /// <summary>-1 when the pasted table has no title block column.</summary>
        public int TitleBlock { get; set; } = -1;

        /// <summary>Columns left over: index and header.</summary>
        public List<KeyValuePair<int, string>> Extras { get; } = new List<KeyValuePair<int, string>>();

        /// <summary>
        /// Reads the header row when there is one. Without a header row columns 1 and 2 are
        /// number and name, and column 3, when present, the title block.
        /// </summary>
        public static SheetColumnMapping Guess(IReadOnlyList<string> headers, int columnCount)
        {
            // These defaults are what a table without a header row gets: number 0, name 1, and
            // title block 2 only when there are at least three columns.
            var map = new SheetColumnMapping
            {
                Number = 0,
                Name = 1,
                TitleBlock = columnCount >= 3 ? 2 : -1
            };
            if (headers == null || headers.Count == 0)
            {
                return map;
            }

            int tb = Find(h => IsTitleBlock(h));
            // Title block headers are excluded first, so a header such as "title block no." never
            // becomes the number column.
            int num = Find(h => !IsTitleBlock(h)
                && (h.Contains("number") || h == "no" || h == "no." || h.EndsWith(" no", StringComparison.Ordinal)
                    || h.EndsWith(" no.", StringComparison.Ordinal) || h == "#" || h == "num" || h.EndsWith(" #", StringComparison.Ordinal)));
            int nm = Find(h => !IsTitleBlock(h) && (h.Contains("name") || h.Contains("title") || h.Contains("description")));

            // With no number header, the number takes column 0. If the title block holds column 0,
            // it takes column 1 instead, or column 2 when the name header is at 1. Example: "TB |
            // Sheet name | X" gives Number 2.
            map.Number = num >= 0 ? num : (tb == 0 ? (nm == 1 ? 2 : 1) : 0);
            // spare is the lowest column that is neither the number nor the title block. Name
            // falls back to it when no name header is found or the name header is the number
            // column.
            int spare = 0;
            while (spare == map.Number || spare == tb) spare++;
            map.Name = nm >= 0 && nm != map.Number ? nm : spare;
            map.TitleBlock = tb;
            for (int i = 0; i < headers.Count; i++)
            {
                var h = (headers[i] ?? string.Empty).Trim();
                // Blank headers never become extras, so an unnamed column is dropped.
                if (i == map.Number || i == map.Name || i == map.TitleBlock || h.Length == 0)
                {
                    continue;
                }
                map.Extras.Add(new KeyValuePair<int, string>(i, h));
            }
            return map;

            int Find(Func<string, bool> test)
            {
                for (int i = 0; i < headers.Count; i++)
                {
                    // Each test sees the header trimmed and lower-cased, with null read as empty.
                    if (test((headers[i] ?? string.Empty).Trim().ToLowerInvariant()))
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        // Deliberately narrow: only the parameter name and its short form. "Titled drawings" in
        // "Number / Name / Titled drawings / Notes" is column 3, an extra, not a title block.
        internal static bool IsTitleBlock(string h)
        {
            // The text arrives lower-cased from Find, so "Title Block" matches as "titleblock".
            return h.Replace(" ", string.Empty) == "titleblock" || h.Contains("title block") || h.Contains("titleblock") || h == "tb";
        }
    }
}
