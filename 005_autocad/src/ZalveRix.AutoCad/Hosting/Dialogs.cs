/*
 * Decides once per process whether it runs in the headless console or the full application, and
 * offers the main window as a dialog owner. IsCoreConsole hands the process name and an acmgd
 * probe to HostKind and caches the result, and Available is its inverse. Dialogs.Show shows a
 * titled MessageWindow owned by the current main window. If that throws, it logs the error and
 * returns the cancel id that PopupRules gives for the message.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using ZalveRix.AutoCad.Logic;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;
using ZalveRix.Ui.Windows;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ZalveRix.AutoCad.Hosting
{
    public sealed class OwnerWindow : IWin32Window
    {
        public OwnerWindow(System.IntPtr handle)
        {
            Handle = handle;
        }

        public System.IntPtr Handle { get; }
    }

    public static class HostUi
    {
        /// <summary>
        /// Null until IsCoreConsole is first read, then fixed for the process.
        /// </summary>
        private static bool? _coreConsole;

        public static bool Available { get { return !IsCoreConsole; } }

        public static bool IsCoreConsole
        {
            get
            {
                // One process has one host, so it is resolved once.
                if (_coreConsole != null)
                    return _coreConsole.Value;
                // HasAcMgd is passed as a delegate, so the assembly probe runs only when the
                // process name is not accoreconsole.
                _coreConsole = HostKind.IsCoreConsole(ProcessName(), HasAcMgd);
                return _coreConsole.Value;
            }
        }

        private static string ProcessName()
        {
            try
            {
                using (var process = System.Diagnostics.Process.GetCurrentProcess())
                    return process.ProcessName;
            }
            catch (System.Exception ex) when (!(ex is System.OutOfMemoryException))
            {
                // An empty name never matches accoreconsole, which leaves the answer to the acmgd
                // probe.
                return string.Empty;
            }
        }

        private static bool HasAcMgd()
        {
            // Loaded assemblies are checked first, and the type lookup with throwOnError false is
            // the fallback.
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(
                    assembly.GetName().Name, "acmgd",
                    System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            try
            {
                return System.Type.GetType("Autodesk.AutoCAD.ApplicationServices.Application, acmgd", false) != null;
            }
            catch (System.Exception ex) when (!(ex is System.OutOfMemoryException))
            {
                return false;
            }
        }

        // Resolved per call, never cached.
        public static System.IntPtr MainHandle
        {
            get
            {
                try
                {
                    var window = AcAp.MainWindow;
                    // Zero means no owner, whether the window is missing or reading it throws.
                    return window == null ? System.IntPtr.Zero : window.Handle;
                }
                catch (System.Exception ex) when (!(ex is System.OutOfMemoryException))
                {
                    return System.IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// A new wrapper is built on each read, so it follows the current main handle.
        /// </summary>
        public static OwnerWindow Owner { get { return new OwnerWindow(MainHandle); } }
    }

    public static class Dialogs
    {
        public const string Title = "Setwise";
        // The neutral cancel id.
        public const string QuietId = "Quiet";

        public static string Show(PopupMessage message)
        {
            try
            {
                return MessageWindow.Show(null, HostUi.Owner.Handle,
                    new DialogSpec(message) { Title = Title });
            }
            catch (System.Exception ex) when (!(ex is System.OutOfMemoryException))
            {
                Log.Error("Message popup", ex);
                return PopupRules.CancelId(message);
            }
        }
    }
}
