/*
 * View-placer host: Read builds a PlacerInventory with progress reports, Preview and Apply act on
 * a PlacerJob, and PickArea, Open and ReloadLatest call back with an outcome or a string.
 */
using System;
using RevitTools.Core.Placement;

namespace RevitTools.Ui.Hosting
{
    public interface IViewPlacerHost
    {
        ViewPlacerSetup Setup { get; }
        void Read(Func<string, int, int, bool> progress, Action<ReportOutcome<PlacerInventory>> done);
        void Preview(PlacerJob job, Action<ReportOutcome<PlacementPlan>> done);
        /// <summary>
        /// Apply takes the same PlacerJob as Preview plus a confirmed fingerprint, and its result
        /// can carry a replanned plan.
        /// </summary>
        void Apply(PlacerJob job, string confirmedFingerprint, Action<ReportOutcome<PlacerApplyResult>> done);
        void PickArea(Action<ReportOutcome<AreaPick>> done);
        void Open(long id, Action<string> done);
        void ReloadLatest(Action<string> done);

        event EventHandler ModelChanged;
        void Detach();
    }
}
