/*
 * Tests standard-item planning and viewport read-back. Positions are compared from each sheet's
 * title block origin, so on a sheet whose origin is at (10, 0) an item is in place when it sits 10
 * further along x. Planning gives one status per element, and read-back checks the moved items
 * against the plan.
 */
using RevitTools.Core.Editing;
using RevitTools.Core.Layout;
using Xunit;

namespace RevitTools.Core.Tests;

/// <summary>What Sheet Layout's standard items and Viewport Align's read-back rest on.</summary>
public class SheetLayoutStandardTests
{
    private static LayoutInventory TwoSheets()
    {
        var inventory = new LayoutInventory();
        inventory.Sheets.Add(new LayoutSheet { Id = 1, Number = "A101", TitleBlockOrigin = new Vec2(0, 0) });
        inventory.Sheets.Add(new LayoutSheet { Id = 2, Number = "A102", TitleBlockOrigin = new Vec2(10, 0) });
        // Sheet 1's title block is at (0, 0), so the boxes saved from it need no shift.
        inventory.Annotations.Add(new SheetAnnotation { Id = 11, SheetId = 1, Kind = AnnotationKind.TextNote, Key = "GENERAL NOTES", Box = new Box2(2, 1, 3, 2) });
        inventory.Annotations.Add(new SheetAnnotation { Id = 12, SheetId = 1, Kind = AnnotationKind.GraphicScale, Key = "Bar", Box = new Box2(0.5, 0.5, 1, 0.6) });
        inventory.Items.Add(new SheetItem { Id = 13, SheetId = 1, Kind = SheetItemKind.Schedule, ViewName = "Door Schedule", Box = new Box2(5, 5, 7, 6) });
        // Sheet 2: the note is off by (0.5, 0.25), the scale is owned by another user, the schedule is in place.
        inventory.Annotations.Add(new SheetAnnotation { Id = 21, SheetId = 2, Kind = AnnotationKind.TextNote, Key = "general notes", Box = new Box2(12.5, 1.25, 13.5, 2.25) });
        inventory.Annotations.Add(new SheetAnnotation { Id = 22, SheetId = 2, Kind = AnnotationKind.GraphicScale, Key = "Bar", Box = new Box2(11, 1, 11.5, 1.1), Decision = EditDecision.SkipOwnedByOther, Owner = "jo" });
        inventory.Items.Add(new SheetItem { Id = 23, SheetId = 2, Kind = SheetItemKind.Schedule, ViewName = "Door Schedule", Box = new Box2(15, 5, 17, 6) });
        return inventory;
    }

    [Fact]
    public void StandardItemsSavedFromOneSheetArePlannedBackIntoPlaceOnAnother()
    {
        var inventory = TwoSheets();
        // All three annotations and items on sheet 1 are candidates.
        Assert.Equal(new[] { 11L, 12, 13 }, StandardPlanner.Candidates(inventory, 1).Select(c => c.Id));
        var layout = new StandardLayout();
        layout.Save(inventory, 1, StandardLayoutKind.Plans, new long[] { 11, 12, 13 });

        var plan = StandardPlanner.Plan(inventory, layout, StandardLayoutKind.Plans, new List<long> { 2 });

        // Note 21 sits at (2.5, 1.25) from its title block against the saved (2, 1), and its
        // lower-case key still matches. The scale is reported as skipped. Schedule 23 sits at (5,
        // 5) from its title block and matches.
        Assert.Equal(new[] { (21L, StandardStatus.OutOfPlace), (22L, StandardStatus.Skipped), (23L, StandardStatus.InPlace) },
            plan.Rows.Select(r => (r.ElementId, r.Status)));
        // (2, 1) - (2.5, 1.25) = (-0.5, -0.25).
        Assert.Equal(new Vec2(-0.5, -0.25), plan.Rows[0].Delta);
        // The target is the saved (2, 1) plus the origin (10, 0).
        Assert.Equal(new Vec2(12, 1), plan.Rows[0].To);
        Assert.Equal("Skipped: owned by jo", plan.Rows[1].Reason);
        // A skipped element does not stop the plan from being applied.
        Assert.True(plan.CanApply);

        // Apply checks the plan it shows against a fresh one: a moved note makes another fingerprint.
        var before = plan.Fingerprint();
        // Index 2 is note 21, now placed exactly where the standard puts it.
        inventory.Annotations[2].Box = new Box2(12, 1, 13, 2);
        var again = StandardPlanner.Plan(inventory, layout, StandardLayoutKind.Plans, new List<long> { 2 });
        Assert.NotEqual(before, again.Fingerprint());
        // In the fresh plan nothing is out of place, and it cannot be applied.
        Assert.False(again.CanApply);
    }

    [Fact]
    public void NoStandardForTheKindIsAProblemNotAnEmptyPlan()
    {
        // An empty layout has nothing saved for details, and no sheets are chosen.
        var plan = StandardPlanner.Plan(TwoSheets(), new StandardLayout(), StandardLayoutKind.Details, new List<long>());
        Assert.False(plan.CanApply);
        // The summary is the problem text alone.
        Assert.Equal(plan.Problem, plan.Summary());
        Assert.StartsWith("No standard items are saved for details", plan.Problem);
    }

    [Fact]
    public void ReadBackCountsOnlyMovedItemsAtTheirPlannedPlaceAndMeasuresTheModelError()
    {
        var plan = new LayoutPlan { ReferenceId = 1, Method = AlignMethod.ExactPosition };
        plan.Rows.Add(new LayoutRow { ItemId = 2, Status = LayoutRowStatus.Move, After = new Vec2(5, 5) });
        plan.Rows.Add(new LayoutRow { ItemId = 3, Status = LayoutRowStatus.Move, After = new Vec2(5, 5) });
        plan.Rows.Add(new LayoutRow { ItemId = 4, Status = LayoutRowStatus.Skipped, After = new Vec2(9, 9) });
        var after = new LayoutInventory();
        after.Sheets.Add(new LayoutSheet { Id = 10, TitleBlockOrigin = new Vec2(0, 0) });
        after.Sheets.Add(new LayoutSheet { Id = 20, TitleBlockOrigin = new Vec2(1, 0) });
        after.Items.Add(new SheetItem { Id = 1, SheetId = 10, ModelToSheet = new Affine2(1, 0, 0, 1, 2, 2) });
        after.Items.Add(new SheetItem { Id = 2, SheetId = 20, Position = new Vec2(5, 5), ModelToSheet = new Affine2(1, 0, 0, 1, 3, 2) });
        after.Items.Add(new SheetItem { Id = 3, SheetId = 20, Position = new Vec2(5.5, 5), ModelToSheet = new Affine2(1, 0, 0, 1, 3.5, 2) });
        after.Items.Add(new SheetItem { Id = 4, SheetId = 20, Position = new Vec2(9, 9) });
        var outcome = new LayoutApplyOutcome();

        // Rows 2 and 3 were moved to (5, 5), and row 4 was skipped.
        LayoutVerify.Check(plan, after, outcome);

        // Only item 2 is at its planned (5, 5), since item 3 is at (5.5, 5).
        Assert.Equal(1, outcome.Verified);
        // Read-back covers only the moved items, not the skipped item 4.
        Assert.Equal(new[] { 2L, 3 }, outcome.ReadBack.Keys.OrderBy(k => k));
        // Measured from reference item 1, item 2's model-to-sheet offset differs by (1, 0), the
        // same as its sheet's origin shift. Item 3's differs by (1.5, 0), which leaves 0.5.
        Assert.Equal(0.5, outcome.LargestModelError!.Value, 9);
    }
}
