/*
 * Feeds the core what the AutoCAD side reads off a drawing: loose schedule texts that gather into
 * rows and map tags to riser parts, and a drawn arc that becomes the corner between its ends.
 */
using System.Collections.Generic;
using ZalveRix.Core.Align;
using ZalveRix.Core.DuctLines;
using ZalveRix.Core.PlumbingIso;
using Xunit;

namespace ZalveRix.Core.Tests;

// What the AutoCAD side reads off a drawing, as the core takes it.
public class AutoCadReadTests
{
    [Fact]
    public void AFixtureScheduleDrawnAsTextsGivesEachTagItsType()
    {
        // The description sits 0.2 above its mark and is listed first, yet both must land in one
        // row with the mark first, in X order.
        var words = new List<ScheduleWord>
        {
            new(new Vec(0, 12), "MARK", 1), new(new Vec(5, 12), "DESCRIPTION", 1),
            new(new Vec(5, 10.2), "WATER CLOSET, FLOOR MOUNTED", 1), new(new Vec(0, 10), "WC-1", 1),
            new(new Vec(0, 8), "L-1", 1), new(new Vec(5, 8), "LAVATORY", 1),
            new(new Vec(0, 6), "X-9", 1), new(new Vec(5, 6), "SPECIAL", 1),
        };

        var rows = FixtureSchedule.RowsOf(words);
        var types = FixtureSchedule.Read(rows, out int own);

        Assert.Equal(4, rows.Count);
        Assert.Equal(new[] { "WC-1", "WATER CLOSET, FLOOR MOUNTED" }, rows[1]);
        Assert.Equal(2, own);
        Assert.Equal(RiserPart.WaterCloset, types["WC-1"]);
        Assert.Equal(RiserPart.Lavatory, types["L-1"]);
        Assert.False(types.ContainsKey("X-9"));
    }

    [Fact]
    public void ADrawnElbowReadsAsTheCornerWhereItsEndsWouldMeet()
    {
        // A bulge of tan(π/8) is a quarter arc from (10,0) to (0,10) around the origin; the
        // tangents at its ends meet at (10,10), which becomes the middle of three points, while a
        // bulge of 0 keeps just the two ends.
        var quarter = DuctCenterlines.BulgeToCorner(new Vec(10, 0), new Vec(0, 10), System.Math.Tan(System.Math.PI / 8));
        var straight = DuctCenterlines.BulgeToCorner(new Vec(0, 0), new Vec(5, 0), 0);

        Assert.Equal(3, quarter.Count);
        Assert.Equal(10, quarter[1].X, 9);
        Assert.Equal(10, quarter[1].Y, 9);
        Assert.Equal(2, straight.Count);
    }
}
