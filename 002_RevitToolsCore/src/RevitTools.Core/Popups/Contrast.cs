using System;
using System.Globalization;

namespace RevitTools.Core.Popups
{
    /// <summary>
    /// A numeric contrast rule for button colours, so the claim is checkable instead of asserted.
    /// </summary>
    /// <remarks>
    /// This is the contrast formula the WCAG 2.x contrast-ratio rules are built on, applied to
    /// the colour pairs the buttons are drawn with.
    /// </remarks>
    public static class Contrast
    {
        /// <summary>
        /// The contrast ratio between two colours, 1–21, order-free.
        /// </summary>
        /// <remarks>
        /// Why it serves a button and not only body text: on a flat fill the foreground and the
        /// background are the same two colours, in whichever direction they are written.
        /// </remarks>
        public static double Ratio(string hexA, string hexB)
        {
            double a = Luminance(hexA);
            double b = Luminance(hexB);
            // Order-free because the lighter colour always goes on top: white on black is (1 +
            // 0.05) / (0 + 0.05) = 21, and a colour against itself is 1.
            return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
        }

        /// <summary>
        /// Whether the dismiss button's hover fill is the red or the grey, from its own colour.
        /// </summary>
        /// <remarks>
        /// Red is the one hover fill that carries white text, so the red is used only where
        /// white on it reaches a ratio of 4.5.
        /// </remarks>
        public static bool CloseHoverUsesBad(string badHex) => Ratio(badHex, "#FFFFFF") >= 4.5;

        /// <summary>
        /// Relative luminance of an #RRGGBB colour, the channels sRGB-linearised as WCAG defines it.
        /// </summary>
        private static double Luminance(string hex)
        {
            string h = (hex ?? string.Empty).TrimStart('#');
            double Channel(int i)
            {
                double c = int.Parse(h.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255d;
                // sRGB linearisation: channel values up to 0.03928 are on the linear segment, and
                // above it the 2.4 gamma curve applies. For example, 0xFF gives c = 1, which stays
                // 1.
                return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }
            // This check runs before any Channel call. A null, short or long string fails here
            // with a FormatException rather than later in Substring. A non-hex pair still fails in
            // int.Parse.
            if (h.Length != 6) throw new FormatException("Expected #RRGGBB, got " + hex);
            return 0.2126 * Channel(0) + 0.7152 * Channel(2) + 0.0722 * Channel(4);
        }
    }
}
