using System.Collections.Generic;
using RevitTools.Core.Layout;

namespace RevitTools.Core.Placement
{
    /// <summary>
    /// A line suggested while dragging a view, where one of its edges lines up
    /// with something.
    /// </summary>
    public sealed class SnapGuide
    {
        /// <summary>True when the view's left or right edge is lined up, false when its top or bottom edge is.</summary>
        public bool Vertical { get; set; }

        /// <summary>Where the line is: an x coordinate for a vertical line, a y for a horizontal one.</summary>
        public double At { get; set; }

        /// <summary>Where the line starts along its length.</summary>
        public double From { get; set; }

        /// <summary>Where the line ends along its length.</summary>
        public double To { get; set; }

        /// <summary>What the line is against, shown beside it.</summary>
        public string Label { get; set; } = string.Empty;
    }

    /// <summary>
    /// Where a released drag really puts the view, and which lines say so.
    /// </summary>
    public sealed class SnapResult
    {
        /// <summary>The place to put the dragged view's lower left corner.</summary>
        public Vec2 Corner { get; set; }

        /// <summary>The lines shown while the drag is in progress: empty when the view has not snapped to anything.</summary>
        public List<SnapGuide> Guides { get; } = new List<SnapGuide>();

        /// <summary>True when there is at least one line.</summary>
        public bool Snapped => Guides.Count > 0;
    }
}
