/*
 * Open-ends host that exposes a Setup snapshot, runs requests into OpenEndsResult, and zooms by a
 * whole OpenEnd row instead of a bare element id.
 */
using System;
using System.Collections.Generic;
using RevitTools.Core.OpenEnds;

namespace RevitTools.Ui.Hosting
{
    public interface IOpenEndsHost
    {
        OpenEndsSetup Setup { get; }
        void Run(OpenEndsRequest request, Action<ReportOutcome<OpenEndsResult>> done);
        void ZoomTo(OpenEnd row, Action<string> done);
        void Select(IReadOnlyList<long> elementIds, Action<string> done);

        event EventHandler ModelChanged;
        void Detach();
    }
}
