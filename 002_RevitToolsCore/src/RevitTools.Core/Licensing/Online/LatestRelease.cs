using System;
using System.Text;
using RevitTools.Core.Json;

namespace RevitTools.Core.Licensing.Online
{
    /// <summary>
    /// The newest release as the server names it: version, release date, an optional
    /// one-line note and an optional download link. Every field is checked before one is
    /// built from a server answer.
    /// </summary>
    public sealed class LatestRelease
    {
        /// <summary>The longest note kept, in characters.</summary>
        public const int MaxNotes = 120;

        public LatestRelease(string version, DateTime released, string notes, string url)
        {
            // Version is required. Released keeps only the date, and a null note or url becomes
            // empty.
            Version = version ?? throw new ArgumentNullException(nameof(version));
            Released = released.Date;
            Notes = notes ?? string.Empty;
            Url = url ?? string.Empty;
        }

        public string Version { get; }

        public DateTime Released { get; }

        public string Notes { get; }

        public string Url { get; }

        /// <summary>
        /// Reads a release from a parsed JSON object, or null when anything about it does
        /// not hold: a version that does not parse, a missing or unreadable date, a note
        /// that is not text or is too long, or a link that is not safe.
        /// </summary>
        public static LatestRelease From(object value)
        {
            // Any exception while reading the object also means no release.
            try
            {
                JsonObject json = value as JsonObject;
                if (json == null)
                {
                    return null;
                }
                string version = json.Get("version") as string;
                // ParseVersion trims, so " 1.2 " passes here and is stored trimmed below.
                if (version == null || UpdateNotice.ParseVersion(version) == null)
                {
                    return null;
                }
                string releasedText = json.Get("released") as string;
                DateTime released;
                if (releasedText == null || !LicenseData.TryParseDate(releasedText, out released))
                {
                    return null;
                }
                object notesValue = json.Get("notes");
                // An absent or null note is allowed. A non-string note refuses the whole release
                // rather than dropping only the note.
                if (notesValue != null && !(notesValue is string))
                {
                    return null;
                }
                string notes = OneLine(notesValue as string);
                // Length is measured after OneLine, so trimmed ends do not count.
                if (notes.Length > MaxNotes)
                {
                    return null;
                }
                object urlValue = json.Get("url");
                if (urlValue != null && !(urlValue is string))
                {
                    return null;
                }
                // The link is trimmed before SafeUrl sees it; an empty link means no link, not a
                // refusal.
                string url = (urlValue as string ?? string.Empty).Trim();
                if (url.Length > 0 && !SafeUrl(url))
                {
                    return null;
                }
                return new LatestRelease(version.Trim(), released, notes, url);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether a download link may be shown: at most 300 characters, absolute https on
        /// velvifen.com or one of its subdomains, the default port and no user info.
        /// </summary>
        public static bool SafeUrl(string url)
        {
            Uri uri;
            // Only absolute https links of at most 300 characters go on to the host check.
            if (url.Length <= 300 && Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                // The leading dot in the suffix keeps a host that merely ends in the same letters
                // from passing.
                if (string.Equals(uri.Host, "velvifen.com", StringComparison.OrdinalIgnoreCase) ||
                    uri.Host.EndsWith(".velvifen.com", StringComparison.OrdinalIgnoreCase))
                {
                    // An explicit default https port still counts as default; any other port is
                    // refused.
                    if (uri.IsDefaultPort)
                    {
                        // Links carrying user info (user@host) are refused.
                        return string.IsNullOrEmpty(uri.UserInfo);
                    }
                }
            }
            return false;
        }

        /// <summary>The text on one line: control characters and the Unicode line and paragraph separators become spaces.</summary>
        internal static string OneLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            StringBuilder line = new StringBuilder(text.Length);
            foreach (char character in text)
            {
                // U+2028 and U+2029 are not char.IsControl, so they are listed explicitly; tabs
                // and newlines are control characters and become spaces.
                line.Append(char.IsControl(character) || character == '\u2028' || character == '\u2029' ? ' ' : character);
            }
            return line.ToString().Trim();
        }
    }
}
