/*
 * Pulls a floor or level name out of short free text by trying four patterns in a fixed order, and
 * guesses a sheet's level from several sources in priority order. The sources are texts near the
 * plan area, then title attributes whose key mentions LEVEL or FLOOR, then attributes whose key
 * mentions TITLE, then the drawing's file name, and finally a numbered "FLOOR n" fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>Level names guessed for plan sheets.</summary>
    public static class LevelNames
    {
        /// <summary>
        /// Matches LEVEL or LVL, an optional dot and optional spaces, then up to three digits with
        /// an optional letter, or a lone letter; for example "lvl.2a" yields "LEVEL 2A".
        /// </summary>
        private static readonly Regex Level = new Regex(
            @"\b(?:LEVEL|LVL)\.?\s*(?<n>[0-9]{1,3}[A-Z]?|[A-Z])\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The whole match is returned uppercased, so "2nd floor" gives "2ND FLOOR" and "upper
        /// level" gives "UPPER LEVEL".
        /// </summary>
        private static readonly Regex FloorWords = new Regex(
            @"\b(?<w>FIRST|SECOND|THIRD|FOURTH|FIFTH|SIXTH|SEVENTH|EIGHTH|NINTH|TENTH|GROUND|LOWER|UPPER|MAIN|[0-9]{1,2}(?:ST|ND|RD|TH))\s+(?:FLOOR|LEVEL)\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The digits are kept as written, so "floor 03" gives "FLOOR 03" with the leading zero
        /// intact.
        /// </summary>
        private static readonly Regex FloorNumber = new Regex(
            @"\bFLOOR\s*(?<n>[0-9]{1,3})\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex Single = new Regex(
            @"\b(BASEMENT|CELLAR|MEZZANINE|PENTHOUSE|ROOF|ATTIC)\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns null when nothing matches. The first pattern that matches wins, so "LEVEL 2
        /// ROOF" gives "LEVEL 2" rather than "ROOF".
        /// </summary>
        public static string LevelIn(string text)
        {
            string value = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
            // Empty text, or text longer than 120 characters after whitespace is collapsed, is
            // treated as having no level at all.
            if (value.Length == 0 || value.Length > 120) return null;
            Match match = Level.Match(value);
            if (match.Success) return "LEVEL " + match.Groups["n"].Value.ToUpperInvariant();
            match = FloorWords.Match(value);
            if (match.Success) return match.Value.ToUpperInvariant();
            match = FloorNumber.Match(value);
            if (match.Success) return "FLOOR " + match.Groups["n"].Value;
            match = Single.Match(value);
            return match.Success ? match.Value.ToUpperInvariant() : null;
        }

        /// <summary>
        /// The first source that yields a level is returned, so a level phrase in a nearby text
        /// outranks any title attribute or the file name.
        /// </summary>
        public static string Guess(
            IEnumerable<string> textsNearArea,
            IEnumerable<KeyValuePair<string, string>> titleAttributes,
            string drawingPath,
            int number)
        {
            foreach (string text in textsNearArea ?? Enumerable.Empty<string>())
            {
                string level = LevelIn(text);
                if (level != null) return level;
            }

            // The attributes are materialized once because they are walked in two separate passes.
            List<KeyValuePair<string, string>> attributes = (titleAttributes ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                string key = (attribute.Key ?? string.Empty).ToUpperInvariant();
                string value = Regex.Replace(attribute.Value ?? string.Empty, @"\s+", " ").Trim();
                // Values that are blank or longer than 40 characters are skipped, both for parsing
                // and as a raw fallback.
                if (value.Length == 0 || value.Length > 40) continue;
                // A level-like key returns its value even when no pattern matches; for example,
                // key "Floor" with value "mezz" returns "MEZZ".
                if (key.Contains("LEVEL") || key.Contains("FLOOR")) return LevelIn(value) ?? value.ToUpperInvariant();
            }
            foreach (KeyValuePair<string, string> attribute in attributes)
                if ((attribute.Key ?? string.Empty).ToUpperInvariant().Contains("TITLE"))
                {
                    // Title attributes count only when a level phrase actually parses out of them;
                    // a null value is handled because LevelIn treats null as empty.
                    string level = LevelIn(attribute.Value);
                    if (level != null) return level;
                }

            // Forward slashes are mapped to backslashes so that the last separator of either style
            // strips the directory; for example, "plans/L2-Plumbing.dwg" becomes "L2-PLUMBING".
            string file = (drawingPath ?? string.Empty).Replace('/', '\\');
            int slash = file.LastIndexOf('\\');
            if (slash >= 0) file = file.Substring(slash + 1);
            int dot = file.LastIndexOf('.');
            // The dot > 0 test keeps a name that begins with its only dot, such as ".dwg", whole.
            if (dot > 0) file = file.Substring(0, dot);
            // With no usable file name, the number is clamped to at least 1, so a number of 0
            // gives "FLOOR 1".
            return file.Trim().Length > 0
                ? file.Trim().ToUpperInvariant()
                : "FLOOR " + Math.Max(1, number).ToString(CultureInfo.InvariantCulture);
        }
    }
}
