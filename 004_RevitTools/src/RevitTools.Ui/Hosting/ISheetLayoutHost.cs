/*
 * Extends the viewport-align host with sheet standards: ActiveSheet reports the current sheet or a
 * message, PreviewStandard returns a StandardPlan, ApplyStandard also takes a confirmed
 * fingerprint, and ShowIssue targets ids and a box on a sheet.
 */
using System;
using RevitTools.Core.Layout;

namespace RevitTools.Ui.Hosting
{
    public interface ISheetLayoutHost : IViewportAlignHost
    {
        void ActiveSheet(Action<ActiveSheetInfo, string> done);
        void PreviewStandard(StandardJob job, Action<ReportOutcome<StandardPlan>> done);
        void ApplyStandard(StandardJob job, string confirmedFingerprint, Action<ReportOutcome<StandardApplyResult>> done);
        void ShowIssue(long sheetId, System.Collections.Generic.IReadOnlyList<long> ids, Box2 area, Action<string> done);
    }
}
