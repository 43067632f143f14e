namespace RevitTools.Core.Styles
{
    // One type from the standard model: a text type or a dimension type. Plain data, nothing
    // Revit in it.
    public sealed class StandardType
    {
        public StyleKind Kind { get; set; }

        public string DimensionStyle { get; set; } = string.Empty;

        /// <summary>
        /// Not stored: it is worked out from Kind and DimensionStyle each time it is read.
        /// </summary>
        public string FamilyKey => StyleText.FamilyKey(Kind, DimensionStyle);

        public string Name { get; set; } = string.Empty;

        public StyleProperties Properties { get; set; } = new StyleProperties();
    }

    // One mapping row. A mapping is per kind, not per name: a text type and a dimension type with
    // the same name are two mapping rows.
    public sealed class StandardMapping
    {
        public StyleKind Kind { get; set; }

        public string DimensionStyle { get; set; } = string.Empty;

        /// <summary>
        /// Derived the same way as on StandardType, so rows and types with equal kind and style get
        /// equal keys.
        /// </summary>
        public string FamilyKey => StyleText.FamilyKey(Kind, DimensionStyle);

        public string From { get; set; } = string.Empty;

        public string To { get; set; } = string.Empty;

        // The standard deliberately has no target for this name.
        public bool LeaveAsIs { get; set; }
    }
}
