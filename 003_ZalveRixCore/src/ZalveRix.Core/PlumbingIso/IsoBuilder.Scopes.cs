/*
 * Small helper objects for the isometric builder each pair one piece of context (a target point, a
 * text, a node, a circle, a drain walk) with the shared BuildScope, so their methods can serve as
 * filters, sort keys and projections in LINQ queries. BuildScope gains the wording that names a
 * run's ends in notes. DrainWalk follows waste pipe toward the exit using precomputed distances.
 * It decides whether a cleanout the code calls for is already covered, only listed for checking,
 * or drawn into the sketch. Drawing a cleanout appends to the sketch's lines, notes, checks and
 * cleanout lists, and to the walk's own done and cos lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    public static partial class IsoBuilder
    {
        private sealed partial class BuildScope
        {
            /// <summary>What a run's end is called in a note: the fixture on it, the stack or
            /// riser there, a traced continuation, the size it meets, or a cleanout.</summary>
            internal string EndName(PipeNode n, HashSet<PipeEdge> run)
            {
                // Checks run in a fixed order and the first hit wins: fixture, stack or riser,
                // continuation text, adjoining pipe size, cleanout. A node with a fixture whose
                // names are both empty returns null without trying the later names.
                if (fixtureOf.TryGetValue(n, out var fixture))
                {
                    var label = FixtureName(fixture).Length > 0 ? FixtureName(fixture) : fixture.Label;
                    if (label.Length <= 0) return null;
                    return label;
                }
                // Takes the first stack spot in list order within twice join of the node, not the
                // nearest one. With join 0.5, a spot 0.8 away qualifies.
                var stack = stackSpots.Where(p => (p.Item1 - n.At).Length <= join * 2)
                    .Select(p => p.Item2).FirstOrDefault();
                if (stack != null)
                    return "the " + (stack.Length > 0 ? stack + " " : string.Empty) + (water ? "riser" : "stack");
                if (continuations.TryGetValue(n, out var text))
                    return "\"" + Regex.Replace(text, "\\s+", " ").Trim() + "\"";
                var onRun = n.Edges.FirstOrDefault(run.Contains);
                // The preferred size is the one on the edge that continues straight through n from
                // the run's own edge.
                var straight = onRun != null ? PipeGraph.StraightOn(onRun, n) : null;
                // Without a sized straight edge, the ordinally smallest size text among sized
                // edges off the run is used, so the result does not depend on edge order.
                var size = straight != null && sizes.ContainsKey(straight) ? SizeText(straight)
                    : n.Edges.Where(x => !run.Contains(x) && sizes.ContainsKey(x)).Select(SizeText)
                        .OrderBy(x => x, StringComparer.Ordinal).FirstOrDefault();
                if (size != null) return "the " + size;
                if (cleanoutEnds.Contains(n)) return "the cleanout";
                // Null means the end has no name; Between falls back to a nearby place for it.
                return null;
            }

            /// <summary>
            /// Tempered edges have their size text passed through IsoText.TemperedSize. The edge
            /// must have an entry in sizes, or the lookup throws.
            /// </summary>
            internal string SizeText(PipeEdge x)
            {
                if (!temperedEdges.Contains(x)) return sizes[x];
                return IsoText.TemperedSize(sizes[x]);
            }

            internal string Between(PipeNode a, PipeNode b, HashSet<PipeEdge> run, Vec mid)
            {
                var first = EndName(a, run);
                var second = EndName(b, run);
                // Two identical names are not treated as "between"; they fall through to the
                // single-end "from" wording.
                if (first != null && second != null && first != second)
                    return ", between " + first + " and " + second;
                if (first != null || second != null)
                {
                    var end = first ?? second;
                    var near = NearPlace(mid);
                    // The nearby place is appended without a separator, and is dropped when empty
                    // or when it already ends with the end's name, so the name is not said twice.
                    return ", from " + end + (near.Length > 0 && !near.EndsWith(end, StringComparison.Ordinal) ? near : string.Empty);
                }
                return NearPlace(mid);
            }
        }

        /// <summary>
        /// Measures plan distances from a fixed target point, to nodes and to circles.
        /// </summary>
        private sealed class TargetScope
        {
            public Vec target;
            public BuildScope scope;

            internal double DistanceTo(PipeNode n) => (n.At - target).Length;

            /// <summary>
            /// The gap is measured to the circle's rim and clamped at zero. With a center 10 away
            /// and radius 3 the gap is 7; a target inside the circle gets 0.
            /// </summary>
            internal (PlanCircle, double) CircleGap(PlanCircle c)
                => (c, Math.Max(0, (c.Center - target).Length - c.Radius));
        }

        /// <summary>
        /// Filters candidates around a target by an optional system and a reach distance; several
        /// members test against the same reach.
        /// </summary>
        private sealed class NamedReach
        {
            public PipeSystem? named;
            public double reach;
            public PipeEdge unusedEdge;
            public PipeNode end;
            public PlanCircle riserCircle;
            public Vec spot;
            public TargetScope around;

            /// <summary>
            /// A null named system matches every system.
            /// </summary>
            internal bool Matches(PipeSystem s) => !named.HasValue || s == named.Value;

            internal bool IsNearFree(PipeNode n)
            {
                // Fixture nodes never count as free, however close they are.
                if (!around.scope.fixtureOf.ContainsKey(n)) return (n.At - around.target).Length <= reach;
                return false;
            }

            /// <summary>
            /// Gives 0 to nodes of the named system and 1 to others, so an ascending sort puts
            /// matching nodes first.
            /// </summary>
            internal int Rank(PipeNode n) => !Matches(n.System) ? 1 : 0;

            internal bool CircleBelongs(PlanCircle c)
                => PipeLayers.Belongs(around.scope.input.Kind, c.System) && (end == null || Matches(c.System) || !Matches(end.System));

            internal bool GapWithin((PlanCircle, double) x) => x.Item2 <= reach;

            /// <summary>
            /// With no riser circle every edge passes.
            /// </summary>
            internal bool EdgeOnRiser(PipeEdge e) => riserCircle == null || e.System == riserCircle.System;

            internal (PipeEdge, double) EdgeGap(PipeEdge e)
                => (e, AlignGeometry.SegmentDistance(e.A.At, e.B.At, spot));

            internal bool EdgeWithin((PipeEdge, double) x) => x.Item2 <= reach;
        }

        private sealed class TextScope
        {
            public PlanText t;
            public BuildScope scope;

            /// <summary>
            /// A node counts as free only if it has neither a fixture nor a continuation and lies
            /// within three times upf of the text.
            /// </summary>
            internal bool IsFreeNear(PipeNode n)
            {
                if (!scope.fixtureOf.ContainsKey(n) && !scope.continuations.ContainsKey(n))
                    return (n.At - t.At).Length <= 3 * scope.upf;
                return false;
            }

            internal double DistanceTo(PipeNode n) => (n.At - t.At).Length;
        }

        private sealed class MoveScope
        {
            public double tol;
            public Dictionary<Vec, Vec> byOld;
            public BuildScope scope;

            /// <summary>
            /// Only single points (A equal to B) whose position is an exact key in byOld are moved.
            /// Spans and unmapped points come back unchanged, and the lookup uses exact Vec
            /// equality rather than tol.
            /// </summary>
            internal PlanPt Remap(PlanPt p)
            {
                if (!p.A.Equals(p.B) || !byOld.TryGetValue(p.A, out var moved)) return p;
                return PlanPt.Of(moved);
            }
        }

        /// <summary>
        /// One group of loop nodes pushed along the axis u toward the plane at coordinate depth;
        /// share sets how far past that plane they go.
        /// </summary>
        private sealed class LoopGroup
        {
            public List<PipeNode> group;
            public Vec u;
            public double depth;
            public double share;
            public MoveScope move;

            internal bool InGroup((Vec, PipeNode) v) => group.Contains(v.Item2);

            internal bool IsOffLoop((Vec, PipeNode) v)
            {
                // A (point, node) pair is on the loop only when the node-to-point direction is an
                // axis within about 0.99 of u and the point's coordinate along u is within tol of
                // depth. A null axis direction counts as off the loop.
                var unit = AxisDirection(v.Item1 - v.Item2.At);
                if (unit.HasValue && !(unit.Value.Dot(u) < 0.99))
                    return Math.Abs(v.Item1.Dot(u) - depth) > move.tol;
                return true;
            }

            /// <summary>
            /// Positive when the node still lies short of depth along u.
            /// </summary>
            internal double DepthGap(PipeNode n) => depth - n.At.Dot(u);

            /// <summary>
            /// Moves the node along u by its depth gap scaled by one plus share. A node at 2 with
            /// depth 5 and share 0.5 moves 4.5, to 6.5.
            /// </summary>
            internal Vec Apart(PipeNode n) => n.At + u * ((depth - n.At.Dot(u)) * (1 + share));
        }

        private sealed partial class LoopNodeScope
        {
            public PipeNode n;
            public LoopGroup loop;

            /// <summary>
            /// True when the edge's far end lies outside the loop group.
            /// </summary>
            internal bool LeavesGroup(PipeEdge x) => !loop.group.Contains(x.Other(n));
        }

        private sealed class CleanoutScope
        {
            public FixturePoint co;

            internal (PipeNode, double) BlockGap(PipeNode x) => (x, DistanceToBlock(co, x.At));

            internal (PipeEdge, double) EdgeGap(PipeEdge e)
                => (e, AlignGeometry.SegmentDistance(e.A.At, e.B.At, co.At));
        }

        private sealed class NodeScope
        {
            public PipeNode node;

            /// <summary>
            /// Gives the straight run length of an edge measured from this node.
            /// </summary>
            internal double RunOf(PipeEdge e) => StraightRun(e, node);
        }

        private sealed class CircleScope
        {
            public PlanCircle c;

            internal bool SameSystem(PipeEdge x) => x.System == c.System;
        }

        private sealed class NoteScope
        {
            public PlanText t;
            public BuildScope scope;

            /// <summary>
            /// Places are (point, system, plan point) triples; this keeps those within noteReach of
            /// the text.
            /// </summary>
            internal bool PlaceNear((Vec, PipeSystem, PlanPt) p) => (p.Item1 - t.At).Length <= scope.noteReach;

            internal bool IsFreeNear(PipeNode n)
            {
                // Fixture nodes and cleanout ends never count as free for a note.
                if (!scope.fixtureOf.ContainsKey(n) && !scope.cleanoutEnds.Contains(n))
                    return (n.At - t.At).Length <= scope.noteReach;
                return false;
            }

            internal double DistanceTo(PipeNode n) => (n.At - t.At).Length;
        }

        private sealed class PlaceScope
        {
            public PipeNode n;
            public BuildScope scope;

            internal bool SamePlace((Vec, PipeSystem, PlanPt) p)
            {
                // The same place means the same system and within twice join, the same rule
                // ContinuationScope and NodePlaceScope apply.
                if (p.Item2 == n.System) return (p.Item1 - n.At).Length <= scope.join * 2;
                return false;
            }

            internal (PipeEdge, double) EdgeGap(PipeEdge e)
                => (e, AlignGeometry.SegmentDistance(e.A.At, e.B.At, n.At));
        }

        private sealed class AtScope
        {
            public Vec at;
            public BuildScope scope;

            internal bool TextNear(PlanText t) => (t.At - at).Length <= scope.noteReach;

            internal double DistanceTo(PlanText t) => (t.At - at).Length;

            /// <summary>
            /// True when no listed place is closer to the text than at. The 1e-9 slack lets ties
            /// pass, including at itself when it is one of the places; an empty places list also
            /// gives true.
            /// </summary>
            internal bool NoCloserPlace(PlanText t)
                => scope.places.All(p => (p.Item1 - t.At).Length >= (at - t.At).Length - 1e-9);
        }

        private sealed class KeynoteScope
        {
            public (PlanText, KeynoteMarker, string, string) k;
            public BuildScope scope;

            /// <summary>
            /// Only the keynote text's position is used from the tuple.
            /// </summary>
            internal bool PlaceNear((Vec, PipeSystem, PlanPt) p) => (p.Item1 - k.Item1.At).Length <= scope.noteReach;
        }

        private sealed class ContinuationScope
        {
            public KeyValuePair<PipeNode, string> c;
            public BuildScope scope;

            internal bool SamePlace((Vec, PipeSystem, PlanPt) p)
            {
                if (p.Item2 == c.Key.System) return (p.Item1 - c.Key.At).Length <= scope.join * 2;
                return false;
            }
        }

        /// <summary>Walks the drain toward its exit by the distances already measured, and places
        /// the cleanouts the code asks for where the plan has none close enough.</summary>
        private sealed class DrainWalk
        {
            /// <summary>
            /// Nodes without an entry are not on the walk; DistOf and the DistOfMeasured and
            /// DistOfNamed keys throw for them.
            /// </summary>
            public Dictionary<PipeNode, double> dist;
            public string exitName;
            public List<Vec> done;
            public double coReach;
            /// <summary>
            /// Each entry is a cleanout position, the node it sits on (may be null), and whether it
            /// comes from the plan (true) or was added here (false).
            /// </summary>
            public List<(Vec, PipeNode, bool)> cos;
            public double stub;
            public BuildScope scope;

            internal double DistOf(PipeNode x) => dist[x];

            /// <summary>
            /// Picks the waste edge to the neighbor nearest the exit, ties broken by edge Id. The
            /// strict "less than" keeps walks from cycling and gives null at the exit.
            /// </summary>
            internal PipeEdge Downstream(PipeNode n)
                => n.Edges.Where(e => e.System == PipeSystem.Waste && dist.ContainsKey(e.Other(n)) && dist[e.Other(n)] < dist[n])
                    .OrderBy(e => dist[e.Other(n)]).ThenBy(e => e.Id).FirstOrDefault();

            internal PipeNode NearestDrain(Vec p)
                => scope.graph.Nodes.Where(x => x.System == PipeSystem.Waste && dist.ContainsKey(x))
                    .OrderBy(x => (x.At - p).Length).ThenBy(x => x.Id).FirstOrDefault();

            internal string AlongText(PipeNode node, Vec at)
            {
                // Along-drain wording needs a measured node, a named exit and a positive distance;
                // the distance is divided by upf before Feet formats it.
                if (node != null && exitName != null && dist.TryGetValue(node, out var run) && run > 0)
                    return IsoText.AlongDrain(Feet(run / scope.upf), exitName);
                return scope.NearPlace(at);
            }

            /// <summary>
            /// Follows Downstream from the start and stops before the edge that would push the
            /// total past most. With edges of 4, 4, 4 and most 10 it reaches two nodes beyond the
            /// start. The 10000-step cap bounds the loop.
            /// </summary>
            internal HashSet<PipeNode> WalkDown(PipeNode from, double most)
            {
                var reached = new HashSet<PipeNode> { from };
                var at = from;
                var run = 0.0;
                for (var i = 0; i < 10000; i++)
                {
                    var e = Downstream(at);
                    if (e == null) break;
                    run += e.Length;
                    if (run > most + 1e-9) break;
                    at = e.Other(at);
                    reached.Add(at);
                }
                return reached;
            }

            internal void AddCleanout(string where, PipeNode node, Vec dir, PlanPt? onPipe, Vec at,
                PipeNode spot = null, double runFt = 0, bool exitRule = false)
            {
                // Any earlier request within coReach drops this one, so several rules at one spot
                // yield a single entry.
                if (done.Any(d0 => (d0 - at).Length <= coReach)) return;
                done.Add(at);
                if (spot == null) spot = node;
                // A label ending in a double quote is used as is; otherwise run-based rules append
                // the along-drain text and others the nearby place.
                var label = where.EndsWith("\"", StringComparison.Ordinal) ? where
                    : where + (runFt > 0 ? AlongText(spot, at) : scope.NearPlace(at));
                bool? covered;
                if (exitRule || runFt > 0)
                {
                    // For exit and run rules, a plan cleanout within coReach gives true, which is
                    // recorded as Plan.
                    covered = cos.Any(c => c.Item3 && (c.Item1 - at).Length <= coReach) ? true : (bool?)null;
                    if (!covered.HasValue && !exitRule && spot != null)
                    {
                        var start = spot;
                        // For run rules, a known cleanout whose downstream walk over runFt (scaled
                        // by upf) reaches the spot gives false, which is recorded as Covered.
                        if (cos.Any(c => c.Item2 != null && WalkDown(c.Item2, runFt * scope.upf).Contains(start)))
                            covered = false;
                    }
                }
                else
                {
                    // Other rules take the nearest known cleanout within ten times upf and use its
                    // plan flag; none leaves null.
                    covered = cos.Where(c => (c.Item1 - at).Length <= 10 * scope.upf)
                        .OrderBy(c => (c.Item1 - at).Length)
                        .Select(c => (bool?)c.Item3).FirstOrDefault();
                }
                if (covered.HasValue)
                {
                    scope.sk.CodeCleanouts.Add((label, covered.Value ? CodeCleanoutState.Plan : CodeCleanoutState.Covered));
                    return;
                }
                // New cleanouts are drawn at the waste elevation that Zs gives for the scope's
                // riser.
                var z = scope.sk.Zs(PipeSystem.Waste, scope.riser);
                PlanPt markAt;
                double markZ;
                if (node != null && dir.Length > 1e-9)
                {
                    var tip = node.At + dir.Unit * stub;
                    // When some waste pipe passes within 0.4 of the stub length of the stub's tip
                    // (2.4 for a stub of 6), the stub would overlap pipe. The cleanout is only
                    // listed, with a check asking to add it.
                    if (scope.graph.Edges.Any(e => e.System == PipeSystem.Waste
                        && AlignGeometry.SegmentDistance(e.A.At, e.B.At, tip) < stub * 0.4))
                    {
                        scope.sk.CodeCleanouts.Add((label, CodeCleanoutState.Listed));
                        scope.sk.Checks.Add((PlanPt.Of(at), z, IsoText.CleanoutToAdd(label), at));
                        return;
                    }
                    scope.sk.Lines.Add(new SketchLine(PlanPt.Of(node.At), z, PlanPt.Of(tip), z, PipeSystem.Waste,
                        IsoLineKind.Pipe, null));
                    markAt = PlanPt.Of(tip);
                    markZ = z;
                }
                else if (onPipe.HasValue)
                {
                    // With no direction but a point on the pipe, a vertical riser half of
                    // scope.riser tall is drawn and the mark goes at its top.
                    scope.sk.Lines.Add(new SketchLine(onPipe.Value, z, onPipe.Value, z + scope.riser * 0.5, PipeSystem.Waste,
                        IsoLineKind.Riser, null));
                    markAt = onPipe.Value;
                    markZ = z + scope.riser * 0.5;
                }
                else
                {
                    // With neither a direction nor a pipe point there is nowhere to draw, so the
                    // cleanout is only listed.
                    scope.sk.CodeCleanouts.Add((label, CodeCleanoutState.Listed));
                    scope.sk.Checks.Add((PlanPt.Of(at), z, IsoText.CleanoutToAdd(label), at));
                    return;
                }
                var symbol = scope.sk.Symbols?.Cleanout(null);
                // Without a cleanout symbol no mark is added and the note carries -1.
                var mark = symbol != null ? scope.sk.AddMark(markAt, markZ, symbol, null) : -1;
                scope.sk.Notes.Add(new SketchNote(markAt, markZ, "CO", IsoTextKind.Cleanout, false) { Mark = mark });
                scope.sk.CodeCleanouts.Add((label, CodeCleanoutState.Added));
                scope.sk.Checks.Add((markAt, markZ, IsoText.CleanoutAdded(label, "CO"), at));
                // Stores the indexes of the note and check just appended, so nothing may be
                // appended between them. It also stores the spot's distance (MaxValue when
                // unmeasured) and the running order.
                scope.addedCos.Add((scope.sk.Notes.Count - 1, scope.sk.Checks.Count - 1, label,
                    spot != null && dist.TryGetValue(spot, out var spotDist) ? spotDist : double.MaxValue, scope.addedCos.Count));
                // Stored as not from the plan, so later nearby requests resolve to Covered, and
                // its spot takes part in later downstream-walk tests.
                cos.Add((at, spot, false));
                scope.sk.CleanoutSpots.Add((at, true, exitRule));
            }

            internal bool OnWalk(PipeNode n) => n.System == PipeSystem.Waste && dist.ContainsKey(n);

            internal bool IsPlainRun(PipeNode x)
                => x.System == PipeSystem.Waste && x.Edges.Count == 2 && !scope.fixtureOf.ContainsKey(x) && dist.ContainsKey(x);

            internal FixturePoint UpstreamFixture(PipeNode n, double most)
            {
                foreach (var first in n.Edges)
                {
                    // Skipping the downstream edge keeps the search upstream. At the exit
                    // Downstream is null, so every edge is tried.
                    if (ReferenceEquals(first, Downstream(n))) continue;
                    var at = n;
                    var edge = first;
                    var run = 0.0;
                    // Follows a chain through two-edge nodes until a fixture lies within most. It
                    // stops at a branch or dead end, at a non-waste onward edge, or after 100
                    // steps; the first fixture found in n's edge order wins.
                    for (var i = 0; i < 100; i++)
                    {
                        run += edge.Length;
                        if (run > most + 1e-9) break;
                        var next = edge.Other(at);
                        if (scope.fixtureOf.TryGetValue(next, out var fixture)) return fixture;
                        if (next.Edges.Count != 2) break;
                        var onward = next.Edges.First(x => !ReferenceEquals(x, edge));
                        if (onward.System != PipeSystem.Waste) break;
                        at = next;
                        edge = onward;
                    }
                }
                return null;
            }

            internal double DistOfMeasured((PipeNode, double) x) => dist[x.Item1];

            internal double DistOfNamed((PipeNode, string) x) => dist[x.Item1];
        }

        private sealed class DrainTextScope
        {
            public Vec at;
            public DrainWalk walk;

            internal bool TextNear(PlanText t) => (t.At - at).Length <= walk.scope.noteReach;

            internal double DistanceTo(PlanText t) => (t.At - at).Length;

            internal bool DrainAt(PipeNode n)
            {
                // Only waste nodes within twice join of the point count as the drain there.
                if (n.System == PipeSystem.Waste) return (n.At - at).Length <= walk.scope.join * 2;
                return false;
            }
        }

        private sealed class DrainNodeScope
        {
            public Vec at;
            public DrainWalk walk;

            internal bool TextNear(PlanText t) => (t.At - at).Length <= walk.scope.noteReach;

            internal double DistanceTo(PlanText t) => (t.At - at).Length;

            internal double DistanceTo(PipeNode n) => (n.At - at).Length;
        }

        private sealed class VentSweep
        {
            public List<PipeNode> ends;
            public HashSet<PipeNode> marked;
            public BuildScope scope;

            internal void Mark(Vec at, double reach)
            {
                // Marks the nearest end within reach; on equal distances the earlier end in the
                // list wins.
                var near = ends.Where(x => (x.At - at).Length <= reach)
                    .OrderBy(x => (x.At - at).Length).FirstOrDefault();
                if (near != null) marked.Add(near);
            }

            internal bool Done(PipeNode n)
                => scope.fixtureOf.ContainsKey(n) || scope.IsContinued(n)
                    || NearestFixture(scope.input.Fixtures, n.At, scope.ventReach) != null
                    || NearestFixture(scope.input.Cleanouts, n.At, scope.fixtureReach) != null
                    || marked.Contains(n);

            internal bool OpenVent(PipeNode v) => v.System == PipeSystem.Vent && !Done(v);

            internal bool OpenDrain(PipeNode x) => x.System == PipeSystem.Waste && !Done(x);
        }

        private sealed class MarkerScope
        {
            public KeynoteMarker k;
            public BuildScope scope;
        }

        private sealed class MarkerPointScope
        {
            public Vec x;
            public MarkerScope marker;

            /// <summary>
            /// The reach is three times upf plus the marker's radius.
            /// </summary>
            internal bool EndNear(PipeNode e) => (e.At - x).Length <= 3 * marker.scope.upf + marker.k.Radius;

            internal double DistanceTo(PipeNode e) => (e.At - x).Length;
        }

        private sealed class NodePlaceScope
        {
            public PipeNode n;
            public BuildScope scope;

            internal bool SamePlace((Vec, PipeSystem, PlanPt) p)
            {
                if (p.Item2 == n.System) return (p.Item1 - n.At).Length <= scope.join * 2;
                return false;
            }
        }

        private sealed class HotWaterScope
        {
            public PipeNode hw;
            public BuildScope scope;

            internal bool ReturnNear(PipeNode x)
            {
                // Hot water return nodes that are already loop ends are skipped; others count
                // within six times upf of the hot water node.
                if (x.System == PipeSystem.HotWaterReturn && !scope.loopEnds.Contains(x))
                    return (x.At - hw.At).Length <= 6 * scope.upf;
                return false;
            }

            internal double DistanceTo(PipeNode x) => (x.At - hw.At).Length;
        }

        private sealed partial class ReachScope
        {
            public double reach;
            public BuildScope scope;
        }
    }
}
