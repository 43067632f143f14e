using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>One drawing's numbers to write: the new numbers and where the text goes.</summary>
    public sealed class NumberEdit
    {
        /// <summary>
        /// Empty for a new text, which has no handle until it is written.
        /// </summary>
        public string Handle { get; set; } = string.Empty;
        public SheetTextKind Kind { get; set; }

        /// <summary>The number to write. For a combined X, the first of the two.</summary>
        public int NewNumber { get; set; }

        /// <summary>Set when the spot is a combined "Sheet X Y" text: write X then Y into the one text.</summary>
        public int? NewNumber2 { get; set; }

        public bool IsNew { get; set; }
        public string NewText { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public double HeightScale { get; set; } = 1;
        public TextLook Look { get; set; }
        public double Rotation { get; set; }

        /// <summary>Remove numbers: erase the whole text.</summary>
        public bool Delete { get; set; }
        /// <summary>
        /// Used after the write, to check that the saved text holds exactly this many numbers.
        /// </summary>
        public int NumberCount => NewNumber2.HasValue ? 2 : 1;
    }

    public sealed class NumberRunResult
    {
        public List<string> Done { get; } = new List<string>();
        public List<string> Added { get; } = new List<string>();
        public List<string> Skipped { get; } = new List<string>();

        /// <summary>The file that could not save, with the reason.</summary>
        public string Failed { get; set; }

        /// <summary>Files after the one that failed. They were never opened.</summary>
        public List<string> NotReached { get; } = new List<string>();

        public string Problem { get; set; }
        public string BackupFolder { get; set; }
        /// <summary>
        /// Ok only when the run neither stopped before writing nor failed on a file.
        /// </summary>
        public bool Ok => Problem == null && Failed == null;
    }

    /// <summary>
    /// Rewrites the number on each sheet. Every file is checked against the preview and backed up
    /// first, then written beside itself, verified, and only then put in the drawing's place.
    /// </summary>
    public static class NumberRunner
    {
        /// <summary>
        /// Ending of the file each drawing is written to before it takes the drawing's name.
        /// </summary>
        public const string TempEnding = ".numbersheets-tmp.dwg";

        public static NumberRunResult Run(NumberPlan plan, ISheetDrawingAccess access, bool skipProblems,
                                          DateTime now, Func<string, string> stampOf,
                                          Func<string, bool> isOpen = null)
        {
            var result = new NumberRunResult();
            // When skipProblems is set, rows that are not ready are passed over. Otherwise the
            // plan must be clean before anything happens.
            if (!plan.CanApply(skipProblems))
            {
                result.Problem = "Some sheets need attention first.";
                return result;
            }

            // Only ready rows are written. Every other row is reported as skipped.
            var ready = plan.Rows.Where(r => r.IsReady).ToList();
            foreach (var row in plan.Rows.Where(r => !r.IsReady))
            {
                result.Skipped.Add(row.FileName);
            }

            // Nothing is written until every file is still the one the preview read.
            foreach (var row in ready)
            {
                if (!string.Equals(stampOf(row.Path), row.Stamp, StringComparison.Ordinal))
                {
                    result.Problem = row.FileName + " changed since the preview. Nothing was changed. Check the sheets again.";
                    // Skipped is cleared because nothing ran, so only the problem is reported.
                    result.Skipped.Clear();
                    return result;
                }

                // A drawing opened in AutoCAD here since the preview would be saved over from outside.
                if (isOpen != null && isOpen(row.Path))
                {
                    result.Problem = row.FileName + " was opened in AutoCAD since the preview. Close it and check the sheets again. Nothing was changed.";
                    result.Skipped.Clear();
                    return result;
                }
            }

            var folder = Path.GetDirectoryName(ready[0].Path);
            // The backup goes beside the first picked file. The first ready file's folder is used
            // when that path has no folder.
            folder = Path.GetDirectoryName(plan.Rows[0].Path) ?? folder;
            NumberBackup backup;
            try
            {
                // Every ready drawing is copied before the first write. If the copy fails, the run
                // stops with nothing changed.
                backup = NumberBackup.Create(ready.Select(r => r.Path).ToList(), folder, now);
            }
            catch (IOException e)
            {
                result.Problem = e.Message;
                result.Skipped.Clear();
                return result;
            }

            result.BackupFolder = backup.Folder;

            for (var i = 0; i < ready.Count; i++)
            {
                var row = ready[i];
                // Written beside the drawing, so "A-101.dwg" becomes "A-101.numbersheets-tmp.dwg"
                // in the same folder.
                var temp = Path.Combine(Path.GetDirectoryName(row.Path), Path.GetFileNameWithoutExtension(row.Path) + TempEnding);
                var edits = EditsFor(plan, row);
                var replaced = false;

                try
                {
                    access.WriteNumbers(row.Path, temp, row.Layout, edits);

                    // Checked against the backup copy, not the live drawing. A non-null result
                    // names what else changed.
                    var differs = access.Verify(backup.Copies[row.Path], temp, row.Layout, edits);
                    if (differs != null)
                    {
                        throw new InvalidDataException("the saved drawing differs in more than the numbers (" + differs + ")");
                    }

                    // The new drawing is proven. Only now does it take the old name.
                    replaced = true;
                    // No third backup file is asked for, because the backup copy already holds the
                    // old drawing.
                    File.Replace(temp, row.Path, null);
                    result.Done.Add(row.FileName);
                    if (edits.Any(e => e.IsNew))
                    {
                        result.Added.Add(row.FileName);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is InvalidOperationException || e is ArgumentException)
                {
                    // The temp file goes; a drawing that was already replaced is put back from the copy.
                    TryDelete(temp);

                    // A drawing that was never replaced is still the original, so it counts as
                    // left as it was.
                    var restored = true;
                    if (replaced)
                    {
                        try
                        {
                            restored = backup.Restore(row.Path);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            restored = false;
                        }
                    }

                    result.Failed = row.FileName + ": " + e.Message + (restored
                        ? " The drawing was left as it was."
                        : " The drawing could not be put back; the copy is in " + backup.Folder + ".");

                    // The run stops at the first failure. Files done before it stay changed; the
                    // rest are listed and never opened.
                    for (var j = i + 1; j < ready.Count; j++)
                    {
                        result.NotReached.Add(ready[j].FileName);
                    }

                    return result;
                }
            }

            return result;
        }

        /// <summary>The drawings to change for one sheet, with numbers and positions filled in.</summary>
        public static List<NumberEdit> EditsFor(NumberPlan plan, SheetRow row)
        {
            var edits = new List<NumberEdit>();

            if (row.Remove)
            {
                if (row.XHandle.Length > 0)
                {
                    edits.Add(new NumberEdit { Handle = row.XHandle, Kind = row.XKind, Delete = true });
                }

                // The Y text is skipped when it has the same handle as X, so one text is never
                // erased twice.
                if (row.RemoveY && row.YHandle.Length > 0 && row.YHandle != row.XHandle)
                {
                    edits.Add(new NumberEdit { Handle = row.YHandle, Kind = row.YKind, Delete = true });
                }

                return edits;
            }

            // Without AddMissing, every spot is taken to be found, and its handle is used as it
            // stands.
            if (!plan.AddMissing)
            {
                edits.Add(new NumberEdit { Handle = row.XHandle, Kind = row.XKind, NewNumber = row.XAfter, NewNumber2 = plan.Combined ? row.YAfter : (int?)null });
                if (!plan.XOnly && !plan.Combined)
                {
                    edits.Add(new NumberEdit { Handle = row.YHandle, Kind = row.YKind, NewNumber = row.YAfter });
                }

                return edits;
            }

            // In combined mode, Y is written into the X text, so there is no Y edit of its own
            // (see below).
            int? y2 = plan.Combined ? row.YAfter : (int?)null;
            if (row.XNew)
            {
                edits.Add(new NumberEdit
                {
                    IsNew = true,
                    NewNumber = row.XAfter,
                    NewNumber2 = y2,
                    NewText = plan.Combined ? CombinedText.Of(row.XAfter, row.YAfter) : NumberText.Plain(row.XAfter),
                    X = row.XAt.X, Y = row.XAt.Y,
                    Look = plan.Look,
                    // New text is placed as single-line text.
                    Kind = SheetTextKind.SingleLine,
                    HeightScale = row.HeightScale,
                    Rotation = row.Rotation
                });
            }
            else
            {
                edits.Add(new NumberEdit { Handle = row.XHandle, Kind = row.XKind, NewNumber = row.XAfter, NewNumber2 = y2 });
            }

            if (plan.XOnly || plan.Combined)
            {
                return edits;
            }

            if (row.YNew)
            {
                // Y's own look when it has one, else X's.
                edits.Add(new NumberEdit
                {
                    IsNew = true,
                    NewNumber = row.YAfter,
                    NewText = NumberText.Plain(row.YAfter),
                    X = row.YAt.X, Y = row.YAt.Y,
                    Look = plan.YLook.IsSet ? plan.YLook : plan.Look,
                    Kind = SheetTextKind.SingleLine,
                    HeightScale = row.HeightScale,
                    Rotation = row.Rotation
                });
            }
            else
            {
                edits.Add(new NumberEdit { Handle = row.YHandle, Kind = row.YKind, NewNumber = row.YAfter });
            }

            return edits;
        }

        /// <summary>
        /// The whole new contents for one text, given that the edit changes nothing else. Null when
        /// the text does not hold the number of numbers the edit writes.
        /// </summary>
        public static string NewContents(string contents, bool multiline, NumberEdit edit)
        {
            // One number, or a pair, depending on whether the edit is combined. Either call gives
            // null when the text does not hold that many numbers.
            return edit.NewNumber2 == null
                ? NumberText.Replace(contents, multiline, edit.NewNumber)
                : NumberText.ReplacePair(contents, multiline, edit.NewNumber, edit.NewNumber2.Value);
        }

        /// <summary>
        /// Checked after the write: the text differs from before only in its numbers, and those
        /// are the numbers the plan said it would write.
        /// </summary>
        public static bool ChangedAsPlanned(string before, string after, bool multiline, NumberEdit edit)
        {
            if (!NumberText.DiffersOnlyInNumbers(before, after, multiline, edit.NumberCount))
            {
                return false;
            }

            // The check above proved there are NumberCount runs, so Runs[0], and Runs[1] for a
            // pair, exist.
            var now = NumberText.Find(after, multiline);

            // The first run holds X and the second holds Y.
            if (now.Runs[0].Value != NumberText.Plain(edit.NewNumber))
            {
                return false;
            }

            return edit.NewNumber2 == null || now.Runs[1].Value == NumberText.Plain(edit.NewNumber2.Value);
        }

        /// <summary>
        /// Puts back the drawings of the last run from its backup.
        /// </summary>
        public static (int Restored, List<string> Problems, string Folder) UndoLastRun(string baseFolder)
        {
            var backup = NumberBackup.Latest(baseFolder);
            if (backup == null)
            {
                // No backup: nothing restored, no problems, no folder.
                return (0, new List<string>(), null);
            }

            var (restored, problems) = backup.RestoreAll();
            return (restored, problems, backup.Folder);
        }

        public static int LastRunCount(string baseFolder)
        {
            return NumberBackup.Latest(baseFolder)?.Copies.Count ?? 0;
        }

        private static void TryDelete(string path)
        {
            try
            {
                // A temp file that was never made is not an error.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A leftover temp file does no harm to the drawing.
            }
        }
    }
}
