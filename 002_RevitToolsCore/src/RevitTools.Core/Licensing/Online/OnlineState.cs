using System;
using System.IO;
using System.Security;

namespace RevitTools.Core.Licensing.Online
{
    /// <summary>
    /// The local memory of online licensing, kept as key=value lines in its own file. All
    /// of it is advisory - a missing or corrupt file only means "never talked on this
    /// machine yet", which is what a fresh install says anyway.
    /// </summary>
    public sealed class OnlineState
    {
        /// <summary>The server notice line. Empty when none.</summary>
        public string Notice { get; set; } = string.Empty;

        /// <summary>The newest version the server named. Empty until a good check-in has named one.</summary>
        public string LatestVersion { get; set; } = string.Empty;

        /// <summary>
        /// The newest version's release date. Kept alongside the version it stands for;
        /// null on a state file that holds none.
        /// </summary>
        public DateTime? LatestReleased { get; set; }

        /// <summary>
        /// The newest version's one-line note, for the update notice and the About dialog.
        /// Empty when the server provided none. Readers check its length against
        /// LatestRelease.MaxNotes - a state file is no more trusted than the server.
        /// </summary>
        public string LatestNotes { get; set; } = string.Empty;

        /// <summary>
        /// The newest version's download link. Empty when the server provided none. Readers
        /// check it with LatestRelease.SafeUrl before using it.
        /// </summary>
        public string LatestUrl { get; set; } = string.Empty;

        /// <summary>
        /// Instances come only from Load.
        /// </summary>
        private OnlineState(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public DateTime? LastBackground { get; set; }
        public DateTime? TrialSettled { get; set; }
        public DateTime? TrialUsed    { get; set; }
        public DateTime? CheckInFailed { get; set; }
        public DateTime? LeaseNoticeShown { get; set; }
        public DateTime? TrialNoticeShown { get; set; }

        /// <summary>
        /// Read the state file. I/O, permission and security failures, and a file that
        /// vanishes or arrives empty under a concurrent writer, are swallowed (advisory
        /// state).
        /// </summary>
        public static OnlineState Load(string path)
        {
            // A null path throws before the try, so it is never swallowed as advisory.
            OnlineState state = new OnlineState(path ?? throw new ArgumentNullException(nameof(path)));
            try
            {
                // No file means every field keeps its default.
                if (!File.Exists(path))
                {
                    return state;
                }
                string[] lines = File.ReadAllLines(path);
                foreach (string line in lines)
                {
                    int separator = line.IndexOf('=');
                    // The '#' test is needed even with '=' present, because "#a=b" would otherwise
                    // read as key "#a". Lines with no key (no '=' or a leading '=') are skipped.
                    if (separator <= 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string key = line.Substring(0, separator).Trim();
                    // Only the first '=' separates, so a url containing '=' keeps the rest of its
                    // text.
                    string value = line.Substring(separator + 1).Trim();
                    // Unknown keys are ignored, and for a repeated key the last line wins.
                    switch (key)
                    {
                        case "lastBackground":
                            // An unreadable date reads as null rather than failing the whole load.
                            state.LastBackground = DateOrNull(value);
                            break;
                        case "trialSettled":
                            state.TrialSettled = DateOrNull(value);
                            break;
                        case "trialUsed":
                            state.TrialUsed = DateOrNull(value);
                            break;
                        case "checkInFailed":
                            state.CheckInFailed = DateOrNull(value);
                            break;
                        case "leaseNoticeShown":
                            state.LeaseNoticeShown = DateOrNull(value);
                            break;
                        case "trialNoticeShown":
                            state.TrialNoticeShown = DateOrNull(value);
                            break;
                        case "notice":
                            state.Notice = value;
                            break;
                        case "latestVersion":
                            state.LatestVersion = value;
                            break;
                        case "latestReleased":
                            state.LatestReleased = DateOrNull(value);
                            break;
                        case "latestNotes":
                            state.LatestNotes = value;
                            break;
                        case "latestUrl":
                            state.LatestUrl = value;
                            break;
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is SecurityException)
            {
                // Advisory state: unreadable simply means unknown.
            }
            return state;
        }

        /// <summary>
        /// Write the state file. Best effort: on read-only installs the file simply cannot
        /// be written and every caller has already acted on what it learned. Writes to a
        /// .tmp file beside it first and moves that into place, so a crash mid-write never
        /// leaves a half file.
        /// </summary>
        public void Save()
        {
            try
            {
                // A bare file name has no directory part, so nothing is created.
                string directory = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // The header starts with '#', so Load skips it.
                System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>
                {
                    "# Online licensing notes. Safe to delete.",
                };
                if (LastBackground.HasValue)
                {
                    lines.Add("lastBackground=" + LicenseData.FormatDate(LastBackground.Value));
                }

                if (TrialSettled.HasValue)
                {
                    lines.Add("trialSettled=" + LicenseData.FormatDate(TrialSettled.Value));
                }
                if (TrialUsed.HasValue)
                {
                    lines.Add("trialUsed=" + LicenseData.FormatDate(TrialUsed.Value));
                }
                if (CheckInFailed.HasValue)
                {
                    lines.Add("checkInFailed=" + LicenseData.FormatDate(CheckInFailed.Value));
                }
                if (LeaseNoticeShown.HasValue)
                {
                    lines.Add("leaseNoticeShown=" + LicenseData.FormatDate(LeaseNoticeShown.Value));
                }
                if (TrialNoticeShown.HasValue)
                {
                    lines.Add("trialNoticeShown=" + LicenseData.FormatDate(TrialNoticeShown.Value));
                }
                // Empty text is not written; a missing key reads back as the same empty default.
                if (Notice.Length > 0)
                {
                    // OneLine keeps a value with a newline from splitting into a second key line.
                    lines.Add("notice=" + OneLine(Notice));
                }
                if (LatestVersion.Length > 0)
                {
                    lines.Add("latestVersion=" + OneLine(LatestVersion));
                }
                if (LatestReleased.HasValue)
                {
                    lines.Add("latestReleased=" + LicenseData.FormatDate(LatestReleased.Value));
                }
                if (LatestNotes.Length > 0)
                {
                    lines.Add("latestNotes=" + OneLine(LatestNotes));
                }
                if (LatestUrl.Length > 0)
                {
                    lines.Add("latestUrl=" + OneLine(LatestUrl));
                }

                // The temporary file sits beside the target so the move stays on the same volume.
                string temporaryPath = Path + ".tmp";
                // Lines end in "\n" and the file has no byte-order mark.
                File.WriteAllText(temporaryPath, string.Join("\n", lines) + "\n", new System.Text.UTF8Encoding(false));
                if (File.Exists(Path))
                {
                    // File.Move throws when the destination exists, so the old file is removed
                    // first.
                    File.Delete(Path);
                }
                File.Move(temporaryPath, Path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is SecurityException)
            {
                // Advisory state: failing to write simply means the remembered time is not kept.
            }
        }

        private static DateTime? DateOrNull(string text)
        {
            DateTime value;
            // Dates use LicenseData's own format, the one FormatDate writes in Save.
            return LicenseData.TryParseDate(text, out value) ? value : (DateTime?)null;
        }

        /// <summary>
        /// A value one file line can hold - a control character such as \n would split the
        /// record into lines the reader then mis-parses, and the next Save() would write
        /// the damage back into the stored state.
        /// </summary>
        private static string OneLine(string text)
        {
            System.Text.StringBuilder line = new System.Text.StringBuilder(text.Length);
            foreach (char character in text)
            {
                line.Append(char.IsControl(character) ? ' ' : character);
            }
            return line.ToString().Trim();
        }
    }
}
