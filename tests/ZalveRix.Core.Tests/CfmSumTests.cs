/*
 * Builds picked selections of flow tags and runs them through a session, checking sums by unit and
 * by system prefix, the log, the title text, and how repeated keys and unreadable text are
 * treated.
 */
using ZalveRix.Core.CfmSum;
using Xunit;

namespace ZalveRix.Core.Tests;

public class CfmSumTests
{
    /// <summary>
    /// Each text that CfmTagReader.Read cannot read goes to the not-counted list; the rest become
    /// counted items that carry their key.
    /// </summary>
    static CfmSelection Picked(params (string Text, string Key)[] tags)
    {
        var selection = new CfmSelection();
        foreach (var (text, key) in tags)
        {
            var tag = CfmTagReader.Read(new[] { text }, true);
            if (tag == null) selection.AddNotCounted(text, key);
            else selection.Counted.Add(new CfmItem(tag, text, key));
        }
        return selection;
    }

    [Fact]
    public void CfmAndGpmTagsAddUpToARunningTotalByType()
    {
        var session = new CfmSession();
        var now = new DateTime(2026, 12, 10, 9, 0, 0);

        session.Apply(Picked(("SA 125 CFM", "1"), ("MA 90 CFM", "2"), ("12 GPM", "3")), now);
        session.Apply(Picked(("SA 125 CFM", "1"), ("SA 1,200 CFM", "4"), ("see note", "5")), now.AddMinutes(2));

        // 1,415 is 125 + 90 + 1,200, because the second SA 125 has key 1 again and is counted
        // once; SA sums to 125 + 1,200 = 1,325, the log's 4 tags are keys 1 to 4, and the title
        // counts only the 3 CFM tags.
        Assert.Equal(1415, session.Totals.Total(FlowUnit.Cfm));
        Assert.Equal(12, session.Totals.Total(FlowUnit.Gpm));
        Assert.Equal(1, session.LastSkipped);
        Assert.Equal("1,415 CFM (MA 90, SA 1,325), 12 GPM", CfmSession.Amounts(session.Totals));
        Assert.EndsWith("Running total 1,415 CFM (MA 90, SA 1,325), 12 GPM from 4 tags", session.Log[session.Log.Count - 2]);
        Assert.Equal("Total: 1,415 CFM from 3 tags", CfmSumText.Title(session.Totals));
    }

    [Fact]
    public void WithoutTheRunningTotalEachSelectionStartsAgain()
    {
        var session = new CfmSession { RunningTotal = false };
        session.Apply(Picked(("SA 125 CFM", "1")), DateTime.Now);
        session.Apply(Picked(("EA 80 CFM", "2")), DateTime.Now);

        // With RunningTotal off, only the second selection's EA 80 remains.
        Assert.Equal(80, session.Totals.Total(FlowUnit.Cfm));
        Assert.Equal("80 CFM (EA 80)", CfmSession.Amounts(session.Totals));
        Assert.Equal("nothing to add", CfmSession.Amounts(new CfmTotals()));
    }
}
