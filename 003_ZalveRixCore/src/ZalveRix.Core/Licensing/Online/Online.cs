namespace ZalveRix.Core.Licensing.Online
{
    /// <summary>What a heartbeat attempt came back as.</summary>
    public enum OnlineOutcome { Success, Refused, Unreachable, Disabled }
}
