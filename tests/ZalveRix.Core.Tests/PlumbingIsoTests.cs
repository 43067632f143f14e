/*
 * Builds isometric riser diagrams from plan pieces given in feet: pipes, fixtures, texts, riser
 * circles and cleanouts. The tests check size and fixture labels, cleanouts at a change of
 * direction of the building drain, vent checks, squaring of near-level runs, tempered water past a
 * mixing valve, pump isolation, and stacking of several floors.
 */
using ZalveRix.Core.Align;
using ZalveRix.Core.PlumbingIso;
using Xunit;

namespace ZalveRix.Core.Tests;

public class PlumbingIsoTests
{
    /// <summary>
    /// Plan points are given in feet and scaled by 12, matching the inputs' UnitsPerFoot.
    /// </summary>
    static Vec Ft(double x, double y) => new(x * 12, y * 12);

    /// <summary>
    /// Height 6 matches the inputs' TextHeight; fixture tags pass 9.
    /// </summary>
    static PlanText Text(double x, double y, string text, double height = 6) => new(Ft(x, y), text, "", null, height);

    // A 4" building drain from the DN stack at (20,0) west to a turn at (0,0) and on south to a cleanout;
    // a water closet and a lavatory on arms north; one vent along the arms, out through a VTR.
    static IsoInput WasteRiser(bool planCleanout)
    {
        var input = new IsoInput { Kind = DiagramKind.WasteAndVent, UnitsPerFoot = 12, TextHeight = 6 };
        input.Pipes.Add(new PipeSegment(Ft(0, 0), Ft(20, 0), PipeSystem.Waste));
        // The drain turns south at (0,0), the change of direction the code cleanout checks look
        // at.
        input.Pipes.Add(new PipeSegment(Ft(0, 0), Ft(0, -6), PipeSystem.Waste));
        input.Pipes.Add(new PipeSegment(Ft(5, 0), Ft(5, 4), PipeSystem.Waste));
        input.Pipes.Add(new PipeSegment(Ft(12, 0), Ft(12, 4), PipeSystem.Waste));
        input.Pipes.Add(new PipeSegment(Ft(5.5, 4), Ft(20, 4), PipeSystem.Vent));
        input.Fixtures.Add(new FixturePoint(Ft(5, 4.5), "", Ft(4, 4), Ft(6, 6), "WC"));
        input.Fixtures.Add(new FixturePoint(Ft(12, 4.5), "", Ft(11, 4), Ft(13, 6), "LAV"));
        foreach (var t in new[] { Text(10, 0.5, "4\""), Text(5, 5, "WC-1", 9), Text(12, 5, "L-1", 9), Text(20.5, 0.5, "DN"), Text(20.5, 4.5, "VTR") })
            input.Texts.Add(t);
        // The circles mark the waste and vent stack points, next to the DN and VTR texts.
        input.Circles.Add(new PlanCircle(Ft(20, 0), 3, PipeSystem.Waste));
        input.Circles.Add(new PlanCircle(Ft(20, 4), 3, PipeSystem.Vent));
        // The cleanout sits at the south end of the drain, with a box 0.3 ft each way around it.
        if (planCleanout) input.Cleanouts.Add(new FixturePoint(Ft(0, -6), "CO", Ft(-0.3, -6.3), Ft(0.3, -5.7)));
        return input;
    }

    static IsoDiagram Build(params (string Floor, IsoInput Input)[] floors)
        => MultiFloor.Build(floors.Select(f => new FloorInput(f.Floor, f.Input)).ToList(), 8, null);

    [Fact]
    public void WasteAndVentRiserIsSizedLabelledItsCleanoutPlacedAndAnUnventedFixtureReported()
    {
        var d = Build(("", WasteRiser(true)));

        Assert.Equal(3, d.LabeledCount);  // the one 4" label spreads along the drain's three pieces
        Assert.Single(d.Texts, t => t.Kind == IsoTextKind.Size && t.Text == "4\"");
        Assert.Equal(new[] { "WC-1", "L-1" }, d.Texts.Where(t => t.Kind == IsoTextKind.Fixture).Select(t => t.Text));
        Assert.Contains(d.Unlabeled, u => u.Description == "waste branch to WC-1");
        Assert.Equal(1, d.CleanoutCount);
        Assert.Single(d.Texts, t => t.Kind == IsoTextKind.Cleanout && t.Text == "CO");
        // The turn of the drain has the plan's cleanout upstream of it: IPC 708 is met.
        Assert.Equal(("at a change of direction of the building drain, near WC-1", CodeCleanoutState.Covered), Assert.Single(d.CodeCleanouts));
        // The lavatory's arm has no vent on the plan; the water closet's has.
        Assert.Contains(d.Checks, c => c.Description == "L-1 (lavatory): not vented on the plan, check");
        Assert.DoesNotContain(d.Checks, c => c.Description.StartsWith("WC-1"));
    }

    [Fact]
    public void ATurnWithNoCleanoutUpstreamGetsOneAddedAndNumbered()
    {
        // With no cleanout drawn, one is added at the turn and numbered CO-1 instead of taking the
        // plan's CO tag.
        var d = Build(("", WasteRiser(false)));

        Assert.Equal(CodeCleanoutState.Added, Assert.Single(d.CodeCleanouts).State);
        Assert.Single(d.Texts, t => t.Kind == IsoTextKind.Cleanout && t.Text == "CO-1");
        Assert.Contains(d.Checks, c => c.Description.StartsWith("Cleanout CO-1 added at a change of direction"));
    }

    [Fact]
    public void ADrainDrawnHalfAnInchOffLevelIsSquaredUp()
    {
        var input = new IsoInput { Kind = DiagramKind.WasteAndVent, UnitsPerFoot = 12, TextHeight = 6 };
        // The run rises 1/24 ft, half an inch, over 20 ft.
        input.Pipes.Add(new PipeSegment(Ft(0, 0), Ft(20, 1 / 24.0), PipeSystem.Waste));

        var d = Build(("", input));

        var run = Assert.Single(d.Lines, l => l.System == PipeSystem.Waste && l.Kind == IsoLineKind.Pipe);
        // tan(π/6) is the 30° slope of the isometric X axis, so matching it to nine places shows
        // the half-inch rise was removed.
        Assert.Equal(Math.Tan(Math.PI / 6), (run.B.Y - run.A.Y) / (run.B.X - run.A.X), 9);  // drawn as a level run along X
    }

    [Fact]
    public void ADrainNotJoinedToTheExitLeavesTheCleanoutsPlaced()
    {
        var input = WasteRiser(true);
        input.Pipes.Add(new PipeSegment(Ft(40, 0), Ft(50, 0), PipeSystem.Waste));  // a second drain, apart from the exit, with a turn
        input.Pipes.Add(new PipeSegment(Ft(50, 0), Ft(50, 6), PipeSystem.Waste));

        var d = Build(("", input));

        // The second drain's turn at (50,0) gets no code cleanout, so the result is the same
        // single Covered entry as without that drain.
        Assert.Equal(("at a change of direction of the building drain, near WC-1", CodeCleanoutState.Covered), Assert.Single(d.CodeCleanouts));
    }

    [Fact]
    public void ACleanoutKeynoteWrittenCODotIsReadAsACleanout()
    {
        // The dots between the letters do not stop the keynote from being read as a cleanout.
        Assert.Equal(KeynoteMeaning.Cleanout, Keynotes.Meaning("PROVIDE C.O."));
    }

    [Fact]
    public void DomesticWaterPastAMixingValveIsMarkedTempered()
    {
        var input = new IsoInput { Kind = DiagramKind.DomesticWater, UnitsPerFoot = 12, TextHeight = 6 };
        input.Pipes.Add(new PipeSegment(Ft(0, 0), Ft(20, 0), PipeSystem.ColdWater));
        input.Pipes.Add(new PipeSegment(Ft(20, 0), Ft(20, -3), PipeSystem.ColdWater));
        input.Pipes.Add(new PipeSegment(Ft(0, 2), Ft(20, 2), PipeSystem.HotWater));
        // The hot pipe's last piece ends at (21,-3), on the lavatory's box, which spans 19.5 to
        // 21.5 ft east and -4.5 to -3 ft north.
        input.Pipes.Add(new PipeSegment(Ft(20, 2), Ft(21, -3), PipeSystem.HotWater));
        input.Fixtures.Add(new FixturePoint(Ft(20.5, -3.5), "", Ft(19.5, -4.5), Ft(21.5, -3), "LAV"));
        // TMV-1 stands beside the hot pipe at y 2, so the hot water past it is tempered and its
        // cold inlet is drawn to the nearest cold pipe. The only size text, 1"CW, is for cold
        // water, which leaves the tempered branch unlabeled.
        foreach (var t in new[] { Text(5, 2.3, "TMV-1"), Text(20.5, -5, "L-1", 9), Text(15, 0.3, "1\"CW") })
            input.Texts.Add(t);

        var d = Build(("", input));

        Assert.Contains("TMV-1: cold inlet drawn from the nearest cold water pipe, check", d.Checks.Select(c => c.Description));
        Assert.Contains(d.Lines, l => l.System == PipeSystem.HotWater && l.Tempered);
        Assert.Contains(d.Lines, l => l.System == PipeSystem.HotWater && !l.Tempered);  // upstream of the valve
        Assert.Contains(d.Unlabeled, u => u.Description == "tempered water branch to L-1");
    }

    [Fact]
    public void ACirculatingPumpWithAValveOnEachSideIsNotReportedUnisolated()
    {
        var input = new IsoInput { Kind = DiagramKind.DomesticWater, UnitsPerFoot = 12, TextHeight = 6 };
        input.Pipes.Add(new PipeSegment(Ft(0, 0), Ft(20, 0), PipeSystem.HotWaterReturn));
        // SOV-1 at 7 ft and SOV-2 at 13 ft flank CP-1 at 10 ft on the one return pipe, giving the
        // three parts counted below.
        foreach (var t in new[] { Text(7, 0.3, "SOV-1"), Text(10, 0.3, "CP-1"), Text(13, 0.3, "SOV-2") })
            input.Texts.Add(t);

        var d = Build(("", input));

        Assert.Equal(3, d.Parts.Count);
        Assert.DoesNotContain(d.Checks, c => c.Description.StartsWith("CP-1: no isolation valves"));
    }

    [Fact]
    public void TwoFloorsStackOneAboveTheOtherWithTheirRisersJoined()
    {
        // Both floors get the same plan, so their stacks line up and join, and each floor keeps
        // its own WC-1 record.
        var d = Build(("SECOND FLOOR", WasteRiser(true)), ("FIRST FLOOR", WasteRiser(true)));

        Assert.Equal(2, d.FloorCount);
        Assert.Equal(2, d.JoinedStackCount);  // the waste stack and the vent run on through the floor
        var level = d.Texts.Where(t => t.Kind == IsoTextKind.Level).ToDictionary(t => t.Text, t => t.At.Y);
        Assert.True(level["SECOND FLOOR"] > level["FIRST FLOOR"]);
        Assert.Equal(2, d.FixtureRecords.Count(r => r.Label == "WC-1"));
    }
}
