using System;
using System.Globalization;

namespace RevitTools.Core.Licensing.Online
{
    /// <summary>
    /// The result of one update check, phrased for the About dialog: a sentence, and - when
    /// there is somewhere worth going - the link beside it. A success and a failure are
    /// both statements about the world, so both come back this way.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        public UpdateCheckResult(string text, string linkText, string linkUrl, bool problem)
        {
            Text = text;
            LinkText = linkText;
            LinkUrl = linkUrl;
            Problem = problem;
        }

        /// <summary>The sentence shown before the link. Always present.</summary>
        public string Text { get; }

        /// <summary>The link's words, or empty when there is nowhere to send the person.</summary>
        public string LinkText { get; }

        /// <summary>The link's target, or empty with <see cref="LinkText"/>.</summary>
        public string LinkUrl { get; }

        /// <summary>True when the server could not be reached.</summary>
        public bool Problem { get; }
    }

    /// <summary>
    /// The pure half of the "Check for updates" button: what to say once the answer (or the
    /// lack of one) is known. No request and no timer - the host keeps those and owns its
    /// own threading.
    /// </summary>
    public static class UpdateCheck
    {
        /// <summary>The button's words.</summary>
        public const string ButtonText = "Check for updates";

        /// <summary>Spelled out where the button is.</summary>
        public const string ButtonHint = "Asks velvifen.com for the newest version. Sends only the product name.";

        /// <summary>Shown when the request itself failed: no timeout, bad answer, offline.</summary>
        public const string Unreachable = "Could not reach velvifen.com. Check the internet connection and try again.";

        /// <summary>Whether this build lets a person ask.</summary>
        public static readonly bool Released = true;

        /// <summary>
        /// What the dialog says after a check. Never invents a version: the newest one comes
        /// from the release passed in.
        /// </summary>
        public static UpdateCheckResult Result(LicenseData data, LatestRelease latest, BuildStamp running, bool reached)
        {
            // Only running is required; data and latest may be null.
            if (running == null)
            {
                throw new ArgumentNullException(nameof(running));
            }
            // A failed request and an answer that gave no usable release read the same to the
            // user.
            if (!reached || latest == null)
            {
                return new UpdateCheckResult(Unreachable, string.Empty, string.Empty, problem: true);
            }
            // Not newer - equal, older, or unreadable on either side - reads as up to date.
            if (!UpdateNotice.IsNewer(latest.Version, running.VersionText))
            {
                return new UpdateCheckResult(
                    "You have the newest version (" + running.VersionText + ").",
                    string.Empty,
                    string.Empty,
                    problem: false);
            }

            // The date is shown only in the covered sentence, in invariant yyyy-MM-dd form.
            string date = " (released " + latest.Released.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")";
            // With no licence data, the release is offered as covered.
            if (data == null || UpdateNotice.Covers(data, latest, running))
            {
                string body = "Version " + latest.Version + " is available" + date + ".";
                // Download words appear only when a url exists; without one both link fields are
                // empty.
                return new UpdateCheckResult(body, latest.Url.Length > 0 ? "Download" : string.Empty, latest.Url, problem: false);
            }
            // This wording and target match UpdateNotice.Text's renewal case; keep them in step.
            return new UpdateCheckResult(
                "Version " + latest.Version + " is available with an update renewal. Your version keeps working.",
                "Renew updates",
                "https://velvifen.com/pricing",
                problem: false);
        }
    }
}
