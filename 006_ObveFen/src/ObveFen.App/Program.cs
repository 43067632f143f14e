using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using ObveFen.App.Platform;
using ObveFen.App.Windows;
using ObveFen.Logic;
using Microsoft.Win32;

namespace ObveFen.App
{
    /// <summary>
    /// Entry point for Setup. The exit codes it returns itself are 2 (stopped, or nothing to do), 3
    /// (administrator rights needed) and 7 (license file missing); other codes come from the
    /// engine, the uninstaller or a window.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            var args = SetupArguments.FromCommandLine(Environment.CommandLine);

            try
            {
                // An installed copy of this Setup is its own uninstaller; the
                // mode is fixed at build time, not chosen by whoever launches it.
                if (args.Uninstall || !BuildInfo.HasEngine)
                {
                    // A silent launch of a build with no engine that was not asked to uninstall
                    // does nothing and returns 2 without showing anything.
                    if (!args.Uninstall && args.Silent) return 2;
                    return Uninstall(args);
                }

                if (args.Silent) return Engine.PassThrough(args);

                return Interactive(args);
            }
            // The failures this layer owns: the copying engine threw (a locked
            // file, a full disk), and the person needs to be told before the
            // window goes.
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                      || e is InvalidOperationException || e is Win32Exception)
            {
                // With no log named on the command line, the line goes to the build's default log.
                Engine.WriteLogLine(args.Log ?? BuildInfo.DefaultLog,
                    "Setup stopped: " + e.Message);
                if (!args.Silent)
                    ShowMessage(args.Uninstall || !BuildInfo.HasEngine, SetupPopups.Stop(
                        "Setup stopped",
                        "Setup stopped because of an unexpected problem. The details are below.",
                        e.Message));
                // Only the four exception types in the filter end here; any other exception still
                // leaves Main unhandled.
                return 2;
            }
        }

        static int Uninstall(SetupArguments args)
        {
            var workerDir = args.WorkerInstallDir;
            // With no worker directory given, this run only locates the installation and hands off
            // to Uninstaller.Launch. With one, it does the removal itself.
            if (workerDir is null)
            {
                var install = Uninstaller.FindInstallDir();
                if (install is null)
                {
                    // Every launcher on disk still counts as an entry point,
                    // so this is reachable from a stale shortcut at any time.
                    if (!args.Silent)
                        ShowMessage(true,
                                    SetupPopups.Notice(
                                        $"{BuildInfo.Product.Name} is not installed",
                                        $"{BuildInfo.Product.Name} is not installed for this user, " +
                                        "so there is nothing to remove."));
                    return 2;
                }
                var outcome = Uninstaller.Launch(args, install);
                // A null outcome is treated as refused elevation and reported with the same code 3
                // as the install path.
                if (outcome is null)
                {
                    var refused = Outcome.ForUninstall(BuildInfo.Product, 3);
                    ShowMessage(true,
                                SetupPopups.Stop("Administrator rights needed", refused.Message, null));
                    return 3;
                }
                return outcome.Value;
            }

            if (args.Silent)
                return Uninstaller.RunSilent(args, workerDir);

            var code = RunUninstallWindow(args, workerDir);
            // TidyUp is told whether the window ended with code 0.
            Uninstaller.TidyUp(workerDir, code == 0);
            return code;
        }

        // Kept out of Uninstall for the same reason as the window in the other
        // path: the CLR must not build it until its assemblies can load.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunUninstallWindow(SetupArguments args, string installDir)
        {
            var app = NewApplication();
            var window = new UninstallWindow(args, installDir);
            app.Run(window);
            // Read only after Run returns, which with OnMainWindowClose is after this window has
            // closed.
            return window.ExitCode;
        }

        // Kept out of Main on purpose: the CLR must not try to build these
        // windows until it can load their assemblies. Main has to reach its
        // own catch first, even when those assemblies are the problem.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Interactive(SetupArguments args)
        {
            var app = NewApplication();

            // A Setup that cannot put the product machine-wide says so here,
            // in one sentence, against the choice it was about to offer.
            if (BuildInfo.Product.SupportsAllUsers && args.AllUsers && !BuildInfo.IsAdmin)
            {
                var outcome = Outcome.ForInstall(BuildInfo.Product, 3,
                                                 BuildInfo.ProgramFiles64);
                ShowMessage(false,
                            SetupPopups.Stop("Administrator rights needed", outcome.Message, null));
                return 3;
            }

            var registry = new WindowsRegistry(RegistryHive.LocalMachine);
            var fs = new WindowsFileSystem();

            // A null result means go on. Otherwise Setup stops and returns the check's own exit
            // code.
            var stop = Preflight.Check(BuildInfo.Product, args.AllUsers,
                                      registry, fs,
                                      BuildInfo.ProgramFiles64, BuildInfo.ProgramData);
            if (stop is not null)
            {
                ShowMessage(false,
                            SetupPopups.Stop("Installed for all users", stop.Message, null));
                return stop.ExitCode;
            }

            // A license file named on the command line that is not there is
            // reported rather than quietly ignored.
            if (!string.IsNullOrEmpty(args.License) && !File.Exists(args.License))
            {
                ShowMessage(false,
                            SetupPopups.Stop("License file not found",
                                "The license file named on the command line was not found. " +
                                "Check the path, then run Setup again.",
                                args.License));
                return 7;
            }

            // Hosts are looked up only for products that integrate with Revit or AutoCAD; other
            // products get an empty result.
            var detection = BuildInfo.Product.HasRevit || BuildInfo.Product.HasAutoCad
                ? HostDetection.Detect(registry, fs, BuildInfo.ProgramFiles64,
                                       BuildInfo.Product.HasAutoCad,
                                       BuildInfo.Product.HasRevit)
                : new DetectionResult();

            var window = new SetupWindow(args, detection);
            app.Run(window);
            return window.ExitCode;
        }

        static Application NewApplication()
        {
            // Choose the look before any window exists: a window frame read
            // once and never again would stay cream after the switch.
            Theme.SetDark(ThemeRule.IsDark(BuildInfo.AppsUseLightTheme()));
            // WPF allows only one Application per AppDomain, so an existing one is reused. The
            // theme is still applied on every call.
            return Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        }

        // Shows a ruling, starting an application first if none is running yet.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowMessage(bool uninstall, Popup popup)
        {
            // On the failure and early-exit paths no Application has been started yet, and the
            // dialog needs one.
            if (Application.Current is null) NewApplication();

            var title = uninstall ? TitleBar.Uninstall(BuildInfo.Product)
                                  : TitleBar.Setup(BuildInfo.Product, BuildInfo.Version, BuildInfo.Unkeyed);
            // Shown with no owner window, since none may exist at this point.
            Dialog.Show(null, title, popup);
        }
    }
}
