using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// The words the edit-set screen shows. They live here, next to the rules they explain, so a
    /// wording change never means finding the sentence in the screen by hand and a test can look
    /// at what is actually displayed.
    /// </summary>
    public static class SheetSetText
    {
        /// <summary>What the screen explains when a problem has kept the X of Y number from being worked.</summary>
        public static string NumberingNotice(string problem)
            => "Sheet X of Y will be left as it is until this is fixed; your other changes can still be applied. "
                + (problem ?? string.Empty).Trim();

        /// <summary>What the one Apply press reports once it has run.</summary>
        /// <remarks>
        /// Counted from the plan's changes in two groups — rows that became sheets and rows that
        /// already were sheets — so a screen has no count of its own.
        /// </remarks>
        public static string Applied(SheetPlan plan)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }
            var changes = plan.Rows.Where(r => r.Changes).ToList();
            // Placeholders count as created, just like new sheets. Every other change counts as a
            // changed sheet.
            var created = changes.Count(r => r.Action == SheetAction.NewSheet
                || r.Action == SheetAction.NewPlaceholder);
            var changedRows = changes.Count - created;
            var parts = new List<string>();
            if (created > 0)
            {
                parts.Add("Created " + created + (created == 1 ? " sheet" : " sheets"));
            }
            if (changedRows > 0)
            {
                // The second part follows "and", so it starts lower-case, as in "Created 2 sheets
                // and changed 1 sheet."
                parts.Add((parts.Count == 0 ? "Changed " : "changed ") + changedRows
                    + (changedRows == 1 ? " sheet" : " sheets"));
            }
            return parts.Count == 0 ? "Nothing was changed."
                : string.Join(" and ", parts) + ". One Ctrl+Z in Revit undoes it.";
        }

        /// <summary>What a made change says in the Change column of the preview.</summary>
        public static string Change(SheetPlanRow row)
        {
            if (row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }
            switch (row.Action)
            {
                case SheetAction.NewSheet:
                    return "New";
                case SheetAction.NewPlaceholder:
                    return "New placeholder sheet";
                case SheetAction.ConvertPlaceholder:
                    // The names are compared exactly, so a change of case alone counts as a
                    // rename.
                    return "Becomes a real sheet" + (row.OldName != row.NewName ? " and is renamed" : string.Empty);
                case SheetAction.Rename:
                    return RenameText(row);
                case SheetAction.Renumber:
                    return "Renumber to " + row.NewNumber;
                case SheetAction.RenumberAndRename:
                    return "Renumber to " + row.NewNumber + " and rename";
                case SheetAction.SetParameters:
                    // A page number is told apart from another parameter update only by the flag the
                    // plan puts on each parameter change.
                    return row.Parameters.All(p => p.IsNumbering) ? "Sheet X of Y" : "Set parameters";
                case SheetAction.Skipped:
                case SheetAction.Error:
                    return row.Reason;
                default:
                    // A row with no action shows nothing when it is in the set.
                    return row.InSet ? string.Empty : "Not in the set";
            }
        }

        /// <summary>What is waiting to be applied: the plan's changes and the rows that need a fix, else the staged count.</summary>
        public static string Unapplied(SheetPlan plan, int staged)
        {
            if (plan == null)
            {
                // Before a plan exists, only the staged count can be shown.
                return Plural(staged, "change", "changes");
            }
            var changes = plan.ChangeCount;
            var broken = plan.Count(SheetAction.Error);
            var parts = new List<string>();
            if (changes > 0)
            {
                parts.Add(Plural(changes, "change", "changes"));
            }
            if (broken > 0)
            {
                parts.Add(Plural(broken, "row that needs", "rows that need") + " a fix");
            }
            // A plan with no changes and no broken rows also falls back to the staged count.
            return parts.Count == 0 ? Plural(staged, "change", "changes")
                : string.Join(" and ", parts);
        }

        /// <summary>What a rename changes, with the new name, so the preview reads like the changes dialog.</summary>
        public static string RenameText(SheetPlanRow row)
        {
            if (row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }
            var old = (row.OldName ?? string.Empty).Trim();
            var name = (row.NewName ?? string.Empty).Trim();
            // With either name empty, the text stays a plain "Rename".
            return old.Length == 0 || name.Length == 0 ? "Rename" : "Rename: " + old + " to " + name;
        }

        /// <summary>A count with its noun, singular when it is one.</summary>
        private static string Plural(int n, string one, string many)
            => n.ToString("#,0", CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);

        /// <summary>What the Apply button says, with the number of changes when the plan can be applied.</summary>
        public static string Button(SheetPlan plan)
            => plan != null && plan.CanApply ? "Apply " + Plural(plan.ChangeCount, "change", "changes") : "Apply";

        /// <summary>What the line under the list reports once the plan is counted.</summary>
        /// <remarks>
        /// The screen puts this together once the preview exists, so it is built from the plan and
        /// nothing else: what would change, what would be left as it is, and — only when there is
        /// something — what the plan would not do at all.
        /// </remarks>
        public static string Footer(SheetPlan plan)
        {
            if (plan == null)
            {
                return "Reading the sheets in the model...";
            }
            // Error rows with no sheet id are not sheets, so they are left out of the total.
            // Errors that belong to a sheet still count.
            var rows = plan.Rows.Count(r => r.Action != SheetAction.Error || r.SheetId.HasValue);
            var shown = plan.Rows.Count(r => r.InSet).ToString("#,0", CultureInfo.InvariantCulture);
            // For example: "12 of 40 sheets in the set."
            var text = shown + " of " + Plural(rows, "sheet", "sheets") + " in the set.";
            if (plan.Refused)
            {
                // A refused plan gives its reason and no breakdown of changes.
                return text + " Nothing will change: " + plan.RefusedReason;
            }
            // What a change is made of: a renumber, a rename, a sheet created, a placeholder turned
            // real, an X of Y number or another parameter update. A count is only shown when it is
            // at least one.
            var pieces = new List<string>();
            // Created counts only rows that make a change, the same test Applied uses.
            var created = plan.Rows.Count(r => r.Changes && (r.Action == SheetAction.NewSheet || r.Action == SheetAction.NewPlaceholder));
            var real = plan.Count(SheetAction.ConvertPlaceholder);
            var numbered = plan.Count(SheetAction.Renumber) + plan.Count(SheetAction.RenumberAndRename);
            var renamed = plan.Count(SheetAction.Rename);
            var xOfY = plan.NumberedCount;
            // A row counts as a parameter update when at least one of its parameter changes is not
            // the X of Y number.
            var updated = plan.Rows.Count(r => r.Action == SheetAction.SetParameters && r.Parameters.Any(p => !p.IsNumbering));
            if (numbered > 0)
            {
                pieces.Add(Plural(numbered, "renumber", "renumbers"));
            }
            if (renamed > 0)
            {
                pieces.Add(Plural(renamed, "rename", "renames"));
            }
            if (created > 0)
            {
                pieces.Add(Plural(created, "new sheet", "new sheets"));
            }
            if (real > 0)
            {
                pieces.Add(Plural(real, "placeholder made real", "placeholders made real"));
            }
            if (xOfY > 0)
            {
                pieces.Add("Sheet X of Y on " + Plural(xOfY, "sheet", "sheets"));
            }
            if (updated > 0)
            {
                pieces.Add(Plural(updated, "parameter update", "parameter updates"));
            }
            text += plan.ChangeCount == 0 ? " No changes yet." : " " + Plural(plan.ChangeCount, "change", "changes") + ": " + string.Join(", ", pieces) + ".";
            var skipped = plan.Count(SheetAction.Skipped);
            if (skipped > 0)
            {
                // Skipped and broken rows are reported after the changes, and only when there are
                // any.
                text += " " + Plural(skipped, "sheet is", "sheets are") + " skipped (see Change).";
            }
            var broken = plan.Count(SheetAction.Error);
            if (broken > 0)
            {
                text += " " + Plural(broken, "row needs", "rows need") + " a fix.";
            }
            return text;
        }
    }
}
