/*
 * Holds one schedule row as text cells plus a kind, a total label and an optional whole area;
 * snapshots keep only Room rows, keyed by level and number or name.
 */
namespace ZalveRix.Core.RoomSchedule
{
    public sealed class ScheduleRow
    {
        public string Level { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string AreaText { get; set; } = string.Empty;
        public ScheduleRowKind Kind { get; set; }
        public string TotalLabel { get; set; } = string.Empty;

        /// <summary>
        /// The area the polygon measured, whole.
        /// </summary>
        public long? AreaShown { get; set; }
    }
}
