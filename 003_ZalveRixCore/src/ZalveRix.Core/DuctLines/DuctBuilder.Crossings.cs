using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    public static partial class DuctBuilder
    {
        private sealed partial class Drawer
        {
            // unit designations as they appear on equipment callouts
            private static readonly System.Text.RegularExpressions.Regex UnitTag =
                new System.Text.RegularExpressions.Regex(
                    @"\b(?:EF|RF|SF|AHU|RTU|MAU|DOAS|ERV|HRV|FCU|FAN)\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                  | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // a note that only says up or down, without where to
            private static readonly System.Text.RegularExpressions.Regex NoWhere =
                new System.Text.RegularExpressions.Regex(@"^\s*(?:UP|DN|DOWN)\.?\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                  | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            // ---- where one duct passes over another: the lower one's walls are cut
            //      for the width of the upper one plus a clearance, and each end of
            //      the gap gets a break line across the duct ----
            private void Break(Geom lower, Geom upper)
            {
                // The clearance is the larger of 0.125 × _upf and 15% of the lower duct's width.
                // For example, with _upf 1 and a 2-wide duct it is max(0.125, 0.3) = 0.3.
                var clear = Math.Max(0.125 * _upf, 0.15 * lower.W);
                var sMinus = new Dictionary<int, double>();
                var sPlus = new Dictionary<int, double>();
                // Pass s = 0 is side +1 and s = 1 is side −1. Gaps[s] and Sides use the same
                // order.
                for (var s = 0; s < 2; s++)
                {
                    var sd = s == 0 ? +1 : -1;
                    var cl = lower.A + lower.Perp * (sd * lower.W / 2);
                    var gathered = new List<double>();
                    foreach (var cu in new[] { -1, +1 })
                    {
                        var cuPoint = upper.A + upper.Perp * (cu * upper.W / 2);
                        // Item1 is the distance along the lower duct's direction, from its wall
                        // line to the upper duct's wall.
                        var lam = Meet(cl, lower.Dir, cuPoint, upper.Dir);
                        if (lam == null) continue;
                        gathered.Add(lam.Value.Item1);
                    }
                    // If either wall is parallel to the upper duct, nothing has been added yet, so
                    // the lower duct is left whole.
                    if (gathered.Count != 2) return;
                    // The gap runs from the nearer crossing less the clearance to the farther
                    // crossing plus it. For example, crossings at 10 and 12 with clearance 0.5
                    // give a gap of (9.5, 12.5).
                    sMinus[sd] = gathered.Min() - clear;
                    sPlus[sd] = gathered.Max() + clear;
                }
                // Gaps are added only once both sides have been found, so a duct is never cut on
                // one wall alone.
                for (var s = 0; s < 2; s++)
                {
                    var sd = s == 0 ? +1 : -1;
                    lower.Gaps[s].Add((sMinus[sd], sPlus[sd]));
                }
                // Each break line joins the matching ends of the two walls' gaps. On a skewed
                // crossing these differ, so the line runs slant across the duct.
                BreakLine(lower, sMinus[-1], sMinus[+1], -1, clear);
                BreakLine(lower, sPlus[-1], sPlus[+1], +1, clear);
            }

            // ---- a break line across the duct on the duct's own layer: a zigzag
            //      from wall to wall, its middle pushed away from the gap ----
            private void BreakLine(Geom g, double sMinus, double sPlus, int away, double clear)
            {
                // Point a is on the −Perp wall at sMinus and b on the +Perp wall at sPlus. Break
                // passes the −1 side's value first to match.
                var a = g.A + g.Dir * sMinus - g.Perp * (g.W / 2);
                var b = g.A + g.Dir * sPlus + g.Perp * (g.W / 2);
                // Both ends coincide, so there is no direction to take a unit vector of.
                if ((b - a).Length < 1e-9) return;
                var along = (b - a).Unit;
                var lip = Math.Max(0.125 * _upf, 0.15 * g.W);
                var mid = (a + b) * 0.5;
                var span = (b - a).Length;
                // The zigzag's middle is pushed along the duct by `away` (−1 before the gap, +1
                // after). The push is never more than 0.45 of the clearance.
                var inset = g.Dir * (away * Math.Min(VaneGapPrintedIn * span, 0.45 * clear));
                var pts = new[]
                {
                    a - along * lip, mid - along * (0.12 * span),
                    mid - along * (0.03 * span) + inset,
                    mid + along * (0.03 * span) - inset,
                    mid + along * (0.12 * span), b + along * lip
                };
                // Six points give five strokes, the first and last running a lip past each wall.
                for (var k = 0; k + 1 < pts.Length; k++) Line(pts[k], pts[k + 1], g.E.Layer);
                // The two overshooting tips are recorded as the open ends of the break.
                _r.OpenMouths.Add((pts[0], pts[pts.Length - 1]));
            }

            // ---- the two outlines: straight wall lines with the breaks cut out ----
            private void Sides(Geom g)
            {
                for (var s = 0; s < 2; s++)
                {
                    var sd = s == 0 ? +1 : -1;
                    var s0 = g.Trim[0, s];
                    var s1 = g.Len - g.Trim[1, s];
                    // Trims from both fittings use up this wall, or more than all of it.
                    if (s1 - s0 <= 1e-9)
                    {
                        // nothing left between the fittings; it is a problem only
                        // when the fittings overlap
                        if (s1 - s0 < -1e-6)
                            Problem("A duct piece is too short for its fittings",
                                (g.E.A.At + g.E.B.At) * 0.5);
                        continue;
                    }
                    // Each wall is drawn as the pieces of its trimmed span left after taking out
                    // its crossing gaps.
                    foreach (var iv in Subtract(s0, s1, g.Gaps[s]))
                        Line(g.A + g.Dir * iv.Item1 + g.Perp * (sd * g.W / 2),
                             g.A + g.Dir * iv.Item2 + g.Perp * (sd * g.W / 2), g.E.Layer);
                }
            }
            /// <summary>
            /// Removes every gap from (s0, s1). Gaps may overlap or stick out of the span, and a
            /// gap that only touches a piece leaves it whole. For example, (0, 10) less (2, 3) and
            /// (5, 7) gives (0, 2), (3, 5) and (7, 10).
            /// </summary>
            private static List<(double, double)> Subtract(double s0, double s1, IEnumerable<(double, double)> gaps)
            {
                var pieces = new List<(double, double)> { (s0, s1) };
                foreach (var iv in gaps.OrderBy(x => x.Item1))
                {
                    var next = new List<(double, double)>();
                    foreach (var p in pieces)
                    {
                        var lo = iv.Item1; var hi = iv.Item2;
                        if (hi <= p.Item1 || lo >= p.Item2) { next.Add(p); continue; }
                        if (lo > p.Item1) next.Add((p.Item1, lo));
                        if (hi < p.Item2) next.Add((hi, p.Item2));
                    }
                    pieces = next;
                }
                // Slivers of 1e-9 or less, left where a gap edge meets a span end, are dropped.
                return pieces.Where(p => p.Item2 - p.Item1 > 1e-9).ToList();
            }

            // the text with its first letter in lower case, to go on a sentence
            internal static string LowerFirst(string s)
            {
                // An empty string comes back as it is.
                return s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);
            }
            // what to do about an up or down note that does not say where the duct goes
            internal static string NoWhereAdvice((string Text, string Problem, bool Up, Vec At, int Edge) nw)
            {
                // Unless Problem starts with "has no ", it must hold " on the plan" at or after
                // index 9, or Substring throws. The text between index 9 and that phrase is quoted
                // as the note.
                return !nw.Problem.StartsWith("has no ", StringComparison.Ordinal)
                    ? "Its note " + nw.Problem.Substring(9, nw.Problem.IndexOf(" on the plan", StringComparison.Ordinal) - 9)
                      + " does not say where the duct goes: add where it goes, for example \""
                      + (nw.Up ? "UP TO" : "DN TO") + "\" and the unit or level."
                    : "It has no " + (nw.Up ? "UP" : "DN") + " note (you clicked it): add a note that says where it"
                      + " goes, for example \"" + (nw.Up ? "UP TO" : "DN TO") + "\" and the unit or level.";
            }

            // ---- a runout: the chain of duct from its start to the outlet at its end ----
            private sealed class Runout
            {
                /// <summary>
                /// -1 means no piece has been chosen as the one where hard duct stops.
                /// </summary>
                public int HardSeg { get; set; } = -1;
                public Runout(DuctNode end, DuctBlock outlet, List<(Geom E, DuctNode From)> chain,
                              DuctNode start, bool takeoff, bool flex, DuctSystem system)
                { End = end; Outlet = outlet; Chain = chain; Start = start; Takeoff = takeoff; Flex = flex; System = system; }
                public DuctNode End { get; }
                public DuctBlock Outlet { get; }
                public List<(Geom E, DuctNode From)> Chain { get; }
                public DuctNode Start { get; }
                public bool Takeoff { get; }
                /// <summary>
                /// Settable because Runouts turns flex off for a single leg that would be too
                /// short.
                /// </summary>
                public bool Flex { get; set; }
                public DuctSystem System { get; }
                public double HardS { get; set; }
            }
        }
    }
}
