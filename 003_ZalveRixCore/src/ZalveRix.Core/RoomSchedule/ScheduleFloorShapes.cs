using System;
using System.Collections.Generic;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.RoomSchedule;

/// <summary>
/// A floor and the shapes drawn on it: its walls, its doors, and its text.
/// </summary>
public sealed class ScheduleFloorShapes
{
    public ScheduleFloorShapes(ScheduleFloor floor, IReadOnlyList<(Vec A, Vec B)> walls,
        IReadOnlyList<(Vec A, Vec B)> doors, IReadOnlyList<TagText> texts,
        Func<Vec, IReadOnlyList<Vec>> spaceAt = null)
    {
        // Floor is the only required argument.
        Floor = floor ?? throw new ArgumentNullException(nameof(floor));
        // Null lists become empty, so consumers can iterate without null checks.
        Walls = walls ?? Array.Empty<(Vec, Vec)>();
        Doors = doors ?? Array.Empty<(Vec, Vec)>();
        Texts = texts ?? Array.Empty<TagText>();
        // Without a lookup, SpaceAt still exists but answers null for every point.
        SpaceAt = spaceAt ?? (_ => null);
    }

    public ScheduleFloor Floor { get; }
    // Wall segments, then the drawn openings.
    public IReadOnlyList<(Vec A, Vec B)> Walls { get; }
    public IReadOnlyList<(Vec A, Vec B)> Doors { get; }
    public IReadOnlyList<TagText> Texts { get; }

    // The drawing's Space boundary at a point, for the rooms walls missed.
    public Func<Vec, IReadOnlyList<Vec>> SpaceAt { get; }
}
