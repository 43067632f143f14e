using System.Globalization;

namespace ZalveRix.Core.DuctLines
{
    /// <summary>The firm's standard for Double-Line Duct: elbows, branches, transitions, flex and the rise/drop symbol.</summary>
    public sealed class DuctFittings
    {
        public ElbowStyle Elbows { get; set; } = ElbowStyle.Radius;
        public BranchStyle Branches { get; set; } = BranchStyle.FortyFiveEntry;

        /// <summary>Inner radius of a radius elbow, times the duct width.</summary>
        public double InnerRadius { get; set; } = 0.5;

        /// <summary>Taper per side where the size changes, in degrees.</summary>
        public double TransitionAngle { get; set; } = 30;

        /// <summary>A longer runout gets hard round duct first.</summary>
        public double LongestFlexFt { get; set; } = 6;

        public bool SupplyFlex { get; set; } = true;
        public bool ReturnFlex { get; set; }
        public bool ExhaustFlex { get; set; }

        /// <summary>A rise is the box with a diagonal, a drop the half-filled box; false swaps them.</summary>
        public bool RiseDiagonal { get; set; } = true;

        /// <summary>Whether the outlets of this system are reached with flex.</summary>
        public bool Flex(DuctSystem system) =>
            system == DuctSystem.Supply ? SupplyFlex : system == DuctSystem.Return ? ReturnFlex : ExhaustFlex;

        /// <summary>An inner radius from 0 to 3 times the width, or null.</summary>
        public static double? ParseRadius(string text) => Parse(text, 0, 3);

        /// <summary>A transition angle from 5 to 60 degrees, or null.</summary>
        public static double? ParseAngle(string text) => Parse(text, 5, 60);

        /// <summary>The longest flex from 1 to 25 ft, or null.</summary>
        public static double? ParseLongestFlex(string text) => Parse(text, 1, 25);

        private static double? Parse(string text, double min, double max) =>
            double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            && v >= min && v <= max ? v : (double?)null;
    }
}
