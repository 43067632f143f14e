/*
 * Resolves the folders the tools use and shortens paths for display. Root (under roaming app data)
 * and Logs (under local app data) are built on first read and cached, and either can be replaced
 * by assignment. SettingsFile is rebuilt from Root on every read. Friendly swaps a leading app
 * data folder for its environment variable token.
 */
using System;
using System.IO;

namespace RevitTools.Core.Diagnostics
{
    public static class AppPaths
    {
        private static string? _root;
        private static string? _logs;

        public static string Root
        {
            // Assigning null clears the cached value, so the next read builds the default again.
            get { return _root ?? (_root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelviFen", "Setwise")); }
            set { _root = value; }
        }

        public static string Logs
        {
            get { return _logs ?? (_logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelviFen", "Setwise", "Logs")); }
            set { _logs = value; }
        }

        // The user's home directory is collapsed to %APPDATA% / %LOCALAPPDATA% rather than spelled out.
        public static string Friendly(string path) =>
            Friendly(path, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

        public static string Friendly(string? path, string? appData, string? localAppData)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            var local = Trim(localAppData);
            // Local is tried first, so a path that lies under both folders gets the %LOCALAPPDATA%
            // token.
            if (Under(path!, local)) return "%LOCALAPPDATA%" + path!.Substring(local.Length);
            var roaming = Trim(appData);
            if (Under(path!, roaming)) return "%APPDATA%" + path!.Substring(roaming.Length);
            return path!;
        }

        /// <summary>
        /// Trailing separators are dropped so that Under tests the character just past the folder:
        /// C:\A\ becomes C:\A.
        /// </summary>
        private static string Trim(string? folder) => (folder ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\');

        /// <summary>
        /// The match must end at a separator or at the end of the path. With the folder
        /// ...\AppData\Local, the path ...\AppData\LocalLow\x does not match, because the next
        /// character is L. An empty folder never matches.
        /// </summary>
        private static bool Under(string path, string folder) =>
            folder.Length > 0 && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
            && (path.Length == folder.Length || path[folder.Length] == '\\' || path[folder.Length] == '/');

        public static string SettingsFile => Path.Combine(Root, "settings.json");
    }
}
