/*
 * Carries what the positions dialogue asks for: a saved layout position, the chosen sheet ids, a
 * match text and whether pinned items are included.
 */
using System.Collections.Generic;

namespace RevitTools.Core.Layout
{
    /// <summary>What the dialogue asks for.</summary>
    public sealed class PositionRequest
    {
        public SavedLayoutPosition Position { get; set; } = new SavedLayoutPosition();
        public List<long> SheetIds { get; set; } = new List<long>();
        public string MatchText { get; set; } = "";
        public bool IncludePinned { get; set; }
    }
}
