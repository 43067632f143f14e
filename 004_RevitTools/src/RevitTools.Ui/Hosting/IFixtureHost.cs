/*
 * Fixture host that reads rather than runs: Read returns a ReportOutcome of FixtureInput, Select
 * and ZoomTo answer with a string, and ModelChanged plus Detach manage the link.
 */
using System;
using System.Collections.Generic;
using RevitTools.Core.Fixtures;

namespace RevitTools.Ui.Hosting
{
    public interface IFixtureHost
    {
        string ModelName { get; }
        void Read(FixtureRequest request, Action<ReportOutcome<FixtureInput>> done);
        void Select(IReadOnlyList<long> elementIds, Action<string> done);
        void ZoomTo(long elementId, Action<string> done);
        event EventHandler ModelChanged;
        void Detach();
    }
}
