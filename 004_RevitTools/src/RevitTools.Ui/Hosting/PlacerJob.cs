/*
 * Bundles a view-placement job, a request, placer settings, align settings and progress, and
 * PlanFor hands all of them to PlacerPlanner. PlacerApplyResult pairs the plan with its outcome
 * and a replan flag and reason.
 */
using System;
using RevitTools.Core.Layout;
using RevitTools.Core.Placement;

namespace RevitTools.Ui.Hosting
{
    public sealed class PlacerJob
    {
        /// <summary>
        /// Request and both settings objects start as fresh instances, so PlanFor passes non-null
        /// values unless a caller assigns null.
        /// </summary>
        public PlacerRequest Request { get; set; } = new PlacerRequest();
        public ViewPlacerSettings Settings { get; set; } = new ViewPlacerSettings();
        public ViewportAlignSettings Align { get; set; } = new ViewportAlignSettings();
        public Func<string, int, int, bool> Progress { get; set; } = (s, d, t) => true;

        /// <summary>
        /// Unlike LayoutJob there is no branch here; every call goes straight to
        /// PlacerPlanner.Plan.
        /// </summary>
        public PlacementPlan PlanFor(PlacerInventory inventory)
        {
            return PlacerPlanner.Plan(inventory, Request, Settings, Align);
        }
    }

    public sealed class PlacerApplyResult
    {
        public PlacementPlan Plan { get; set; }
        public PlacerApplyOutcome Outcome { get; set; } = new PlacerApplyOutcome();
        public bool Replanned { get; set; }
        public string ReplanReason { get; set; } = string.Empty;
    }
}
