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

    /// <summary>
    /// What the takeoff weighs with: the duct gauge tables, the pipe weight tables and which pipe type
    /// uses which, the seam share and the fitting rule. Weights stay off until the rules are confirmed.
    /// </summary>
    public sealed class WeightRules
    {
        /// <summary>Where the office keeps rules every seat uses.</summary>
        public const string OfficeFile = @"%PROGRAMDATA%\VelviFen\Setwise\weight-rules.json";

        public bool Confirmed { get; set; }
        /// <summary>Who confirmed the rules and when, as shown beside "Weights are on".</summary>
        public string ConfirmedNote { get; set; } = string.Empty;

        /// <summary>The pressure class whose gauge table ducts are weighed by.</summary>
        public string PressureClass { get; set; } = string.Empty;
        public List<GaugeTable> DuctGauges { get; set; } = new List<GaugeTable>();
        public GaugeTable Gauges => DuctGauges.FirstOrDefault(g => string.Equals(g.PressureClass, PressureClass, StringComparison.OrdinalIgnoreCase));

        public double SeamAllowancePct { get; set; }
        public FittingCountRule FittingMode { get; set; }
        public double DuctFittingAllowancePct { get; set; }
        public double PipeFittingAllowancePct { get; set; }
        public bool IncludeWater { get; set; }

        public List<PipeTable> PipeTables { get; set; } = new List<PipeTable>();
        /// <summary>Revit pipe type name to weight table name; an empty name means no table.</summary>
        public Dictionary<string, string> PipeTypeTables { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The weight table a pipe type uses, or null when it has none.</summary>
        public PipeTable PipeTableFor(string pipeType)
        {
            if (!PipeTypeTables.TryGetValue(pipeType ?? string.Empty, out string name) || string.IsNullOrEmpty(name)) return null;
            return PipeTables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The rules as label and text, for the report.</summary>
        public IEnumerable<(string Label, string Text)> Describe()
        {
            string Pct(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
            yield return ("Weights", Confirmed ? "On" + (ConfirmedNote.Length > 0 ? " (" + ConfirmedNote + ")" : string.Empty) : "Off: not reviewed");
            GaugeTable g = Gauges;
            yield return ("Duct gauge table", g == null ? "None" : g.Material + ", " + g.PressureClass);
            if (g != null)
                foreach (GaugeRow r in g.Rows.OrderBy(r => r.UpToIn))
                    yield return ("  Up to " + r.UpToIn.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " in",
                        r.Gauge + " ga, " + r.LbPerSf.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " lb/sf");
            yield return ("Seams, joints and reinforcement", Pct(SeamAllowancePct));
            yield return ("Fittings", FittingMode == FittingCountRule.InStraightAllowance
                ? "Allowance on straight runs: duct " + Pct(DuctFittingAllowancePct) + ", pipe " + Pct(PipeFittingAllowancePct)
                : "Each estimated from its shape and size");
            yield return ("Water in full pipes", IncludeWater ? "Included" : "Not included");
            foreach (KeyValuePair<string, string> t in PipeTypeTables.OrderBy(t => t.Key, StringComparer.OrdinalIgnoreCase))
                yield return ("Pipe type " + t.Key, t.Value.Length > 0 ? t.Value : "(no table: no weight)");
        }
    }
}
