using System;
using System.Globalization;

namespace RevitTools.Core.Licensing.Online
{
    /// <summary>
    /// One line the About dialog can show: what release is out, whether this licence covers
    /// it, and - only when it is newer and covered - where to get it.
    /// </summary>
    public sealed class UpdateNoticeText
    {
        internal UpdateNoticeText(string version, string text, string linkText, string linkUrl, bool covered)
        {
            Version = version;
            Text = text;
            LinkText = linkText;
            LinkUrl = linkUrl;
            Covered = covered;
        }

        /// <summary>The latest version the server named.</summary>
        public string Version { get; }

        /// <summary>The sentence shown. Always present - a release exists or For() returns null.</summary>
        public string Text { get; }

        /// <summary>
        /// The link's label, or empty when there is no link - a covered release with no url
        /// has none.
        /// </summary>
        public string LinkText { get; }

        /// <summary>The link target, empty with <see cref="LinkText"/>.</summary>
        public string LinkUrl { get; }

        /// <summary>Whether the licence covers this version; false means the renew link.</summary>
        public bool Covered { get; }
    }

    /// <summary>
    /// The pure half of "this release is out": reading the stored latest release and the
    /// licence file, and deciding whether the release falls inside what the licence buys.
    /// File I/O in Record and Stored is contained here; no requests and no timers.
    /// </summary>
    public static class UpdateNotice
    {
        public const string PricingPage = "https://velvifen.com/pricing";
        public const string DownloadLink = "Download";
        public const string RenewLink = "Renew updates";

        /// <summary>
        /// Version text to its parts, or null. Digit-only parts, no signs, up to four
        /// parts. Missing trailing parts read as zero when two versions are compared.
        /// </summary>
        public static int[] ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            string core = text.Trim();
            // Anything from the first '-' or '+' on is dropped; a text that starts with
            // one of them is refused.
            int suffix = core.IndexOfAny(new char[] { '-', '+' });
            // A text that begins with '-' or '+' has no version part.
            if (suffix == 0)
            {
                return null;
            }
            if (suffix > 0)
            {
                // "1.2.3-beta" and "1.2.3+build" both read as 1.2.3, so they equal the final
                // release.
                core = core.Substring(0, suffix);
            }
            string[] parts = core.Split('.');
            // Split always returns at least one part, so only the upper limit rejects; "1.2.3.4.5"
            // is refused.
            if (parts.Length < 1 || parts.Length > 4)
            {
                return null;
            }
            int[] values = new int[parts.Length];
            for (int index = 0; index < parts.Length; index++)
            {
                string part = parts[index];
                // Empty parts ("1..2", "1.") are refused. Five digits at most (99999) keeps
                // int.Parse from overflowing.
                if (part.Length == 0 || part.Length > 5)
                {
                    return null;
                }
                foreach (char character in part)
                {
                    // Only ASCII 0-9 pass, so signs, spaces and other scripts' digits are refused
                    // before parsing.
                    if (character < '0' || character > '9')
                    {
                        return null;
                    }
                }
                values[index] = int.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture);
            }
            return values;
        }

        /// <summary>
        /// Which version is newer, or null when either side does not read - the caller then
        /// keeps whatever it had rather than moving on a value it cannot order. Missing
        /// trailing parts read as zero, so "1.2" and "1.2.0" are the same release.
        /// </summary>
        public static int? Compare(string a, string b)
        {
            int[] x = ParseVersion(a);
            int[] y = ParseVersion(b);
            if (x == null || y == null)
            {
                return null;
            }
            // Parts compare numerically, not as text: Compare("1.10", "1.9") is 1.
            for (int index = 0; index < Math.Max(x.Length, y.Length); index++)
            {
                int left = index < x.Length ? x[index] : 0;
                int right = index < y.Length ? y[index] : 0;
                if (left != right)
                {
                    // The result is always -1, 0 or 1.
                    return left < right ? -1 : 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Whether <paramref name="candidate"/> names a newer release than the running one.
        /// Equal is false, so a stored notice for the running version stays cleared and an
        /// unreadable either side is never reported as an update.
        /// </summary>
        public static bool IsNewer(string candidate, string running)
        {
            int? order = Compare(candidate, running);
            return order.HasValue && order.Value > 0;
        }

        /// <summary>
        /// Keep the newest release the server has named. Nothing newer clears the
        /// remembered latest, so a build that has caught up stops remembering what is no
        /// longer pending.
        /// </summary>
        public static void Record(string stateFile, LatestRelease latest, string runningVersion)
        {
            try
            {
                // No release, for example after a failed check, leaves the remembered one
                // untouched.
                if (latest == null)
                {
                    return;
                }
                OnlineState state = OnlineState.Load(stateFile);
                if (IsNewer(latest.Version, runningVersion))
                {
                    // An identical record is not rewritten, so repeated checks do not touch the
                    // file.
                    if (string.Equals(state.LatestVersion, latest.Version, StringComparison.Ordinal) &&
                        state.LatestReleased == latest.Released &&
                        string.Equals(state.LatestNotes, latest.Notes, StringComparison.Ordinal) &&
                        string.Equals(state.LatestUrl, latest.Url, StringComparison.Ordinal))
                    {
                        return;
                    }
                    state.LatestVersion = latest.Version;
                    state.LatestReleased = latest.Released;
                    state.LatestNotes = latest.Notes;
                    state.LatestUrl = latest.Url;
                }
                else
                {
                    // Nothing remembered means nothing to clear, and no write.
                    if (state.LatestVersion.Length == 0)
                    {
                        return;
                    }
                    // All four fields are cleared together so old notes or links never outlive
                    // their version.
                    Clear(state);
                }
                state.Save();
            }
            catch (Exception)
            {
                // Unreadable or unwritable state only costs the next check its chance to notice.
            }
        }

        /// <summary>
        /// The remembered latest release, or null when there is none or there is nothing
        /// newer any more. A remembered version that is no longer newer, or has no date,
        /// clears the file as it is read. The notes and url are still bounded and checked
        /// here: a state file is input.
        /// </summary>
        public static LatestRelease Stored(string stateFile, string runningVersion)
        {
            try
            {
                OnlineState state = OnlineState.Load(stateFile);
                if (state.LatestVersion.Length == 0)
                {
                    return null;
                }
                // Reading can also write: after an upgrade, or with the date missing, the file is
                // cleared here.
                if (!IsNewer(state.LatestVersion, runningVersion) || !state.LatestReleased.HasValue)
                {
                    Clear(state);
                    state.Save();
                    return null;
                }
                // The url is checked again, and a failing one is dropped while the release is
                // kept.
                string url = state.LatestUrl.Length > 0 && LatestRelease.SafeUrl(state.LatestUrl) ? state.LatestUrl : string.Empty;
                // Over-long notes are dropped, not truncated; unlike From, the release itself
                // survives.
                string notes = state.LatestNotes.Length <= LatestRelease.MaxNotes ? state.LatestNotes : string.Empty;
                return new LatestRelease(state.LatestVersion, state.LatestReleased.Value, notes, url);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether <paramref name="data"/> covers <paramref name="latest"/>: a trial always
        /// does, otherwise a release dated on or before the effective updates expiry is
        /// covered, and no expiry covers everything.
        /// </summary>
        public static bool Covers(LicenseData data, LatestRelease latest, BuildStamp running)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (latest == null)
            {
                throw new ArgumentNullException(nameof(latest));
            }
            if (running == null)
            {
                throw new ArgumentNullException(nameof(running));
            }
            // A trial is covered before any date arithmetic.
            if (data.Edition == LicenseEdition.Trial)
            {
                return true;
            }
            // Only the first three parts are used. The fallback to 0 is unreachable for releases
            // from From or Stored, which have already parsed.
            int[] values = ParseVersion(latest.Version) ?? new int[] { 0 };
            // Each part is at most 99999 (see ParseVersion), so it fits Version's int fields.
            Version candidate = new Version(
                values[0],
                values.Length > 1 ? values[1] : 0,
                values.Length > 2 ? values[2] : 0);
            // The running build's own date wins. Otherwise a candidate of major 1 or later
            // supplies its own release date.
            DateTime? v1Release = running.V1ReleaseDate
                ?? (candidate.Major >= 1 ? (DateTime?)latest.Released : null);
            // The expiry is worked out for a stamp built from the offered release, not for the
            // running build.
            DateTime? expiry = LicenseVerifier.EffectiveUpdatesUntil(
                data,
                new BuildStamp(candidate, latest.Released, v1Release));
            // No expiry covers every release.
            if (!expiry.HasValue)
            {
                return true;
            }
            // Only dates are compared, so a release dated on the expiry day is covered.
            return latest.Released.Date <= expiry.Value.Date;
        }

        /// <summary>
        /// The wording for <paramref name="latest"/> under <paramref name="data"/>. Null when
        /// updates are off (no LeaseUntil and not a trial), or when the latest version the
        /// server named is not newer than <paramref name="running"/>.
        /// </summary>
        public static UpdateNoticeText Text(LicenseData data, LatestRelease latest, BuildStamp running)
        {
            if (data == null || latest == null || running == null)
            {
                return null;
            }
            // Checked before Covers, so a non-trial licence without a lease gets no notice at all.
            if (!data.LeaseUntil.HasValue && data.Edition != LicenseEdition.Trial)
            {
                return null;
            }
            if (!IsNewer(latest.Version, running.VersionText))
            {
                return null;
            }
            if (Covers(data, latest, running))
            {
                string body = "Version " + latest.Version + " is available." +
                    (latest.Notes.Length > 0 ? " " + latest.Notes : string.Empty);
                return latest.Url.Length > 0
                    ? new UpdateNoticeText(latest.Version, body, DownloadLink, latest.Url, covered: true)
                    : new UpdateNoticeText(latest.Version, body, string.Empty, string.Empty, covered: true);
            }
            // Wording and target match UpdateCheck.Result's renewal case.
            return new UpdateNoticeText(
                latest.Version,
                "Version " + latest.Version + " is available with an update renewal. Your version keeps working.",
                RenewLink,
                PricingPage,
                covered: false);
        }

        /// <summary>
        /// The notice text for the everyday About dialog, derived from the already-fetched
        /// status. Null when there is nothing to say. All file reads go through
        /// <see cref="Stored"/>.
        /// </summary>
        public static UpdateNoticeText For(LicenseStatus status, string stateFile, BuildStamp running)
        {
            try
            {
                if (running == null)
                {
                    return null;
                }
                // Stored may clear the state file here, before the licence is looked at.
                LatestRelease latest = Stored(stateFile, running.VersionText);
                if (latest == null)
                {
                    return null;
                }
                LicenseVerdict verdict = status?.Verdict;
                // Both the licence file and the seat must be present.
                if (verdict?.File == null || verdict.Seat == null)
                {
                    return null;
                }
                // Licences in these states show no update notice.
                if (verdict.State == LicenseState.Invalid || verdict.State == LicenseState.OtherComputer)
                {
                    return null;
                }
                return Text(verdict.File.Data, latest, running);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The four latest-release fields are always cleared as one; Record and Stored rely on
        /// that.
        /// </summary>
        private static void Clear(OnlineState state)
        {
            state.LatestVersion = string.Empty;
            state.LatestReleased = null;
            state.LatestNotes = string.Empty;
            state.LatestUrl = string.Empty;
        }
    }
}
