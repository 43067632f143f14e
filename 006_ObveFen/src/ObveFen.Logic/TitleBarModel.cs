using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObveFen.Logic
{
    /// <summary>The shared title bar's measurements: the caption height, the button widths, the caption text, the buttons a window gets, and the colour its Close button hovers to.</summary>
    public static class TitleBar
    {
        /// <summary>The caption height.</summary>
        public const double CaptionHeight = 32.0;
        /// <summary>The narrowest a wide control may be.</summary>
        public const double MinButtonWidth = 80.0;
        /// <summary>A caption button's width.</summary>
        public const double ButtonWidth = 46.0;

        /// <summary>A shared #rrggbb as COLORREF, the only value DWMWA_BORDER_COLOR and DWMWA_CAPTION_COLOR take: low byte red.</summary>
        public static int ColorRef(string hex)
        {
            // Leading '#' is optional. TrimStart also drops several of them.
            string h = hex.TrimStart('#');
            if (h.Length != 6) throw new FormatException("Expected #RRGGBB: " + hex);
            int rgb = int.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            // "#336699" is 0x336699: r=0x33, g=0x66, b=0x99, which gives 0x996633.
            return (b << 16) | (g << 8) | r;
        }

        public static string Setup(ProductInfo product, string version, bool unkeyed) => product.DisplayName(version, unkeyed) + " Setup";
        public static string Uninstall(ProductInfo product) => product.Name + " Uninstall";

        /// <summary>Minimise, Maximise or Restore, Close; Close alone for a window that cannot be resized.</summary>
        public static IReadOnlyList<string> Buttons(bool resizable, bool maximised) =>
            resizable ? new[] { "Minimise", maximised ? "Restore" : "Maximise", "Close" } : new[] { "Close" };

        /// <summary>Close hovers to Bad only where white on it reaches 4.5:1.</summary>
        public static bool CloseHoverUsesBad(string badHex) => Contrast.Ratio(badHex, "#FFFFFF") >= 4.5;
    }

    /// <summary>WCAG contrast between two #rrggbb colours.</summary>
    public static class Contrast
    {
        public static double Ratio(string a, string b)
        {
            double la = Luminance(a), lb = Luminance(b);
            // Lighter over darker, so the result is never below 1. White on black is 1.05 / 0.05 =
            // 21.
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        private static double Luminance(string hex)
        {
            string h = hex.TrimStart('#');
            if (h.Length != 6) throw new FormatException("Expected #RRGGBB: " + hex);
            double Channel(int i)
            {
                double c = int.Parse(h.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
                return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }
            // Channel takes a character offset: 0, 2 and 4 are red, green and blue.
            return 0.2126 * Channel(0) + 0.7152 * Channel(2) + 0.0722 * Channel(4);
        }
    }
}
