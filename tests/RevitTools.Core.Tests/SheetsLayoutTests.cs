/*
 * Tests the sheet, layout, style and report planners against in-memory models and synthetic test
 * plans, without a running host. Each test builds an inventory or model, asks a planner for a
 * plan, and checks the plan's rows, statuses and confirm or summary text. The placement and layout
 * tests then apply the plan, either to the recording Target below or to the simulated inventory,
 * and check where things ended up. The style tests plan twice, the second time after marking one
 * instance as owned by another user. The report test writes a real temporary file and reads it
 * back.
 */
using System.Globalization;
using RevitTools.Core.Editing;
using RevitTools.Core.Layout;
using RevitTools.Core.Placement;
using RevitTools.Core.Reports;
using RevitTools.Core.Sheets;
using RevitTools.Core.Styles;
using RevitTools.Core.Synthetic;
using RevitTools.Core.Xlsx;
using Xunit;

namespace RevitTools.Core.Tests;

public class SheetsLayoutTests
{
    [Fact]
    public void PastedSheetListIsPlannedIntoNewSheetsAndRenames()
    {
        // Title block type 7 is the one later set as DefaultTitleBlockId, so the new sheet in the
        // paste has a title block to use.
        var model = new SheetModel { TitleBlocks = { new TitleBlockType { Id = 7, Family = "TB", Type = "A1", UseCount = 2 } } };
        model.Sheets.Add(new ExistingSheet { Id = 1, Number = "M-101", Name = "LEVEL 1", TitleBlock = "TB: A1" });
        // The editor input starts from the model's sheets, so the pasted M-101 lines up with the
        // existing sheet and is planned as a rename rather than a new sheet.
        var input = SheetSetEditor.FromModel(model);
        input.Create.DefaultTitleBlockId = 7;
        // M-101 is in the model (renamed), M-102 is new, M-103 is pasted twice (the collision).
        var table = PastedTableParser.Parse("M-101\tFIRST FLOOR\nM-102\tROOF\nM-103\tPLANT\nM-103\tPLANT AGAIN\n");
        // The false flag reads the first pasted line as data rather than a header, so all four
        // lines become entries; Guess picks the column roles from the values alone.
        var entries = SheetEntries.FromPaste(table, false, SheetEntries.Guess(table, false, new string[0]));
        SheetSetEditor.Add(model, input, SheetEntries.ToRows(entries));

        var plan = SheetSetPlanner.Plan(model, input, CultureInfo.InvariantCulture);

        // Both M-103 rows are errors, not just the second one, and the rows keep paste order.
        Assert.Equal(new[] { ("M-101", SheetAction.Rename), ("M-102", SheetAction.NewSheet), ("M-103", SheetAction.Error), ("M-103", SheetAction.Error) },
            plan.Rows.Select(r => (r.NewNumber, r.Action)));
        Assert.Equal("FIRST FLOOR", plan.Rows[0].NewName);
        Assert.Contains("more than once", plan.Rows[2].Reason);
        Assert.Equal("4 rows: 1 new sheet, 1 rename, 2 errors", plan.Summary());
    }

    [Fact]
    public void AHeaderRowWithTheTitleBlockFirstKeepsTheNumberAndNameOffIt()
    {
        // Both tables put the title block column first; they differ in whether Sheet or Sheet
        // number is the second or third header.
        var noNumber = PastedTableParser.Parse("Title block\tTitle\tSheet\nA1\tCover\tM-001\n");
        var noName = PastedTableParser.Parse("Title block\tSheet number\tSheet\nA1\tM-001\tCover\n");

        // The title block column is matched before Title or Sheet; the plain Sheet header then
        // takes whichever of number or name is still free.
        Assert.Equal(new[] { PasteColumnRole.TitleBlock, PasteColumnRole.Name, PasteColumnRole.Number },
            SheetEntries.Guess(noNumber, true, new string[0]).Select(c => c.Role));
        Assert.Equal(new[] { PasteColumnRole.TitleBlock, PasteColumnRole.Number, PasteColumnRole.Name },
            SheetEntries.Guess(noName, true, new string[0]).Select(c => c.Role));
    }

    [Fact]
    public void SheetXOfYOnlySetsTheIndexParameterAndSaysNoRename()
    {
        // Index is a text parameter, so the sequence is written as a string such as "1 of 2".
        var model = new SheetModel { SheetParameters = { new ParameterInfo { Name = "Index", Kind = ValueKind.Text } } };
        model.Sheets.Add(new ExistingSheet { Id = 1, Number = "M-101", Name = "LEVEL 1" });
        model.Sheets.Add(new ExistingSheet { Id = 2, Number = "M-102", Name = "ROOF" });

        // SequenceParameter names the parameter that receives each sheet's position out of the
        // total; with two sheets the first gets "1 of 2".
        var plan = SheetIndexPlanner.Plan(model, new SheetIndexOptions { SequenceParameter = "Index" }, CultureInfo.InvariantCulture);

        Assert.All(plan.Rows, r => Assert.Equal(SheetAction.SetParameters, r.Action));
        Assert.Equal("1 of 2", plan.Rows[0].Parameters.Single().NewValue);
        // Checked case-insensitively so that no wording like "Rename" can appear in the confirm
        // text.
        Assert.DoesNotContain("rename", plan.ConfirmText(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Task.Run with the timeout turns an ordering that never ends into a failed test after 10
    /// seconds instead of a hung run.
    /// </summary>
    [Fact(Timeout = 10000)]
    public async Task ARenumberOntoANumberASheetKeepsIsRefusedAndASwapStillGoesThroughATemporaryNumber()
    {
        var sheets = new[] { (1L, "A101"), (2L, "A102") };
        // A102 stays where it is, so A101 can never land on it: refused, not looped over.
        await Task.Run(() => Assert.Throws<InvalidOperationException>(() => RenumberSequencer.Order(sheets, new[] { (1L, "A101", "A102") })));

        // Each sheet wants the other's number, so one of them has to pass through a free temporary
        // number first; Simulate replays the steps and returns each sheet id's final number.
        var swap = RenumberSequencer.Order(sheets, new[] { (1L, "A101", "A102"), (2L, "A102", "A101") });

        Assert.Equal(new Dictionary<long, string> { [1] = "A102", [2] = "A101" }, RenumberSequencer.Simulate(sheets, swap));
        Assert.Single(swap, s => s.Temporary);
    }

    [Fact]
    public void DrawingIndexUpdateAddsAndRemovesFieldsAndKeepsTheGrouping()
    {
        // The spec lists the wanted fields and sorts by Sheet Number.
        var spec = new DrawingIndexSpec { Fields = { "Sheet Number", "Sheet Name", "Current Revision" }, SortField = "Sheet Number" };
        // The schedule as it stands sorts only by Sheet Name, grouped; Source 0 marks it as the
        // existing first level.
        var sort = new[] { new SortLevel { Field = "Sheet Name", Grouped = true, Source = 0 } };

        // Drawn By is on the schedule but not in the spec, and Current Revision is in the spec but
        // missing, so one field is added and one removed.
        var update = spec.Update(new[] { "Sheet Number", "Sheet Name", "Drawn By" }, sort);

        Assert.Equal(new[] { "Add the field Current Revision", "Remove the field Drawn By",
            "Sort by Sheet Number (ascending), then Sheet Name (ascending, grouped)" }, update.Changes);
        Assert.True(update.SortChanged);
        // The new Sheet Number level is not in the current schedule and gets Source -1; the Sheet
        // Name level keeps Source 0 and moves to second place.
        Assert.Equal((-1, 0), (update.Sort[0].Source, update.Sort[1].Source));
        Assert.Contains("Keep the grouping of Sheet Name", update.Kept);
        // Diffing the spec against its own fields and the updated sort gives no changes, so the
        // update leaves nothing more to do.
        Assert.Empty(spec.Diff(spec.Fields, update.Sort));
    }

    [Fact]
    public void ViewsArePlacedOnTheSheetAndOneThatDoesNotFitIsSkipped()
    {
        // The test plan has two detail views and one view too large for the sheet.
        var test = ViewPlacerTestPlan.Create(details: 2);
        var inventory = test.Simulate();
        var sheet = inventory.Sheets[0];
        var settings = test.Settings(sheet.TitleBlockType, sheet.TitleBlockBox!.Value, sheet.TitleBlockOrigin);
        // CreateSheets is false and an existing sheet is given, so the plan may place views but
        // must not create sheets, which the last assertion checks.
        var request = new PlacerRequest { SheetIds = { sheet.Id }, CreateSheets = false, TitleBlockType = sheet.TitleBlockType,
            ViewIds = inventory.Views.Where(v => v.Name.Contains("Detail") || v.Name == test.Oversize.Name).Select(v => v.Id).ToList() };

        var plan = PlacerPlanner.Plan(inventory, request, settings, new ViewportAlignSettings());
        var target = new Target();
        var made = PlacementApply.Run(plan, target);

        Assert.Equal(2, plan.Count(PlacementStatus.Place));
        var oversize = plan.Rows.Single(r => r.ViewName == test.Oversize.Name);
        Assert.NotEqual(PlacementStatus.Place, oversize.Status);
        Assert.Equal(2, made.Count);
        // Each placement point must fall inside the area test.Area derives from the title block
        // box and origin.
        Assert.All(made, m => Assert.True(test.Area(sheet.TitleBlockBox.Value, sheet.TitleBlockOrigin).Contains(m.Target)));
        Assert.Equal(2, target.Calls.Count(c => c.StartsWith("view ")));
        Assert.DoesNotContain(target.Calls, c => c.StartsWith("sheet "));
    }

    /// <summary>
    /// Records every call as a string and stands in for the host. PlaceView stores a 0.2 by 0.2 box
    /// around the centre and returns the view id as the placed id, so Box finds it by that id; Box
    /// throws KeyNotFoundException for an id never placed. CreateSheet always returns 50,
    /// TitleBlockOrigin is always zero, and IsSchedule is always false, so PlaceSchedule, which
    /// throws, is never expected to be reached.
    /// </summary>
    private sealed class Target : IPlacementTarget
    {
        public List<string> Calls { get; } = new();
        private readonly Dictionary<long, Box2> _boxes = new();
        public long CreateSheet(long titleBlockTypeId, string number, string name) { Calls.Add("sheet " + number); return 50; }
        public void Regenerate() { }
        public Vec2? TitleBlockOrigin(long sheetId) => Vec2.Zero;
        public bool IsSchedule(long viewId) => false;
        public long PlaceView(long sheetId, long viewId, Vec2 center)
        {
            Calls.Add("view " + viewId);
            _boxes[viewId] = new Box2(center.X - 0.1, center.Y - 0.1, center.X + 0.1, center.Y + 0.1);
            return viewId;
        }
        public long PlaceSchedule(long sheetId, long viewId, Vec2 topLeft) => throw new InvalidOperationException();
        public void SetViewportType(long placedId, long typeId) { }
        public Box2? Box(long placedId) => _boxes[placedId];
        public void Move(long placedId, Vec2 delta) => Calls.Add("move " + placedId);
    }

    [Fact]
    public void LayoutAlignsTheSameModelPointAndASavedPositionMovesASecondSheet()
    {
        var test = LayoutTestPlan.Create();
        var inventory = test.Simulate();
        // Maps a view name to its item id; Single throws if the name is missing or repeated.
        var id = (string view) => inventory.Items.Single(i => i.ViewName == view).Id;
        var request = new AlignRequest { ReferenceId = id(test.Reference), Method = AlignMethod.ExactPosition,
            TargetIds = test.Aligned.Concat(new[] { test.DifferentScale, test.Pinned }).Select(id).ToList() };

        var plan = AlignPlanner.Plan(inventory, request, new ViewportAlignSettings());
        LayoutTestPlan.ApplySimulated(inventory, plan);

        // In TargetIds order the two aligned views move, the different-scale view is refused and
        // the pinned view is skipped.
        Assert.Equal(new[] { LayoutRowStatus.Move, LayoutRowStatus.Move, LayoutRowStatus.Refused, LayoutRowStatus.Skipped },
            request.TargetIds.Select(t => plan.Rows.Single(r => r.ItemId == t).Status));
        var grid = new Vec2(test.GridIntersection.X, test.GridIntersection.Y);
        // The grid intersection is taken through the reference's model-to-sheet transform; each
        // aligned view must map it to the same sheet point to within 1e-9.
        var onReference = inventory.Item(request.ReferenceId).ModelToSheet!.Value.OfPoint(grid);
        foreach (var v in test.Aligned)
            Assert.True(inventory.Item(id(v)).ModelToSheet!.Value.OfPoint(grid).DistanceTo(onReference) < 1e-9);

        // The reference's top left corner as a fraction of its title block, put on sheet G4-102.
        var reference = inventory.Item(request.ReferenceId);
        var tb = inventory.Sheet(reference.SheetId).TitleBlockBox!.Value;
        var corner = reference.Box.Anchor(BoxAnchor.TopLeft);
        // Point stores the corner as fractions of the title block; a corner at MinX plus a quarter
        // of Width gives X 0.25, which fits any sheet with that title block type.
        var position = new SavedLayoutPosition { Name = "Plan", TitleBlockType = inventory.Sheets[0].TitleBlockType, Kind = SheetItemKind.View,
            Anchor = BoxAnchor.TopLeft, Point = new Vec2((corner.X - tb.MinX) / tb.Width, (corner.Y - tb.MinY) / tb.Height) };
        var second = inventory.Sheets.Single(s => s.Number == "G4-102");
        var moved = PositionPlanner.Plan(inventory, new PositionRequest { Position = position, SheetIds = { second.Id } }, new ViewportAlignSettings());

        LayoutTestPlan.ApplySimulated(inventory, moved);

        var row = Assert.Single(moved.Rows);
        Assert.Equal((LayoutRowStatus.Move, "G4-102"), (row.Status, row.SheetNumber));
        // The moved view's top left is compared with the reference corner itself, so G4-102's
        // title block box is expected to match the reference sheet's.
        Assert.True(inventory.Item(row.ItemId).Box.Anchor(BoxAnchor.TopLeft).DistanceTo(corner) < 1e-9);
    }

    [Fact]
    public void StyleStandardMapsTheNonStandardTypes()
    {
        var test = StyleModels.Styles();
        var inventory = StyleModels.Inventory(test);
        var analysis = StyleAnalysis.Analyze(inventory, test.Standard());

        // DefaultChoices takes a choice per type from the analysis proposals, and Values hands
        // those choices to the planner.
        var plan = StylePlanner.Plan(inventory, test.Standard(), StylePlanner.DefaultChoices(analysis).Values);

        foreach (var t in test.AllTypes.Where(t => !t.Standard))
        {
            var row = analysis.Rows.Single(r => r.Type.Name == t.Name);
            // A type with instances placed directly or in groups is NonStandard, otherwise Unused;
            // the rule and target name are compared with the expectations in the test data, with
            // "" when there is no target.
            Assert.Equal((t.Instances + t.InGroup > 0 ? StyleStatus.NonStandard : StyleStatus.Unused, t.ExpectedRule, t.ExpectedTarget), (row.Status, row.Proposal.Rule, row.Proposal.Target?.Name ?? ""));
        }
        Assert.Equal((test.ExpectedChanges, test.ExpectedSkips), (plan.ChangeCount, plan.Count(StyleChangeStatus.Skipped)));
    }

    [Fact]
    public void AnElementOwnedByAnotherUserIsSkippedAndNamed()
    {
        var test = StyleModels.Styles();
        var inventory = StyleModels.Inventory(test);
        // Picks the first instance the plan would change, so the ownership mark below has an
        // effect to undo.
        var changing = StylePlanner.Plan(inventory, test.Standard(), StylePlanner.DefaultChoices(StyleAnalysis.Analyze(inventory, test.Standard())).Values)
            .Changes.First(c => c.Status == StyleChangeStatus.Change);
        var taken = inventory.Instances.Single(i => i.Id == changing.InstanceId);
        // Owned by another user with the central model in sync; the replan must skip this instance
        // rather than change it.
        taken.Decision = OwnershipRules.Decide(Ownership.OwnedByOtherUser, CentralState.InSync);
        taken.Owner = "kim";

        // Planned again from a new analysis so that the ownership decision and owner name are
        // read.
        var plan = StylePlanner.Plan(inventory, test.Standard(), StylePlanner.DefaultChoices(StyleAnalysis.Analyze(inventory, test.Standard())).Values);

        var row = plan.Changes.Single(c => c.InstanceId == taken.Id);
        Assert.Equal((StyleChangeStatus.Skipped, "kim", "Skipped: owned by kim"), (row.Status, row.Owner, row.Reason));
        Assert.Contains("Skip 1 owned by kim.", plan.ConfirmText());
    }

    [Fact]
    public void XlsxReportIsWrittenAndReadBack()
    {
        var report = new ReportDocument("Sheets");
        report.AddSummary("Summary", "2 rows");
        var table = new ReportTable("Preview", new[] { new ReportColumn("Line", ColumnKind.Integer), new ReportColumn("Sheet") });
        table.Add(1L, "M-101");
        // A value starting with "=" must come back as the same text, not as a formula.
        table.Add(2L, "=SUM(A1)");
        report.Tables.Add(table);
        // A GUID in the name keeps parallel runs from sharing a file; the finally block deletes it
        // even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), "setwise-" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            XlsxReportWriter.Write(report, path);
            var book = XlsxWorkbook.Open(path);

            Assert.Equal(new[] { "Summary", "Preview" }, book.Sheets.Select(s => s.Name));
            var sheet = book.ReadSheet("Preview");
            // Three rows are the header and the two data rows.
            Assert.Equal((3, 2), (sheet.MaxRow, sheet.MaxColumn));
            Assert.Equal(new[] { "Line", "2", "=SUM(A1)" }, new[] { sheet.Text(1, 1), sheet.Text(3, 1), sheet.Text(3, 2) });
            Assert.Equal("2 rows", book.ReadSheet("Summary").Text(2, 2));
        }
        finally { File.Delete(path); }
        // Three bytes are not a workbook, so Load must throw XlsxException rather than return an
        // empty book.
        Assert.Throws<XlsxException>(() => XlsxWorkbook.Load(new byte[] { 1, 2, 3 }));
    }
}
