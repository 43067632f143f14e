using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// Plans a whole set of sheets from a sheet list: renumbering, renaming, new sheets and
    /// the Sheet X of Y tag. The plan never changes the model.
    /// </summary>
    public static class SheetSetPlanner
    {
        /// <summary>
        /// Plans a set of sheets. Every listed sheet is checked and given its new number and
        /// name, and new rows are planned by <see cref="SheetCreatePlanner"/>. The
        /// renumbering is put by <see cref="RenumberSequencer"/> into an order in which no
        /// number is used twice.
        /// </summary>
        public static SheetPlan Plan(
            SheetModel model,
            SheetSetInput input,
            CultureInfo? culture = null)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (input == null) throw new ArgumentNullException("input");
            CultureInfo c = culture ?? CultureInfo.CurrentCulture;
            SheetCreateOptions o = input.Create ?? new SheetCreateOptions();

            SheetPlan plan = new SheetPlan(SheetPlanKind.Set);
            // ToDictionary throws if two model sheets share an id.
            Dictionary<long, ExistingSheet> byId = model.Sheets.ToDictionary(s => s.Id);
            List<Entry> entries = new List<Entry>();
            int gone = 0;                  // listed sheets no longer in the model

            // 1. One row per line of the list. Placeholders the list did not build are sheets
            //    already in the model; renumbering them does not create them.
            foreach (SheetSetItem item in input.Items)
            {
                Entry e = new Entry { Item = item };

                if (item.IsNew)
                {
                    // The row starts as an error. Only a row the shared planner reports back on
                    // the same line replaces it, so a new row it does not report stays refused.
                    e.Row = new SheetPlanRow
                    {
                        Key = item.Key,
                        Line = item.NewRow!.Line,
                        NewNumber = SheetNaming.Clean(item.NewRow.Number),
                        NewName = SheetNaming.Clean(item.NewRow.Name),
                        Action = SheetAction.Error,
                        Reason = "This row could not be planned"
                    };
                    entries.Add(e);
                    continue;
                }

                // A row that is not new must carry a SheetId; the cast throws when it is missing.
                if (!byId.TryGetValue((long)item.SheetId!, out ExistingSheet? s))
                {
                    gone++;
                    continue;
                }

                e.Sheet = s;
                SheetPlanRow row = new SheetPlanRow
                {
                    Key = item.Key,
                    SheetId = s.Id,
                    OldNumber = s.Number,
                    NewNumber = s.Number,
                    OldName = s.Name,
                    NewName = s.Name,
                    TitleBlock = s.TitleBlock,
                    Action = SheetAction.Unchanged
                };
                e.Row = row;
                entries.Add(e);

                // A row that changes nothing is only reported.
                string number = item.Number == null ? s.Number : SheetNaming.Clean(item.Number);
                string name = item.Name == null ? s.Name : SheetNaming.Clean(item.Name);
                bool renumbered = !string.Equals(number, s.Number, StringComparison.Ordinal);
                bool renamed = !string.Equals(name, s.Name, StringComparison.Ordinal);
                if (!renumbered && !renamed) continue;

                // The number is checked before the name, and only one problem is reported. A bad
                // name on a row with a bad number is not mentioned.
                string? bad = !renumbered ? null : SheetNaming.NumberProblem(number);
                if (bad == null && renamed) bad = SheetNaming.NameProblem(name);
                // Validity is judged before ownership, so bad text on another writer's sheet shows
                // as an error rather than as skipped.
                if (bad != null)
                {
                    row.Action = SheetAction.Error;
                    row.Reason = bad;
                    continue;
                }

                // A sheet somebody else made stays; naming it would override that.
                if (s.SkipReason != null)
                {
                    row.Action = SheetAction.Skipped;
                    row.Reason = s.SkipReason;
                    row.Owner = s.Owner;
                    continue;
                }

                row.NewNumber = number;
                row.NewName = name;
                row.Action = Classify(row);
            }

            // 2. Collisions, judged on the whole proposed set. A listed sheet that is moved
            //    onto a number another sheet will hold is an error, and the number is named;
            //    a swap the sequencer can break is left out of this.
            for (int pass = 0; pass < model.Sheets.Count + 2; pass++)
            {
                Dictionary<long, string> proposed = model.Sheets.ToDictionary(s => s.Id, s => s.Number);
                foreach (Entry e in entries.Where(e => e.Sheet != null && e.Row.Changes))
                {
                    // A swap (A to B, B to A) leaves every number held once, so it never forms a
                    // group here. The sequencer orders it through a temporary number.
                    proposed[(long)e.Row.SheetId!] = e.Row.NewNumber;
                }

                bool any = false;
                foreach (IGrouping<string, KeyValuePair<long, string>> g in
                    proposed.GroupBy(p => p.Value, SheetNaming.NumberComparer).Where(g => g.Count() > 1))
                {
                    foreach (KeyValuePair<long, string> pair in g)
                    {
                        Entry? want = entries.FirstOrDefault(x =>
                            x.Sheet != null && x.Sheet.Id == pair.Key && x.Row.Changes &&
                            !SheetNaming.NumberComparer.Equals(x.Row.OldNumber, x.Row.NewNumber));
                        // A sheet that keeps its number is the one holding it, so only the mover
                        // is refused. If no sheet in a group moves, the duplicate already exists
                        // in the model and is left as it is.
                        if (want == null) continue;

                        string wanted = want.Row.NewNumber;
                        IEnumerable<string> others = g.Where(o => o.Key != pair.Key)
                            .Select(o => SheetNaming.Holder(byId[o.Key].Number, byId[o.Key].Name, wanted));

                        // Both the number and the name go back, so the row's rename is dropped
                        // along with its renumber. The old number is held again for the next pass
                        // to judge.
                        want.Row.NewNumber = want.Row.OldNumber;
                        want.Row.NewName = want.Row.OldName;
                        want.Row.Action = SheetAction.Error;
                        want.Row.Reason =
                            "The number " + wanted + " is taken by " + string.Join(" and ", others) +
                            ". Change one of them";
                        any = true;
                    }
                }

                if (!any) break;
            }

            // 3. Every sheet as it will be once this is applied, for the rows judged against
            //    the rest of the model. Only the numbers and names matter.
            SheetModel virtualModel = Virtual(model, entries);
            // Keys compare by look-alike, so a new number that only resembles an existing one
            // counts as taken. When two sheets look alike, the later one is kept as the holder.
            Dictionary<string, ExistingSheet> afterNumbers = new Dictionary<string, ExistingSheet>(
                SheetNaming.LookAlikeComparer);
            foreach (ExistingSheet s in virtualModel.Sheets) afterNumbers[s.Number] = s;

            // 4. The new rows take part in the collision and placeholder tests, so the whole
            //    proposed list is planned at once by the shared rule.
            List<(Entry Entry, SheetListRow Row)> decided = new List<(Entry, SheetListRow)>();
            foreach (Entry e in entries)
            {
                if (e.Item.IsNew) decided.Add((e, e.Item.NewRow!));
                else if (e.Item.Listed != null && e.Row.Action != SheetAction.Error)
                    decided.Add((e, e.Item.Listed));
            }

            // Two rows that landed on one number are caught here, not by the planner, because
            // a planner must plan what it is given: the second one up would refuse the first,
            // naming a conflict that sits further down the list, and leave the row that
            // actually asked to fix it untouched. Where two rows land on one number, neither
            // of them is planned: both are told so, and which of them is wrong is the user's
            // call.
            HashSet<Entry> duplicated = new HashSet<Entry>();
            // Rows are grouped by the number the list asked for, under NumberKey. Blank numbers
            // are left out here and go on to the shared planner.
            foreach (IGrouping<string, (Entry Entry, SheetListRow Row)> group in decided
                .Where(p => SheetNaming.NumberKey(p.Row.Number).Length > 0)
                .GroupBy(p => SheetNaming.NumberKey(p.Row.Number))
                .Where(g => g.Count() > 1))
            {
                List<int> shown = group.Select(p => p.Row.ShownLine).ToList();
                List<string> words = group.Select(p => p.Row.Number).ToList();
                foreach ((Entry Entry, SheetListRow Row) pair in group)
                {
                    duplicated.Add(pair.Entry);
                    SheetPlanRow row = pair.Entry.Row;
                    // A sheet in the model goes back to its old number and name. A new row keeps
                    // its number so the message can quote it.
                    if (!pair.Entry.Item.IsNew)
                    {
                        row.NewNumber = row.OldNumber;
                        row.NewName = row.OldName;
                    }
                    row.Action = SheetAction.Error;
                    row.Reason = SheetCreatePlanner.MoreThanOnce(
                        pair.Entry.Item.IsNew ? pair.Row.Number : row.OldNumber, shown, words);
                }
            }

            List<SheetListRow> rows = new List<SheetListRow>();
            foreach (Entry e in entries)
            {
                if (duplicated.Contains(e)) continue;

                // The shared planner does not notice that a row takes a number another row is
                // moving away to; that is a fact about this list, not about the model, and
                // leaving it to two steps to find usually fails the Revit check.
                if (e.Item.IsNew)
                {
                    string number = SheetNaming.Clean(e.Item.NewRow!.Number);
                    // A blank number skips this test and is left to the shared planner.
                    if (number.Length > 0 && afterNumbers.TryGetValue(number, out ExistingSheet? holder))
                    {
                        Entry? other = entries.FirstOrDefault(x => x.Sheet != null && x.Sheet.Id == holder.Id);
                        // This tells a listed sheet moving onto the number apart from a sheet that
                        // simply holds it.
                        bool moves = other != null && other.Row.Changes &&
                                     !SheetNaming.NumberComparer.Equals(other.Row.OldNumber, other.Row.NewNumber);
                        e.Row.Action = SheetAction.Error;
                        e.Row.Reason = moves
                            ? "The number " + number + " would be used twice: sheet " + other!.Row.OldNumber +
                              " (" + other.Row.OldName + ") is renumbered to it. Change one of them"
                            : "The number " + number + " already exists (sheet " + holder.Name +
                              "). To rename that sheet instead, remove this row and use Rename or renumber";
                        continue;
                    }
                    rows.Add(e.Item.NewRow!);
                }
                else if (e.Item.Listed != null && e.Row.Action != SheetAction.Error)
                {
                    // The number is the one planned above, after the collision checks. The name is
                    // the list's own text; Merge later takes the name the shared planner settles
                    // on.
                    SheetListRow row = new SheetListRow
                    {
                        Line = e.Item.Listed.Line,
                        SourceLine = e.Item.Listed.SourceLine,
                        Number = e.Row.NewNumber,
                        Name = e.Item.Listed.Name,
                        TitleBlock = e.Item.Listed.TitleBlock
                    };
                    row.Extras.AddRange(e.Item.Listed.Extras);
                    rows.Add(row);
                }
            }

            // This is planned against the virtual model, where a listed sheet already carries its
            // planned number.
            SheetPlan created = SheetCreatePlanner.Plan(virtualModel, rows, o);
            plan.Refused = created.Refused;
            plan.RefusedReason = created.RefusedReason;
            foreach (string note in created.Notes) plan.Notes.Add(note);

            // The shared planner reports rows with remapped numbers and reasons; join its
            // rows back by line.
            Dictionary<int, SheetPlanRow> byLine = created.Rows.ToDictionary(r => r.Line);
            foreach (Entry e in entries)
            {
                if (duplicated.Contains(e)) continue;

                if (e.Item.IsNew)
                {
                    if (byLine.TryGetValue(e.Row.Line, out SheetPlanRow? reported))
                    {
                        reported.Key = e.Item.Key;
                        e.Row = reported;
                    }
                }
                else if (e.Item.Listed != null && byLine.TryGetValue(e.Item.Listed.Line, out SheetPlanRow? took))
                {
                    Merge(e.Row, took);
                }
            }

            // 5. The whole-set jobs on every sheet the set plans.
            Number(model, input, entries, plan, c);

            // 6. The order. The sequencer folds a take straight into a move, so what it writes
            //    is every rename that changes a sheet, in an order nothing collides and no new
            //    sheet is still holding.
            List<(long Sheet, string From, string To)> numberMoves = entries
                .Where(e => e.Sheet != null && e.Row.Changes &&
                            !string.Equals(e.Row.OldNumber, e.Row.NewNumber, StringComparison.Ordinal))
                .Select(e => (e.Row.SheetId!.Value, e.Row.OldNumber, e.Row.NewNumber))
                .ToList();
            plan.Steps.AddRange(RenumberSequencer.Order(
                model.Sheets.Select(s => (s.Id, s.Number)), numberMoves));

            int through = plan.Steps.Count(s => s.Temporary);
            if (through > 0)
            {
                plan.Notes.Add(through + " number" + (through == 1 ? " moves" : "s move") +
                    " through a temporary number first (numbers swap); no temporary number is left.");
            }

            // Every row, in the order the list had them.
            foreach (Entry e in entries) plan.Rows.Add(e.Row);

            // Callouts, sections and elevations follow a sheet by its id, not its number, so
            // none of them needs editing. A sheet number typed by hand into a text note does,
            // and that does not happen here.
            if (plan.Rows.Any(r => r.Changes && r.OldNumber.Length > 0 && r.OldNumber != r.NewNumber))
            {
                plan.Notes.Add(
                    "Callouts, sections and elevations that reference renumbered sheets update by " +
                    "themselves in Revit; sheet numbers typed by hand in text notes do not.");
            }
            if (gone > 0) plan.Notes.Add(gone + (gone == 1 ? " sheet in the list is" : " sheets in the list are") +
                " no longer in the model and " + (gone == 1 ? "is" : "are") + " left out.");

            int unlisted = model.Sheets.Count - entries.Count(e => e.Sheet != null);
            if (unlisted > 0)
            {
                plan.Notes.Add(unlisted + (unlisted == 1 ? " sheet in the model is" : " sheets in the model are") +
                    " not in the list (made since the window read the model) and " + (unlisted == 1 ? "is" : "are") + " not touched.");
            }

            return plan;
        }

        /// <summary>
        /// This builds a copy of the model with each planned renumber and rename applied. Rows that
        /// change nothing keep the model's number and name.
        /// </summary>
        private static SheetModel Virtual(SheetModel model, List<Entry> entries)
        {
            SheetModel m = new SheetModel();
            m.TitleBlocks.AddRange(model.TitleBlocks);
            m.SheetParameters.AddRange(model.SheetParameters);
            Dictionary<long, SheetPlanRow> byId = entries
                .Where(e => e.Sheet != null)
                .ToDictionary(e => e.Sheet!.Id, e => e.Row);

            foreach (ExistingSheet s in model.Sheets)
            {
                ExistingSheet copy = new ExistingSheet
                {
                    Id = s.Id,
                    Number = s.Number,
                    Name = s.Name,
                    IsPlaceholder = s.IsPlaceholder,
                    AppearsInSheetList = s.AppearsInSheetList,
                    TitleBlock = s.TitleBlock,
                    Decision = s.Decision,
                    Owner = s.Owner
                };
                foreach (KeyValuePair<string, string> v in s.Values) copy.Values[v.Key] = v.Value;

                if (byId.TryGetValue(s.Id, out SheetPlanRow? row) && row.Changes)
                {
                    copy.Number = row.NewNumber;
                    copy.Name = row.NewName;
                }
                m.Sheets.Add(copy);
            }
            return m;
        }

        /// <summary>
        /// Merge folds the shared planner's row for a listed sheet into this one. The number is
        /// never taken from cp, because the planner was given the number already planned here.
        /// </summary>
        private static void Merge(SheetPlanRow row, SheetPlanRow cp)
        {
            switch (cp.Action)
            {
                case SheetAction.Skipped:
                    // With no owner, the skip concerns only the listed name, and the row's
                    // renumber still stands.
                    if (cp.Owner.Length > 0)
                    {
                        // Another writer's sheet stays, whatever the list said about it.
                        row.Action = SheetAction.Skipped;
                        row.Reason = cp.Reason;
                        row.Owner = cp.Owner;
                    }
                    else row.Reason = "The listed name was not used: " + cp.Reason;
                    return;

                case SheetAction.ConvertPlaceholder:
                    row.NewName = cp.NewName;
                    row.TitleBlockId = cp.TitleBlockId;
                    row.TitleBlock = cp.TitleBlock;
                    row.Reason = cp.Reason;
                    row.Parameters.AddRange(cp.Parameters);
                    row.Action = SheetAction.ConvertPlaceholder;
                    return;

                // An error undoes the renumber as well, not just the rename.
                case SheetAction.Error:
                    row.NewNumber = row.OldNumber;
                    row.NewName = row.OldName;
                    row.Action = SheetAction.Error;
                    row.Reason = cp.Reason;
                    return;
            }

            row.NewName = cp.NewName;
            row.Reason = cp.Reason;
            row.Parameters.AddRange(cp.Parameters);
            row.Action = Reclassify(row);
        }

        private static SheetAction Classify(SheetPlanRow row)
        {
            bool renumbered = !string.Equals(row.OldNumber, row.NewNumber, StringComparison.Ordinal);
            bool renamed = !string.Equals(row.OldName, row.NewName, StringComparison.Ordinal);
            return renumbered && renamed ? SheetAction.RenumberAndRename
                : renumbered ? SheetAction.Renumber
                : renamed ? SheetAction.Rename : SheetAction.Unchanged;
        }

        /// <summary>
        /// A row whose only work is parameter values is SetParameters, not Unchanged.
        /// </summary>
        private static SheetAction Reclassify(SheetPlanRow row)
        {
            SheetAction a = Classify(row);
            return a == SheetAction.Unchanged && row.Parameters.Count > 0 ? SheetAction.SetParameters : a;
        }

        private static void Number(SheetModel model, SheetSetInput input, List<Entry> entries, SheetPlan plan, CultureInfo c)
        {
            SheetIndexOptions ix = input.Index ?? new SheetIndexOptions();

            // The sheets that get their place in the sequence written: the ones the set
            // builds, and the set-owned sheets already in the model.
            List<Entry> writers = new List<Entry>();
            foreach (Entry e in entries)
            {
                // New rows count only when they are not errors. A listed sheet in the model keeps
                // its place even when its row is an error, so that error does not shift the
                // positions after it. A placeholder in the model counts only when it is being
                // converted.
                bool writer = e.Item.InSet && e.Row.Action != SheetAction.NewPlaceholder &&
                              (e.Sheet != null || e.Row.Action != SheetAction.Error) &&
                              (e.Sheet == null || !e.Sheet.IsPlaceholder || e.Row.Action == SheetAction.ConvertPlaceholder);
                e.Row.InSet = writer;
                if (writer) writers.Add(e);
            }

            // A StartAt below 1 is taken as 1. With no bigger set, Y is the last position: start 3
            // with 10 writers runs 3 to 12, so Y is 12.
            int start = Math.Max(1, input.StartAt);
            int bigger = input.BiggerTotal ?? (start - 1 + writers.Count);

            // The two parameters the tag is written into.
            string? problem = null;
            if (ix.SequenceParameter.Trim().Length == 0)
            {
                problem = "This model has no sheet parameter set up for Sheet X of Y yet. Pick one under More options.";
            }
            else
            {
                problem = SheetIndexPlanner.OptionsProblem(model, ix) ?? string.Empty;
            }
            if (problem.Length == 0 && !string.IsNullOrEmpty(input.BiggerProblem)) problem = input.BiggerProblem;
            // For example, a bigger total of 10 with start 3 and 10 writers runs to 12, which is
            // refused.
            if (problem.Length == 0 && input.BiggerTotal != null && input.BiggerTotal < start - 1 + writers.Count)
            {
                problem = "The bigger set has " + input.BiggerTotal + " sheets, but this set runs to sheet " +
                          (start - 1 + writers.Count) + ".";
            }

            ParameterInfo? pX = null, pY = null;
            // With a problem, pX stays null, so no value is written. Every row still gets its X of
            // Y text for the report below.
            if (problem.Length == 0)
            {
                pX = model.Parameter(ix.SequenceParameter);
                // An empty total parameter leaves pY null. The whole tag then goes into the
                // sequence parameter through ix.Format.
                pY = ix.TotalParameter.Trim().Length == 0 ? null : model.Parameter(ix.TotalParameter);
            }
            plan.NumberingProblem = problem;

            for (int i = 0; i < writers.Count; i++)
            {
                Entry e = writers[i];
                string x = (start + i).ToString(CultureInfo.InvariantCulture);
                string y = bigger.ToString(CultureInfo.InvariantCulture);
                string text = e.Item.XOfYText.Trim();
                bool own = text.Length > 0;
                // Own text like "5 of 12" gives X 5 and Y 12. Other text is kept as it stands only
                // when one parameter takes the whole tag. With two parameters the automatic
                // numbers are used instead.
                if (own)
                {
                    Match m = XOfYPattern.Match(text);
                    if (m.Success) { x = m.Groups[1].Value; y = m.Groups[2].Value; }
                    else if (pY != null)
                    {
                        own = false;
                        e.Row.Reason = "Sheet X of Y: \"" + text + "\" is not like 5 of 12, so the automatic value is used";
                    }
                }

                // What the report names: the text the parameter would say, or the one asked for.
                e.Row.XOfY = own && !XOfYPattern.IsMatch(text) ? text : x + " of " + y;

                if (pX == null || e.Row.Action == SheetAction.Error) continue;

                ExistingSheet? s = e.Sheet;
                if (s != null && s.SkipReason != null)
                {
                    // Some other writer's sheet is left alone, and so is its place in the
                    // sequence.
                    if (e.Row.Action == SheetAction.Unchanged && !string.Equals(e.Row.XOfY, Current(s, pX!, pY), StringComparison.Ordinal))
                    {
                        e.Row.Action = SheetAction.Skipped;
                        e.Row.Reason = s.SkipReason + " (its Sheet X of Y stays as it is)";
                        e.Row.Owner = s.Owner;
                    }
                    continue;
                }

                // The && stops at the first failed write. If the total fails after the sequence
                // change was added, both are removed below.
                bool ok = pY == null
                    ? Write(e.Row, s, pX!, e.Row.XOfY.Length > 0 && own ? e.Row.XOfY : string.Format(CultureInfo.InvariantCulture, ix.Format, x, y), c)
                    : Write(e.Row, s, pX!, x, c) && Write(e.Row, s, pY!, y, c);

                // The sequence cannot be written; a sheet that needs a title block or a name
                // is still correct without its Sheet X of Y, so the rest of it is kept.
                if (!ok)
                {
                    // Only the numbering changes go. The Reason that Write set stays on the row.
                    e.Row.Parameters.RemoveAll(p => p.IsNumbering);
                }
                else if (e.Row.Action == SheetAction.Unchanged && e.Row.Parameters.Count > 0)
                {
                    e.Row.Action = SheetAction.SetParameters;
                }
            }

            // Every listed sheet in the model, including the ones kept as they are.
            foreach (Entry e in entries)
            {
                if (e.Sheet != null && pX != null)
                    e.Row.OldXOfY = Current(e.Sheet, pX, pY);
            }
        }

        /// <summary>
        /// With two parameters, the tag is empty unless both have a value.
        /// </summary>
        private static string Current(ExistingSheet s, ParameterInfo x, ParameterInfo? y)
        {
            string a = s.Value(x.Name);
            if (y == null) return a;
            string b = s.Value(y.Name);
            return a.Length > 0 && b.Length > 0 ? a + " of " + b : string.Empty;
        }

        private static bool Write(SheetPlanRow row, ExistingSheet? s, ParameterInfo p, string text, CultureInfo culture)
        {
            bool whole = p.Kind == ValueKind.Integer;
            // Integers are read in the invariant culture, matching the invariant text built for X
            // and Y. Other kinds use the caller's culture.
            ParseOutcome outcome = ValueParser.Parse(p, text, whole ? CultureInfo.InvariantCulture : culture);
            if (outcome.Value == null)
            {
                row.Reason = p.Name + ": " + outcome.Refusal;
                return false;
            }

            string oldValue = s?.Value(p.Name) ?? string.Empty;
            // A sheet that already has this value is left out of the pass. The comparison is
            // the parameter's own.
            if (s != null && outcome.Value.SameAs(oldValue, whole ? CultureInfo.InvariantCulture : culture)) return true;

            // An earlier change to the same parameter is replaced, so one parameter is never set
            // twice on a row.
            row.Parameters.RemoveAll(q => string.Equals(q.Parameter, p.Name, StringComparison.Ordinal));
            row.Parameters.Add(new ParameterChange
            {
                Parameter = p.Name,
                OldValue = oldValue,
                NewValue = outcome.Value.Text,
                Value = outcome.Value,
                IsNumbering = true
            });
            return true;
        }

        /// <summary>
        /// Picks the two sheet parameters the tag is written into: the first writable text or
        /// integer parameter whose name, in letters only, is one of the known names. A name
        /// that is not found is empty.
        /// </summary>
        public static (string SequenceName, string TotalName) FindNumberingParameters(SheetModel model)
        {
            List<ParameterInfo> usable = model.SheetParameters
                .Where(p => p.Writable && (p.Kind == ValueKind.Text || p.Kind == ValueKind.Integer))
                .ToList();
            // The first match in SheetParameters order wins. Names compare by letters only, so
            // digits, spaces and punctuation in a name are ignored.
            ParameterInfo? x = usable.FirstOrDefault(p => new[] { "sheetsingle", "sheetx", "sheetofx" }.Contains(Words(p.Name)));
            ParameterInfo? y = usable.FirstOrDefault(p => new[] { "sheetstotal", "sheettotal", "sheety", "totalsheets" }.Contains(Words(p.Name)));
            return (x?.Name ?? string.Empty, y?.Name ?? string.Empty);
        }

        /// <summary>
        /// Both parts are any run of non-space characters, and "of" matches in any case, so "A of
        /// B" and "5 OF 12" both match.
        /// </summary>
        private static readonly Regex XOfYPattern = new Regex(
            "^\\s*(\\S+)\\s+of\\s+(\\S+)\\s*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// The letters of a parameter name, lower-cased, with everything else taken out:
        /// "Bladpositie (1 alles)" is "bladpositiealles".
        /// </summary>
        internal static string Words(string? n)
        {
            return new string((n ?? string.Empty).Where(char.IsLetter).ToArray()).ToLowerInvariant();
        }
        private sealed class Entry
        {
            public ExistingSheet? Sheet;
            public SheetSetItem Item = new SheetSetItem();
            public SheetPlanRow Row = new SheetPlanRow();
        }
    }

    /// <summary>Applying the rules of one sheet set to every one of its sheets.</summary>
    public sealed class SheetSetRuleResult
    {
        public int Changed { get; set; }
        public int Skipped { get; set; }
        public List<string> Problems { get; } = new List<string>();

        /// <summary>Why the whole pass was refused; empty when none was.</summary>
        public string Refused { get; set; } = string.Empty;
        public List<string> Notes { get; } = new List<string>();
    }

    /// <summary>What adding sheets to an existing set did.</summary>
    public sealed class SheetSetAddResult
    {
        public int Added { get; set; }
        public int Matched { get; set; }
    }
}
