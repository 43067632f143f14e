using System;
using System.Reflection;

// What AutoCAD reads when it loads the assembly: the class it starts, and the classes that hold the commands.
[assembly: Autodesk.AutoCAD.Runtime.ExtensionApplication(typeof(ZalveRix.AutoCad.App))]
[assembly: Autodesk.AutoCAD.Runtime.CommandClass(typeof(ZalveRix.AutoCad.Commands.Commands))]
[assembly: Autodesk.AutoCAD.Runtime.CommandClass(typeof(ZalveRix.AutoCad.Commands.LicenseCommands))]

namespace ZalveRix.AutoCad
{
    public static class AddinInfo
    {
        public const string Series = "R24";
        public const string Releases = "AutoCAD 2023-2024";

        public static string Version
        {
            get
            {
                Version version = typeof(AddinInfo).Assembly.GetName().Version;
                return version != null
                    ? version.Major + "." + version.Minor + "." + version.Build
                    : "0.0.0";
            }
        }

        public static string HostName { get { return Releases; } }
        public static string AssemblyPath { get { return Assembly.GetExecutingAssembly().Location; } }
    }

    /// <summary>
    /// The add in's door into AutoCAD.  AutoCAD calls Initialize and
    /// Terminate.
    /// </summary>
    public sealed class App : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        private bool _started;

        public void Initialize()
        {
            try
            {
                Ui.Diagnostics.Log.Info(
                    "Setwise for AutoCAD " + AddinInfo.Version + " starting in " +
                    AddinInfo.HostName + " (" + AddinInfo.Series + ")");

                Ui.Platform.RegistryMachineId.Install();
                Ui.Platform.RegistryOfflineSwitch.Install();

                Ui.Licensing.LicenseResult check = Ui.Licensing.License.Current.Check(
                    Ui.Licensing.LicenseCheckPoint.Ribbon, "Startup");
                if (!check.Allowed)
                    Ui.Diagnostics.Log.Warn("License check at startup: " + check.Message);

                if (!Hosting.HostUi.Available)
                {
                    Ui.Diagnostics.Log.Info("No AutoCAD user interface (Core Console): the ribbon is off.");
                    return;
                }

                // The user interface needs a window to hang things on, which
                // is made only after the load of this assembly has finished.
                // Starting here would make the .NET JIT compiler load the
                // AutoCAD ribbon and Windows Presentation Foundation while
                // this very action is being compiled, while AutoCAD is inside
                // LoadMyApp: the start is deferred to the first idle moment.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnFirstIdle;
            }
            catch (System.Exception ex)
            {
                Ui.Diagnostics.Log.Error("Startup", ex);
            }
        }

        private void OnFirstIdle(object sender, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnFirstIdle;
            try
            {
                if (_started) return;
                _started = true;
                StartUserInterface();
                Ui.Licensing.OnlineStartup.Start();
                Ui.Diagnostics.Log.Info("User interface parts started (main window " +
                    (Hosting.HostUi.MainHandle == System.IntPtr.Zero ? "not found" : "found") + ").");
            }
            catch (Exception ex)
            {
                Ui.Diagnostics.Log.Error("Startup (user interface)", ex);
            }
        }

        public void Terminate()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnFirstIdle;
                if (!_started) return;
                StopUserInterface();
            }
            catch (System.Exception ex)
            {
                Ui.Diagnostics.Log.Error("Shutdown", ex);
            }
        }

        // These two calls are where the JIT compiler reads the ribbon
        // types, WPF and the event subscriptions; NoInlining keeps that
        // reading out of Initialize and Terminate.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void StartUserInterface()
        {
            Ribbon.SetwiseRibbon.Start();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void StopUserInterface()
        {
            if (Hosting.HostUi.Available) Ribbon.SetwiseRibbon.Stop();
        }
    }
}
