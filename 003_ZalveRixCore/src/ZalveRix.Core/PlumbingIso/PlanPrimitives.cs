/*
 * Holds an immutable plan segment together with its layer name, where a null layer becomes empty.
 * It also approximates a circle as a ring of straight segments that share the given layer.
 */
using System;
using System.Collections.Generic;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// A read-only plan segment with its layer.
    /// </summary>
    public sealed class PlanLine
    {
        public PlanLine(Core.Align.Vec a, Core.Align.Vec b, string layer = "")
        {
            A = a;
            B = b;
            // A null layer is stored as empty, so callers can compare layers without checking for
            // null.
            Layer = layer ?? string.Empty;
        }

        public Core.Align.Vec A { get; }
        public Core.Align.Vec B { get; }
        public string Layer { get; }

        public static IEnumerable<PlanLine> Circle(Core.Align.Vec center, double radius, string layer = "")
        {
            // The circle is made of 16 chords of 22.5° each, running counterclockwise from angle
            // 0; at radius 1 about the origin, the first chord goes from (1,0) to about (0.924,
            // 0.383).
            for (int i = 0; i < 16; i++)
            {
                double a = Math.PI * 2 * i / 16, b = Math.PI * 2 * (i + 1) / 16;
                yield return new PlanLine(
                    center + new Core.Align.Vec(Math.Cos(a), Math.Sin(a)) * radius,
                    center + new Core.Align.Vec(Math.Cos(b), Math.Sin(b)) * radius,
                    layer);
            }
        }
    }
}
