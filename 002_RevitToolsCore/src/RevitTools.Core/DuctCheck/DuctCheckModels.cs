using System;
using System.Collections.Generic;
using System.Globalization;
using RevitTools.Core.Json;

namespace RevitTools.Core.DuctCheck
{
    /// <summary>One duct as Revit reports its own sizing. There is nothing to work out: Revit holds the
    /// numbers, the tool only compares them to the limits.</summary>
    public sealed class DuctItem
    {
        public long Id { get; set; }
        public string System { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public double? Cfm { get; set; }
        public double? VelocityFpm { get; set; }
        public double? FrictionInWg { get; set; }
    }

    public sealed class DuctInput
    {
        public List<DuctItem> Items { get; } = new List<DuctItem>();
        public string ScopeText { get; set; } = string.Empty;
    }

    /// <summary>The two limits the check compares against, in the units Revit reports: feet per minute and
    /// inches of water per 100 feet. Never read from Revit, so the units cannot go across.</summary>
    public sealed class DuctLimits
    {
        public const double StarterVelocityFpm = 1500;
        public const double StarterFrictionInWg = 0.1;

        public double MaxVelocityFpm { get; set; } = StarterVelocityFpm;
        public double MaxFrictionInWg { get; set; } = StarterFrictionInWg;

        /// <summary>
        /// NaN fails the "&gt; 0" tests, so it is never valid either.
        /// </summary>
        public bool IsValid =>
            MaxVelocityFpm > 0 && MaxFrictionInWg > 0 && !double.IsInfinity(MaxVelocityFpm) && !double.IsInfinity(MaxFrictionInWg);

        /// <summary>Reads the two typed values. They must be numbers above zero: a limit of zero would flag
        /// every duct that has any airflow at all, which is not a check.</summary>
        public static bool TryRead(string velocity, string friction, CultureInfo culture, out DuctLimits limits, out string problem)
        {
            // The out values must be set even on failure. Use limits only when this returns true.
            limits = new DuctLimits();
            problem = string.Empty;
            double fpm;
            // !(fpm > 0) rejects NaN along with zero and negatives, and infinity is refused on its
            // own. The caller's culture decides the decimal mark: "0,1" reads as 0.1 where a comma
            // is the decimal mark.
            if (!double.TryParse((velocity ?? string.Empty).Trim(), NumberStyles.Float, culture, out fpm) || !(fpm > 0) || double.IsInfinity(fpm))
            {
                problem = Typed(velocity) + "Type the highest velocity in feet per minute as a number above 0, for example 1500.";
                return false;
            }
            double inWg;
            if (!double.TryParse((friction ?? string.Empty).Trim(), NumberStyles.Float, culture, out inWg) || !(inWg > 0) || double.IsInfinity(inWg))
            {
                problem = Typed(friction) + "Type the highest friction in inches of water per 100 feet as a number above 0, for example 0.1.";
                return false;
            }
            limits.MaxVelocityFpm = fpm;
            limits.MaxFrictionInWg = inWg;
            return true;
        }

        /// <summary>
        /// Blank input gets only the instruction, with no quoted text.
        /// </summary>
        private static string Typed(string text) =>
            string.IsNullOrWhiteSpace(text) ? string.Empty : "\"" + text.Trim() + "\" is not a number above 0. ";

        public JsonObject ToJson()
        {
            var o = new JsonObject();
            o.Add("maxVelocityFpm", Exact(MaxVelocityFpm));
            o.Add("maxFrictionInWg", Exact(MaxFrictionInWg));
            return o;
        }

        /// <summary>
        /// Each value falls back to its starter on its own if it is missing, not a number, or not
        /// above zero. A null object gives both starters.
        /// </summary>
        public static DuctLimits FromJson(JsonObject o)
        {
            var limits = new DuctLimits();
            if (o == null) return limits;
            var fpm = Number(o.Get("maxVelocityFpm"));
            if (fpm is double a && a > 0) limits.MaxVelocityFpm = a;
            var inWg = Number(o.Get("maxFrictionInWg"));
            if (inWg is double b && b > 0) limits.MaxFrictionInWg = b;
            return limits;
        }

        /// <summary>
        /// Round-trip format in the invariant culture, so a saved limit reads back to the same
        /// double with a dot as the decimal mark.
        /// </summary>
        private static string Exact(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Strings are parsed in the invariant culture to match Exact. Types other than string,
        /// double, long and int give null, and so do NaN and infinity.
        /// </summary>
        private static double? Number(object value)
        {
            double parsed;
            double number;
            if (value is string s)
            {
                if (!double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return null;
                number = parsed;
            }
            else if (value is double d) number = d;
            else if (value is long l) number = l;
            else if (value is int i) number = i;
            else return null;
            return double.IsNaN(number) || double.IsInfinity(number) ? (double?)null : number;
        }
    }

    public sealed class DuctRow
    {
        public DuctItem Item { get; set; } = new DuctItem();
        public bool OverVelocity { get; set; }
        public bool OverFriction { get; set; }
    }

    public sealed class DuctResult
    {
        public string ScopeText { get; set; } = string.Empty;
        public DuctLimits Limits { get; set; } = new DuctLimits();
        public int DuctCount { get; set; }
        public int Checked { get; set; }
        /// <summary>Ducts with no airflow, velocity or friction in Revit. They are not flagged, because Revit
        /// holds nothing real to compare. Counted and named rather than guessed.</summary>
        public int Skipped { get; set; }
        public int OverVelocity { get; set; }
        public int OverFriction { get; set; }
        /// <summary>
        /// Rows holds only ducts over a limit, while SkippedItems holds every duct that was
        /// skipped.
        /// </summary>
        public List<DuctRow> Rows { get; } = new List<DuctRow>();
        public List<DuctItem> SkippedItems { get; } = new List<DuctItem>();
    }
}
