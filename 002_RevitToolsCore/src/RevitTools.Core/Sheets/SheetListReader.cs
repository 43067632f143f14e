using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Xlsx;

namespace RevitTools.Core.Sheets
{
    /// <summary>One row of the sheet list as it was read, before any Revit work.</summary>
    public sealed class SheetListRow
    {
        /// <summary>The line or row the entry was read from.</summary>
        public int Line { get; set; }

        /// <summary>The row's own line in the original source, when known.</summary>
        public int SourceLine { get; set; }

        /// <summary>The line the list is shown by: <see cref="SourceLine"/> when set, else <see cref="Line"/>.</summary>
        public int ShownLine => SourceLine > 0 ? SourceLine : Line;

        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string TitleBlock { get; set; } = string.Empty;

        /// <summary>The extra columns' values, with the header they sat under.</summary>
        public List<KeyValuePair<string, string>> Extras { get; } = new List<KeyValuePair<string, string>>();
    }

    /// <summary>The sheet list as read, plus what the reader noticed about it.</summary>
    public sealed class SheetListSource
    {
        public List<SheetListRow> Rows { get; } = new List<SheetListRow>();
        public List<string> Notes { get; } = new List<string>();
    }

    /// <summary>
    /// Reads the pasted table or the spreadsheet's Sheet list tab into rows.
    ///
    /// The row shape comes from the header names rather than from position when there is a
    /// header row; without one, a list with number and name the other way round is guessed for.
    /// </summary>
    public static class SheetListReader
    {
        /// <summary>
        /// Reads pasted rows into sheet rows. When no mapping is given, one is guessed from the
        /// header cells, or from the column count alone when there is no header row.
        /// </summary>
        public static SheetListSource FromPaste(PastedTable table, bool skipFirstRow, SheetColumnMapping mapping = null)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            var result = new SheetListSource();
            // Headers exist only when the first row is skipped and there is one. Null here makes
            // the guess go by position and allows the swap check below.
            var headers = skipFirstRow && table.Rows.Count > 0 ? table.Rows[0].Cells : null;
            var map = mapping ?? SheetColumnMapping.Guess(headers, table.ColumnCount);
            var rest = table.Rows.Skip(skipFirstRow ? 1 : 0).ToList();

            // Without a header row or a chosen mapping, swap number and name when the rows
            // read that way round.
            if (mapping == null && headers == null && LooksSwapped(rest, map))
            {
                // Only a guessed mapping is swapped. The condition requires mapping to be null, so
                // a mapping the caller passed in is never changed.
                var t = map.Number; map.Number = map.Name; map.Name = t;
                result.Notes.Add("The first column has no digits and the second looks like sheet numbers, so the columns were swapped: number from column 2, name from column 1. Check the preview.");
            }

            foreach (var r in rest)
            {
                result.Rows.Add(Row(r.Line, r.Cell, map));
            }

            if (skipFirstRow && table.Rows.Count > 0)
            {
                result.Notes.Add("First row skipped as a header (line " + table.Rows[0].Line + ").");
            }
            if (table.BlankLines > 0)
            {
                result.Notes.Add(table.BlankLines + " blank line" + (table.BlankLines == 1 ? string.Empty : "s") + " skipped.");
            }
            if (table.JoinedNameLines.Count > 0)
            {
                result.Notes.Add(Count(table.JoinedNameLines.Count, "name") + " had a double space inside, read as one name (" + Lines(table.JoinedNameLines) + "). Check the preview.");
            }
            if (table.WrappedLines.Count > 0)
            {
                result.Notes.Add(Count(table.WrappedLines.Count, "title") + " wrapped onto the next line and " + (table.WrappedLines.Count == 1 ? "was" : "were") + " joined to the name above (" + Lines(table.WrappedLines) + "). Check the preview.");
            }
            // With a header row the extra columns are named and kept through the mapping's extras.
            // Without one, nothing says which parameter they fill.
            if (headers == null && table.ColumnCount > 3)
            {
                result.Notes.Add("Columns after the third are ignored without a header row naming their parameters.");
            }
            return result;
        }

        private static string Count(int n, string noun)
        {
            return n + " " + noun + (n == 1 ? string.Empty : "s");
        }

        private static string Lines(List<int> lines)
        {
            return (lines.Count == 1 ? "line " : "lines ") + string.Join(", ", lines);
        }

        /// <summary>The Sheet list tab's headers, trimmed, with trailing empty ones dropped.</summary>
        public static List<string> Headers(XlsxSheet sheet, int headerRow)
        {
            var cells = new List<string>();
            // Spreadsheet columns are counted from 1 here. Mapping indexes are counted from 0, as
            // the c + 1 in FromSheet shows.
            for (int c = 1; c <= sheet.MaxColumn; c++)
            {
                cells.Add(sheet.Text(headerRow, c).Trim());
            }
            // Only trailing blanks are dropped. Blank headers in the middle stay, so each header's
            // position still matches its column.
            while (cells.Count > 0 && cells[cells.Count - 1].Length == 0)
            {
                cells.RemoveAt(cells.Count - 1);
            }
            return cells;
        }

        public static SheetListSource FromSheet(XlsxSheet sheet, int headerRow, SheetColumnMapping mapping)
        {
            if (sheet == null)
            {
                throw new ArgumentNullException("sheet");
            }
            if (mapping == null)
            {
                throw new ArgumentNullException("mapping");
            }
            var result = new SheetListSource();

            int hidden = 0, empty = 0;
            for (int r = headerRow + 1; r <= sheet.MaxRow; r++)
            {
                if (sheet.IsRowHidden(r))
                {
                    hidden++;
                    continue;
                }
                // Shifts the zero-based mapping index onto the sheet's one-based columns. Cell
                // text is trimmed before any test.
                string Cell(int c) { return sheet.Text(r, c + 1).Trim(); }
                // A row is skipped only when both number and name are blank. A row with just one
                // of them still goes through, so its problem can be reported later.
                if (Cell(mapping.Number).Length == 0 && Cell(mapping.Name).Length == 0)
                {
                    empty++;
                    continue;
                }
                // The spreadsheet row number becomes the row's Line.
                result.Rows.Add(Row(r, Cell, mapping));
            }
            if (hidden > 0)
            {
                result.Notes.Add(hidden + " hidden row" + (hidden == 1 ? string.Empty : "s") + " skipped.");
            }
            if (empty > 0)
            {
                result.Notes.Add(empty + " row" + (empty == 1 ? string.Empty : "s") + " with no number and no name skipped.");
            }
            return result;
        }

        private static bool LooksSwapped(List<PastedRow> rows, SheetColumnMapping map)
        {
            return LooksSwapped((IReadOnlyList<PastedRow>)rows, map.Number, map.Name);
        }

        /// <summary>The same guess on explicit column indexes: true when more than half the rows
        /// have no digit in the number column and a sheet number in the name column.</summary>
        internal static bool LooksSwapped(IReadOnlyList<PastedRow> rows, int number, int name)
        {
            if (rows.Count == 0)
            {
                return false;
            }
            int n = rows.Count(r => !r.Cell(number).Any(char.IsDigit) && SheetNaming.LooksLikeNumber(r.Cell(name)));
            // Needs a strict majority: 3 of 5 rows swaps, but 2 of 4 does not.
            return n * 2 > rows.Count;
        }

        private static SheetListRow Row(int line, Func<int, string> cell, SheetColumnMapping map)
        {
            var row = new SheetListRow
            {
                Line = line,
                Number = cell(map.Number),
                Name = cell(map.Name),
                TitleBlock = map.TitleBlock >= 0 ? cell(map.TitleBlock) : string.Empty
            };
            foreach (var e in map.Extras)
            {
                // Extras map a column index (Key) to its header (Value). The row stores the header
                // paired with that column's cell.
                row.Extras.Add(new KeyValuePair<string, string>(e.Value, cell(e.Key)));
            }
            return row;
        }
    }
}
