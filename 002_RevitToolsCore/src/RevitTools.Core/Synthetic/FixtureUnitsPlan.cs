using System.Collections.Generic;

namespace RevitTools.Core.Synthetic
{
    /// <summary>
    /// Fixture Units test model's specification.
    ///
    /// <para>Eight plumbing fixtures of three types on two levels: five on the
    /// Level 1 systems, two on the Level 2 systems and one connected to none.
    /// Pure: no Revit type appears here.</para>
    /// </summary>
    public sealed class FixtureUnitsPlan
    {
        public List<(string Name, double Elevation)> Levels { get; } = new List<(string, double)>();

        /// <summary>Names of the three fixture family types, in the order TypeIndex refers to.</summary>
        public List<string> Types { get; } = new List<string>();

        public List<PlannedFixture> Fixtures { get; } = new List<PlannedFixture>();

        /// <summary>Per system group, its sanitary and cold-water system names.</summary>
        public List<(string Level, string Sanitary, string ColdWater)> SystemNames { get; } = new();

        /// <summary>
        /// View name and the name of the level it shows.
        /// </summary>
        public List<(string Name, string Level)> Views { get; } = new();
    }

    /// <summary>
    /// One fixture's place in the plan.
    ///
    /// <para>At is an absolute point (feet); Level is its level's name. A fixture
    /// connected to no system has empty Systems.</para>
    /// </summary>
    public sealed class PlannedFixture
    {
        public string Mark { get; set; } = string.Empty;

        /// <summary>
        /// Zero-based index into Types, so it must stay below Types.Count.
        /// </summary>
        public int TypeIndex { get; set; }

        public string Level { get; set; } = string.Empty;

        public P3 At { get; set; }

        /// <summary>
        /// The group key InGroup matches ordinally and case-sensitively against the Level entries
        /// of SystemNames, such as "L1". It is empty for a fixture connected to none.
        /// </summary>
        public string Systems { get; set; } = string.Empty;
    }
}
