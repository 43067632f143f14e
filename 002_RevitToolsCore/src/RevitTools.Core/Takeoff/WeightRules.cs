using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Json;

namespace RevitTools.Core.Takeoff
{
    /// <summary>
    /// The sheet gauge and metal weight per square foot for duct up to a given size.
    ///
    /// A row applies to anything up to <see cref="UpToIn"/>, in inches, so a row can be judged
    /// against a size the caller already has in inches.
    /// </summary>
    public sealed class GaugeRow
    {
        public double UpToIn { get; set; }
        public int Gauge { get; set; }
        public double LbPerSf { get; set; }
    }

    /// <summary>
    /// A duct gauge table for one pressure class and material. Sizes beyond the last row use the
    /// last row.
    /// </summary>
    public sealed class GaugeTable
    {
        /// <summary>The pressure class the rows are read for.</summary>
        public string PressureClass { get; set; } = string.Empty;
        /// <summary>What the gauge is of - steel versus aluminum is not a detail a table can hide.</summary>
        public string Material { get; set; } = "Galvanized steel";
        public List<GaugeRow> Rows { get; set; } = new List<GaugeRow>();

        public GaugeRow For(double inches)
        {
            if (Rows.Count == 0) return null;
            foreach (GaugeRow r in Rows.OrderBy(r => r.UpToIn))
                if (inches <= r.UpToIn + 1e-6) return r;

            return Rows.OrderBy(r => r.UpToIn).Last();
        }
    }

    /// <summary>Nominal sizes and unit weights for one pipe material.</summary>
    public sealed class PipeRow
    {
        public double NominalIn { get; set; }
        public double LbPerFt { get; set; }
        public double InsideDiameterIn { get; set; }

        /// <summary>
        /// Weight of the water the run can hold at once: the water rides the pipe whatever the pipe
        /// is made of, so it is worked out from the row rather than stored in a second table where
        /// it could disagree with it.
        /// </summary>
        public double WaterLbPerFt => Math.PI / 4.0 * InsideDiameterIn * InsideDiameterIn / 144.0 * 62.4;
    }

    public sealed class PipeTable
    {
        /// <summary>The table's name; empty when none is given.</summary>
        public string Name { get; set; } = string.Empty;
        public List<PipeRow> Rows { get; set; } = new List<PipeRow>();

        public PipeRow For(double nominalIn)
        {
            return Rows.FirstOrDefault(r => Math.Abs(r.NominalIn - nominalIn) < 0.01);
        }
    }
}
