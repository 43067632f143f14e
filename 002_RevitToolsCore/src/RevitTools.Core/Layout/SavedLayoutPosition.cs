using RevitTools.Core.Json;

namespace RevitTools.Core.Layout
{
    /// <summary>
    /// A named position for a viewport or schedule on a title block's sheet: a part of its outline
    /// and where that part goes, as a fraction of the sheet.
    /// </summary>
    public sealed class SavedLayoutPosition
    {
        /// <summary>Its name, for example "Dwelling plan on A2 portrait sheets".</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>The title block's name.</summary>
        public string TitleBlockType { get; set; } = string.Empty;

        /// <summary>Viewport or schedule.</summary>
        public SheetItemKind Kind { get; set; }

        /// <summary>The name of the view.</summary>
        public string ViewName { get; set; } = string.Empty;

        /// <summary>The part of the outline that is marked with.</summary>
        public BoxAnchor Anchor { get; set; }

        /// <summary>Where that part goes, as a fraction of the sheet, measured up from the bottom left.</summary>
        public Vec2 Point { get; set; }

        /// <summary>The position for display.</summary>
        public string Label
        {
            // Names are unique only per title block, matched ignoring case, so the title block is
            // added to tell apart positions with the same name.
            get { return Name + " (" + TitleBlockType + ")"; }
        }
    }
}
