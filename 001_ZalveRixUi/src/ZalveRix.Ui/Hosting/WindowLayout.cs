using System;
using System.Linq;

namespace ZalveRix.Ui.Hosting;

/// <summary>The arithmetic windows open and size their columns with, so it can be read without a window.</summary>
public static class WindowLayout
{
    /// <summary>Share of the work area a window may open at.</summary>
    public const double WorkAreaShare = 0.85;

    /// <summary>
    /// The height a window opens at: a share of the work area, at least the preferred height and at most the cap,
    /// and never taller than the work area itself.
    /// </summary>
    public static double OpeningHeight(double workArea, double preferred, double cap)
        => Math.Min(workArea, Math.Max(preferred, Math.Min(cap, workArea * WorkAreaShare)));

    /// <summary>The height a window without a remembered size opens at (as <see cref="OpeningHeight"/>).</summary>
    public static double DefaultHeight(double workArea, double preferred, double cap) => OpeningHeight(workArea, preferred, cap);

    /// <summary>
    /// Column widths for the room there is: every column gets its minimum, and what is left over is shared by weight
    /// (a column of weight 0 keeps its minimum). With less room than the minimums, the minimums.
    /// </summary>
    public static double[] FitColumns(double room, double[] weights, double[] minimums)
    {
        double spare = Math.Max(0, room - minimums.Sum()), total = weights.Sum();
        return minimums.Select((min, i) => total > 0 ? min + spare * weights[i] / total : min).ToArray();
    }
}
