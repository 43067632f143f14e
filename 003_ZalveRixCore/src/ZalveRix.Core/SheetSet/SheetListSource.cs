using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.SheetSet
{
    /// <summary>
    /// The single shape a sheet list takes on the way in, whether it arrived pasted into
    /// a dialog or chosen as a file.
    /// </summary>
    public sealed class SheetListSource
    {
        public List<SheetListRow> Rows { get; } = new List<SheetListRow>();

        /// <summary>Everything that is not a row: what was skipped, swapped or joined and
        /// why, for the user to see and correct.</summary>
        public List<string> Notes { get; } = new List<string>();
    }

    /// <summary>
    /// One row of a sheet list as the source gave it.
    /// </summary>
    public sealed class SheetListRow
    {
        /// <summary>The row's line in what was pasted, or its row number in a worksheet.</summary>
        public int Line { get; set; }

        /// <summary>The row's 1-based line in the source document, zero where the source
        /// carries none.</summary>
        public int SourceLine { get; set; }

        /// <summary>
        /// The line a report shows a row at: the source's own where the source
        /// carries one, otherwise <see cref="Line"/>.
        /// </summary>
        public int ShownLine { get { return SourceLine > 0 ? SourceLine : Line; } }

        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        /// <summary>The sheet's title-block value, empty where the source has no such column.</summary>
        public string TitleBlock { get; set; } = string.Empty;

        /// <summary>The other columns a source carried, each with the header it arrived under.</summary>
        public List<KeyValuePair<string, string>> Extras { get; } = new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// Building a sheet list's rows out of what the source gave them.
    /// </summary>
    public static class SheetListReader
    {
        public static SheetListSource FromPaste(PastedTable table, bool skipFirstRow, SheetColumnMapping mapping = null)
        {
            if (table == null) throw new ArgumentNullException("table");

            SheetListSource result = new SheetListSource();

            // The header exists only when the first row is skipped; Guess with no header maps by
            // position.
            List<string> header = skipFirstRow && table.Rows.Count > 0 ? table.Rows[0].Cells : null;
            SheetColumnMapping map = mapping ?? SheetColumnMapping.Guess(header, table.ColumnCount);

            List<PastedRow> rows = table.Rows.Skip(skipFirstRow ? 1 : 0).ToList();

            // A name and a drawing number in the wrong columns is decided from the text
            // itself, since a paste without a header has no column names.
            if (mapping == null && header == null && LooksSwapped(rows, map))
            {
                // Swapping happens only when no mapping was passed in, so map here is always the
                // fresh Guess result and never the caller's.
                int number = map.Number;
                map.Number = map.Name;
                map.Name = number;
                result.Notes.Add("The first column has no digits and the second looks like sheet numbers, "
                    + "so the columns were swapped: number from column 2, name from column 1. Check the preview.");
            }

            // PastedRow.Cell gives an empty string for a missing column, so short rows read as
            // empty fields.
            foreach (PastedRow row in rows) result.Rows.Add(Row(row.Line, row.Cell, map));

            if (skipFirstRow && table.Rows.Count > 0)
            {
                result.Notes.Add("First row skipped as a header (line " + table.Rows[0].Line + ").");
            }
            if (table.BlankLines > 0)
            {
                result.Notes.Add(table.BlankLines + " blank line" + (table.BlankLines == 1 ? "" : "s") + " skipped.");
            }
            if (table.JoinedNameLines.Count > 0)
            {
                result.Notes.Add(Count(table.JoinedNameLines.Count, "name") + " had a double space inside, read as one name ("
                    + Lines(table.JoinedNameLines) + "). Check the preview.");
            }
            if (table.WrappedLines.Count > 0)
            {
                result.Notes.Add(Count(table.WrappedLines.Count, "title") + " wrapped onto the next line and "
                    + (table.WrappedLines.Count == 1 ? "was" : "were") + " joined to the name above ("
                    + Lines(table.WrappedLines) + "). Check the preview.");
            }

            // Without a header row, columns past the third have nothing naming them.
            if (header == null && table.ColumnCount > 3)
            {
                // Guess without headers maps only columns 0 to 2 and adds no extras.
                result.Notes.Add("Columns after the third are ignored without a header row naming their parameters.");
            }

            return result;
        }

        private static string Count(int n, string noun)
        {
            return n + " " + noun + (n == 1 ? "" : "s");
        }

        private static string Lines(List<int> lines)
        {
            return (lines.Count == 1 ? "line " : "lines ") + string.Join(", ", lines);
        }

        /// <summary>
        /// The worksheet's header row, trimmed, with trailing blank cells dropped.
        /// </summary>
        public static List<string> Headers(Xlsx.XlsxSheet sheet, int headerRow)
        {
            List<string> headers = new List<string>();
            // Worksheet columns are 1-based, while the list is 0-based: index i holds column i +
            // 1.
            for (int c = 1; c <= sheet.MaxColumn; c += 1)
            {
                headers.Add(sheet.Text(headerRow, c).Trim());
            }
            while (headers.Count > 0 && headers[headers.Count - 1].Length == 0)
                headers.RemoveAt(headers.Count - 1);
            return headers;
        }

        public static SheetListSource FromSheet(Xlsx.XlsxSheet sheet,
            int headerRow, SheetColumnMapping mapping)
        {
            if (sheet == null) throw new ArgumentNullException("sheet");
            if (mapping == null) throw new ArgumentNullException("mapping");

            SheetListSource result = new SheetListSource();

            int hidden = 0;
            int empty = 0;
            // Only rows below the header row are read.
            for (int row = headerRow + 1; row <= sheet.MaxRow; row += 1)
            {
                if (sheet.IsRowHidden(row))
                {
                    hidden += 1;
                    continue;
                }

                // Mapping indices are 0-based, so one is added to reach the worksheet column.
                string Cell(int c) { return sheet.Text(row, c + 1).Trim(); }
                // A row is skipped only if both number and name are blank; the title block and
                // extras are not checked.
                if (Cell(mapping.Number).Length == 0 && Cell(mapping.Name).Length == 0)
                {
                    empty += 1;
                    continue;
                }

                // Line is the worksheet row number.
                result.Rows.Add(Row(row, Cell, mapping));
            }

            if (hidden > 0)
            {
                result.Notes.Add(hidden + " hidden row" + (hidden == 1 ? "" : "s")
                    + " skipped.");
            }
            if (empty > 0)
            {
                result.Notes.Add(empty + " row" + (empty == 1 ? "" : "s")
                    + " with no number and no name skipped.");
            }

            return result;
        }

        private static bool LooksSwapped(List<PastedRow> rows, SheetColumnMapping map)
        {
            return LooksSwapped(rows, map.Number, map.Name);
        }

        /// <summary>
        /// Whether the number and name columns look exchanged in the data itself: more than
        /// half the rows have no digits in the number column and a sheet-number shape in the
        /// name column.
        /// </summary>
        internal static bool LooksSwapped(IReadOnlyList<PastedRow> rows, int number, int name)
        {
            // No rows means no evidence, so the result is false.
            if (rows.Count == 0) return false;

            int WrongWay(PastedRow r)
            {
                return !r.Cell(number).Any(char.IsDigit) && SheetSetNames.LooksLikeNumber(r.Cell(name)) ? 1 : 0;
            }

            // A strict majority is needed: 3 wrong-way rows of 5 is enough, 2 of 4 is not.
            return rows.Count(r => WrongWay(r) == 1) * 2 > rows.Count;
        }

        private static SheetListRow Row(int line, Func<int, string> cell, SheetColumnMapping map)
        {
            // SourceLine is left at zero here, so ShownLine falls back to Line.
            SheetListRow row = new SheetListRow
            {
                Line = line,
                Number = cell(map.Number),
                Name = cell(map.Name),
                TitleBlock = map.TitleBlock >= 0 ? cell(map.TitleBlock) : string.Empty,
            };

            foreach (KeyValuePair<int, string> extra in map.Extras)
            {
                row.Extras.Add(new KeyValuePair<string, string>(extra.Value, cell(extra.Key)));
            }

            return row;
        }
    }
}
