using System;
using System.Collections.Generic;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    /// <summary>One step under a check line: a place to look at, or an
    /// action to take.</summary>
    public sealed class DuctReportStep
    {
        /// <summary>
        /// A null text becomes empty.
        /// </summary>
        public DuctReportStep(string text, Vec at, int riseDrop = -1,
            bool action = false) { Text = text ?? string.Empty; At = at;
            RiseDrop = riseDrop; Action = action; }
        /// <summary>An edit to make, where other steps only mark places.</summary>
        public bool Action { get; }
        /// <summary>The rise/drop number in the list, or -1.</summary>
        public int RiseDrop { get; }
        public string Text { get; }
        public Vec At { get; }
    }

    /// <summary>One line of the checklist.</summary>
    public sealed class DuctCheckLine
    {
        /// <summary>
        /// Null steps become an empty array, so Steps is never null. The report reads Steps.Count
        /// without a null test.
        /// </summary>
        public DuctCheckLine(string text, Vec at,
            DuctCheckRank rank = DuctCheckRank.Build,
            IReadOnlyList<DuctReportStep> steps = null, bool stepsListed = false,
            int riseDrop = -1)
        { Text = text ?? string.Empty; At = at; Rank = rank;
          Steps = steps ?? Array.Empty<DuctReportStep>();
          StepsListed = stepsListed; RiseDrop = riseDrop; }
        public Vec At { get; }
        public int RiseDrop { get; }
        public string Text { get; }
        public DuctCheckRank Rank { get; }
        public IReadOnlyList<DuctReportStep> Steps { get; }
        public bool StepsListed { get; }
        /// <summary>
        /// Gives only text and place, so a line can be taken apart as (text, at).
        /// </summary>
        public void Deconstruct(out string text, out Vec at)
        { text = Text; at = At; }
    }
}
