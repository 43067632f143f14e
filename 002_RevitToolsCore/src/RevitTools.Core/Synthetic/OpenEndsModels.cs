namespace RevitTools.Core.Synthetic;

using System.Collections.Generic;

/// <summary>One duct or pipe segment, the same plan coordinates the builder draws it at.</summary>
public sealed class PlannedPipe
{
    public string Name { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public P3 Start { get; set; }
    public P3 End { get; set; }
}

/// <summary>
/// Exact coordinates for the open-ends model: a short chain with a branch, a terminal and a
/// piece of equipment on no system, and a near-miss pair of pipes on the level above.
/// </summary>
public sealed class OpenEndsPlan
{
    public List<(string Level, double Z)> Levels { get; } = new();

    /// <summary>A and B meet end to end at a shared corner; C branches off that corner.</summary>
    public PlannedPipe A { get; set; } = new();
    /// <summary>
    /// B starts at A's End and C starts there too; the plan gives all three the same P3 value, so
    /// the ends coincide exactly.
    /// </summary>
    public PlannedPipe B { get; set; } = new();
    public PlannedPipe C { get; set; } = new();

    /// <summary>How far the branch is moved.</summary>
    public P3 BranchMove { get; set; }

    /// <summary>A terminal connected to no system.</summary>
    public PlannedInstance Terminal { get; set; } = new();

    /// <summary>Equipment with an electrical connector that nothing uses.</summary>
    public PlannedInstance Equipment { get; set; } = new();

    /// <summary>The two near-miss pipes: left open, apart by <see cref="NearMissGapFeet"/>.</summary>
    public PlannedPipe D { get; set; } = new();
    public PlannedPipe E { get; set; } = new();
    /// <summary>
    /// In feet. A quarter inch is 0.25 / 12, about 0.0208 ft.
    /// </summary>
    public double NearMissGapFeet { get; set; }

    /// <summary>
    /// Pairs of view name and level name.
    /// </summary>
    public List<(string Name, string Level)> Views { get; } = new();
}
