/*
 * Popup definitions are checked with PopupRules: which answer Enter picks (DefaultId), which
 * Escape picks (CancelId), which popups are destructive, and what Copy puts on the clipboard.
 * Problems returning empty means a popup passes the rules. The page-setup column widths and the
 * window's opening height are also tested.
 */
using ZalveRix.Ui.Hosting;
using ZalveRix.Ui.Licensing;
using Xunit;

namespace ZalveRix.Ui.Tests;

public class PopupTests
{
    [Fact]
    public void TheLicensePromptOpensOnEnterKeyAndEscapeCloses()
    {
        var prompt = LicensePromptText.Popup("Sheets needs a Setwise for AutoCAD license.");

        Assert.Equal(LicensePromptText.EnterKeyId, PopupRules.DefaultId(prompt));
        Assert.Equal(LicensePromptText.CloseId, PopupRules.CancelId(prompt));
        // The answer order is EnterKey, Buy, Close, and the first of these is the default.
        Assert.Equal(new[] { "EnterKey", "Buy", "Close" }, prompt.AnswerIds);
        Assert.Empty(PopupRules.Problems(prompt));
    }

    [Fact]
    public void ALicenseThatWouldGoIsNeverTheDefaultAndKeepingItIsEscape()
    {
        // Removing or moving the license are both destructive, so Keep is both the default and the
        // Escape answer.
        foreach (var popup in new[] { PopupTexts.RemoveLicense(@"C:\Users\a\AppData\Roaming\VelviFen\SetwiseAutoCAD"), PopupTexts.MoveLicense("Setwise", "velvifen.com") })
        {
            Assert.True(PopupRules.IsDestructive(popup));
            Assert.Equal(PopupTexts.KeepId, PopupRules.DefaultId(popup));
            Assert.Equal(PopupTexts.KeepId, PopupRules.CancelId(popup));
            Assert.Null(PopupRules.CoralId(popup));
            Assert.Empty(PopupRules.Problems(popup));
        }
        // Converting to offline is not destructive, so its Do answer stays the default.
        var convert = PopupTexts.ConvertToOffline("Setwise", "velvifen.com", "support@velvifen.com");
        Assert.Equal(PopupTexts.DoId, PopupRules.DefaultId(convert));
        Assert.Empty(PopupRules.Problems(convert));
    }

    [Fact]
    public void AStoppedCommandOffersItsReasonAndLogToCopy()
    {
        var popup = PopupTexts.Unexpected("SWSHEETSET", "The template is locked.", "/logs/setwise-20261210.log");

        Assert.True(PopupRules.ShowsCopy(popup.Kind));
        // The copy text is the stop line, the reason and the log line, separated by blank lines.
        Assert.Equal("SWSHEETSET stopped because of an unexpected problem" + Environment.NewLine + Environment.NewLine
            + "The template is locked." + Environment.NewLine + Environment.NewLine + "Details were written to /logs/setwise-20261210.log",
            PopupRules.CopyText(popup));
        Assert.Empty(PopupRules.Problems(popup));
    }

    [Fact]
    public void PageSetupColumnsShareTheSpareWidthByWeightAndKeepTheirMinimums()
    {
        var columns = PageSetupLayout.Columns(PageSetupLayout.ListWidth(PageSetupLayout.OpeningWidth));
        // At the opening width, the columns fill the list exactly: the window width minus the
        // window and list chrome.
        Assert.Equal(PageSetupLayout.OpeningWidth - PageSetupLayout.WindowChrome - PageSetupLayout.ListChrome, columns.Sum(), 6);
        // The first column gets no share of the spare width and stays at its minimum.
        Assert.Equal(PageSetupLayout.Minimums[0], columns[0]);
        // The second column grows 1.5 times as much as the third above their minimums.
        Assert.Equal(1.5 * (columns[2] - PageSetupLayout.Minimums[2]), columns[1] - PageSetupLayout.Minimums[1], 6);

        // At 400, which leaves no spare width, every column is at its minimum.
        Assert.Equal(PageSetupLayout.Minimums, PageSetupLayout.Columns(400));
        // A first argument of 450 gives 450, while 1400 is capped at the third argument, 860.
        Assert.Equal(450, WindowLayout.OpeningHeight(450, 500, 860));
        Assert.Equal(860, WindowLayout.OpeningHeight(1400, 500, 860));
    }
}
