namespace ObveFen.Logic
{
    using System;

    /// <summary>
    /// Uninstall helpers: the install mode recorded at install time and the cleanup
    /// command run after the uninstaller exits.
    /// </summary>
    public static class UninstallPlan
    {
        public const string SetupFileName = "Setup.exe";

        public const string UninstallerFileName = "Uninstall.exe";

        /// <summary>The install mode in the INI's [Install] section: "AllUsers", or
        /// "CurrentUser" for anything else.</summary>
        public static string ModeFromIni(string iniText)
        {
            // A missing INI, section or key gives "CurrentUser". The match ignores case, but the
            // returned spelling is always "AllUsers".
            var value = IniValue(iniText, "Install", "Mode");
            return string.Equals(value, "AllUsers", StringComparison.OrdinalIgnoreCase)
                ? "AllUsers"
                : "CurrentUser";
        }

        /// <summary>One value from an INI-style text, or null. Lines are "key=value"
        /// inside a "[section]" header; comments and other sections are skipped.</summary>
        public static string IniValue(string iniText, string section, string key)
        {
            if (string.IsNullOrEmpty(iniText))
            {
                return null;
            }

            var inSection = false;
            foreach (var raw in iniText.Split('\n'))
            {
                // Splitting on \n leaves \r on CRLF lines, and Trim removes it. The BOM is
                // stripped after trimming so the first header still matches.
                var line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line[0] == ';')
                {
                    continue;
                }

                if (line[0] == '[')
                {
                    var close = line.IndexOf(']');
                    // A '[' line without ']' ends the current section. A later section with the
                    // same name is entered again, and the first matching key wins.
                    inSection = close > 0
                        && string.Equals(line.Substring(1, close - 1).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (inSection)
                {
                    var equals = line.IndexOf('=');
                    // A line starting with '=' has no key and is skipped.
                    if (equals > 0
                        && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(equals + 1).Trim();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Arguments for cmd.exe: wait about three seconds, delete Setup.exe and the
        /// empty install folder (and, when asked, its empty parent), then remove the
        /// temporary folder.
        /// </summary>
        public static string CleanupArguments(string installDir, bool removeParent, string tempDir)
        {
            // ping sends 4 echoes about a second apart to localhost, which waits about three
            // seconds before anything is deleted.
            var cmd = "ping -n 4 127.0.0.1 >nul";
            if (!string.IsNullOrEmpty(installDir))
            {
                var dir = HostDetection.TrimOneBackslash(installDir);
                // The '&' chains each step even when an earlier one fails. rmdir without /s
                // removes the install folder only when it is empty.
                cmd += " & del /f /q \"" + dir + "\\" + SetupFileName + "\" & rmdir \"" + dir + "\"";
                if (removeParent)
                {
                    var slash = dir.LastIndexOf('\\');
                    // slash > 2 keeps a drive root. "C:\App" has its slash at 2, so nothing is
                    // removed. "C:\Vendor\App" removes "C:\Vendor" when it is empty.
                    if (slash > 2)
                    {
                        cmd += " & rmdir \"" + dir.Substring(0, slash) + "\"";
                    }
                }
            }

            cmd += " & rmdir /s /q \"" + HostDetection.TrimOneBackslash(tempDir) + "\"";
            // /d skips cmd AutoRun commands and /c exits when the command is done. The whole chain
            // is wrapped in one pair of quotes for cmd.
            return "/d /c \"" + cmd + "\"";
        }

        /// <summary>
        /// True when <paramref name="path"/> lies inside <paramref name="folder"/>.
        /// </summary>
        public static bool IsInside(string path, string folder)
        {
            var normalized = folder.Replace('/', '\\');
            // The trailing separator stops "C:\AppData\x" from counting as inside "C:\App". The
            // folder itself is not inside itself.
            var prefix = HostDetection.TrimOneBackslash(normalized) + "\\";
            return path.Replace('/', '\\').StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
