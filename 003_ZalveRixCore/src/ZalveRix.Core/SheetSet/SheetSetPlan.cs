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

#if TITLEFIELD_COPY // duplicate of TitleField: the copy in SheetSet.cs is built
    /// <summary>What goes into one field of the title block.</summary>
    public enum TitleField
    {
        Leave,
        Number,
        Title,
        Project,
        Date,
    }
#endif
}
