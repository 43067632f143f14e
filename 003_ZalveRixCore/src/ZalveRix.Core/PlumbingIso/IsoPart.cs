/*
 * Records one recognised plumbing part placed on the isometric diagram: its mark, part kind, tag,
 * plan position and placement. Only this assembly can construct it, and callers fill its ports
 * afterwards.
 */
using System.Collections.Generic;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>A plumbing part as placed on the isometric diagram, with its ports.</summary>
    public sealed class IsoPart
    {
        /// <summary>
        /// Starts empty. The property cannot be reassigned, but callers add ports to the list.
        /// </summary>
        public List<(Vec, PipeSystem, bool)> Ports { get; } = new List<(Vec, PipeSystem, bool)>();

        internal IsoPart(IsoMark mark, RiserPart part, string tag, Vec planAt, PartPlacement placement)
        {
            Mark = mark;
            Part = part;
            // A null tag is stored as empty, so Tag is never null.
            Tag = tag ?? string.Empty;
            PlanAt = planAt;
            Placement = placement;
        }

        public IsoMark Mark { get; }
        public RiserPart Part { get; }
        public string Tag { get; }
        public Vec PlanAt { get; }
        public PartPlacement Placement { get; }
        /// <summary>
        /// Uses the enum range from CheckValve through ShutoffValve, so reordering RiserPart
        /// changes which parts count as valves.
        /// </summary>
        public bool IsValve => PlumbingParts.IsValve(Part);
    }
}
