using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.RoomSchedule
{
    /// <summary>
    /// A label as placed on the drawing: "115 BEDROOM". The number and the
    /// name are kept apart instead of relying on which one comes first.
    /// </summary>
    public sealed class ScheduleTag
    {
        public ScheduleTag(string number, string name, Vec at)
        {
            Number = number ?? string.Empty;
            Name = name ?? string.Empty;
            At = at;
        }

        public string Number { get; }
        public string Name { get; }
        public Vec At { get; }

        /// <summary>Name first, number second — the label as it is read.</summary>
        public string Label => (Name + " " + Number).Trim();
        /// <summary>
        /// With no number the name becomes the key, so two unnumbered tags with the same name share
        /// one key.
        /// </summary>
        public string Key => Number.Length > 0 ? Number : Name;
    }

    /// <summary>
    /// A level's bounds, with the corners normalised so that Min is the lower
    /// left and Max the upper right.
    /// </summary>
    public sealed class ScheduleFloor
    {
        public ScheduleFloor(string name, Vec min, Vec max)
        {
            Name = name ?? string.Empty;
            // Corners may arrive in either order. (10,0) and (0,5) give Min (0,0) and Max (10,5),
            // so Holds works either way.
            Min = new Vec(System.Math.Min(min.X, max.X), System.Math.Min(min.Y, max.Y));
            Max = new Vec(System.Math.Max(min.X, max.X), System.Math.Max(min.Y, max.Y));
        }

        public string Name { get; set; }
        public Vec Min { get; }
        public Vec Max { get; }

        /// <summary>Whether a point lies inside these bounds.</summary>
        public bool Holds(Vec p) =>
            p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y;
    }

    public sealed class ScheduleRoom
    {
        public string Level { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public IReadOnlyList<Vec> Outline { get; set; }
        public double Area { get; set; }
        public RoomStatus Status { get; set; }
        public bool Ticked { get; set; } = true;

        /// <summary>Every tag placed inside this room.</summary>
        public List<ScheduleTag> Tags { get; } = new List<ScheduleTag>();

        /// <summary>Unconfirmed stretches on the outline, to list beside the number.</summary>
        public IReadOnlyList<(Vec A, Vec B)> Unconfirmed { get; set; } = Array.Empty<(Vec, Vec)>();

        /// <summary>
        /// Rooms that are not closed, or are shared, have no area of their own, even when an
        /// outline is set.
        /// </summary>
        public bool HasArea => Outline != null && Status != RoomStatus.NotClosed && Status != RoomStatus.Shared;

        /// <summary>
        /// The room's identity: its tag keys in natural order, or its place key
        /// when it carries no tag.
        /// </summary>
        public string Key =>
            Tags.Count > 0
                ? string.Join("+", Tags.Select(t => t.Key).OrderBy(k => k, NaturalOrder.Instance))
                : "@" + PlaceKey;

        public string SharedKey { get; set; } = string.Empty;
        public string PlaceKey { get; set; } = string.Empty;

        /// <summary>Whether a gap on the outline has been accepted.</summary>
        public bool Accepted { get; set; }

        /// <summary>
        /// Only ticked rooms ask for a decision. A shared room always asks, and a gap asks until it
        /// is accepted.
        /// </summary>
        public bool NeedsDecision => Ticked &&
            (Status == RoomStatus.Shared ||
             (Status == RoomStatus.GapToAccept && !Accepted));

        /// <summary>Parked where a person is asked to look at the drawing again.</summary>
        public Vec At { get; set; }
    }

    /// <summary>
    /// The grid is floored at 1e-9, so a zero or negative grid never divides by zero. Math.Round
    /// rounds halves to even: with grid 1, (2.5, 1.5) gives "2,2".
    /// </summary>
    public static class ScheduleKeys
    {
        /// <summary>Quantised point key.</summary>
        public static string Point(Vec p, double grid = 1.0) =>
            $"{Math.Round(p.X / Math.Max(grid, 1e-9)).ToString("0", CultureInfo.InvariantCulture)}," +
            $"{Math.Round(p.Y / Math.Max(grid, 1e-9)).ToString("0", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Room numbers sort as people read them: "2" before "10", "2B" between
    /// "2" and "3", and empty values last.
    /// </summary>
    public sealed class NaturalOrder : IComparer<string>
    {
        public static readonly NaturalOrder Instance = new NaturalOrder();

        /// <summary>
        /// Each chunk is either all digits or all non-digits, so checking its first character at
        /// the comparison tells which kind it is.
        /// </summary>
        static readonly Regex Chunks = new Regex(@"[0-9]+|[^0-9]+", RegexOptions.CultureInvariant);

        public int Compare(string x, string y)
        {
            x = x ?? string.Empty;
            y = y ?? string.Empty;
            // Empty values go after everything else, and two empty values tie. ("", "1") gives 1 -
            // 0 = 1.
            if (x.Length == 0 || y.Length == 0) return (x.Length == 0 ? 1 : 0) - (y.Length == 0 ? 1 : 0);

            var a = Chunks.Matches(x);
            var b = Chunks.Matches(y);
            for (var i = 0; i < Math.Min(a.Count, b.Count); i++)
            {
                var sa = a[i].Value;
                var sb = b[i].Value;
                int c;
                if (char.IsDigit(sa[0]) && char.IsDigit(sb[0]))
                {
                    // Digit runs are compared by length after stripping leading zeros, then
                    // ordinally, so long runs never overflow. "10" beats "9" because it is longer.
                    var na = sa.TrimStart('0');
                    var nb = sb.TrimStart('0');
                    c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                    if (c == 0) c = sa.Length.CompareTo(sb.Length); // "2" < "02"
                }
                else
                {
                    // Text chunks ignore case here, so "2b" and "2B" tie until the final ordinal
                    // check.
                    c = string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
                }
                if (c != 0) return c;
            }
            var count = a.Count.CompareTo(b.Count);
            // Fewer chunks sort first, so "2" comes before "2B". The ordinal tie-break means only
            // identical strings compare equal.
            return count != 0 ? count : string.CompareOrdinal(x, y);
        }
    }
}
