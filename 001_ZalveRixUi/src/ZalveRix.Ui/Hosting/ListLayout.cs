using ZalveRix.Ui.Hosting;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Ui.Hosting;

/// <summary>
/// The arithmetic the two Manage dialogs size their lists with, pulled out so it can be read
/// without standing up a Window.
/// </summary>
public static class ListLayout
{
    /// <summary>The width of the settings panel beside the list.</summary>
    public const double SettingsPanelWidth = 340;

    /// <summary>
    /// Chrome = 88.
    /// </summary>
    public const double Chrome = 16 + 16 + 24 + 16 + 16;
    /// <summary>
    /// 740 wide.
    /// </summary>
    public const double MinWindowWidth = SettingsPanelWidth + 400;
    /// <summary>
    /// 1000 wide.
    /// </summary>
    public const double DefaultWindowWidth = SettingsPanelWidth + 660;

    /// <summary>
    /// These widths sum to 980, so WindowWidthFor gives 340 + 88 + 980 = 1408.
    /// </summary>
    public static readonly IReadOnlyList<double> ManageLinks = new double[]
        { 190, 230, 100, 210, 150, 100 };

    /// <summary>
    /// These widths sum to 714, so WindowWidthFor gives 1142.
    /// </summary>
    public static readonly IReadOnlyList<double> Arrange = new double[]
        { 64, 230, 100, 190, 130 };

    /// <summary>(can go up, can go down, selected) for the two move buttons.</summary>
    public static (bool Up, bool Down, bool Selected) MoveButtons(int selected, int count)
        => selected >= 0 && selected < count
            ? (selected > 0, selected < count - 1, true)
            : (false, false, false);

    /// <summary>The width the column total plus the settings panel and the surrounding area needs.</summary>
    public static double WindowWidthFor(IEnumerable<double> columns) => SettingsPanelWidth + Chrome + columns.Sum();

    /// <summary>The width a Manage dialog opens at, kept between the narrowest it may be and the room left.</summary>
    public static double OpeningWidth(IEnumerable<double> columns, double workAreaWidth)
    {
        // Never asks for less than the default 1000, even when the columns need less.
        double wanted = System.Math.Max(DefaultWindowWidth, WindowWidthFor(columns));
        // The minimum beats the work area. ManageLinks on a 1280 work area opens at 1240; on a 700
        // work area it opens at 740, wider than the room left.
        return System.Math.Max(MinWindowWidth, System.Math.Min(wanted, workAreaWidth - 40));
    }
}
