using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using ZalveRix.Ui.Hosting;
using ZalveRix.Core.NumberSheets;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.AutoCad.NumberSheets
{
    /// <summary>The AutoCAD side of the Number Sheets dialog's host: it inspects each drawing
    /// file for the drawing table, runs the numbering through a side database per file, and
    /// remembers where the last run left its backup.</summary>
    internal sealed class NumberSheetsHost : INumberSheetsHost
    {
        private readonly SideDatabaseAccess _access = new SideDatabaseAccess();

        /// <summary>The file the last actual run's backup folder is remembered in. Defaults to
        /// <c>LastRunFile</c>.</summary>
        internal string LastRunRecord { get; set; } = LastRunFile;

        internal static string LastPicksFile =>
            Path.Combine(ZalveRix.Ui.Diagnostics.AppPaths.Root, "number-sheets-last-picks.json");

        /// <summary>Where the backup folder of the last actual run is kept, so a restore can
        /// find it later.</summary>
        internal static string LastRunFile =>
            Path.Combine(ZalveRix.Ui.Diagnostics.AppPaths.Root, "number-sheets-last-run.txt");

        /// <summary>A drawing's size and last write time, formatted invariantly as
        /// <c>length|ticks</c>. Empty when the file cannot be read.</summary>
        internal static string Stamp(string path)
        {
            try
            {
                var meta = new FileInfo(path);
                return meta.Length.ToString(CultureInfo.InvariantCulture) + "|"
                       + meta.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch (IOException)
            {
                // An empty stamp stands for an unreadable file. Example: a 20480-byte file gives
                // "20480|" followed by its write-time ticks.
                return string.Empty;
            }
        }

        /// <summary>Whether the drawing is open in AutoCAD, under any spelling of its path.</summary>
        internal static bool IsOpen(string path)
        {
            return OpenDrawings.IsOpen(path);
        }

        /// <summary>The state of one drawing file: whether it exists, its stamp, whether it is
        /// read-only, open in AutoCAD (and by whom) or locked, and otherwise what its layout
        /// reads.</summary>
        public SheetFileState Inspect(string path, NumberSet set)
        {
            // A missing file comes back with only Path and Exists set. No stamp is taken and
            // nothing is read.
            var state = new SheetFileState { Path = path, Exists = File.Exists(path) };
            if (!state.Exists) return state;

            // The stamp first, then whether AutoCAD has it, and only then whether another
            // session holds a lock on it.
            state.Stamp = Stamp(path);
            state.ReadOnly = (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
            state.OpenInAutoCad = IsOpen(path);
            if (state.OpenInAutoCad)
            {
                // The register holds canonical paths, so the path is canonicalised before the
                // lookup.
                state.OpenedBy = OpenDrawings.ByTool.Contains(OpenDrawings.Canonical(path))
                    ? OpenOrigin.ByTool
                    : OpenOrigin.ByUser;
                Log.Info("Number Sheets: " + path + " is open in AutoCAD ("
                         + (state.OpenedBy == OpenOrigin.ByTool
                             ? "opened by the tool" : "already open") + ").");
            }
            // AutoCAD writes .dwl/.dwl2 files beside a drawing it opens. They count as another
            // session's lock only when this AutoCAD does not have the drawing open.
            state.Locked = !state.OpenInAutoCad
                && (File.Exists(Path.ChangeExtension(path, ".dwl"))
                    || File.Exists(Path.ChangeExtension(path, ".dwl2")));
            // A file that is open, locked or read-only is never read. Its state stops at these
            // flags.
            if (state.OpenInAutoCad || state.Locked || state.ReadOnly) return state;

            // Without a pick only the layout name is taken; a pick in a title block reads the
            // title block too, otherwise the layout alone is read.
            if (!set.X.IsSet)
                state.Read = new SheetLayoutRead { LayoutFound = true, LayoutName = set.X.Layout };
            else if (set.X.InTitleBlock || (set.NeedsY && set.Y.InTitleBlock))
                state.Read = _access.ReadLayoutWithTitleBlock(path,
                    set.X.InTitleBlock ? set.X.File : set.Y.File);
            else
                state.Read = _access.ReadLayout(path, set.X.Layout);
            return state;
        }

        /// <summary>Runs the numbering plan through a side database per file, with
        /// <paramref name="skipProblems"/> deciding whether problem files are skipped. Files
        /// AutoCAD has open are recognised through <see cref="IsOpen"/>.</summary>
        public NumberRunResult Apply(NumberPlan plan, bool skipProblems)
        {
            // Stamp and IsOpen are handed in so the runner checks each file the same way Inspect
            // did.
            var result = NumberRunner.Run(plan, _access, skipProblems, DateTime.Now, Stamp, IsOpen);
            // The last run that changed anything is remembered, for a later restore.
            if (result.BackupFolder != null && result.Done.Count > 0)
                NumberBackup.RememberLastRun(LastRunRecord, result.BackupFolder);
            return result;
        }

        /// <summary>
        /// The same check as IsOpen, for the dialog's host interface.
        /// </summary>
        public bool IsOpenInCad(string path)
        {
            return IsOpen(path);
        }
    }
}
