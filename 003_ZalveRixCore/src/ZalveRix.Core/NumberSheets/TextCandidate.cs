namespace ZalveRix.Core.NumberSheets
{
    /// <summary>One text read off a layout: its handle, where it sits and what it reads.</summary>
    public sealed class TextCandidate
    {
        public SheetTextKind Kind { get; set; }
        public string Handle { get; set; } = string.Empty;
        public string Layer { get; set; } = string.Empty;
        public string Contents { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// When this is set, SpotFinder returns LayerOff for the text instead of reading its
        /// number.
        /// </summary>
        public bool LayerOffOrFrozen { get; set; }
    }
}
