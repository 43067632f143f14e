/*
 * Turns a plan or a run result into the words the user sees and the log keeps. The planner
 * supplies a plan's rows, and the runner supplies a result's counts and lists. Each method builds
 * plain sentences from these, using Layouts and Drawings to pick singular or plural. The undo
 * wording covers only drawings that were not open, since the current drawing is changed in the
 * editor and never saved by the run.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.PageSetup
{
    /// <summary>
    /// The words the tool shows, kept AutoCAD-free so the wording is tested without opening a
    /// drawing.
    /// </summary>
    public static class PageSetupText
    {
        /// <summary>What the tool does, in one line.</summary>
        public const string Description =
            "Give many layouts the same page setup at once, with a backup of each drawing first.";

        public const string FromFileHint = "Brings in the page setups saved in a .dwg or .dwt.";

        public const string ListHint =
            "The drawing open now is listed first. Untick a layout to leave it as it is (a sketch or a half-size set).";

        public const string Backed = "Each drawing is backed up before it changes.";

        public const string CurrentNote =
            "The drawing open now is changed in AutoCAD. Save it to keep the change, or close it without saving to drop it.";

        /// <summary>Said when a drawing's own setup is replaced (Add-On 1 §4).</summary>
        public static string ReplaceHint(string setupName)
        {
            return "\"Will replace setup\": that drawing already has a page setup named " + setupName
                + " with other settings. It is replaced by the one picked in step 1, and the report lists it.";
        }

        public static string ApplyButton(int layouts)
        {
            // Zero or a negative count gives a bare "Apply"; 3 gives "Apply to 3 layouts".
            return layouts <= 0 ? "Apply" : "Apply to " + Layouts(layouts);
        }

        /// <summary>
        /// Only exactly 1 is singular, so 0 reads "0 layouts".
        /// </summary>
        public static string Layouts(int n) { return n == 1 ? "1 layout" : n + " layouts"; }
        public static string Drawings(int n) { return n == 1 ? "1 drawing" : n + " drawings"; }

        /// <summary>The confirmation message.</summary>
        public static string ConfirmText(PageSetupPlan plan)
        {
            string text = "Every drawing that is not open is copied to a backup folder before any is changed, "
                + "and Undo last run puts them back.";
            // Uses the same test as the runner's current-drawing rows (ready and current), so the
            // note shows only when the open drawing will really be changed.
            if (plan.Rows.Any(r => r.IsReady && r.IsCurrent))
            {
                text += " The drawing open now is changed in AutoCAD. Save it to keep the change, or close it without saving to drop it.";
            }
            if (plan.Replaces.Count > 0)
            {
                // The verb follows the count: 1 gives "1 drawing already has", 2 gives "2 drawings
                // already have".
                text += " " + Drawings(plan.Replaces.Count) + " already " + (plan.Replaces.Count == 1 ? "has" : "have")
                    + " a page setup named " + plan.Setup?.Name + " with other settings; it is replaced.";
            }
            // Counts drawings rather than rows, so a drawing with several layouts needing
            // attention counts once.
            int skipped = plan.Rows.Where(r => r.NeedsAttention).Select(r => r.Path).Distinct().Count();
            if (skipped > 0) text += " " + Drawings(skipped) + (skipped == 1 ? " is" : " are") + " skipped.";
            return text;
        }

        public static string ReportHeading(PageSetupRunResult result)
        {
            // Counts only what was changed; a run that stopped part way reports just the drawings
            // done before the stop.
            return "Done: " + Layouts(result.ChangedLayouts) + " changed in " + Drawings(result.ChangedDrawings.Count);
        }

        /// <summary>
        /// The report under the heading - the layouts changed and, in their own lines, a
        /// drawing's own setup replaced and a drawing left as it was.
        /// </summary>
        public static List<string> ReportLines(PageSetupRunResult result, string setupName)
        {
            List<string> lines = new List<string>();
            lines.Add("Changed: " + Layouts(result.ChangedLayouts));
            // Omitted at zero; the runner's Stop also sets it to zero.
            if (result.SameLayouts > 0) lines.Add("Already the same: " + Layouts(result.SameLayouts));
            if (result.Replaced.Count > 0)
                lines.Add("Replaced setup: " + setupName + " in " + string.Join(", ", result.Replaced));
            // Each entry is already "file: reason", built by the runner with Reason.
            foreach (string skip in result.Skipped) lines.Add("Skipped: " + skip);
            // Failed and NotReached are not part of these lines; LogLines writes them.
            if (result.CurrentChanged != null)
                lines.Add(result.CurrentChanged + " (the drawing open now): "
                    + "The drawing open now is changed in AutoCAD. Save it to keep the change, or close it without saving to drop it.");
            if (result.BackupFolder != null) lines.Add("Backups: " + result.BackupFolder);
            return lines;
        }

        public static string ReportText(PageSetupRunResult result, string setupName)
        {
            // The heading and each report line are joined with CRLF, so the text shows line by
            // line in a Windows message.
            return ReportHeading(result) + "\r\n" + string.Join("\r\n", ReportLines(result, setupName));
        }

        /// <summary>The reason after "Skipped: [drawing]:" - the plan's status, said plainly.</summary>
        public static string Reason(string statusText)
        {
            string reason = statusText ?? string.Empty;
            // Lowercases only the first character, so "Open in AutoCAD" reads "open in AutoCAD"
            // after "Skipped: [drawing]:". Null or empty gives an empty reason.
            return reason.Length == 0 ? reason : char.ToLowerInvariant(reason[0]) + reason.Substring(1);
        }

        /// <summary>
        /// The reasons the planner found, named once per drawing: "[drawing]: [reason]",
        /// at most three and a count of the rest.
        /// </summary>
        public static string Problems(PageSetupPlan plan)
        {
            // Grouping ignores case, so two spellings of one path name one drawing, and the first
            // flagged row gives its reason.
            List<string> all = plan.Rows.Where(r => r.NeedsAttention)
                .GroupBy(r => r.Path, System.StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First().FileName + ": " + Reason(g.First().StatusText))
                .ToList();
            string text = string.Join("; ", all.Take(3));
            // With five drawings, the first three are shown, then "; and 2 more".
            return all.Count <= 3 ? text : text + "; and " + (all.Count - 3) + " more";
        }

        /// <summary>The count line: the ticked layouts and the ones that cannot be changed.</summary>
        public static string CountLine(PageSetupPlan plan)
        {
            // Only rows with a layout name are counted, so a row standing for a whole drawing (for
            // example, one not found) does not add to the layout count.
            int cannot = plan.Rows.Count(r => r.NeedsAttention && r.Layout.Length > 0);
            return plan.TickedCount + " of " + Layouts(plan.LayoutCount) + " ticked"
                + (cannot > 0 ? ", " + cannot + " cannot be changed" : string.Empty);
        }

        /// <summary>
        /// The name of a page setup to choose from: a setup of the drawing open now is its name
        /// alone; a setup from elsewhere names where it came from only when the drawing open now
        /// has one of the same name.
        /// </summary>
        public static string ChoiceName(PageSetupInfo setup, IEnumerable<PageSetupInfo> all)
        {
            // A setup of the drawing open now never needs its source named.
            if (setup.FromThisDrawing) return setup.Name;
            // ReferenceEquals keeps the setup from matching itself. Names match regardless of
            // case, so "A3" from a template shown with the current drawing's "a3" becomes "A3
            // (from ...)".
            bool sameName = all.Any(o => !ReferenceEquals(o, setup) && o.FromThisDrawing
                && string.Equals(o.Name, setup.Name, System.StringComparison.OrdinalIgnoreCase));
            return sameName ? setup.Name + " (from " + setup.ComesFrom + ")" : setup.Name;
        }

        /// <summary>The "Batch Page Setup:" lines for the log.</summary>
        public static List<string> LogLines(PageSetupRunResult result, string setupName)
        {
            List<string> lines = new List<string>();
            // A stopped run logs one line and nothing more, since nothing was changed and the
            // runner has already cleared its skipped list.
            if (result.Problem != null)
            {
                lines.Add("Batch Page Setup: Apply " + setupName + ": nothing was changed. " + result.Problem);
                return lines;
            }
            // The names of the changed drawings are added in brackets only when at least one was
            // changed.
            lines.Add("Batch Page Setup: Apply " + setupName + ": " + Layouts(result.ChangedLayouts) + " changed in "
                + Drawings(result.ChangedDrawings.Count)
                + (result.ChangedDrawings.Count > 0 ? " (" + string.Join(", ", result.ChangedDrawings) + ")" : string.Empty)
                + (result.SameLayouts > 0 ? "; " + Layouts(result.SameLayouts) + " already the same" : string.Empty));
            if (result.Replaced.Count > 0)
                lines.Add("Batch Page Setup: replaced the drawing's own setup " + setupName
                    + " in " + string.Join(", ", result.Replaced));
            foreach (string skip in result.Skipped) lines.Add("Batch Page Setup: skipped " + skip);
            if (result.CurrentChanged != null) lines.Add("Batch Page Setup: " + result.CurrentChanged
                + " (the drawing open now) was changed in AutoCAD and not saved");
            // Failed already ends with a sentence saying whether the drawing was put back, so the
            // list of drawings not reached follows it directly.
            if (result.Failed != null)
                lines.Add("Batch Page Setup: stopped at " + result.Failed
                    + (result.NotReached.Count > 0 ? " Not reached: " + string.Join(", ", result.NotReached) : string.Empty));
            if (result.BackupFolder != null) lines.Add("Batch Page Setup: backups in " + result.BackupFolder);
            return lines;
        }

        public static string UndoLogLine(string backupFolder, int restored, IReadOnlyList<string> failed, IReadOnlyList<string> skipped)
        {
            // The skipped and failed parts appear only when their lists are not empty; each joins
            // names with ", ".
            return "Batch Page Setup: Undo last run from " + backupFolder + ": put back " + Drawings(restored)
                + (skipped.Count > 0 ? "; skipped because open in AutoCAD: " + string.Join(", ", skipped) : string.Empty)
                + (failed.Count > 0 ? "; could not put back: " + string.Join(", ", failed) : string.Empty);
        }

        /// <summary>What the undo says once it is done.</summary>
        public static string Undone(int restored, IReadOnlyList<string> failed, IReadOnlyList<string> skipped)
        {
            string text = "Put back " + Drawings(restored) + ".";
            // Drawings open in AutoCAD are passed over by the undo, so the user is told to close
            // them and undo again.
            if (skipped.Count > 0)
                text += " Skipped because open in AutoCAD: " + string.Join(", ", skipped) + ". Close them and undo again.";
            if (failed.Count > 0)
                text += " Could not put back: " + string.Join(", ", failed) + ".";
            // Always ends by saying the backups are kept and that the drawing changed in the
            // editor is outside the undo.
            return text + " The backups are kept. A drawing that was open when the setup was applied is not covered; "
                + "close it without saving to drop the change.";
        }
    }
}
