/*
 * Holds the floors and rooms of a schedule being drafted, tying each room to its floor only by
 * matching the room's Level to the floor's Name. Rename, Remove, Add and Replace change rooms in
 * step with floors so that link holds, and Add and Rename keep floor names unique. Rows and
 * ListedRooms build ordered views from the current lists, and UseUnits sets the unit values that
 * Rows passes on.
 */
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.RoomSchedule;

public sealed class ScheduleDraft
{
    public List<ScheduleFloor> Floors { get; } = new();
    public List<ScheduleRoom> Rooms { get; } = new();
    public ScheduleDecisions Decisions { get; set; } = new();

    public string PlotScale { get; set; } = "1/4\" = 1'-0\"";
    public double UnitsPerFoot { get; set; } = 12;
    public bool Metric { get; set; }

    /// <summary>Pick up a drawing's units. Reports a real change only.</summary>
    public bool UseUnits(UnitsInUse units)
    {
        if (units is null) throw new System.ArgumentNullException(nameof(units));
        bool metric = ScheduleTable.IsMetric(units.Unit);
        // The tolerance is relative above one foot unit: with UnitsPerFoot 12, only a difference
        // over 1.2e-8 counts, while Max(1, …) keeps it at 1e-9 for smaller values.
        bool changed = System.Math.Abs(units.UnitsPerFoot - UnitsPerFoot)
                           > 1e-9 * System.Math.Max(1, UnitsPerFoot)
                       || metric != Metric;
        UnitsPerFoot = units.UnitsPerFoot;
        Metric = metric;
        return changed;
    }

    public List<ScheduleRow> Rows() => ScheduleTable.Rows(
        Rooms, Floors.Select(f => f.Name).ToList(), UnitsPerFoot, Metric);

    /// <summary>A floor's rooms, in their order.</summary>
    public IEnumerable<ScheduleRoom> RoomsOf(int index)
    {
        return index < 0 || index >= Floors.Count
            ? Enumerable.Empty<ScheduleRoom>()
            : Rooms.Where(r => r.Level == Floors[index].Name);
    }

    public int TagCount(int index) => RoomsOf(index).Sum(r => r.Tags.Count);

    public bool Rename(int index, string name)
    {
        name = (name ?? string.Empty).Trim();
        if (index < 0 || index >= Floors.Count || name.Length == 0) return false;
        // The floor being renamed is skipped, so renaming it to its own name succeeds.
        if (Floors.Where((f, i) => i != index).Any(f => f.Name == name)) return false;

        string old = Floors[index].Name;
        Floors[index].Name = name;
        // Rooms follow the new name; otherwise RoomsOf and Rows would no longer find them under
        // this floor.
        foreach (var room in Rooms.Where(r => r.Level == old)) room.Level = name;
        return true;
    }

    public void Remove(int index)
    {
        if (index < 0 || index >= Floors.Count) return;
        string name = Floors[index].Name;
        Rooms.RemoveAll(r => r.Level == name);
        Floors.RemoveAt(index);
    }

    /// <summary>Add a floor, its rooms after the last floor's.</summary>
    public void Add(ScheduleFloor floor, IEnumerable<ScheduleRoom> rooms)
    {
        // A blank name becomes "LEVEL n" with n one past the floor count, so a third floor gets
        // "LEVEL 3".
        string name = floor.Name.Trim().Length > 0 ? floor.Name.Trim()
            : "LEVEL " + (Floors.Count + 1);
        string unique = name;
        // If "LEVEL 3" is taken, "LEVEL 3 (2)", then "(3)" and so on are tried until one is free.
        for (int n = 2; Floors.Any(f => f.Name == unique); n++) unique = name + " (" + n + ")";

        floor.Name = unique;
        Floors.Add(floor);
        foreach (var room in rooms) { room.Level = unique; Rooms.Add(room); }
    }

    public void Replace(int index, IEnumerable<ScheduleRoom> rooms)
    {
        if (index < 0 || index >= Floors.Count) return;
        string name = Floors[index].Name;

        var incoming = rooms.ToList();
        foreach (var room in incoming) room.Level = name;

        // At the floor's place, or after the rooms of the floors before it.
        int at = Rooms.FindIndex(r => r.Level == name);
        // A floor with no rooms gets its new rooms after those of earlier floors: if floors 0 and
        // 1 hold 5 rooms, they go in at 5.
        if (at < 0) at = Rooms.Count(r => Floors.Take(index).Any(f => f.Name == r.Level));

        Rooms.RemoveAll(r => r.Level == name);
        // Min keeps the insert point inside the list after the old rooms are removed.
        Rooms.InsertRange(System.Math.Min(at, Rooms.Count), incoming);
    }

    /// <summary>List order: tagged rooms by floor, then number.</summary>
    public List<(ScheduleRoom Room, int Floor)> ListedRooms()
    {
        // Duplicate floor names map to their first index.
        var floor = Floors.Select((f, i) => (f.Name, i)).GroupBy(x => x.Name)
                          .ToDictionary(g => g.Key, g => g.First().i);
        // Rooms on an unknown level sort last, and the original index keeps equal numbers in list
        // order.
        return Rooms.Select((r, i) => (r, i))
                    .Where(x => x.r.Status != RoomStatus.Untagged)
                    .OrderBy(x => floor.TryGetValue(x.r.Level, out int l) ? l : int.MaxValue)
                    .ThenBy(x => x.r.Number, NaturalOrder.Instance)
                    .ThenBy(x => x.i)
                    .ToList();
    }

    /// <summary>
    /// Shared rooms are left out of the ticked count.
    /// </summary>
    public int Ticked => Rooms.Count(r => r.Ticked && r.Status != RoomStatus.Shared);
    public int NeedDecision => Rooms.Count(r => r.NeedsDecision);

    /// <summary>At the first run: no floor selected yet, so the window cues where to start.</summary>
    public bool Setup => Floors.Count == 0;
}
