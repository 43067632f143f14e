/*
 * Plain data holders for a plumbing sketch: a part with its mark, tag, plan position and
 * placement; a port with its plan end, height, system, side, share and inlet flag; and a leg made
 * of a corner, a direction and styled points. Each constructor only stores its arguments, and
 * nothing here checks them.
 */
using System.Collections.Generic;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    internal sealed class SketchPart
    {
        /// <summary>
        /// Starts empty and, having no setter, stays the same list for the part's lifetime, so
        /// ports are added to it rather than replacing it.
        /// </summary>
        public List<(Vec Pt, PipeSystem System, bool Flow)> BodyPorts { get; } = new List<(Vec, PipeSystem, bool)>();

        public SketchPart(int mark, RiserPart part, string tag, Vec planAt, PartPlacement placement)
        {
            Mark = mark;
            Part = part;
            Tag = tag;
            PlanAt = planAt;
            Placement = placement;
        }

        public int Mark { get; }
        public RiserPart Part { get; }
        public string Tag { get; }
        public Vec PlanAt { get; }
        public PartPlacement Placement { get; }
    }

    internal sealed class SketchPort
    {
        public SketchPort(int mark, PlanPt end, double z, PipeSystem system, int side, double share, bool inlet)
        {
            Mark = mark;
            End = end;
            Z = z;
            System = system;
            Side = side;
            Share = share;
            Inlet = inlet;
        }

        public int Mark { get; }
        public PlanPt End { get; }
        public double Z { get; }
        public PipeSystem System { get; }
        public int Side { get; }
        public double Share { get; }
        public bool Inlet { get; }
        /// <summary>
        /// Both stay null after construction until something assigns them.
        /// </summary>
        public SketchLeg Leg { get; set; }
        public Vec? Travel { get; set; }
    }

    internal sealed class SketchLeg
    {
        public SketchLeg(Vec corner, Vec way, List<(Vec Pt, double Style)> points)
        {
            Corner = corner;
            Way = way;
            // The caller's list is kept by reference, so later changes to that list show through
            // Points.
            Points = points;
        }

        public Vec Corner { get; }
        public Vec Way { get; }
        public List<(Vec Pt, double Style)> Points { get; }
    }
}
