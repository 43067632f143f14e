using System;
using System.Globalization;
using System.Linq;
using System.Text;
using RevitTools.Core.Xlsx;

namespace RevitTools.Core.Reports
{
    /// <summary>
    /// CSV/TXT export of a report: the summary block, a blank line, then every table with its
    /// own heading row. Values are the same ReportCell values the displayed grids use, so the
    /// export can never disagree with what was on screen.
    /// </summary>
    public static class CsvReportWriter
    {
        /// <summary>
        /// Escapes each field and writes table-driven rows. Separator: comma, the
        /// locale-neutral choice for a file people open in Excel (semicolon tracks Excel's
        /// regional setting, not this data). Values starting with <c>=</c> <c>+</c> <c>@</c> or
        /// <c>-</c> get a leading tick keeping Excel from reading a name or code as a formula:
        /// a failing value logged into the Message column
        /// could otherwise open as one. .txt is the same text under another extension.
        /// </summary>
        public static string ToText(ReportDocument report)
        {
            // A null report throws before anything is built.
            if (report == null) throw new ArgumentNullException(nameof(report));
            var sb = new StringBuilder();
            // Each summary line becomes three fields, with "Summary" first, so the block reads as
            // its own section.
            foreach (var pair in report.Summary)
                Line(sb, new object[] { "Summary", pair.Key, pair.Value });
            // The blank line is written even when there is no summary.
            sb.Append("\r\n");
            // When every table shares one set of columns, the heading row is written once and
            // each row carries the name of the table it came from.
            bool onePane = report.Tables.Count > 0 && report.Tables.All(
                t => t.Columns.Select(c => c.Header).SequenceEqual(
                    report.Tables[0].Columns.Select(c => c.Header)));
            // Tables count as one pane when their header texts match in order. Column kinds and
            // widths are not compared. With no tables this is false, and the other branch writes
            // nothing.
            if (onePane)
            {
                // The heading row gains a leading "Section" column, so each row can carry its
                // table name.
                Line(sb, new object[] { "Section" }.Concat(report.Tables[0].Columns.Select(c => (object)c.Header)).ToArray());
                foreach (ReportTable table in report.Tables)
                    foreach (object[] row in table.Rows)
                        Line(sb, new object[] { table.Name }.Concat(row).ToArray());
            }
            else
            {
                foreach (ReportTable table in report.Tables)
                {
                    Line(sb, new object[] { "Section", table.Name });
                    Line(sb, table.Columns.Select(c => (object)c.Header).ToArray());
                    foreach (object[] row in table.Rows)
                        Line(sb, row);
                    // A blank line after every table keeps the next Section row apart from this
                    // one's data.
                    sb.Append("\r\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the CSV/TXT export. UTF-8 <b>with one byte-order mark</b> so Excel does not
        /// guess the encoding and read accented characters in discipline and workset names as
        /// cp1252. Written atomically so a failed export cannot leave a half-written file where
        /// the last good one was.
        /// </summary>
        public static void Write(ReportDocument report, string path)
        {
            // The byte-order mark comes only from GetPreamble, once, ahead of the text bytes. The
            // whole file is in memory before the file is opened.
            byte[] text = new UTF8Encoding(true).GetPreamble()
                .Concat(new UTF8Encoding(false).GetBytes(ToText(report))).ToArray();
            SafeFiles.WriteAtomic(path, s => s.Write(text, 0, text.Length));
        }

        private static void Line(StringBuilder sb, object[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Field(values[i]));
            }
            // CRLF line ends, as CSV (RFC 4180) uses, also inside the summary gap and table
            // breaks.
            sb.Append("\r\n");
        }

        internal static string Field(object value)
        {
            if (value == null) return string.Empty;
            // Whole numbers are written invariantly and never get the tick or quotes, whatever
            // their sign.
            if (value is long l) return l.ToString(CultureInfo.InvariantCulture);
            if (value is int n) return n.ToString(CultureInfo.InvariantCulture);
            string s = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            // A '-' followed by a digit or a space is kept as written, so "-5" stays a number and
            // "- note" stays text. "-A1" gets the tick.
            if (s.Length > 0 && (s[0] == '=' || s[0] == '+' || s[0] == '@'
                || (s[0] == '-' && s.Length > 1 && !char.IsDigit(s[1]) && s[1] != ' ')))
                s = "'" + s;
            // Quoting comes after the tick, so "=a,b" becomes "\"'=a,b\"". Inner quotes are
            // doubled.
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                ? "\"" + s.Replace("\"", "\"\"") + "\""
                : s;
        }
    }
}
