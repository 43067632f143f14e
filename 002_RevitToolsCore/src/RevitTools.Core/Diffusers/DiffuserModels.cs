using System.Collections.Generic;

namespace RevitTools.Core.Diffusers
{
    /// <summary>The four kinds of air the check counts. Kept few and fixed on purpose: it matches how a
    /// system is fed (supply, and the share of it taken in from outside), drawn back out (return) or
    /// thrown away (exhaust).</summary>
    public enum AirKind { Supply, Return, Outside, Exhaust, Other }

    /// <summary>One air terminal as Revit itself reports it. There is nothing to work out here: Revit
    /// holds the system and the airflow, the tool only counts what it is told.</summary>
    public sealed class DiffuserItem
    {
        public long Id { get; set; }
        public string SystemName { get; set; } = string.Empty;
        public string SystemAbbreviation { get; set; } = string.Empty;
        public string Classification { get; set; } = string.Empty;
        public double? Cfm { get; set; }
    }

    public sealed class DiffuserInput
    {
        public List<DiffuserItem> Items { get; } = new List<DiffuserItem>();
        public string ScopeText { get; set; } = string.Empty;
    }

    public sealed class AirTotal
    {
        public AirKind Kind { get; set; }
        public int Terminals { get; set; }
        public double Cfm { get; set; }
    }

    public sealed class SystemRow
    {
        public string System { get; set; } = string.Empty;
        public AirKind Kind { get; set; }
        public int Terminals { get; set; }
        public double Cfm { get; set; }
        public int WithoutFlow { get; set; }
        public List<long> ElementIds { get; } = new List<long>();
    }

    public sealed class DiffuserResult
    {
        public string ScopeText { get; set; } = string.Empty;
        public int TerminalCount { get; set; }
        public List<AirTotal> Totals { get; } = new List<AirTotal>();
        /// <summary>
        /// Other is kept apart from Totals, so Total(AirKind.Other) always returns this object and
        /// never an entry from the list.
        /// </summary>
        public AirTotal Other { get; set; } = new AirTotal { Kind = AirKind.Other };
        public List<SystemRow> Systems { get; } = new List<SystemRow>();
        /// <summary>Terminals with no usable airflow, which still count as a terminal but add no CFM.</summary>
        public int WithoutFlow { get; set; }
        /// <summary>Terminals that are on no system at all, named plainly rather than left blank.</summary>
        public int NoSystem { get; set; }

        /// <summary>
        /// A kind with no entry gets a new zero total that is not added to Totals. Writing to that
        /// object changes nothing in the result.
        /// </summary>
        public AirTotal Total(AirKind kind)
        {
            if (kind == AirKind.Other) return Other;
            return Totals.Find(t => t.Kind == kind) ?? new AirTotal { Kind = kind };
        }
    }
}
