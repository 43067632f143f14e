using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>A closed outline an architect drew for a space, with its name if it has one.</summary>
    public sealed class SpaceOutline
    {
        public SpaceOutline(IReadOnlyList<Vec> outline, string name = null, string layer = "")
        {
            Outline = outline;
            // A blank or whitespace-only name becomes null rather than empty, so callers test Name
            // for null; any other name goes through RoomTags.Clean.
            Name = string.IsNullOrWhiteSpace(name) ? null : RoomTags.Clean(name);
            // Layer is never null.
            Layer = layer ?? string.Empty;
        }

        public IReadOnlyList<Vec> Outline { get; }
        public string Name { get; }
        public string Layer { get; }
    }

    /// <summary>Finding the space outlines an architect drew in the plan.</summary>
    public static class ArchitectSpaces
    {
        /// <summary>The smallest outline, in square feet, taken as a space.</summary>
        public const double MinSf = 10.0;

        /// <summary>The largest outline, in square feet, taken as a space.</summary>
        public const double MaxSf = 20000.0;

        public static bool IsSpaceLayer(string layer)
        {
            string name = WallLayers.BaseName(layer);
            // The match is on a substring of the base layer name, in any case, so any layer with
            // AREA or SPAC anywhere in it counts.
            return name.IndexOf("AREA", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("SPAC", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsSpaceClass(string className) =>
            (className ?? string.Empty).IndexOf("Space", StringComparison.OrdinalIgnoreCase) >= 0
            && ShapeStats.BreakDown(className);

        public static bool SizeFits(IReadOnlyList<Vec> outline, double unitsPerFoot)
        {
            // Fewer than three points encloses no area, and a zero or negative scale would divide
            // by zero or flip the sign.
            if (outline == null || outline.Count < 3 || unitsPerFoot <= 0) return false;
            // Drawing units squared become square feet: at 12 units per foot, 14,400 square units
            // is 100 SF.
            double sf = ExposureGeometry.Area(outline) / (unitsPerFoot * unitsPerFoot);
            return sf >= MinSf && sf <= MaxSf;
        }

        /// <summary>
        /// This returns null when nothing qualifies. On a tie in area, the first one given wins,
        /// because the sort is stable.
        /// </summary>
        public static IReadOnlyList<Vec> Largest(IEnumerable<IReadOnlyList<Vec>> outlines) =>
            (outlines ?? Enumerable.Empty<IReadOnlyList<Vec>>())
                .Where(o => o != null && o.Count >= 3)
                .OrderByDescending(o => ExposureGeometry.Area(o))
                .FirstOrDefault();

        /// <summary>The smallest space of a fitting size that holds the point.</summary>
        public static SpaceOutline At(IEnumerable<SpaceOutline> spaces, Vec point, double unitsPerFoot) =>
            (spaces ?? Enumerable.Empty<SpaceOutline>())
                .Where(s => s != null && SizeFits(s.Outline, unitsPerFoot) && ExposureGeometry.Contains(s.Outline, point))
                .OrderBy(s => ExposureGeometry.Area(s.Outline))
                .FirstOrDefault();
    }
}
