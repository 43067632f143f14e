namespace ZalveRix.Core.NumberSheets
{
    /// <summary>Who asked a drawing to open: the user, or a tool.</summary>
    public enum OpenOrigin { Unknown, ByUser, ByTool }

    /// <summary>
    /// How a sample drawing is read: use it where it is open, open it read-only, or refuse.
    /// </summary>
    public enum SampleOpenKind { UseOpen, OpenReadOnly, Refuse }
}
