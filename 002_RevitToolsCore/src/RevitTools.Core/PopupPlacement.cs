namespace RevitTools.Core;

/// <summary>
/// A rectangle in physical pixels, given by its left, top, right and bottom edges.
/// </summary>
public readonly struct PixelRect
{
    public PixelRect(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public int Left { get; }
    public int Top { get; }
    public int Right { get; }
    public int Bottom { get; }
}

/// <summary>
/// Where a window opens relative to its owner window and the screen's work area.
/// </summary>
public static class PopupPlacement
{
    /// <summary>Gap between the top edge of the owner window and a window
    /// placed by <see cref="Place"/>.</summary>
    public const double TopOffset = 72d;

    /// <summary>
    /// Where a window of the given size goes in DIPs: centred on the open
    /// Revit window, TopOffset below its top edge, the whole window inside
    /// the screen's work area.
    /// </summary>
    public static (double Left, double Top) Place(PixelRect owner, double ownerDpiScale, PixelRect workArea, double popupWidth, double popupHeight)
    {
        // Negative sizes count as zero, and a bad scale falls back to 1 through Scale.
        double scale = Scale(ownerDpiScale), width = System.Math.Max(0d, popupWidth), height = System.Math.Max(0d, popupHeight);
        // Physical pixels divided by the scale give DIPs; at scale 1.5, 1920 px is 1280 DIPs.
        double Dip(int px) => px / scale;

        // Centred across the owner: owner 0 to 1200 DIPs and width 400 gives left 400.
        double left = Dip(owner.Left) + (Dip(owner.Right) - Dip(owner.Left) - width) / 2d;
        double top = Dip(owner.Top) + TopOffset;

        // Here right and bottom hold the work area's left and top edges.
        double right = Dip(workArea.Left), bottom = Dip(workArea.Top), screenRight = Dip(workArea.Right), screenBottom = Dip(workArea.Bottom);
        // Min is applied before Max, so a window wider than the work area keeps its left edge on
        // screen and runs past the right.
        left = System.Math.Max(right, System.Math.Min(left, screenRight - width));
        // Same order for the top: a window taller than the work area keeps its top edge visible.
        top = System.Math.Max(bottom, System.Math.Min(top, screenBottom - height));
        return (left, top);
    }

    /// <summary>
    /// Where a window goes when the position asked for would put it across
    /// the centre line of the Revit window.
    ///
    /// A window that does not cross the centre line stays where it is.
    /// Otherwise a window whose own centre lies at or right of the centre line
    /// is aligned to Revit's right edge, and one whose centre lies left of it
    /// to Revit's left edge; the result is kept inside the work area.
    ///
    /// <paramref name="left"/> and <paramref name="width"/> are in DIPs.
    /// </summary>
    public static (double Left, double Top) StepAside(PixelRect owner, double ownerDpiScale, PixelRect workArea, double left, double top, double width, double height)
    {
        double scale = Scale(ownerDpiScale), popupWidth = System.Math.Max(0d, width), popupHeight = System.Math.Max(0d, height);
        double Dip(int px) => px / scale;

        double revitLeft = Dip(owner.Left), revitRight = Dip(owner.Right);
        double screenLeft = Dip(workArea.Left), screenTop = Dip(workArea.Top), screenRight = Dip(workArea.Right), screenBottom = Dip(workArea.Bottom);
        double revitCenter = (revitLeft + revitRight) / 2d;

        // A window that only touches the centre line does not cross it, and is returned unchanged,
        // without being clamped to the work area.
        if (left >= revitCenter || left + popupWidth <= revitCenter)
            return (left, top);

        // The right-hand position uses whichever of Revit's and the screen's right edges lies
        // further left.
        double stepLeft = left + popupWidth / 2d >= revitCenter
            ? System.Math.Min(revitRight, screenRight) - popupWidth
            : System.Math.Max(revitLeft, screenLeft);
        // Clamped like Place; when the window is wider than the work area, its left edge wins.
        stepLeft = System.Math.Max(screenLeft, System.Math.Min(stepLeft, screenRight - popupWidth));
        double stepTop = System.Math.Max(screenTop, System.Math.Min(top, screenBottom - popupHeight));
        return (stepLeft, stepTop);
    }

    /// <summary>
    /// What share of the Revit window's width a window at the given position
    /// covers from its left edge or from its right edge.
    ///
    /// Only a window that reaches Revit's left edge and stays short of a
    /// quarter past the centre counts on the left; only one that reaches
    /// Revit's right edge and starts past a quarter before the centre counts
    /// on the right. Anything else gives zero on both sides.
    /// </summary>
    public static (double Left, double Right) CoveredShares(PixelRect owner, double ownerDpiScale, double left, double width)
    {
        double scale = Scale(ownerDpiScale);
        double revitLeft = owner.Left / scale, revitRight = owner.Right / scale;
        double revitWidth = revitRight - revitLeft;
        // A zero or negative width would divide by zero below.
        if (revitWidth <= 0d || width <= 0d)
            return (0d, 0d);

        double right = left + width;
        if (right <= revitLeft || left >= revitRight)
            return (0d, 0d);

        double revitCenter = (revitLeft + revitRight) / 2d;
        // One DIP of slack absorbs rounding at the edge. Revit 0 to 1000 and a window 0 to 600:
        // 600 < 750, so the left share is 0.6.
        if (left <= revitLeft + 1d && right < revitCenter + revitWidth / 4d)
            return (System.Math.Min(1d, (right - revitLeft) / revitWidth), 0d);
        // The mirror test: the window must start past the point a quarter width before the centre.
        if (right >= revitRight - 1d && left > revitCenter - revitWidth / 4d)
            return (0d, System.Math.Min(1d, (revitRight - left) / revitWidth));

        return (0d, 0d);
    }

    /// <summary>The scale to use: 1 when the given one is not positive, NaN or infinite.</summary>
    internal static double Scale(double value) => value <= 0d || double.IsNaN(value) || double.IsInfinity(value) ? 1d : value;
}
