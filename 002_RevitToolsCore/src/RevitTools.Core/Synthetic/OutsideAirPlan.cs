using System.Collections.Generic;

namespace RevitTools.Core.Synthetic
{
    /// <summary>
    /// The outside air test model's specification.
    ///
    /// <para>A three-by-two grid of twenty-by-fifteen-foot rooms on Level 1, one
    /// room on Level 2 and one room that is not placed, with a wall along every
    /// room boundary.</para>
    ///
    /// <para>Pure: no Revit type appears here.</para>
    /// </summary>
    public sealed class OutsideAirPlan
    {
        public List<(string Name, double Elevation)> Levels { get; } = new List<(string, double)>();

        /// <summary>Six on Level 1, one on Level 2 and one not placed.</summary>
        public List<PlannedRoom> Rooms { get; } = new List<PlannedRoom>();

        /// <summary>Level and both endpoints of every wall to draw.</summary>
        public List<(string Level, P3 Start, P3 End)> Separations { get; } = new List<(string, P3, P3)>();

        /// <summary>The proof's ways in: the view's own name and the level it reports.</summary>
        public List<(string View, string Level)> Views { get; } = new List<(string, string)>();
    }

    /// <summary>
    /// One room's place on its level, in feet, y north.
    ///
    /// <para><see cref="Cell"/> is the room's rectangle; <see langword="null"/> for
    /// a room that is not placed.</para>
    /// </summary>
    public sealed class PlannedRoom
    {
        public string Number { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        /// <summary>The level's name; empty for a room that is not placed.</summary>
        public string Level { get; set; } = string.Empty;

        /// <summary>
        /// Null marks a room that is not placed.
        /// </summary>
        public Rect2? Cell { get; set; }

        /// <summary>
        /// Square feet. A 20 x 15 cell gives 300, and an unplaced room gives 0.
        /// </summary>
        public double AreaSf => Cell is Rect2 c ? (c.MaxX - c.MinX) * (c.MaxY - c.MinY) : 0.0;
    }
}
