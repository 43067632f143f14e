namespace ZalveRix.Ui.Hosting;

/// <summary>
/// How the layer dialog's lists are sized: a whole number of rows of a fixed height plus a border.
/// </summary>
public static class LayerListLayout
{
    /// <summary>The height of one list row.</summary>
    public const double RowHeight = 27.0;
    /// <summary>
    /// MinListHeight = 8 × 27 + 2 = 218.
    /// </summary>
    public const int OpeningRows = 8;
    /// <summary>
    /// The border comes off before RowsIn divides: 218 gives 8 rows, 217 gives 7 (215 / 27 = 7.96).
    /// </summary>
    public const double Border = 2;

    /// <summary>The height of a list showing the opening rows.</summary>
    public static double MinListHeight => OpeningRows * RowHeight + Border;

    /// <summary>The number of whole rows that fit in a given list height, and 0 below one.</summary>
    public static int RowsIn(double height) => (int)System.Math.Floor(System.Math.Max(0, height - Border) / RowHeight);
}
