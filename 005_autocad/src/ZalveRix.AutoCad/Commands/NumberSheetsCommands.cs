/*
 * Runs the Number Sheets window in modal rounds, up to 50, against a NumberSet that is either
 * resumed from a pending pick session or loaded from the JSON saved beside the drawing. Each round
 * ends in one of three ways: a cancel; a batch of drawing closes, after which the window reopens;
 * or a sample pick that hands control to SamplePickFlow and ends the command. Leftover
 * pick-session drawings are swept at the start, and again at the end unless the pick flow took
 * over. Undo restores the last run's backup copies and forgets that backup only when nothing was
 * skipped or locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using ZalveRix.AutoCad.Hosting;
using ZalveRix.AutoCad.NumberSheets;
using ZalveRix.Core.NumberSheets;
using ZalveRix.Ui.Hosting;
using ZalveRix.Ui.Windows;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace ZalveRix.AutoCad.Commands
{
    /// <summary>
    /// SWNUMBERSHEETS: the AutoCAD side of Number Sheets. The window runs
    /// in rounds; a pick in a sample drawing hands over to the pick flow,
    /// and the undo command takes back the last run.
    /// </summary>
    public static class NumberSheetsCommands
    {
        public static void NumberSheets(CommandContext context)
        {
            // Set only when SamplePickFlow.Start accepts a pick. The finally block then skips the
            // end sweep, so the pick session's drawings are not swept.
            bool handed = false;
            try
            {
                // A pick session already in flight picks up where its
                // window was left: the drawing it started in comes back,
                // the pick is finished, and no new session is begun.
                var pending = SamplePickFlow.TakePending();
                NumberSet set;
                if (pending != null)
                {
                    set = pending.Set;
                    SamplePickFlow.StartedFrom.Resume(context.Document,
                        OpenDrawings.IsStillOpen);
                    // SwitchBack returns the context for the drawing the command now runs against,
                    // and later calls use it. The copy into waiting pins the refusal callback to
                    // this context: the lambda captures a variable, and context is reassigned when
                    // drawings are closed later in the loop.
                    context = SamplePickFlow.SwitchBack(context);
                    var waiting = context;
                    SamplePickFlow.Finish(context, pending,
                        text => Refuse(waiting, text));
                }
                else
                {
                    // Remember this drawing and start from the saved set.
                    SamplePickFlow.StartedFrom.Begin(context.Document);
                    // With no pending session, the set comes from the saved JSON or starts empty,
                    // and then takes the picks remembered in the last-picks file.
                    set = LoadStartingSet(context);
                    set.UseLastPicks(NumberSheetsHost.LastPicksFile);
                }
                // Anything an earlier, interrupted pick session left open
                // is swept first.
                SweepLeftovers(context, "command start");

                var host = new NumberSheetsHost();
                // The cap keeps refusal or close rounds from repeating without end; after 50
                // rounds the command returns and the finally block sweeps.
                const int maxRounds = 50;
                for (int round = 0; round < maxRounds; round++)
                {
                    var window = new NumberSheetsWindow(context.Owner, host, set);
                    Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .ShowModalWindow(context.Owner, window, false);
                    if (window.Action == NumberSheetsAction.Cancel)
                        return;
                    if (window.Action == NumberSheetsAction.CloseDrawings)
                    {
                        // CloseDrawings may hand back a context for the started-from drawing when
                        // the command's own drawing was closed, and the next window is then owned
                        // by that context.
                        context = CloseDrawings(context, window.ClosePaths);
                        continue;
                    }
                    // A null sample file becomes an empty string, and PickY is passed to the pick
                    // flow as a flag.
                    var sample = window.SampleFile ?? string.Empty;
                    var refusal = SamplePickFlow.Start(
                        context, set, sample, window.Action == NumberSheetsAction.PickY);
                    // A null refusal means the pick flow accepted the sample and now owns the
                    // session. Any other value is shown as a warning, and the window opens again
                    // with the same set.
                    if (refusal == null)
                    {
                        handed = true;
                        return;
                    }
                    Refuse(context, refusal);
                }
            }
            finally
            {
                if (!handed)
                    SweepLeftovers(context, "command end");
            }
        }

        public static void UndoNumberSheets(CommandContext context)
        {
            // LastRun reads the backup record of the last run; null means no run was recorded on
            // this computer.
            var backup = NumberBackup.LastRun(NumberSheetsHost.LastRunFile);
            if (backup == null)
            {
                ResultNotice.ShowBrief(context.Owner,
                    "There is no Number Sheets run to undo on this computer.",
                    NoticeKind.Info);
                return;
            }
            int copies = backup.Copies.Count;
            // Dismissing the question counts as Keep, so only an explicit Undo restores anything.
            var choice = Dialogs.Show(new PopupMessage(PopupKind.Question,
                NumberSheetsText.UndoTitle(copies), backup.UndoQuestion())
                    .Button("Undo", "Undo last run", PopupRole.Recommended)
                    .Button("Keep", "Keep the numbers", PopupRole.Normal)
                    .Cancel("Keep"));
            if (choice != "Undo") return;

            var (restored, skipped) = backup.RestoreAll(OpenDrawings.IsOpen, out var locked);
            // The record is forgotten only when nothing was skipped or locked. Otherwise it stays,
            // so running the undo again reads the same record.
            if (skipped.Count == 0 && locked.Count == 0)
                NumberBackup.ForgetLastRun(NumberSheetsHost.LastRunFile);
            var text = NumberSheetsText.Undone(restored, skipped, locked);
            context.Say($"Number Sheets: {text}");
            // The popup is a warning when anything was skipped or locked, and a success otherwise;
            // the same text has already gone to the command line.
            Dialogs.Show(PopupMessage.Ok(
                skipped.Count > 0 || locked.Count > 0 ? PopupKind.Warning : PopupKind.Success,
                "Last run undone", text));
        }

        /// <summary>
        /// Closes the drawings the window chose from its open-drawings list.
        /// Unsaved changes are asked about, not thrown away. Where the rule
        /// says so, the drawing the command was started from is made active
        /// first.
        /// </summary>
        private static CommandContext CloseDrawings(CommandContext context,
            IReadOnlyList<string> paths)
        {
            var skipped = new List<string>();
            foreach (var path in paths)
            {
                // A path that no longer matches an open drawing is passed over without a message.
                var open = OpenDrawings.Find(path);
                if (open == null) continue;
                var name = Path.GetFileName(path);
                // ByTool is looked up by canonical path, so differently written paths to the same
                // drawing match. The result is one of the inputs StartedFromRule weighs.
                bool tool = OpenDrawings.ByTool.Contains(OpenDrawings.Canonical(path));
                bool readOnly = open.IsReadOnly;
                var decision = StartedFromRule.Decide(
                    SamplePickFlow.StartedFrom.IsStartedFrom(open),
                    OpenDrawings.IsActive(open),
                    tool,
                    readOnly,
                    hasUnsavedChanges: !(tool && readOnly) && OpenDrawings.HasUnsavedChanges(open));

                if (decision.Action == CloseAction.Refuse)
                {
                    skipped.Add(StartedFromRule.StartedFromText(name));
                    continue;
                }

                // When the rule asks to switch back first, the started-from drawing is made
                // active. If it is gone or cannot be activated, this drawing is skipped rather
                // than closed.
                if (decision.SwitchBackFirst)
                {
                    var startedFrom = SamplePickFlow.StartedFrom.Document;
                    if (startedFrom == null || !OpenDrawings.MakeActive(startedFrom,
                            $"to close {name}"))
                    {
                        skipped.Add($"{name} (could not switch back to the drawing Number Sheets was started from)");
                        continue;
                    }
                }

                // Dismissing the question counts as Leave, so a drawing with unsaved changes is
                // closed only after an explicit Save.
                if (decision.Action == CloseAction.AskSaveOrLeave)
                {
                    var answer = Dialogs.Show(new PopupMessage(PopupKind.Question,
                        $"{name} has unsaved changes",
                        "Save the changes and close it, so the number can be filled in? "
                        + "Or leave it open; it is then skipped.")
                        .Button("Save", "Save and close", PopupRole.Recommended)
                        .Button("Leave", "Leave it open", PopupRole.Normal)
                        .Cancel("Leave"));
                    if (answer != "Save")
                    {
                        skipped.Add($"{name} (left open)");
                        continue;
                    }
                    if (!OpenDrawings.SaveAndClose(open))
                        skipped.Add($"{name} (could not be saved and closed)");
                    continue;
                }

                if (!OpenDrawings.Close(open, "closed from the Number Sheets window"))
                    skipped.Add($"{name} (could not be closed)");
            }

            // When the command's drawing was closed, carry on from the
            // drawing the command started in, if it is still open.
            var started = SamplePickFlow.StartedFrom.Document;
            // If closing removed the command's own drawing, the returned context moves to the
            // started-from drawing. If that drawing is closed too, the old context is returned
            // unchanged.
            if (!OpenDrawings.IsStillOpen(context.Document)
                && started != null
                && OpenDrawings.IsStillOpen(started))
            {
                context = new CommandContext(started);
            }

            // Each skipped entry is the file name with its reason, such as "A.dwg (left open)".
            // The entries are joined with semicolons into one summary for the command line and a
            // warning notice.
            if (skipped.Count > 0)
            {
                var summary = "Not closed: " + string.Join("; ", skipped) + ".";
                context.Say($"Number Sheets: {summary}");
                ResultNotice.Show(context.Owner, summary, null, NoticeKind.Warning);
            }
            return context;
        }

        /// <summary>
        /// Sweeps the drawings an earlier or interrupted pick session left
        /// open, and names those the user has to close.
        /// </summary>
        private static void SweepLeftovers(CommandContext context, string reason)
        {
            try
            {
                // The started-from drawing is kept when known, and the command's drawing
                // otherwise; SamplePickFlow.InUse is passed along to the sweep.
                var keep = SamplePickFlow.StartedFrom.Document ?? context.Document;
                var closed = OpenDrawings.Sweep(keep, SamplePickFlow.InUse, reason);
                // The names Sweep returns are reported as drawings the user has to close without
                // saving.
                if (closed.Length > 0)
                    context.Say($"Number Sheets: close {string.Join(", ", closed)} yourself, "
                        + "without saving. The tool opened it only to read it.");
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so a failed sweep cannot abort the command or
                // replace an exception already leaving through the finally block.
                Ui.Diagnostics.Log.Error("Number Sheets sweep", ex);
            }
        }

        /// <summary>The set saved beside the drawing, or an empty one.</summary>
        private static NumberSet LoadStartingSet(CommandContext context)
        {
            try
            {
                // When the drawing name has no folder part, as in "Drawing1.dwg", GetDirectoryName
                // gives an empty string and the empty set is returned.
                var folder = Path.GetDirectoryName(context.Document.Name);
                if (!string.IsNullOrEmpty(folder))
                {
                    var path = Path.Combine(folder, "Setwise-NumberSheets.json");
                    if (File.Exists(path))
                    {
                        // The folder is passed along with the JSON text, and a null result falls
                        // through to the empty set.
                        var set = NumberSet.FromJson(File.ReadAllText(path), folder);
                        if (set != null) return set;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException)
            {
                // Only IO, access and argument errors are caught and logged as a warning; any
                // other exception propagates to the caller.
                Ui.Diagnostics.Log.Warn("The saved Number Sheets set could not be read: " + ex.Message);
            }
            return new NumberSet();
        }

        /// <summary>
        /// Shows a refusal both on the command line, prefixed with the tool name, and as a brief
        /// warning notice.
        /// </summary>
        private static void Refuse(CommandContext context, string text)
        {
            context.Say($"Number Sheets: {text}");
            ResultNotice.ShowBrief(context.Owner, text, NoticeKind.Warning);
        }
    }
}
