using System.Collections.Generic;

namespace RevitTools.Core.Layout
{
    /// <summary>The corner of an outline that is lined up.</summary>
    public enum BoxAnchor { TopLeft, TopRight, BottomLeft, BottomRight }

    /// <summary>How drawings are lined up with the reference: the same model point on the same sheet point,
    /// or the same corner of the outline.</summary>
    public enum AlignMethod { ExactPosition, Outline }

    /// <summary>What a placed drawing is. The order is the order drawings are listed in on a sheet.</summary>
    public enum SheetItemKind { View, Legend, Schedule }

    public enum SheetRotation { None, Clockwise, Counterclockwise }

    public enum AnnotationKind { TextNote, Symbol, GraphicScale, Image }

    /// <summary>What a preview row does. The order is the order the report counts them in.</summary>
    public enum LayoutRowStatus { Move, Unchanged, Skipped, Refused }

    /// <summary>What an apply did, as read back from the model.</summary>
    public sealed class LayoutApplyOutcome
    {
        public bool Applied { get; set; }
        /// <summary>Moved items read back at their planned position.</summary>
        public int Verified { get; set; }
        /// <summary>The largest distance, in feet, between a moved plan's model point and the reference's.</summary>
        public double? LargestModelError { get; set; }
        public string SavedPositionCreated { get; set; } = "";
        public int ItemsBefore { get; set; }
        public int ItemsAfter { get; set; }
        public List<string> Messages { get; } = new List<string>();
        /// <summary>Where each moved item was read back, by element id.</summary>
        public Dictionary<long, Vec2> ReadBack { get; } = new Dictionary<long, Vec2>();
    }

    /// <summary>One row of the overlap report.</summary>
    public sealed class OverlapRow
    {
        public long SheetId { get; set; }
        public string SheetNumber { get; set; } = "";
        public string SheetName { get; set; } = "";
        /// <summary>"Overlap", "Keep-out zone" or "Outside the title block".</summary>
        public string Problem { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Item { get; set; } = "";
        public long ItemId { get; set; }
        public string OtherKind { get; set; } = "";
        public string Other { get; set; } = "";
        public long? OtherId { get; set; }
        public string Size { get; set; } = "";
    }
}
