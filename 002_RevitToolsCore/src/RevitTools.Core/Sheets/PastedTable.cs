using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Sheets
{
    /// <summary>One pasted line, cut into cells.</summary>
    public sealed class PastedRow
    {
        /// <summary>The line it came from, so a warning can say where.</summary>
        public int Line { get; set; }
        public List<string> Cells { get; set; } = new List<string>();

        /// <summary>One cell, or empty when the row is short.</summary>
        public string Cell(int column)
        {
            // A negative or too-large column gives empty, so short rows can be read without
            // checks.
            return column < 0 || column >= Cells.Count ? string.Empty : Cells[column];
        }
    }

    /// <summary>
    /// Sheets read off the clipboard, cut into cells and held in line order,
    /// with what was noticed on the way.
    /// </summary>
    public sealed class PastedTable
    {
        public List<PastedRow> Rows { get; } = new List<PastedRow>();
        public PasteSeparator Separator { get; set; }
        /// <summary>A first row that reads as headings rather than as a sheet.</summary>
        public bool HeaderDetected { get; set; }
        /// <summary>Lines that held nothing.</summary>
        public int BlankLines { get; set; }
        /// <summary>Lines whose extra cells were joined back into the sheet name.</summary>
        public List<int> JoinedNameLines { get; } = new List<int>();
        /// <summary>Lines taken as the second line of a name that ran over; the two are one sheet.</summary>
        public List<int> WrappedLines { get; } = new List<int>();
        public int ColumnCount
        {
            // The widest row, since rows can differ in width; 0 when there are no rows.
            get { return Rows.Count == 0 ? 0 : Rows.Max(r => r.Cells.Count); }
        }
    }

    /// <summary>
    /// Reads text pasted from a spreadsheet, a document or a plain list. A line
    /// break ends a record unless it is inside a quoted cell.
    ///
    /// Tabs split the cells when any line has one; then two or more spaces when
    /// every line has them; then commas when every line has one and they do not
    /// belong to the names. Otherwise the first space parts the number from the
    /// name.
    /// </summary>
    public static class PastedTableParser
    {
        /// <summary>
        /// Compared with the name's last word after lowercasing.
        /// </summary>
        private static readonly string[] JoiningWords =
            { "and", "or", "of", "for", "the", "to", "with", "at", "in", "on", "&" };
        /// <summary>
        /// Matched as whole lowercase words in the first two cells.
        /// </summary>
        private static readonly string[] HeaderWords =
            { "number", "no.", "no", "num", "#", "name", "title", "sheet", "drawing", "dwg", "description" };

        /// <summary>The table may be empty.</summary>
        public static PastedTable Parse(string text)
        {
            // "\r\n" goes first; replacing lone '\r' first would turn each Windows line end into
            // two breaks.
            var body = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            var table = new PastedTable();
            var records = SplitRecords(body);

            // What is left once blank lines are gone, in case the writer put them between records.
            var held = records.Where(l => l.Item2.Trim().Length > 0).ToList();
            // Picked from non-blank records only, so a blank line between records cannot fail the
            // "every line" tests.
            table.Separator = PickSeparator(held.Select(l => l.Item2).ToList());

            foreach (var pick in records)
            {
                var line = pick.Item1;
                var body2 = pick.Item2;
                if (body2.Trim().Length == 0) { table.BlankLines++; continue; }

                // Trailing empty cells are dropped, so a trailing tab does not widen the row.
                var cells = Split(body2, table.Separator).Select(c => c.Trim()).ToList();
                while (cells.Count > 0 && cells[cells.Count - 1].Length == 0) cells.RemoveAt(cells.Count - 1);
                if (cells.Count == 0 || cells.All(c => c.Length == 0)) { table.BlankLines++; continue; }

                // Only with FirstSpace, where a long name cannot spill into other cells. The first
                // row is never a continuation. Cells[1] exists because ContinuesName asks for
                // exactly two cells above.
                if (table.Separator == PasteSeparator.FirstSpace && table.Rows.Count > 0 &&
                    ContinuesName(table.Rows[table.Rows.Count - 1], cells))
                {
                    var above = table.Rows[table.Rows.Count - 1];
                    above.Cells[1] = JoinWrapped(above.Cells[1], string.Join(" ", cells.Where(c => c.Length > 0)));
                    table.WrappedLines.Add(line);
                    continue;
                }
                table.Rows.Add(new PastedRow { Line = line, Cells = cells });
            }

            // Checked after wrapped lines are joined, so a wrapped heading is seen as one row.
            table.HeaderDetected = LooksLikeHeader(table.Rows);

            // A name that held two spaces itself comes out wider than the table;
            // its extra cells are put back into the name.
            if (table.Separator == PasteSeparator.TwoSpaces) JoinSplitNames(table);
            return table;
        }

        /// <summary>
        /// A line that carried on from the one above it rather than stood on its own: the name above ends in a hyphen ("Quart-"), or in a joining word ("Ladder and"). The line above must hold a number and a name, and this line must not start with a number.
        /// </summary>
        private static bool ContinuesName(PastedRow above, List<string> cells)
        {
            // A line whose first cell holds a digit starts a new sheet.
            if (above.Cells.Count != 2 || cells.Count == 0 || cells[0].Any(char.IsDigit)) return false;
            if (!above.Cell(0).Any(char.IsDigit)) return false;
            var name = above.Cell(1).TrimEnd();
            if (name.Length == 0) return false;
            if (name.EndsWith("-", StringComparison.Ordinal)) return true;
            // With no space LastIndexOf is -1, so the whole name is taken; "Ladder and" gives
            // "and".
            var last = name.Substring(name.LastIndexOf(' ') + 1).ToLowerInvariant();
            return JoiningWords.Contains(last);
        }

        /// <summary>A hyphen after a letter goes and the word is joined ("Quart-" + "ers" = "Quarters"); anything else keeps a space between the two.</summary>
        private static string JoinWrapped(string name, string rest)
        {
            var above = name.TrimEnd();
            // A letter must come before the hyphen: "2-" + "B" gives "2- B", and a lone "-" keeps
            // the space.
            if (above.Length > 1 && above.EndsWith("-", StringComparison.Ordinal) && char.IsLetter(above[above.Length - 2]))
                return above.Substring(0, above.Length - 1) + rest;
            return above + " " + rest;
        }

        /// <summary>
        /// Puts cells that two spaces inside a name cut off back into that name.
        /// </summary>
        private static void JoinSplitNames(PastedTable table)
        {
            if (table.Rows.Count == 0) return;
            // The width of a sheet row: the header's, or else the commonest.
            var width = table.HeaderDetected
                ? table.Rows[0].Cells.Count
                : table.Rows.GroupBy(r => r.Cells.Count).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
            // Below 2 there is no name column to join into.
            if (width < 2) return;

            foreach (var row in table.Rows.Skip(table.HeaderDetected ? 1 : 0))
            {
                var extra = row.Cells.Count - width;
                if (extra <= 0) continue;
                // The name is taken to be the second cell. With width 3, [A101, Floor, Plan,
                // 1:100] has one extra and becomes [A101, Floor Plan, 1:100].
                var name = string.Join(" ", row.Cells.Skip(1).Take(extra + 1).Where(c => c.Length > 0));
                row.Cells.RemoveRange(1, extra + 1);
                row.Cells.Insert(1, name);
                table.JoinedNameLines.Add(row.Line);
            }
        }

        /// <summary>
        /// A record runs from one unquoted line break to the next. The line is
        /// remembered against the record rather than recounted, because a quoted
        /// break costs two lines.
        /// </summary>
        private static List<Tuple<int, string>> SplitRecords(string s)
        {
            var records = new List<Tuple<int, string>>();
            var record = new StringBuilder();
            bool quoted = false;
            int line = 1, start = 1;

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"')
                {
                    if (quoted)
                    {
                        // A doubled quote is kept as two characters; SplitQuoted turns it into one
                        // later.
                        if (i + 1 < s.Length && s[i + 1] == '"') { record.Append("\"\""); i++; continue; }
                        quoted = false;
                    }
                    else if (record.Length == 0 || record[record.Length - 1] == '\t' || record[record.Length - 1] == ',')
                    {
                        // Only at the start of a cell; a quote inside a name,
                        // such as a measurement, is kept as it is.
                        quoted = true;
                    }

                    // The quote stays in the record, because SplitQuoted needs it to see the
                    // quoted cell.
                    record.Append(c);
                    continue;
                }
                if (c == '\n')
                {
                    // Every break counts toward the line, even a quoted one, so the next record's
                    // start stays right.
                    line++;
                    if (!quoted) { records.Add(Tuple.Create(start, record.ToString())); record.Clear(); start = line; continue; }
                }
                record.Append(c);
            }
            // Empty input still gives one empty record, which is counted as a blank line.
            if (record.Length > 0 || records.Count == 0) records.Add(Tuple.Create(start, record.ToString()));

            // "a\n\n" ends with an empty record; dropping it keeps one final blank line out of the
            // count.
            if (records.Count > 1 && records[records.Count - 1].Item2.Length == 0 && s.EndsWith("\n", StringComparison.Ordinal))
                records.RemoveAt(records.Count - 1);
            return records;
        }

        private static PasteSeparator PickSeparator(List<string> lines)
        {
            // Nothing to read; the table comes out empty anyway.
            if (lines.Count == 0) return PasteSeparator.Tab;
            // A single tab anywhere is enough, while the other separators must be on every line.
            if (lines.Any(l => l.IndexOf('\t') >= 0)) return PasteSeparator.Tab;
            // Trimmed first, so spaces at the ends of a line do not count as two spaces.
            if (lines.All(l => l.Trim().Contains("  "))) return PasteSeparator.TwoSpaces;

            if (lines.All(l => SplitQuoted(l, ',').Count > 1) && !CommaInsideNames(lines)) return PasteSeparator.Comma;
            return PasteSeparator.FirstSpace;
        }

        /// <summary>
        /// Whether most lines start with a sheet number followed by words before
        /// their first comma, so the commas belong to the names.
        /// </summary>
        private static bool CommaInsideNames(List<string> lines)
        {
            var names = 0;
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                int gap = 0;
                while (gap < trimmed.Length && !char.IsWhiteSpace(trimmed[gap])) gap++;
                var name = SplitQuoted(trimmed, ',')[0].Trim();
                // gap < Length requires something after the number.
                if (gap < trimmed.Length && SheetNaming.LooksLikeNumber(trimmed.Substring(0, gap)) && SheetNaming.HasWordsAfterSpace(name)) names++;
            }
            // A strict majority: 2 of 4 lines is not enough.
            return names * 2 > lines.Count;
        }

        private static List<string> Split(string record, PasteSeparator separator)
        {
            switch (separator)
            {
                case PasteSeparator.Tab: return SplitQuoted(record, '\t');
                case PasteSeparator.Comma: return SplitQuoted(record, ',');
                case PasteSeparator.TwoSpaces:
                    {
                        // Runs of two or more spaces part cells; single spaces stay inside a cell.
                        var parts = Regex.Split(record.Trim(), " {2,}").ToList();
                        return parts;
                    }
                default:
                    {
                        // The first word is the number and the rest of the line
                        // is the name.
                        var line = record.Trim();
                        int gap = 0;
                        while (gap < line.Length && !char.IsWhiteSpace(line[gap])) gap++;
                        // A line of one word is a single cell.
                        if (gap >= line.Length) return new List<string> { line };

                        // A colon after the number goes, and so does a dash,
                        // colon or bar that starts the name.
                        var number = line.Substring(0, gap).TrimEnd(':');
                        // "A101 - Floor Plan" gives "Floor Plan". En and em dashes count, and the
                        // mark must be followed by white space, so "-Level" keeps its hyphen.
                        var name = Regex.Replace(line.Substring(gap).Trim(), "^[-\u2013\u2014:|]\\s+", string.Empty);
                        return new List<string> { number, name };
                    }
            }
        }

        /// <summary>
        /// Cells are separated by a separator that is not quoted, and a quoted cell
        /// keeps quotes and separators in it - "" is a quote. A quote that does not
        /// open the cell is kept as it is.
        /// </summary>
        internal static List<string> SplitQuoted(string record, char separator)
        {
            var cells = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false, opened = false;

            for (int i = 0; i < record.Length; i++)
            {
                char c = record[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        if (i + 1 < record.Length && record[i + 1] == '"') { cell.Append('"'); i++; }
                        else quoted = false;
                    }
                    else cell.Append(c);
                }
                else if (c == '"' && cell.ToString().Trim().Length == 0 && !opened) { cell.Clear(); quoted = true; opened = true; }
                else if (c == separator) { cells.Add(cell.ToString()); cell.Clear(); opened = false; }
                else cell.Append(c);
            }
            // The last cell is always added, so a trailing separator leaves an empty last cell and
            // an empty record gives one empty cell.
            cells.Add(cell.ToString());
            return cells;
        }

        /// <summary>A heading row: words like "Number" and "Name", or a row without digits over rows that all start with one.</summary>
        private static bool LooksLikeHeader(List<PastedRow> rows)
        {
            if (rows.Count == 0) return false;
            bool Word(string s) =>
                HeaderWords.Any(w => s == w || s.StartsWith(w + " ", StringComparison.Ordinal) || s.EndsWith(" " + w, StringComparison.Ordinal) || s.Contains(" " + w + " "));
            var first = rows[0];
            var a = first.Cell(0).ToLowerInvariant();
            var b = first.Cell(1).ToLowerInvariant();
            // A heading word first, with a second cell that is empty, also a heading word, or
            // follows a first cell without digits.
            if (Word(a) && (b.Length == 0 || Word(b) || !a.Any(char.IsDigit))) return true;

            // Otherwise a first row without digits over rows that all start with a digit.
            if (rows.Count > 1 && !a.Any(char.IsDigit) && rows.Skip(1).All(r => r.Cell(0).Any(char.IsDigit))) return true;
            return false;
        }
    }
}
