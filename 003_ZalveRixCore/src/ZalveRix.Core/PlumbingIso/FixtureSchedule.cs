using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>One text of a fixture schedule drawn as lines and texts: where it sits, what it says, how tall.</summary>
    public sealed class ScheduleWord
    {
        public ScheduleWord(Vec at, string text, double height)
        {
            At = at;
            Text = text ?? string.Empty;
            Height = height;
        }

        public Vec At { get; }
        public string Text { get; }
        public double Height { get; }
    }

    /// <summary>A drawing's plumbing fixture schedule read into types: each row's tag and the fixture it names.</summary>
    public static class FixtureSchedule
    {
        /// <summary>
        /// Loose texts put back together into rows, top row first: a text within half a text height of
        /// a row's first text is on that row; each row reads left to right.
        /// </summary>
        public static List<IReadOnlyList<string>> RowsOf(IEnumerable<ScheduleWord> words)
        {
            var rows = new List<List<ScheduleWord>>();
            foreach (ScheduleWord w in words.Where(x => x.Text.Trim().Length > 0).OrderByDescending(x => x.At.Y))
            {
                List<ScheduleWord> row = rows.LastOrDefault();
                if (row == null || row[0].At.Y - w.At.Y > 0.5 * Math.Max(row[0].Height, w.Height))
                    rows.Add(row = new List<ScheduleWord>());
                row.Add(w);
            }
            return rows.Select(r => (IReadOnlyList<string>)r.OrderBy(x => x.At.X).Select(x => x.Text.Trim()).ToList()).ToList();
        }

        /// <summary>
        /// Tag -> type for each row with a fixture tag in it: the type its other cells name, else the one
        /// its tag letters give. ownRows is how many rows gave a type.
        /// </summary>
        public static IReadOnlyDictionary<string, RiserPart> Read(IEnumerable<IReadOnlyList<string>> rows, out int ownRows)
        {
            var types = new Dictionary<string, RiserPart>(StringComparer.Ordinal);
            ownRows = 0;
            foreach (IReadOnlyList<string> row in rows)
            {
                string tag = row.FirstOrDefault(FixtureTags.IsTag);
                if (tag == null) continue;
                RiserPart? part = FixtureTypes.FromWords(string.Join(" ", row.Where(c => !ReferenceEquals(c, tag))))
                    ?? FixtureTypes.FromTag(tag);
                if (part == null) continue;
                types[FixtureTypes.TagKey(tag)] = part.Value;
                ownRows++;
            }
            return types;
        }
    }
}
