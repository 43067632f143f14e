/*
 * Tests the geometry that lines an entity up with a reference line, and the helpers that open a
 * drawing's folder in Explorer and place the new window. The align tests pass a reference line and
 * a set of parts (a box's edges or a segment) to Solve and check the outcome, the chosen part and
 * the move; one test looks up the AutoCAD-side Reference method by name and calls it on a text
 * entity. The explorer tests check the arguments and messages built for a path and which screen
 * rectangle the window gets.
 */
using ZalveRix.Core.Align;
using ZalveRix.Core.Explorer;
using Xunit;

namespace ZalveRix.Core.Tests;

public class AlignTests
{
    static readonly Vec AxisX = new Vec(1, 0);

    [Fact]
    public void ATextPickedAsTheReferenceGivesTheEdgeNearestTheClick()
    {
        // GetMethod without binding flags finds a public method, and Invoke with a null target
        // calls it as static.
        var reference = typeof(ZalveRix.AutoCad.App).Assembly.GetType("ZalveRix.AutoCad.Align.AlignShapes")!.GetMethod("Reference")!;
        var db = new Autodesk.AutoCAD.DatabaseServices.Database(true, true);
        using var tr = db.TransactionManager.StartTransaction();
        var text = new Autodesk.AutoCAD.DatabaseServices.DBText { TextString = "WALL", Height = 1 };   // a 4 x 1 box

        // The click at y 0.95 is nearest the top edge at y 1, so the reference runs along X
        // through (0, 1).
        var top = (AlignReference)reference.Invoke(null, new object[] { tr, text, new Vec(2, 0.95), AxisX })!;

        Assert.Equal(new Vec(0, 1), top.Point);
        Assert.Equal(AxisX, top.Direction);
    }

    [Fact]
    public void TheEdgeNearestTheClickMovesAcrossOntoTheReferenceLine()
    {
        var wall = AlignReference.Line(new Vec(0, 10), new Vec(1, 0));
        var box = AlignGeometry.BoxParts(new Vec(5, 2), AxisX, 4, 3);     // top edge at y = 5

        // The click at (6, 4.9) is nearest the top edge; moving that edge from y 5 onto the line
        // at y 10 gives the move (0, 5).
        var result = AlignGeometry.Solve(wall, box, new Vec(6, 4.9), AxisX);

        Assert.Equal(AlignOutcome.Move, result.Outcome);
        Assert.Equal("top edge", result.Part.Label);
        Assert.Equal(new Vec(0, 5), result.Move);
    }

    [Fact]
    public void NothingMovesWhenAlreadyLinedUpOrNothingIsParallel()
    {
        var wall = AlignReference.Line(new Vec(0, 5), new Vec(1, 0));

        // The box's top edge already lies on the line at y 5, so there is nothing to move.
        Assert.Equal(AlignOutcome.AlreadyLinedUp, AlignGeometry.Solve(wall, AlignGeometry.BoxParts(new Vec(5, 2), AxisX, 4, 3), new Vec(6, 5), AxisX).Outcome);
        Assert.Equal(AlignOutcome.NotParallel, AlignGeometry.Solve(wall, AlignGeometry.SegmentParts(new Vec(0, 0), new Vec(1, 1)), new Vec(0, 0), AxisX).Outcome);
        // A zero-length segment gives no part to line up, which is told apart from a diagonal
        // segment that is not parallel.
        Assert.Equal(AlignOutcome.NothingToLineUp, AlignGeometry.Solve(wall, AlignGeometry.SegmentParts(new Vec(1, 1), new Vec(1, 1)), new Vec(0, 0), AxisX).Outcome);
    }
}

public class ExplorerTests
{
    [Fact]
    public void TheDrawingIsSelectedInItsFolderOrTheFolderOpensWhenItMoved()
    {
        // The lambdas answer whether the file and the folder exist; the true flag marks a saved
        // drawing.
        var there = DrawingFolder.For(@"C:\Jobs\2041\M-101.dwg", true, f => true, d => true);
        Assert.Equal("/select,\"C:\\Jobs\\2041\\M-101.dwg\"", there.Arguments);
        Assert.Equal(@"C:\Jobs\2041", there.Folder);

        var moved = DrawingFolder.For(@"C:\M-101.dwg", true, f => false, d => true);
        // The file is gone but the folder is there, so Explorer opens the folder without selecting
        // anything.
        Assert.Equal(@"C:\", moved.Arguments);
        Assert.Contains("not in it any more", moved.Message);
    }

    [Fact]
    public void AnUnsavedDrawingOrAShareRootOrAMissingFolderOpensNothing()
    {
        Assert.False(DrawingFolder.For("Drawing1.dwg", false, f => true, d => true).Opens);
        // A share root has no folder to open, even when the checks say it exists.
        Assert.False(DrawingFolder.For(@"\\server\M-101.dwg", true, f => true, d => true).Opens);
        Assert.Contains("cannot be found", DrawingFolder.For(@"D:\Gone\M-101.dwg", true, f => false, d => false).Message);
    }

    [Fact]
    public void TheNewExplorerWindowIsCentredOverTheDrawingInsideItsScreen()
    {
        // The new window is the handle present after the open and not before it.
        Assert.Equal((IntPtr)7, ExplorerPlacement.NewWindow(new[] { (IntPtr)3 }, new[] { (IntPtr)3, (IntPtr)7 }));

        var screen2 = new ScreenRect(1920, 0, 3840, 1040);
        // The 800 by 600 window centred on the drawing's centre (3400, 500) spans 3000 to 3800 and
        // 200 to 800.
        var placed = ExplorerPlacement.Place(new ScreenRect(100, 100, 900, 700), new ScreenRect(3000, 100, 3800, 900), screen2);

        Assert.Equal(new ScreenRect(3000, 200, 3800, 800), placed);
        Assert.True(ExplorerPlacement.OnHostScreen(placed, screen2));
        // Centring on (3770, 970) would run past the screen's right and bottom, so the window is
        // shifted back to end at 3840 and 1040.
        Assert.Equal(new ScreenRect(3040, 440, 3840, 1040), ExplorerPlacement.Place(new ScreenRect(0, 0, 800, 600), new ScreenRect(3700, 900, 3840, 1040), screen2));
    }
}
