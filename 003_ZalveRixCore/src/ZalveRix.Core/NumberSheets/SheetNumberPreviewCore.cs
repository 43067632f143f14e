namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// Ready is zero, so a default status is Ready. Every other status names one reason a sheet is
    /// not ready.
    /// </summary>
    public enum SheetStatus
    {
        Ready,                  // both texts found
        NoX, MultipleX,         // no, or more than one, X text
        XNotOneNumber,          // the chosen text isn't exactly one number
        NoY, MultipleY, YNotOneNumber,
        LayerOff,               // has rows, but none visible
        LayoutNotFound,         // the saved layout is gone
        OpenInAutoCad,          // this drawing is open in AutoCAD
        ReadOnly,               // can't be written back
        Locked,                 // held by another user or program
        NotFound,               // not at the saved path at all
        Unreadable,             // exists, but can't be read as a drawing
        Duplicate,              // same drawing listed twice
        TitleBlockNotFound,     // Remove sheet numbers: nothing with a number in it on the saved layout
        NothingToRemove,        // Remove sheet numbers: the number is already blank
    }
}
