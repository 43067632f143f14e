using System;
using System.Linq;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// Which objects the shape reader breaks down to read their outline. Internal: the AutoCAD side
    /// keeps its own ShapeStats (the reader's counts) in ZalveRix.AutoCad.AreaExposure.
    /// </summary>
    internal static class ShapeStats
    {
        /// <summary>The object itself, not one of the things that come with it (its style, tag, label,
        /// display, flag or size), as MepPipes.IsPipeClass and DuctLayers.IsDuctClass tell them.</summary>
        public static bool BreakDown(string className) =>
            !new[] { "Style", "Tag", "Label", "Disp", "Flag", "Size" }
                .Any(s => (className ?? string.Empty).IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
