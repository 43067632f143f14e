using RevitTools.Core.Json;
using RevitTools.Core.Layout;
using RevitTools.Core.Takeoff;
using Xunit;

namespace RevitTools.Core.Tests;

// What the Takeoff and Sheet Layout windows keep in the settings file.
public class WindowSettingsTests
{
    // The Takeoff window keeps the rules in the settings file and in the office file: what is read back weighs the same.
    [Fact]
    public void SavedRulesReadBackWeighTheSameAndStarterRulesStayOff()
    {
        var rules = WeightRules.Starter();
        var pipe = new TakeoffItem { Kind = TakeoffKind.Pipe, DiameterIn = 2, LengthFt = 10, PipeType = "Standard" };
        Assert.False(rules.Confirmed);
        // Starter rules are unconfirmed, so nothing is weighed until the user confirms them.
        Assert.Null(TakeoffEngine.Measure(pipe, rules).WeightLb);

        rules.Confirmed = true;
        rules.PipeTypeTables["Standard"] = "Steel, Schedule 40";
        // The rules go through indented JSON text and back, as in the settings file.
        var read = WeightRules.FromJson((JsonObject)MiniJson.Parse(MiniJson.Indented(rules.ToJson())));

        // 10 ft x 3.65 lb/ft = 36.5 lb, from the 2 in row of the mapped table after reading back.
        Assert.Equal(36.5, TakeoffEngine.Measure(pipe, read).WeightLb!.Value, 6);
        Assert.Equal(rules.Describe(), read.Describe());
        Assert.Null(WeightRules.FromJson(null));
    }

    // Sheet Layout keeps the standard items of each kind of sheet between sessions.
    [Fact]
    public void StandardLayoutReadsBackItsItemsAndLeavesOutAnUnreadableOffset()
    {
        var layout = new StandardLayout();
        // The 1/3 offset checks that a value with no exact decimal form reads back equal.
        layout.Items[StandardLayoutKind.Details] = new() { new StandardItem { Kind = "Text", Key = "GENERAL NOTES", Offset = new Vec2(0.1, 1.0 / 3) } };
        var json = layout.ToJson();
        ((List<object>)json.Get("Details")).Add(new JsonObject { { "kind", "Text" }, { "key", "bad" }, { "offset", "x,1" } });

        // The item with the offset "x,1" cannot be read, so it is dropped and the good item kept.
        var read = StandardLayout.FromJson((JsonObject)MiniJson.Parse(MiniJson.Indented(json)));

        var item = Assert.Single(read.For(StandardLayoutKind.Details));
        Assert.Equal(("GENERAL NOTES", new Vec2(0.1, 1.0 / 3)), (item.Key, item.Offset));
        Assert.Empty(read.For(StandardLayoutKind.Plans));
    }
}
