/*
 * Takeoff host that exposes both a model name and a model id, runs requests into TakeoffInput, and
 * answers Select and ZoomTo with a string.
 */
using System;
using System.Collections.Generic;
using RevitTools.Core.Takeoff;

namespace RevitTools.Ui.Hosting
{
    public interface ITakeoffHost
    {
        string ModelName { get; }
        string ModelId { get; }
        void Run(TakeoffRequest request, Action<ReportOutcome<TakeoffInput>> done);
        void Select(IReadOnlyList<long> ids, Action<string> done);
        void ZoomTo(long id, Action<string> done);
        event EventHandler ModelChanged;
        void Detach();
    }
}
