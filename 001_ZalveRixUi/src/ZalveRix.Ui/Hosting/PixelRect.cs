/*
 * Holds a rectangle in device pixels as four integer edges, set once by the constructor and
 * read-only after that.
 */
namespace ZalveRix.Ui.Hosting;

/// <summary>
/// A rectangle in device pixels.
/// </summary>
public readonly struct PixelRect
{
    /// <summary>
    /// Edges are stored exactly as passed, with no ordering check between left and right or top and
    /// bottom.
    /// </summary>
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
