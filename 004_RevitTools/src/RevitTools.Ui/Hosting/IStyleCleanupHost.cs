/*
 * Style-cleanup host working in two tracks: Read, Preview and Apply act on the current model's
 * StyleInventory, while OpenDocuments, ReadOther and the copy-in pair act on another open
 * document. Apply and ApplyCopyIn both take a confirmed fingerprint alongside their request.
 */
using System;
using System.Collections.Generic;
using RevitTools.Core.Styles;

namespace RevitTools.Ui.Hosting
{
    public interface IStyleCleanupHost
    {
        StyleCleanupSetup Setup { get; }
        /// <summary>
        /// Read alone takes a progress delegate, called with a string and two integers and
        /// returning a bool.
        /// </summary>
        void Read(Func<string, int, int, bool> progress, Action<ReportOutcome<StyleInventory>> done);
        void Preview(StyleRequest request, Action<ReportOutcome<StylePlan>> done);
        void Apply(StyleRequest request, string confirmedFingerprint, Action<ReportOutcome<StyleApplyResult<StylePlan>>> done);
        void OpenDocuments(Action<ReportOutcome<List<OpenDocumentChoice>>> done);
        void ReadOther(string key, Action<ReportOutcome<StyleInventory>> done);
        /// <summary>
        /// Copy-in mirrors the preview and apply pair: PreviewCopyIn returns a CopyInPlan, and
        /// ApplyCopyIn reuses the StyleApplyResult wrapper, typed on CopyInPlan.
        /// </summary>
        void PreviewCopyIn(CopyInRequest request, Action<ReportOutcome<CopyInPlan>> done);
        void ApplyCopyIn(CopyInRequest request, string confirmedFingerprint, Action<ReportOutcome<StyleApplyResult<CopyInPlan>>> done);
        void Select(IReadOnlyList<long> elementIds, Action<string> done);
        void ZoomTo(long elementId, Action<string> done);
        void ReloadLatest(Action<string> done);
        event EventHandler ModelChanged;
        void Detach();
    }
}
