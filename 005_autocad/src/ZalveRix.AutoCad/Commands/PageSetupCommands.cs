/*
 * Shows the Batch Page Setup window for the current drawing in up to 50 modal rounds. A round that
 * ends with a request to close drawings closes them and reopens the window, and any other result
 * ends the command. The same job and host, built once from the drawing, are given to every round's
 * window. Closing asks before discarding unsaved changes and gathers what could not be closed into
 * one warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using ZalveRix.AutoCad.Hosting;
using ZalveRix.AutoCad.NumberSheets;
using ZalveRix.AutoCad.PageSetup;
using ZalveRix.Core.PageSetup;
using ZalveRix.Ui.Hosting;
using ZalveRix.Ui.Windows;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace ZalveRix.AutoCad.Commands
{
    public static class PageSetupCommands
    {
        /// <summary>
        /// SWPAGESETUP: shows the Batch Page Setup window for this drawing.
        /// When the window asks to close drawings, they are closed and the
        /// window reopens.
        /// </summary>
        public static void BatchPageSetup(CommandContext context)
        {
            const int maxRounds = 50;
            var job = new PageSetupJob(context.Document.Name);
            var host = new PageSetupHost(context.Document);
            for (int round = 0; round < maxRounds; round++)
            {
                var window = new BatchPageSetupWindow(context.Owner, host, job);
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .ShowModalWindow(context.Owner, window, false);
                // Only the CloseDrawings action continues the loop; every other action, cancel
                // included, ends the command.
                if (window.Action != BatchPageSetupAction.CloseDrawings) break;
                CloseDrawings(context, window.ClosePaths);
            }
        }

        /// <summary>
        /// Closes the drawings the window chose from its open-drawings list,
        /// other than the command's own. Unsaved changes are asked about,
        /// not thrown away.
        /// </summary>
        private static void CloseDrawings(CommandContext context,
            IReadOnlyList<string> paths)
        {
            var skipped = new List<string>();
            foreach (var path in paths)
            {
                var open = OpenDrawings.Find(path);
                // Paths that are no longer open, and the command's own drawing, are passed over
                // silently, so the context stays on an open drawing.
                if (open == null || open == context.Document) continue;
                var name = Path.GetFileName(path);

                if (OpenDrawings.HasUnsavedChanges(open))
                {
                    var answer = Dialogs.Show(new PopupMessage(PopupKind.Question,
                        $"{name} has unsaved changes",
                        "Save the changes and close it, so its layouts can get the "
                        + "page setup? Or leave it open; it is then skipped.")
                        .Button("Save", "Save and close", PopupRole.Recommended)
                        .Button("Leave", "Leave it open", PopupRole.Normal)
                        .Cancel("Leave"));
                    // Dismissing the question counts as Leave. A failed save-and-close is
                    // reported, and either way the loop moves on without a plain Close.
                    if (answer != "Save")
                    {
                        skipped.Add($"{name} (left open)");
                        continue;
                    }
                    if (!OpenDrawings.SaveAndClose(open))
                        skipped.Add($"{name} (could not be saved and closed)");
                    continue;
                }

                if (!OpenDrawings.Close(open, "closed from the Batch Page Setup window"))
                    skipped.Add($"{name} (could not be closed)");
            }

            // All skipped names, each with its reason, go into one summary on the command line and
            // in a warning notice.
            if (skipped.Count > 0)
            {
                var summary = "Not closed: " + string.Join("; ", skipped) + ".";
                context.Say($"Batch Page Setup: {summary}");
                ResultNotice.Show(context.Owner, summary, null, NoticeKind.Warning);
            }
        }
    }
}
