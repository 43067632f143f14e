namespace ZalveRix.Core.Harness
{
    /// How a scenario ended.
    public enum ScenarioStatus { Pass, Fail, Skip, Error }
}
