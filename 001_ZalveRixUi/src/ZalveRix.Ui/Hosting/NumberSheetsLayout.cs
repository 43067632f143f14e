using System.Linq;

namespace ZalveRix.Ui.Hosting;

/// <summary>
/// The arithmetic the drawing numbering review dialog sizes itself with, pulled out so it can be checked
/// without standing up a popup.
/// </summary>
public static class NumberSheetsLayout
{
    /// <summary>
    /// ColumnRoom(980) = 898. That holds the full table of 884 and the X-only table of 728.
    /// </summary>
    public const double OpeningWidth = 980;
    public const double StatusCellWidth = 268;

    /// <summary>The width the window keeps beside the columns.</summary>
    public const double WindowChrome = 82;
    public const double ListTallest = 300;
    public const double ListShortest = 160;
    /// <summary>
    /// ListMaxHeight examples: a window 800 high gets 272, 900 is capped at 300, and 600 is raised
    /// to 160.
    /// </summary>
    public const double RoomForTheRest = 528;

    /// <summary>The width left for the columns once the window chrome is taken off the window width.</summary>
    public static double ColumnRoom(double windowWidth) => windowWidth - WindowChrome;

    /// <summary>X-only drops two of the columns.</summary>
    public static double[] ColumnWidths(bool xOnly)
        => xOnly ? new[] { 56.0, 196, 96, 100, 280 } : new[] { 56.0, 196, 96, 100, 76, 80, 280 };

    /// <summary>The height the list is given, between the shortest and the tallest list.</summary>
    public static double ListMaxHeight(double windowHeight)
        => double.IsNaN(windowHeight) || double.IsInfinity(windowHeight) || windowHeight <= 0
            ? ListTallest
            : System.Math.Max(ListShortest, System.Math.Min(ListTallest, windowHeight - RoomForTheRest));

    /// <summary>
    /// 884 in full, and 728 when X-only drops the 76 and 80 columns.
    /// </summary>
    public static double TableWidth(bool xOnly) => ColumnWidths(xOnly).Sum();
}
