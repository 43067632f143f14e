using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// Turns a desired rename plan into a safe executable sequence.
    /// 
    /// Why it's needed: sheet numbers must be unique at any moment, so a straight
    /// A101->A102, A102->A103 rename collides the instant the first step lands.
    /// The sequencer orders moves so that never happens, and breaks genuine rename
    /// cycles (A101->A102 and A102->A101 exchange) by routing one sheet through a
    /// harmless temporary number first.
    /// </summary>
    public static class RenumberSequencer
    {
        public const string TemporaryPrefix = "RT-TEMP-";

        /// <summary>
        /// Orders moves so the sheet-number parameter is never handed a duplicate.
        /// allSheets is every sheet in the project, moves is the wanted result.
        /// </summary>
        public static List<RenumberStep> Order(IEnumerable<(long, string)> allSheets, IEnumerable<(long, string, string)> moves)
        {
            // Uses NumberComparer, so a look-alike of a held number counts as taken. If two sheets
            // share a number, the last one read holds it.
            var holder = new Dictionary<string, long>(SheetNaming.NumberComparer);
            var current = new Dictionary<long, string>();
            foreach ((long id, string number) in allSheets)
            {
                current[id] = number;
                holder[number] = id;
            }

            // Only moves that change the text exactly are kept. A case-only change stays and lands
            // at once, because the sheet holds its own target.
            var pending = moves.Where(m => !string.Equals(m.Item2, m.Item3, StringComparison.Ordinal)).ToList();
            var steps = new List<RenumberStep>();

            void Move(long id, string to, bool temporary)
            {
                string old = current[id];
                // The old number is freed only when this sheet still holds it.
                if (holder.TryGetValue(old, out long h) && h == id)
                {
                    holder.Remove(old);
                }

                holder[to] = id;
                current[id] = to;
                steps.Add(new RenumberStep { SheetId = id, From = old, To = to, Temporary = temporary });
            }

            int temporaryCount = 0;
            while (pending.Count > 0)
            {
                bool progressed = false;
                for (int i = 0; i < pending.Count; i++)
                {
                    var m = pending[i];
                    // Land a move once nothing else sits on its target.
                    if (!holder.TryGetValue(m.Item3, out long occupant) || occupant == m.Item1)
                    {
                        Move(m.Item1, m.Item3, false);
                        pending.RemoveAt(i);
                        i--;
                        progressed = true;
                    }
                }

                if (progressed)
                {
                    continue;
                }

                // Everything left collides: a cycle or a chain into an old number that
                // stays busy. Move a sheet that sits on another move's target to a number
                // nothing uses, then carry on. A target held by a sheet with no move never frees.
                int blocked = pending.FindIndex(m => pending.Any(p => p.Item1 == holder[m.Item3]));
                if (blocked < 0)
                {
                    throw new InvalidOperationException("Sheet number " + pending[0].Item3 + " is held by a sheet that is not being renumbered.");
                }

                var stuck = pending.First(p => p.Item1 == holder[pending[blocked].Item3]);
                string temporary;
                do
                {
                    temporaryCount++;
                    // The count is shared by all sheets, so any temporary after the first gets
                    // "-N". The loop skips names already held.
                    temporary = TemporaryPrefix + stuck.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + (temporaryCount > 1 ? "-" + temporaryCount.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
                } while (holder.ContainsKey(temporary));

                Move(stuck.Item1, temporary, true);
            }

            return steps;
        }

        /// <summary>Replays steps over a starting number map and throws when a step is out of order or collides.</summary>
        public static Dictionary<long, string> Simulate(IEnumerable<(long, string)> allSheets, IEnumerable<RenumberStep> steps)
        {
            var map = allSheets.ToDictionary(s => s.Item1, s => s.Item2);
            foreach (var step in steps)
            {
                if (!string.Equals(map[step.SheetId], step.From, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Step out of order for sheet " + step.SheetId);
                }

                // Another sheet holding a look-alike of the target counts as a collision.
                if (map.Any(p => p.Key != step.SheetId && SheetNaming.NumberComparer.Equals(p.Value, step.To)))
                {
                    throw new InvalidOperationException("Duplicate number " + step.To);
                }

                map[step.SheetId] = step.To;
            }

            return map;
        }
    }
}
