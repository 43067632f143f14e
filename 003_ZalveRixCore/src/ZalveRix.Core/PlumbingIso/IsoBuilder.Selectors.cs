/*
 * Supplies small predicate and key functions for LINQ queries over pipe edges, fixture pairs and
 * sketch notes, plus a per-build scope whose fields are shared by its methods while an isometric
 * sketch is assembled. SpreadSizes reads the labels already in shown and writes inferred sizes
 * into sizes. PickShownEdges reads sizes and adds one shown label per long, roughly straight,
 * same-size run. ShiftVentGroups moves groups of vent nodes, rewrites vent sketch lines and tie
 * points to match, and records pre-move positions in origAt, which OriginalAt reads back.
 * Distances in feet are scaled by upf before they are compared with coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso;

public static partial class IsoBuilder
{
    private sealed partial class Selectors
    {
        internal bool IsColdWater(PipeEdge e)
        {
            return e.System == PipeSystem.ColdWater;
        }

        internal double ColdDistance(ValueTuple<PipeEdge, double> x)
        {
            return x.Item2;
        }

        internal int ColdEdgeId(ValueTuple<PipeEdge, double> x)
        {
            return x.Item1.Id;
        }

        internal PipeEdge ColdEdge(ValueTuple<PipeEdge, double> x)
        {
            return x.Item1;
        }

        /// <summary>
        /// Hot-water return edges count as hot water too.
        /// </summary>
        internal bool IsHotWater(PipeEdge e)
        {
            if (e.System != PipeSystem.HotWater)
            {
                return e.System == PipeSystem.HotWaterReturn;
            }

            return true;
        }

        internal double HotDistance(ValueTuple<PipeEdge, double> x)
        {
            return x.Item2;
        }

        internal PipeEdge HotEdge(ValueTuple<PipeEdge, double> x)
        {
            return x.Item1;
        }

        /// <summary>
        /// The test uses the node's system, not anything on the fixture.
        /// </summary>
        internal bool IsColdWaterFixture(KeyValuePair<PipeNode, FixturePoint> k)
        {
            return k.Key.System == PipeSystem.ColdWater;
        }

        internal ValueTuple<PipeNode, FixturePoint> ToPair(KeyValuePair<PipeNode, FixturePoint> k)
        {
            return new ValueTuple<PipeNode, FixturePoint>(k.Key, k.Value);
        }

        /// <summary>
        /// PairX and PairY read the node's position, not the fixture's.
        /// </summary>
        internal double PairX(ValueTuple<PipeNode, FixturePoint> k)
        {
            return k.Item1.At.X;
        }

        internal double PairY(ValueTuple<PipeNode, FixturePoint> k)
        {
            return k.Item1.At.Y;
        }

        internal Vec AddVecs(Vec a, Vec b)
        {
            return a + b;
        }

        internal bool IsVent(PipeEdge e)
        {
            return e.System == PipeSystem.Vent;
        }

        internal bool IsVentFixture(KeyValuePair<PipeNode, FixturePoint> p)
        {
            return p.Key.System == PipeSystem.Vent;
        }

        internal FixturePoint FixtureOf(KeyValuePair<PipeNode, FixturePoint> p)
        {
            return p.Value;
        }

        /// <summary>
        /// Reads the anchor vector stored for the fixture, not the fixture's own position.
        /// </summary>
        internal double AnchorX(KeyValuePair<FixturePoint, Vec> x)
        {
            return x.Value.X;
        }

        internal double AnchorY(KeyValuePair<FixturePoint, Vec> x)
        {
            return x.Value.Y;
        }

        internal int EdgeId(PipeEdge e)
        {
            return e.Id;
        }

        internal string DescriptionOf(SketchNoSize x)
        {
            return x.Description;
        }

        /// <summary>
        /// Count() enumerates the group, so a group with two or more sketch items sharing one
        /// description counts as repeated.
        /// </summary>
        internal bool IsRepeated(IGrouping<string, SketchNoSize> g)
        {
            return g.Count() > 1;
        }
    }

    private sealed partial class BuildScope
    {
        public IsoInput input;

        public List<Vec> arcAt;

        /// <summary>
        /// Scale factor: every tolerance or length in feet here is multiplied by it before being
        /// compared with coordinates.
        /// </summary>
        public double upf;

        /// <summary>
        /// Nodes where BendNext may continue through a corner even when the bend test finds no
        /// edge.
        /// </summary>
        public HashSet<PipeNode> arcCorners;

        /// <summary>
        /// Positions of nodes before ShiftVentGroups moved them; only the first move of a node is
        /// recorded.
        /// </summary>
        public Dictionary<PipeNode, Vec> origAt;

        public Dictionary<FixturePoint, string> tags;

        public Dictionary<PipeNode, FixturePoint> fixtureOf;

        public double ventReach;

        public double fixtureReach;

        /// <summary>
        /// Edges left out of HasLiveSize and out of the runs PickShownEdges grows.
        /// </summary>
        public HashSet<PipeEdge> collapsed;

        /// <summary>
        /// Edges that carry a visible size label, mapped to that label; SpreadSizes may move an
        /// entry onto another edge.
        /// </summary>
        public Dictionary<PipeEdge, string> shown;

        /// <summary>
        /// Known or inferred size per edge; an edge found here stops the walks in SpreadSizes and
        /// SizeAlong.
        /// </summary>
        public Dictionary<PipeEdge, string> sizes;

        public PipeGraph graph;

        public Dictionary<PipeNode, string> continuations;

        public List<ValueTuple<PlanText, KeynoteMarker, string, string>> keynoteStacks;

        /// <summary>
        /// Pairs of tie point and vent node; each pair seeds one candidate group in
        /// ShiftVentGroups.
        /// </summary>
        public List<ValueTuple<Vec, PipeNode>> ventTies;

        public IsoSketch sk;

        /// <summary>
        /// Tie points per fixture; ShiftVentGroups replaces any point found in its position map.
        /// </summary>
        public Dictionary<FixturePoint, List<Vec>> ties;

        public List<Vec> coSpots;

        public HashSet<FixturePoint> usedCleanouts;

        /// <summary>
        /// Greatest distance at which StackSpotNote will pick up a stack note.
        /// </summary>
        public double noteReach;

        public HashSet<PipeNode> cleanoutEnds;

        public double join;

        public List<ValueTuple<Vec, PipeSystem, PlanPt>> places;

        public List<PlanText> stackNotes;

        public List<ValueTuple<Vec, string>> tagged;

        public List<ValueTuple<Vec, string>> stackSpots;

        public bool water;

        public double riser;

        public List<ValueTuple<int, int, string, double, int>> addedCos;

        public SymbolResolver symbols;

        public Dictionary<FixturePoint, Vec> anchor;

        public HashSet<PipeNode> loopEnds;

        public HashSet<PipeEdge> temperedEdges;

        public Dictionary<PipeEdge, int> lineOf;

        public Dictionary<PipeNode, ValueTuple<int, int>> dropLines;

        public double textH;

        public Dictionary<PipeNode, FixturePoint> partEnds;

        public HashSet<FixturePoint> noBlock;

        /// <summary>
        /// Cached delegates; several are created on first use with ??= so that later queries reuse
        /// the same instance.
        /// </summary>
        public Func<PipeEdge, bool> edgeCheck;

        public Func<PipeEdge, bool> liveSizeCheck;

        public Func<PipeEdge, bool> fixtureEdgeCheck;

        public Func<PipeNode, bool> nodeCheck;

        public Func<PipeNode, bool> junctionCheck;

        public Func<ValueTuple<PipeNode, double>, bool> nodeReachCheck;

        public Func<ValueTuple<PipeEdge, double>, bool> edgeReachCheck;

        public Func<ValueTuple<PipeEdge, double>, bool> otherEdgeReachCheck;

        public Func<PipeNode, bool> freeNodeCheck;

        public Func<ValueTuple<PipeEdge, double>, bool> coldReachCheck;

        public Func<ValueTuple<PipeEdge, double>, bool> hotReachCheck;

        public Func<PipeEdge, bool> shownEdgeCheck;

        internal bool SegmentBelongs(PipeSegment p)
        {
            return PipeLayers.Belongs(input.Kind, p.System);
        }

        internal bool ZoneBelongs(SymbolZone z)
        {
            return PipeLayers.Belongs(input.Kind, z.System);
        }

        internal bool IsArcCorner(PipeNode n)
        {
            // Only a node with exactly two edges can be an arc corner.
            if (n.Edges.Count != 2)
            {
                return false;
            }

            // The absolute 1E-09 term keeps the tolerance above zero when upf is zero; with upf =
            // 12 the tolerance is about 1.3E-08.
            return arcAt.Any((Vec c) => (c - n.At).Length <= 1E-09 * upf + 1E-09);
        }

        /// <summary>
        /// Tries a bend within BendCarryDegrees first; at an arc corner it then falls back to the
        /// first other edge of the same system, so the order of n.Edges decides between candidates.
        /// </summary>
        internal PipeEdge BendNext(PipeEdge e, PipeNode n)
        {
            PipeEdge pipeEdge = PipeGraph.BendOn(e, n, IsoBuilder.BendCarryDegrees);
            if (pipeEdge == null)
            {
                if (!arcCorners.Contains(n))
                {
                    return null;
                }

                pipeEdge = (from x in n.Edges
                    where x != e && x.System == e.System
                    select x).FirstOrDefault();
            }

            return pipeEdge;
        }

        internal Vec OriginalAt(PipeNode n)
        {
            Vec original;
            // Falls back to the current position for nodes that were never shifted.
            return origAt.TryGetValue(n, out original) ? original : n.At;
        }

        internal string TagOf(FixturePoint fp)
        {
            string tag;
            // Returns an empty string rather than null when there is no tag, which HasTag relies
            // on.
            return tags.TryGetValue(fp, out tag) ? tag : string.Empty;
        }

        internal bool InCircle(PipeNode n)
        {
            // Only circles of the node's own system count, with the join tolerance added to the
            // radius.
            return input.Circles.Any((PlanCircle c) => c.System == n.System && (c.Center - n.At).Length <= c.Radius + IsoBuilder.JoinToleranceFt * upf);
        }

        internal bool NotCollapsed(PipeEdge e)
        {
            return !collapsed.Contains(e);
        }

        /// <summary>
        /// Spreads size labels to unsized edges in four stages: move labels off dead-end stubs,
        /// walk runs outward from each label, size open edges bounded by equal sizes on both sides,
        /// then let short edges inherit sizes across two-edge joints.
        /// </summary>
        internal void SpreadSizes()
        {
            IsoBuilder.SizeSpread spread = new IsoBuilder.SizeSpread();
            spread.owner = this;
            // ToList takes a snapshot because entries in shown are moved inside the loop.
            foreach (PipeEdge item in shown.Keys.ToList())
            {
                // An edge with its own size keeps its label where it is.
                if (item.OwnSize != null)
                {
                    continue;
                }
                // Each end is tried as the loose end: a label on a one-edge stub that is not a
                // fixture and lies outside any circle, meeting a junction of three or more edges,
                // moves to the straight continuation through that junction when that edge has
                // neither label nor size.
                foreach (var tuple in new ValueTuple<PipeNode, PipeNode>[] { new ValueTuple<PipeNode, PipeNode>(item.A, item.B), new ValueTuple<PipeNode, PipeNode>(item.B, item.A) })
                {
                    PipeNode looseEnd = tuple.Item1;
                    PipeNode junction = tuple.Item2;
                    if (looseEnd.Edges.Count != 1 || fixtureOf.ContainsKey(looseEnd) || InCircle(looseEnd) || junction.Edges.Count < 3)
                    {
                        continue;
                    }
                    PipeEdge pipeEdge = PipeGraph.StraightOn(item, junction);
                    if (pipeEdge != null && !shown.ContainsKey(pipeEdge) && !sizes.ContainsKey(pipeEdge))
                    {
                        shown[pipeEdge] = shown[item];
                        sizes[pipeEdge] = shown[item];
                        shown.Remove(item);
                        // Stops after one move so the same label is not moved twice.
                        break;
                    }
                }
            }

            // Walks straight or bent continuations in both directions from each shown edge until a
            // dead end or an already sized edge, noting which labels reach each edge; the
            // 10000-step cap ends a walk around a closed loop.
            spread.reach = new Dictionary<PipeEdge, HashSet<string>>();
            foreach (PipeEdge shownEdge in shown.Keys.ToList())
            {
                PipeNode[] array = new PipeNode[2] { shownEdge.A, shownEdge.B };
                foreach (PipeNode pipeNode in array)
                {
                    PipeEdge walked = shownEdge;
                    PipeNode walkEnd = pipeNode;
                    for (int num = 0; num < 10000; num++)
                    {
                        PipeEdge next = PipeGraph.StraightOn(walked, walkEnd) ?? BendNext(walked, walkEnd);
                        if (next == null || sizes.ContainsKey(next))
                        {
                            break;
                        }

                        if (!spread.reach.TryGetValue(next, out var reached))
                        {
                            spread.reach[next] = reached = new HashSet<string>(StringComparer.Ordinal);
                        }

                        reached.Add(shown[shownEdge]);
                        walkEnd = next.Other(walkEnd);
                        walked = next;
                    }
                }
            }

            foreach (KeyValuePair<PipeEdge, HashSet<string>> entry in spread.reach)
            {
                // Only edges reached by a single distinct label are sized; an edge reached from
                // labels A and B holds a set of two and stays unsized.
                if (entry.Value.Count == 1)
                {
                    sizes[entry.Key] = entry.Value.First();
                }
            }

            // An edge passing spread.IsOpen is sized only when the walks from both of its ends
            // find the same known size.
            foreach (PipeEdge openEdge in graph.Edges.Where(spread.openCheck ?? (spread.openCheck = new Func<PipeEdge, bool>(spread.IsOpen))).ToList())
            {
                IsoBuilder.EdgeRef edgeRef = new IsoBuilder.EdgeRef();
                edgeRef.edge = openEdge;
                string text = SizeAlong(edgeRef.edge.A, ref edgeRef);
                if (text != null && text == SizeAlong(edgeRef.edge.B, ref edgeRef))
                {
                    sizes[edgeRef.edge] = text;
                }
            }

            // Repeats until a pass changes nothing: an unsized edge shorter than one foot takes
            // the size of its same-system neighbour across a two-edge joint. Each pass only adds
            // keys to sizes, so the loop ends, and a chain of short pieces fills in over one or
            // more passes.
            bool flag;
            do
            {
                flag = false;
                foreach (PipeEdge edge in graph.Edges)
                {
                    if (sizes.ContainsKey(edge) || edge.Length >= 1.0 * upf)
                    {
                        continue;
                    }

                    PipeNode[] array = new PipeNode[2] { edge.A, edge.B };
                    foreach (PipeNode joint in array)
                    {
                        if (joint.Edges.Count != 2)
                        {
                            continue;
                        }

                        PipeEdge neighbour = ((joint.Edges[0] == edge) ? joint.Edges[1] : joint.Edges[0]);
                        if (neighbour.System == edge.System && sizes.TryGetValue(neighbour, out var neighbourSize))
                        {
                            sizes[edge] = neighbourSize;
                            flag = true;
                            break;
                        }
                    }
                }
            } while (flag);
        }

        /// <summary>
        /// Walks away from a.edge through the node from, taking the straight continuation or else
        /// the single other edge of a plain two-edge node that is not a fixture, and returns the
        /// first known size. It returns null at a dead end, a fixture, a junction with no straight
        /// path, or after 10000 steps; system is not checked. a is only read.
        /// </summary>
        internal string SizeAlong(PipeNode from, ref IsoBuilder.EdgeRef a)
        {
            PipeEdge pipeEdge = a.edge;
            PipeNode pipeNode = from;
            for (int i = 0; i < 10000; i++)
            {
                PipeEdge next = PipeGraph.StraightOn(pipeEdge, pipeNode);
                if (next == null)
                {
                    next = ((pipeNode.Edges.Count == 2 && !fixtureOf.ContainsKey(pipeNode)) ? ((pipeNode.Edges[0] == pipeEdge) ? pipeNode.Edges[1] : pipeNode.Edges[0]) : null);
                }

                if (next == null)
                {
                    return null;
                }

                if (sizes.TryGetValue(next, out var size))
                {
                    return size;
                }

                pipeNode = next.Other(pipeNode);
                pipeEdge = next;
            }

            return null;
        }

        /// <summary>
        /// Groups sized, non-collapsed edges into runs and labels one edge per qualifying run;
        /// seeds are taken in EdgeOrder, and an edge already placed in a run never starts another.
        /// </summary>
        internal void PickShownEdges()
        {
            HashSet<PipeEdge> hashSet = new HashSet<PipeEdge>();
            foreach (PipeEdge item in graph.Edges.Where(liveSizeCheck ?? (liveSizeCheck = new Func<PipeEdge, bool>(HasLiveSize))).OrderBy(IsoBuilder.Selectors.EdgeOrderSelector ?? (IsoBuilder.Selectors.EdgeOrderSelector = new Func<PipeEdge, int>(IsoBuilder.Selectors.Instance.EdgeOrder))))
            {
                if (!hashSet.Add(item))
                {
                    continue;
                }

                Vec vec = item.B.At - item.A.At;
                Vec direction = vec.Unit;
                // cos 30° is about 0.866: an edge at 45° to the seed gives |dot| of about 0.707,
                // so it is left out of this run and can start its own run later.
                double num = Math.Cos(30.0 * Math.PI / 180.0);
                List<PipeEdge> list = new List<PipeEdge> { item };
                for (int i = 0; i < list.Count; i++)
                {
                    PipeNode[] array = new PipeNode[2] { list[i].A, list[i].B };
                    foreach (PipeNode node in array)
                    {
                        PipeEdge pipeEdge = PipeGraph.StraightOn(list[i], node) ?? BendNext(list[i], node);
                        // A run grows only through edges not yet grouped, not collapsed, and of
                        // exactly the seed's size.
                        if (pipeEdge == null || hashSet.Contains(pipeEdge) || collapsed.Contains(pipeEdge) || !sizes.TryGetValue(pipeEdge, out var size) || !(size == sizes[item]))
                        {
                            continue;
                        }

                        vec = pipeEdge.B.At - pipeEdge.A.At;
                        vec = vec.Unit;
                        // The absolute value accepts edges pointing either way along the seed
                        // direction.
                        if (!(Math.Abs(vec.Dot(direction)) < num))
                        {
                            hashSet.Add(pipeEdge);
                            list.Add(pipeEdge);
                        }
                    }
                }

                // The run is skipped if any member already carries a label, if its summed EdgeSpan
                // is under four feet, or if any member touches a fixture.
                if (list.Any(shown.ContainsKey) || list.Sum(IsoBuilder.Selectors.EdgeSpanSelector ?? (IsoBuilder.Selectors.EdgeSpanSelector = new Func<PipeEdge, double>(IsoBuilder.Selectors.Instance.EdgeSpan))) < 4.0 * upf || list.Any(fixtureEdgeCheck ?? (fixtureEdgeCheck = new Func<PipeEdge, bool>(TouchesFixture))))
                {
                    continue;
                }

                // The label goes on the longest member, with TieBreak deciding between equal
                // lengths.
                shown[list.OrderByDescending(IsoBuilder.Selectors.LongestSelector ?? (IsoBuilder.Selectors.LongestSelector = new Func<PipeEdge, double>(IsoBuilder.Selectors.Instance.Longest)))
                    .ThenBy(IsoBuilder.Selectors.TieBreakSelector ?? (IsoBuilder.Selectors.TieBreakSelector = new Func<PipeEdge, int>(IsoBuilder.Selectors.Instance.TieBreak)))
                    .First()] = sizes[item];
            }
        }

        internal bool HasLiveSize(PipeEdge x)
        {
            if (sizes.ContainsKey(x))
            {
                return !collapsed.Contains(x);
            }

            return false;
        }

        internal bool TouchesFixture(PipeEdge x)
        {
            if (!fixtureOf.ContainsKey(x.A))
            {
                return fixtureOf.ContainsKey(x.B);
            }

            return true;
        }

        /// <summary>
        /// For each vent tie, collects the nodes behind the tie point along an axis, checks that
        /// the group may move, and then shifts it. Afterwards it remaps vent sketch lines and tie
        /// points and moves the nodes themselves.
        /// </summary>
        internal void ShiftVentGroups()
        {
            IsoBuilder.MoveScope move = new IsoBuilder.MoveScope();
            move.scope = this;
            Dictionary<PipeNode, Vec> dictionary = new Dictionary<PipeNode, Vec>();
            move.tol = IsoBuilder.JoinToleranceFt * upf;
            foreach (var ventTie in ventTies.OrderBy(IsoBuilder.Selectors.TieOrderSelector ?? (IsoBuilder.Selectors.TieOrderSelector = new Func<ValueTuple<Vec, PipeNode>, int>(IsoBuilder.Selectors.Instance.TieOrder))))
            {
                IsoBuilder.LoopGroup loop = new IsoBuilder.LoopGroup();
                loop.move = move;
                var tie = ventTie;
                // A tie whose node already belongs to a moved group is skipped.
                if (dictionary.ContainsKey(tie.Item2))
                {
                    continue;
                }

                Vec? axis = IsoBuilder.AxisDirection(tie.Item1 - tie.Item2.At);
                // Ties whose offset has no axis direction are skipped.
                if (!axis.HasValue)
                {
                    continue;
                }

                loop.u = axis.GetValueOrDefault();
                loop.depth = tie.Item1.Dot(loop.u);
                loop.group = new List<PipeNode> { tie.Item2 };
                for (int i = 0; i < loop.group.Count; i++)
                {
                    IEnumerable<PipeEdge> enumerable = loop.group[i].Edges.Where(IsoBuilder.Selectors.TieEdgeSelector ?? (IsoBuilder.Selectors.TieEdgeSelector = new Func<PipeEdge, bool>(IsoBuilder.Selectors.Instance.IsTieEdge)));
                    foreach (PipeEdge tieEdge in enumerable)
                    {
                        PipeNode item = tieEdge.Other(loop.group[i]);
                        // The group grows along tie edges only to nodes lying more than the join
                        // tolerance behind the tie's depth on the axis.
                        if (!loop.group.Contains(item) && item.At.Dot(loop.u) < loop.depth - loop.move.tol)
                        {
                            loop.group.Add(item);
                        }
                    }
                }

                // Groups are moved only when no tie inside them is off the loop and none of their
                // nodes is anchored.
                if (!ventTies.Where(loop.InGroup).ToList().Any(loop.IsOffLoop) && !loop.group.Any(IsAnchored))
                {
                    double num = loop.group.Max(loop.DepthGap);
                    // Scales the shift down when the largest depth gap exceeds one foot: a gap of
                    // 4 ft with upf = 1 gives share 0.25, and any gap of one foot or less gives 1.
                    loop.share = ((num > 1.0 * upf) ? (1.0 * upf / num) : 1.0);
                    bool flag = true;
                    using List<PipeNode>.Enumerator members = loop.group.GetEnumerator();
                    while (members.MoveNext())
                    {
                        IsoBuilder.LoopNodeScope loopNode = new IsoBuilder.LoopNodeScope();
                        loopNode.loop = loop;
                        loopNode.n = members.Current;
                        Vec vec = loopNode.loop.Apart(loopNode.n);
                        IEnumerable<PipeEdge> exits = loopNode.n.Edges.Where(loopNode.edgeCheck ?? (loopNode.edgeCheck = new Func<PipeEdge, bool>(loopNode.LeavesGroup)));
                        foreach (PipeEdge exit in exits)
                        {
                            Vec other = exit.Other(loopNode.n).At;
                            Vec offset = other - loopNode.n.At;
                            // An exit edge is accepted only if it runs parallel to the axis and
                            // its far end lies more than the tolerance beyond the node's new
                            // position; any other exit rejects the whole group.
                            if (!(Math.Abs(offset.X * loopNode.loop.u.Y - offset.Y * loopNode.loop.u.X) > loopNode.loop.move.tol) && !((other - vec).Dot(loopNode.loop.u) <= loopNode.loop.move.tol))
                            {
                                continue;
                            }

                            flag = false;
                        }
                    }

                    if (!flag)
                    {
                        continue;
                    }

                    foreach (PipeNode node in loop.group)
                    {
                        dictionary[node] = loop.Apart(node);
                    }
                }
            }

            // When nothing moved, the sketch and the nodes are left as they are.
            if (dictionary.Count == 0)
            {
                return;
            }

            move.byOld = dictionary.ToDictionary(
                IsoBuilder.Selectors.NewAtSelector ?? (IsoBuilder.Selectors.NewAtSelector = new Func<KeyValuePair<PipeNode, Vec>, Vec>(IsoBuilder.Selectors.Instance.NewAt)),
                IsoBuilder.Selectors.OldAtSelector ?? (IsoBuilder.Selectors.OldAtSelector = new Func<KeyValuePair<PipeNode, Vec>, Vec>(IsoBuilder.Selectors.Instance.OldAt)));
            for (int j = 0; j < sk.Lines.Count; j++)
            {
                SketchLine sketchLine = sk.Lines[j];
                if (sketchLine.System == PipeSystem.Vent)
                {
                    // Only vent lines are rebuilt; heights, kind and size are kept, and the
                    // Tempered flag has to be copied across by hand.
                    sk.Lines[j] = new SketchLine(move.Remap(sketchLine.P), sketchLine.Zp, move.Remap(sketchLine.Q), sketchLine.Zq, sketchLine.System, sketchLine.Kind, sketchLine.Size)
                    {
                        Tempered = sketchLine.Tempered
                    };
                }
            }

            foreach (List<Vec> tiePoints in ties.Values)
            {
                for (int k = 0; k < tiePoints.Count; k++)
                {
                    // Tie points found as keys in move.byOld are replaced in place with the mapped
                    // position.
                    if (move.byOld.TryGetValue(tiePoints[k], out var remapped))
                    {
                        tiePoints[k] = remapped;
                    }
                }
            }

            foreach (KeyValuePair<PipeNode, Vec> shift in dictionary)
            {
                // Keeps the first recorded position, so a node moved again still reports where it
                // began.
                if (!origAt.ContainsKey(shift.Key))
                {
                    origAt[shift.Key] = shift.Key.At;
                }

                shift.Key.At = shift.Value;
            }
        }

        /// <summary>
        /// A node is anchored when it lies within three feet plus the radius of any circle of any
        /// system, within three feet of a stack note or keynote stack, within fixtureReach of a
        /// cleanout, or is a fixture node that no vent tie uses. Anchored nodes keep a vent group
        /// from moving.
        /// </summary>
        internal bool IsAnchored(PipeNode n)
        {
            if (input.Circles.Any((PlanCircle c) => (c.Center - n.At).Length <= c.Radius + 3.0 * upf) || input.Texts.Any((PlanText t) => IsoBuilder.IsStackNote(t.Text) && (t.At - n.At).Length <= 3.0 * upf) || keynoteStacks.Any((ValueTuple<PlanText, KeynoteMarker, string, string> k) => (k.Item1.At - n.At).Length <= 3.0 * upf) || IsoBuilder.NearestFixture(input.Cleanouts, n.At, fixtureReach) != null || (fixtureOf.TryGetValue(n, out _) && ventTies.All((ValueTuple<Vec, PipeNode> v) => v.Item2 != n)))
            {
                return true;
            }

            return false;
        }

        internal void AddCleanout(PlanPt at, double coZ, FixturePoint coBlock)
        {
            coSpots.Add(at.At);
            if (coBlock != null)
            {
                // Records the block as used, so it is counted separately from free cleanouts.
                usedCleanouts.Add(coBlock);
            }

            IsoSymbol isoSymbol = sk.Symbols?.Cleanout(coBlock);
            // With no symbol set, or no symbol for the block, the note gets Mark −1; the cleanout
            // count still goes up.
            int mark = ((isoSymbol != null) ? sk.AddMark(at, coZ, isoSymbol, null) : (-1));
            sk.Notes.Add(new SketchNote(at, coZ, IsoBuilder.CleanoutTag(coBlock, input.Texts, upf), IsoTextKind.Cleanout, false)
            {
                Mark = mark
            });
            sk.CleanoutCount++;
        }

        internal bool NotFixture(PipeNode x)
        {
            return !fixtureOf.ContainsKey(x);
        }

        internal bool IsInlineJunction(PipeNode x)
        {
            // Vent nodes and fixture nodes never count, nor do nodes with fewer than two edges.
            if (x.Edges.Count >= 2 && x.System != PipeSystem.Vent)
            {
                return !fixtureOf.ContainsKey(x);
            }

            return false;
        }

        internal bool NodeInReach(ValueTuple<PipeNode, double> x)
        {
            // The bound is inclusive: a distance exactly equal to fixtureReach is in reach.
            return x.Item2 <= fixtureReach;
        }

        internal bool EdgeInReach(ValueTuple<PipeEdge, double> x)
        {
            return x.Item2 <= fixtureReach;
        }

        internal bool OtherEdgeInReach(ValueTuple<PipeEdge, double> x)
        {
            return x.Item2 <= fixtureReach;
        }

        internal bool HasTag(KeyValuePair<FixturePoint, Vec> a)
        {
            return TagOf(a.Key).Length > 0;
        }

        internal ValueTuple<Vec, string> TagAtFixture(KeyValuePair<FixturePoint, Vec> a)
        {
            return new ValueTuple<Vec, string>(a.Key.At, TagOf(a.Key));
        }

        internal ValueTuple<Vec, string> StackSpotNote(ValueTuple<Vec, PipeSystem, PlanPt> p)
        {
            // Takes the nearest stack note within noteReach, collapses runs of whitespace to
            // single spaces and trims the result, so a note split across lines reads as one line;
            // the label is empty when none is near.
            return new ValueTuple<Vec, string>(p.Item1, (from t in stackNotes
                    where (t.At - p.Item1).Length <= noteReach
                    orderby (t.At - p.Item1).Length
                    select Regex.Replace(t.Text, "\\s+", " ").Trim()).FirstOrDefault() ?? string.Empty);
        }

        internal string EndLabel(PipeNode n)
        {
            string text = LabelAt(n.At);
            // A label found at the node wins, and only a dead end with a single edge gets a
            // generated one.
            if (text.Length > 0 || n.Edges.Count != 1)
            {
                return text;
            }

            PipeEdge pipeEdge = n.Edges[0];
            Vec vec = n.At - pipeEdge.Other(n).At;
            // Side is the dominant axis of the vector pointing out of the pipe: (−5, 2) gives left
            // and (1, 3) gives top; when |X| equals |Y| the horizontal side is used.
            string side = ((Math.Abs(vec.X) >= Math.Abs(vec.Y)) ? ((vec.X > 0.0) ? "right" : "left") : ((!(vec.Y > 0.0)) ? "bottom" : "top"));
            // The shown label is preferred, then the inferred size, else null.
            string size = ((!shown.TryGetValue(pipeEdge, out var shownSize)) ? (sizes.TryGetValue(pipeEdge, out var knownSize) ? knownSize : null) : shownSize);
            return IsoText.AtPipeEnd(side, size);
        }
    }
}
