using System.Windows;

namespace RevitTools.Ui.Windows
{
    /// <summary>Setwise's tile: a dark plate carrying two lit shapes and a line, with one square picked out in the accent. Drawn in code from a small path language, so its size never costs anything.</summary>
    internal static class ProductArt
    {
        /// <summary>
        /// Each entry has five '|'-separated fields, ending with SVG-style path data. Tile and
        /// TileOnDark use a 256 box and Glyph a 16 box. Both plates keep the same corner ratio: 56
        /// / 256 = 3.5 / 16 = 0.21875. TileOnDark repeats Tile with one entry added after the
        /// plate, inset 4 with radius 52 = 56 − 4 so it stays concentric. Change a shared entry in
        /// both arrays.
        /// </summary>
        internal const string Name = "Setwise";

        /// <summary>The tile.</summary>
        internal static readonly string[] Tile = new[] {
            "#0F2A2E||0|bm|M56 0 H200 A56 56 0 0 1 256 56 V200 A56 56 0 0 1 200 256 H56 A56 56 0 0 1 0 200 V56 A56 56 0 0 1 56 0 Z",
            "|#E6F4EE|16|rr|M58 52 H198 A18 18 0 0 1 216 70 V186 A18 18 0 0 1 198 204 H58 A18 18 0 0 1 40 186 V70 A18 18 0 0 1 58 52 Z",

            "|#E6F4EE|10|rr|M176 52 V204",
            "|#E6F4EE|10|rr|M70 76 H98 A6 6 0 0 1 104 82 V174 A6 6 0 0 1 98 180 H70 A6 6 0 0 1 64 174 V82 A6 6 0 0 1 70 76 Z",
            "|#E6F4EE|10|rr|M126 76 H150 A6 6 0 0 1 156 82 V110 A6 6 0 0 1 150 116 H126 A6 6 0 0 1 120 110 V82 A6 6 0 0 1 126 76 Z",
            "#F2C35B||0|bm|M122 128 H154 A8 8 0 0 1 162 136 V178 A8 8 0 0 1 154 186 H122 A8 8 0 0 1 114 178 V136 A8 8 0 0 1 122 128 Z"
        };

        /// <summary>As <see cref="Tile"/>, but with a hairline edge inside the plate, so the mark still reads as one plate on a dark surface.</summary>
        internal static readonly string[] TileOnDark = new[] {
            "#0F2A2E||0|bm|M56 0 H200 A56 56 0 0 1 256 56 V200 A56 56 0 0 1 200 256 H56 A56 56 0 0 1 0 200 V56 A56 56 0 0 1 56 0 Z",
            "|#28545B|8|bm|M56 4 H200 A52 52 0 0 1 252 56 V200 A52 52 0 0 1 200 252 H56 A52 52 0 0 1 4 200 V56 A52 52 0 0 1 56 4 Z",
            "|#E6F4EE|16|rr|M58 52 H198 A18 18 0 0 1 216 70 V186 A18 18 0 0 1 198 204 H58 A18 18 0 0 1 40 186 V70 A18 18 0 0 1 58 52 Z",
            "|#E6F4EE|10|rr|M176 52 V204",
            "|#E6F4EE|10|rr|M70 76 H98 A6 6 0 0 1 104 82 V174 A6 6 0 0 1 98 180 H70 A6 6 0 0 1 64 174 V82 A6 6 0 0 1 70 76 Z",
            "|#E6F4EE|10|rr|M126 76 H150 A6 6 0 0 1 156 82 V110 A6 6 0 0 1 150 116 H126 A6 6 0 0 1 120 110 V82 A6 6 0 0 1 126 76 Z",
            "#F2C35B||0|bm|M122 128 H154 A8 8 0 0 1 162 136 V178 A8 8 0 0 1 154 186 H122 A8 8 0 0 1 114 178 V136 A8 8 0 0 1 122 128 Z"
        };

        /// <summary>The 16px cut of the mark.</summary>
        internal static readonly string[] Glyph = new[] {
            "#0F2A2E||0|bm|M3.5 0 H12.5 A3.5 3.5 0 0 1 16 3.5 V12.5 A3.5 3.5 0 0 1 12.5 16 H3.5 A3.5 3.5 0 0 1 0 12.5 V3.5 A3.5 3.5 0 0 1 3.5 0 Z",
            "|#E6F4EE|1|bm|M4 3.5 H12 A1.5 1.5 0 0 1 13.5 5 V11 A1.5 1.5 0 0 1 12 12.5 H4 A1.5 1.5 0 0 1 2.5 11 V5 A1.5 1.5 0 0 1 4 3.5 Z",
            "#000000|#E6F4EE|1|bm|M11.5 4 V12",
            "#E6F4EE||0|bm|M4 5 H7 V11 H4 Z",
            "#E6F4EE||0|bm|M8 5 H10 V7 H8 Z",
            "#F2C35B||0|bm|M8 8 H11 V11 H8 Z"
        };
    }
}
