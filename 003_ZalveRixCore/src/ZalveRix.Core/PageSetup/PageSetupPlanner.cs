using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalveRix.Core.NumberSheets;

namespace ZalveRix.Core.PageSetup
{
    /// <summary>
    /// The preview and the run: which layouts are ticked, what each one has now, and the
    /// change itself. AutoCAD-free, so the rules (the skip cases, the wording of what the
    /// user is told, the backup, the changed-since-preview re-check) are tested without
    /// opening a drawing.
    /// </summary>
    public static class PageSetupPlanner
    {
        /// <summary>
        /// One row per layout of every drawing in the list; one row for a drawing that cannot be read or has no layouts.
        /// </summary>
        public static PageSetupPlan Plan(PageSetupJob job, IReadOnlyList<PageSetupFileState> states)
        {
            PageSetupPlan plan = new PageSetupPlan {Setup = job.Setup};
            PageSetupInfo setup = job.Setup;

            // The drawing open now first, then the files on disk.
            // A page setup with the same name but other settings, in any of them, is replaced;
            // only the first such layout of a drawing is said in the preview (Add-On 1 §4).
            foreach (PageSetupFileState state in states.OrderByDescending(x => x.IsCurrent))
            {
                PageSetupStatus? problem = DrawingProblem(state);
                // Only a drawing that is missing or cannot be read gets this single row. One that
                // is open, locked or read-only still lists its layouts, and each ticked one
                // carries that problem as its status.
                if (problem.HasValue && (state.Read == null || state.Read.Problem != null
                    || problem.GetValueOrDefault() == PageSetupStatus.Missing))
                {
                    plan.Rows.Add(new PageSetupRow
                    {
                        Path = state.Path, IsCurrent = state.IsCurrent, Status = problem.Value,
                        StatusText = StatusText(problem.Value, state.Read?.Problem), Ticked = true,
                        Stamp = state.Stamp
                    });
                    continue;
                }

                DrawingSetupRead read = state.Read;
                // A readable drawing with no layouts gets one unticked row instead of layout rows.
                if (read.Layouts.Count == 0)
                {
                    plan.Rows.Add(new PageSetupRow
                    {
                        Path = state.Path, IsCurrent = state.IsCurrent, Status = PageSetupStatus.NoLayouts,
                        StatusText = StatusText(PageSetupStatus.NoLayouts, null), Ticked = false,
                        Stamp = state.Stamp
                    });
                    continue;
                }

                // A drawing that already has a page setup the same name but different settings is
                // replaced by the one picked (Add-On 1 §4), not left as a mix; only the current
                // drawing's own setup, when it is the one picked, is never counted as replaced.
                PageSetupInfo own = setup == null ? null : read.Setup(setup.Name);
                // While this is true IsSame is not asked, so no layout of the drawing is reported
                // as already the same and every ticked one is written.
                bool replaces = setup != null && own != null
                    && (!state.IsCurrent || !setup.FromThisDrawing)
                    && !string.Equals(own.Fingerprint, setup.Fingerprint, StringComparison.Ordinal);
                // Only the first ticked, problem-free layout in tab order gets WillReplace; the
                // drawing's other ticked layouts say WillChange, so the preview names the replace
                // once per drawing.
                bool saidReplace = false;

                // Tab order also decides which layout takes the replace note.
                foreach (LayoutSetupInfo layout in read.Layouts.OrderBy(l => l.TabOrder))
                {
                    bool ticked = job.IsTicked(state.Path, layout.Name);
                    PageSetupRow row = new PageSetupRow
                    {
                        Path = state.Path, IsCurrent = state.IsCurrent, Layout = layout.Name,
                        // A layout with no page setup keeps some settings; the preview says that.
                        Now = layout.SetupName.Length > 0 ? layout.SetupName : "none",
                        Ticked = ticked, Stamp = state.Stamp
                    };

                    // An unticked layout says so first: it is one the user chose to leave.
                    if (!ticked) row.Status = PageSetupStatus.NotTicked;
                    else if (setup == null) row.Status = PageSetupStatus.NoSetup;
                    else if (problem.HasValue) row.Status = problem.Value;
                    else if (!replaces && IsSame(layout, setup)) row.Status = PageSetupStatus.AlreadySame;
                    else if (replaces && !saidReplace) { row.Status = PageSetupStatus.WillReplace; saidReplace = true; }
                    else row.Status = PageSetupStatus.WillChange;

                    // Reads "no change" for an unticked layout or when no setup is chosen;
                    // otherwise the setup name, also on rows whose status is a problem or
                    // AlreadySame.
                    row.After = !ticked || setup == null ? "no change" : setup.Name;
                    row.StatusText = StatusText(row.Status, null);
                    plan.Rows.Add(row);
                }

                // A drawing goes in Replaces only when one of its layouts was marked WillReplace.
                // If all its layouts are unticked it is not counted as replaced, and the run
                // reports it only from this list.
                if (saidReplace) plan.Replaces.Add(state.Path);
            }

            return plan;
        }

        /// <summary>
        /// Addendum §3.1: the ready test is settings only. Same assignment and same settings
        /// means nothing to write; a name with different settings is NOT same. The name alone
        /// settles nothing.
        /// </summary>
        public static bool IsSame(LayoutSetupInfo layout, PageSetupInfo setup)
        {
            // Names compare ignoring case, fingerprints ordinally: "A3" and "a3" with one
            // fingerprint are the same; one name with two fingerprints is not.
            return string.Equals(layout.SetupName, setup.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(layout.Fingerprint, setup.Fingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// A drawing that cannot be changed gives one problem for all its layouts.
        /// </summary>
        private static PageSetupStatus? DrawingProblem(PageSetupFileState s)
        {
            if (s.IsCurrent)
            {
                // The one open in AutoCAD is changed in the editor; only a failed read stops it.
                return s.Read?.Problem == null ? (PageSetupStatus?)null : PageSetupStatus.Unreadable;
            }
            // Checked in this order, so a drawing both locked and read-only is reported as locked,
            // and a missing file is never reported as unreadable.
            if (!s.Exists) return PageSetupStatus.Missing;
            if (s.Read?.Problem != null || s.Read == null) return PageSetupStatus.Unreadable;
            if (s.OpenInAutoCad) return PageSetupStatus.OpenInAutoCad;
            if (s.Locked) return PageSetupStatus.Locked;
            if (s.ReadOnly) return PageSetupStatus.ReadOnly;
            return null;
        }

        public static string StatusText(PageSetupStatus status, string problem)
        {
            switch (status)
            {
                case PageSetupStatus.WillChange: return "Will change";
                case PageSetupStatus.WillReplace: return "Will replace setup";
                case PageSetupStatus.AlreadySame: return "Already the same";
                case PageSetupStatus.NotTicked: return "Not ticked";
                case PageSetupStatus.NoSetup: return "Choose a page setup";
                case PageSetupStatus.OpenInAutoCad: return "Open in AutoCAD";
                case PageSetupStatus.ReadOnly: return "Read-only file";
                case PageSetupStatus.Locked: return "Open on another computer";
                case PageSetupStatus.Missing: return "File not found";
                case PageSetupStatus.NoLayouts: return "No layouts";
                // Unreadable and any status not listed land here. A null or empty problem adds
                // nothing; otherwise ": " and the problem follow.
                default: return "Could not be read" + (string.IsNullOrEmpty(problem) ? string.Empty : ": " + problem);
            }
        }
    }

    /// <summary>
    /// The run's outcome, kept AutoCAD-free so the wording and the rules are tested without
    /// opening a drawing.
    /// </summary>
    public sealed class PageSetupRunResult
    {
        /// <summary>Set when nothing was changed, with the reason.</summary>
        public string Problem { get; set; }

        /// <summary>The folder the originals went to.</summary>
        public string BackupFolder { get; set; }

        public int ChangedLayouts { get; set; }
        public int SameLayouts { get; set; }

        public List<string> ChangedDrawings { get; } = new List<string>();

        /// <summary>Drawings whose own setup with the same name but other settings was replaced.</summary>
        public List<string> Replaced { get; } = new List<string>();

        public List<string> Skipped { get; } = new List<string>();
        public List<string> NotReached { get; } = new List<string>();

        /// <summary>The drawing the user had open and that was changed in AutoCAD, not saved.</summary>
        public string CurrentChanged { get; set; }

        /// <summary>A drawing stopped the run part way; the ones before it are put on, the rest are not done.</summary>
        public string Failed { get; set; }

        /// <summary>
        /// A run that skipped drawings can still be Ok; only a stop before writing or a failure
        /// part way makes it not.
        /// </summary>
        public bool Ok { get { return Problem == null && Failed == null; } }
    }

    /// <summary>
    /// Runs a checked-and-confirmed plan: each drawing that is not open is copied to a backup
    /// folder, given the setup, and saved to a sibling file that is put on the original. A
    /// drawing that changed since the preview stops the run before anything is changed. The
    /// current drawing is never saved by this (Add-On 1 §4).
    /// </summary>
    public static class PageSetupRunner
    {
        public const string TempEnding = ".pagesetup-tmp.dwg";
        public const string BackupRootName = "_PageSetup-Backup";
        public const string LastRunFileName = "page-setup-last-run.txt";

        /// <summary>
        /// The setup is put on each drawing AND onto the drawing open now, in one go - a
        /// page's setup lives per layout, so a drawing may have several layouts to change
        /// (Add-On 1 §1.1). Each drawing's layouts are gathered first, so a drawing is
        /// opened once.
        ///
        /// <paramref name="skipProblems"/> lets the run go on past drawings that cannot be
        /// changed: they are listed as skipped and the rest are done. With it false a problem
        /// in any drawing stops the run before anything is saved (addendum §3.6).
        /// </summary>
        public static PageSetupRunResult Run(PageSetupPlan plan, IPageSetupDrawingAccess access,
            bool skipProblems, DateTime now,
            Func<string, string> stampOf, Func<string, bool> isOpen,
            Func<PageSetupInfo, IReadOnlyList<string>, string> applyToCurrent)
        {
            PageSetupRunResult result = new PageSetupRunResult();
            PageSetupInfo setup = plan.Setup;
            if (setup == null || !plan.CanApply(skipProblems))
            {
                result.Problem = setup == null ? "Choose the page setup first." : "Some drawings need attention first.";
                return result;
            }

            result.SameLayouts = plan.SameCount;
            // One Skipped entry per drawing, paths compared ignoring case, with the reason from
            // its first row that needs attention.
            foreach (string path in plan.Rows.Where(r => r.NeedsAttention).Select(r => r.Path).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                PageSetupRow why = plan.Rows.First(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase) && r.NeedsAttention);
                result.Skipped.Add(why.FileName + ": " + PageSetupText.Reason(why.StatusText));
            }

            // Each filed drawing once, with the layouts to change, then the current one.
            List<PageSetupRow> toChange = plan.Rows.Where(r => r.IsReady).ToList();
            // Grouped by path, ignoring case, so a drawing is opened and written once with all its
            // ready layouts. The current drawing is kept apart and done last.
            List<List<PageSetupRow>> filed = toChange.Where(r => !r.IsCurrent)
                .GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.ToList()).ToList();
            List<PageSetupRow> current = toChange.Where(r => r.IsCurrent).ToList();

            // A drawing that has changed since the preview must force the whole run to stop, not simply be skipped.
            foreach (List<PageSetupRow> group in filed)
            {
                PageSetupRow first = group[0];
                if (!string.Equals(stampOf(first.Path), first.Stamp, StringComparison.Ordinal))
                {
                    return Stop(result, first.FileName + " changed since the preview. Nothing was changed. Check the drawings again.");
                }
                if (isOpen != null && isOpen(first.Path))
                {
                    return Stop(result, first.FileName + " was opened in AutoCAD since the preview. Close it and check the drawings again. Nothing was changed.");
                }
            }

            NumberBackup backup = null;
            // The backup is made only when a filed drawing is to change, for all of them in one go
            // before any write, and is given the folder of the first filed drawing.
            if (filed.Count > 0)
            {
                try
                {
                    backup = NumberBackup.Create(filed.Select(g => g[0].Path).ToList(),
                        Path.GetDirectoryName(filed[0][0].Path), now, BackupRootName);
                }
                catch (IOException ex) { return Stop(result, ex.Message); }
                result.BackupFolder = backup.Folder;
            }

            for (int k = 0; k < filed.Count; k++)
            {
                List<PageSetupRow> group = filed[k];
                string path = group[0].Path;
                string name = group[0].FileName;
                List<string> layouts = group.Select(r => r.Layout).ToList();
                // The temp file sits beside the original: "Plan.dwg" is written to
                // "Plan.pagesetup-tmp.dwg" in the same folder, and File.Replace then swaps it in.
                string temp = Path.Combine(Path.GetDirectoryName(path),
                    Path.GetFileNameWithoutExtension(path) + TempEnding);
                bool replaced = false;
                try
                {
                    access.Write(path, temp, setup, layouts);
                    // The written temp is checked against the backup copy of the original before
                    // the original is touched.
                    string mismatch = access.Verify(backup.Copies[path], temp, setup, layouts);
                    if (mismatch != null) throw new InvalidDataException("the saved drawing is not as planned (" + mismatch + ")");
                    // Set before File.Replace: a replace that throws is treated as possibly having
                    // touched the original, so the catch puts the backup copy back instead of
                    // trusting the file as it stands.
                    replaced = true;
                    // The replace can be refused at the last moment (a copy into the folder, an
                    // antivirus lock), which is the drawing not changed (§3.6).
                    File.Replace(temp, path, null);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                    || ex is InvalidDataException || ex is InvalidOperationException || ex is ArgumentException)
                {
                    // The temp is always removed on failure; an error deleting it is swallowed so
                    // the first error is the one reported.
                    TryDelete(temp);
                    bool restored = true;
                    if (replaced)
                    {
                        try { restored = backup.Restore(path); }
                        catch (Exception e2) when (e2 is IOException || e2 is UnauthorizedAccessException) { restored = false; }
                    }
                    result.Failed = name + ": " + ex.Message + (restored
                        ? " The drawing was left as it was."
                        : " The drawing could not be put back; the copy is in " + backup.Folder + ".");
                    // Drawings before the failing one stay changed; the ones after it and the
                    // current drawing are listed as not reached.
                    for (int more = k + 1; more < filed.Count; more++) result.NotReached.Add(filed[more][0].FileName);
                    if (current.Count > 0) result.NotReached.Add(current[0].FileName);
                    return result;
                }

                Count(result, plan, group);
            }

            // The current drawing goes last, only once every filed drawing was saved. A null
            // applyToCurrent leaves it out and uncounted; a returned error means it failed while
            // the filed drawings already written stay changed.
            if (current.Count > 0 && applyToCurrent != null)
            {
                string error = applyToCurrent(setup, current.Select(r => r.Layout).ToList());
                if (error != null)
                {
                    result.Failed = current[0].FileName + ": " + error + " This drawing was left as it was.";
                    return result;
                }
                Count(result, plan, current);
                result.CurrentChanged = current[0].FileName;
            }

            return result;
        }

        private static void Count(PageSetupRunResult result, PageSetupPlan plan, List<PageSetupRow> rows)
        {
            result.ChangedLayouts += rows.Count;
            result.ChangedDrawings.Add(rows[0].FileName);
            // Taken from the plan, so only a drawing the preview marked WillReplace is reported as
            // replaced.
            if (plan.Replaces.Any(p => string.Equals(p, rows[0].Path, StringComparison.OrdinalIgnoreCase)))
            {
                result.Replaced.Add(rows[0].FileName);
            }
        }

        private static PageSetupRunResult Stop(PageSetupRunResult result, string problem)
        {
            result.Problem = problem;
            // Every call comes before any drawing is written, so a stopped run reports no skips
            // and no layouts already the same.
            result.Skipped.Clear();
            result.SameLayouts = 0;
            return result;
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
    }
}
