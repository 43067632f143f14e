using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// The dimensions a sheet's NAME declares.
///
/// <para>A name that states a size as "NN x NN" counts; nothing else does.</para>
/// </summary>
namespace RevitTools.Core.Synthetic
{
    public static class SheetSizeName
    {
        /// <summary>
        /// Two numbers, each optionally with a decimal part, separated by x, X or ×. Spaces around
        /// the separator are allowed, so "24 x 36" and "24x36" both count.
        /// </summary>
        private static readonly Regex Size = new Regex(@"(\d+(?:\.\d+)?)\s*[xX×]\s*(\d+(?:\.\d+)?)", RegexOptions.CultureInvariant);

        /// <summary>
        /// The area of the size the name states — the last "NN x NN" in it, so a name
        /// such as "MY 24x36 / 30x42" states the sheet's own size — or 0 when the name
        /// states none.
        /// </summary>
        public static double Area(string name)
        {
            if (string.IsNullOrEmpty(name)) {
                return 0;
            }

            var matches = Size.Matches(name);

            if (matches.Count == 0) {
                return 0;
            }

            // The last match wins. "MY 24x36 / 30x42" gives 30 x 42 = 1260.
            var m = matches[matches.Count - 1];

            // Invariant culture, so "." always reads as the decimal point.
            double Part(Match s, int group) => double.Parse(s.Groups[group].Value, CultureInfo.InvariantCulture);

            return Part(m, 1) * Part(m, 2);
        }
    }
}
