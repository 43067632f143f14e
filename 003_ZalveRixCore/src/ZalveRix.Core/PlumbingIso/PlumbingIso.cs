using System.Linq;
using Align = ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// A point read from a plan (3.1.6): its place on the plan
    /// (<see cref="At"/>) and, for a point on a segment, the segment
    /// (<see cref="A"/> -> <see cref="B"/>, <see cref="T"/> the fraction along
    /// it).
    /// </summary>
    internal readonly struct PlanPt
    {
        private PlanPt(Align.Vec a, Align.Vec b, double t)
        {
            A = a;
            B = b;
            T = t;
        }

        public Align.Vec A { get; }
        public Align.Vec B { get; }
        public double T { get; }
        /// <summary>
        /// T is not clamped. Example: (0,0) to (4,0) at T 0.5 gives (2,0).
        /// </summary>
        public Align.Vec At { get { return A + (B - A) * T; } }

        public static PlanPt Of(Align.Vec p)
        {
            // Both ends are the point and T is 0, so At returns p.
            return new PlanPt(p, p, 0d);
        }

        public static PlanPt On(Align.Vec a, Align.Vec b, double t)
        {
            return new PlanPt(a, b, t);
        }
    }
}
