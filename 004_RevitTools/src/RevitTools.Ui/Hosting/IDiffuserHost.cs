/*
 * Callback-based diffuser host: Run reports a ReportOutcome of DiffuserResult, Select reports a
 * string, ModelChanged signals model edits, and Detach drops the link.
 */
using System;
using System.Collections.Generic;
using RevitTools.Core.Diffusers;

namespace RevitTools.Ui.Hosting
{
    public interface IDiffuserHost
    {
        string ModelName { get; }
        void Run(DiffuserRequest request, Action<ReportOutcome<DiffuserResult>> done);
        void Select(IReadOnlyList<long> elementIds, Action<string> done);
        event EventHandler ModelChanged;
        void Detach();
    }
}
