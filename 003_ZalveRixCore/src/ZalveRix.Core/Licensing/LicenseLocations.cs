namespace ZalveRix.Core.Licensing
{
    using System;
    using System.IO;

    /// <summary>
    /// Where Setwise for AutoCAD looks for a license: a per-user folder and an
    /// all-users folder, so a shared machine can be licensed once by an administrator.
    /// </summary>
    public sealed class LicenseLocations
    {
        /// <summary>
        /// Both folders are required and null throws. Nothing here checks that they differ or
        /// exist, and nothing here creates them.
        /// </summary>
        public LicenseLocations(string perUserFolder, string allUsersFolder)
        {
            if (perUserFolder == null) { throw new ArgumentNullException("perUserFolder"); }
            if (allUsersFolder == null) { throw new ArgumentNullException("allUsersFolder"); }
            PerUserFolder = perUserFolder;
            AllUsersFolder = allUsersFolder;
        }

        public string PerUserFolder { get; }

        public string AllUsersFolder { get; }

        public string PerUserFile
        {
            // The per-user and all-users files share one file name, so only the folder tells them
            // apart.
            get { return Path.Combine(PerUserFolder, "SetwiseAutoCAD.lic"); }
        }

        public string AllUsersFile
        {
            get { return Path.Combine(AllUsersFolder, "SetwiseAutoCAD.lic"); }
        }

        /// <summary>The local trial record. Per-user, so every user gets their own 14 days.</summary>
        public string TrialFile
        {
            // The trial and online state files live only in the per-user folder, so the all-users
            // folder only ever holds a license.
            get { return Path.Combine(PerUserFolder, "trial.txt"); }
        }

        /// <summary>The online state file. Per-user, like the trial record.</summary>
        public string OnlineStateFile
        {
            get { return Path.Combine(PerUserFolder, "online.txt"); }
        }

        /// <summary>
        /// APPDATA\VelviFen\SetwiseAutoCAD and ProgramData\VelviFen\SetwiseAutoCAD.
        /// </summary>
        public static LicenseLocations Default
        {
            get
            {
                // This is resolved on every read of Default, so each call builds a new instance
                // from the current environment.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return new LicenseLocations(
                    Path.Combine(appData, "VelviFen", "SetwiseAutoCAD"),
                    Path.Combine(common, "VelviFen", "SetwiseAutoCAD"));
            }
        }
    }
}
