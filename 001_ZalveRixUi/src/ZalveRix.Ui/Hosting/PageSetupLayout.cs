namespace ZalveRix.Ui.Hosting;

/// <summary>
/// The arithmetic the page setup list is sized with, pulled out so it can be checked without a popup.
/// </summary>
public static class PageSetupLayout
{
    /// <summary>What the list keeps beside its columns.</summary>
    public const double ListChrome = 30;

    /// <summary>The width the window keeps beside the list.</summary>
    public const double WindowChrome = 64;

    /// <summary>The width the window opens at.</summary>
    public const double OpeningWidth = 1060;

    /// <summary>The narrowest the user may drag the window to.</summary>
    public const double MinWidth = 1000;
    /// <summary>
    /// At MinWidth the list gets 1000 − 64 = 936, which is 906 after ListChrome. That still holds
    /// the minimums' total of 896. At the opening width the columns get 966.
    /// </summary>
    public const double MinHeight = 720;

    /// <summary>The height the list still has when the window is at its minimum height.</summary>
    public const double ListMinHeight = 140;

    /// <summary>The width the list will have once the window is this wide.</summary>
    public static double ListWidth(double windowWidth) => windowWidth - WindowChrome;

    /// <summary>Column widths for the list at that width, by weight and with the minimums below.</summary>
    public static double[] Columns(double listWidth)
        => WindowLayout.FitColumns(listWidth - ListChrome, Weights, Minimums);

    /// <summary>Header texts for the six columns; the selection column has none.</summary>
    public static readonly string[] Headers = { "", "Drawing", "Layout", "Page setup now", "After", "Status" };
    /// <summary>
    /// Headers, Weights and Minimums are matched by position. A column added to one needs an entry
    /// in the other two.
    /// </summary>
    public static readonly double[] Weights = { 0 /*Select*/, 3 /*Drawing*/, 2 /*Layout*/, 2 /*Now*/, 3 /*After*/, 2 /*Status*/ };

    /// <summary>The narrowest each column may get.</summary>
    public static readonly double[] Minimums = { 36, 200, 130, 130, 150, 250 };
}
