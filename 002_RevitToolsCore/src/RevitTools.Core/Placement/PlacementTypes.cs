using RevitTools.Core.Layout;

namespace RevitTools.Core.Placement
{
    /// <summary>What a view to place is. The order is the order views are listed and placed in.</summary>
    public enum PlaceableKind { FloorPlan, CeilingPlan, Elevation, Section, ThreeD, DetailView, DraftingView, Legend, Schedule }

    /// <summary>What a plan row does. The order is the order the report counts them in.</summary>
    public enum PlacementStatus { Place, Skipped, Refused }

    /// <summary>The order views are placed in; <see cref="LongestFirst"/> leaves it to the packer.</summary>
    public enum PlacerOrder { ByNumber, ByName, LongestFirst }

    /// <summary>The host's side of <see cref="PlacementApply.Run"/>: what it makes, measures and moves, in sheet feet.</summary>
    public interface IPlacementTarget
    {
        long CreateSheet(long titleBlockTypeId, string number, string name);
        void Regenerate();
        /// <summary>Where the new sheet's title block stands; null when it has none.</summary>
        Vec2? TitleBlockOrigin(long sheetId);
        bool IsSchedule(long viewId);
        long PlaceView(long sheetId, long viewId, Vec2 center);
        long PlaceSchedule(long sheetId, long viewId, Vec2 topLeft);
        void SetViewportType(long placedId, long typeId);
        Box2? Box(long placedId);
        void Move(long placedId, Vec2 delta);
    }
}
