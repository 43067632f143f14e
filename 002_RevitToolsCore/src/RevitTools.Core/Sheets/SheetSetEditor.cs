using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// The logic behind the screen where the list of sheets is edited. Everything that decides
    /// something lives here, where a test can reach it without Revit: what a sheet's number and name
    /// come out as, whether a row is new, where rows go, and what a rename rule does to the set.
    /// </summary>
    public static class SheetSetEditor
    {
        /// <summary>Makes an editable set from the sheets in the model.</summary>
        public static SheetSetInput FromModel(SheetModel model)
        {
            // Rows start in natural number order (so 2 comes before 10), which lets Insert find a
            // place for rows added later by scanning for the first larger number.
            var input = new SheetSetInput();
            foreach (var sheet in model.Sheets.OrderBy(s => s.Number, NaturalComparer.Instance))
            {
                input.Items.Add(new SheetSetItem
                {
                    SheetId = sheet.Id,
                    InSet = sheet.AppearsInSheetList && !sheet.IsPlaceholder
                });
            }
            return input;
        }

        /// <summary>
        /// Reads what was typed for the bigger set the printed number belongs to. Left switched off, or
        /// with nothing typed where a starting sheet number is needed, the page will not be changed; the
        /// total may be left empty on its own. The text that comes back is what would keep the work from
        /// being done, and empty where it would not, so the caller has only to show it.
        /// </summary>
        /// <param name="on">Whether the bigger set the printed number belongs to is being worked with.</param>
        public static string ParseBiggerSet(bool on, string startText, string totalText,
            CultureInfo culture, out int start, out int? total)
        {
            // Both out values are set before any return, so a caller gets start 1 and no total
            // when the set is off or the text is rejected.
            start = 1;
            total = null;
            if (!on)
            {
                return string.Empty;
            }
            var problem = string.Empty;
            // NumberStyles.Integer takes an optional sign but no group separators, and anything
            // below 1 is refused. "0" or "-3" give the message, and start stays 1.
            if (int.TryParse((startText ?? string.Empty).Trim(), NumberStyles.Integer, culture, out var first) && first >= 1)
            {
                start = first;
            }
            else
            {
                problem = "Type the number of the first sheet of this set as a whole number (for example 16).";
            }
            // The total is checked on its own, even when the start was refused. If both are
            // rejected, only the total's message comes back.
            var whole = (totalText ?? string.Empty).Trim();
            if (whole.Length > 0)
            {
                if (int.TryParse(whole, NumberStyles.Integer, culture, out var count) && count >= 1)
                {
                    total = count;
                }
                else
                {
                    problem = "Type the total number of sheets in the bigger set as a whole number, or leave it empty.";
                }
            }
            return problem;
        }

        /// <summary>The number column as the screen shows it — what was typed, else the sheet as the model has it.</summary>
        public static string ShownNumber(SheetModel model, SheetSetItem item)
        {
            // A new row keeps its typed number on NewRow. The item's own Number is only used for
            // sheets already in the model.
            if (item.NewRow != null)
            {
                return SheetNaming.Clean(item.NewRow.Number);
            }
            var existing = model.Sheets.FirstOrDefault(x => x.Id == item.SheetId);
            // A null Number means nothing was typed, so the model's number shows. An empty string
            // is still typed text. A row whose sheet has left the model shows an empty number.
            return item.Number != null ? SheetNaming.Clean(item.Number) : existing?.Number ?? string.Empty;
        }

        /// <summary>The name column as the screen shows it — what was typed, else the sheet as the model has it.</summary>
        public static string ShownName(SheetModel model, SheetSetItem item)
        {
            if (item.NewRow != null)
            {
                return SheetNaming.Clean(item.NewRow.Name);
            }
            var existing = model.Sheets.FirstOrDefault(x => x.Id == item.SheetId);
            return item.Name != null ? SheetNaming.Clean(item.Name) : existing?.Name ?? string.Empty;
        }

        /// <summary>Brings a built set into line with the model after it changed underneath.</summary>
        /// <remarks>
        /// Rows whose sheet is gone are taken out, sheets the set does not hold yet are put in by
        /// number, and a typed number or name the model already has is dropped. New rows are never
        /// taken away.
        /// </remarks>
        public static void Reconcile(SheetModel model, SheetSetInput input)
        {
            var ids = new HashSet<long>(model.Sheets.Select(s => s.Id));
            // New rows have no SheetId, so this only takes out rows for sheets that have gone.
            input.Items.RemoveAll(i => i.SheetId.HasValue && !ids.Contains(i.SheetId.Value));
            var have = new HashSet<long>(input.Items.Where(i => i.SheetId.HasValue).Select(i => i.SheetId.Value));
            // Missing sheets are added in number order, so when two of them share a number, they
            // keep the model's order.
            foreach (var sheet in model.Sheets.Where(s => !have.Contains(s.Id)).OrderBy(s => s.Number, NaturalComparer.Instance))
            {
                Insert(model, input, new SheetSetItem
                {
                    SheetId = sheet.Id,
                    InSet = sheet.AppearsInSheetList && !sheet.IsPlaceholder
                });
            }
            foreach (var item in input.Items.Where(i => i.SheetId.HasValue))
            {
                // First cannot fail here because rows whose sheet is gone were removed above.
                var existing = model.Sheets.First(x => x.Id == item.SheetId);
                // A typed value that now equals the model's is cleared, so the row stops counting
                // as staged.
                if (item.Number != null && string.Equals(SheetNaming.Clean(item.Number), existing.Number, StringComparison.Ordinal))
                {
                    item.Number = null;
                }
                if (item.Name != null && string.Equals(SheetNaming.Clean(item.Name), existing.Name, StringComparison.Ordinal))
                {
                    item.Name = null;
                }
            }
        }

        /// <summary>Puts a row in number order: before the first row whose number sorts after it, else at the end.</summary>
        private static void Insert(SheetModel model, SheetSetInput input, SheetSetItem item)
        {
            var number = ShownNumber(model, item);
            // A row with no number always goes to the end.
            var at = input.Items.Count;
            if (number.Length > 0)
            {
                for (var i = 0; i < input.Items.Count; i++)
                {
                    // The compare is strict, so a row goes after the rows whose number equals its
                    // own. If rows were moved by hand, this is the first larger number, not a full
                    // sorted position.
                    if (NaturalComparer.Instance.Compare(number, ShownNumber(model, input.Items[i])) < 0)
                    {
                        at = i;
                        break;
                    }
                }
            }
            input.Items.Insert(at, item);
        }

        /// <summary>
        /// Takes in the rows of a sheets listing. A row whose number matches a sheet already in the set
        /// that has no listed row yet is attached to that sheet, so adding the same listing twice does
        /// not make the same sheets twice; any other row becomes a new sheet in number order.
        /// </summary>
        public static SheetSetAddResult Add(SheetModel model, SheetSetInput input, IEnumerable<SheetListRow> lines)
        {
            var result = new SheetSetAddResult();
            foreach (var line in lines)
            {
                if (line == null)
                {
                    continue;
                }
                var row = new SheetListRow
                {
                    Line = input.NextLine++,
                    SourceLine = line.ShownLine,
                    Number = line.Number.Trim(),
                    Name = line.Name.Trim(),
                    TitleBlock = line.TitleBlock.Trim()
                };
                row.Extras.AddRange(line.Extras);
                var number = SheetNaming.Clean(row.Number);
                // A row stating a number a sheet already carries is matched to that sheet rather than
                // added as new: the exact compare first, then the look-alike one for a number written
                // differently.
                var existing = SheetNaming.NumberKey(number).Length == 0 ? null
                    : input.Items.FirstOrDefault(i => !i.IsNew && SheetNaming.NumberComparer.Equals(ShownNumber(model, i), number))
                      ?? input.Items.FirstOrDefault(i => !i.IsNew && SheetNaming.LookAlikeComparer.Equals(ShownNumber(model, i), number));
                // A sheet takes one listed row only. For a listing with A101 twice, the first row
                // attaches to sheet A101 and the second becomes a new sheet.
                if (existing != null && existing.Listed == null)
                {
                    existing.Listed = row;
                    result.Matched++;
                    continue;
                }
                Insert(model, input, new SheetSetItem { NewRow = row, InSet = true });
                result.Added++;
            }
            return result;
        }

        /// <summary>Undoes what was built for new sheets that did not make it into the plan.</summary>
        public static int RemoveNew(SheetSetInput input, ISet<string> keys)
            => input.Items.RemoveAll(i => i.IsNew && keys.Contains(i.Key));

        /// <summary>Puts the rows in number order, keeping the order of rows with the same number.</summary>
        public static void SortByNumber(SheetModel model, SheetSetInput input)
        {
            // ThenBy on the old index keeps rows with equal numbers in their current order.
            var ordered = input.Items.Select((item, at) => new { item, at })
                .OrderBy(p => ShownNumber(model, p.item), NaturalComparer.Instance)
                .ThenBy(p => p.at)
                .Select(p => p.item)
                .ToList();
            // The same list is refilled rather than replaced, so anything holding input.Items sees
            // the new order.
            input.Items.Clear();
            input.Items.AddRange(ordered);
        }

        /// <summary>
        /// Moves the picked rows one place up or down. Hidden rows do not move in between: they stay
        /// where they are and the chosen rows go past them, so they end up next to the row they were
        /// beside. Returns false when nothing would move — either nothing is picked or the rows are at
        /// the end already.
        /// </summary>
        public static bool Move(SheetSetInput input, ISet<string> keys, int direction,
            Func<SheetSetItem, bool> shown = null)
        {
            if (shown == null)
            {
                // Without a filter, every row counts as shown.
                shown = _ => true;
            }
            var moved = false;
            var list = input.Items;
            var selected = Enumerable.Range(0, list.Count)
                .Where(i => keys.Contains(list[i].Key))
                .ToList();
            if (direction > 0)
            {
                // Moving down works from the bottom row up, so each picked row moves before the
                // one above it is handled, and the picked rows keep their order.
                selected.Reverse();
            }
            foreach (var at in selected)
            {
                var target = at + direction;
                // Hidden rows and other picked rows are stepped over. For picked rows 0 and 1
                // moving up, neither finds a place, so the block stays whole at the top.
                while (target >= 0 && target < list.Count && (!shown(list[target]) || keys.Contains(list[target].Key)))
                {
                    target += direction;
                }
                if (target < 0 || target >= list.Count)
                {
                    continue;
                }
                var row = list[at];
                // The row is removed and then inserted at target. Moving down, removal shifts the
                // rows below it up one, so the row lands just after the target row. Moving up, it
                // lands just before.
                list.RemoveAt(at);
                list.Insert(target, row);
                moved = true;
            }
            return moved;
        }

        /// <summary>
        /// Puts the picked rows together, in this order, just above the row that was under the mouse.
        /// Rows that are not picked stay where they are above or below the block. Returns false when
        /// the target is a picked row, or nothing is picked.
        /// </summary>
        public static bool MoveBefore(SheetSetInput input, ISet<string> keys, string targetKey)
        {
            if (keys.Contains(targetKey))
            {
                return false;
            }
            var picked = input.Items.Where(i => keys.Contains(i.Key)).ToList();
            if (picked.Count == 0)
            {
                return false;
            }
            // The picked rows are removed first, and the target is then found in the shortened
            // list. They are put back in the order they had.
            input.Items.RemoveAll(i => keys.Contains(i.Key));
            var at = input.Items.FindIndex(i => i.Key == targetKey);
            // When the target key is not in the list, the block goes to the end.
            input.Items.InsertRange(at < 0 ? input.Items.Count : at, picked);
            return true;
        }

        /// <summary>How many rows carry something — what the hint counts as waiting to apply.</summary>
        public static int Staged(SheetSetInput input)
            => input.Items.Count(i => i.IsNew || i.Number != null || i.Name != null || i.Listed != null
                || i.XOfYText.Trim().Length > 0);

        /// <summary>Applies a rename rule to the picked rows and writes what it gives back into the set.</summary>
        /// <remarks>
        /// Planning works on a copy of the model, with every new row keyed by the negative of its
        /// line so those keys are never confused with real sheet ids.
        /// </remarks>
        public static SheetSetRuleResult ApplyRule(SheetModel model, SheetSetInput input,
            ISet<string> pickedKeys, RenameRule rule)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            if (rule == null)
            {
                throw new ArgumentNullException(nameof(rule));
            }
            var result = new SheetSetRuleResult();
            // The plan runs on a separate model, so the real model's sheet list is not changed.
            var planModel = new SheetModel();
            planModel.TitleBlocks.AddRange(model.TitleBlocks);
            planModel.SheetParameters.AddRange(model.SheetParameters);
            var keysById = new Dictionary<long, SheetSetItem>();
            var inList = new HashSet<long>(input.Items.Where(i => i.SheetId.HasValue).Select(i => i.SheetId.Value));
            // Sheets left out of the set still go into the plan model, so every number the model
            // holds is there while planning.
            foreach (var sheet in model.Sheets.Where(s => !inList.Contains(s.Id)))
            {
                planModel.Sheets.Add(sheet);
            }
            foreach (var item in input.Items)
            {
                if (item.IsNew)
                {
                    // The id is the negative of the row's line. keysById turns it back into the
                    // row when the plan comes back.
                    var id = -item.NewRow.Line;
                    keysById[id] = item;
                    planModel.Sheets.Add(new ExistingSheet
                    {
                        Id = id,
                        Number = ShownNumber(model, item),
                        Name = ShownName(model, item)
                    });
                    continue;
                }
                var existing = model.Sheets.FirstOrDefault(x => x.Id == item.SheetId);
                if (existing == null)
                {
                    continue;
                }
                // Existing sheets are planned with their shown number and name, so typed edits
                // count.
                keysById[existing.Id] = item;
                var copy = new ExistingSheet
                {
                    Id = existing.Id,
                    Number = ShownNumber(model, item),
                    Name = ShownName(model, item),
                    IsPlaceholder = existing.IsPlaceholder,
                    AppearsInSheetList = existing.AppearsInSheetList,
                    TitleBlock = existing.TitleBlock,
                    Decision = existing.Decision,
                    Owner = existing.Owner
                };
                // The copy gets its own Values dictionary rather than sharing the model sheet's.
                foreach (var kv in existing.Values)
                {
                    copy.Values[kv.Key] = kv.Value;
                }
                planModel.Sheets.Add(copy);
            }
            // Only picked rows are handed to the planner by id. Unpicked rows are there only as
            // context.
            var picked = keysById.Where(p => pickedKeys.Contains(p.Value.Key)).Select(p => p.Key).ToList();
            var plan = SheetRenamePlanner.Plan(planModel, picked, rule);
            // A refused plan writes nothing back into the set.
            if (plan.Refused)
            {
                result.Refused = plan.RefusedReason;
                return result;
            }
            foreach (var note in plan.Notes)
            {
                result.Notes.Add(note);
            }
            foreach (var row in plan.Rows)
            {
                // Plan rows with no id, or with one that maps to no row in the set, are ignored.
                if (!row.SheetId.HasValue || !keysById.TryGetValue(row.SheetId.Value, out var item))
                {
                    continue;
                }
                if (row.Action == SheetAction.Skipped)
                {
                    result.Skipped++;
                    continue;
                }
                if (row.Action == SheetAction.Error)
                {
                    // Each problem text is listed once, however many rows give it.
                    if (!result.Problems.Contains(row.Reason))
                    {
                        result.Problems.Add(row.Reason);
                    }
                    continue;
                }
                if (!row.Changes)
                {
                    continue;
                }
                result.Changed++;
                if (item.IsNew)
                {
                    item.NewRow.Number = row.NewNumber;
                    item.NewRow.Name = row.NewName;
                }
                else
                {
                    var existing = model.Sheets.First(x => x.Id == item.SheetId);
                    // A value equal to the model's is stored as null, the same rule Reconcile
                    // uses, so it does not count as staged.
                    item.Number = string.Equals(row.NewNumber, existing.Number, StringComparison.Ordinal) ? null : row.NewNumber;
                    item.Name = string.Equals(row.NewName, existing.Name, StringComparison.Ordinal) ? null : row.NewName;
                }
            }
            return result;
        }
    }
}
