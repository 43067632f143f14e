namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// Raw facts about the text object the user picked, as the addin reads it off the database.
    /// Kept apart from TextLook so the validation in LookPicker is ordinary Core code a test can
    /// drive without AutoCAD, and so the addin's reader has one place to put what it found.
    /// </summary>
    public sealed class PickedLook
    {
        /// <summary>
        /// When this is false, Build returns the NotText sentence before reading any other field.
        /// </summary>
        public bool IsText { get; set; }
        public string Contents { get; set; } = string.Empty;
        public string Style { get; set; } = string.Empty;
        public string FontFile { get; set; } = string.Empty;
        public string BigFontFile { get; set; } = string.Empty;

        /// <summary>The picked text's own typeface, when it overrode the style.</summary>
        public string TypeFace { get; set; } = string.Empty;

        /// <summary>
        /// Left at 0, Build rejects the pick, because a height must be positive and finite.
        /// </summary>
        public double Height { get; set; }
        public bool MultiLine { get; set; }

        public int HAlign { get; set; }
        public int VAlign { get; set; }
        /// <summary>
        /// These defaults match LookPicker's fallbacks, so an unset field passes through Build
        /// unchanged.
        /// </summary>
        public int Attachment { get; set; } = 1;
        public double WidthFactor { get; set; } = 1.0;

        public string Layer { get; set; } = string.Empty;

        /// <summary>AutoCAD's own layer color, carried onto a layer this tool creates because the sample's is gone.</summary>
        public int LayerColor { get; set; } = 7;

        /// <summary>The sample's own entity color: the look's ByLayer when the object carries none of its own.</summary>
        public int Color { get; set; } = TextLook.ByLayer;

        /// <summary>
        /// A multi-line text's own definition width; 0 when it is not one.
        /// </summary>
        public double BoxWidth { get; set; }

        /// <summary>The drawing it was picked from.</summary>
        public string File { get; set; } = string.Empty;
    }
}
