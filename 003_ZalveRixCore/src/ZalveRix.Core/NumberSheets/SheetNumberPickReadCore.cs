namespace ZalveRix.Core.NumberSheets
{
    /// <summary>How the sample pick ended.</summary>
    public enum SamplePickEnd { None, Picked, Cancelled, Refused, Failed }
}
