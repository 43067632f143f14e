// Stand-in for the installer engine Setup embeds as ObveFen.Engine.exe (an NSIS-built installer) and, copied as
// Uninstall.exe into the install folder, for its uninstaller. It takes Setup's switches, copies the Revit add-in it
// carries (the files AddinFileNames names, for the years RevitYears names) into each chosen year's Addins folder,
// writes the log lines Setup reads, the install folder (install.ini, Setup.exe, Uninstall.exe) and the uninstall
// registry entry, and returns Setup's exit codes; as Uninstall.exe it removes the add-in files install.ini lists and,
// with /PURGE, the settings folder PurgeDetails names. It carries no AutoCAD bundle and accepts no license file.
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
                return uninstaller ? Uninstall(args) : Install(args);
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
            var built = Meta("RevitYears").Split(';');
            foreach (var year in years.Except(built)) Log("Revit " + year + ": this setup carries no add-in for it.");
            if (autoCad) Log("AutoCAD: this setup carries no AutoCAD bundle.");
            years = years.Intersect(built).ToArray();
            if (years.Length == 0)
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
            var ini = new StringBuilder("[Install]\r\nMode=" + (allUsers ? "AllUsers" : "CurrentUser") + "\r\n");
            foreach (var year in years)
            {
                // Revit 2027 keeps its all-users add-ins under Program Files, the years before it under ProgramData.
                var addins = Path.Combine(Environment.GetFolderPath(!allUsers ? Environment.SpecialFolder.ApplicationData
                    : year == "2027" ? Environment.SpecialFolder.ProgramFiles : Environment.SpecialFolder.CommonApplicationData),
                    "Autodesk", "Revit", "Addins", year);
                Directory.CreateDirectory(addins);
                foreach (var name in Meta("AddinFileNames").Split(';'))
                {
                    using (var addin = Self.GetManifestResourceStream("Addin/" + name))
                    using (var file = File.Create(Path.Combine(addins, name)))
                        addin.CopyTo(file);
                    ini.Append("File=" + Path.Combine(addins, name) + "\r\n");
                }
                Log("Installed Revit " + year);
            }
            File.WriteAllText(Path.Combine(dir, "install.ini"), ini.ToString());
            Log("Done.");
            return 0;
        }

        /// <summary>Runs in place: the folder is everything after "_?=" on the raw command line, spaces and all.</summary>
        static int Uninstall(string[] args)
        {
            var raw = Environment.CommandLine;
            var at = raw.IndexOf("_?=", StringComparison.Ordinal);
            // With no _?= this runs where it stands and takes its own folder, unlike an NSIS
            // uninstaller, which first copies itself to the temp folder and reruns from there with
            // _?= naming its folder.
            var dir = at >= 0 ? raw.Substring(at + 3).Trim().Trim('"') : Path.GetDirectoryName(Self.Location);
            if (HostsRunning()) return 4;

            var ini = Path.Combine(dir, "install.ini");
            var lines = File.Exists(ini) ? File.ReadAllLines(ini) : new string[0];
            bool allUsers = lines.Contains("Mode=AllUsers");
            foreach (var file in lines.Where(l => l.StartsWith("File=", StringComparison.Ordinal)).Select(l => l.Substring(5)))
            {
                File.Delete(file);
                Log("Removed " + file);
            }
            using (var hive = RegistryKey.OpenBaseKey(allUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
                hive.DeleteSubKeyTree(KeyPath, false);
            File.Delete(ini);
            Log("Removed from " + dir);
            // PurgeDetails names the folder as %APPDATA%\...: the settings, license and logs.
            var named = Meta("PurgeDetails").Split(' ').FirstOrDefault(w => w.StartsWith("%APPDATA%\\", StringComparison.Ordinal));
            if (args.Contains("/PURGE", StringComparer.OrdinalIgnoreCase) && named != null)
            {
                var settings = Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) }
                    .Concat(named.TrimEnd('.').Split('\\').Skip(1)).ToArray());
                if (Directory.Exists(settings)) Directory.Delete(settings, true);
                Log("Removed " + settings);
            }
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
