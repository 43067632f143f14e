using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Globalization = System.Globalization;

namespace RevitTools.Core.Diagnostics
{
    /// <summary>
    /// Carries the data written when Setwise was still RevitTools
    /// over to the Setwise folder under %AppData%.
    ///
    /// Everything is copied, nothing moved: whatever still reads the old
    /// folder between versions should find it. An entry the new folder
    /// already has wins. Each copy drops a marker so it doesn't run again;
    /// a copy that ran well but couldn't write the marker just runs again
    /// and changes nothing. Returns words for the log.
    /// </summary>
    public static class LegacyFolders
    {
        /// <summary>Folder name Setwise was created under.</summary>
        public const string OldName = "RevitTools";

        /// <summary>File name the license lived under: RevitTools.lic; Setwise's own is Setwise.lic.</summary>
        public const string OldLicenseFile = OldName + ".lic";

        /// <summary>Marker written into the new folder once the old one has been carried over.</summary>
        public const string MarkerFile = "carried-over-from-" + OldName + ".txt";

        /// <summary>From the standard folders: %AppData%\SelfsameLabs\RevitTools to ...\Setwise.</summary>
        public static string MigrateDefault()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            return Migrate(Path.Combine(appData, "VelviFen", OldName),
                           Path.Combine(appData, "VelviFen", "Setwise"));
        }

        /// <summary>From a specific pair of folders.</summary>
        public static string Migrate(string oldFolder, string newFolder)
        {
            try
            {
                // The marker is checked before the old folder, so once a carry-over has finished
                // it reports as done even after the old folder is gone.
                if (File.Exists(Path.Combine(newFolder, MarkerFile)))
                    return "nothing to move: already carried over into " + newFolder;

                if (!Directory.Exists(oldFolder))
                    return "nothing to move: no " + oldFolder;

                var failed = new List<string>();
                int copied = CopyTree(oldFolder, newFolder, failed);

                // Without the marker the next start tries again.
                if (failed.Count > 0)
                    return "copied " + copied + " files from " + oldFolder + " to "
                        + newFolder + "; could not copy " + string.Join(", ", failed)
                        + " (tried again on the next start)";

                // The marker is written only when every file copied. Until then each start repeats
                // the copy, and files already copied are skipped because their targets exist.
                File.WriteAllText(Path.Combine(newFolder, MarkerFile),
                                  "Data carried over from " + oldFolder + " on "
                                      + DateTime.Now.ToString("yyyy-MM-dd HH:mm",
                                            Globalization.CultureInfo.InvariantCulture) + ".\r\n");

                return "copied " + copied + " files from " + oldFolder + " to " + newFolder;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                       || ex is SecurityException)
            {
                // Failures listing folders or writing the marker end here without a marker, so the
                // next start tries again.
                return "could not copy " + oldFolder + " to " + newFolder + ": "
                    + ex.Message + " (tried again on the next start)";
            }
        }

        private static int CopyTree(string from, string to, List<string> failed)
        {
            int copied = 0;
            Directory.CreateDirectory(to);

            foreach (string file in Directory.GetFiles(from))
            {
                string name = Path.GetFileName(file);
                // License files take Setwise's own name: RevitTools.lic becomes Setwise.lic and
                // RevitTools.lic.bak becomes Setwise.lic.bak. Case is ignored, as Windows file
                // names ignore it.
                if (string.Equals(name, OldLicenseFile, StringComparison.OrdinalIgnoreCase))
                    name = "Setwise.lic";
                else if (string.Equals(name, OldLicenseFile + ".bak", StringComparison.OrdinalIgnoreCase))
                    name = "Setwise.lic.bak";

                string target = Path.Combine(to, name);
                // An existing target is never overwritten, and this is also why a repeated run
                // changes nothing.
                if (File.Exists(target))
                    continue;

                try
                {
                    // If a target appears between the check and the copy, the copy throws
                    // IOException and the file is listed as failed rather than overwritten.
                    File.Copy(file, target);
                    copied++;
                }
                // A file may be in use. The rest is worth more than aborting outright.
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    failed.Add(file);
                }
            }

            // Subfolders recurse with the same failed list, so the count and the failures cover
            // the whole tree.
            foreach (string sub in Directory.GetDirectories(from))
                copied += CopyTree(sub, Path.Combine(to, Path.GetFileName(sub)), failed);

            return copied;
        }
    }
}
