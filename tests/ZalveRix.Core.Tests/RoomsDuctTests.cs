/*
 * Finds a room from wall lines around a seed point, closing door gaps, and works out its area and
 * its wall length by compass direction. Schedules tagged rooms by level with totals and writes
 * them to an Excel sheet. Turns single-line duct runs with size texts into double-line ducts with
 * elbows, branch takeoffs and labels.
 */
using RevitTools.Core.Xlsx;
using ZalveRix.Core.Align;
using ZalveRix.Core.DuctLines;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Core.RoomSchedule;
using Xunit;

namespace ZalveRix.Core.Tests;

public class RoomsTests
{
    const double Upf = 12;   // inches

    // A 20 x 15 ft room with a 3 ft door gap in its south wall.
    static readonly (Vec A, Vec B)[] Walls =
    {
        (new Vec(0, 180), new Vec(240, 180)), (new Vec(0, 0), new Vec(0, 180)), (new Vec(240, 0), new Vec(240, 180)),
        (new Vec(0, 0), new Vec(100, 0)), (new Vec(136, 0), new Vec(240, 0)),
    };

    /// <summary>
    /// The four edges join end to end, so the box is a closed outline.
    /// </summary>
    static List<(Vec A, Vec B)> Box(double x0, double y0, double x1, double y1) => new()
    {
        (new Vec(x0, y0), new Vec(x1, y0)), (new Vec(x1, y0), new Vec(x1, y1)), (new Vec(x1, y1), new Vec(x0, y1)), (new Vec(x0, y1), new Vec(x0, y0)),
    };

    [Fact]
    public void ARoomIsFoundFromItsWallsThroughTheDoorGapWithItsAreaAndExteriorByDirection()
    {
        // The door leaf runs 36 units, 3 ft, south from the gap's west end at (100,0).
        var leaf = new[] { (new Vec(100, 0), new Vec(100, -36)) };
        var room = RoomFinder.Find(Walls, new Vec(120, 90), Upf, double.MaxValue, leaf);

        var gap = Assert.Single(room.GapsClosed);
        // The closed gap spans x 100 to 136 in the south wall, 36 long.
        Assert.Equal(36, (gap.B - gap.A).Length, 6);
        Assert.Empty(room.Unconfirmed);                                   // the door leaf confirms it
        // Without the leaf, the same gap is closed but left unconfirmed.
        Assert.Single(RoomFinder.Find(Walls, new Vec(120, 90), Upf, double.MaxValue).Unconfirmed);

        // The room stands in the north-west corner of the building; north is up.
        var building = new[] { new Vec(0, -300), new Vec(600, -300), new Vec(600, 180), new Vec(0, 180) };
        // The area is 240 × 180 / 144 = 300 sf. With north along +Y, the north wall lies on the
        // building's north edge and the west wall on its west edge, giving 20 ft at index 0 and 15
        // ft at index 6 of the eight directions; the 10 passed in turns those 20 ft into an Sf(0)
        // of 200.
        var result = ExposureGeometry.Compute(room.Outline, building, Math.PI / 2, 10, Upf);
        Assert.Equal(300, result.AreaSf, 6);
        Assert.Equal(new double[] { 20, 0, 0, 0, 0, 0, 15, 0 }, result.Lf.Select(x => Math.Round(x, 6)));
        Assert.Equal(200, result.Sf(0), 6);
    }

    [Fact]
    public void TaggedRoomsAreScheduledByLevelWithTotalsAndWrittenToExcel()
    {
        var one = Box(0, 0, 240, 120);
        // A wall at x 144 splits the 240 × 120 box: 144 × 120 / 144 = 120 sf for 101 and 96 × 120
        // / 144 = 80 sf for 102. The second floor's 120 × 120 box gives 100 sf.
        one.Add((new Vec(144, 0), new Vec(144, 120)));
        var rooms = ScheduleFinder.Find(new ScheduleFloorShapes(new ScheduleFloor("LEVEL 1", new Vec(-50, -50), new Vec(500, 500)), one, null,
                new[] { new TagText("101 OFFICE", new Vec(72, 60)), new TagText("102 STORAGE", new Vec(192, 60)) }), Upf, double.MaxValue)
            .Concat(ScheduleFinder.Find(new ScheduleFloorShapes(new ScheduleFloor("LEVEL 2", new Vec(950, -50), new Vec(1500, 500)),
                Box(1000, 0, 1120, 120), null, new[] { new TagText("201 LOBBY", new Vec(1060, 60)) }), Upf, double.MaxValue)).ToList();
        Assert.All(rooms, r => Assert.Equal(RoomStatus.FromWalls, r.Status));

        var rows = ScheduleTable.Rows(rooms, new[] { "LEVEL 1", "LEVEL 2" }, Upf, false);
        Assert.Equal(new[] { "101 OFFICE 120", "102 STORAGE 80", "LEVEL 1 TOTAL 200", "201 LOBBY 100", "LEVEL 2 TOTAL 100", "GRAND TOTAL 300" },
            rows.Select(r => (r.Kind == ScheduleRowKind.Room ? r.Number + " " + r.Name : r.TotalLabel) + " " + r.AreaText));

        // A new GUID in the name keeps the file apart from other runs, and the finally block
        // deletes it even when an assertion fails.
        string path = Path.Combine(Path.GetTempPath(), "room-schedule-" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            ScheduleTable.WriteExcel(path, rows, false);
            var sheet = XlsxWorkbook.Open(path).ReadSheet("Room Schedule");
            Assert.Equal(new[] { "LEVEL", "NUMBER", "NAME", "AREA (SF)" }, Enumerable.Range(1, 4).Select(c => sheet.Text(1, c)));
            Assert.Equal(new[] { "LEVEL 1", "101", "OFFICE", "120" }, Enumerable.Range(1, 4).Select(c => sheet.Text(2, c)));
            // Row 1 holds the headers and the six schedule rows follow, so the grand total lands
            // on row 7.
            Assert.Equal(new[] { "GRAND TOTAL", "300" }, new[] { sheet.Text(7, 1), sheet.Text(7, 4) });
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AnOpenOutlineFindsNoRoomAndIsScheduledNotClosed()
    {
        // Take(3) keeps the south, east and north edges.
        var open = Box(0, 0, 240, 120).Take(3).ToList();                 // the west wall is missing
        Assert.Null(RoomFinder.Find(open, new Vec(120, 60), Upf, double.MaxValue).Outline);

        var rooms = ScheduleFinder.Find(new ScheduleFloorShapes(new ScheduleFloor("LEVEL 1", new Vec(-50, -50), new Vec(500, 500)), open, null,
            new[] { new TagText("101 OFFICE", new Vec(120, 60)) }), Upf, double.MaxValue);
        Assert.Equal(RoomStatus.NotClosed, Assert.Single(rooms).Status);
        // The area cell shows the NotClosed text instead of a number.
        Assert.Equal(ScheduleTable.NotClosed, ScheduleTable.Rows(rooms, new[] { "LEVEL 1" }, Upf, false)[0].AreaText);
    }
}

public class DuctTests
{
    const string Supply = "M-DUCT-SUPPLY";

    // A 16x12 main east 20 ft, then north 15 ft (an elbow), and a 10x8 branch south from its middle.
    static DuctInput Input()
    {
        var input = new DuctInput { UnitsPerFoot = 12 };
        input.Segments.Add(new DuctSegment(new Vec(0, 0), new Vec(240, 0), Supply, 0));
        input.Segments.Add(new DuctSegment(new Vec(240, 0), new Vec(240, 180), Supply, 1));
        input.Segments.Add(new DuctSegment(new Vec(120, 0), new Vec(120, -120), Supply, 2));
        // Each size text sits beside the run it names: 16x12 above the east main, 10x8 beside the
        // branch.
        input.Texts.Add(new DuctPlanText(new Vec(60, 14), "16x12"));
        input.Texts.Add(new DuctPlanText(new Vec(134, -60), "10x8"));
        return input;
    }

    [Fact]
    public void SingleLineDuctsAreDrawnDoubleWithAnElbowABranchAndSizeLabels()
    {
        var input = Input();
        var plan = DuctBuilder.Analyze(input);
        Assert.Empty(plan.Skipped);
        // The branch splits the main at x 120, giving four edges, and the single 16x12 label sizes
        // all three main pieces, past the elbow.
        Assert.Equal(new[] { "10x8", "16x12", "16x12", "16x12" }, plan.Graph.Edges.Select(e => plan.Sizes[e].ToString()).OrderBy(s => s));

        var result = DuctBuilder.Draw(input);
        Assert.Equal(4, result.DrawnPieces);
        // The sides of the 16 in main lie 8 in either side of a 16 in centerline radius, which
        // gives radii of 8 and 24.
        Assert.Equal(new[] { 8.0, 24.0 }, result.Arcs.Select(a => a.Radius));                      // the radius elbow's two sides
        Assert.Equal(new Vec(120, 0), Assert.Single(result.Takeoffs));                              // the branch
        Assert.Contains(result.Lines, l => l.A.Y == 8 && l.B.Y == 8);                                // the main's side, 8 in off its center line
        Assert.Equal(new[] { "16\"x12\"", "10\"x8\"" }, result.Labels.Select(l => l.Text));
        Assert.All(result.Labels, l => Assert.True(l.Inside));
    }

    [Fact]
    public void ADuctWithNoSizeIsSkippedAndNotDrawn()
    {
        var input = new DuctInput { UnitsPerFoot = 12 };
        input.Segments.Add(new DuctSegment(new Vec(0, 0), new Vec(240, 0), Supply, 0));

        // With no size text, the run is reported as skipped and nothing is drawn.
        Assert.StartsWith("Duct run on layer", Assert.Single(DuctBuilder.Analyze(input).Skipped).Description);
        Assert.Equal(0, DuctBuilder.Draw(input).DrawnPieces);
    }
}
