namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// The spot the user picked on one sheet: the text there, where it sits and on which layout
    /// and layer, so the same spot can be read on every other sheet of the set.
    /// </summary>
    public sealed class SheetTextPick
    {
        public SheetTextKind Kind { get; set; }
        public string Layout { get; set; } = string.Empty;
        public string Layer { get; set; } = string.Empty;
        public string File { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public double Height { get; set; }
        public bool InTitleBlock { get; set; }

        /// <summary>
        /// Only layout and layer decide whether a pick is set. A pick at X=0, Y=0 still counts.
        /// </summary>
        public bool IsSet => Layout.Length > 0 && Layer.Length > 0;
    }
}
