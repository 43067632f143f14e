using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Reports;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// One table as an .xlsx, written by the shared writer of the Revit side (RevitTools.Core.Reports):
    /// its heading row, then the rows, numbers as numbers and everything else as text.
    /// </summary>
    public static class SimpleXlsx
    {
        public static void Write(string path, string sheet, IReadOnlyList<string> headers, List<IReadOnlyList<object>> rows)
        {
            var table = new ReportTable(sheet, headers.Select(h => new ReportColumn(h, ColumnKind.Number, 18)));
            // A shorter row (a note under the table) leaves the rest of its cells empty.
            foreach (IReadOnlyList<object> row in rows)
                table.Add(Enumerable.Range(0, headers.Count).Select(i => i < row.Count ? row[i] : null).ToArray());
            var report = new ReportDocument(sheet);
            report.Tables.Add(table);
            XlsxReportWriter.Write(report, path);
        }
    }
}
