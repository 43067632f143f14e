using System;
using System.IO;
using static System.Environment;

namespace RevitTools.Core.Licensing {
    /// <summary>
    /// Where licenses and the trial clock live: a per-user folder and an all-users
    /// (per-machine) folder.
    /// </summary>
    public sealed class LicenseLocations {
        public LicenseLocations(string perUserFolder, string allUsersFolder) {
            PerUserFolder  = perUserFolder  ?? throw new ArgumentNullException(nameof(perUserFolder));
            AllUsersFolder = allUsersFolder ?? throw new ArgumentNullException(nameof(allUsersFolder));
        }

        public string PerUserFolder  { get; }
        public string AllUsersFolder { get; }

        public string PerUserFile => Path.Combine(PerUserFolder, LicenseFile.FileName);
        public string AllUsersFile {
            get {
                string current = Path.Combine(AllUsersFolder, LicenseFile.FileName);
                // The legacy path is used only when it is set, the current file is absent and the
                // legacy file exists. Otherwise the current path is returned even when neither
                // file exists.
                if (LegacyAllUsersFile == null || File.Exists(current) || !File.Exists(LegacyAllUsersFile)) return current;
                return LegacyAllUsersFile;
            }
        }
        /// <summary>An older workstation-wide file from the previous product name.
        /// It is read only when the current neutral file does not exist.</summary>
        public string LegacyAllUsersFile { get; private set; }
        /// <summary>
        /// The trial clock is per user, so each user on one machine has their own.
        /// </summary>
        public string TrialFile       => Path.Combine(PerUserFolder, "trial.txt");
        public string OnlineStateFile => Path.Combine(PerUserFolder, "online.txt");

        /// <summary>
        /// A new instance is built on each access. Only this default sets the legacy path.
        /// </summary>
        public static LicenseLocations Default => new LicenseLocations(
            Path.Combine(GetFolderPath(SpecialFolder.ApplicationData), "VelviFen", "Setwise"),
            Path.Combine(GetFolderPath(SpecialFolder.CommonApplicationData), "VelviFen", "Setwise")) {
                LegacyAllUsersFile = Path.Combine(
                    GetFolderPath(SpecialFolder.CommonApplicationData), "VelviFen", "RevitTools", "RevitTools.lic")
        };
    }
}
