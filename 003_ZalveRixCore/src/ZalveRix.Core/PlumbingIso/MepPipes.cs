using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// Tells a pipe object from the other objects that come with it, and finds the centerline of
    /// a pipe drawn as several pieces.
    /// </summary>
    public static class MepPipes
    {
        /// <summary>True when a class name is what a pipe is: it names a pipe, and not one of the
        /// things a pipe brings with it (its fittings, its label, a flag or tag, its style, its
        /// display or its size).</summary>
        public static bool IsPipeClass(string className)
        {
            string name = className ?? string.Empty;
            // Case is ignored, and an excluded word anywhere in the name rules it out:
            // "PipeFitting" is false, "Pipe" is true. A null name reads as empty and is false.
            if (name.IndexOf("Pipe", StringComparison.OrdinalIgnoreCase) < 0) return false;
            foreach (var word in new[] { "Fitting", "Label", "Flag", "Tag", "Style", "Disp", "Size" })
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        /// <summary>
        /// The centerline of a pipe drawn as several pieces: every piece's ends are laid on the
        /// direction of the longest piece, through the average of all the ends, and the line runs
        /// from the first of them to the last.
        ///
        /// Null when there are no pieces, the longest piece has no direction, or the ends span
        /// nothing along it.
        /// </summary>
        public static (Vec A, Vec B)? Centerline(IReadOnlyList<(Vec A, Vec B)> pieces)
        {
            if (pieces == null || pieces.Count == 0) return null;
            var first = pieces.OrderByDescending(p => (p.B - p.A).Length).First();
            Vec dir = (first.B - first.A).Unit;
            // A unit direction has length 1, so anything under half means the longest piece has no
            // length to take a direction from.
            if (dir.Length < 0.5) return null;
            var all = pieces.SelectMany(p => new[] { p.A, p.B }).ToList();
            var center = new Vec(all.Average(p => p.X), all.Average(p => p.Y));
            // This is each end's signed distance along the direction from the average point; the
            // smallest and largest set the line. For (0,0)-(10,0) and (0,1)-(10,1), the center is
            // (5, 0.5) and the ends run from -5 to 5, giving (0, 0.5)-(10, 0.5).
            var along = all.Select(p => (p - center).Dot(dir)).ToList();
            double t0 = along.Min(), t1 = along.Max();
            return t1 - t0 <= 1e-9 ? null : ((Vec, Vec)?)(center + dir * t0, center + dir * t1);
        }
    }
}
