namespace ZalveRix.Core.NumberSheets
{
    /// <summary>What has to happen to an open drawing's document before it can be written to at all.</summary>
    public enum CloseAction { Refuse, CloseWithoutSaving, AskSaveOrLeave, Close }
}
