using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.RoomSchedule;

/// <summary>
/// The decisions that are not in the roster: joined rooms, split lines, and
/// the untagged rooms taken from their drawings.
/// </summary>
public sealed class ScheduleDecisions
{
    /// <summary>
    /// Ordinal comparers keep ordering culture-independent.
    /// </summary>
    public SortedSet<string> Joined { get; } = new(StringComparer.Ordinal);
    public SortedDictionary<string, List<(Vec A, Vec B)>> SplitLines { get; } = new(StringComparer.Ordinal);
    public SortedSet<string> AcceptedGaps { get; } = new(StringComparer.Ordinal);
    public SortedDictionary<string, string> Untagged { get; } = new(StringComparer.Ordinal);
    public SortedDictionary<string, List<Vec>> Corners { get; } = new(StringComparer.Ordinal);

    public SortedSet<string> Unticked { get; } = new(StringComparer.Ordinal);

    /// <summary>Take the rooms' decisions after one pass over the drawing.</summary>
    public void Take(IEnumerable<ScheduleRoom> rooms)
    {
        foreach (var r in rooms)
        {
            // Untagged rooms are keyed by PlaceKey and never touch Unticked or AcceptedGaps.
            if (r.Status == RoomStatus.Untagged)
            {
                if (r.Ticked) Untagged[r.PlaceKey] = r.Name;
                else Untagged.Remove(r.PlaceKey);
                continue;
            }
            // Unticked holds the inverse of the tick, so ticking again clears an earlier untick.
            if (r.Ticked) Unticked.Remove(r.Key);
            else Unticked.Add(r.Key);
            // Gaps are only added here; a later pass without Accepted leaves the key.
            if (r.Status == RoomStatus.GapToAccept && r.Accepted) AcceptedGaps.Add(r.Key);
        }
    }
}
