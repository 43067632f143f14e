using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.RoomSchedule
{
    /// <summary>
    /// What the Schedule said last time -- rows only, no handles. Update reads the plan
    /// again and compares, so this is what it has to remember. Keyed on the level and
    /// the room number, or on the name where a room has no number.
    /// </summary>
    public sealed class ScheduleSnapshot
    {
        /// <summary>
        /// Ordinal sort, so Compare reports changes in ordinal key order, not in floor or natural
        /// number order.
        /// </summary>
        public SortedDictionary<string, (string Name, string Area)> Rows { get; } =
            new SortedDictionary<string, (string, string)>(System.StringComparer.Ordinal);

        /// <summary>
        /// Two occurrences of the same number on one floor still need the second to be
        /// told apart, so a repeated key gets a running suffix.
        /// </summary>
        public static ScheduleSnapshot Of(IEnumerable<ScheduleRow> rows)
        {
            ScheduleSnapshot s = new ScheduleSnapshot();
            foreach (ScheduleRow r in rows.Where(r => r.Kind == ScheduleRowKind.Room))
            {
                // Repeats get "#2", "#3" and so on: "L2|101", "L2|101#2", "L2|101#3". The suffix
                // follows the row's place in the input, so reordered rows can pair differently.
                string key = Key(r);
                string use = key;
                int n = 2;
                while (s.Rows.ContainsKey(use)) { use = key + "#" + n; n++; }
                s.Rows[use] = (r.Name, r.AreaText);
            }
            return s;
        }

        /// <summary>
        /// "=" marks a key made from the name. For example, "L2|101", or "L2|=LOBBY" for a room
        /// with no number. Parts turns "=" back into an empty number.
        /// </summary>
        public static string Key(ScheduleRow r)
            => r.Level + "|" + (r.Number.Length > 0 ? r.Number : "=" + r.Name);
    }

    public sealed class ScheduleChange
    {
        public string Level { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public ChangeKind Kind { get; set; }
        public string Was { get; set; } = string.Empty;
        public string Now { get; set; } = string.Empty;
    }

    public sealed class ScheduleDiff
    {
        public List<ScheduleChange> Changes { get; } = new List<ScheduleChange>();
        public int Same { get; private set; }
        public bool Nothing => Changes.Count == 0;
        public IEnumerable<ScheduleChange> Of(ChangeKind kind) => Changes.Where(c => c.Kind == kind);

        /// <summary>The heading over the changes of one kind.</summary>
        public string HeadingFor(ChangeKind kind) =>
            kind == ChangeKind.AreaChanged ? "Area changed" : kind == ChangeKind.Renamed ? "Renamed" : kind == ChangeKind.Added ? "New" : "Gone";

        /// <summary>One change: the room, then what it was and what it is now.</summary>
        public string LineFor(ScheduleChange c) =>
            (c.Level + " " + c.Number + " " + c.Name).Trim() + ": " + (c.Was.Length > 0 ? c.Was : "-") + " -> " + (c.Now.Length > 0 ? c.Now : "-");

        /// <summary>Said when nothing changed.</summary>
        public string EmptyLine => "Nothing changed since the table was drawn: " + Same + (Same == 1 ? " room is" : " rooms are") + " the same.";

        /// <summary>
        /// Rows in both snapshots with the same key are compared field by field. A room both
        /// renamed and resized gives two changes and does not count as Same. Because keys hold the
        /// name when there is no number, renaming an unnumbered room shows as one Gone and one
        /// Added.
        /// </summary>
        public static ScheduleDiff Compare(ScheduleSnapshot old, ScheduleSnapshot now)
        {
            if (old == null) { throw new ArgumentNullException(nameof(old)); }
            if (now == null) { throw new ArgumentNullException(nameof(now)); }
            ScheduleDiff d = new ScheduleDiff();
            foreach (var kv in now.Rows)
            {
                var (level, number) = Parts(kv.Key);
                // A key only in the new snapshot is an addition, and it has nothing to compare.
                if (!old.Rows.TryGetValue(kv.Key, out var was))
                {
                    d.Changes.Add(new ScheduleChange { Kind = ChangeKind.Added, Level = level, Number = number,
                        Name = kv.Value.Name, Now = kv.Value.Area });
                    continue;
                }
                // A room whose number is the same but whose name has changed is not a new
                // room and not an unchanged one.
                bool same = true;
                if (!string.Equals(was.Name, kv.Value.Name, StringComparison.Ordinal))
                {
                    d.Changes.Add(new ScheduleChange { Kind = ChangeKind.Renamed, Level = level, Number = number,
                        Name = kv.Value.Name, Was = was.Name, Now = kv.Value.Name });
                    same = false;
                }
                if (!string.Equals(was.Area, kv.Value.Area, StringComparison.Ordinal))
                {
                    d.Changes.Add(new ScheduleChange { Kind = ChangeKind.AreaChanged, Level = level, Number = number,
                        Name = kv.Value.Name, Was = was.Area, Now = kv.Value.Area });
                    same = false;
                }
                if (same) { d.Same++; }
            }
            // Gone rows come after all other changes.
            foreach (var kv in old.Rows.Where(kv => !now.Rows.ContainsKey(kv.Key)))
            {
                var (level, number) = Parts(kv.Key);
                d.Changes.Add(new ScheduleChange { Kind = ChangeKind.Gone, Level = level, Number = number,
                    Name = kv.Value.Name, Was = kv.Value.Area });
            }
            return d;
        }

        private static (string Level, string Number) Parts(string key)
        {
            // This reverses Key: "L2|101#2" gives ("L2", "101"), and "L2|=LOBBY" gives ("L2", "").
            int i = key.IndexOf('|');
            string level = i < 0 ? string.Empty : key.Substring(0, i);
            string number = i < 0 ? key : key.Substring(i + 1);
            int h = number.IndexOf('#');
            if (h >= 0) { number = number.Substring(0, h); }
            return (level, number.StartsWith("=", StringComparison.Ordinal) ? string.Empty : number);
        }
    }
}
