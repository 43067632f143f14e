/*
 * Outside-air host: Read turns a RoomRequest into a ReportOutcome of RoomInput, Select and ZoomTo
 * answer with a string, and ModelChanged plus Detach manage the link.
 */
using System;
using System.Collections.Generic;
using RevitTools.Core.OutsideAir;

namespace RevitTools.Ui.Hosting
{
    public interface IOutsideAirHost
    {
        string ModelName { get; }
        void Read(RoomRequest request, Action<ReportOutcome<RoomInput>> done);
        void Select(IReadOnlyList<long> elementIds, Action<string> done);
        void ZoomTo(long elementId, Action<string> done);
        event EventHandler ModelChanged;
        void Detach();
    }
}
