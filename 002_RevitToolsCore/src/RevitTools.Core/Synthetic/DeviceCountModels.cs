namespace RevitTools.Core.Synthetic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>A point in model coordinates, in feet.</summary>
public readonly struct P3
{
    public P3(double x, double y, double z) => (X, Y, Z) = (x, y, z);

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    /// <summary>
    /// Returns a new point; the struct itself never changes.
    /// </summary>
    public P3 Plus(double dx, double dy, double dz) => new(X + dx, Y + dy, Z + dz);
}

/// <summary>An axis-aligned rectangle in plan, used as a view's crop.</summary>
public readonly struct Rect2
{
    public Rect2(double minX, double minY, double maxX, double maxY) =>
        (MinX, MinY, MaxX, MaxY) = (minX, minY, maxX, maxY);

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }

    /// <summary>
    /// Edges are inclusive: with a crop of (0, 0, 30, 20), a point at X 30 or Y 20 still counts as
    /// inside.
    /// </summary>
    public bool Contains(P3 p) => p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;
}

/// <summary>One placed family instance.</summary>
public sealed class PlannedInstance
{
    /// <summary>
    /// Index into the plan's Types list.
    /// </summary>
    public int TypeIndex { get; set; }
    public P3 At { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Mark { get; set; } = string.Empty;
    public string Comments { get; set; } = string.Empty;
}

/// <summary>One plan view: its crop, the sheet it is placed on and the diffusers it hides.</summary>
public sealed class PlannedView
{
    public Rect2 Crop { get; set; }
    public P3 OnSheet { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Sheet { get; set; } = string.Empty;
    /// <summary>
    /// Indexes into Diffusers, not marks: { 0 } hides the first diffuser, D1.
    /// </summary>
    public List<int> Hidden { get; set; } = new();
}

/// <summary>The device-count model and the counts it must produce.</summary>
public sealed class DeviceCountPlan
{
    /// <summary>
    /// Distinct diffusers shown by at least one view, which can be fewer than Diffusers.Count.
    /// </summary>
    public int ExpectedUnique { get; set; }

    /// <summary>Indexes of the diffusers a view shows: on its level, inside its crop, not hidden.</summary>
    public IEnumerable<int> VisibleIn(PlannedView view) => Diffusers
        .Select((d, i) => (d, i))
        .Where(x => x.d.Level == view.Level && view.Crop.Contains(x.d.At) && !view.Hidden.Contains(x.i))
        .Select(x => x.i);

    public List<(string Level, double Z)> Levels { get; } = new();
    public List<(string Name, string Mark)> Types { get; } = new();
    public List<PlannedInstance> Diffusers { get; } = new();
    public List<PlannedView> Views { get; } = new();
    public List<(string Number, string Name)> Sheets { get; } = new();
    /// <summary>
    /// Keyed by sheet number, compared ordinally, so "m-101" and "M-101" are different keys.
    /// </summary>
    public Dictionary<string, int> ExpectedPerSheet { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by level name, ordinal like the sheet counts.
    /// </summary>
    public Dictionary<string, int> ExpectedPerLevel { get; } = new(StringComparer.Ordinal);
}
