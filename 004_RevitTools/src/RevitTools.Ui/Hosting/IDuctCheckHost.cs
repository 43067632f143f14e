/*
 * Duct-check host with the same callback style: Run yields a ReportOutcome of DuctResult, Select
 * and ZoomTo report a string, ModelChanged signals edits, and Detach ends it.
 */
using System;
using System.Collections.Generic;
using RevitTools.Core.DuctCheck;

namespace RevitTools.Ui.Hosting
{
    public interface IDuctCheckHost
    {
        string ModelName { get; }
        void Run(DuctCheckRequest request, Action<ReportOutcome<DuctResult>> done);
        void Select(IReadOnlyList<long> elementIds, Action<string> done);
        void ZoomTo(long elementId, Action<string> done);
        event EventHandler ModelChanged;
        void Detach();
    }
}
