/*
 * Turns fixture total rows and per-type rows into display strings for two lists, formatting every
 * value once in each constructor. Counts use digit grouping in the current culture, and values
 * that are missing or belong to an empty group show as "-".
 */
using System.Globalization;
using RevitTools.Core.Fixtures;

namespace RevitTools.Ui.Windows;

/// <summary>One row of the fixture totals list, as shown.</summary>
internal sealed class FixtureTotalView
{
    /// <summary>
    /// A group whose count is zero shows "-" for DFU, WSFU and GPM and an empty curve, whatever
    /// those fields hold.
    /// </summary>
    public FixtureTotalView(FixtureTotalRow row)
    {
        Source = row;
        Group = row.Group;
        Count = row.Count.ToString("#,0", CultureInfo.CurrentCulture);
        Dfu = row.Count == 0 ? "-" : FixtureEngine.Units(row.Dfu);
        Wsfu = row.Count == 0 ? "-" : FixtureEngine.Units(row.Wsfu);
        Gpm = row.Count == 0 ? "-" : FixtureEngine.GpmText(row.Gpm);
        // The curve label follows UsedValve: true gives "flush valve", false gives "flush tank".
        Curve = row.Count == 0 ? string.Empty : row.UsedValve ? "flush valve" : "flush tank";
        Note = FixtureEngine.RowNote(row);
    }

    /// <summary>
    /// Keeps the row this view was built from.
    /// </summary>
    public FixtureTotalRow Source { get; }
    public string Group { get; }
    public string Count { get; }
    public string Dfu { get; }
    public string Wsfu { get; }
    public string Gpm { get; }
    public string Curve { get; }
    public string Note { get; }
}

/// <summary>One row of the fixture take off by family and type, as shown.</summary>
internal sealed class FixtureKindView
{
    public FixtureKindView(FixtureKindRow row)
    {
        Fixture = row.Name;
        Count = row.Count.ToString("#,0", CultureInfo.CurrentCulture);
        // The per-fixture values are nullable; a missing value shows as "-" rather than as zero.
        DfuEach = row.Dfu.HasValue ? FixtureEngine.Units(row.Dfu.Value) : "-";
        WsfuEach = row.Wsfu.HasValue ? FixtureEngine.Units(row.Wsfu.Value) : "-";
        Note = row.Note;
    }

    public string Fixture { get; }
    public string Count { get; }
    public string DfuEach { get; }
    public string WsfuEach { get; }
    public string Note { get; }
}
