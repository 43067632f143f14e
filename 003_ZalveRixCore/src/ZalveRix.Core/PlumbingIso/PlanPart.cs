using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>A plumbing symbol as found on the plan: where it sits, its extents, block name, layer and tag.</summary>
    public sealed class PlanPart
    {
        public PlanPart(Vec at, Vec min, Vec max, string name, string layer, string tag)
        {
            At = at;
            Min = min;
            Max = max;
            // Null becomes empty and padding is dropped before word matching.
            Name = (name ?? string.Empty).Trim();
            Layer = (layer ?? string.Empty).Trim();
            Tag = FixtureTags.Clean(tag);
        }

        public Vec At { get; }
        public Vec Min { get; }
        public Vec Max { get; }
        /// <summary>
        /// Centre of the extents, not the insertion point: Min (0,0) and Max (2,4) give (1,2).
        /// </summary>
        public Vec Middle => (Min + Max) * 0.5;
        public string Name { get; }
        public string Layer { get; }
        public string Tag { get; }
    }
}
