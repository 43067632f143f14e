using System;

namespace RevitTools.Core.Layout
{
    /// <summary>
    /// Framing an area of a sheet for zooming, with strips of the screen along its left and right
    /// covered by something else.
    /// </summary>
    public static class SheetZoom
    {
        /// <summary>How much is added around the area before zooming, in feet.</summary>
        public const double Margin = 0.1;

        /// <summary>The least share of the width that is left showing between the two strips.</summary>
        public const double LeastFree = 0.35;

        /// <summary>
        /// A view of <paramref name="area"/>, with the strips along its left and its right covering
        /// those shares of the width, so the area is shown in what is left between them. When the two
        /// leave less than <see cref="LeastFree"/>, both are narrowed together until that much is showing.
        /// </summary>
        public static Box2 Beside(Box2 area, double coveredLeft, double coveredRight)
        {
            var padded = new Box2(area.MinX - Margin, area.MinY - Margin, area.MaxX + Margin, area.MaxY + Margin);
            double left = Clamp(coveredLeft);
            double right = Clamp(coveredRight);
            double free = 1.0 - left - right;

            // With nothing covered, the padded area is returned as the view.
            if (left + right <= 0) {
                return padded;
            }

            if (free < LeastFree) {
                // Narrow both strips together so the least share stays free.
                double scale = (1.0 - LeastFree) / (left + right);
                left *= scale;
                right *= scale;
                free = LeastFree;
            }

            // The view is widened until the free share holds the padded area, while the height
            // stays that of the padded area. With strips of 0.25 each, a padded width of 1.2 gives
            // a view 2.4 wide.
            double width = padded.Width / free;
            double center = (padded.MinX + padded.MaxX) / 2.0;
            // This is where the middle of the free share sits, as a fraction of the view width
            // from its left. The area's centre is placed there.
            double freeCenter = left + free / 2.0;
            double minX = center - freeCenter * width;
            return new Box2(minX, padded.MinY, minX + width, padded.MaxY);
        }

        private static double Clamp(double share)
        {
            // NaN reads as zero, and each share is held between 0 and 0.9.
            return double.IsNaN(share) ? 0.0 : Math.Max(0.0, Math.Min(0.9, share));
        }
    }
}
