/*
 * Runs a sheet set plan through SheetSetAccess and reports each row's outcome. Make checks the
 * plan can run, creates the folder and backs up the files to be replaced. It then builds each
 * runnable row into a temporary drawing and moves or copies it onto its final path. Outcomes go
 * into made, replaced, skipped and failed lists and a title block summary. New files and the
 * backup folder go into a last-run record, saved only when it holds something.
 */
using System;
using System.IO;
using System.Linq;
using ZalveRix.Core.SheetSet;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.AutoCad.SheetSet
{
    internal sealed class SheetSetHost : ISheetSetHost
    {
        internal string LastRunRecord { get; set; } = AppPaths.SheetSetLastRun;

        public TemplateRead ReadTemplate(string path)
        {
            return SheetSetAccess.Read(path);
        }

        public bool IsOpenInCad(string path)
        {
            return NumberSheets.OpenDrawings.IsOpen(path);
        }

        public SheetSetResult Make(SheetSetJob job, SheetSetPlan plan)
        {
            SheetSetResult result = new SheetSetResult { Folder = plan.Folder };
            // A plan that cannot run returns its blocker, or a hint to add sheets; no folder is
            // created.
            if (!plan.CanRun) { result.Problem = plan.Blocker ?? "Add sheets to the list: paste from Excel, import a workbook, or type."; return result; }

            try { Directory.CreateDirectory(plan.Folder); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                result.Problem = "The folder " + plan.Folder + " could not be made (" + ex.Message + "). Nothing was made.";
                return result;
            }

            DateTime made = DateTime.Now;
            var existing = plan.Rows.Where(r => r.Status == SheetStatus.WillReplace && File.Exists(r.Path)).Select(r => r.Path).ToList();
            // All files to be replaced are backed up before any sheet is written; a failed backup
            // stops the whole run.
            if (existing.Count > 0)
            {
                try { result.BackupFolder = ZalveRix.Core.NumberSheets.NumberBackup.Create(existing, plan.Folder, made, "_SheetSet-Backup").Folder; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { result.Problem = ex.Message; return result; }
            }

            SheetSetLastRun record = new SheetSetLastRun { Made = made, BackupFolder = result.BackupFolder ?? string.Empty };

            int filled = 0;
            foreach (SheetPlanRow row in plan.Rows)
            {
                string name = Label(row);
                if (!row.WillRun) { result.Skipped.Add(name + ": " + SheetSetText.SkipReason(row.Status)); continue; }
                // Checked again because a drawing may have been opened in AutoCAD since the plan
                // was made.
                if (NumberSheets.OpenDrawings.IsOpen(row.Path)) { result.Skipped.Add(name + ": " + SheetSetText.SkipReason(SheetStatus.OpenInAutoCad)); continue; }

                // A WillReplace row whose file has since gone is written as a new file.
                bool replace = row.Status == SheetStatus.WillReplace && File.Exists(row.Path);
                if (!replace && File.Exists(row.Path))
                    // The file may have appeared since the plan read the disk.
                    { result.Skipped.Add(name + ": " + SheetSetText.SkipReason(SheetStatus.FileExists)); continue; }

                // For A-101.dwg the temporary file is A-101.setwise-tmp.dwg in the same folder, so
                // an unfinished sheet never sits at the final path.
                string temp = Path.ChangeExtension(row.Path, ".setwise-tmp.dwg");
                try
                {
                    if (File.Exists(temp)) File.Delete(temp);
                    SheetSetAccess.SheetDone done = SheetSetAccess.Make(job, row, temp);

                    // Only new files go into the record; replaced ones already have their copy in
                    // the backup folder.
                    if (replace) { File.Copy(temp, row.Path, overwrite: true); File.Delete(temp); result.Replaced.Add(name); }
                    else { File.Move(temp, row.Path); record.NewFiles.Add(row.Path); result.Made.Add(name); }

                    if (done.TitleProblem != null) result.TitleNotFilled.Add(name + ": " + done.TitleProblem);
                    else filled++;

                    if (row.Background != null && row.Row.Background.Length > 0)
                    {
                        if (row.Background.FullPath)
                            result.FullPaths.Add(name + ": " + Path.GetFileName(row.Row.Background) + " is on another drive, so its full path is saved");
                        else
                            result.RelativeBackgrounds++;
                    }
                }
                catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception || ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is ArgumentException)
                {
                    // Only the listed exception types are caught, so one failed sheet does not
                    // stop the rest; other types leave Make.
                    Log.Error("Make the Sheet Set: " + row.Path, ex);
                    result.Failed.Add(name + ": " + ex.Message);
                    TryDelete(temp);
                }
            }

            string block = job.TitleBlockSummary();
            // With 5 sheets written and 4 titles filled the summary says "on 4 of 5 sheets"; with
            // none written TitleBlock stays unset.
            int made2 = result.Made.Count + result.Replaced.Count;
            if (made2 > 0)
            {
                TemplateRead read = job.Read;
                if (read != null && read.TitleBlockIsXref && !read.IsPerSheetBlock)
                    result.TitleBlock = "number and title written as MText " + (filled == made2 ? "on every sheet" : "on " + filled + " of " + made2 + " sheets");
                else if (block.Length > 0)
                    result.TitleBlock = block + " filled " + (filled == made2 ? "on every sheet" : "on " + filled + " of " + made2 + " sheets");
            }

            if (record.HasAnything) record.Save(LastRunRecord);
            return result;
        }

        private static string Label(SheetPlanRow row)
        {
            if (row.Row.Number.Trim().Length > 0) return row.Row.Number.Trim();
            if (row.Row.Title.Trim().Length > 0) return row.Row.Title.Trim();
            return "(a row with no number)";
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Log.Warn("Make the Sheet Set could not delete " + path + ": " + ex.Message); }
        }
    }
}
