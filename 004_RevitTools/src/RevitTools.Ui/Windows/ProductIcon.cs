/*
 * Holds the product mark as lists of layer specs and turns them into frozen WPF drawings. Each
 * spec is split into fill colour, stroke colour, stroke width, a two-letter cap and join code, and
 * path geometry. Parts draws the layers in list order onto a transparent square of the art's
 * native size. Tile and Glyph wrap that drawing in a frozen DrawingImage, while Scaled wraps it in
 * a group scaled to a requested box. The parameterless Tile picks the dark variant from the theme.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace RevitTools.Ui.Windows
{
    // The product's own mark as path specs: fill|stroke|stroke width|cap and join|geometry.
    internal static class ProductArt
    {
        internal const string Name = "Setwise";

        /// <summary>
        /// Layers for the large mark on a 256-unit square; later entries paint over earlier ones.
        /// </summary>
        internal static readonly string[] Tile = {
            "#0F2A2E||0|bm|M56 0 H200 A56 56 0 0 1 256 56 V200 A56 56 0 0 1 200 256 H56 A56 56 0 0 1 0 200 V56 A56 56 0 0 1 56 0 Z",
            "|#E6F4EE|16|rr|M58 52 H198 A18 18 0 0 1 216 70 V186 A18 18 0 0 1 198 204 H58 A18 18 0 0 1 40 186 V70 A18 18 0 0 1 58 52 Z",
            "|#E6F4EE|10|rr|M176 52 V204",
            "|#E6F4EE|10|rr|M70 76 H98 A6 6 0 0 1 104 82 V174 A6 6 0 0 1 98 180 H70 A6 6 0 0 1 64 174 V82 A6 6 0 0 1 70 76 Z",
            "|#E6F4EE|10|rr|M126 76 H150 A6 6 0 0 1 156 82 V110 A6 6 0 0 1 150 116 H126 A6 6 0 0 1 120 110 V82 A6 6 0 0 1 126 76 Z",
            "#F2C35B||0|bm|M122 128 H154 A8 8 0 0 1 162 136 V178 A8 8 0 0 1 154 186 H122 A8 8 0 0 1 114 178 V136 A8 8 0 0 1 122 128 Z"
        };

        /// <summary>
        /// The same layers as Tile with one extra stroked layer inserted after the background.
        /// </summary>
        internal static readonly string[] TileOnDark = {
            "#0F2A2E||0|bm|M56 0 H200 A56 56 0 0 1 256 56 V200 A56 56 0 0 1 200 256 H56 A56 56 0 0 1 0 200 V56 A56 56 0 0 1 56 0 Z",
            "|#28545B|8|bm|M56 4 H200 A52 52 0 0 1 252 56 V200 A52 52 0 0 1 200 252 H56 A52 52 0 0 1 4 200 V56 A52 52 0 0 1 56 4 Z",
            "|#E6F4EE|16|rr|M58 52 H198 A18 18 0 0 1 216 70 V186 A18 18 0 0 1 198 204 H58 A18 18 0 0 1 40 186 V70 A18 18 0 0 1 58 52 Z",
            "|#E6F4EE|10|rr|M176 52 V204",
            "|#E6F4EE|10|rr|M70 76 H98 A6 6 0 0 1 104 82 V174 A6 6 0 0 1 98 180 H70 A6 6 0 0 1 64 174 V82 A6 6 0 0 1 70 76 Z",
            "|#E6F4EE|10|rr|M126 76 H150 A6 6 0 0 1 156 82 V110 A6 6 0 0 1 150 116 H126 A6 6 0 0 1 120 110 V82 A6 6 0 0 1 126 76 Z",
            "#F2C35B||0|bm|M122 128 H154 A8 8 0 0 1 162 136 V178 A8 8 0 0 1 154 186 H122 A8 8 0 0 1 114 178 V136 A8 8 0 0 1 122 128 Z"
        };

        /// <summary>
        /// Layers for the small mark, authored on a 16-unit square.
        /// </summary>
        internal static readonly string[] Glyph = {
            "#0F2A2E||0|bm|M3.5 0 H12.5 A3.5 3.5 0 0 1 16 3.5 V12.5 A3.5 3.5 0 0 1 12.5 16 H3.5 A3.5 3.5 0 0 1 0 12.5 V3.5 A3.5 3.5 0 0 1 3.5 0 Z",
            "|#E6F4EE|1|bm|M4 3.5 H12 A1.5 1.5 0 0 1 13.5 5 V11 A1.5 1.5 0 0 1 12 12.5 H4 A1.5 1.5 0 0 1 2.5 11 V5 A1.5 1.5 0 0 1 4 3.5 Z",
            "#000000|#E6F4EE|1|bm|M11.5 4 V12",
            "#E6F4EE||0|bm|M4 5 H7 V11 H4 Z",
            "#E6F4EE||0|bm|M8 5 H10 V7 H8 Z",
            "#F2C35B||0|bm|M8 8 H11 V11 H8 Z"
        };
    }

    public static class ProductIcon
    {
        public static ImageSource Tile(bool onDark)
        {
            return Image(Parts(onDark ? ProductArt.TileOnDark : ProductArt.Tile, 256));
        }

        /// <summary>
        /// Uses the dark variant only when the theme is dark and high contrast is off; high
        /// contrast gets the plain tile.
        /// </summary>
        public static ImageSource Tile() { return Tile(Theme.Mode == ThemeMode.Dark && !Theme.HighContrast); }

        public static ImageSource Glyph()
        {
            return Image(Parts(ProductArt.Glyph, 16));
        }

        /// <summary>
        /// Example: small false and box 48 draws the 256-unit tile scaled by 48/256 = 0.1875 to
        /// fill a 48 by 48 box; small true uses the 16-unit glyph and ignores onDark.
        /// </summary>
        public static Drawing Scaled(bool small, bool onDark, double box)
        {
            double native = small ? 16 : 256;
            DrawingGroup art = new DrawingGroup { Transform = new ScaleTransform(box / native, box / native) };
            art.Children.Add(Parts(small ? ProductArt.Glyph : (onDark ? ProductArt.TileOnDark : ProductArt.Tile), native));
            // Freezing makes the drawing read-only, so it can be shared and used from other
            // threads.
            art.Freeze();
            return art;
        }

        private static ImageSource Image(Drawing drawing)
        {
            DrawingImage image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Size must match the square the specs were authored on, since it fixes the bounds of the
        /// result.
        /// </summary>
        private static DrawingGroup Parts(string[] parts, double size)
        {
            DrawingGroup group = new DrawingGroup();
            using (DrawingContext d = group.Open())
            {
                // The transparent square pins the bounds at 0,0 to size by size; without it the
                // bounds would shrink to the painted shapes and the mark would shift and scale
                // differently.
                d.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, size, size));
                foreach (string spec in parts)
                {
                    // The limit of five parts keeps any further '|' inside the geometry field.
                    string[] p = spec.Split(new[] { '|' }, 5);
                    // An empty first field means no fill; otherwise the colour text is converted
                    // and passed to Theme.Frozen.
                    Brush fill = p[0].Length > 0 ? Theme.Frozen((Color)ColorConverter.ConvertFromString(p[0])) : null;
                    Pen pen = null;
                    // A pen is built only when the second field is set; width and the cap and join
                    // code are read only then, and the code must then have two characters.
                    if (p[1].Length > 0)
                    {
                        // Only 'r' selects round: with 'rr' cap and join are round, with 'bm' the
                        // cap is flat and the join mitred.
                        PenLineCap cap = p[3][0] == 'r' ? PenLineCap.Round : PenLineCap.Flat;
                        // Width is parsed with the invariant culture, so a value like 1.5 reads
                        // the same under any locale.
                        pen = new Pen(Theme.Frozen((Color)ColorConverter.ConvertFromString(p[1])), double.Parse(p[2], CultureInfo.InvariantCulture))
                        { StartLineCap = cap, EndLineCap = cap, LineJoin = p[3][1] == 'r' ? PenLineJoin.Round : PenLineJoin.Miter, MiterLimit = 4 };
                        pen.Freeze();
                    }
                    // The last field is WPF path markup, parsed afresh for each layer.
                    d.DrawGeometry(fill, pen, Geometry.Parse(p[4]));
                }
            }
            group.Freeze();
            return group;
        }
    }
}
