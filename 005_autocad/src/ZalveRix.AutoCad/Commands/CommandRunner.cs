using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ZalveRix.AutoCad.Hosting;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;
using ZalveRix.Ui.Licensing;
using ZalveRix.Ui.Windows;

namespace ZalveRix.AutoCad.Commands
{
    /// <summary>
    /// Run wraps every command body (and every button the ribbon fires) the same way: licence check, notices, errors.
    ///
    /// Every exit path writes its reason to the command line, never only to a popup: a popup can sit hidden behind AutoCAD and look
    /// like a frozen command. Popups stay only where one is right - the licence prompt, the licence notices and the failure dialog.
    /// </summary>
    public static class CommandRunner
    {
        /// <summary>The licence prompt over AutoCAD, offering the licence window; nothing without the full AutoCAD window.</summary>
        internal static void ShowLicensePrompt(string message)
        {
            // No popup without the full AutoCAD window; Run has already written the reason to the
            // command line.
            if (!HostUi.Available)
            {
                return;
            }

            var owner = HostUi.MainHandle;
            LicensePrompt.Show(owner, message, () =>
            {
                Application.ShowModalWindow(owner, new LicenseWindow(owner, AddinInfo.HostName), false);
            });
        }

        public static void Run(string name, Action<CommandContext> body)
        {
            // Declared outside the try so the catch can still write to this drawing's command
            // line; null there means nothing is written.
            Autodesk.AutoCAD.ApplicationServices.Document doc = null;
            try
            {
                doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    return;
                }

                // The licence is checked before the host check, so an unlicensed run says why even
                // in the Core Console.
                var status = License.Current.Check(LicenseCheckPoint.Command, name);
                if (!status.Allowed)
                {
                    var text = status.Message ?? "Setwise for AutoCAD is not licensed on this computer.";
                    // Paragraph breaks are folded into one line for the Command window; the popup
                    // below keeps them.
                    doc.Editor.WriteMessage("\n" + text.Replace("\n\n", " ")
                        + " Type SWLICENSE to open About / License.");
                    if (HostUi.Available)
                    {
                        ShowLicensePrompt(status.Message);
                    }

                    return;
                }

                // Past this point every step uses HostUi.MainHandle, so command bodies can assume
                // the full window.
                if (!HostUi.Available)
                {
                    doc.Editor.WriteMessage("\nSetwise for AutoCAD needs the full AutoCAD window; it does not run in the Core Console.");
                    return;
                }

                if (!string.IsNullOrEmpty(status.Message))
                {
                    doc.Editor.WriteMessage("\n" + status.Message);
                }

                ResultNotice.ShowTrialReminder(HostUi.MainHandle, status.TrialReminder);
                if (!string.IsNullOrEmpty(status.Notice))
                {
                    doc.Editor.WriteMessage("\n" + status.Notice);
                    ResultNotice.ShowLicenseNotice(HostUi.MainHandle, status.Notice);
                }

                body(new CommandContext(doc));
            }
            catch (Exception ex)
            {
                Log.Error("Command " + name, ex);
                // Reporting can fail in turn; that failure is swallowed so nothing else escapes
                // into AutoCAD, and the log above already has the detail.
                try
                {
                    var reason = name + " stopped because of an unexpected problem:\n\n" + ex.Message
                        + "\n\nDetails were written to " + Log.CurrentFile;
                    doc?.Editor.WriteMessage("\n" + reason.Replace("\n\n", " "));
                    if (HostUi.Available)
                    {
                        Dialogs.Show(PopupTexts.Unexpected(name, ex.Message, Log.CurrentFile));
                    }
                }
                catch (Exception)
                {
                    // nothing more can be reported; the log keeps the detail either way
                }
            }
        }
    }
}
