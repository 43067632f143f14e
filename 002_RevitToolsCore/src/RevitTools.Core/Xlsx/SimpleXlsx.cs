using System.IO.Compression;

namespace RevitTools.Core.Xlsx;

/// <summary>
/// A sheet as listed in a workbook: its name, its part and whether it is hidden.
/// </summary>
public sealed class XlsxSheetInfo
{
    internal XlsxSheetInfo(string name, string part, bool hidden)
    {
        Name = name;
        Part = part;
        Hidden = hidden;
    }

    public string Name { get; }
    internal string Part { get; }
    public bool Hidden { get; }
}

/// <summary>
/// A merged range; both ends are inclusive in every check.
/// </summary>
public sealed class XlsxMerge
{
    internal XlsxMerge(int firstRow, int firstColumn, int lastRow, int lastColumn)
    {
        FirstRow = firstRow;
        FirstColumn = firstColumn;
        LastRow = lastRow;
        LastColumn = lastColumn;
    }

    public int FirstRow { get; }
    public int FirstColumn { get; }
    public int LastRow { get; }
    public int LastColumn { get; }

    public bool Contains(int row, int column)
        => row >= FirstRow && row <= LastRow && column >= FirstColumn && column <= LastColumn;
}

/// <summary>
/// One sheet of a workbook: its cells, hidden rows and the ranges that were merged.
/// </summary>
public sealed class XlsxSheet
{
    private readonly System.Collections.Generic.Dictionary<long, string> _cells;
    private readonly System.Collections.Generic.HashSet<int> _hiddenRows;

    /// <summary>
    /// The collections are kept as given, not copied, and Merges exposes the same list read-only.
    /// </summary>
    internal XlsxSheet(string name, System.Collections.Generic.Dictionary<long, string> cells, System.Collections.Generic.HashSet<int> hiddenRows,
        System.Collections.Generic.List<XlsxMerge> merges, int maxRow, int maxColumn)
    {
        Name = name;
        _cells = cells;
        _hiddenRows = hiddenRows;
        Merges = merges;
        MaxRow = maxRow;
        MaxColumn = maxColumn;
    }

    public string Name { get; }
    public int MaxRow { get; }
    public int MaxColumn { get; }
    public System.Collections.Generic.IReadOnlyList<XlsxMerge> Merges { get; }

    /// <summary>The cell's text. Empty when the cell is not there.</summary>
    public string Text(int row, int column)
        => _cells.TryGetValue(Key(row, column), out string? text) ? text : string.Empty;

    /// <summary>Whether a row is marked hidden.</summary>
    public bool IsRowHidden(int row) => _hiddenRows.Contains(row);

    /// <summary>
    /// Row in the high bits, column in the low 16, which holds every column up to 16384: row 3,
    /// column 2 gives 196610.
    /// </summary>
    internal static long Key(int row, int column) => ((long)row << 16) | (uint)column;
}
