/*
 * Sheet-set planning is exercised from pasted text to a finished plan, with nothing written to
 * disk. The flow is PastedTableParser.Parse, which picks a separator, then
 * SheetListReader.FromPaste, which finds the number and name columns, then SheetRow items, then
 * SheetSetPlanner.Plan. Plan gives each row a status, a file name, a path and a layout, and
 * decides whether the whole set can run. File existence and the open-file check come in as
 * delegates, so each case can be forced, and a disposable TempFolder holds the real files.
 */
using ZalveRix.Core.SheetSet;
using Xunit;

namespace ZalveRix.Core.Tests;

public class SheetSetTests
{
    [Fact]
    public void ASheetSetIsPlannedFromAPastedListOneDrawingPerSheet()
    {
        using var folder = new TempFolder();
        var template = folder.File("Template.dwg", "template");
        var made = folder.File("M-101 Plan.dwg", "made before");
        // The fourth pasted row has an empty number column, so it is planned as NoNumber.
        var list = SheetListReader.FromPaste(PastedTableParser.Parse("M-001\tCover\nM-101\tPlan\nM-102\tPlan: roof\n\tNo number\n"), false);
        var rows = list.Rows.Select(r => new SheetRow { Number = r.Number, Title = r.Name }).ToList();
        // Only the third row gets its own background, and it is the template file itself.
        rows[2].Background = template;

        // The name pattern fills {number} and {title}. File.Exists finds the M-101 file made
        // above, and p => false reports no drawing as open.
        var plan = SheetSetPlanner.Plan(rows, template, folder.Path, "{number} {title}", "Job 12", false, File.Exists, p => false);

        Assert.Equal(new[] { SheetStatus.WillMake, SheetStatus.FileExists, SheetStatus.WillMake, SheetStatus.NoNumber }, plan.Rows.Select(r => r.Status));
        // The colon in "Plan: roof" becomes a hyphen in the file name.
        Assert.Equal(new[] { "M-001 Cover.dwg", "M-101 Plan.dwg", "M-102 Plan- roof.dwg" }, plan.Rows.Take(3).Select(r => r.FileName));
        Assert.Equal(Path.Combine(folder.Path, "M-001 Cover.dwg"), plan.Rows[0].Path);
        // The layout takes the sheet number, not the title.
        Assert.Equal("M-102", plan.Rows[2].Layout);
        // The background is kept as the bare file name, with FullPath false.
        Assert.Equal(("Template.dwg", false), (plan.Rows[2].Background.Path, plan.Rows[2].Background.FullPath));
        Assert.True(plan.CanRun);
        // Two rows can run: the two WillMake rows. The existing file and the numberless row are
        // not counted.
        Assert.Equal(2, plan.RunCount);
        // With the flag set to true, the row whose file already exists is counted too, so 2
        // becomes 3.
        Assert.Equal(3, SheetSetPlanner.Plan(rows, template, folder.Path, "{number} {title}", "", true, File.Exists, p => false).RunCount);
        // Planning, even with that flag, leaves the existing drawing's contents as they were.
        Assert.Equal("made before", File.ReadAllText(made));
    }

    [Fact]
    public void NothingIsMadeWithoutTemplateOrFolderAndOneFileNameIsMadeOnce()
    {
        using var folder = new TempFolder();
        var template = folder.File("Template.dwg", "template");
        var rows = new List<SheetRow> { new SheetRow { Number = "M-101" }, new SheetRow { Number = "M-102", Background = "/nowhere/x.dwg" }, new SheetRow { Number = "M-103" } };

        // "{project}.dwg" gives all three rows "Job 12.dwg", so only the first keeps WillMake.
        var plan = SheetSetPlanner.Plan(rows, template, folder.Path, "{project}.dwg", "Job 12", false, File.Exists, p => false);
        Assert.Equal(new[] { SheetStatus.WillMake, SheetStatus.SameFileName, SheetStatus.SameFileName }, plan.Rows.Select(r => r.Status));
        // With distinct names, the second row's background path, which does not exist, shows as
        // BackgroundMissing.
        Assert.Equal(SheetStatus.BackgroundMissing, SheetSetPlanner.Plan(rows, template, folder.Path, "{number}.dwg", "", false, File.Exists, p => false).Rows[1].Status);
        Assert.Equal(SheetStatus.OpenInAutoCad, SheetSetPlanner.Plan(rows, template, folder.Path, "{number}.dwg", "", false, File.Exists, p => true).Rows[0].Status);
        // An empty project makes "{project}" yield no name at all.
        Assert.Equal(SheetStatus.NoFileName, SheetSetPlanner.Plan(rows, template, folder.Path, "{project}", "", false, File.Exists, p => false).Rows[0].Status);

        // With no template, no plan can run.
        Assert.False(SheetSetPlanner.Plan(rows, "", folder.Path, "{number}.dwg", "", false, File.Exists, p => false).CanRun);
        Assert.Contains("cannot be found", SheetSetPlanner.Plan(rows, template + "x", folder.Path, "{number}.dwg", "", false, File.Exists, p => false).Blocker);
        // A folder that is only a space still produces a blocker.
        Assert.NotNull(SheetSetPlanner.Plan(rows, template, " ", "{number}.dwg", "", false, File.Exists, p => false).Blocker);
    }

    [Fact]
    public void APastedListWithNamesFirstIsReadWithItsColumnsSwapped()
    {
        // No header is given, but the numbers sit in the second column, so the reader swaps the
        // columns and notes it.
        var list = SheetListReader.FromPaste(PastedTableParser.Parse("Cover\tM-001\nFirst floor plan\tM-101\n"), false);

        Assert.Equal(new[] { "M-001", "M-101" }, list.Rows.Select(r => r.Number));
        Assert.Equal("First floor plan", list.Rows[1].Name);
        Assert.Contains(list.Notes, n => n.Contains("columns were swapped"));
    }

    [Fact]
    public void AHeaderRowWithTheTitleBlockFirstDoesNotReadItAsTheNumberOrName()
    {
        // In both headers the title block column comes first. That column goes to TitleBlock, and
        // number and name are still found in either order.
        var noNumber = SheetListReader.FromPaste(PastedTableParser.Parse("Title block\tTitle\tSheet\nA1\tCover\tM-001\n"), true);
        var noName = SheetListReader.FromPaste(PastedTableParser.Parse("Title block\tSheet number\tSheet\nA1\tM-001\tCover\n"), true);

        Assert.Equal(("M-001", "Cover", "A1"), (noNumber.Rows[0].Number, noNumber.Rows[0].Name, noNumber.Rows[0].TitleBlock));
        Assert.Equal(("M-001", "Cover", "A1"), (noName.Rows[0].Number, noName.Rows[0].Name, noName.Rows[0].TitleBlock));
    }

    [Fact]
    public void CommasInsideNamesDoNotSplitThePaste()
    {
        // Splitting at the first space keeps each name's comma inside the name; plain
        // "number,name" lines use the comma.
        Assert.Equal(PasteSeparator.FirstSpace, PastedTableParser.Parse("M-101 Plan, north\nM-102 Plan, south").Separator);
        Assert.Equal(PasteSeparator.Comma, PastedTableParser.Parse("M-101,Plan\nM-102,Section").Separator);
        Assert.Equal("Plan, south", SheetListReader.FromPaste(PastedTableParser.Parse("M-101 Plan, north\nM-102 Plan, south"), false).Rows[1].Name);
    }
}
