namespace ZalveRix.Ui.Hosting;

/// <summary>
/// How far a glyph whose drawn extent is known has to move so that that extent lands in the middle of the
/// box that shows it. The caller adds the two results to the glyph's own offset.
/// </summary>
public static class GlyphCentering
{
    /// <summary>(x, y) that move the centre of the ink onto the centre of the box.</summary>
    public static (double X, double Y) Offset(double inkX, double inkY, double inkWidth, double inkHeight,
                                              double boxWidth, double boxHeight)
        => (boxWidth / 2 - (inkX + inkWidth / 2), boxHeight / 2 - (inkY + inkHeight / 2));
}
