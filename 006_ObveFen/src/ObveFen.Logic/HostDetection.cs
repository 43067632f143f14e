using System;
using System.Collections.Generic;
using System.Linq;

namespace ObveFen.Logic
{
    /// <summary>What the machine has, recognised the way the engine recognises it, so the wizard never offers a host its own pages will not install.</summary>
    public sealed class DetectionResult
    {
        public SortedSet<int> RevitYears { get; } = new SortedSet<int>();
        public bool AutoCad { get; set; }
        public List<string> Log { get; } = new List<string>();

        /// <summary>
        /// Without Revit only the AutoCAD flag is reported. Otherwise every supported year is
        /// listed as year=0/1, and only the 2023 entry carries the "Revit " prefix.
        /// </summary>
        public string Summary(bool withAutoCad, bool withRevit = true)
        {
            if (!withRevit) return "Found: AutoCAD 2023-2027=" + (AutoCad ? 1 : 0);
            string years = string.Join(" ", ProductInfo.SupportedRevitYears.Select(y => (y == 2023 ? "Revit " : string.Empty) + y + "=" + (RevitYears.Contains(y) ? 1 : 0)));
            return "Found: " + years + (withAutoCad ? ", AutoCAD 2023-2027=" + (AutoCad ? 1 : 0) : string.Empty);
        }
    }

    /// <summary>Mirrors the engine's own host detection against injectable registry and file seams, so a fixture machine gives the wizard the same picture the engine will act on.</summary>
    public static class HostDetection
    {
        /// <summary>
        /// Matched against the first five characters of each key under AutoCadKey, ignoring case.
        /// The AutoCadYears below are used only for the default-folder check.
        /// </summary>
        public static readonly string[] AutoCadReleases = { "R24.2", "R24.3", "R25.0", "R25.1", "R26.0" };
        public static readonly int[] AutoCadYears = { 2023, 2024, 2025, 2026, 2027 };

        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string AutoCadKey = @"SOFTWARE\Autodesk\AutoCAD";

        public static DetectionResult Detect(IRegistryView registry, IFileSystem files, string programFiles64, bool withAutoCad, bool withRevit = true)
        {
            // programFiles64 is not checked. It is only joined into candidate paths.
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (files == null) throw new ArgumentNullException(nameof(files));

            DetectionResult result = new DetectionResult();
            if (withRevit) DetectRevit(registry, files, programFiles64, result);
            if (withAutoCad) DetectAutoCad(registry, files, programFiles64, result);
            // The summary always goes last, after any per-entry skip notes.
            result.Log.Add(result.Summary(withAutoCad, withRevit));
            return result;
        }

        /// <summary>Only an installed host with its Revit.exe counts, found either through its uninstall entry or in its default folder.</summary>
        private static void DetectRevit(IRegistryView registry, IFileSystem files, string programFiles64, DetectionResult result)
        {
            // A missing InstallLocation or DisplayName reads as empty. An entry whose name lacks
            // "Revit 20" is passed over without a log line.
            foreach (string subKey in registry.SubKeyNames(UninstallKey))
            {
                string install = registry.GetString(UninstallKey + "\\" + subKey, "InstallLocation") ?? string.Empty;
                string display = registry.GetString(UninstallKey + "\\" + subKey, "DisplayName") ?? string.Empty;
                if (!Contains(display, "Revit 20")) continue;

                // One trailing backslash is dropped so the probe reads "...\Revit.exe" and not
                // "...\\Revit.exe". An empty location is logged as skipped.
                install = TrimOneBackslash(install);
                if (install.Length > 0 && files.FileExists(install + "\\Revit.exe")) MarkRevitName(display, result);
                else result.Log.Add("Skipped (no Revit.exe in its install folder): " + display);
            }

            // The default folders are checked even when uninstall entries were found. A year seen
            // both ways is harmless because RevitYears is a set.
            foreach (int year in ProductInfo.SupportedRevitYears)
                if (files.FileExists(programFiles64 + "\\Autodesk\\Revit " + year + "\\Revit.exe"))
                    result.RevitYears.Add(year);
        }

        private static void MarkRevitName(string name, DetectionResult result)
        {
            if (Contains(name, " LT")) return;   // "Autodesk Revit 2026 LT"; the plain install of the year may also be present
            // Every supported year appearing in the name is marked, not just the first.
            foreach (int year in ProductInfo.SupportedRevitYears)
                if (Contains(name, year.ToString(System.Globalization.CultureInfo.InvariantCulture))) result.RevitYears.Add(year);
        }

        /// <summary>Only the engine's five releases count, each needing an acad.exe in its AcadLocation or in its default folder.</summary>
        private static void DetectAutoCad(IRegistryView registry, IFileSystem files, string programFiles64, DetectionResult result)
        {
            foreach (string swKey in registry.SubKeyNames(AutoCadKey))
            {
                // "R25.0" and a longer name such as "R25.0:409" both give the head "R25.0". Names
                // shorter than five characters are compared whole.
                string head = swKey.Length > 5 ? swKey.Substring(0, 5) : swKey;
                if (!AutoCadReleases.Any(r => string.Equals(r, head, StringComparison.OrdinalIgnoreCase))) continue;

                foreach (string subKey in registry.SubKeyNames(AutoCadKey + "\\" + swKey))
                {
                    // An empty AcadLocation is skipped without a log line. Only a non-empty one
                    // that lacks acad.exe is reported.
                    string acadLocation = TrimOneBackslash(registry.GetString(AutoCadKey + "\\" + swKey + "\\" + subKey, "AcadLocation") ?? string.Empty);
                    if (acadLocation.Length == 0) continue;
                    if (files.FileExists(acadLocation + "\\acad.exe")) result.AutoCad = true;
                    else result.Log.Add("Skipped AutoCAD " + swKey + "\\" + subKey + " (no acad.exe in " + acadLocation + ")");
                }
            }

            // Any default folder with acad.exe sets the flag, even when no registry release
            // matched.
            foreach (int year in AutoCadYears)
                if (files.FileExists(programFiles64 + "\\Autodesk\\AutoCAD " + year + "\\acad.exe"))
                    result.AutoCad = true;
        }

        /// <summary>The engine's own FindStr: case-insensitive containment, so "Revit 2020" also matches "Revit 2020 LT".</summary>
        public static bool Contains(string haystack, string needle) => needle.Length > 0 && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Removes at most one backslash: "C:\A\\" becomes "C:\A\".
        /// </summary>
        public static string TrimOneBackslash(string path) => path.EndsWith("\\", StringComparison.Ordinal) ? path.Substring(0, path.Length - 1) : path;
    }
}
