namespace ZalveRix.Core.NumberSheets
{
    /// <summary>Who asked a drawing to open: the user, or a tool.</summary>
    public enum OpenOrigin { Unknown, ByUser, ByTool }

#if SAMPLEOPENKIND_COPY // duplicate of SampleOpenKind: the copy in SampleOpen.cs is built
    /// <summary>
    /// How a sample drawing is read: use it where it is open, open it read-only, or refuse.
    /// </summary>
    public enum SampleOpenKind { UseOpen, OpenReadOnly, Refuse }
#endif
}
