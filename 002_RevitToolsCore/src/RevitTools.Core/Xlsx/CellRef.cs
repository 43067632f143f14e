using System.Globalization;

namespace RevitTools.Core.Xlsx;

/// <summary>
/// Spreadsheet cell references in the A1 style: column letters then a 1-based
/// row number, <c>B3</c>.
/// </summary>
public static class CellRef
{
    /// <summary>
    /// The last column a worksheet has, XFD.
    /// </summary>
    private const int MaxColumn = 16384;

    /// <summary>The letters of a 1-based column number; <c>1 -> A</c>, <c>16384 -> XFD</c>.</summary>
    public static string ColumnName(int column)
    {
        if (column < 1 || column > MaxColumn)
            throw new System.ArgumentOutOfRangeException(nameof(column));
        var sb = new System.Text.StringBuilder();
        // Letters work as base 26 with no zero digit, so 1 is subtracted before each step: 27
        // gives digit 0 ('A') and n = 1, then 'A', so "AA".
        for (int n = column; n > 0; n = (n - 1) / 26)
        {
            int digit = (n - 1) % 26;
            sb.Insert(0, (char)('A' + digit));
        }
        return sb.ToString();
    }

    /// <summary>Row then column as typed: <c>CellRef.Name(3, 2)</c> is <c>B3</c>.</summary>
    public static string Name(int row, int column)
        => ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);

    /// <summary>The column number of a name like <c>AB</c>, or 0 when it is not one.</summary>
    public static int ColumnNumber(string letters)
    {
        if (string.IsNullOrEmpty(letters))
            return 0;
        int n = 0;
        // Only A to Z pass after upper-casing; any other letter gives 0.
        string s = letters.Trim();
        for (int i = 0; i < s.Length; i++)
        {
            char c = char.ToUpperInvariant(s[i]);
            if (c < 'A' || c > 'Z')
                return 0;
            n = n * 26 + (c - 'A' + 1);
            // Checked after each letter so long input cannot overflow; "XFE" gives 0.
            if (n > MaxColumn)
                return 0;
        }
        return n;
    }

    /// <summary>Reads <c>B3</c> or <c>$B$3</c> into its 1-based row and column.</summary>
    public static bool TryParse(string? text, out int row, out int column)
    {
        row = column = 0;
        if (string.IsNullOrEmpty(text))
            return false;
        // Every '$' is removed wherever it stands, so "B$3" and "$$B3" read too.
        string s = text.Replace("$", string.Empty);
        int split = 0;
        while (split < s.Length && char.IsLetter(s[split]))
            split++;
        // Letters alone or digits alone are not a reference.
        if (split == 0 || split == s.Length)
            return false;
        column = ColumnNumber(s.Substring(0, split));
        if (column == 0)
            return false;
        // NumberStyles.None turns away signs, spaces and separators; 1048576 is the last row.
        if (!int.TryParse(s.Substring(split), NumberStyles.None, CultureInfo.InvariantCulture, out row) || row < 1 || row > 1048576)
            return false;
        return true;
    }
}
