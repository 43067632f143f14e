using System.Diagnostics;
using System.IO;
using ZalveRix.Core.Explorer;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Windows;

namespace ZalveRix.AutoCad.Commands
{
    /// <summary>
    /// EXDWG: opens Windows Explorer at the folder DrawingFolder picks for
    /// the running drawing, and tells the user what happened. Opens nothing
    /// when there is no folder to go to.
    /// </summary>
    public static class DrawingFolderCommands
    {
        /// <summary>
        /// Opens the folder for the running drawing in Explorer and brings
        /// the new window up over AutoCAD.
        /// </summary>
        public static void OpenDrawingFolder(CommandContext context)
        {
            var document = context.Document;

            // Core picks the folder from the drawing's name and whether it
            // was saved; the message covers the case of no folder.
            var target = DrawingFolder.For(
                document.Name,
                document.IsNamedDrawing,
                path => File.Exists(path),
                path => Directory.Exists(path));

            if (target.Opens)
            {
                // Note the Explorer windows already open, allow the hand-off
                // to foreground, launch, then bring the new window up.
                var existing = ExplorerWindows.Snapshot();
                ExplorerWindows.AllowForeground();
                var psi = new ProcessStartInfo("explorer.exe", target.Arguments)
                {
                    UseShellExecute = true,
                };
                // Process.Start can return null when the shell hands the request to an Explorer
                // that is already running; a using block accepts null, so BringToHost still runs
                // in that case.
                using (Process.Start(psi))
                {
                    // The snapshot must be taken before the launch, or the new window would count
                    // as an existing one.
                    ExplorerWindows.BringToHost(context.Owner, existing);
                }
            }

            // Runs whether or not Explorer was launched.
            context.Say(target.Message);
        }
    }
}
