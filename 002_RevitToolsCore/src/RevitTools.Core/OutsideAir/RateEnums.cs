namespace RevitTools.Core.OutsideAir
{
    /// <summary>A column of the rate table, for the problem it holds.</summary>
    public enum RateColumn { Name, Rp, Ra, People }

    /// <summary>The one thing that kept a room out of the total, or None.</summary>
    public enum LeftOutReason { None, Ambiguous, NoType }
}
