/*
 * Writes an .xlsx package by hand. Each sheet's XML is built first, then the parts are zipped
 * inside SafeFiles.WriteAtomic. The position of a sheet in the list fixes its part name
 * sheetN.xml, its sheetId and its relationship id rIdN. The content types, the workbook and the
 * workbook relationships all number from 1 in that one order, so they must change together. Text
 * goes in inline strings, so there is no shared-string part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using RevitTools.Core.Xlsx;

namespace RevitTools.Core.Reports
{
    /// <summary>
    /// .xlsx export of a report: a Summary sheet, then one sheet per table with its heading row. Integer and
    /// Number columns are written as numbers where the value is one, everything else as text.
    /// </summary>
    public static class XlsxReportWriter
    {
        /// <summary>
        /// SpreadsheetML elements must be in this namespace for the workbook and sheet parts to be
        /// read.
        /// </summary>
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        /// <summary>Writes the workbook atomically, like <see cref="CsvReportWriter.Write"/>.</summary>
        public static void Write(ReportDocument report, string path)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            // Summary is always sheet 1 and has two Text columns, so its values are written as
            // text even when they are numbers.
            var sheets = new List<(string Name, XDocument Xml)>
            {
                ("Summary", Sheet(new[] { new ReportColumn("Item", ColumnKind.Text, 30), new ReportColumn("Value", ColumnKind.Text, 60) },
                    report.Summary.Select(p => new object[] { p.Key, p.Value })))
            };
            foreach (ReportTable table in report.Tables)
            {
                // Removes the characters a sheet name may not hold, then trims.
                string name = new string(table.Name.Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim();
                // An empty name becomes "Table". Names are cut to 28 characters, leaving room for
                // a suffix.
                name = name.Length == 0 ? "Table" : name.Substring(0, Math.Min(name.Length, 28));
                // Names clash without regard to case. The suffix is added to the name already
                // changed, so three tables named "Data" become "Data", "Data 2" and "Data 2 3". A
                // table named "Summary" becomes "Summary 2".
                for (int n = 2; sheets.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); n++)
                    name = name.Substring(0, Math.Min(name.Length, 28)) + " " + n;
                sheets.Add((name, Sheet(table.Columns, table.Rows)));
            }
            // leaveOpen keeps the stream open when the archive is disposed at the end of this
            // lambda. Disposing writes the zip directory, and WriteAtomic still owns the stream.
            SafeFiles.WriteAtomic(path, stream =>
            {
                using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
                Part(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + string.Concat(sheets.Select((s, i) => "<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"))
                    + "</Types>");
                // The package root points to the workbook, which is the entry point for reading
                // the file.
                Part(zip, "_rels/.rels", Rels("http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", new[] { "xl/workbook.xml" }));
                // Each sheet's r:id is rId(i+1), which must match the relationship in
                // workbook.xml.rels below that points to sheet(i+1).xml.
                var book = new XElement(Main + "workbook", new XAttribute(XNamespace.Xmlns + "r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"),
                    new XElement(Main + "sheets", sheets.Select((s, i) => new XElement(Main + "sheet", new XAttribute("name", s.Name),
                        new XAttribute("sheetId", i + 1), new XAttribute(XName.Get("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"), "rId" + (i + 1))))));
                Part(zip, "xl/workbook.xml", new XDeclaration("1.0", "UTF-8", "yes") + Environment.NewLine + book);
                // Rels numbers its targets from rId1 in list order, which gives the pairing the
                // workbook entries expect.
                Part(zip, "xl/_rels/workbook.xml.rels", Rels("http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet",
                    sheets.Select((s, i) => "worksheets/sheet" + (i + 1) + ".xml")));
                for (int i = 0; i < sheets.Count; i++)
                    Part(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", sheets[i].Xml.Declaration + Environment.NewLine + sheets[i].Xml.Root);
            });
        }

        private static XDocument Sheet(IReadOnlyList<ReportColumn> columns, IEnumerable<object[]> rows)
        {
            // The header row goes in as row 1 with null columns, so headers are always text.
            var data = new XElement(Main + "sheetData", Row(1, columns.Select(c => (object)c.Header).ToArray(), null));
            int r = 1;
            // Data rows are numbered 2, 3 and on, after the header.
            foreach (object[] row in rows) data.Add(Row(++r, row, columns));
            return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new XElement(Main + "worksheet",
                new XElement(Main + "cols", columns.Select((c, i) => new XElement(Main + "col", new XAttribute("min", i + 1), new XAttribute("max", i + 1),
                    new XAttribute("width", c.Width.ToString(CultureInfo.InvariantCulture)), new XAttribute("customWidth", 1)))),
                data));
        }

        private static XElement Row(int r, object[] values, IReadOnlyList<ReportColumn> columns)
        {
            var row = new XElement(Main + "row", new XAttribute("r", r));
            for (int c = 0; c < values.Length; c++)
            {
                // A null value leaves out the cell only. Later values keep their own column
                // because the reference uses the index.
                if (values[c] == null) continue;
                var cell = new XElement(Main + "c", new XAttribute("r", CellRef.Name(r, c + 1)));
                // A number cell needs a non-Text column and a boxed numeric value, so the string
                // "12" in an Integer column stays text. A row needs no more values than there are
                // columns.
                bool number = columns != null && columns[c].Kind != ColumnKind.Text && values[c] is int or long or double or decimal or float;
                // The invariant culture writes 2.5 with a point, which a spreadsheet reads the
                // same in every locale.
                if (number) cell.Add(new XElement(Main + "v", Convert.ToString(values[c], CultureInfo.InvariantCulture)));
                else cell.Add(new XAttribute("t", "inlineStr"), new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"),
                    Convert.ToString(values[c], CultureInfo.InvariantCulture))));
                row.Add(cell);
            }
            return row;
        }

        private static string Rels(string type, IEnumerable<string> targets) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + string.Concat(targets.Select((t, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"" + type + "\" Target=\"" + t + "\"/>")) + "</Relationships>";

        /// <summary>
        /// Writes UTF-8 without a byte-order mark. The using closes the entry before the next is
        /// created, because a zip being created can have only one entry open for writing at a time.
        /// </summary>
        private static void Part(ZipArchive zip, string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(xml);
        }
    }
}
