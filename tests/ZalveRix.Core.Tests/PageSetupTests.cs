/*
 * Plans and applies a named page setup to each layout of drawings in a temp folder. A fake access
 * writes the setup name and the changed layouts as text. The tests check which layouts change, the
 * backup manifest, and how a locked drawing blocks the run or is skipped.
 */
using ZalveRix.Core.PageSetup;
using Xunit;

namespace ZalveRix.Core.Tests;

public class PageSetupTests
{
    /// <summary>Writes the setup's name and the layouts onto the copy; the check finds it as planned.</summary>
    sealed class Drawings : IPageSetupDrawingAccess
    {
        public DrawingSetupRead Read(string path) => throw new NotSupportedException();
        /// <summary>
        /// Only the layouts passed in are written, so the file shows which ones the runner chose to
        /// change.
        /// </summary>
        public void Write(string sourcePath, string tempPath, PageSetupInfo setup, IReadOnlyList<string> layouts) =>
            File.WriteAllText(tempPath, setup.Name + ": " + string.Join(",", layouts));
        public string Verify(string originalPath, string newPath, PageSetupInfo setup, IReadOnlyList<string> layouts) => null;
    }

    /// <summary>
    /// Its name and fingerprint equal those of M-102 below, while M-101 differs in both.
    /// </summary>
    static readonly PageSetupInfo ArchD = new PageSetupInfo { Name = "ARCH D", Fingerprint = "plotter|36x24", SourceFile = @"C:\Standards\Setups.dwg" };

    static PageSetupFileState Drawing(string path, bool locked = false) => new PageSetupFileState
    {
        Path = path, Stamp = "s", Locked = locked,
        Read = new DrawingSetupRead
        {
            Layouts =
            {
                new LayoutSetupInfo { TabOrder = 1, Name = "M-101", SetupName = "old", Fingerprint = "printer|11x17" },
                new LayoutSetupInfo { TabOrder = 2, Name = "M-102", SetupName = "ARCH D", Fingerprint = "plotter|36x24" },
            },
        },
    };

    [Fact]
    public void ALayoutThatWillChangeIsAppliedAndOneAlreadyTheSameIsLeft()
    {
        using var folder = new TempFolder();
        var path = folder.File("M.dwg", "drawing");
        var job = new PageSetupJob(@"C:\Work\Current.dwg") { Setup = ArchD };

        var plan = PageSetupPlanner.Plan(job, new[] { Drawing(path) });

        Assert.Equal(new[] { PageSetupStatus.WillChange, PageSetupStatus.AlreadySame }, plan.Rows.Select(r => r.Status));
        Assert.True(plan.CanApply(false));
        Assert.Equal(1, plan.ReadyCount);
        // M-101 is written and M-102 is counted as already the same, which gives the (1, 1) counts
        // and the file text checked next.
        var result = PageSetupRunner.Run(plan, new Drawings(), false, new DateTime(2026, 12, 10), p => "s", p => false, null);

        Assert.True(result.Ok);
        Assert.Equal((1, 1), (result.ChangedLayouts, result.SameLayouts));
        Assert.Equal("ARCH D: M-101", File.ReadAllText(path));
        Assert.True(File.Exists(Path.Combine(result.BackupFolder, "manifest.json")));
    }

    [Fact]
    public void ALockedDrawingNeedsAttentionAndIsSkippedOnlyWhenAskedTo()
    {
        using var folder = new TempFolder();
        var free = folder.File("A.dwg", "drawing A");
        var locked = folder.File("B.dwg", "drawing B");
        var plan = PageSetupPlanner.Plan(new PageSetupJob("") { Setup = ArchD }, new[] { Drawing(free), Drawing(locked, locked: true) });

        // Rows go one per layout, so the free drawing fills rows 0 and 1 and the locked drawing's
        // row comes third.
        Assert.Equal(PageSetupStatus.Locked, plan.Rows[2].Status);
        Assert.False(plan.CanApply(false));
        // With the skip flag false, the locked drawing stops the whole run. Set to true, the run
        // changes the free drawing, lists the locked one in Skipped by file name and leaves it
        // untouched.
        Assert.Equal("Some drawings need attention first.", PageSetupRunner.Run(plan, new Drawings(), false, DateTime.Now, p => "s", null, null).Problem);

        var result = PageSetupRunner.Run(plan, new Drawings(), true, DateTime.Now, p => "s", null, null);
        Assert.Equal(new[] { "A.dwg" }, result.ChangedDrawings);
        Assert.Single(result.Skipped);
        Assert.StartsWith("B.dwg", result.Skipped[0]);
        Assert.Equal("drawing B", File.ReadAllText(locked));
    }
}
