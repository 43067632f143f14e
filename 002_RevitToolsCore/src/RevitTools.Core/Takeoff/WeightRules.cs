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
        /// <summary>
        /// For picks the smallest row at or above the size, whatever order the rows are stored in.
        /// With rows up to 12 and 30: 12 takes the first, 12.5 the second, and 40 the second as the
        /// last row.
        /// </summary>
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
            // A table with no rows gives no gauge at all.
            if (Rows.Count == 0) return null;
            // The 1e-6 tolerance lets a size read as 12.0000001 still fall in the row up to 12.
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
        /// <summary>
        /// This also drives the water weight: π/4·d² square inches, over 144 for square feet, times
        /// 62.4 lb per cubic foot. An inside diameter of 2 in holds about 1.36 lb per foot.
        /// </summary>
        public double InsideDiameterIn { get; set; }

        /// <summary>
        /// Weight of the water the run can hold at once: the water rides the pipe whatever the pipe
        /// is made of, so it is worked out from the row rather than stored in a second table where
        /// it could disagree with it.
        /// </summary>
        public double WaterLbPerFt => Math.PI / 4.0 * InsideDiameterIn * InsideDiameterIn / 144.0 * 62.4;
    }

    /// <summary>
    /// One pipe material's rows. A size with no row within 0.01 in gets null, and the first of two
    /// rows sharing a size wins.
    /// </summary>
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

        /// <summary>
        /// False by default and in Starter. While false, every weight cell in the report reads
        /// "Off".
        /// </summary>
        public bool Confirmed { get; set; }
        /// <summary>Who confirmed the rules and when, as shown beside "Weights are on".</summary>
        public string ConfirmedNote { get; set; } = string.Empty;

        /// <summary>The pressure class whose gauge table ducts are weighed by.</summary>
        public string PressureClass { get; set; } = string.Empty;
        public List<GaugeTable> DuctGauges { get; set; } = new List<GaugeTable>();
        /// <summary>
        /// This is the first table whose class matches PressureClass ignoring case, or null when
        /// none does; Describe then prints "None".
        /// </summary>
        public GaugeTable Gauges => DuctGauges.FirstOrDefault(g => string.Equals(g.PressureClass, PressureClass, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Percent values: 12.5 means 12.5% and prints as "12.5%".
        /// </summary>
        public double SeamAllowancePct { get; set; }
        /// <summary>
        /// Only InStraightAllowance reads the two fitting percentages below. FromJson falls back to
        /// Estimate for an unknown name.
        /// </summary>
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
            // A null pipe type is looked up as empty. A type that is unmapped or mapped to an
            // empty name has no table.
            if (!PipeTypeTables.TryGetValue(pipeType ?? string.Empty, out string name) || string.IsNullOrEmpty(name)) return null;
            // Table names match ignoring case, and the first of two same-named tables wins.
            return PipeTables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The rules as label and text, for the report.</summary>
        public IEnumerable<(string Label, string Text)> Describe()
        {
            string Pct(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
            yield return ("Weights", Confirmed ? "On" + (ConfirmedNote.Length > 0 ? " (" + ConfirmedNote + ")" : string.Empty) : "Off: not reviewed");
            GaugeTable g = Gauges;
            yield return ("Duct gauge table", g == null ? "None" : g.Material + ", " + g.PressureClass);
            // Rows are listed smallest first, whatever order they are stored in.
            if (g != null)
                foreach (GaugeRow r in g.Rows.OrderBy(r => r.UpToIn))
                    yield return ("  Up to " + r.UpToIn.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " in",
                        r.Gauge + " ga, " + r.LbPerSf.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " lb/sf");
            yield return ("Seams, joints and reinforcement", Pct(SeamAllowancePct));
            yield return ("Fittings", FittingMode == FittingCountRule.InStraightAllowance
                ? "Allowance on straight runs: duct " + Pct(DuctFittingAllowancePct) + ", pipe " + Pct(PipeFittingAllowancePct)
                : "Each estimated from its shape and size");
            yield return ("Water in full pipes", IncludeWater ? "Included" : "Not included");
            // Sorted by type name so the printed rules come out in the same order every time.
            foreach (KeyValuePair<string, string> t in PipeTypeTables.OrderBy(t => t.Key, StringComparer.OrdinalIgnoreCase))
                yield return ("Pipe type " + t.Key, t.Value.Length > 0 ? t.Value : "(no table: no weight)");
        }

        /// <summary>
        /// The starter rules, not reviewed, so weights stay off until a person checks them: galvanized
        /// sheet weights by gauge for a 2 in. w.g. class, and Schedule 40 steel and type L copper pipe.
        /// </summary>
        public static WeightRules Starter()
        {
            // Values are read in threes: nominal size, pounds per foot, inside diameter. Integer
            // division ignores any trailing one or two values.
            PipeTable Pipe(string name, params double[] v) => new PipeTable { Name = name,
                Rows = Enumerable.Range(0, v.Length / 3).Select(i => new PipeRow { NominalIn = v[3 * i], LbPerFt = v[3 * i + 1], InsideDiameterIn = v[3 * i + 2] }).ToList() };
            // Confirmed is left false. This PressureClass must equal the table's own class, or
            // Gauges finds nothing.
            return new WeightRules
            {
                PressureClass = "2 in. w.g.", FittingMode = FittingCountRule.Estimate,
                DuctGauges = { new GaugeTable { PressureClass = "2 in. w.g.", Rows = new[] { (12, 26, 0.906), (30, 24, 1.156), (54, 22, 1.406), (84, 20, 1.656), (120, 18, 2.156) }
                    .Select(g => new GaugeRow { UpToIn = g.Item1, Gauge = g.Item2, LbPerSf = g.Item3 }).ToList() } },
                PipeTables =
                {
                    Pipe("Steel, Schedule 40", 0.5, 0.85, 0.622, 0.75, 1.13, 0.824, 1, 1.68, 1.049, 1.25, 2.27, 1.38, 1.5, 2.72, 1.61, 2, 3.65, 2.067,
                        2.5, 5.79, 2.469, 3, 7.58, 3.068, 4, 10.79, 4.026, 6, 18.97, 6.065, 8, 28.55, 7.981),
                    Pipe("Copper, type L", 0.5, 0.285, 0.545, 0.75, 0.455, 0.785, 1, 0.655, 1.025, 1.25, 0.884, 1.265, 1.5, 1.14, 1.505, 2, 1.75, 1.985,
                        2.5, 2.48, 2.465, 3, 3.33, 2.945, 4, 5.38, 3.905),
                },
            };
        }

        public JsonObject ToJson()
        {
            // The "R" format gives a string that parses back to the same double. Numbers are
            // stored as strings, which FromJson parses with the invariant culture.
            string N(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            JsonObject Of(params (string Key, object Value)[] pairs)
            {
                var o = new JsonObject();
                foreach (var p in pairs) o.Add(p.Key, p.Value);
                return o;
            }
            var gauges = DuctGauges.Select(g => (object)Of(("pressureClass", g.PressureClass), ("material", g.Material),
                ("rows", g.Rows.Select(r => (object)Of(("upToIn", N(r.UpToIn)), ("gauge", (long)r.Gauge), ("lbPerSf", N(r.LbPerSf)))).ToList()))).ToList();
            var pipes = PipeTables.Select(t => (object)Of(("name", t.Name),
                ("rows", t.Rows.Select(r => (object)Of(("nominalIn", N(r.NominalIn)), ("lbPerFt", N(r.LbPerFt)), ("insideDiameterIn", N(r.InsideDiameterIn)))).ToList()))).ToList();
            var types = new JsonObject();
            foreach (KeyValuePair<string, string> t in PipeTypeTables) types.Add(t.Key, t.Value);
            // Each key name here must match the one FromJson reads, or that value quietly reads
            // back as its default.
            return Of(("confirmed", Confirmed), ("confirmedNote", ConfirmedNote), ("pressureClass", PressureClass), ("ductGauges", gauges),
                ("seamAllowancePct", N(SeamAllowancePct)), ("fittingMode", FittingMode.ToString()),
                ("ductFittingAllowancePct", N(DuctFittingAllowancePct)), ("pipeFittingAllowancePct", N(PipeFittingAllowancePct)),
                ("includeWater", IncludeWater), ("pipeTables", pipes), ("pipeTypeTables", types));
        }

        /// <summary>Rules read back from <see cref="ToJson"/>; null when there are none.</summary>
        public static WeightRules FromJson(JsonObject o)
        {
            // Null, not the starter rules: what to do with no rules is left to the caller.
            if (o == null) return null;
            // This accepts a string, long or double. A missing or other value reads as 0, so an
            // absent percentage becomes 0%.
            double N(JsonObject x, string key) => x?.Get(key) switch
            {
                string s when double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) => d,
                long l => l, double d => d, _ => 0
            };
            string S(JsonObject x, string key) => x?.Get(key) as string ?? string.Empty;
            IEnumerable<JsonObject> List(JsonObject x, string key) => (x?.Get(key) as List<object> ?? new List<object>()).OfType<JsonObject>();
            var rules = new WeightRules
            {
                Confirmed = o.Get("confirmed") as bool? ?? false, ConfirmedNote = S(o, "confirmedNote"), PressureClass = S(o, "pressureClass"),
                DuctGauges = List(o, "ductGauges").Select(g => new GaugeTable { PressureClass = S(g, "pressureClass"), Material = S(g, "material"),
                    Rows = List(g, "rows").Select(r => new GaugeRow { UpToIn = N(r, "upToIn"), Gauge = (int)N(r, "gauge"), LbPerSf = N(r, "lbPerSf") }).ToList() }).ToList(),
                SeamAllowancePct = N(o, "seamAllowancePct"),
                FittingMode = Enum.TryParse(S(o, "fittingMode"), out FittingCountRule mode) ? mode : FittingCountRule.Estimate,
                DuctFittingAllowancePct = N(o, "ductFittingAllowancePct"), PipeFittingAllowancePct = N(o, "pipeFittingAllowancePct"),
                IncludeWater = o.Get("includeWater") as bool? ?? false,
                PipeTables = List(o, "pipeTables").Select(t => new PipeTable { Name = S(t, "name"),
                    Rows = List(t, "rows").Select(r => new PipeRow { NominalIn = N(r, "nominalIn"), LbPerFt = N(r, "lbPerFt"), InsideDiameterIn = N(r, "insideDiameterIn") }).ToList() }).ToList(),
            };
            // A missing map means no pipe type has a table. A non-string value reads as empty,
            // meaning no table. Keys repeated in another case overwrite, since this dictionary
            // ignores case.
            foreach (KeyValuePair<string, object> t in (o.Get("pipeTypeTables") as JsonObject)?.Pairs ?? Enumerable.Empty<KeyValuePair<string, object>>())
                rules.PipeTypeTables[t.Key] = t.Value as string ?? string.Empty;
            return rules;
        }
    }
}
