using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalveRix.Ui.Hosting;
using ZalveRix.Ui.Licensing;

namespace ZalveRix.Ui.Windows;

// Icons turns the token art in IconArt into native WPF vector art and bitmaps.
// Token ids map to tone-specific frozen brushes, so the two tones are distinct
// signs rather than a post-hoc recolour.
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

    // A crisp DrawingImage for the ribbon.
    public static ImageSource Vector(IconKind kind)
    {
        return Vector(kind, Theme.IconTone);
    }

    // The same sign in a chosen tone.
    public static ImageSource Vector(IconKind kind, IconTone tone)
    {
        // Always uses the 32px art. The image takes its size from the drawing's bounds, which the
        // transparent backing fixes at 32x32.
        DrawingImage image = new DrawingImage(Draw(kind, tone, false));
        image.Freeze();
        return image;
    }

    // A frozen bitmap of the given pixel size; 16px and below use the small art.
    public static BitmapSource Bitmap(IconKind kind, int size)
    {
        // Always uses the light tone, not Theme.IconTone as Vector(kind) does.
        return Bitmap(kind, size, IconTone.OnLight);
    }

    public static BitmapSource Bitmap(IconKind kind, int size, IconTone tone)
    {
        int pixel = size;
        // Scales the 32-unit art to the pixel size; for example, 24 gives 0.75. Sizes of 16 and
        // below also switch to the small art.
        double scale = pixel / 32.0;
        DrawingVisual visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.PushTransform(new ScaleTransform(scale, scale));
            context.DrawDrawing(Draw(kind, tone, size <= 16));
            context.Pop();
        }

        // At 96 dpi one device-independent unit is one pixel, so the bitmap is exactly size by
        // size. size must be at least 1.
        RenderTargetBitmap bitmap = new RenderTargetBitmap(pixel, pixel, 96.0, 96.0, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    // Builds a DrawingGroup in the 32x32 viewBox from the token data. No transform
    // is baked in: Bitmap applies one scale, the ribbon's DrawingImage shows it 1:1.
    private static Drawing Draw(IconKind kind, IconTone tone, bool small)
    {
        bool dark = tone == IconTone.OnDark;
        // The license picture comes from the shared ProductIcon.
        if (kind == IconKind.License)
        {
            // The licence art bypasses IconArt, and the tone reaches it only as the dark flag.
            return ProductIcon.Scaled(small, dark, 32.0);
        }
        DrawingGroup group = new DrawingGroup();
        using (DrawingContext context = group.Open())
        {
            // Explicit transparent backing fills the whole 32px canvas, so every
            // icon measures the full 32x32 box.
            context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 32, 32));
            string[] rawParts = IconArt.Parts(kind, small);

            foreach (string part in rawParts)
            {
                // The limit of 3 keeps everything after the second '|' as path data. A row with
                // fewer than three fields, or with a width that does not parse, throws.
                string[] fields = part.Split(new char[] { '|' }, 3);
                // Colour tokens: a accent, t tint, k knock, p paper, b band,
                // anything else ink. A width of 0 fills, any other width strokes.
                Brush fill = fields[0] == "a" ? (dark ? AccentDark : AccentLight)
                    : fields[0] == "t" ? (dark ? TintDark : TintLight)
                    : fields[0] == "k" ? (dark ? KnockDark : KnockLight)
                    : fields[0] == "p" ? (dark ? PaperDark : PaperLight)
                    : fields[0] == "b" ? (dark ? BandDark : BandLight)
                    : (dark ? InkDark : InkLight);
                // Invariant culture, so widths such as 1.5 parse the same under a comma-decimal
                // locale.
                double width = double.Parse(fields[1], CultureInfo.InvariantCulture);
                Geometry geometry = Geometry.Parse(fields[2]);
                // Zero or negative widths both fill.
                if (width <= 0)
                {
                    context.DrawGeometry(fill, null, geometry);
                }
                else
                {
                    context.DrawGeometry(null, Pen(fill, width), geometry);
                }
            }
        }
        // Frozen, so the drawing can be shared and used off the thread that created it.
        group.Freeze();
        return group;
    }

    private static Pen Pen(Brush brush, double width)
    {
        Pen pen = new Pen(brush, width);
        pen.StartLineCap = PenLineCap.Round;
        pen.EndLineCap = PenLineCap.Round;
        pen.LineJoin = PenLineJoin.Round;
        pen.Freeze();
        return pen;
    }
}
