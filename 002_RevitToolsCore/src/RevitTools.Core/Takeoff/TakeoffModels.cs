using System.Collections.Generic;

namespace RevitTools.Core.Takeoff
{
    /// <summary>What a piece is. The report orders by this, so the duct side comes before the pipe side.</summary>
    public enum TakeoffKind
    {
        Duct, DuctFitting, FlexDuct, Pipe, PipeFitting,
        DuctAccessory, PipeAccessory, AirTerminal, Equipment, PlumbingFixture
    }

    /// <summary>A piece's profile. The first value is the one with no duct shape: pipe.</summary>
    public enum DuctShape { Pipe, Round, Rectangular, Oval }

    /// <summary>What the takeoff rows are grouped by, in up to three levels.</summary>
    public enum TakeoffGroup { None, System, SystemName, Type, Size, Level, Kind, Insulation }

    /// <summary>The columns of Component counts. Sheet is the first-run choice.</summary>
    public enum CountBy { Sheet, Level, Model }

    /// <summary>Which part of the model a takeoff reads.</summary>
    public enum TakeoffScopeChoice { WholeModel, ActiveView, Selection }

    /// <summary>How fittings are weighed: in an allowance on the straight runs, or each estimated from its shape.</summary>
    public enum FittingCountRule { InStraightAllowance, Estimate }

    /// <summary>One line of the working behind a piece's figures.</summary>
    public sealed class MeasureStep
    {
        public MeasureStep(string what, string value)
        {
            What = what;
            Value = value;
        }

        public string What { get; }
        public string Value { get; }
    }

    /// <summary>The surface, insulation and weight of one piece, with the steps that produced them.</summary>
    public sealed class ItemMeasure
    {
        public List<MeasureStep> Steps { get; } = new List<MeasureStep>();
        /// <summary>How many of the steps are geometry; the rest are weight and insulation.</summary>
        public int GeometrySteps { get; set; }
        public double AreaSf { get; set; }
        public double InsulatedFt { get; set; }
        public double InsulationSf { get; set; }
        /// <summary>Null when the piece is not weighed: no rule, in an allowance, or weights off.</summary>
        public double? WeightLb { get; set; }
        public string Rule { get; set; } = string.Empty;
        public bool NoRule { get; set; }
        public bool InAllowance { get; set; }
    }

    /// <summary>One row of the takeoff table: a group at some depth, or a total.</summary>
    public sealed class TakeoffRow
    {
        public int Depth { get; set; }
        public string Label { get; set; } = string.Empty;
        public List<string> Path { get; set; } = new List<string>();
        public bool IsTotal { get; set; }
        public List<TakeoffItem> Items { get; set; } = new List<TakeoffItem>();
        public int Pieces { get; set; }
        public double LengthFt { get; set; }
        public double AreaSf { get; set; }
        public double InsulatedFt { get; set; }
        public double InsulationSf { get; set; }
        public double WeightLb { get; set; }
        public int Weighed { get; set; }
        public int NoRule { get; set; }
        public int InAllowance { get; set; }

        /// <summary>The weight as shown: never 0 lb for a row nothing in which was weighed.</summary>
        public string WeightText(bool weightsOn)
        {
            if (!weightsOn) return "Off";
            if (Weighed > 0) return TakeoffText.Lb(WeightLb);
            return NoRule > 0 ? "no rule" : InAllowance > 0 ? "in allowance" : "-";
        }
    }

    /// <summary>Component counts: a column per level or sheet, and the rows.</summary>
    public sealed class CountTable
    {
        public List<string> Columns { get; } = new List<string>();
        public List<CountRow> Rows { get; } = new List<CountRow>();
    }

    /// <summary>One row of Component counts: a kind, a type under it, or a size under that.</summary>
    public sealed class CountRow
    {
        public int Depth { get; set; }
        public string Label { get; set; } = string.Empty;
        public List<string> Path { get; set; } = new List<string>();
        public List<TakeoffItem> Items { get; set; } = new List<TakeoffItem>();
        public int Total { get; set; }
        public int[] Counts { get; set; } = new int[0];
        public double KnownWeightLb { get; set; }
        public int NoWeight { get; set; }
        public bool IsTotal { get; set; }
    }
}
