/*
 * Declares four enums for the room schedule: the cell alignment of text, the kinds of change, room
 * statuses and row kinds. The file holds no logic.
 */
namespace ZalveRix.Core.RoomSchedule
{
    /// <summary>Which edge of a schedule cell the text sits on.</summary>
    public enum CellAlign
    {
        Left,
        Center,
        Right,
    }

    public enum ChangeKind
    {
        AreaChanged,
        Renamed,
        Added,
        Gone,
    }

    public enum RoomStatus
    {
        FromSpace,
        FromWalls,
        GapToAccept,
        Shared,
        NotClosed,
        Untagged,
        Clicked,
        Joined,
        Split,
    }

    /// <summary>
    /// Tells a room's own row apart from a level total or the grand total.
    /// </summary>
    public enum ScheduleRowKind
    {
        Room,
        LevelTotal,
        GrandTotal,
    }
}
