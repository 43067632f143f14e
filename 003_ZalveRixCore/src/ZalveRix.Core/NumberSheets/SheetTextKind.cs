namespace ZalveRix.Core.NumberSheets
{
    /// <summary>How one sheet-number text reads.</summary>
    public enum SheetTextKind
    {
        /// <summary>
        /// SingleLine is zero, so a default kind is SingleLine.
        /// </summary>
        SingleLine,

        /// <summary>
        /// The number is inside one MText's own Contents string.
        /// </summary>
        MultiLine,
    }
}
