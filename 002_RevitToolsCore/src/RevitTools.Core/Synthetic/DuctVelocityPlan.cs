using System.Collections.Generic;

namespace RevitTools.Core.Synthetic
{
    /// <summary>
    /// The duct velocity test model's specification.
    ///
    /// <para>Four air terminals along one line, ten feet apart, at 400, 1200, 800
    /// and 0 CFM — one of them on a return system — and one straight duct
    /// connected to none of them.</para>
    ///
    /// <para>Pure: no Revit type appears here.</para>
    /// </summary>
    public sealed class DuctVelocityPlan
    {
        /// <summary>Name and elevation, in feet.</summary>
        public (string Name, double Elevation) Level { get; set; } = ("Level 1", 0.0);

        /// <summary>The air terminals, in the order they are placed.</summary>
        public List<PlannedTerminal> Terminals { get; } = new List<PlannedTerminal>();

        /// <summary>The straight duct connected to none of the others.</summary>
        public (string Mark, P3 Start, P3 End) LoneDuct { get; set; }

        /// <summary>
        /// Length in feet, 4 by default.
        /// </summary>
        public double StubFeet { get; set; } = 4.0;

        /// <summary>The lone duct's size in inches.</summary>
        public (double Width, double Height) LoneSize { get; set; } = (12, 8);

        /// <summary>The view the proof reads.</summary>
        public string View { get; set; } = string.Empty;
    }

    /// <summary>One air terminal's place in the plan.</summary>
    public sealed class PlannedTerminal
    {
        public string Mark { get; set; } = string.Empty;

        /// <summary>The system the terminal belongs to.</summary>
        public string System { get; set; } = string.Empty;

        /// <summary>
        /// Airflow in CFM. Zero is a planned value: DV-Z1 is placed with 0.
        /// </summary>
        public double Cfm { get; set; }

        /// <summary>
        /// Absolute point in feet. The shown terminals sit in one row on y = 0 at z = 9, ten feet
        /// apart.
        /// </summary>
        public P3 At { get; set; }
    }
}
