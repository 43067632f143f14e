using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Reports
{
    /// <summary>How a column's cells are written to .xlsx, and hence how Excel reads and aligns them.</summary>
    public enum ColumnKind
    {
        /// <summary>Plain text.</summary>
        Text,
        /// <summary>A whole number — counts.</summary>
        Integer,
        /// <summary>A decimal figure — ratios, metres, minutes.</summary>
        Number
    }

    /// <summary>A column's header and how its cells are written to the report.</summary>
    public sealed class ReportColumn
    {
        /// <summary>Creates a column from its heading, kind and width.</summary>
        public ReportColumn(string header, ColumnKind kind = ColumnKind.Text, double width = 16)
        {
            // A null header throws. An empty one is allowed.
            Header = header ?? throw new ArgumentNullException(nameof(header));
            Kind = kind;
            Width = width;
        }
        /// <summary>The column heading.</summary>
        public string Header { get; }
        /// <summary>
        /// Text, Integer or Number. This only affects the .xlsx cell type, not the CSV.
        /// </summary>
        public ColumnKind Kind { get; }
        /// <summary>Width in character units.</summary>
        public double Width { get; }
    }

    /// <summary>One section of a report: a column set and the rows under it.</summary>
    public sealed class ReportTable
    {
        public ReportTable(string name, IEnumerable<ReportColumn> columns)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            // The columns are copied once, so a later change to the caller's sequence does not
            // change the table. An empty set throws.
            Columns = (columns ?? throw new ArgumentNullException(nameof(columns))).ToList();
            if (Columns.Count == 0) throw new ArgumentException("A report table needs at least one column.", nameof(columns));
        }

        /// <summary>The display name of the table.</summary>
        public string Name { get; }

        /// <summary>
        /// Fixed at construction. Every row is checked against this count.
        /// </summary>
        public IReadOnlyList<ReportColumn> Columns { get; }

        private readonly List<object[]> _rows = new List<object[]>();

        /// <summary>The rows added so far, one value per column.</summary>
        public IReadOnlyList<object[]> Rows => _rows;

        /// <summary>Appends one row; it must carry one value per column.</summary>
        public void Add(params object[] values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            // Rows must match the column count exactly. The array is stored as given, so a later
            // change to it shows in the row.
            if (values.Length != Columns.Count)
                throw new ArgumentException($"Expected {Columns.Count} values, got {values.Length}.", nameof(values));
            _rows.Add(values);
        }
    }

    /// <summary>
    /// What a tool wants to show: a summary and any number of row tables.
    /// The panel renders it, and it flattens to CSV on export — the same object, not two.
    /// </summary>
    public sealed class ReportDocument
    {
        /// <summary>Starts a report for the named tool.</summary>
        public ReportDocument(string toolName)
        {
            // The tool name is required.
            ToolName = toolName ?? throw new ArgumentNullException(nameof(toolName));
        }

        public string ToolName { get; }

        /// <summary>
        /// Label/value pairs shown above the tables and written first on export.
        /// </summary>
        public List<KeyValuePair<string, string>> Summary { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The list order is the order tables are shown and exported in.
        /// </summary>
        public List<ReportTable> Tables { get; } = new List<ReportTable>();

        /// <summary>Adds a summary line; a missing value is kept as empty.</summary>
        public void AddSummary(string label, string value) => Summary.Add(new KeyValuePair<string, string>(label, value ?? string.Empty));
    }
}
