/*
 * Builds a rename SheetPlan from the model's sheets and a RenameRule without writing to the model.
 * It settles which sheets are picked and applies the rule to each in natural number order. Each
 * row is then marked as skipped, invalid or changed. Rows whose new number would clash with
 * another sheet are reverted and marked as errors. Finally RenumberSequencer puts the number moves
 * in an apply order, and notes are added. A sequence number depends on the sort position of its
 * sheet and on whether counting restarts per discipline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// Work out every new sheet number and name from the sheets and the picked rule. Nothing here writes to
    /// the model: the result is what the preview table shows and what applying it goes through.
    /// </summary>
    public static class SheetRenamePlanner
    {
        /// <param name="pickedIds">Picked sheet ids; null or empty means every sheet.</param>
        public static SheetPlan Plan(SheetModel model, IEnumerable<long> pickedIds, RenameRule rule)
        {
            // pickedIds may be null, but a missing model or rule throws at once.
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (rule == null) throw new ArgumentNullException(nameof(rule));

            // The set drops duplicate ids, so a sheet picked twice gets one row and one sequence
            // index.
            var picked = new HashSet<long>(pickedIds ?? Enumerable.Empty<long>());
            var plan = new SheetPlan(SheetPlanKind.Rename);

            // A find/replace with nothing picked means every sheet whose number or name holds the text.
            if (picked.Count == 0 && rule.Operation == RenameOperation.FindReplace && rule.Find.Length > 0)
            {
                var cmp = rule.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                // Matches against the current number or name, before the rule changes it.
                foreach (var s in model.Sheets.Where(s => (rule.Target == RenameTarget.Number ? s.Number : s.Name).IndexOf(rule.Find, cmp) >= 0))
                    picked.Add(s.Id);
                // The count is read after the loop, so it is the number of sheets the find text
                // matched.
                plan.Notes.Add("No sheets were picked, so every sheet whose " + (rule.Target == RenameTarget.Number ? "number" : "name") + " holds \"" + rule.Find + "\" is included (" + picked.Count + ").");
            }

            // Picked ids with no sheet in the model are ignored, and the natural sort order
            // decides which sheet gets which sequence index.
            var rows = model.Sheets.Where(s => picked.Contains(s.Id)).OrderBy(s => s.Number, NaturalComparer.Instance).ToList();

            bool swap = rule.Operation == RenameOperation.SwapNumbers;
            // With three picked sheets the reason reads "(3 are picked)." and the plan has no rows
            // at all.
            if (swap && rows.Count != 2)
            {
                plan.Refused = true;
                plan.RefusedReason = "Pick exactly two sheets to swap their numbers (" + rows.Count + (rows.Count == 1 ? " is" : " are") + " picked).";
                return plan;
            }

            // Per-discipline counters for the sequence.
            var counters = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var s in rows)
            {
                // Without a restart every sheet shares the empty key, and so one counter.
                var discipline = rule.RestartPerDiscipline ? SheetNaming.Discipline(s.Number) : string.Empty;
                int index;
                // TryGetValue leaves index at 0 for a new key, so for disciplines A, A, M with a
                // restart the indices run 0, 1, 0 and each discipline starts at Start.
                counters.TryGetValue(discipline, out index);
                counters[discipline] = index + 1;

                // The row starts as a copy of the sheet, so any field the rule leaves alone
                // compares equal in Classify.
                var row = new SheetPlanRow
                {
                    SheetId = s.Id, OldNumber = s.Number, NewNumber = s.Number, OldName = s.Name, NewName = s.Name,
                    TitleBlock = s.TitleBlock,
                };

                if (swap)
                {
                    // One other sheet, two rows: each takes the number the other is holding now.
                    var another = rows[rows[0].Id == s.Id ? 1 : 0];
                    // The names stay as they are; in the clash check below each new number
                    // replaces the other sheet's old one, so a swap does not clash with itself.
                    row.NewNumber = another.Number;
                }
                else if (rule.Target == RenameTarget.Number)
                    row.NewNumber = SheetNaming.Clean(rule.Apply(s.Number, index, s.Number));
                else
                    row.NewName = SheetNaming.Clean(rule.Apply(s.Name, index, s.Number));

                // The row is added before the skip and error checks, so every picked sheet appears
                // in the preview.
                plan.Rows.Add(row);

                // Keep restores the old number and name so the preview shows no proposed change
                // for a skipped sheet.
                if (s.SkipReason != null)
                {
                    Keep(row, s);
                    row.Action = SheetAction.Skipped;
                    row.Reason = s.SkipReason;
                    row.Owner = s.Owner;
                    continue;
                }

                // A swap only moves numbers, so it is checked with the number rule even when
                // Target is set to names.
                var problem = (swap || rule.Target == RenameTarget.Number)
                    ? SheetNaming.NumberProblem(row.NewNumber)
                    : SheetNaming.NameProblem(row.NewName);
                if (problem != null)
                {
                    Keep(row, s);
                    row.Action = SheetAction.Error;
                    row.Reason = problem;
                    continue;
                }

                row.Action = Classify(row);
            }

            // A sheet whose new number another sheet would also hold is an error. Repeated until nothing
            // changes, since keeping one sheet's old number can make a new clash.
            var byId = model.Sheets.ToDictionary(s => s.Id, s => s);
            // Each round rebuilds the final numbers from scratch, so a row reverted in one round
            // shows its old number in the next; the loop stops at the first round that adds no
            // error, or after the capped number of rounds.
            for (int round = 0; round <= model.Sheets.Count + 1; round++)
            {
                // Starts from every sheet's current number, not only the picked ones, so a new
                // number that matches an unpicked sheet is caught.
                var after = model.Sheets.ToDictionary(s => s.Id, s => s.Number);
                foreach (var row in plan.Rows.Where(r => r.Changes)) after[row.SheetId.Value] = row.NewNumber;

                bool changedAny = false;
                // Clashes are found with SheetNaming.NumberComparer rather than plain ordinal
                // equality.
                foreach (var holders in after.GroupBy(p => p.Value, SheetNaming.NumberComparer)
                                             .Where(g => g.Count() > 1).ToList())
                {
                    foreach (var holder in holders)
                    {
                        // Only a row that actually moves to another number is blamed; if A101
                        // moves to A102 while an unpicked sheet holds A102, only the A101 row
                        // becomes an error and is reverted.
                        var row = plan.Rows.FirstOrDefault(r => r.SheetId == holder.Key && r.Changes
                            && !SheetNaming.NumberComparer.Equals(r.OldNumber, r.NewNumber));
                        if (row == null) continue;

                        // The number is copied before Keep overwrites NewNumber, so the reason
                        // names the number that clashed.
                        var newNumber = row.NewNumber;
                        var others = holders.Where(o => o.Key != holder.Key).Select(o => SheetNaming.Holder(byId[o.Key].Number, byId[o.Key].Name, newNumber));
                        Keep(row, byId[holder.Key]);
                        row.Action = SheetAction.Error;
                        row.Reason = "The number " + newNumber + " is taken by " + string.Join(" and ", others) + ". Change one of them";
                        changedAny = true;
                    }
                }
                if (!changedAny) break;
            }

            // Order the number changes so no two sheets hold the same number at once while they are applied.
            var numbered = plan.Rows.Where(r => r.Changes && !string.Equals(r.OldNumber, r.NewNumber, StringComparison.Ordinal))
                                    .Select(r => (r.SheetId.Value, r.OldNumber, r.NewNumber)).ToList();
            // Moves are selected by ordinal comparison, so a case-only change such as "a101" to
            // "A101" is still sent to the sequencer, together with every sheet's current number.
            plan.Steps.AddRange(RenumberSequencer.Order(model.Sheets.Select(s => (s.Id, s.Number)), numbered));

            // Only steps the sequencer marks as temporary are counted for this note.
            int tempBefore = plan.Steps.Count(s => s.Temporary);
            if (tempBefore > 0)
                plan.Notes.Add(tempBefore + " number" + (tempBefore == 1 ? " moves" : "s move") + " through a temporary number first (numbers swap between the picked sheets); no temporary number is left.");
            // This note is added only when some changing row alters a number rather than just a
            // name.
            if (plan.Rows.Any(r => r.Changes && r.Action != SheetAction.Rename))
                plan.Notes.Add("Callouts, sections and elevations that reference these sheets update by themselves in Revit; sheet numbers typed by hand in text notes do not.");

            return plan;
        }

        /// <summary>
        /// Restores both fields from the sheet so a skipped or failed row proposes nothing.
        /// </summary>
        private static void Keep(SheetPlanRow row, ExistingSheet s)
        {
            row.NewNumber = s.Number;
            row.NewName = s.Name;
        }

        /// <summary>What the row amounts to: renumber, rename, both, or nothing at all.</summary>
        private static SheetAction Classify(SheetPlanRow row)
        {
            // Ordinal comparison means a case-only edit counts as a change, so "a101" to "A101" is
            // classified as Renumber.
            var numberChanges = !string.Equals(row.OldNumber, row.NewNumber, StringComparison.Ordinal);
            var nameChanges = !string.Equals(row.OldName, row.NewName, StringComparison.Ordinal);
            if (numberChanges && nameChanges) return SheetAction.RenumberAndRename;
            if (numberChanges) return SheetAction.Renumber;
            return nameChanges ? SheetAction.Rename : SheetAction.Unchanged;
        }
    }
}
