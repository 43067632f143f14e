using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    public static partial class DuctBuilder
    {
        private sealed partial class Drawer
        {
            /// <summary>
            /// A main that runs on past its last takeoff into the same size is cut back to just past
            /// the fitting there, and capped.
            /// </summary>
            private void CutBack()
            {
                foreach ((Geom g, DuctNode n) in _cutBacks)
                {
                    DuctNode tee = g.E.Other(n);
                    // The cut lands past the fitting at the tee by CutBackAirIn inches, turned
                    // into feet and then drawing units. For example, a value of 6 would give 0.5 ×
                    // _upf.
                    double x = g.Fit[AtA(g, tee) ? 0 : 1] + CutBackAirIn / 12 * _upf;
                    // When the cut would reach the far end, no duct is left to remove and the end
                    // is only capped.
                    if (x >= g.Len)
                    {
                        Cap(g, n);
                        continue;
                    }
                    for (int so = -1; so <= 1; so += 2)
                    {
                        // Both walls are trimmed from n's end, which leaves x of duct measured
                        // from the tee.
                        SetTrim(g, n, so, g.Len - x);
                    }
                    Line(Point(g, tee, 1, x, g.W), Point(g, tee, -1, x, g.W), g.E.Layer);
                    Vec to = tee.At + Out(g, tee) * x;
                    // This records the cut-off stretch: from the old end to the new one, with its
                    // length.
                    _r.CutBackEnds.Add((n.At, to, g.Len - x));
                    _r.Notes.Add(("The " + _form.Write(g.Size) + " main ran on past its last takeoff: it is cut back to just past the takeoff and capped.", to));
                }
            }

            /// <summary>Opens side so of g between x0 and x1, measured from n.</summary>
            private static void Gap(Geom g, DuctNode n, int so, double x0, double x1)
            {
                bool a = AtA(g, n);
                // Gaps are stored from end A, so when n is at B the side flips and the span is
                // mirrored. For example, with Len 20, (2, 5) from B is stored as (15, 18).
                g.Gaps[(a ? so : -so) > 0 ? 0 : 1].Add(a ? (x0, x1) : (g.Len - x1, g.Len - x0));
            }

            /// <summary>How far side so of g's end at n is cut back.</summary>
            private static double TrimAt(Geom g, DuctNode n, int so) => g.Trim[AtA(g, n) ? 0 : 1, so < 0 ? 0 : 1];

            /// <summary>The main a tap leaves at n: the widest other drawn duct there.</summary>
            private DuctEdge Dir(DuctEdge tap, DuctNode n) =>
                n.Edges.Where(e => _g.ContainsKey(e) && !ReferenceEquals(e, tap)).OrderByDescending(e => _g[e].W).ThenBy(e => e.Id).First();

            /// <summary>One place of a tap check, as a step of the check.</summary>
            private DuctReportStep TapStep((string side, string main, Geom mainGeom, List<(DuctNode n, Geom a, Geom b, string side)> items, Vec at) c,
                string noun = "tap") =>
                new DuctReportStep(DuctText.Capital(DuctText.And(c.items.Select(x => _form.Write(x.a.Size)).Distinct().ToList())) + " " + noun
                    + (c.items.Count > 1 ? (noun == "tap" ? "s" : "es") : string.Empty) + " off the " + c.main + " main", c.at);

            /// <summary>Whether a rise or drop stands on the duct.</summary>
            private bool IsRiseOrDrop(DuctEdge e) =>
                _input.RisesDrops.Any(rd => AlignGeometry.SegmentDistance(e.A.At, e.B.At, rd.At) <= JoinToleranceFt * _upf);

            /// <summary>
            /// Steps must not be empty: the first step's point is where the check is placed.
            /// </summary>
            private void CheckWithSteps(string text, List<(string, Vec)> steps, DuctCheckRank rank, int riseDrop) =>
                _r.Checks.Add(new DuctCheckLine(text + ". Add a note that says where it goes: the run leads to the place shown.", steps[0].Item2, rank,
                    steps.Select(s => new DuctReportStep(s.Item1, s.Item2, riseDrop)).ToList(), true, riseDrop));

            /// <summary>Along the run a rise or drop stands on (against its symbol's way when back) to a unit at the run's far end.</summary>
            private IEnumerable<(string, Vec)> StepsTo(int riseDrop, bool back)
            {
                if (!_symbols.TryGetValue(riseDrop, out var s)) yield break;
                Vec way = back ? s.Out * -1 : s.Out;
                // The walk starts on the drawn duct nearest the symbol, with ties going to the
                // lower Id.
                DuctEdge edge = _g.Keys.OrderBy(e => AlignGeometry.SegmentDistance(e.A.At, e.B.At, s.At)).ThenBy(e => e.Id).FirstOrDefault();
                if (edge == null) yield break;
                // It starts from the end of that duct that the symbol's direction, reversed when
                // back, points toward.
                DuctNode node = edge.Out(edge.A).Dot(way) >= 0 ? edge.B : edge.A;
                // Nodes with exactly two drawn ducts are passed straight through. The 200 cap ends
                // the walk on a closed loop where every node has two.
                for (int i = 0; i < 200 && node.Edges.Count(_g.ContainsKey) == 2; i++)
                {
                    edge = node.Edges.First(e => _g.ContainsKey(e) && !ReferenceEquals(e, edge));
                    node = edge.Other(node);
                }
                // A step is given only when the walk ends at a unit. Otherwise the run is left
                // untraced.
                if (_equipmentBlock.TryGetValue(node, out DuctBlock unit))
                    yield return ("The " + Named(unit) + " at the other end of the run", node.At);
            }

            private static string SymbolStep((string Dir, string Nature, bool Rise, Vec At, int Ri) x) => DuctText.Capital(x.Dir);

            /// <summary>A rise or drop with no check of its own yet.</summary>
            private bool Open(int riseDrop) => !_r.Checks.Any(c => c.RiseDrop == riseDrop);
            private bool NowhereOpen((string Dir, string Nature, bool Rise, Vec At, int Ri) x) => Open(x.Ri);
            private bool FarOpen((string Text, double Dist, Vec At, int Ri) x) => Open(x.Ri);
            private bool NowhereTraced((string Dir, string Nature, bool Rise, Vec At, int Ri) x) => StepsTo(x.Ri, false).Any();
            private bool NowhereLeft((string Dir, string Nature, bool Rise, Vec At, int Ri) x) => !NowhereTraced(x);

            /// <summary>Where on piece i of a runout the hard duct may stop at the least: past the takeoff's start, or past the elbow the piece starts with.</summary>
            private static double MinHardS(Runout ro, double[] segLen, double startMin, double elbowLen, int i) => i == 0 ? startMin : elbowLen;

            /// <summary>Where on piece i the hard duct may stop at the most: short of the elbow the piece ends with.</summary>
            private static double MaxHardS(Runout ro, double[] segLen, double startMin, double elbowLen, int i) =>
                segLen[i] - (i + 1 < ro.Chain.Count ? elbowLen : 0);
        }
    }
}
