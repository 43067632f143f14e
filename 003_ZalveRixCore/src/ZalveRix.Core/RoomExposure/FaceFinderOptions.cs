using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// Lengths are in feet and areas in square feet. SnapFt of 1/12 ft is one inch, and ExtendFt of
    /// 0.25 ft is 3 inches. GapFt has no initializer, so it starts at zero.
    /// </summary>
    public sealed class FaceFinderOptions
    {
        public double GapFt { get; set; }

        /// <summary>A click this close to a face edge lands on it rather than the empty space beside it.</summary>
        public double SnapFt { get; set; } = 1.0 / 12.0;

        /// <summary>Extension past the far wall face, just enough to close a door gap. 3 inches.</summary>
        public double ExtendFt { get; set; } = 0.25;

        public bool CloseDoorGaps { get; set; } = true;

        /// <summary>Smaller than any real room.</summary>
        public double MinRoomSf { get; set; } = 20.0;

        /// <summary>
        /// 10000 SF is about 100 ft by 100 ft.
        /// </summary>
        public double MaxRoomSf { get; set; } = 10000.0;
    }

    public sealed class FaceResult
    {
        /// <summary>
        /// The constructor is internal, so results are only made inside this assembly.
        /// </summary>
        internal FaceResult(IReadOnlyList<Vec> outline, double area, int holes,
            IReadOnlyList<(Vec, Vec)> gapsClosed, IReadOnlyList<double> containing, string reason)
        {
            Outline = outline;
            Area = area;
            Holes = holes;
            GapsClosed = gapsClosed;
            ContainingAreas = containing;
            Reason = reason;
        }

        public IReadOnlyList<Vec> Outline { get; }
        public double Area { get; }
        public int Holes { get; }
        public IReadOnlyList<(Vec, Vec)> GapsClosed { get; }

        /// <summary>Every bounded face around the click, so a caller can tell
        /// "leaks" (nothing but unbounded land) from "nothing to choose from".</summary>
        public IReadOnlyList<double> ContainingAreas { get; }

        public string Reason { get; }
    }
}
