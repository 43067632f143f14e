/*
 * Supplies the drawing rows that Icons.Draw turns into each icon, choosing per IconKind between a
 * 32px array and a 16px array. Icons.Draw paints the rows in array order, so later rows cover
 * earlier ones, and the order is part of the art. A paper fill comes before the ink outline of the
 * same shape. A knock stroke comes wider than, and just before, the accent shape it surrounds, so
 * the mark gets a halo in the knock colour. Every property builds a new array on each read, so
 * callers may change what they get without touching later results.
 */
namespace ZalveRix.Ui.Windows;

// IconArt holds the hand-authored vector path data for each IconKind, expressed
// in a size-less token format that Icons.cs turns into both DrawingImage and a
// BitmapSource. All path data lives in a 32x32 viewBox.
// Tokens: "kind|width|data", where kind p -> paper, i -> ink, a -> accent,
// k -> knock (the cutout around an accent mark), b -> band and t -> tint; a
// width of 0 means a fill path.
// Keeping them as tokens lets one source produce the icon in both tones and at
// 16px (crisp, no inner detail) and 32px (detailed).
// Joins/caps are round, coordinates are absolute.
internal static class IconArt
{
    // Returns "kind|width|data" rows (width 0 means a fill path). `small` switches
    // to the 16px variant of each icon.
    internal static string[] Parts(IconKind kind, bool small)
    {
        // IconKind.License never reaches this switch, because Icons.Draw returns the ProductIcon
        // drawing for it first.
        switch (kind)
        {
            case IconKind.NumberSheets:
                return small ? NumberSheetsSmall : NumberSheets;
            case IconKind.UndoNumberSheets:
                return small ? UndoNumberSheetsSmall : UndoNumberSheets;
            case IconKind.BatchPageSetup:
                return small ? BatchPageSetupSmall : BatchPageSetup;
            // Three stacked sheets with a plus badge on the front one.
            case IconKind.SheetSet:
                return small ? SheetSetSmall : SheetSet;
            case IconKind.Align:
                return small ? AlignSmall : Align;
            case IconKind.AreaExposure:
                return small ? AreaExposureSmall : AreaExposure;
            case IconKind.PlumbingIso:
                return small ? PlumbingIsoSmall : PlumbingIso;
            case IconKind.DoubleLineDuct:
                return small ? DoubleLineDuctSmall : DoubleLineDuct;
            // A page beside a table with an accent heading band.
            case IconKind.RoomSchedule:
                return small ? RoomScheduleSmall : RoomSchedule;
            // A rounded tag with an accent plus badge.
            case IconKind.AddCfm:
                return small ? AddCfmSmall : AddCfm;
            // An open folder with an accent arrow leaving it.
            case IconKind.OpenDrawingFolder:
                return small ? OpenDrawingFolderSmall : OpenDrawingFolder;
            // A settings page: three sliders, each with its knob.
            case IconKind.Settings:
                // Settings has only one array, so the small flag is ignored and 16px bitmaps scale
                // down the detailed art.
                return Settings;
            default:
                // An empty array makes Icons.Draw emit only its transparent 32x32 backing, so an
                // unmapped kind renders blank instead of throwing.
                return new string[0];
        }
    }

    /// <summary>
    /// The badge's knock outline is 3 wide and centred on the badge edge, so it reaches 1.5 units
    /// outside the edge. After the accent fill covers the inner half, a 1.5-unit knock-coloured gap
    /// is left between the badge and the sheet lines.
    /// </summary>
    private static string[] NumberSheets => new[]
    {
        "p|0|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
        "i|2|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
        "i|1|M7 8.5 L15 8.5",
        "i|1|M7 12.5 L12 12.5",
        "i|1|M7 16.5 L11 16.5",
        "k|3|M16 12 H24 A1 1 0 0 1 25 13 V19 A1 1 0 0 1 24 20 H16 A1 1 0 0 1 15 19 V13 A1 1 0 0 1 16 12 Z",
        "a|0|M16 12 H24 A1 1 0 0 1 25 13 V19 A1 1 0 0 1 24 20 H16 A1 1 0 0 1 15 19 V13 A1 1 0 0 1 16 12 Z",
    };

    /// <summary>
    /// Bitmap scales by size/32, so at 16px a width-2 line comes out 2 × 0.5 = 1 pixel wide. The
    /// third text line is dropped to keep the small sheet uncluttered.
    /// </summary>
    private static string[] NumberSheetsSmall => new[]
    {
        "p|0|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
        "i|2|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
        "i|2|M7 8 L15 8",
        "i|2|M7 12 L12 12",
        "k|3|M16 12 H24 A1 1 0 0 1 25 13 V19 A1 1 0 0 1 24 20 H16 A1 1 0 0 1 15 19 V13 A1 1 0 0 1 16 12 Z",
        "a|0|M16 12 H24 A1 1 0 0 1 25 13 V19 A1 1 0 0 1 24 20 H16 A1 1 0 0 1 15 19 V13 A1 1 0 0 1 16 12 Z",
    };

    /// <summary>
    /// The arrow arc is stroked as knock at width 8 and then as accent at width 3. This leaves (8 −
    /// 3) / 2 = 2.5 units of knock on each side, which separates the arrow from the sheet outline
    /// it crosses.
    /// </summary>
    private static string[] UndoNumberSheets => new[]
    {
        "p|0|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
        "i|2|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
        "i|1|M7 8.5 L15 8.5",
        "i|1|M7 12.5 L12 12.5",
        "k|8|M23.042 16.091 A6 6 0 1 0 27.909 20.958",
        "a|3|M23.042 16.091 A6 6 0 1 0 27.909 20.958",
        "k|3|M31.909 20.158 L26.109 16.558 L26.109 23.758 Z",
        "a|0|M31.909 20.158 L26.109 16.558 L26.109 23.758 Z",
    };

    private static string[] UndoNumberSheetsSmall => new[]
    {
        "p|0|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
        "i|2|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
        "i|2|M7 8 L15 8",
        "k|8|M23.042 16.091 A6 6 0 1 0 27.909 20.958",
        "a|3|M23.042 16.091 A6 6 0 1 0 27.909 20.958",
        "k|3|M31.909 20.158 L26.109 16.558 L26.109 23.758 Z",
        "a|0|M31.909 20.158 L26.109 16.558 L26.109 23.758 Z",
    };

    /// <summary>
    /// The back sheet comes first, so the front sheet's paper fill hides the part of the back
    /// outline behind it. The two knock lines come after the accent badge, so they show as
    /// knock-coloured lines cut into the badge.
    /// </summary>
    private static string[] BatchPageSetup => new[]
    {
        "p|0|M5 3 H19 A2 2 0 0 1 21 5 V15 A2 2 0 0 1 19 17 H5 A2 2 0 0 1 3 15 V5 A2 2 0 0 1 5 3 Z",
        "i|2|M5 3 H19 A2 2 0 0 1 21 5 V15 A2 2 0 0 1 19 17 H5 A2 2 0 0 1 3 15 V5 A2 2 0 0 1 5 3 Z",
        "p|0|M9 7 H23 A2 2 0 0 1 25 9 V19 A2 2 0 0 1 23 21 H9 A2 2 0 0 1 7 19 V9 A2 2 0 0 1 9 7 Z",
        "i|2|M9 7 H23 A2 2 0 0 1 25 9 V19 A2 2 0 0 1 23 21 H9 A2 2 0 0 1 7 19 V9 A2 2 0 0 1 9 7 Z",
        "i|1|M10 11.5 L18 11.5",
        "i|1|M10 14.5 L15 14.5",
        "k|3|M18.5 17 H27.5 A1.5 1.5 0 0 1 29 18.5 V26.5 A1.5 1.5 0 0 1 27.5 28 H18.5 A1.5 1.5 0 0 1 17 26.5 V18.5 A1.5 1.5 0 0 1 18.5 17 Z",
        "a|0|M18.5 17 H27.5 A1.5 1.5 0 0 1 29 18.5 V26.5 A1.5 1.5 0 0 1 27.5 28 H18.5 A1.5 1.5 0 0 1 17 26.5 V18.5 A1.5 1.5 0 0 1 18.5 17 Z",
        "k|2|M20 20.5 L26 20.5",
        "k|2|M20 24 L24 24",
    };

    private static string[] BatchPageSetupSmall => new[]
    {
        "p|0|M5 3 H19 A2 2 0 0 1 21 5 V15 A2 2 0 0 1 19 17 H5 A2 2 0 0 1 3 15 V5 A2 2 0 0 1 5 3 Z",
        "i|2|M5 3 H19 A2 2 0 0 1 21 5 V15 A2 2 0 0 1 19 17 H5 A2 2 0 0 1 3 15 V5 A2 2 0 0 1 5 3 Z",
        "p|0|M9 7 H23 A2 2 0 0 1 25 9 V19 A2 2 0 0 1 23 21 H9 A2 2 0 0 1 7 19 V9 A2 2 0 0 1 9 7 Z",
        "i|2|M9 7 H23 A2 2 0 0 1 25 9 V19 A2 2 0 0 1 23 21 H9 A2 2 0 0 1 7 19 V9 A2 2 0 0 1 9 7 Z",
        "k|3|M18.5 17 H27.5 A1.5 1.5 0 0 1 29 18.5 V26.5 A1.5 1.5 0 0 1 27.5 28 H18.5 A1.5 1.5 0 0 1 17 26.5 V18.5 A1.5 1.5 0 0 1 18.5 17 Z",
        "a|0|M18.5 17 H27.5 A1.5 1.5 0 0 1 29 18.5 V26.5 A1.5 1.5 0 0 1 27.5 28 H18.5 A1.5 1.5 0 0 1 17 26.5 V18.5 A1.5 1.5 0 0 1 18.5 17 Z",
        "k|2|M20 20.5 L26 20.5",
    };

    /// <summary>
    /// The badge is a full circle built from two half arcs from (16,23) to (30,23), which puts its
    /// centre at (23,23) with radius 7. The knock plus reaches ±4 from that centre, well inside the
    /// badge.
    /// </summary>
    private static string[] SheetSet => new[]
    {
        "p|0|M5 3 H15 A2 2 0 0 1 17 5 V13 A2 2 0 0 1 15 15 H5 A2 2 0 0 1 3 13 V5 A2 2 0 0 1 5 3 Z",
        "i|2|M5 3 H15 A2 2 0 0 1 17 5 V13 A2 2 0 0 1 15 15 H5 A2 2 0 0 1 3 13 V5 A2 2 0 0 1 5 3 Z",
        "p|0|M8 6 H18 A2 2 0 0 1 20 8 V16 A2 2 0 0 1 18 18 H8 A2 2 0 0 1 6 16 V8 A2 2 0 0 1 8 6 Z",
        "i|2|M8 6 H18 A2 2 0 0 1 20 8 V16 A2 2 0 0 1 18 18 H8 A2 2 0 0 1 6 16 V8 A2 2 0 0 1 8 6 Z",
        "p|0|M11 9 H21 A2 2 0 0 1 23 11 V19 A2 2 0 0 1 21 21 H11 A2 2 0 0 1 9 19 V11 A2 2 0 0 1 11 9 Z",
        "i|2|M11 9 H21 A2 2 0 0 1 23 11 V19 A2 2 0 0 1 21 21 H11 A2 2 0 0 1 9 19 V11 A2 2 0 0 1 11 9 Z",
        "i|1|M12 13.5 L19 13.5",
        "i|1|M12 16.5 L16 16.5",
        "k|3|M16 23 A7 7 0 1 1 30 23 A7 7 0 1 1 16 23 Z",
        "a|0|M16 23 A7 7 0 1 1 30 23 A7 7 0 1 1 16 23 Z",
        "k|2|M23 19 L23 27",
        "k|2|M19 23 L27 23",
    };

    /// <summary>
    /// Only the text lines are dropped at 16px, and the badge and plus keep their 32px geometry.
    /// </summary>
    private static string[] SheetSetSmall => new[]
    {
        "p|0|M5 3 H15 A2 2 0 0 1 17 5 V13 A2 2 0 0 1 15 15 H5 A2 2 0 0 1 3 13 V5 A2 2 0 0 1 5 3 Z",
        "i|2|M5 3 H15 A2 2 0 0 1 17 5 V13 A2 2 0 0 1 15 15 H5 A2 2 0 0 1 3 13 V5 A2 2 0 0 1 5 3 Z",
        "p|0|M8 6 H18 A2 2 0 0 1 20 8 V16 A2 2 0 0 1 18 18 H8 A2 2 0 0 1 6 16 V8 A2 2 0 0 1 8 6 Z",
        "i|2|M8 6 H18 A2 2 0 0 1 20 8 V16 A2 2 0 0 1 18 18 H8 A2 2 0 0 1 6 16 V8 A2 2 0 0 1 8 6 Z",
        "p|0|M11 9 H21 A2 2 0 0 1 23 11 V19 A2 2 0 0 1 21 21 H11 A2 2 0 0 1 9 19 V11 A2 2 0 0 1 11 9 Z",
        "i|2|M11 9 H21 A2 2 0 0 1 23 11 V19 A2 2 0 0 1 21 21 H11 A2 2 0 0 1 9 19 V11 A2 2 0 0 1 11 9 Z",
        "k|3|M16 23 A7 7 0 1 1 30 23 A7 7 0 1 1 16 23 Z",
        "a|0|M16 23 A7 7 0 1 1 30 23 A7 7 0 1 1 16 23 Z",
        "k|2|M23 19 L23 27",
        "k|2|M19 23 L27 23",
    };

    /// <summary>
    /// The guide bar at x=5 is drawn after both boxes and sits on the top box's left edge, which is
    /// also at x=5. Its knock width of 5 under the accent width of 3 leaves a 1-unit halo on each
    /// side. The arrow on y=23 pushes the lower box toward the bar.
    /// </summary>
    private static string[] Align => new[]
    {
        "p|0|M7 5 H25 A2 2 0 0 1 27 7 V11 A2 2 0 0 1 25 13 H7 A2 2 0 0 1 5 11 V7 A2 2 0 0 1 7 5 Z",
        "i|2|M7 5 H25 A2 2 0 0 1 27 7 V11 A2 2 0 0 1 25 13 H7 A2 2 0 0 1 5 11 V7 A2 2 0 0 1 7 5 Z",
        "p|0|M15 19 H25 A2 2 0 0 1 27 21 V25 A2 2 0 0 1 25 27 H15 A2 2 0 0 1 13 25 V21 A2 2 0 0 1 15 19 Z",
        "i|2|M15 19 H25 A2 2 0 0 1 27 21 V25 A2 2 0 0 1 25 27 H15 A2 2 0 0 1 13 25 V21 A2 2 0 0 1 15 19 Z",
        "i|1|M9 9.5 L21 9.5",
        "i|1|M17 23.5 L23 23.5",
        "k|5|M5 2 L5 30",
        "a|3|M5 2 L5 30",
        "a|2|M11 23 L8 23",
        "a|0|M6 23 L9 20 L9 26 Z",
    };

    private static string[] AlignSmall => new[]
    {
        "p|0|M7 5 H25 A2 2 0 0 1 27 7 V11 A2 2 0 0 1 25 13 H7 A2 2 0 0 1 5 11 V7 A2 2 0 0 1 7 5 Z",
        "i|2|M7 5 H25 A2 2 0 0 1 27 7 V11 A2 2 0 0 1 25 13 H7 A2 2 0 0 1 5 11 V7 A2 2 0 0 1 7 5 Z",
        "p|0|M15 19 H25 A2 2 0 0 1 27 21 V25 A2 2 0 0 1 25 27 H15 A2 2 0 0 1 13 25 V21 A2 2 0 0 1 15 19 Z",
        "i|2|M15 19 H25 A2 2 0 0 1 27 21 V25 A2 2 0 0 1 25 27 H15 A2 2 0 0 1 13 25 V21 A2 2 0 0 1 15 19 Z",
        "k|5|M5 2 L5 30",
        "a|3|M5 2 L5 30",
        "a|2|M11 23 L8 23",
        "a|0|M6 23 L9 20 L9 26 Z",
    };

    /// <summary>
    /// The open L-shaped accent corner runs from (4,28) up to (4,4) and across to (28,4), clear of
    /// the box that starts at 8. Its knock underlay keeps the two-unit halo consistent with the
    /// other icons.
    /// </summary>
    private static string[] AreaExposure => new[]
    {
        "p|0|M10 8 H25 A2 2 0 0 1 27 10 V25 A2 2 0 0 1 25 27 H10 A2 2 0 0 1 8 25 V10 A2 2 0 0 1 10 8 Z",
        "i|2|M10 8 H25 A2 2 0 0 1 27 10 V25 A2 2 0 0 1 25 27 H10 A2 2 0 0 1 8 25 V10 A2 2 0 0 1 10 8 Z",
        "i|1|M12 20.5 L18 20.5",
        "i|1|M12 23.5 L16 23.5",
        "k|5|M4 28 L4 4 L28 4",
        "a|3|M4 28 L4 4 L28 4",
    };

    private static string[] AreaExposureSmall => new[]
    {
        "p|0|M10 8 H25 A2 2 0 0 1 27 10 V25 A2 2 0 0 1 25 27 H10 A2 2 0 0 1 8 25 V10 A2 2 0 0 1 10 8 Z",
        "i|2|M10 8 H25 A2 2 0 0 1 27 10 V25 A2 2 0 0 1 25 27 H10 A2 2 0 0 1 8 25 V10 A2 2 0 0 1 10 8 Z",
        "k|5|M4 28 L4 4 L28 4",
        "a|3|M4 28 L4 4 L28 4",
    };

    /// <summary>
    /// There are no paper rows, so the pipe lines sit directly on the transparent backing. Only the
    /// valve box gets a knock outline, drawn just before its accent fill.
    /// </summary>
    private static string[] PlumbingIso => new[]
    {
        "i|2|M4 27 L22 16.5",
        "i|2|M11 23 L17 26.5",
        "a|3|M22 16.5 L22 9",
        "k|3|M19 3 H25 A1 1 0 0 1 26 4 V8 A1 1 0 0 1 25 9 H19 A1 1 0 0 1 18 8 V4 A1 1 0 0 1 19 3 Z",
        "a|0|M19 3 H25 A1 1 0 0 1 26 4 V8 A1 1 0 0 1 25 9 H19 A1 1 0 0 1 18 8 V4 A1 1 0 0 1 19 3 Z",
    };

    /// <summary>
    /// The branch pipe is dropped, and the main run thickens from 2 to 3 so it still reads at half
    /// scale.
    /// </summary>
    private static string[] PlumbingIsoSmall => new[]
    {
        "i|3|M4 27 L22 16.5",
        "a|3|M22 16.5 L22 9",
        "k|3|M19 3 H25 A1 1 0 0 1 26 4 V8 A1 1 0 0 1 25 9 H19 A1 1 0 0 1 18 8 V4 A1 1 0 0 1 19 3 Z",
        "a|0|M19 3 H25 A1 1 0 0 1 26 4 V8 A1 1 0 0 1 25 9 H19 A1 1 0 0 1 18 8 V4 A1 1 0 0 1 19 3 Z",
    };

    /// <summary>
    /// All three bends share the centre (14,18). The outer wall has radius 10, the inner wall
    /// radius 2, and the accent centreline radius 6, which is midway between them, just as y=24
    /// sits midway between the walls at y=20 and y=28. The short stroke at x=3 closes the duct's
    /// open end.
    /// </summary>
    private static string[] DoubleLineDuct => new[]
    {
        "i|2|M3 28 L14 28 M14 28 A10 10 0 0 0 24 18 M24 18 L24 3",
        "i|2|M3 20 L14 20 M14 20 A2 2 0 0 0 16 18 M16 18 L16 3",
        "i|2|M3 20 L3 28",
        "a|1.5|M3 24 L14 24 M14 24 A6 6 0 0 0 20 18 M20 18 L20 3",
    };

    /// <summary>
    /// The accent centreline thickens from 1.5 to 2 because it is the only interior detail kept at
    /// 16px.
    /// </summary>
    private static string[] DoubleLineDuctSmall => new[]
    {
        "i|2|M3 28 L14 28 M14 28 A10 10 0 0 0 24 18 M24 18 L24 3",
        "i|2|M3 20 L14 20 M14 20 A2 2 0 0 0 16 18 M16 18 L16 3",
        "a|2|M3 24 L14 24 M14 24 A6 6 0 0 0 20 18 M20 18 L20 3",
    };

    /// <summary>
    /// The table is painted in this order: knock halo, paper, accent header band, ink outline, then
    /// the dividers. The outline covers the band's edges. The band spans y 12 to 17.5, and the row
    /// line at 22.75 is midway between 17.5 and the bottom edge at 28.
    /// </summary>
    private static string[] RoomSchedule => new[]
    {
        "p|0|M6 4 H16 A2 2 0 0 1 18 6 V16 A2 2 0 0 1 16 18 H6 A2 2 0 0 1 4 16 V6 A2 2 0 0 1 6 4 Z",
        "i|2|M6 4 H16 A2 2 0 0 1 18 6 V16 A2 2 0 0 1 16 18 H6 A2 2 0 0 1 4 16 V6 A2 2 0 0 1 6 4 Z",
        "k|3|M14 12 H26 A2 2 0 0 1 28 14 V26 A2 2 0 0 1 26 28 H14 A2 2 0 0 1 12 26 V14 A2 2 0 0 1 14 12 Z",
        "p|0|M14 12 H26 A2 2 0 0 1 28 14 V26 A2 2 0 0 1 26 28 H14 A2 2 0 0 1 12 26 V14 A2 2 0 0 1 14 12 Z",
        "a|0|M14 12 H26 A2 2 0 0 1 28 14 V15.5 A2 2 0 0 1 26 17.5 H14 A2 2 0 0 1 12 15.5 V14 A2 2 0 0 1 14 12 Z",
        "i|2|M14 12 H26 A2 2 0 0 1 28 14 V26 A2 2 0 0 1 26 28 H14 A2 2 0 0 1 12 26 V14 A2 2 0 0 1 14 12 Z",
        "i|2|M19 17.5 L19 28",
        "i|1.5|M12 22.75 L28 22.75",
    };

    /// <summary>
    /// Only the row divider is dropped, and the header band and column line remain.
    /// </summary>
    private static string[] RoomScheduleSmall => new[]
    {
        "p|0|M6 4 H16 A2 2 0 0 1 18 6 V16 A2 2 0 0 1 16 18 H6 A2 2 0 0 1 4 16 V6 A2 2 0 0 1 6 4 Z",
        "i|2|M6 4 H16 A2 2 0 0 1 18 6 V16 A2 2 0 0 1 16 18 H6 A2 2 0 0 1 4 16 V6 A2 2 0 0 1 6 4 Z",
        "k|3|M14 12 H26 A2 2 0 0 1 28 14 V26 A2 2 0 0 1 26 28 H14 A2 2 0 0 1 12 26 V14 A2 2 0 0 1 14 12 Z",
        "p|0|M14 12 H26 A2 2 0 0 1 28 14 V26 A2 2 0 0 1 26 28 H14 A2 2 0 0 1 12 26 V14 A2 2 0 0 1 14 12 Z",
        "a|0|M14 12 H26 A2 2 0 0 1 28 14 V15.5 A2 2 0 0 1 26 17.5 H14 A2 2 0 0 1 12 15.5 V14 A2 2 0 0 1 14 12 Z",
        "i|2|M14 12 H26 A2 2 0 0 1 28 14 V26 A2 2 0 0 1 26 28 H14 A2 2 0 0 1 12 26 V14 A2 2 0 0 1 14 12 Z",
        "i|2|M19 17.5 L19 28",
    };

    /// <summary>
    /// The tag is a stadium: straight edges from x=8 to x=18 at y=4 and y=16, joined by radius-6
    /// arcs. Its plus badge uses the same geometry as the SheetSet badge.
    /// </summary>
    private static string[] AddCfm => new[]
    {
        "p|0|M8 16 L18 16 A6 6 0 0 0 18 4 L8 4 A6 6 0 0 0 8 16 Z",
        "i|2|M8 16 L18 16 A6 6 0 0 0 18 4 L8 4 A6 6 0 0 0 8 16 Z",
        "i|1|M7.5 7 L7.5 13",
        "i|1|M12 10.5 L19 10.5",
        "k|3|M16 23 A7 7 0 1 1 30 23 A7 7 0 1 1 16 23 Z",
        "a|0|M16 23 A7 7 0 1 1 30 23 A7 7 0 1 1 16 23 Z",
        "k|2|M23 19 L23 27",
        "k|2|M19 23 L27 23",
    };

    private static string[] AddCfmSmall => new[]
    {
        "p|0|M8 16 L18 16 A6 6 0 0 0 18 4 L8 4 A6 6 0 0 0 8 16 Z",
        "i|2|M8 16 L18 16 A6 6 0 0 0 18 4 L8 4 A6 6 0 0 0 8 16 Z",
        "k|3|M16 23 A7 7 0 1 1 30 23 A7 7 0 1 1 16 23 Z",
        "a|0|M16 23 A7 7 0 1 1 30 23 A7 7 0 1 1 16 23 Z",
        "k|2|M23 19 L23 27",
        "k|2|M19 23 L27 23",
    };

    /// <summary>
    /// The band fill covers only the tab strip above y=8. It is drawn after the paper fill and
    /// before the outline, so the ink border stays on top. The arrow shaft has a width-8 knock
    /// under width-4 accent, giving a 2-unit halo, and the arrowhead triangle gets its own width-3
    /// knock.
    /// </summary>
    private static string[] OpenDrawingFolder => new[]
    {
        "p|0|M3 5 L11 5 L14 8 L25 8 L25 21 L3 21 Z",
        "b|0|M3 5 L11 5 L14 8 L3 8 Z",
        "i|2|M3 5 L11 5 L14 8 L25 8 L25 21 L3 21 Z",
        "i|1|M4 8.5 L24 8.5",
        "k|8|M17 29 L26 20",
        "k|3|M29 17 L20 17 L29 26 Z",
        "a|4|M17 29 L26 20",
        "a|0|M29 17 L20 17 L29 26 Z",
    };

    private static string[] OpenDrawingFolderSmall => new[]
    {
        "p|0|M3 5 L11 5 L14 8 L25 8 L25 21 L3 21 Z",
        "b|0|M3 5 L11 5 L14 8 L3 8 Z",
        "i|2|M3 5 L11 5 L14 8 L25 8 L25 21 L3 21 Z",
        "k|8|M17 29 L26 20",
        "k|3|M29 17 L20 17 L29 26 Z",
        "a|4|M17 29 L26 20",
        "a|0|M29 17 L20 17 L29 26 Z",
    };

    /// <summary>
    /// These knock rows are fills, not strokes. Each knob has a radius-5 knock disc under a
    /// radius-4 accent disc, so a 1-unit knock ring cuts the track line around the knob. The knobs
    /// sit at x 11, 21 and 15 on the three tracks.
    /// </summary>
    private static string[] Settings => new[]
    {
        "i|2|M3 7 L29 7",
        "k|0|M6 7 A5 5 0 1 1 16 7 A5 5 0 1 1 6 7 Z",
        "a|0|M7 7 A4 4 0 1 1 15 7 A4 4 0 1 1 7 7 Z",
        "i|2|M3 17 L29 17",
        "k|0|M16 17 A5 5 0 1 1 26 17 A5 5 0 1 1 16 17 Z",
        "a|0|M17 17 A4 4 0 1 1 25 17 A4 4 0 1 1 17 17 Z",
        "i|2|M3 27 L29 27",
        "k|0|M10 27 A5 5 0 1 1 20 27 A5 5 0 1 1 10 27 Z",
        "a|0|M11 27 A4 4 0 1 1 19 27 A4 4 0 1 1 11 27 Z",
    };
}
