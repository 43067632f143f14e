using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.RoomSchedule
{
    /// <summary>
    /// Pairing a name with its number.
    ///
    /// Names and numbers may be placed as separate texts. A number on its own
    /// is paired with the closest name on its own nearby, so each label yields
    /// one tag.
    /// </summary>
    public static class ScheduleTags
    {
        public const double JoinFt = 1.5;

        /// <summary>
        /// Accepts "115", "B-12" or "2B": up to two letters with an optional hyphen, then 1-4
        /// digits and an optional letter. Also accepts "2-105A".
        /// </summary>
        static readonly Regex NumberToken = new Regex(
            @"^(?:[A-Za-z]{1,2}-?)?[0-9]{1,4}[A-Za-z]?$|^[0-9]{1,2}-[0-9]{2,3}[A-Za-z]?$",
            RegexOptions.CultureInvariant);

        public static bool IsNumber(string token) => NumberToken.IsMatch(token ?? string.Empty);

        public static (string Number, string Name) Split(string text)
        {
            // The first number-like word becomes the number. Any later one stays in the name, so
            // "115 BEDROOM" gives ("115", "BEDROOM").
            var words = RoomTags.Clean(text).Split(' ').Where(w => w.Length > 0).ToList();
            var i = words.FindIndex(IsNumber);
            // With no number, the whole text is the name.
            if (i < 0) return (string.Empty, string.Join(" ", words));

            var n = words[i];
            words.RemoveAt(i);
            return (n, string.Join(" ", words));
        }

        /// <summary>
        /// Tags into (number, name) groups.
        ///
        /// A tag with both a number and a name stands alone. A tag with only
        /// one of them is paired with the closest tag holding only the other;
        /// whatever is left unpaired is kept as it is.
        /// </summary>
        public static List<ScheduleTag> Read(IEnumerable<TagText> texts, double unitsPerFoot)
        {
            // Converts to drawing units. At 12 units per foot this gives 18.
            var join = JoinFt * unitsPerFoot;
            var tags = texts
                .Where(t => RoomTags.LooksLikeRoomTag(t.Text))
                .Select(t => (t.At, Words: Split(t.Text)))
                .Where(t => t.Words.Number.Length > 0 || t.Words.Name.Length > 0)
                .ToList();

            var used = new bool[tags.Count];
            var named = new List<ScheduleTag>();

            // Number and name printed together.
            for (var i = 0; i < tags.Count; i++)
            {
                // Complete tags are taken first so they can never be paired with a loose tag.
                if (used[i] || tags[i].Words.Number.Length == 0 || tags[i].Words.Name.Length == 0) continue;
                used[i] = true;
                named.Add(new ScheduleTag(tags[i].Words.Number, tags[i].Words.Name, tags[i].At));
            }

            // Two loose tags near each other: a number alone and a name alone.
            var pairs = new List<(int Number, int Name, double Gap)>();
            for (var i = 0; i < tags.Count; i++)
            {
                // i runs over number-only tags and j over name-only tags. Tags with neither were
                // filtered out above.
                if (used[i] || tags[i].Words.Name.Length > 0) continue;
                for (var j = 0; j < tags.Count; j++)
                {
                    if (used[j] || tags[j].Words.Number.Length > 0) continue;

                    var d = tags[j].At - tags[i].At;
                    if (d.Length <= join && System.Math.Abs(d.X) <= join) pairs.Add((i, j, d.Length));
                }
            }

            // Closest pairs first; each tag is used once.
            foreach (var (i, j, _) in pairs.OrderBy(p => p.Gap))
            {
                // Pairing is greedy, closest first. OrderBy is stable, so equal gaps keep the i, j
                // scan order.
                if (used[i] || used[j]) continue;
                used[i] = used[j] = true;
                // A paired tag sits midway between its two texts.
                named.Add(new ScheduleTag(tags[i].Words.Number, tags[j].Words.Name,
                    (tags[i].At + tags[j].At) * 0.5));
            }

            // Leftovers keep whichever part they have, so a lone number or name still yields a
            // tag.
            foreach (var (i, t) in tags.Select((t, i) => (i, t)))
                if (!used[i]) named.Add(new ScheduleTag(t.Words.Number, t.Words.Name, t.At));

            return named;
        }

        /// <summary>
        /// A number and a name together always count as one room; a number or
        /// a name on its own counts only when a room was actually found for it.
        /// </summary>
        public static bool Counts(ScheduleTag tag, bool roomFound) =>
            (tag.Name.Length > 0 && tag.Number.Length > 0) ||
            (tag.Number.Length > 0 && roomFound) || (tag.Name.Length > 0 && roomFound);

    }
}
