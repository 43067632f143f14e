// Stand-in for the installer engine Setup embeds as ObveFen.Engine.exe (an NSIS-built installer) and, copied as
// Uninstall.exe into the install folder, for its uninstaller. It installs no add-in files: it takes Setup's switches,
// writes the log lines Setup reads, the install folder (install.ini, Setup.exe, Uninstall.exe) and the uninstall
// registry entry, and returns Setup's exit codes. It accepts no license file.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace ObveFen.Engine
{
    public static class Program
    {
        static readonly Assembly Self = typeof(Program).Assembly;
        static string _log;

        static string Meta(string key) =>
            Self.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(m => m.Key == key)?.Value ?? string.Empty;

        static string KeyPath => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Meta("UninstallKeyName");

        public static int Main(string[] args)
        {
            _log = Value(args, "/LOG=");
            bool uninstaller = string.Equals(Path.GetFileName(Self.Location), "Uninstall.exe", StringComparison.OrdinalIgnoreCase);
            try
            {
                return uninstaller ? Uninstall() : Install(args);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException)
            {
                Log("Stopped: " + e.Message);
                return uninstaller ? 2 : 6;
            }
        }

        static int Install(string[] args)
        {
            bool allUsers = args.Contains("/ALLUSERS", StringComparer.OrdinalIgnoreCase);
            var revit = Value(args, "/REVIT=");
            var years = revit == null || revit == "none" ? new string[0] : revit.Split(',');
            bool autoCad = Value(args, "/AUTOCAD=") == "1";
            if (years.Length == 0 && !autoCad)
            {
                Log("Nothing to install.");
                return 5;
            }
            if (Value(args, "/LICENSE=") is string license)
            {
                Log("License file not accepted: " + license);
                return 7;
            }
            if (HostsRunning()) return 4;

            var dir = allUsers
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Dalvoto Labs", Meta("ProductId"))
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Dalvoto Labs", Meta("ProductId"));
            Log("Install folder: " + dir);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "install.ini"), "[Install]\r\nMode=" + (allUsers ? "AllUsers" : "CurrentUser") + "\r\n");
            using (var setup = Self.GetManifestResourceStream("Setup.exe"))
            using (var file = File.Create(Path.Combine(dir, "Setup.exe")))
                setup.CopyTo(file);
            File.Copy(Self.Location, Path.Combine(dir, "Uninstall.exe"), true);
            using (var hive = RegistryKey.OpenBaseKey(allUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var key = hive.CreateSubKey(KeyPath))
            {
                key.SetValue("InstallLocation", dir);
                key.SetValue("UninstallString", "\"" + Path.Combine(dir, "Setup.exe") + "\" /uninstall");
            }
            foreach (var year in years) Log("Installed Revit " + year);
            if (autoCad) Log("Installed AutoCAD bundle");
            Log("Done.");
            return 0;
        }

        /// <summary>Runs in place: the folder is everything after "_?=" on the raw command line, spaces and all.</summary>
        static int Uninstall()
        {
            var raw = Environment.CommandLine;
            var at = raw.IndexOf("_?=", StringComparison.Ordinal);
            var dir = at >= 0 ? raw.Substring(at + 3).Trim().Trim('"') : Path.GetDirectoryName(Self.Location);
            if (HostsRunning()) return 4;

            var ini = Path.Combine(dir, "install.ini");
            bool allUsers = File.Exists(ini) && File.ReadAllText(ini).Contains("Mode=AllUsers");
            using (var hive = RegistryKey.OpenBaseKey(allUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
                hive.DeleteSubKeyTree(KeyPath, false);
            File.Delete(ini);
            Log("Removed from " + dir);
            Log("Done.");
            return 0;
        }

        static bool HostsRunning()
        {
            if (Process.GetProcessesByName("Revit").Length + Process.GetProcessesByName("acad").Length == 0) return false;
            Log("Revit or AutoCAD is running.");
            return true;
        }

        static string Value(string[] args, string prefix) =>
            args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length);

        static void Log(string line)
        {
            if (!string.IsNullOrEmpty(_log)) File.AppendAllText(_log, line + "\r\n", Encoding.Default);
        }
    }
}
