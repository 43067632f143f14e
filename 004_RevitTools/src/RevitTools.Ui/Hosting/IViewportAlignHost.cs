/*
 * Viewport-align host: Read builds a LayoutInventory with progress reports, then Preview and Apply
 * act on a LayoutJob, and Apply also takes a confirmed fingerprint.
 */
using System;
using System.Collections.Generic;
using RevitTools.Core.Layout;

namespace RevitTools.Ui.Hosting
{
    public interface IViewportAlignHost
    {
        ViewportAlignSetup Setup { get; }
        void Read(Func<string, int, int, bool> progress, Action<ReportOutcome<LayoutInventory>> done);
        void Preview(LayoutJob job, Action<ReportOutcome<LayoutPlan>> done);
        void Apply(LayoutJob job, string confirmedFingerprint, Action<ReportOutcome<LayoutApplyResult>> done);
        /// <summary>
        /// SelectedItem calls back with a nullable id and a string, so a caller must handle the id
        /// being absent.
        /// </summary>
        void SelectedItem(Action<long?, string> done);
        /// <summary>
        /// PickZone reports a ZonePick holding a box, a title block type and a sheet number.
        /// </summary>
        void PickZone(Action<ReportOutcome<ZonePick>> done);
        void Select(IReadOnlyList<long> ids, Action<string> done);
        void ZoomTo(long id, Action<string> done);
        void ReloadLatest(Action<string> done);

        event EventHandler ModelChanged;
        void Detach();
    }
}
