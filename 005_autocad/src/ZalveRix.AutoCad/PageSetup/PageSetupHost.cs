/*
 * Connects the batch page setup picker to one AutoCAD document and to drawings on disk. The
 * current drawing is read under the document lock, while drawings on disk are read through a new
 * PageSetupAccess per call. Apply prepares the picked setup once and then lets PageSetupRunner.Run
 * work through the plan, passing callbacks for file stamps, for checking whether a path is open in
 * AutoCAD, and for writing in place to the open drawing through the same prepared access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalveRix.AutoCad.NumberSheets;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Core.NumberSheets;
using ZalveRix.Core.PageSetup;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.AutoCad.PageSetup
{
    /// <summary>
    /// The picker's host in AutoCAD for the batch page setup: reading the drawing
    /// open now and drawings on disk, and running the whole operation. Whether a
    /// drawing is open in AutoCAD is told by OpenDrawings.IsOpen.
    /// </summary>
    internal sealed class PageSetupHost : IBatchPageSetupHost
    {
        /// <summary>
        /// The document this host serves; its database is read and written only under LockDocument.
        /// </summary>
        private readonly Autodesk.AutoCAD.ApplicationServices.Document _document;

        /// <summary>The record of the last finished batch run.</summary>
        internal string LastRunRecord { get; set; } = AppPaths.PageSetupLastRun;

        public PageSetupHost(Autodesk.AutoCAD.ApplicationServices.Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public PageSetupFileState InspectCurrent()
        {
            // The document's name serves as the path, and the current drawing gets no stamp, lock
            // or read-only checks.
            var state = new PageSetupFileState { Path = _document.Name, IsCurrent = true };
            try
            {
                using (_document.LockDocument())
                {
                    // Reads the live database rather than the file, so unsaved changes in the open
                    // drawing are included.
                    state.Read = PageSetupAccess.Read(_document.Database, string.Empty);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                state.Read = new DrawingSetupRead { Problem = ex.Message };
            }
            return state;
        }

        public PageSetupFileState Inspect(string path)
        {
            var state = new PageSetupFileState { Path = path, Exists = File.Exists(path) };
            // For a missing file, only Path and Exists are set.
            if (!state.Exists)
            {
                return state;
            }
            state.Stamp = NumberSheetsHost.Stamp(path);
            state.ReadOnly = (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
            state.OpenInAutoCad = OpenDrawings.IsOpen(path);
            // A lock file beside the drawing, such as plan.dwl or plan.dwl2 next to plan.dwg,
            // marks it locked, but only when the drawing is not open in AutoCAD.
            state.Locked = !state.OpenInAutoCad
                && (File.Exists(Path.ChangeExtension(path, ".dwl"))
                    || File.Exists(Path.ChangeExtension(path, ".dwl2")));
            using (var access = new PageSetupAccess())
            {
                state.Read = access.Read(path);
            }
            return state;
        }

        public DrawingSetupRead ReadSetupsFrom(string path)
        {
            using (var access = new PageSetupAccess())
            {
                var read = access.ReadSetupsFrom(path);
                // Only the setups are kept, because a source drawing's layouts are not needed.
                read.Layouts.Clear();
                return read;
            }
        }

        public PageSetupRunResult Apply(PageSetupPlan plan, bool skipProblems)
        {
            var setup = plan.Setup;
            if (setup == null)
            {
                return new PageSetupRunResult { Problem = "Choose the page setup first." };
            }

            // A single access object serves the whole run and holds the prepared template until it
            // is disposed at the end.
            using (var access = new PageSetupAccess())
            {
                // Read the setup out of its source before anything is copied.
                try
                {
                    // The lock is needed because Prepare may copy from the open drawing's
                    // database.
                    using (var ignored = _document.LockDocument())
                    {
                        access.Prepare(setup, _document.Database);
                    }
                }
                catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception
                    || ex is InvalidOperationException || ex is IOException)
                {
                    // A setup that cannot be read ends the run before the runner starts, with no
                    // drawing touched.
                    return new PageSetupRunResult
                    {
                        Problem = "The page setup " + setup.Name + " could not be read from "
                            + setup.ComesFrom + " (" + ex.Message + "). Nothing was changed.",
                    };
                }

                // The in-place writer reuses the same prepared access, so ApplyTo on the open
                // drawing finds the template made for this setup.
                var result = PageSetupRunner.Run(plan, access, skipProblems, DateTime.Now,
                    NumberSheetsHost.Stamp, OpenDrawings.IsOpen,
                    (s, layouts) => ApplyToCurrent(access, s, layouts));
                // The backup folder is recorded only when one was made and at least one drawing
                // changed.
                if (result.BackupFolder != null && result.ChangedDrawings.Count > 0)
                {
                    NumberBackup.RememberLastRun(LastRunRecord, result.BackupFolder);
                }
                return result;
            }
        }

        /// <summary>
        /// Writes the picked setup and the chosen layouts onto the drawing open in
        /// this session, in place, through the document lock and one transaction.
        /// </summary>
        private string ApplyToCurrent(PageSetupAccess access, PageSetupInfo setup, IReadOnlyList<string> layouts)
        {
            try
            {
                using (_document.LockDocument())
                using (var tr = _document.Database.TransactionManager.StartTransaction())
                {
                    // An exception from ApplyTo escapes before Commit, so the transaction is
                    // disposed uncommitted and the open drawing is left as it was.
                    access.ApplyTo(_document.Database, tr, setup, layouts);
                    tr.Commit();
                }
                // The change is already committed at this point, so a failed regen is only logged
                // and the call still succeeds.
                try
                {
                    _document.Editor.Regen();
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    Log.Warn("Batch Page Setup: regen after the change failed: " + ex.Message);
                }
                // Null means success; on failure, the message is returned to the runner instead of
                // an exception.
                return null;
            }
            catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception
                || ex is InvalidOperationException)
            {
                Log.Error("Batch Page Setup: the drawing open now", ex);
                return ex.Message;
            }
        }

        public bool IsOpenInCad(string path)
        {
            return OpenDrawings.IsOpen(path);
        }
    }
}
