using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace ZalveRix.Core.Licensing.Online
{
    /// <summary>What the supplier reports back: the newest released version and its notes.</summary>
    public sealed class LatestRelease
    {
        /// <summary>
        /// Released keeps only the date part, so a time of day never affects the date comparison in
        /// Covers or the equality check in Record.
        /// </summary>
        public LatestRelease(string version, DateTime released, string notes, string url)
        {
            // A null version throws. Null notes or url become empty.
            Version = version ?? throw new ArgumentNullException("version");
            Released = released.Date;
            Notes = notes ?? string.Empty;
            Url = url ?? string.Empty;
        }

        /// <summary>The newest released version, e.g. "2.3.1" or "2026.05".</summary>
        public string Version { get; }

        /// <summary>The date that version was released, a calendar date.</summary>
        public DateTime Released { get; }

        /// <summary>What the release offers, one line, up to <see cref="MaxNotes"/> characters: shown after "Version x is available.".</summary>
        public string Notes { get; }

        /// <summary>The address of the release's download page (velvifen.com, https, up to 300 characters). Empty when there is none.</summary>
        public string Url { get; }

        /// <summary>Builds one from a response value, or null when the value is not a usable release: the version must parse
        /// (<see cref="UpdateNotice.ParseVersion"/>), the release date must be a date, the notes must fit in
        /// <see cref="MaxNotes"/> characters, and a download address must pass <see cref="SafeUrl"/>.</summary>
        public static LatestRelease From(object value)
        {
            // Any exception while reading the value means there is no release, so From never
            // throws.
            try
            {
                JsonObject o = value as JsonObject;
                if (o == null) return null;
                string versionText = o.Get("version") as string;
                // The version must parse but is kept as given (trimmed), so "2026.07-rc1" keeps
                // its suffix.
                if (versionText == null || UpdateNotice.ParseVersion(versionText) == null) return null;
                string date = o.Get("released") as string;
                DateTime released;
                if (date == null || !LicenseData.TryParseDate(date, out released)) return null;
                object notesValue = o.Get("notes");
                // Notes may be absent, but if present they must be a string, or the whole release
                // is refused.
                if (notesValue != null && !(notesValue is string)) return null;
                string notes = OneLine(notesValue as string);
                // Notes are measured after flattening and trimming. More than 120 characters
                // refuses the whole release rather than cutting the notes.
                if (notes.Length > MaxNotes) return null;
                object urlValue = o.Get("url");
                if (urlValue != null && !(urlValue is string)) return null;
                string url = (urlValue as string ?? string.Empty).Trim();
                // An empty url is allowed and means no download link. A non-empty one must pass
                // SafeUrl or the release is dropped.
                if (url.Length > 0 && !SafeUrl(url)) return null;
                return new LatestRelease(versionText.Trim(), released, notes, url);
            }
            catch (Exception) { return null; }
        }

        /// <summary>True for an address the supplier's site can hand: https, at most 300 characters, on velvifen.com or a
        /// subdomain of it, default port, no user information.</summary>
        public static bool SafeUrl(string url)
        {
            Uri u;
            // Length is checked first. TryCreate with Absolute rejects a relative address, and Uri
            // reports the scheme in lower case, so "HTTPS" also passes.
            if (url.Length > 300 || !Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps) return false;
            // The host must equal the domain or end with '.' plus the domain. The leading dot
            // keeps out a host that merely ends in the same letters.
            if (!string.Equals(u.Host, "velvifen.com", StringComparison.OrdinalIgnoreCase) && !u.Host.EndsWith(".velvifen.com", StringComparison.OrdinalIgnoreCase)) return false;
            // A non-default port or user information ("user@") is refused, so a link opens only on
            // the standard https port.
            return u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo);
        }

        /// <summary>Most characters a notes line can be.</summary>
        public const int MaxNotes = 120;

        /// <summary>One line of free text: control characters and line or paragraph separators become spaces, and the ends
        /// are trimmed.</summary>
        internal static string OneLine(string text)
        {
            // Null and empty both give empty, so From can pass a missing notes value.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            StringBuilder sb = new StringBuilder(text.Length);
            // U+2028 and U+2029 read as line breaks in a label, so they are replaced too.
            foreach (char c in text) sb.Append(char.IsControl(c) || c == '\u2028' || c == '\u2029' ? ' ' : c);
            return sb.ToString().Trim();
        }
    }

    /// <summary>The update notice for one user: the version, the sentence and its link.</summary>
    public sealed class UpdateNoticeText
    {
        internal UpdateNoticeText(string version, string text, string linkText, string linkUrl, bool covered)
        { Version = version; Text = text; LinkText = linkText; LinkUrl = linkUrl; Covered = covered; }

        /// <summary>The version the sentences describe (verbatim from the supplier).</summary>
        public string Version { get; }

        /// <summary>The sentence(s), e.g. "Version 2.0 is available.".</summary>
        public string Text { get; }

        /// <summary>The link's words ("Download" / "Renew updates"), empty when there is no link.</summary>
        public string LinkText { get; }
        public string LinkUrl { get; }

        /// <summary>True when the license covers this version (the offered sentence); false is the renewal sentence.</summary>
        public bool Covered { get; }
    }

    public static class UpdateNotice
    {
        /// <summary>The supplier's pricing page, the renewal link.</summary>
        public const string PricingPage = "https://velvifen.com/pricing";
        public const string DownloadLink = "Download";
        public const string RenewLink = "Renew updates";

        /// <summary>
        /// A version as its numeric parts ("2.3.1" &rarr; 2, 3, 1; "2026.05" &rarr; 2026, 5), or null when the text is not
        /// one to four dot separated parts of one to five ASCII digits. A pre release suffix after '-' or '+' is dropped and
        /// the base judged alone ("2026.07-rc1" reads as 2026.07).
        /// </summary>
        public static int[] ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string version = text.Trim();
            // Strip one pre release suffix and judge the base.
            int dash = version.IndexOfAny(new char[] { '-', '+' });
            // A suffix with no base, such as "-rc1", is refused.
            if (dash == 0) return null;
            if (dash > 0) version = version.Substring(0, dash);
            string[] parts = version.Split('.');
            // More than four parts is refused, so "1.2.3.4.5" gives null.
            if (parts.Length < 1 || parts.Length > 4) return null;
            int[] numbers = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.Length == 0 || part.Length > 5) return null;              // empty: "2..0"; large, never a real version part
                foreach (char c in part) if (c < '0' || c > '9') return null;      // ASCII digits only (no sign, spaces or digit characters)
                // At most five digits means at most 99999, so int.Parse cannot overflow. Leading
                // zeros are dropped: "05" gives 5.
                numbers[i] = int.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture);
            }
            return numbers;
        }

        /// <summary>
        /// Which version is newer (-1, 0 or 1), or null when either does not parse. A missing part counts as 0 (2.2 equals 2.2.0).
        /// </summary>
        public static int? Compare(string a, string b)
        {
            // Parts compare as numbers, not text: "2.10" against "2.9" compares 10 with 9 and
            // gives 1.
            int[] c = ParseVersion(a), d = ParseVersion(b);
            if (c == null || d == null) return null;
            for (int i = 0; i < Math.Max(c.Length, d.Length); i++)
            {
                int x = i < c.Length ? c[i] : 0, y = i < d.Length ? d[i] : 0; // missing parts read as 0 (2.2 matches 2.2.0)
                if (x != y) return x < y ? -1 : 1;
            }
            // Suffixes are already dropped, so "2026.07-rc1" compares equal to "2026.07".
            return 0;
        }

        /// <summary>True when <paramref name="candidate"/> is a newer version than <paramref name="running"/>.</summary>
        public static bool IsNewer(string candidate, string running)
        {
            // A version that does not parse is never newer.
            int? c = Compare(candidate, running);
            return c.HasValue && c.Value > 0;
        }

        /// <summary>
        /// Stores a check's latest release in the notes file (<see cref="OnlineState"/>) when it is newer than the running
        /// copy and differs from what is stored; otherwise a stored release is forgotten. Any failure is ignored.
        /// </summary>
        public static void Record(string stateFile, LatestRelease latest, string runningVersion)
        {
            try
            {
                // A check that returned no release leaves the stored one untouched.
                if (latest == null) return;
                OnlineState state = OnlineState.Load(stateFile);
                if (IsNewer(latest.Version, runningVersion))
                {
                    // The same release already stored: nothing to write.
                    if (string.Equals(state.LatestVersion, latest.Version, StringComparison.Ordinal)
                        && state.LatestReleased == latest.Released
                        && string.Equals(state.LatestNotes, latest.Notes, StringComparison.Ordinal)
                        && string.Equals(state.LatestUrl, latest.Url, StringComparison.Ordinal)) return;
                    state.LatestVersion = latest.Version;
                    state.LatestReleased = latest.Released;
                    state.LatestNotes = latest.Notes;
                    state.LatestUrl = latest.Url;
                }
                else
                {
                    // A record the running copy has caught up with (or surpassed) is forgotten.
                    if (state.LatestVersion.Length == 0) return;
                    // Only the four latest-release fields are emptied. Other notes, such as the
                    // trial dates, are written back unchanged.
                    Clear(state);
                }
                // Save writes the whole file, so everything loaded above goes back with it.
                state.Save();
            }
            catch (Exception) { /* acceptable */ }
        }

        /// <summary>
        /// The release the notes file currently holds, or null. A stored release that is no longer newer than the running
        /// copy, or has no release date, is forgotten. An unsafe address or notes that are too long are read as empty.
        /// </summary>
        public static LatestRelease Stored(string stateFile, string runningVersion)
        {
            try
            {
                OnlineState state = OnlineState.Load(stateFile);
                if (state.LatestVersion.Length == 0) return null;
                // Forgetting writes the file here, so even a read can change the notes file.
                if (!IsNewer(state.LatestVersion, runningVersion) || state.LatestReleased == null)
                {
                    Clear(state);
                    state.Save();
                    return null;
                }
                // A url or notes that would fail From's checks are blanked rather than dropping
                // the release. The version is then still offered, without a link or notes.
                string url = state.LatestUrl.Length > 0 && LatestRelease.SafeUrl(state.LatestUrl) ? state.LatestUrl : string.Empty;
                string notes = state.LatestNotes.Length <= LatestRelease.MaxNotes ? state.LatestNotes : string.Empty;
                return new LatestRelease(state.LatestVersion, state.LatestReleased.Value, notes, url); // stored verbatim, the words the response carried
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// True when a user whose license is <paramref name="data"/> is entitled to <paramref name="latest"/>: always for a
        /// trial, otherwise when the release date is on or before the effective updates end, or there is no such end.
        /// </summary>
        public static bool Covers(LicenseData data, LatestRelease latest, BuildStamp running)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (latest == null) throw new ArgumentNullException("latest");
            if (running == null) throw new ArgumentNullException("running");

            // A trial is always covered, whatever the dates.
            if (data.Edition == LicenseEdition.Trial) return true;

            int[] latestParts = ParseVersion(latest.Version) ?? new int[] { 0 };
            Version latestVersion = new Version(latestParts[0], latestParts.Length > 1 ? latestParts[1] : 0, latestParts.Length > 2 ? latestParts[2] : 0);
            // The running build's V1ReleaseDate is used when it has one. Otherwise a latest
            // version of 1 or above uses the latest release date in its place, and one below 1
            // uses none.
            DateTime? runningReleased = running.V1ReleaseDate ?? (latestVersion.Major >= 1
                ? (DateTime?)latest.Released
                : null);
            // This BuildStamp describes the latest release, not the running copy, so the updates
            // end is worked out for that release.
            DateTime? entitled = LicenseVerifier.EffectiveUpdatesUntil(data, new BuildStamp(latestVersion, latest.Released, runningReleased));
            // No end means updates without limit. Both sides are compared by date only, so a
            // release on the end day itself is covered.
            return !entitled.HasValue || latest.Released.Date <= entitled.Value.Date;
        }

        /// <summary>
        /// The sentences for one user, or null for nothing to say: no lease end outside a trial, or a release that is not
        /// newer than the running copy. A covered release is offered with its notes and download link; otherwise the renewal
        /// sentence links to the pricing page.
        /// </summary>
        public static UpdateNoticeText Text(LicenseData data, LatestRelease latest, BuildStamp running)
        {
            // Unlike Covers, a missing argument gives no notice instead of throwing.
            if (data == null || latest == null || running == null) return null;
            // Without a lease end only a trial is told.
            if (!data.LeaseUntil.HasValue && data.Edition != LicenseEdition.Trial) return null;
            if (!IsNewer(latest.Version, running.VersionText)) return null; // a version this copy already caught up to (or surpassed) shows nothing

            if (Covers(data, latest, running))
            {
                // Notes follow the sentence after one space, e.g. "Version 2.0 is available.
                // Faster export."
                string text = "Version " + latest.Version + " is available." + (latest.Notes.Length > 0 ? " " + latest.Notes : string.Empty);
                // Without a url the release is still offered, with both link fields empty.
                if (latest.Url.Length == 0) return new UpdateNoticeText(latest.Version, text, string.Empty, string.Empty, true);
                return new UpdateNoticeText(latest.Version, text, DownloadLink, latest.Url, true);
            }
            return new UpdateNoticeText(latest.Version, "Version " + latest.Version + " is available with an update renewal. Your version keeps working.",
                RenewLink, PricingPage, false);
        }

        /// <summary>Text(), read through the stored release and the client's current license status: null when there is
        /// nothing stored, no license on this machine, or a refused license.</summary>
        public static UpdateNoticeText For(LicenseStatus status, string stateFile, BuildStamp running)
        {
            try
            {
                if (running == null) return null;
                // Stored may rewrite the notes file, forgetting a release the copy has caught up
                // with, even when a check below then returns null.
                LatestRelease latest = Stored(stateFile, running.VersionText);
                if (latest == null) return null;
                // status may be null. The ?. chain then leaves v null and the next check returns.
                LicenseVerdict v = status?.Verdict;
                if (v?.File == null || v.Seat == null) return null; // not licenced on this machine
                // Only these two states suppress the notice. Any other state with a file and a
                // seat still gets one.
                if (v.State == LicenseState.Invalid || v.State == LicenseState.OtherComputer) return null;
                return Text(v.File.Data, latest, running);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Empties only the four latest-release fields. The caller decides whether to Save.
        /// </summary>
        static void Clear(OnlineState state)
        {
            state.LatestVersion = string.Empty;
            state.LatestReleased = null;
            state.LatestNotes = string.Empty;
            state.LatestUrl = string.Empty;
        }
    }
}
