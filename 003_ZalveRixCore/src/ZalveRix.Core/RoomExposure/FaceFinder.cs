using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// Finds the enclosed face walls form at a point; the room a click is in.
    /// The walls are built into an arrangement, and the face holding the
    /// point is taken from it.
    /// </summary>
    public static class FaceFinder
    {
        /// <summary>
        /// Both methods build a new arrangement on each call, so several clicks against the same
        /// walls each pay for a build.
        /// </summary>
        public static FaceResult Find(
            IReadOnlyList<(Vec A, Vec B)> walls, Vec point, double unitsPerFoot,
            FaceFinderOptions options = null)
        {
            return FaceArrangement.Build(walls, unitsPerFoot, options).Find(point);
        }

        /// <summary>
        /// The default maxArea sets no upper limit on the face.
        /// </summary>
        public static FaceResult FindSane(
            IReadOnlyList<(Vec A, Vec B)> walls, Vec point, double unitsPerFoot,
            double maxArea = double.MaxValue, FaceFinderOptions options = null)
        {
            return FaceArrangement.Build(walls, unitsPerFoot, options).FindSane(point, maxArea);
        }
    }
}
