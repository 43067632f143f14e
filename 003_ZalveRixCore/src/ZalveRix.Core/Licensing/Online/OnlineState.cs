using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;

namespace ZalveRix.Core.Licensing.Online
{
    /// <summary>The online licensing notes file: one small, plain, readable file.</summary>
    /// <remarks>
    /// The reads, the parsing and the write are local file operations only.
    /// Key=value, one per line, plain UTF-8 without a byte order mark. A mark would sit in front of the first key.
    /// Nothing about client names, companies, places or people is stored.
    /// </remarks>
    public sealed class OnlineState
    {
        /// <summary>A short message the key supplier wants shown, one line. Empty when there is none.</summary>
        public string Notice { get; set; } = string.Empty;

        /// <summary>The newest version the supplier has offered, one line. Empty when none was.</summary>
        public string LatestVersion { get; set; } = string.Empty;

        /// <summary>The notes for that latest version, one line. Empty when there are none.</summary>
        public string LatestNotes { get; set; } = string.Empty;

        /// <summary>The address of the latest version's download page (velvifen.com, https). Empty when there is none.</summary>
        public string LatestUrl { get; set; } = string.Empty;

        /// <summary>
        /// Private, so instances come only from Load. This ties each one to the file that Save will
        /// write.
        /// </summary>
        private OnlineState(string path) { Path = path; }
        public string Path { get; }

        /// <summary>The last time a background check ran.</summary>
        public DateTime? LastBackground { get; set; }
        /// <summary>The date a one time trial was settled.</summary>
        public DateTime? TrialSettled { get; set; }
        /// <summary>The date a one time trial was started on this machine.</summary>
        public DateTime? TrialUsed { get; set; }
        /// <summary>A check in attempt failed.</summary>
        public DateTime? CheckInFailed { get; set; }
        /// <summary>The lease has been shown as ending soon / ended.</summary>
        public DateTime? LeaseNoticeShown { get; set; }
        /// <summary>The end of a trial has been shown.</summary>
        public DateTime? TrialNoticeShown { get; set; }
        /// <summary>The date the latest version was released, a plain calendar date. Null when there is none.</summary>
        public DateTime? LatestReleased { get; set; }

        public static OnlineState Load(string path)
        {
            // A null path throws. Every other failure below only leaves the defaults.
            OnlineState s = new OnlineState(path ?? throw new ArgumentNullException("path"));
            try
            {
                // A missing file is the normal first case: all dates null and all texts empty.
                if (!File.Exists(path)) return s;
                // ReadAllLines reads the whole file before any line is parsed, so a read failure
                // leaves every field at its default.
                foreach (string raw in File.ReadAllLines(path))
                {
                    int eq = raw.IndexOf('=');
                    // Lines without a key (no '=', or '=' first) and comment lines are skipped. A
                    // '#' counts even after leading spaces.
                    if (eq <= 0 || raw.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                    string key = raw.Substring(0, eq).Trim(), val = raw.Substring(eq + 1).Trim();
                    // Keys are case-sensitive and unknown keys are ignored rather than refusing
                    // the file. A key given twice keeps its last value.
                    switch (key)
                    {
                        // A date that does not parse reads as null, the same as an absent key.
                        case "lastBackground": s.LastBackground = DateOrNull(val); break;
                        case "trialSettled": s.TrialSettled = DateOrNull(val); break;
                        case "trialUsed": s.TrialUsed = DateOrNull(val); break;
                        case "checkInFailed": s.CheckInFailed = DateOrNull(val); break;
                        case "leaseNoticeShown": s.LeaseNoticeShown = DateOrNull(val); break;
                        case "trialNoticeShown": s.TrialNoticeShown = DateOrNull(val); break;
                        case "notice": s.Notice = val; break;
                        case "latestVersion": s.LatestVersion = val; break;
                        case "latestReleased": s.LatestReleased = DateOrNull(val); break;
                        case "latestNotes": s.LatestNotes = val; break;
                        case "latestUrl": s.LatestUrl = val; break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException) { /* unreadable: start clean */ }
            return s;
        }

        public void Save()
        {
            // Save never throws for I/O, access or security errors. In those cases the notes are
            // simply not written this time.
            try
            {
                string dir = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                List<string> lines = new List<string> { "# Online licensing notes. Safe to delete." };
                // A field is written only when it is set, so Load reads an unset one back as the
                // same null or empty value.
                if (LastBackground != null) lines.Add("lastBackground=" + LicenseData.FormatDate(LastBackground.Value));
                if (TrialSettled != null) lines.Add("trialSettled=" + LicenseData.FormatDate(TrialSettled.Value));
                if (TrialUsed != null) lines.Add("trialUsed=" + LicenseData.FormatDate(TrialUsed.Value));
                if (CheckInFailed != null) lines.Add("checkInFailed=" + LicenseData.FormatDate(CheckInFailed.Value));
                if (LeaseNoticeShown != null) lines.Add("leaseNoticeShown=" + LicenseData.FormatDate(LeaseNoticeShown.Value));
                if (TrialNoticeShown != null) lines.Add("trialNoticeShown=" + LicenseData.FormatDate(TrialNoticeShown.Value));
                // OneLine keeps a line break inside a value from starting a new key line when the
                // file is loaded again.
                if (Notice.Length > 0) lines.Add("notice=" + OneLine(Notice));
                if (LatestVersion.Length > 0) lines.Add("latestVersion=" + OneLine(LatestVersion));
                if (LatestReleased != null) lines.Add("latestReleased=" + LicenseData.FormatDate(LatestReleased.Value));
                if (LatestNotes.Length > 0) lines.Add("latestNotes=" + OneLine(LatestNotes));
                if (LatestUrl.Length > 0) lines.Add("latestUrl=" + OneLine(LatestUrl));
                // The text goes to a .tmp file beside the notes first, so a failed write leaves
                // the old notes whole.
                string tmp = Path + ".tmp";
                File.WriteAllText(tmp, string.Join("\n", lines) + "\n", new UTF8Encoding(false)); // no byte order mark
                // File.Move does not overwrite an existing file, so the old one is deleted first.
                // Between the two calls there is no file, and Load would read that as a fresh
                // state.
                if (File.Exists(Path)) File.Delete(Path);
                File.Move(tmp, Path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException) { /* trying again later */ }
        }

        static DateTime? DateOrNull(string text) { DateTime d; return LicenseData.TryParseDate(text, out d) ? (DateTime?)d : null; }
        /// <summary>
        /// Control characters, CR and LF included, become spaces so the value stays on its one
        /// line.
        /// </summary>
        static string OneLine(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text) sb.Append(char.IsControl(c) ? ' ' : c);
            return sb.ToString().Trim();
        }
    }
}
