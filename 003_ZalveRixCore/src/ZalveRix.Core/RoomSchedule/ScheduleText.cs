/*
 * Holds the words the room schedule shows the user: fixed prompts, hints and messages as
 * constants, plus small builders that fill counts, labels and levels into sentences. The counted
 * messages all go through Count, so numbers get invariant-culture thousands separators and the
 * noun is singular only when the count is exactly 1. StatusWords turns a RoomStatus into the short
 * label for its row.
 */
using System.Globalization;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.RoomSchedule
{
    /// <summary>The words the room schedule shows the user.</summary>
    public static class ScheduleText
    {
        public const string Title = "Room Schedule";
        public const string Subtitle = "List every room on the floor with its net area, as a table in the drawing or in Excel. The plan is not changed.";
        public const string TextStyle = "Setwise Schedule";
        public const string PlotScaleLabel = "Plot scale of the table";
        public const string NoTags = "No room tags found in the area you selected. A room tag is the text in a room with its name and number, such as OFFICE 101.";
        public const string SelectFloor = "Select the floor...";
        public const string SelectAnotherFloor = "Select another floor...";
        public const string FloorHint = "Window the whole floor once. Uses the wall layers from Area and Exterior Exposure's setup in this drawing. Each floor you select adds a level; its name is read from the drawing and can be changed.";
        public const string NoWallLayers = "This drawing has no wall layers set up yet. Room Schedule uses the same wall layers as Area and Exterior Exposure.";
        public const string OpenSetup = "Open the wall layer setup...";
        public const string UntaggedHint = "Tick a space to add it to the schedule and type its name. Untagged spaces are never added on their own.";
        public const string FirstCorner = "Room Schedule: first corner of the window around the whole floor:";
        public const string OtherCorner = "Room Schedule: other corner:";
        public const string PlacePrompt = "Room Schedule: click the upper left corner of the table:";
        public const string PickSchedule = "Room Schedule: click a line or text of the schedule to update:";
        public const string NotASchedule = "That is not a room schedule Setwise placed. Click a line or text of the table.";
        public const string SplitFirst = "Room Schedule: first point of the line that splits the area:";
        public const string SplitSecond = "Room Schedule: second point:";
        public const string SplitMissed = "That line does not put each tag in its own part. Click a line across the area, between the tags.";
        public const string SheetName = "Room Schedule";
        public const string UpdateNote = "The new table goes in the same place. Notes you added near it are left alone. One Ctrl+Z puts the old table back.";
        public const string NothingTicked = "No room is ticked. Select a floor, or tick a room.";

        /// <summary>
        /// The hint is built from the style's printed height, formatted by IsoLabels.FormatHeight,
        /// and its font name.
        /// </summary>
        public static string PlotScaleHint(LabelStyle style) =>
            "Text prints " + IsoLabels.FormatHeight(style.PrintedHeightIn) + " inch " + style.Font + " (Settings). Kept in this drawing.";

        /// <summary>
        /// Trim drops the space left by an empty number or name, so ("", "STORAGE") gives "STORAGE:
        /// in the table, area blank".
        /// </summary>
        public static string NotClosedLine(string number, string name) =>
            (number + " " + name).Trim() + ": in the table, area blank";

        /// <summary>
        /// The decision clause is added only when decisions is above zero, so (3, 1) gives "3 rooms
        /// ticked. 1 needs a decision." and (1, 0) gives "1 room ticked." with no trailing space.
        /// </summary>
        public static string Status(int ticked, int decisions) =>
            Count(ticked, "room") + " ticked." + (decisions > 0 ? " " + Count(decisions, "needs", "need") + " a decision." : string.Empty);

        public static string FloorLine(string level, int tags) =>
            level + ": " + Count(tags, "room tag") + " found";

        /// <summary>
        /// A status with no case here falls to the default and shows an empty string rather than
        /// throwing.
        /// </summary>
        public static string StatusWords(RoomStatus s)
        {
            switch (s)
            {
                case RoomStatus.FromSpace: return "From the space";
                case RoomStatus.FromWalls: return "From the walls";
                case RoomStatus.GapToAccept: return "Door gap to check";
                case RoomStatus.Shared: return "Shares an outline";
                case RoomStatus.NotClosed: return "Not closed";
                case RoomStatus.Untagged: return "No tag";
                case RoomStatus.Clicked: return "Corners clicked";
                case RoomStatus.Joined: return "One row, shared";
                case RoomStatus.Split: return "Split by a line";
                default: return string.Empty;
            }
        }

        public static string SharedQuestion(string labels, string area) =>
            labels + " are in one open area (" + area + "). How should it go in the schedule?";

        /// <summary>
        /// Count takes both forms, so 1 gives "1 room has" and 2 gives "2 rooms have"; the plural
        /// is not just an added s.
        /// </summary>
        public static string UncheckedGaps(int n) =>
            Count(n, "room has", "rooms have") + " a door gap closed with no door drawn in it. Check each with Zoom to, or accept them all and place the table.";

        public static string UndecidedShared(int n) =>
            Count(n, "shared outline needs", "shared outlines need") + " a decision first: click Decide on its row.";

        /// <summary>A count and its noun; the plural adds an s unless one is given.</summary>
        public static string Count(int n, string one, string many = null) =>
            n.ToString("#,##0", CultureInfo.InvariantCulture) + " " + (n != 1 ? many ?? one + "s" : one);

        /// <summary>
        /// Count adds the plural s, so (12, 1) reads "Placed: 12 rooms on 1 level".
        /// </summary>
        public static string Placed(int rooms, int levels) =>
            "Placed: " + Count(rooms, "room") + " on " + Count(levels, "level");

        /// <summary>
        /// An empty drawn string drops the "Drawn ... from" wording, so ("", "LEVEL 1") gives
        /// "Drawn from LEVEL 1. What changed since:".
        /// </summary>
        public static string UpdateIntro(string drawn, string levels) =>
            (drawn.Length > 0 ? "Drawn " + drawn + " from " : "Drawn from ") + levels + ". What changed since:";
    }
}
