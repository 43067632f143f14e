/*
 * Reads typed lengths into feet and writes feet back as text. Parse trims the input, swaps
 * typographic quote marks for plain ones, then tries three patterns in order: feet with optional
 * inches, then inches only, then a bare number. It accepts a result only from 1 to 100 feet.
 * Format rounds to the quarter inch, and WithFeet adds the decimal feet after it.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// Reads and writes lengths the way architects type them (9'-6", 10', 114") and
    /// shows heights in feet and inches.
    /// </summary>
    public static class FeetInches
    {
        /// <summary>
        /// A feet mark is required, and the inches with an optional dash may follow: 10'-6" gives
        /// 10.5 and 10' gives 10.
        /// </summary>
        private static readonly Regex FeetAndInches =
            new Regex(@"^(?<f>\d+(\.\d+)?)\s*'\s*(-?\s*(?<i>\d+(\.\d+)?)\s*(""|in)?)?$",
                      RegexOptions.CultureInvariant);

        /// <summary>
        /// Inches need a " or "in" mark: 114" gives 9.5.
        /// </summary>
        private static readonly Regex InchesOnly =
            new Regex(@"^(?<i>\d+(\.\d+)?)\s*(""|in)$",
                      RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// A bare number or one ending in ft is read as feet, so 9.5 gives 9.5.
        /// </summary>
        private static readonly Regex FeetOnly =
            new Regex(@"^(?<f>\d+(\.\d+)?)\s*(ft)?$",
                      RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static double? Parse(string text)
        {
            string t = (text ?? string.Empty).Trim().Replace("’", "'").Replace("”", "\"").Replace("″", "\"").Replace("′", "'");

            double? ft = null;
            Match m = FeetAndInches.Match(t);
            if (m.Success)
            {
                ft = D(m.Groups["f"].Value) + (m.Groups["i"].Success ? D(m.Groups["i"].Value) / 12.0 : 0);
            }
            else if ((m = InchesOnly.Match(t)).Success)
            {
                ft = D(m.Groups["i"].Value) / 12.0;
            }
            else if ((m = FeetOnly.Match(t)).Success)
            {
                ft = D(m.Groups["f"].Value);
            }

            // Out-of-range results give null as well as unreadable text: 120 is rejected, and so
            // is 6", which is 0.5 ft.
            return ft.HasValue && ft.Value >= 1 && ft.Value <= 100 ? ft : (double?)null;
        }

        /// <summary>Feet to feet and inches, rounded to the quarter inch: 10'-6", 9'-6.5".</summary>
        public static string Format(double feet)
        {
            // 9.5417 ft is 458 quarter inches, giving 9 whole feet with 26 quarters left over,
            // which is 6.5 inches: 9'-6.5".
            long total = (long)Math.Round(feet * 12.0 * 4.0); // quarter inches
            long whole = total / 48;
            double quarters = (total % 48) / 4.0;
            return whole.ToString(CultureInfo.InvariantCulture) + "'-"
                + quarters.ToString("0.##", CultureInfo.InvariantCulture) + "\"";
        }

        public static string WithFeet(double feet)
        {
            return Format(feet) + " (" + feet.ToString("0.##", CultureInfo.InvariantCulture) + " ft)";
        }

        private static double D(string s)
        {
            // The patterns pass only digits and one dot, so parsing with the invariant culture
            // reads "9.5" the same way in any locale.
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
