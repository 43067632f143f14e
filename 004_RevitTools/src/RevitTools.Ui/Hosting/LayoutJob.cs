/*
 * Bundles a viewport layout job, either an align or a position request with shared settings and
 * progress, and PlanFor picks the planner. LayoutApplyResult pairs the plan with its outcome and a
 * replan flag and reason.
 */
using System;
using RevitTools.Core.Layout;

namespace RevitTools.Ui.Hosting
{
    public sealed class LayoutJob
    {
        public AlignRequest Align { get; set; }
        public PositionRequest Position { get; set; }

        public ViewportAlignSettings Settings { get; set; } = new ViewportAlignSettings();
        /// <summary>
        /// The default progress delegate returns true for every call, so the job always carries a
        /// non-null delegate.
        /// </summary>
        public Func<string, int, int, bool> Progress { get; set; } = (s, d, t) => true;

        /// <summary>
        /// Align wins: with both requests set only AlignPlanner runs. With neither set, it throws
        /// InvalidOperationException rather than returning a plan.
        /// </summary>
        public LayoutPlan PlanFor(LayoutInventory inventory)
        {
            if (Align != null) return AlignPlanner.Plan(inventory, Align, Settings);
            if (Position != null) return PositionPlanner.Plan(inventory, Position, Settings);
            throw new InvalidOperationException("Nothing to plan.");
        }
    }

    public sealed class LayoutApplyResult
    {
        public LayoutPlan Plan { get; set; }
        public LayoutApplyOutcome Outcome { get; set; } = new LayoutApplyOutcome();
        public bool Replanned { get; set; }
        public string ReplanReason { get; set; } = string.Empty;
    }
}
