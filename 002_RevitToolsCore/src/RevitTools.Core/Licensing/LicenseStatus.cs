namespace RevitTools.Core.Licensing {
    /// <summary>
    /// A caller's licensing snapshot. Mode names the state; Headline the customer reads;
    /// Verdict (null when not licensed) is the underlying verdict on the license file.
    /// </summary>
    public sealed class LicenseStatus {
        internal LicenseStatus(LicenseMode mode, string headline, LicenseVerdict verdict, string sourcePath, TrialStatus trial, BuildStamp build) {
            Mode = mode; Headline = headline; Verdict = verdict; SourcePath = sourcePath;
            Trial = trial; Build = build;
        }

        public LicenseMode        Mode       { get; }
        public string             Headline   { get; }
        public LicenseVerdict     Verdict    { get; }
        public string             SourcePath { get; }
        public TrialStatus        Trial      { get; }
        public BuildStamp         Build      { get; }
        /// <summary>False only when there is a trial that has not been started yet.</summary>
        public bool TrialStarted => Trial == null || !Trial.IsNotStarted;
        /// <summary>True for every mode except NotLicensed.</summary>
        public bool AllowsCommands => Mode != LicenseMode.NotLicensed;
        /// <summary>The file's terms (edition, licensee, dates, seats), or null when there is
        /// no verdict or no license file behind it.</summary>
        public LicenseData Data => Verdict?.File?.Data;
    }
}
