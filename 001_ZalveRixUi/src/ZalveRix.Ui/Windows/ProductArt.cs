using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ZalveRix.Ui.Windows
{
    // The product art's shapes as data. Each part is
    // "fill|stroke|width|caps and joins|path", the path in WPF path markup.
    // Coordinates are on the picture's own grid, and the pictures scale with
    // whatever draws them.
    internal static class ProductArt
    {
        internal const string Name = "Setwise for AutoCAD";

        // Product identity, not app chrome: the colours do not follow the theme.
        internal static readonly string[] Tile = new[]
        {
            // ink background
            "#0F2A2E||0|bm|M56 0 H200 A56 56 0 0 1 256 56 V200 A56 56 0 0 1 200 256 H56 A56 56 0 0 1 0 200 V56 A56 56 0 0 1 56 0 Z",
            "|#E6F4EE|10|rr|M98 40 H198 A18 18 0 0 1 216 58 V142 A18 18 0 0 1 198 160 H98 A18 18 0 0 1 80 142 V58 A18 18 0 0 1 98 40 Z",
            "#0F2A2E|#0F2A2E|28|rr|M58 88 H166 A18 18 0 0 1 184 106 V198 A18 18 0 0 1 166 216 H58 A18 18 0 0 1 40 198 V106 A18 18 0 0 1 58 88 Z",
            "|#E6F4EE|16|rr|M58 88 H166 A18 18 0 0 1 184 106 V198 A18 18 0 0 1 166 216 H58 A18 18 0 0 1 40 198 V106 A18 18 0 0 1 58 88 Z",
            "|#E6F4EE|10|rr|M150 88 V216",
            "|#E6F4EE|10|rr|M68 110 H122 A6 6 0 0 1 128 116 V144 A6 6 0 0 1 122 150 H68 A6 6 0 0 1 62 144 V116 A6 6 0 0 1 68 110 Z",
            "#8CC8F2||0|bm|M68 164 H122 A6 6 0 0 1 128 170 V190 A6 6 0 0 1 122 196 H68 A6 6 0 0 1 62 190 V170 A6 6 0 0 1 68 164 Z",
        };

        // The same drawing for a dark ground, with an outline of its own
        // around the tile's edge.
        internal static readonly string[] TileOnDark = new[]
        {
            // ink background, identical to Tile's
            "#0F2A2E||0|bm|M56 0 H200 A56 56 0 0 1 256 56 V200 A56 56 0 0 1 200 256 H56 A56 56 0 0 1 0 200 V56 A56 56 0 0 1 56 0 Z",
            // the outline on the ink ground
            "|#28545B|8|bm|M56 4 H200 A52 52 0 0 1 252 56 V200 A52 52 0 0 1 200 252 H56 A52 52 0 0 1 4 200 V56 A52 52 0 0 1 56 4 Z",
            "|#E6F4EE|10|rr|M98 40 H198 A18 18 0 0 1 216 58 V142 A18 18 0 0 1 198 160 H98 A18 18 0 0 1 80 142 V58 A18 18 0 0 1 98 40 Z",
            "#0F2A2E|#0F2A2E|28|rr|M58 88 H166 A18 18 0 0 1 184 106 V198 A18 18 0 0 1 166 216 H58 A18 18 0 0 1 40 198 V106 A18 18 0 0 1 58 88 Z",
            "|#E6F4EE|16|rr|M58 88 H166 A18 18 0 0 1 184 106 V198 A18 18 0 0 1 166 216 H58 A18 18 0 0 1 40 198 V106 A18 18 0 0 1 58 88 Z",
            "|#E6F4EE|10|rr|M150 88 V216",
            "|#E6F4EE|10|rr|M68 110 H122 A6 6 0 0 1 128 116 V144 A6 6 0 0 1 122 150 H68 A6 6 0 0 1 62 144 V116 A6 6 0 0 1 68 110 Z",
            "#8CC8F2||0|bm|M68 164 H122 A6 6 0 0 1 128 170 V190 A6 6 0 0 1 122 196 H68 A6 6 0 0 1 62 190 V170 A6 6 0 0 1 68 164 Z",
        };

        // The picture redrawn on the 16px grid.
        internal static readonly string[] Glyph = new[]
        {
            "#0F2A2E||0|bm|M3.5 0 H12.5 A3.5 3.5 0 0 1 16 3.5 V12.5 A3.5 3.5 0 0 1 12.5 16 H3.5 A3.5 3.5 0 0 1 0 12.5 V3.5 A3.5 3.5 0 0 1 3.5 0 Z",
            "|#E6F4EE|1|bm|M7 2.5 H12 A1.5 1.5 0 0 1 13.5 4 V8 A1.5 1.5 0 0 1 12 9.5 H7 A1.5 1.5 0 0 1 5.5 8 V4 A1.5 1.5 0 0 1 7 2.5 Z",
            "#0F2A2E|#E6F4EE|1|bm|M4 5.5 H9 A1.5 1.5 0 0 1 10.5 7 V12 A1.5 1.5 0 0 1 9 13.5 H4 A1.5 1.5 0 0 1 2.5 12 V7 A1.5 1.5 0 0 1 4 5.5 Z",
            "#000000|#E6F4EE|1|bm|M8.5 6 V13",
            "#E6F4EE||0|bm|M4 7 H7 V9 H4 Z",
            "#8CC8F2||0|bm|M4 10 H7 V12 H4 Z",
        };
    }

    // The product mark, drawn in code so it scales to any size asked for.
    public static class ProductIcon
    {
        // The tile on either ground. Frozen, so it can be shared freely.
        public static ImageSource Tile(bool onDark) { return Image(Parts(onDark ? ProductArt.TileOnDark : ProductArt.Tile, 256)); }

        // The tile for the current theme.
        public static ImageSource Tile()
            => Tile(Theme.Mode == ThemeMode.Dark && !Theme.HighContrast);

        // The small artwork drawn on its own 16px grid.
        public static ImageSource Glyph() { return Image(Parts(ProductArt.Glyph, 16)); }

        // A drawing scaled down to a button's own box; the caller takes the
        // drawing itself rather than an image.
        public static Drawing Scaled(bool small, bool onDark, double box)
        {
            // The grid the parts were drawn on: 16 for the glyph, 256 for the tile. A 32-pixel box
            // scales the tile by 32/256 = 0.125 and the glyph by 2.
            double size = small ? 16 : 256;
            var drawing = new DrawingGroup
            {
                Transform = new ScaleTransform(box / size, box / size),
            };
            // The glyph has a single version, so onDark only matters for the tile.
            drawing.Children.Add(Parts(small ? ProductArt.Glyph : onDark ? ProductArt.TileOnDark : ProductArt.Tile, size));
            drawing.Freeze();
            return drawing;
        }

        /// <summary>
        /// Frozen, so one image can be shared between controls and threads.
        /// </summary>
        static ImageSource Image(Drawing drawing)
        { var image = new DrawingImage(drawing); image.Freeze(); return image; }

        // square grid, resolution independent
        static DrawingGroup Parts(string[] parts, double size)
        {
            var drawing = new DrawingGroup();
            using (DrawingContext dc = drawing.Open())
            {
                // A transparent square fixes the drawing's bounds to the whole grid.
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, size, size));

                foreach (string part in parts)
                {
                    // A count of 5 keeps the path whole even if it holds a '|'. Each part needs
                    // all five fields; with fewer, the index throws.
                    string[] piece = part.Split(new[] { '|' }, 5);
                    // An empty fill field means no brush, so the shape is outlined only.
                    Brush fill = piece[0].Length > 0 ? Theme.Frozen((Color)ColorConverter.ConvertFromString(piece[0])) : null;
                    Pen pen = null;
                    // With no stroke, the width and caps fields are never read, so "0|bm" on a
                    // fill-only part has no effect.
                    if (piece[1].Length > 0)
                    {
                        // Two letters: the first sets the caps, the second the joins. 'r' means
                        // round; anything else gives flat caps and miter joins. "bm" gives flat
                        // and miter, "rr" round and round.
                        var cap = piece[3][0] == 'r' ? PenLineCap.Round : PenLineCap.Flat;
                        // Invariant culture, so decimal widths parse the same under any locale.
                        pen = new Pen(Theme.Frozen((Color)ColorConverter.ConvertFromString(piece[1])),
                                      double.Parse(piece[2], CultureInfo.InvariantCulture))
                        {
                            StartLineCap = cap, EndLineCap = cap,
                            LineJoin = piece[3][1] == 'r' ? PenLineJoin.Round : PenLineJoin.Miter,
                            MiterLimit = 4,
                        };
                        pen.Freeze();
                    }
                    // Each path is parsed again on every call, and bad markup throws here.
                    dc.DrawGeometry(fill, pen, Geometry.Parse(piece[4]));
                }
            }
            // Frozen drawings and pens can be shared across threads and reused by every icon.
            drawing.Freeze();
            return drawing;
        }
    }
}
