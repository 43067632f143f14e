using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalveRix.Core.SheetSet
{
    /// <summary>One row of pasted text: its cells in the order they were typed, and the line
    /// number it began on.</summary>
    public sealed class PastedRow
    {
        public int Line { get; set; }
        public List<string> Cells { get; set; } = new List<string>();

        /// <summary>An empty string rather than an error for a cell the row lacks.</summary>
        public string Cell(int column) { return column < 0 || column >= Cells.Count ? string.Empty : Cells[column]; }
    }

    /// <summary>
    /// A table of cells pasted as text, split and ready to be read.
    /// </summary>
    /// <remarks>
    /// This returns the table as it was pasted - cells, columns, header or no - and
    /// SheetListReader decides what it means.
    /// </remarks>
    public sealed class PastedTable
    {
        public List<PastedRow> Rows { get; } = new List<PastedRow>();

        /// <summary>How the lines were split. Set by <see cref="PastedTableParser.Parse"/>,
        /// which looks at all of them before judging any.</summary>
        public PasteSeparator Separator { get; set; }

        /// <summary>The longest row's column count.</summary>
        public int ColumnCount { get { return Rows.Count == 0 ? 0 : Rows.Max(r => r.Cells.Count); } }

        public int BlankLines { get; set; }

        /// <summary>Whether the first row reads as column headings.</summary>
        public bool HeaderDetected { get; set; }

        /// <summary>Lines where cells split at a double space were joined back into one name.</summary>
        public List<int> JoinedNameLines { get; } = new List<int>();

        /// <summary>Lines holding the rest of a title wrapped from the row above, joined to it
        /// and reported for the preview.</summary>
        public List<int> WrappedLines { get; } = new List<int>();
    }

    /// <summary>
    /// Splits pasted text into a <see cref="PastedTable"/>, keeping every cell.
    /// </summary>
    /// <remarks>
    /// The only judgement here is where one cell ends and the next begins. What the cells
    /// mean lives in SheetListReader.
    /// </remarks>
    public static class PastedTableParser
    {
        /// <summary>
        /// Words a wrapped name may end on, telling that the next line continues it.
        /// </summary>
        private static readonly string[] JoiningWords =
        {
            "and", "or", "of", "for", "the", "to", "with", "at", "in", "on", "&"
        };

        public static PastedTable Parse(string text)
        {
            // Both "\r\n" and a lone "\r" become line feeds, because SplitRecords breaks records
            // only at '\n'.
            string s = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');

            PastedTable result = new PastedTable();

            // First all the lines, then the separator, then the cells - because the
            // separator cannot be judged line by line (see PickSeparator).
            List<Tuple<int, string>> records = SplitRecords(s);
            // Blank lines are kept out of separator judging because PickSeparator asks whether
            // every line has a gap or a comma, and a blank line has neither.
            List<Tuple<int, string>> content = records.Where(l => l.Item2.Trim().Length > 0).ToList();
            result.Separator = PickSeparator(content.Select(l => l.Item2).ToList());
            foreach (Tuple<int, string> record in records)
            {
                int lineNumber = record.Item1;
                string line = record.Item2;
                if (line.Trim().Length == 0)
                {
                    result.BlankLines += 1;
                    continue;
                }

                // Cells are trimmed, then trailing empty cells are dropped. A line of separators
                // only, such as "\t\t", ends with no cells and is counted as blank.
                List<string> cells = Split(line, result.Separator).Select(c => c.Trim()).ToList();

                while (cells.Count > 0 && cells[cells.Count - 1].Length == 0) cells.RemoveAt(cells.Count - 1);

                if (cells.Count == 0 || cells.All(c => c.Length == 0))
                {
                    result.BlankLines += 1;
                }
                else if (result.Separator == PasteSeparator.FirstSpace
                    && result.Rows.Count > 0 && ContinuesName(result.Rows[result.Rows.Count - 1], cells))
                {
                    // ContinuesName accepts only a row above with exactly two cells, so Cells[1]
                    // exists. The wrapped line becomes no row of its own; only its number is kept.
                    PastedRow above = result.Rows[result.Rows.Count - 1];
                    above.Cells[1] = JoinWrapped(above.Cells[1], string.Join(" ",
                        cells.Where(c => c.Length > 0)));
                    result.WrappedLines.Add(lineNumber);
                    continue;
                }
                else
                {
                    // Line is the line the record began on, so a quoted cell spanning several
                    // lines reports its first one.
                    result.Rows.Add(new PastedRow { Line = lineNumber, Cells = cells });
                }
            }

            // This judges the rows after wrapped titles are joined and before JoinSplitNames,
            // which uses it to pick the table's width.
            result.HeaderDetected = LooksLikeHeader(result.Rows);

            // Before the columns are mapped, so every choice the user makes about them sees
            // the repaired rows.
            if (result.Separator == PasteSeparator.TwoSpaces) JoinSplitNames(result);

            return result;
        }

        /// <summary>
        /// Whether a line continues the name of the two-column row above it rather than
        /// being a sheet of its own.
        /// </summary>
        /// <remarks>
        /// The line's first cell has no digits, the row above has a number with digits and
        /// a name that ends with a hyphen or with a joining word.
        /// </remarks>
        private static bool ContinuesName(PastedRow above, List<string> cells)
        {
            // A line whose first cell has a digit starts a new sheet. For example, "Plan of"
            // followed by "ground floor" is joined, but "A-102 Sections" is not.
            if (above.Cells.Count != 2 || cells.Count == 0 || cells[0].Any(char.IsDigit)) return false;
            if (!above.Cell(0).Any(char.IsDigit)) return false;

            string name = above.Cell(1).TrimEnd();
            if (name.Length == 0) return false;
            if (name.EndsWith("-", StringComparison.Ordinal)) return true;

            // With no space in the name, LastIndexOf gives -1, so the whole name is the last word.
            string lastWord = name.Substring(name.LastIndexOf(' ') + 1).ToLowerInvariant();
            return JoiningWords.Contains(lastWord);
        }

        /// <summary>A word hyphenated at the end of a line is joined without the hyphen and
        /// without a space; anything else is joined with a single space.</summary>
        private static string JoinWrapped(string name, string rest)
        {
            string trimmed = name.TrimEnd();
            // The length check keeps the index two from the end in range. Only a hyphen after a
            // letter is dropped: "Elec-" + "trical" gives "Electrical", but "Level 2-" + "East"
            // gives "Level 2- East".
            if (trimmed.Length > 1
                && trimmed.EndsWith("-", StringComparison.Ordinal)
                && char.IsLetter(trimmed[trimmed.Length - 2]))
            {
                return trimmed.Substring(0, trimmed.Length - 1) + rest;
            }
            return trimmed + " " + rest;
        }

        /// <summary>
        /// Where a row has more cells than the table's columns, joins the extra cells after
        /// the first back into one name.
        /// </summary>
        private static void JoinSplitNames(PastedTable table)
        {
            if (table.Rows.Count == 0) return;

            // The table's own width: the header's cell count, or else the most common
            // cell count, the smaller on a tie.
            int proposed = table.HeaderDetected
                ? table.Rows[0].Cells.Count
                : table.Rows.GroupBy(r => r.Cells.Count).OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key).First().Key;
            // A table under two columns has no name column to join into.
            if (proposed < 2) return;

            // The header row is skipped because its own cell count is the width.
            foreach (PastedRow row in table.HeaderDetected ? table.Rows.Skip(1) : table.Rows)
            {
                // With a width of 3, "A-101  Ground  Floor Plan  X" has 4 cells, so extra is 1.
                // Cells 1 and 2 become "Ground Floor Plan", and the row ends with 3 cells.
                int extra = row.Cells.Count - proposed;
                if (extra <= 0) continue;

                string merged = string.Join(" ", row.Cells.Skip(1).Take(extra + 1)
                    .Where(c => c.Length > 0));
                row.Cells.RemoveRange(1, extra + 1);
                row.Cells.Insert(1, merged);
                table.JoinedNameLines.Add(row.Line);
            }
        }

        /// <summary>
        /// Splits the text into records: a double quote at the start of a cell opens a cell
        /// that runs to the closing one, and a line feed inside it stays inside the record.
        /// </summary>
        /// <remarks>
        /// Each record is returned with the line number it began on.
        /// </remarks>
        private static List<Tuple<int, string>> SplitRecords(string s)
        {
            List<Tuple<int, string>> lines = new List<Tuple<int, string>>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;
            // lineNumber counts every line feed, including ones inside quotes, so later records
            // keep their true line numbers.
            int lineNumber = 1;
            int lineStart = 1;

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];

                // Quotes are kept in the record, a doubled one as both characters, so SplitQuoted
                // can later read the cell boundaries and the escaped quotes.
                if (c == '"')
                {
                    if (inQuotes)
                    {
                        if (i + 1 < s.Length && s[i + 1] == '"')
                        {
                            current.Append("\"\"");
                            i++;
                            continue;
                        }
                        else inQuotes = false;
                    }
                    // Only at the start of a cell: a mid-cell quote is a quote.
                    else if (current.Length == 0 || current[current.Length - 1] == '\t' || current[current.Length - 1] == ',')
                    {
                        // The separator is not known yet, so both a tab and a comma count as the
                        // start of a cell.
                        inQuotes = true;
                    }
                    current.Append(c);
                    continue;
                }

                if (c == '\n')
                {
                    lineNumber += 1;
                    // A line feed inside an open quote stays in the record as part of the cell.
                    if (!inQuotes)
                    {
                        lines.Add(Tuple.Create(lineStart, current.ToString()));
                        current.Clear();
                        lineStart = lineNumber;
                        continue;
                    }
                }

                current.Append(c);
            }

            // Empty input still gives one empty record, and text after the last line feed becomes
            // a record of its own.
            if (current.Length > 0 || lines.Count == 0) lines.Add(Tuple.Create(lineStart, current.ToString()));

            // A file that ends with a line break has finished, not started another line.
            if (lines.Count > 1 && lines[lines.Count - 1].Item2.Length == 0 && s.EndsWith("\n", StringComparison.Ordinal))
            {
                // Given "a\n\n", the empty record between the two breaks is dropped, so that
                // trailing blank line is not counted in BlankLines.
                lines.RemoveAt(lines.Count - 1);
            }

            return lines;
        }

        /// <summary>
        /// Chooses how every line of the paste is split, looking at all of them at once.
        /// </summary>
        /// <remarks>
        /// The order matters: a tab on any line, then a gap of two or more spaces on every
        /// line, then a comma on every line unless most commas sit inside names, and
        /// finally the first space.
        /// </remarks>
        private static PasteSeparator PickSeparator(List<string> lines)
        {
            // With no content there is nothing to judge; Tab is returned.
            if (lines.Count == 0) return PasteSeparator.Tab;

            // One tab on any line decides it, even if other lines have none.
            if (lines.Any(l => l.IndexOf('\t') >= 0)) return PasteSeparator.Tab;

            // Every trimmed line must hold a gap of two spaces; a single line without one rules
            // this out.
            if (lines.All(l => l.Trim().Contains("  "))) return PasteSeparator.TwoSpaces;

            // A comma has to be asked whether it is inside a name.
            if (lines.All(l => SplitQuoted(l, ',').Count > 1) && !CommaInsideNames(lines)) return PasteSeparator.Comma;

            // The fallback splits each line into at most two cells: the first word and the rest.
            return PasteSeparator.FirstSpace;
        }

        private static bool CommaInsideNames(List<string> lines)
        {
            int names = 0;
            foreach (string line in lines)
            {
                string row = line.Trim();
                int gap = 0;
                while (gap < row.Length && !char.IsWhiteSpace(row[gap])) gap += 1;
                string name = SplitQuoted(row, ',')[0].Trim();
                // A line counts only if a space follows its first word, that word passes
                // LooksLikeNumber, and the text before the first comma passes HasWordsAfterSpace.
                if (gap < row.Length && SheetSetNames.LooksLikeNumber(row.Substring(0, gap))
                    && SheetSetNames.HasWordsAfterSpace(name)) names += 1;
            }
            // A strict majority is needed: 3 of 5 lines is enough, 2 of 4 is not.
            return names * 2 > lines.Count;
        }

        private static List<string> Split(string record, PasteSeparator separator)
        {
            switch (separator)
            {
                case PasteSeparator.Tab:
                    return SplitQuoted(record, '\t');
                case PasteSeparator.Comma:
                    return SplitQuoted(record, ',');
                case PasteSeparator.TwoSpaces:
                    // Single spaces stay inside cells; only runs of two or more split. No tab can
                    // be present here, since any tab would have picked Tab.
                    return System.Text.RegularExpressions.Regex.Split(record.Trim(), @" {2,}").ToList();
                default:
                    return SplitFirstSpace(record);
            }
        }

        /// <summary>
        /// A double quote at the start of a cell opens one; a separator inside it is the
        /// cell's own, and two quotes together are one quote character.
        /// </summary>
        internal static List<string> SplitQuoted(string record, char separator)
        {
            List<string> cells = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;

            // Only at the start of the cell: a mid-cell quote is a quote.
            bool cellStarted = false;

            for (int i = 0; i < record.Length; i++)
            {
                char c = record[i];

                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < record.Length && record[i + 1] == '"')
                        {
                            current.Append('"');
                            i++;
                        }
                        else inQuotes = false;
                        continue;
                    }
                    current.Append(c);
                    continue;
                }

                // Whitespace before an opening quote is discarded. Text after the closing quote is
                // appended to the same cell, so "A" B reads as A B.
                if (c == '"' && current.ToString().Trim().Length == 0 && !cellStarted)
                {
                    current.Clear();
                    inQuotes = true;
                    cellStarted = true;
                    continue;
                }

                if (c == separator)
                {
                    cells.Add(current.ToString());
                    current.Clear();
                    cellStarted = false;
                    continue;
                }

                current.Append(c);
            }

            // There is always one more cell than unquoted separators, so "" gives one empty cell.
            // PickSeparator's Count > 1 test relies on this.
            cells.Add(current.ToString());
            return cells;
        }

        private static List<string> SplitFirstSpace(string record)
        {
            string trimmed = record.Trim();

            int space = 0;
            while (space < trimmed.Length && !char.IsWhiteSpace(trimmed[space])) space += 1;

            // No space at all: one cell.
            if (space >= trimmed.Length) return new List<string> { trimmed };

            // A dash, colon or bar leading the name is removed only when whitespace follows it:
            // "A-101 - Plan" gives "Plan", but ":Plan" is kept as is.
            string name = System.Text.RegularExpressions.Regex.Replace(
                trimmed.Substring(space).Trim(), @"^[-–—:|]\s+", string.Empty);
            // Trailing colons come off the number, so "A-101: Plan" splits into "A-101" and
            // "Plan".
            return new List<string> { trimmed.Substring(0, space).TrimEnd(':'), name };
        }

        private static readonly string[] HeaderWords =
        {
            "number", "no.", "no", "num", "#", "name", "title", "sheet", "drawing", "dwg", "description"
        };

        /// <summary>
        /// A header row is one whose cells are column names.
        /// </summary>
        /// <remarks>
        /// The second case is a first row with no digits in its first cell, where every row
        /// after it has digits in its first cell.
        /// </remarks>
        private static bool LooksLikeHeader(List<PastedRow> rows)
        {
            bool Word(string s)
            {
                // Only whole words match: "sheet number" matches through " number", but "numbers"
                // does not.
                return HeaderWords.Any(w => s == w || s.StartsWith(w + " ", StringComparison.Ordinal)
                    || s.EndsWith(" " + w, StringComparison.Ordinal)
                    || s.Contains(" " + w + " "));
            }

            if (rows.Count == 0) return false;
            PastedRow first = rows[0];
            string c0 = first.Cell(0).ToLowerInvariant();
            string c1 = first.Cell(1).ToLowerInvariant();
            // "No." over "Title" counts as a header, as does a header word over an empty cell.
            if (Word(c0) && (c1.Length == 0 || Word(c1) || !c0.Any(char.IsDigit))) return true;
            return rows.Count > 1 && !c0.Any(char.IsDigit) && rows.Skip(1).All(r => r.Cell(0).Any(char.IsDigit));
        }

    }

}
