/*
 * Wraps core takeoff rows, items and count rows in read-only display objects whose properties are
 * preformatted strings for grid binding. Each constructor computes all its text once: labels are
 * indented by four spaces per depth level, zero quantities become blank cells, and weights read
 * "Off" when weightsOn is false. The internal Source, Item and Measure properties keep the core
 * objects so selection can get back to them.
 */
using System.Globalization;
using RevitTools.Core.Takeoff;

namespace RevitTools.Ui.Windows;

/// <summary>One takeoff summary row for the grid.</summary>
public sealed class TakeoffRowView
{
    internal TakeoffRowView(TakeoffRow row, bool weightsOn)
    {
        Source = row;
        // Depth 2 gives eight leading spaces, which is how the hierarchy shows in a flat grid.
        Label = new string(' ', row.Depth * 4) + row.Label;
        // A zero or negative length shows as an empty cell rather than a zero.
        Length = row.LengthFt > 0 ? TakeoffText.Feet(row.LengthFt) : string.Empty;
        Area = row.AreaSf > 0 ? TakeoffText.Sf(row.AreaSf) : string.Empty;
        Insulation = row.InsulationSf > 0 ? TakeoffText.Sf(row.InsulationSf) : string.Empty;
        Weight = row.WeightText(weightsOn);
        Pieces = row.Pieces.ToString("#,0", CultureInfo.CurrentCulture);
        // Top-level groups and total rows are bold.
        Bold = row.Depth == 0 || row.IsTotal;
    }

    internal TakeoffRow Source { get; }
    public string Label { get; }
    public string Length { get; }
    public string Area { get; }
    public string Insulation { get; }
    public string Weight { get; }
    public string Pieces { get; }
    public bool Bold { get; }
}

/// <summary>One takeoff element for the flat list and selection.</summary>
public sealed class TakeoffElementView
{
    internal TakeoffElementView(TakeoffItem item, ItemMeasure m, bool weightsOn)
    {
        Item = item;
        Measure = m;
        Id = item.Id;
        // Only duct and pipe fittings get the fitting text after a comma.
        What = TakeoffText.KindName(item.Kind)
               + (item.Kind == TakeoffKind.DuctFitting || item.Kind == TakeoffKind.PipeFitting
                   ? ", " + TakeoffText.Fitting(item) : string.Empty);
        Level = item.Level;
        Size = TakeoffText.Size(item);
        Length = item.LengthFt > 0 ? TakeoffText.PieceFeet(item.LengthFt) : string.Empty;
        // A known weight wins over the no-rule flag, which wins over the allowance flag; otherwise
        // a dash. Under en-US, 1234.56 gives "1,234.6 lb".
        Weight = !weightsOn ? "Off" : m.WeightLb is double w
            ? w.ToString("#,0.#", CultureInfo.CurrentCulture) + " lb"
            : m.NoRule ? "no rule" : m.InAllowance ? "in allowance" : "-";
    }

    internal TakeoffItem Item { get; }
    internal ItemMeasure Measure { get; }
    public long Id { get; }
    public string What { get; }
    public string Level { get; }
    public string Size { get; }
    public string Length { get; }
    public string Weight { get; }
}

/// <summary>One row of the Other Elements count.</summary>
public sealed class CountRowView
{
    internal CountRowView(CountRow row, bool weightsOn)
    {
        Source = row;
        Label = new string(' ', row.Depth * 4) + row.Label;
        Counts = row.Counts;
        Total = row.Total;
        // With 500 lb known and 3 elements lacking weight, the cell is the Lb text plus " (3
        // without)". With no known weight the cell stays empty, even if some elements lack weight.
        Weight = !weightsOn ? "Off"
            : row.KnownWeightLb > 0 ? TakeoffText.Lb(row.KnownWeightLb)
              + (row.NoWeight > 0 ? " (" + row.NoWeight + " without)" : string.Empty)
            : string.Empty;
        Bold = row.Depth == 0;
    }

    internal CountRow Source { get; }
    public string Label { get; }
    public int[] Counts { get; }
    public int Total { get; }
    public string Weight { get; }
    public bool Bold { get; }
}
