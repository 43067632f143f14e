using ZalveRix.Core.SheetSet;
using Xunit;

namespace ZalveRix.Core.Tests;

public class SheetSetTests
{
    [Fact]
    public void APastedListWithNamesFirstIsReadWithItsColumnsSwapped()
    {
        var list = SheetListReader.FromPaste(PastedTableParser.Parse("Cover\tM-001\nFirst floor plan\tM-101\n"), false);

        Assert.Equal(new[] { "M-001", "M-101" }, list.Rows.Select(r => r.Number));
        Assert.Equal("First floor plan", list.Rows[1].Name);
        Assert.Contains(list.Notes, n => n.Contains("columns were swapped"));
    }

    [Fact]
    public void CommasInsideNamesDoNotSplitThePaste()
    {
        Assert.Equal(PasteSeparator.FirstSpace, PastedTableParser.Parse("M-101 Plan, north\nM-102 Plan, south").Separator);
        Assert.Equal(PasteSeparator.Comma, PastedTableParser.Parse("M-101,Plan\nM-102,Section").Separator);
        Assert.Equal("Plan, south", SheetListReader.FromPaste(PastedTableParser.Parse("M-101 Plan, north\nM-102 Plan, south"), false).Rows[1].Name);
    }
}
