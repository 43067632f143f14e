using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitTools.Ui.Windows;

// Icons turns the token art below into native WPF vector art and bitmaps, as ZalveRix.Ui's Icons does.
// Tokens: "kind|width|data" in a 32x32 viewBox; kind a accent, t tint, k knock, p paper, b band, anything
// else ink; a width of 0 fills, any other width strokes.
public static class Icons
{
    private static readonly Brush InkLight = Theme.Frozen(Color.FromRgb(15, 42, 46));
    private static readonly Brush AccentLight = Theme.Frozen(Color.FromRgb(31, 122, 108));
    private static readonly Brush TintLight = Theme.Frozen(Color.FromArgb(46, 31, 122, 108));
    private static readonly Brush InkDark = Theme.Frozen(Color.FromRgb(230, 244, 238));
    private static readonly Brush AccentDark = Theme.Frozen(Color.FromRgb(95, 211, 179));
    private static readonly Brush TintDark = Theme.Frozen(Color.FromArgb(66, 95, 211, 179));
    private static readonly Brush KnockLight = Theme.Frozen(Colors.White);
    private static readonly Brush KnockDark = Theme.Frozen(Color.FromRgb(15, 42, 46));
    private static readonly Brush PaperLight = Theme.Frozen(Colors.White);
    private static readonly Brush PaperDark = Theme.Frozen(Color.FromRgb(22, 56, 61));
    private static readonly Brush BandLight = Theme.Frozen(Color.FromRgb(179, 220, 203));
    private static readonly Brush BandDark = Theme.Frozen(Color.FromRgb(42, 107, 102));

    private const string Page = "M7 3 H25 A2 2 0 0 1 27 5 V27 A2 2 0 0 1 25 29 H7 A2 2 0 0 1 5 27 V5 A2 2 0 0 1 7 3 Z";
    private const string Badge = "M16 23 A7 7 0 1 1 30 23 A7 7 0 1 1 16 23 Z";

    // The sign in a chosen tone.
    public static ImageSource Vector(IconKind kind, IconTone tone)
    {
        DrawingImage image = new DrawingImage(Draw(kind, tone, false));
        image.Freeze();
        return image;
    }

    // A frozen bitmap of the given pixel size, for the ribbon; at 16px and below About uses the product's small glyph.
    public static BitmapSource Bitmap(IconKind kind, int size, IconTone tone)
    {
        double scale = size / 32.0;
        DrawingVisual visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.PushTransform(new ScaleTransform(scale, scale));
            context.DrawDrawing(Draw(kind, tone, size <= 16));
            context.Pop();
        }
        RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static Drawing Draw(IconKind kind, IconTone tone, bool small)
    {
        bool dark = tone == IconTone.OnDark;
        // The About picture is the product's own.
        if (kind == IconKind.About)
            return ProductIcon.Scaled(small, dark, 32.0);
        DrawingGroup group = new DrawingGroup();
        using (DrawingContext context = group.Open())
        {
            // Every icon measures the full 32x32 box.
            context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 32, 32));
            foreach (string part in Parts(kind))
            {
                string[] fields = part.Split(new[] { '|' }, 3);
                Brush fill = fields[0] == "a" ? (dark ? AccentDark : AccentLight)
                    : fields[0] == "t" ? (dark ? TintDark : TintLight)
                    : fields[0] == "k" ? (dark ? KnockDark : KnockLight)
                    : fields[0] == "p" ? (dark ? PaperDark : PaperLight)
                    : fields[0] == "b" ? (dark ? BandDark : BandLight)
                    : (dark ? InkDark : InkLight);
                double width = double.Parse(fields[1], CultureInfo.InvariantCulture);
                Geometry geometry = Geometry.Parse(fields[2]);
                if (width <= 0)
                    context.DrawGeometry(fill, null, geometry);
                else
                    context.DrawGeometry(null, Pen(fill, width), geometry);
            }
        }
        group.Freeze();
        return group;
    }

    private static string[] Parts(IconKind kind) => kind switch
    {
        // A device with a count badge.
        IconKind.DeviceCount => new[] { "p|0|M4 5 H20 V19 H4 Z", "i|2|M4 5 H20 V19 H4 Z", "i|1.5|M8 10 L16 10 M8 14 L13 14", "k|3|" + Badge, "a|0|" + Badge, "k|2|M21 21 L25 21 M21 25 L25 25" },
        // A schedule: a page with an accent heading band.
        IconKind.Takeoff => new[] { "p|0|" + Page, "a|0|M5 5 A2 2 0 0 1 7 3 H25 A2 2 0 0 1 27 5 V10 H5 Z", "i|2|" + Page, "i|1.5|M5 16.5 L27 16.5 M5 22.5 L27 22.5 M14 10 L14 29" },
        // A ceiling diffuser seen from below, with a plus badge.
        IconKind.DiffuserCount => new[] { "p|0|M3 3 H21 V21 H3 Z", "i|2|M3 3 H21 V21 H3 Z", "i|1.5|M7 7 H17 V17 H7 Z M3 3 L7 7 M21 3 L17 7 M3 21 L7 17", "k|3|" + Badge, "a|0|" + Badge, "k|2|M23 19 L23 27 M19 23 L27 23" },
        // Air from outside into a room.
        IconKind.OutsideAir => new[] { "p|0|M14 6 H28 V26 H14 Z", "i|2|M14 6 H28 V26 H14 Z", "k|6|M3 16 L17 16", "a|3|M3 16 L15 16", "a|0|M21 16 L14 10 L14 22 Z" },
        // A drop.
        IconKind.FixtureUnits => new[] { "t|0|M16 3 C16 3 7 14 7 20 A9 9 0 0 0 25 20 C25 14 16 3 16 3 Z", "a|2|M16 3 C16 3 7 14 7 20 A9 9 0 0 0 25 20 C25 14 16 3 16 3 Z", "i|1.5|M12 20 A4 4 0 0 0 16 24" },
        // A duct run with the measured line through it.
        IconKind.DuctCheck => new[] { "i|2|M3 28 L14 28 M14 28 A10 10 0 0 0 24 18 M24 18 L24 3", "i|2|M3 20 L14 20 M14 20 A2 2 0 0 0 16 18 M16 18 L16 3", "i|2|M3 20 L3 28", "a|1.5|M3 24 L14 24 M14 24 A6 6 0 0 0 20 18 M20 18 L20 3" },
        // A pipe that ends in nothing.
        IconKind.OpenEnds => new[] { "i|2|M3 12 L18 12 M3 20 L18 20", "i|2|M3 12 L3 20", "k|3|M19 16 A6 6 0 1 1 31 16 A6 6 0 1 1 19 16 Z", "a|2|M20 16 A5 5 0 1 1 30 16 A5 5 0 1 1 20 16 Z" },
        // A numbered sheet.
        IconKind.SheetCreator => new[] { "p|0|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z", "i|2|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z", "i|1|M7 8.5 L15 8.5 M7 12.5 L12 12.5 M7 16.5 L11 16.5", "k|3|" + Badge, "a|0|" + Badge, "k|2|M23 19 L23 27 M19 23 L27 23" },
        // A letter with the standard's underline.
        IconKind.StyleCleanup => new[] { "i|2.5|M6 24 L14 4 L22 24 M9 17 L19 17", "a|3|M4 28 L28 28" },
        // Two outlines lined up on one edge.
        IconKind.ViewportAlign => new[] { "p|0|M7 5 H25 V13 H7 Z", "i|2|M7 5 H25 V13 H7 Z", "p|0|M15 19 H27 V27 H15 Z", "i|2|M15 19 H27 V27 H15 Z", "k|5|M5 2 L5 30", "a|3|M5 2 L5 30", "a|2|M11 23 L8 23", "a|0|M6 23 L9 20 L9 26 Z" },
        // Code brackets.
        IconKind.Developer => new[] { "i|2.5|M11 7 L4 16 L11 25 M21 7 L28 16 L21 25", "a|2.5|M18 5 L14 27" },
        // Three sliders, each with its knob.
        IconKind.Settings => new[] { "i|2|M3 7 L29 7", "k|0|M6 7 A5 5 0 1 1 16 7 A5 5 0 1 1 6 7 Z", "a|0|M7 7 A4 4 0 1 1 15 7 A4 4 0 1 1 7 7 Z", "i|2|M3 17 L29 17", "k|0|M16 17 A5 5 0 1 1 26 17 A5 5 0 1 1 16 17 Z", "a|0|M17 17 A4 4 0 1 1 25 17 A4 4 0 1 1 17 17 Z", "i|2|M3 27 L29 27", "k|0|M10 27 A5 5 0 1 1 20 27 A5 5 0 1 1 10 27 Z", "a|0|M11 27 A4 4 0 1 1 19 27 A4 4 0 1 1 11 27 Z" },
        // A sheet with a view placed on it and one going on.
        IconKind.ViewPlacer => new[] { "p|0|M3 5 H29 V27 H3 Z", "i|2|M3 5 H29 V27 H3 Z", "i|1.5|M23 5 L23 27", "b|0|M6 8 H14 V15 H6 Z", "a|0|M8 18 H19 V24 H8 Z" },
        _ => new string[0],
    };

    private static Pen Pen(Brush brush, double width)
    {
        Pen pen = new Pen(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }
}
