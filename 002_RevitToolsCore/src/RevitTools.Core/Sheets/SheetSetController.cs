using System.Collections.Generic;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Sheets
{
    /// <summary>Outcome of applying the set in work.</summary>
    public sealed class ApplyOutcome
    {
        /// <summary>True once the model was changed; false where what was shown had to be looked at again first.</summary>
        public bool Applied { get; set; }

        /// <summary>What the screen should say next, one line each.</summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>The ids of the sheets a run created, keyed by row.</summary>
        public Dictionary<int, long> CreatedIds { get; } = new Dictionary<int, long>();
    }

}
