using RevitTools.Core.Json;
using RevitTools.Core.Takeoff;
using Xunit;

namespace RevitTools.Core.Tests;

public class WeightRulesTests
{
    // The Takeoff window keeps the rules in the settings file and in the office file: what is read back weighs the same.
    [Fact]
    public void SavedRulesReadBackWeighTheSameAndStarterRulesStayOff()
    {
        var rules = WeightRules.Starter();
        var pipe = new TakeoffItem { Kind = TakeoffKind.Pipe, DiameterIn = 2, LengthFt = 10, PipeType = "Standard" };
        Assert.False(rules.Confirmed);
        Assert.Null(TakeoffEngine.Measure(pipe, rules).WeightLb);

        rules.Confirmed = true;
        rules.PipeTypeTables["Standard"] = "Steel, Schedule 40";
        var read = WeightRules.FromJson((JsonObject)MiniJson.Parse(MiniJson.Indented(rules.ToJson())));

        Assert.Equal(36.5, TakeoffEngine.Measure(pipe, read).WeightLb!.Value, 6);
        Assert.Equal(rules.Describe(), read.Describe());
        Assert.Null(WeightRules.FromJson(null));
    }
}
