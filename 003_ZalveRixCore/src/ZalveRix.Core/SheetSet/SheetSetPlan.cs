namespace ZalveRix.Core.SheetSet
{
    /// <summary>How pasted rows are split into columns.</summary>
    public enum PasteSeparator
    {
        Tab,
        TwoSpaces,
        Comma,
        FirstSpace,
    }

    /// <summary>What will happen to one row of the sheet list.</summary>
    public enum SheetStatus
    {
        WillMake,
        FileExists,
        WillReplace,
        OpenInAutoCad,
        NoNumber,
        SameFileName,
        NoFileName,
        BackgroundMissing,
    }

    // TitleField: the copy built is SheetSet.cs.
}
