using System;
using System.Globalization;

namespace ZalveRix.Core.Licensing.Online
{
    /// <summary>
    /// What the "Check for updates" item shows. Both link fields are empty when there is no link.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        public UpdateCheckResult(string text, string linkText, string linkUrl, bool problem)
        { Text = text; LinkText = linkText; LinkUrl = linkUrl; Problem = problem; }

        public string Text { get; }
        public string LinkText { get; }
        public string LinkUrl { get; }

        /// <summary>True when the supplier could not be reached.</summary>
        public bool Problem { get; }
    }

    /// <summary>
    /// What the "Check for updates" item says and links, from the latest release the check returned compared with the
    /// copy actually running. Nothing here reads a file or starts a check.
    /// </summary>
    public static class UpdateCheck
    {
        /// <summary>The words of the item and its hint.</summary>
        public const string ButtonText = "Check for updates";
        public const string ButtonHint = "Asks velvifen.com for the newest version. Sends only the product name.";

        /// <summary>Said when the check could not be run since the supplier could not be reached.</summary>
        public const string Unreachable = "Could not reach velvifen.com. Check the internet connection and try again.";

        /// <summary>
        /// What the item says: a problem when the supplier was not reached, "you have the newest version" when the latest
        /// release is not newer than the running copy, an offered version with its download link when there is no license
        /// data or the license covers it, and otherwise the renewal sentence with a link to the pricing page.
        /// </summary>
        public static UpdateCheckResult Result(LicenseData data, LatestRelease latest, BuildStamp running, bool reached)
        {
            if (running == null) throw new ArgumentNullException("running");
            // A null release is treated like an unreachable supplier, so a response without a
            // usable release also reads as a problem.
            if (!reached || latest == null) return new UpdateCheckResult(Unreachable, string.Empty, string.Empty, true);

            // When either version does not parse, IsNewer is false and the user is told they have
            // the newest version.
            if (!UpdateNotice.IsNewer(latest.Version, running.VersionText))
                return new UpdateCheckResult("You have the newest version (" + running.VersionText + ").", string.Empty, string.Empty, false);

            // The date is formatted as yyyy-MM-dd in the invariant culture, so digits and
            // separators do not follow the user's culture.
            string released = " (released " + latest.Released.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")";
            // With no license data the release is offered as covered. Unlike UpdateNotice.Text,
            // this has no lease-end condition.
            if (data == null || UpdateNotice.Covers(data, latest, running))
                return new UpdateCheckResult("Version " + latest.Version + " is available" + released + ".",
                    latest.Url.Length > 0 ? UpdateNotice.DownloadLink : string.Empty, latest.Url, false);
            return new UpdateCheckResult("Version " + latest.Version + " is available with an update renewal. Your version keeps working.", UpdateNotice.RenewLink, UpdateNotice.PricingPage, false);
        }

        /// <summary>True in this build.</summary>
        public static readonly bool Released = true;
    }
}
