/*
 * Turns a sheet-set plan, a run's result and an undo's result into the words the Make the Sheet
 * Set window shows. Sheets gives the counted noun that most other methods build on. WhyMakeIsOff
 * and Summary read a plan's Blocker, Rows and RunCount, while Status and SkipReason map each
 * SheetStatus to its column text. ReportHeading, ReportLines and Undone read the lists a run or
 * undo filled. Every method is static and keeps nothing between calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.SheetSet
{
    /// <summary>The words of Make the Sheet Set.</summary>
    public static class SheetSetText
    {
        /// <summary>"1 sheet", "3 sheets".</summary>
        public static string Sheets(int count)
        {
            // Only exactly one takes the singular, so zero reads "0 sheets".
            return count == 1 ? "1 sheet" : count + " sheets";
        }

        /// <summary>The list is not kept, so closing asks first while it holds rows that were not made yet.</summary>
        public static bool AskBeforeClose(int rows, bool made) => rows > 0 && !made;

        public static string CloseHeading(int rows) => "Close and lose the list of " + Sheets(rows) + "?";

        /// <summary>
        /// With nothing to run, the button drops the count rather than saying "Make 0 sheets".
        /// </summary>
        public static string MakeButton(int count) => count > 0 ? "Make " + Sheets(count) : "Make sheets";

        /// <summary>Why Make is greyed out, or null when it is not.</summary>
        public static string WhyMakeIsOff(SheetSetPlan plan)
            => plan.CanRun ? null : plan.Blocker ?? (plan.Rows.Count == 0
                ? "Add sheets to the list: paste from Excel, import a workbook, or type."
                : "No row can be made: see the Status column.");

        /// <summary>The line under the list.</summary>
        public static string Summary(SheetSetPlan plan)
        {
            // A blocker replaces the counts entirely, as it does in WhyMakeIsOff.
            if (plan.Blocker != null) return plan.Blocker;
            // Rows that will not run are found by subtraction: with 5 rows and a RunCount of 3,
            // skipped is 2, giving "3 sheets will be made in ... 2 of the list will not (see
            // Status)."
            int skipped = plan.Rows.Count - plan.RunCount;
            return Sheets(plan.RunCount) + " will be made in " + plan.Folder + "."
                + (skipped > 0 ? " " + skipped + " of the list will not (see Status)." : string.Empty);
        }

        /// <summary>The Status column.</summary>
        public static string Status(SheetStatus status)
        {
            switch (status)
            {
                case SheetStatus.WillMake: return "Will be made";
                case SheetStatus.WillReplace: return "Will replace the file there (backed up first)";
                // Any status other than the two that run falls through to the skip reason, so it
                // still gets text, "Skipped: not made" at worst.
                default: return "Skipped: " + SkipReason(status);
            }
        }

        /// <summary>Why a row is not made.</summary>
        public static string SkipReason(SheetStatus status)
        {
            switch (status)
            {
                case SheetStatus.FileExists: return "the file exists (tick Replace to make it again)";
                case SheetStatus.OpenInAutoCad: return "the file is open in AutoCAD";
                case SheetStatus.NoNumber: return "no sheet number";
                case SheetStatus.SameFileName: return "another row has the same file name";
                case SheetStatus.NoFileName: return "the file name pattern gives no name";
                case SheetStatus.BackgroundMissing: return "the background drawing cannot be found";
                default: return "not made";
            }
        }

        public static string ReportHeading(SheetSetResult result)
        {
            // Replaced files count as made, and all adds the skipped and failed ones: 3 made, 1
            // replaced and 2 skipped give "Made 4 of 6 sheets".
            int made = result.Made.Count + result.Replaced.Count;
            // Zero made reads the same whether rows were skipped, failed or never listed.
            if (made == 0) return "No sheets made";
            int all = made + result.Skipped.Count + result.Failed.Count;
            return made == all ? "Made " + Sheets(made) : "Made " + made + " of " + Sheets(all);
        }

        /// <summary>The report, one line per thing to say; the log gets the same lines.</summary>
        public static List<string> ReportLines(SheetSetResult result)
        {
            var lines = new List<string>();
            // The problem line comes first, then made, replaced, title block, backgrounds, skipped
            // and failed, with the folder last.
            if (result.Problem != null) lines.Add(result.Problem);
            if (result.Made.Count > 0) lines.Add("Made: " + string.Join(", ", result.Made));
            if (result.Replaced.Count > 0) lines.Add("Replaced: " + string.Join(", ", result.Replaced) + (result.BackupFolder != null ? " (backed up in " + result.BackupFolder + ")" : string.Empty));
            if (result.TitleBlock != null) lines.Add("Title block: " + result.TitleBlock + ".");
            lines.AddRange(result.TitleNotFilled.Select(t => "Title block not filled: " + t));
            if (result.RelativeBackgrounds > 0) lines.Add("Backgrounds attached by a path relative to the sheets: " + result.RelativeBackgrounds + ".");
            // These lines are added as they are, with no prefix.
            lines.AddRange(result.FullPaths);
            lines.AddRange(result.Skipped.Select(s => "Skipped: " + s));
            lines.AddRange(result.Failed.Select(f => "Failed: " + f));
            // Folder defaults to empty, so a result with no folder writes no folder line.
            if (result.Folder.Length > 0) lines.Add("Folder: " + result.Folder);
            return lines;
        }

        /// <summary>What Undo last run did.</summary>
        public static string Undone(UndoResult result)
        {
            // Restored is a bare number: Deleted 2 and Restored 1 read "Deleted 2 sheets, put back
            // 1 replaced."
            var parts = new List<string> { "Deleted " + Sheets(result.Deleted) + ", put back " + result.Restored + " replaced."};
            parts.AddRange(result.Skipped.Select(s => "Left: " + s));
            parts.AddRange(result.Failed.Select(f => "Failed: " + f));
            // The parts are joined by spaces into one line, unlike ReportLines, which keeps them
            // separate.
            return string.Join(" ", parts);
        }
    }
}
