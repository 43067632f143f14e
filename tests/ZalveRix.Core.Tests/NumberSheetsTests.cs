/*
 * Plans and runs sheet renumbering on real files in a temp folder, through a fake drawing access
 * that writes the new numbers as plain text. The tests check numbering order, the backup and undo,
 * the statuses that block a run, the check for a drawing saved since the preview, removal of a Y
 * number, and number replacement inside sheet labels.
 */
using ZalveRix.Core.NumberSheets;
using Xunit;

namespace ZalveRix.Core.Tests;

/// <summary>A temporary folder the test's drawings live in, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder with the given prefix, so each
    /// test gets its own files.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("zcore-").FullName;

    public string File(string name, string text)
    {
        var path = System.IO.Path.Combine(Path, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The delete is recursive, so it also removes any backup folder the runner made under this
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

public class NumberSheetsTests
{
    /// <summary>Writes the new numbers as the drawing's text; the check of the copy finds it as planned.</summary>
    sealed class Drawings : ISheetDrawingAccess
    {
        /// <summary>
        /// Sheet hands the planner ready-made reads, so no layout is ever read here.
        /// </summary>
        public SheetLayoutRead ReadLayout(string path, string layoutName) => throw new NotSupportedException();
        public void WriteNumbers(string sourcePath, string tempPath, string layoutName, IReadOnlyList<NumberEdit> edits) =>
            File.WriteAllText(tempPath, string.Join(",", edits.Select(e => e.NewNumber)));
        public string Verify(string originalPath, string newPath, string layoutName, IReadOnlyList<NumberEdit> edits) => null;
    }

    /// <summary>
    /// Each text gets the handle "H" plus its X, so a handle shows which position was picked; the
    /// stamp "s" is what the runs' stamp function returns when the drawing is unchanged.
    /// </summary>
    static SheetFileState Sheet(string path, params (string Text, double X)[] texts)
    {
        var read = new SheetLayoutRead { LayoutFound = true, LayoutName = "Layout1" };
        foreach (var (text, x) in texts)
            read.Texts.Add(new TextCandidate { Handle = "H" + x, Layer = "NUM", Contents = text, X = x, Y = 2, Height = 0.2 });
        return new SheetFileState { Path = path, Stamp = "s", Read = read };
    }

    /// <summary>
    /// The pick sits at X 10, Y 2 on layer NUM with height 0.2; the sheets' texts at or near X 10
    /// are the X-number candidates.
    /// </summary>
    static NumberSet XOnlySet(string file) => new NumberSet
    {
        XOnly = true,
        StartAt = 1,
        X = new SheetTextPick { Layout = "Layout1", Layer = "NUM", File = file, X = 10, Y = 2, Height = 0.2 },
    };

    [Fact]
    public void SheetsAreNumberedInListOrderWithABackupThatUndoPutsBack()
    {
        using var folder = new TempFolder();
        var a = folder.File("A.dwg", "drawing A");
        var b = folder.File("B.dwg", "drawing B");

        var plan = NumberPlanner.Plan(XOnlySet(a), new[] { Sheet(a, ("7", 10)), Sheet(b, ("SHEET 3", 10.1)) });

        Assert.All(plan.Rows, r => Assert.Equal(SheetStatus.Ready, r.Status));
        // B's "SHEET 3" at X 10.1 is still found at the pick, and only its number is read.
        Assert.Equal(new[] { "7", "3" }, plan.Rows.Select(r => r.XNow));
        var result = NumberRunner.Run(plan, new Drawings(), false, new DateTime(2026, 12, 10, 9, 34, 0), p => "s");

        Assert.True(result.Ok);
        Assert.Equal(new[] { "A.dwg", "B.dwg" }, result.Done);
        // The fake writer put each sheet's new number in its file: numbering starts at 1 and
        // follows the list order.
        Assert.Equal(new[] { "1", "2" }, new[] { File.ReadAllText(a), File.ReadAllText(b) });
        var backup = NumberBackup.Open(result.BackupFolder);
        Assert.Equal(new[] { a, b }, backup.Copies.Keys.OrderBy(k => k));
        Assert.True(File.Exists(Path.Combine(result.BackupFolder, NumberBackup.ManifestName)));

        // Undo finds the last run's backup from the folder and copies both drawings back.
        var (restored, problems, _) = NumberRunner.UndoLastRun(folder.Path);
        Assert.Equal(2, restored);
        Assert.Empty(problems);
        Assert.Equal("drawing A", File.ReadAllText(a));
    }

    [Fact]
    public void TwoNumbersAtTheSpotOrATextWithoutOneNumberStopTheRunBeforeAnythingIsWritten()
    {
        using var folder = new TempFolder();
        var a = folder.File("A.dwg", "drawing A");
        var b = folder.File("B.dwg", "drawing B");

        var plan = NumberPlanner.Plan(XOnlySet(a), new[] { Sheet(a, ("7", 10.1), ("8", 9.9)), Sheet(b, ("3 OF 5", 10)) });

        // A has two candidates, at 10.1 and 9.9, around the pick, and B's "3 OF 5" holds two
        // numbers, so neither row is Ready.
        Assert.Equal(new[] { SheetStatus.MultipleX, SheetStatus.XNotOneNumber }, plan.Rows.Select(r => r.Status));
        Assert.StartsWith("More than one X text found", plan.Rows[0].StatusText);
        var result = NumberRunner.Run(plan, new Drawings(), false, DateTime.Now, p => "s");
        Assert.Equal("Some sheets need attention first.", result.Problem);
        Assert.Equal("drawing A", File.ReadAllText(a));
    }

    [Fact]
    public void ADrawingChangedSinceThePreviewStopsTheRunUnchanged()
    {
        using var folder = new TempFolder();
        var a = folder.File("A.dwg", "drawing A");

        var plan = NumberPlanner.Plan(XOnlySet(a), new[] { Sheet(a, ("7", 10)) });
        // The stamp function now returns something other than the planned "s", so the drawing
        // counts as saved since planning; the run stops before any backup folder is made.
        var result = NumberRunner.Run(plan, new Drawings(), false, DateTime.Now, p => "saved since");

        Assert.Contains("changed since the preview", result.Problem);
        Assert.Equal("drawing A", File.ReadAllText(a));
        Assert.False(Directory.Exists(Path.Combine(folder.Path, NumberBackup.RootName)));
    }

    [Fact]
    public void RemovingXAndYTakesTheYNumberOffASheetThatHasNoXText()
    {
        var set = new NumberSet
        {
            StartAt = 1,
            Total = 5,
            X = new SheetTextPick { Layout = "Layout1", Layer = "NUM", File = "A.dwg", X = 10, Y = 2, Height = 0.2 },
            Y = new SheetTextPick { Layout = "Layout1", Layer = "NUM", File = "A.dwg", X = 20, Y = 2, Height = 0.2 },
        };

        // The sheet has only the Y text at X 20, yet the row is Ready and points at that text
        // through handle H20.
        var row = NumberPlanner.PlanRemoval(set, new[] { Sheet("A.dwg", ("5", 20)) }, true).Rows[0];

        Assert.Equal(SheetStatus.Ready, row.Status);
        Assert.Equal("H20", row.YHandle);
    }

    [Fact]
    public void AParagraphBreakOrTheWordSheetLeavesTheNumbersToWrite()
    {
        // \P is the MText paragraph break, so only the 12 after it is replaced.
        Assert.Equal("SHEET\\P3", NumberText.Replace("SHEET\\P12", true, 3));
        Assert.Equal("SHEET 3 OF 5", NumberText.ReplacePair("SHEET #### OF ####", false, 3, 5));
    }
}
