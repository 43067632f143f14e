namespace RevitTools.Core.Synthetic
{
    /// <summary>One view of a planned test model and where it is placed.</summary>
    public sealed class PlannedPlacement
    {
        public string View { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        /// <summary>The number of the sheet it is placed on.</summary>
        public string Sheet { get; set; } = string.Empty;
        public Rect2 Crop { get; set; }
        /// <summary>The viewport's box centre on the sheet, in feet.</summary>
        public P3 OnSheet { get; set; }
        /// <summary>1:96 (1/8" = 1'-0") unless the plan says otherwise.</summary>
        public int Scale { get; set; } = 96;
        public bool Pinned { get; set; }
        public bool Legend { get; set; }
    }
}
