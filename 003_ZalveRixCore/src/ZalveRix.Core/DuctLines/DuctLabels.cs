using ZalveRix.Core.Align;
using ZalveRix.Core.PlumbingIso;
using System;
using System.Linq;

namespace ZalveRix.Core.DuctLines
{
    public static class DuctLabels
    {
        /// <summary>Text on the drawing is one size everywhere, so a label reads at a glance
        /// instead of shrinking to fit a narrow run or swelling next to a wide one.</summary>
        public const double PrintedHeightIn = 0.125;

        /// <summary>Repeat the number this far apart along a run too long to read in one place.</summary>
        public const double RepeatAfterFt = 10;

        /// <summary>How far the text may reach past either end of the duct it sits on, as a
        /// fraction of that duct's width.</summary>
        public const double MarginRatio = 0.25;

        /// <summary>A grid layer, other than a ceiling grid.</summary>
        public static bool IsGridLayer(string layer)
        {
            // A null layer is treated as empty and never counts as a grid.
            var up = (layer ?? string.Empty).ToUpperInvariant();
            return up.Contains("GRID") && !up.Contains("CLNG") && !up.Contains("CEIL") && !up.Contains("RCP");
        }

        public static double Height(string plotScale, double unitsPerFoot)
        {
            return IsoLabels.DrawingHeight(PrintedHeightIn, IsoLabels.Scale(plotScale), unitsPerFoot);
        }

        /// <summary>Text goes inside a duct when it would all still fit across it with room to
        /// breathe.</summary>
        public static bool FitsInside(double ductWidth, double textHeight)
        {
            const double breathing = 1.5;
            // Example: 0.125-high text needs a duct at least 0.1875 wide. The tiny slack lets an
            // exact match pass despite rounding.
            return ductWidth >= textHeight * breathing - 1e-9;
        }

        /// <summary>A direction turned, where needed, so the text it carries reads left to right or
        /// bottom to top — the way a plan reads.</summary>
        public static double Readable(Vec dir)
        {
            // Result lies in (−90°, 90°] with a 1e-6 slack. Straight down turns to straight up,
            // and a direction a hair past vertical stays as it is.
            double angle = Math.Atan2(dir.Y, dir.X);
            while (angle > Math.PI / 2 + 1e-6) angle -= Math.PI;
            while (angle <= -Math.PI / 2 + 1e-6) angle += Math.PI;
            return angle;
        }

        /// <summary>May this label be moved? Yes when the text itself is movable, or when every
        /// block it comes from is drawn.</summary>
        public static bool CanMove(DuctInput input, DuctResult result, int textIndex)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (result == null) throw new ArgumentNullException("result");
            // An out-of-range index, or a fixed text tied to no block, is never movable.
            if (textIndex < 0 || textIndex >= input.Texts.Count) return false;
            if (input.Texts[textIndex].Movable) return true;
            if (input.BlockTexts.TryGetValue(textIndex, out var blocks) && blocks.Count > 0)
                return blocks.All(result.DrawnSources.Contains);
            return false;
        }

        /// <summary>Width a string reads at in the drawing's own letter style — a narrow character
        /// takes less room than an average one, so digits and dots must not be assumed wider than
        /// they print. Enough to decide whether a label runs along its duct or lies athwart it.</summary>
        public static double Length(string text, double height)
        {
            double width = 0;
            var s = text ?? string.Empty;
            foreach (char c in s)
                width += "\"'.,:;!|il1 ".IndexOf(c) >= 0 ? 0.40 : 0.75;
            return Math.Max(width, 1.0) * height;
        }
    }
}
