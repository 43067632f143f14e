namespace ZalveRix.Core.DuctLines
{
    /// <summary>Which system of the building a line belongs to.</summary>
    public enum DuctSystem
    {
        Supply,
        Return,
        Exhaust,
    }

    /// <summary>How a branch leaves its main.</summary>
    public enum BranchStyle
    {
        /// <summary>
        /// A branch leaves its main either at forty-five degrees or square, as a tee.
        /// </summary>
        FortyFiveEntry,
        StraightTee,
    }

    /// <summary>How a turn is drawn.</summary>
    public enum ElbowStyle
    {
        Radius,
        SquareWithVanes,
    }
}
