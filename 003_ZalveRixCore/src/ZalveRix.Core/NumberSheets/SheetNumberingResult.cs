namespace ZalveRix.Core.NumberSheets
{
    /// <summary>Who asked a drawing to open: the user, or a tool.</summary>
    public enum OpenOrigin { Unknown, ByUser, ByTool }

    // SampleOpenKind: the copy built is SampleOpen.cs.
}
