using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// The room a click is in: its boundary, and the gaps its boundary ran
    /// through that are not walls, which the exposure tool works out as doors.
    ///
    /// The boundary is the face the click picks out of the wall arrangement
    /// (see <see cref="FaceFinder"/>).
    /// </summary>
    public static class RoomFinder
    {
        /// <summary>
        /// Passed as the face finder's GapFt; the finder's use of it is not in view here.
        /// </summary>
        public const double GapFt = 2.0;

        /// <summary>No room is larger.</summary>
        public const double MaxRoomSf = 20000.0;

        /// <summary>
        /// A new options object on every call, so a caller that changes one does not change the
        /// next trace.
        /// </summary>
        public static FaceFinderOptions Options()
        {
            return new FaceFinderOptions
            {
                GapFt = GapFt,
                MaxRoomSf = MaxRoomSf,
                CloseDoorGaps = true
            };
        }

        public static TraceResult Find(
            IReadOnlyList<(Vec A, Vec B)> walls, Vec point, double unitsPerFoot, double maxArea,
            IReadOnlyList<(Vec A, Vec B)> doors = null)
        {
            // The caller's maxArea bounds this search, apart from the MaxRoomSf carried in the
            // options.
            FaceResult face = FaceArrangement.Build(walls, unitsPerFoot, Options()).FindSane(point, maxArea);
            if (face.Outline == null)
                return new TraceResult(null, Array.Empty<(Vec, Vec)>());
            IReadOnlyList<(Vec A, Vec B)> closings = face.GapsClosed;
            // A null door list and an empty one are treated alike: every closing stays
            // unconfirmed.
            IReadOnlyList<(Vec A, Vec B)> bridges = doors != null && doors.Count > 0
                ? closings.Where(g => !RoomTracer.IsConfirmedDoor(g, doors, unitsPerFoot)).ToList()
                : closings;
            // GapsClosed keeps every closing; only those no drawn door explains go out as
            // unconfirmed.
            return new TraceResult(face.Outline, closings, bridges);
        }

    }
}
