using System.Collections.Generic;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// The outline the room tool picked and the gaps its boundary ran through
    /// that were not walls.
    /// </summary>
    public sealed class TraceResult
    {
        public TraceResult(
            IReadOnlyList<Vec> outline,
            IReadOnlyList<(Vec A, Vec B)> gapsClosed,
            IReadOnlyList<(Vec A, Vec B)> unconfirmed = null)
        {
            Outline = outline;
            GapsClosed = gapsClosed;
            Unconfirmed = unconfirmed ?? gapsClosed;
        }

        /// <summary>
        /// The closings a door cannot explain. They are bridged still; they
        /// just are not announced as doors.
        /// </summary>
        public IReadOnlyList<(Vec A, Vec B)> Unconfirmed { get; private set; }

        /// <summary>Null when no room enclosed the click.</summary>
        public IReadOnlyList<Vec> Outline { get; private set; }

        /// <summary>The gaps bridged to make that boundary.</summary>
        public IReadOnlyList<(Vec A, Vec B)> GapsClosed { get; private set; }

    }
}
