using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using ObveFen.Logic;

namespace ObveFen.App.Platform
{
    public static class Uninstaller
    {
        /// <summary>The running folder if it holds an uninstaller, else wherever the Apps & features entry says.</summary>
        public static string? FindInstallDir()
        {
            // With no directory the path becomes empty, and the check below simply misses.
            var ownDir = Path.GetDirectoryName(typeof(Uninstaller).Assembly.Location) ?? string.Empty;
            if (File.Exists(Path.Combine(ownDir, "Uninstall.exe")))
            {
                return ownDir;
            }
            // The current user's entry is tried before the machine's, so a per-user install wins
            // when both are registered.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                var location = new WindowsRegistry(hive).GetString(BuildInfo.Product.UninstallKeyPath, "InstallLocation");
                // An entry whose folder no longer holds Uninstall.exe is skipped rather than
                // returned.
                if (!string.IsNullOrEmpty(location) && File.Exists(Path.Combine(location, "Uninstall.exe")))
                {
                    return location;
                }
            }
            return null;
        }

        /// <summary>The install mode recorded in install.ini; a folder that cannot be read counts as CurrentUser.</summary>
        public static string ModeOf(string installDir)
        {
            try
            {
                var file = Path.Combine(installDir, "install.ini");
                // A missing install.ini passes null, leaving the default to ModeFromIni.
                return UninstallPlan.ModeFromIni(File.Exists(file) ? File.ReadAllText(file) : null);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return "CurrentUser";
            }
        }

        /// <summary>
        /// Relaunches from TEMP so the folder being removed is never the one being run, and with the install folder passed along, which the copy running under TEMP cannot discover on its own.
        /// Returns null when the user declines the elevation prompt, which is not a failure.
        /// </summary>
        public static int? Launch(SetupArguments args, string installDir)
        {
            var folder = TempFolder.Create();
            var copy = Path.Combine(folder, "Setup.exe");
            File.Copy(typeof(Uninstaller).Assembly.Location, copy);
            var forwarded = args.EngineArgumentsWithoutOwnSwitches();
            // The install folder goes last, as its own quoted argument, with one trailing
            // backslash trimmed so it cannot escape the closing quote.
            var arguments = "/uninstall " + (forwarded.Length > 0 ? forwarded + " " : string.Empty)
                + SetupArguments.Quote("/DALVOTO-INSTDIR=" + HostDetection.TrimOneBackslash(installDir));

            // Only an all-users install, run interactively without admin rights, asks for elevation.
            bool elevate = !args.Silent && ModeOf(installDir) == "AllUsers" && !BuildInfo.IsAdmin;
            try
            {
                var info = new ProcessStartInfo(copy, arguments)
                {
                    WorkingDirectory = folder,
                    UseShellExecute = elevate,
                };
                if (elevate)
                {
                    info.Verb = "runas";
                }
                using var process = Process.Start(info);
                if (process == null)
                {
                    // On a successful start the folder is kept: the relaunched copy runs from it
                    // and TidyUp in that copy hands it to the cmd cleanup.
                    TempFolder.Delete(folder);
                    return 2;
                }
                process.WaitForExit();
                return process.ExitCode;
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                TempFolder.Delete(folder);
                return null;
            }
        }

        /// <summary>Starts the uninstaller in the install folder, with TEMP as its working directory.</summary>
        public static Process Start(string installDir, string arguments)
        {
            // TEMP as the working directory keeps the install folder from being held as the
            // uninstaller's current directory while it is removed.
            return Engine.StartProcess(Path.Combine(installDir, "Uninstall.exe"), arguments, Path.GetTempPath());
        }

        /// <summary>
        /// Runs the uninstaller silently, waits for it and tidies up; a failure to start it goes to the log.
        /// </summary>
        public static int RunSilent(SetupArguments args, string installDir)
        {
            int exitCode;
            try
            {
                using var process = Start(installDir, EngineCommand.Uninstall(false, null, installDir, args.EngineArgumentsWithoutOwnSwitches()));
                process.WaitForExit();
                exitCode = process.ExitCode;
#pragma warning disable CA1031 // -Silent stays window-less; the exit code and the log are the interface, not a MessageBox
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
            {
                Engine.WriteLogLine(args.Log ?? BuildInfo.DefaultLog, "Setup could not start the uninstaller: " + exception.Message);
                exitCode = 2;
#pragma warning restore CA1031
            }
            // TidyUp runs on failure too, so a launcher copy under TEMP is still cleaned up.
            TidyUp(installDir, exitCode == 0);
            return exitCode;
        }

        /// <summary>
        /// After a successful removal deletes the uninstaller, then hands what is left, the install folder and this launcher's copy under TEMP, to a cmd cleanup that runs from TEMP.
        /// </summary>
        public static void TidyUp(string installDir, bool success)
        {
            try
            {
                if (success)
                {
                    var itself = Path.Combine(installDir, "Uninstall.exe");
                    // At most 10 attempts with a 300 ms pause after each failure, so about 3
                    // seconds of waiting in all.
                    for (int attempt = 0; attempt < 10 && File.Exists(itself); attempt++)
                    {
                        try
                        {
                            File.Delete(itself);
                        }
                        catch (Exception filesException) when (filesException is IOException or UnauthorizedAccessException)
                        {
                            // The uninstaller's handle can outlive its exit by a moment.
                            System.Threading.Thread.Sleep(300);
                        }
                    }
                }

                // The launcher's own folder is only cleaned when it is a copy extracted under TEMP.
                var ownDir = Path.GetDirectoryName(typeof(Uninstaller).Assembly.Location) ?? string.Empty;
                // Both the ObveFen- name and a location under TEMP are required before the folder
                // is handed to the cleanup.
                if (!Path.GetFileName(ownDir).StartsWith("ObveFen-", StringComparison.Ordinal)
                    || !UninstallPlan.IsInside(ownDir, Path.GetTempPath()))
                {
                    ownDir = string.Empty; // never steer the cleanup toward an unexpected path
                }
                if (!success && ownDir.Length == 0)
                {
                    // Nothing to remove: the removal failed and there is no launcher copy.
                    return;
                }

                // cmd is taken from the system directory by full path rather than found through
                // PATH.
                var commandInterpreter = Path.Combine(Environment.SystemDirectory, "cmd.exe");

                var arguments = UninstallPlan.CleanupArguments(
                    success ? installDir : null,
                    BuildInfo.Product.RemoveEmptyInstallParent,
                    ownDir.Length > 0 ? ownDir : Path.Combine(Path.GetTempPath(), "ObveFen-none"));
                // The cleanup is not waited for: it has to outlive this process to remove the
                // folder this process runs from.
                using var _ = Engine.StartProcess(commandInterpreter, arguments, Path.GetTempPath());
#pragma warning disable CA1031 // tidying is tidying; the step that mattered already succeeded or already gave the user an exit code
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // A folder left behind is all a failed cleanup costs.
            }
#pragma warning restore CA1031
        }
    }
}
