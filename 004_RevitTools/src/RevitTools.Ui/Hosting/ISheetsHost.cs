/*
 * Sheets host that loads a SheetModel, previews a SheetsRequest into a SheetPlan, and applies it
 * with a confirmed fingerprint; building the drawing index also takes a fingerprint. Every method
 * reports through a callback except LoadIndexRecord, the only method that returns its value
 * directly.
 */
using System;
using RevitTools.Core.Sheets;

namespace RevitTools.Ui.Hosting
{
    public interface ISheetsHost
    {
        SheetsSetup Setup { get; }
        void LoadSheets(Action<ReportOutcome<SheetModel>> done);
        void PreviewSheets(SheetsRequest request, Action<ReportOutcome<SheetPlan>> done);
        /// <summary>
        /// ApplySheets wraps its plan in ApplyResult, so the caller gets the applied SheetPlan back
        /// inside the outcome.
        /// </summary>
        void ApplySheets(SheetsRequest request, string confirmedFingerprint, Action<ReportOutcome<ApplyResult<SheetPlan>>> done);
        void DrawingIndex(DrawingIndexSpec spec, string confirmedFingerprint, Action<ReportOutcome<DrawingIndexState>> done);
        IndexRecord LoadIndexRecord();
        void ReloadLatest(Action<string> done);
        void OpenSheet(long sheetId, Action<string> done);

        event EventHandler ModelChanged;
        void Detach();
    }
}
