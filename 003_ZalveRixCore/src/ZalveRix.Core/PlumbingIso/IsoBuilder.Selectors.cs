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

        internal bool IsColdWaterFixture(KeyValuePair<PipeNode, FixturePoint> k)
        {
            return k.Key.System == PipeSystem.ColdWater;
        }

        internal ValueTuple<PipeNode, FixturePoint> ToPair(KeyValuePair<PipeNode, FixturePoint> k)
        {
            return new ValueTuple<PipeNode, FixturePoint>(k.Key, k.Value);
        }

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

        internal bool IsRepeated(IGrouping<string, SketchNoSize> g)
        {
            return g.Count() > 1;
        }
    }

    private sealed partial class BuildScope
    {
        public IsoInput input;

        public List<Vec> arcAt;

        public double upf;

        public HashSet<PipeNode> arcCorners;

        public Dictionary<PipeNode, Vec> origAt;

        public Dictionary<FixturePoint, string> tags;

        public Dictionary<PipeNode, FixturePoint> fixtureOf;

        public double ventReach;

        public double fixtureReach;

        public HashSet<PipeEdge> collapsed;

        public Dictionary<PipeEdge, string> shown;

        public Dictionary<PipeEdge, string> sizes;

        public PipeGraph graph;

        public Dictionary<PipeNode, string> continuations;

        public List<ValueTuple<PlanText, KeynoteMarker, string, string>> keynoteStacks;

        public List<ValueTuple<Vec, PipeNode>> ventTies;

        public IsoSketch sk;

        public Dictionary<FixturePoint, List<Vec>> ties;

        public List<Vec> coSpots;

        public HashSet<FixturePoint> usedCleanouts;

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
            if (n.Edges.Count != 2)
            {
                return false;
            }

            return arcAt.Any((Vec c) => (c - n.At).Length <= 1E-09 * upf + 1E-09);
        }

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
            Vec value;
            return origAt.TryGetValue(n, out value) ? value : n.At;
        }

        internal string TagOf(FixturePoint fp)
        {
            string value;
            return tags.TryGetValue(fp, out value) ? value : string.Empty;
        }

        internal bool InCircle(PipeNode n)
        {
            return input.Circles.Any((PlanCircle c) => c.System == n.System && (c.Center - n.At).Length <= c.Radius + IsoBuilder.JoinToleranceFt * upf);
        }

        internal bool NotCollapsed(PipeEdge e)
        {
            return !collapsed.Contains(e);
        }

        internal void SpreadSizes()
        {
            IsoBuilder.SizeSpread value = new IsoBuilder.SizeSpread();
            value.owner = this;
            foreach (PipeEdge item in shown.Keys.ToList())
            {
                if (item.OwnSize != null)
                {
                    continue;
                }
                foreach (var tuple in new ValueTuple<PipeNode, PipeNode>[] { new ValueTuple<PipeNode, PipeNode>(item.A, item.B), new ValueTuple<PipeNode, PipeNode>(item.B, item.A) })
                {
                    PipeNode item2 = tuple.Item1;
                    PipeNode item3 = tuple.Item2;
                    if (item2.Edges.Count != 1 || fixtureOf.ContainsKey(item2) || InCircle(item2) || item3.Edges.Count < 3)
                    {
                        continue;
                    }
                    PipeEdge pipeEdge = PipeGraph.StraightOn(item, item3);
                    if (pipeEdge != null && !shown.ContainsKey(pipeEdge) && !sizes.ContainsKey(pipeEdge))
                    {
                        shown[pipeEdge] = shown[item];
                        sizes[pipeEdge] = shown[item];
                        shown.Remove(item);
                        break;
                    }
                }
            }

            value.reach = new Dictionary<PipeEdge, HashSet<string>>();
            foreach (PipeEdge item4 in shown.Keys.ToList())
            {
                PipeNode[] array = new PipeNode[2] { item4.A, item4.B };
                foreach (PipeNode pipeNode in array)
                {
                    PipeEdge pipeEdge2 = item4;
                    PipeNode pipeNode2 = pipeNode;
                    for (int num = 0; num < 10000; num++)
                    {
                        PipeEdge pipeEdge3 = PipeGraph.StraightOn(pipeEdge2, pipeNode2) ?? BendNext(pipeEdge2, pipeNode2);
                        if (pipeEdge3 == null || sizes.ContainsKey(pipeEdge3))
                        {
                            break;
                        }

                        if (!value.reach.TryGetValue(pipeEdge3, out var value2))
                        {
                            value.reach[pipeEdge3] = value2 = new HashSet<string>(StringComparer.Ordinal);
                        }

                        value2.Add(shown[item4]);
                        pipeNode2 = pipeEdge3.Other(pipeNode2);
                        pipeEdge2 = pipeEdge3;
                    }
                }
            }

            foreach (KeyValuePair<PipeEdge, HashSet<string>> item5 in value.reach)
            {
                if (item5.Value.Count == 1)
                {
                    sizes[item5.Key] = item5.Value.First();
                }
            }

            foreach (PipeEdge item6 in graph.Edges.Where(value.openCheck ?? (value.openCheck = new Func<PipeEdge, bool>(value.IsOpen))).ToList())
            {
                IsoBuilder.EdgeRef value3 = new IsoBuilder.EdgeRef();
                value3.edge = item6;
                string text = SizeAlong(value3.edge.A, ref value3);
                if (text != null && text == SizeAlong(value3.edge.B, ref value3))
                {
                    sizes[value3.edge] = text;
                }
            }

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
                    foreach (PipeNode pipeNode3 in array)
                    {
                        if (pipeNode3.Edges.Count != 2)
                        {
                            continue;
                        }

                        PipeEdge pipeEdge4 = ((pipeNode3.Edges[0] == edge) ? pipeNode3.Edges[1] : pipeNode3.Edges[0]);
                        if (pipeEdge4.System == edge.System && sizes.TryGetValue(pipeEdge4, out var value4))
                        {
                            sizes[edge] = value4;
                            flag = true;
                            break;
                        }
                    }
                }
            } while (flag);
        }

        internal string SizeAlong(PipeNode from, ref IsoBuilder.EdgeRef a)
        {
            PipeEdge pipeEdge = a.edge;
            PipeNode pipeNode = from;
            for (int i = 0; i < 10000; i++)
            {
                PipeEdge pipeEdge2 = PipeGraph.StraightOn(pipeEdge, pipeNode);
                if (pipeEdge2 == null)
                {
                    pipeEdge2 = ((pipeNode.Edges.Count == 2 && !fixtureOf.ContainsKey(pipeNode)) ? ((pipeNode.Edges[0] == pipeEdge) ? pipeNode.Edges[1] : pipeNode.Edges[0]) : null);
                }

                if (pipeEdge2 == null)
                {
                    return null;
                }

                if (sizes.TryGetValue(pipeEdge2, out var value))
                {
                    return value;
                }

                pipeNode = pipeEdge2.Other(pipeNode);
                pipeEdge = pipeEdge2;
            }

            return null;
        }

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
                Vec vec2 = vec.Unit;
                double num = Math.Cos(30.0 * Math.PI / 180.0);
                List<PipeEdge> list = new List<PipeEdge> { item };
                for (int i = 0; i < list.Count; i++)
                {
                    PipeNode[] array = new PipeNode[2] { list[i].A, list[i].B };
                    foreach (PipeNode node in array)
                    {
                        PipeEdge pipeEdge = PipeGraph.StraightOn(list[i], node) ?? BendNext(list[i], node);
                        if (pipeEdge == null || hashSet.Contains(pipeEdge) || collapsed.Contains(pipeEdge) || !sizes.TryGetValue(pipeEdge, out var value) || !(value == sizes[item]))
                        {
                            continue;
                        }

                        vec = pipeEdge.B.At - pipeEdge.A.At;
                        vec = vec.Unit;
                        if (!(Math.Abs(vec.Dot(vec2)) < num))
                        {
                            hashSet.Add(pipeEdge);
                            list.Add(pipeEdge);
                        }
                    }
                }

                if (list.Any(shown.ContainsKey) || list.Sum(IsoBuilder.Selectors.EdgeSpanSelector ?? (IsoBuilder.Selectors.EdgeSpanSelector = new Func<PipeEdge, double>(IsoBuilder.Selectors.Instance.EdgeSpan))) < 4.0 * upf || list.Any(fixtureEdgeCheck ?? (fixtureEdgeCheck = new Func<PipeEdge, bool>(TouchesFixture))))
                {
                    continue;
                }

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

        internal void ShiftVentGroups()
        {
            IsoBuilder.MoveScope value = new IsoBuilder.MoveScope();
            value.scope = this;
            Dictionary<PipeNode, Vec> dictionary = new Dictionary<PipeNode, Vec>();
            value.tol = IsoBuilder.JoinToleranceFt * upf;
            foreach (var item4 in ventTies.OrderBy(IsoBuilder.Selectors.TieOrderSelector ?? (IsoBuilder.Selectors.TieOrderSelector = new Func<ValueTuple<Vec, PipeNode>, int>(IsoBuilder.Selectors.Instance.TieOrder))))
            {
                IsoBuilder.LoopGroup value2 = new IsoBuilder.LoopGroup();
                value2.move = value;
                var value3 = item4;
                if (dictionary.ContainsKey(value3.Item2))
                {
                    continue;
                }

                Vec? axis = IsoBuilder.AxisDirection(value3.Item1 - value3.Item2.At);
                if (!axis.HasValue)
                {
                    continue;
                }

                value2.u = axis.GetValueOrDefault();
                value2.depth = value3.Item1.Dot(value2.u);
                value2.group = new List<PipeNode> { value3.Item2 };
                for (int i = 0; i < value2.group.Count; i++)
                {
                    IEnumerable<PipeEdge> enumerable = value2.group[i].Edges.Where(IsoBuilder.Selectors.TieEdgeSelector ?? (IsoBuilder.Selectors.TieEdgeSelector = new Func<PipeEdge, bool>(IsoBuilder.Selectors.Instance.IsTieEdge)));
                    foreach (PipeEdge item5 in enumerable)
                    {
                        PipeNode item = item5.Other(value2.group[i]);
                        if (!value2.group.Contains(item) && item.At.Dot(value2.u) < value2.depth - value2.move.tol)
                        {
                            value2.group.Add(item);
                        }
                    }
                }

                if (!ventTies.Where(value2.InGroup).ToList().Any(value2.IsOffLoop) && !value2.group.Any(IsAnchored))
                {
                    double num = value2.group.Max(value2.DepthGap);
                    value2.share = ((num > 1.0 * upf) ? (1.0 * upf / num) : 1.0);
                    bool flag = true;
                    using List<PipeNode>.Enumerator enumerator3 = value2.group.GetEnumerator();
                    while (enumerator3.MoveNext())
                    {
                        IsoBuilder.LoopNodeScope value4 = new IsoBuilder.LoopNodeScope();
                        value4.loop = value2;
                        value4.n = enumerator3.Current;
                        Vec vec = value4.loop.Apart(value4.n);
                        IEnumerable<PipeEdge> enumerable2 = value4.n.Edges.Where(value4.edgeCheck ?? (value4.edgeCheck = new Func<PipeEdge, bool>(value4.LeavesGroup)));
                        foreach (PipeEdge item6 in enumerable2)
                        {
                            Vec other = item6.Other(value4.n).At;
                            Vec vec2 = other - value4.n.At;
                            if (!(Math.Abs(vec2.X * value4.loop.u.Y - vec2.Y * value4.loop.u.X) > value4.loop.move.tol) && !((other - vec).Dot(value4.loop.u) <= value4.loop.move.tol))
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

                    foreach (PipeNode node in value2.group)
                    {
                        dictionary[node] = value2.Apart(node);
                    }
                }
            }

            if (dictionary.Count == 0)
            {
                return;
            }

            value.byOld = dictionary.ToDictionary(
                IsoBuilder.Selectors.NewAtSelector ?? (IsoBuilder.Selectors.NewAtSelector = new Func<KeyValuePair<PipeNode, Vec>, Vec>(IsoBuilder.Selectors.Instance.NewAt)),
                IsoBuilder.Selectors.OldAtSelector ?? (IsoBuilder.Selectors.OldAtSelector = new Func<KeyValuePair<PipeNode, Vec>, Vec>(IsoBuilder.Selectors.Instance.OldAt)));
            for (int j = 0; j < sk.Lines.Count; j++)
            {
                SketchLine sketchLine = sk.Lines[j];
                if (sketchLine.System == PipeSystem.Vent)
                {
                    sk.Lines[j] = new SketchLine(value.Remap(sketchLine.P), sketchLine.Zp, value.Remap(sketchLine.Q), sketchLine.Zq, sketchLine.System, sketchLine.Kind, sketchLine.Size)
                    {
                        Tempered = sketchLine.Tempered
                    };
                }
            }

            foreach (List<Vec> value6 in ties.Values)
            {
                for (int k = 0; k < value6.Count; k++)
                {
                    if (value.byOld.TryGetValue(value6[k], out var value5))
                    {
                        value6[k] = value5;
                    }
                }
            }

            foreach (KeyValuePair<PipeNode, Vec> item2 in dictionary)
            {
                if (!origAt.ContainsKey(item2.Key))
                {
                    origAt[item2.Key] = item2.Key.At;
                }

                item2.Key.At = item2.Value;
            }
        }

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
                usedCleanouts.Add(coBlock);
            }

            IsoSymbol isoSymbol = sk.Symbols?.Cleanout(coBlock);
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
            if (x.Edges.Count >= 2 && x.System != PipeSystem.Vent)
            {
                return !fixtureOf.ContainsKey(x);
            }

            return false;
        }

        internal bool NodeInReach(ValueTuple<PipeNode, double> x)
        {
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
            return new ValueTuple<Vec, string>(p.Item1, (from t in stackNotes
                    where (t.At - p.Item1).Length <= noteReach
                    orderby (t.At - p.Item1).Length
                    select Regex.Replace(t.Text, "\\s+", " ").Trim()).FirstOrDefault() ?? string.Empty);
        }

        internal string EndLabel(PipeNode n)
        {
            string text = LabelAt(n.At);
            if (text.Length > 0 || n.Edges.Count != 1)
            {
                return text;
            }

            PipeEdge pipeEdge = n.Edges[0];
            Vec vec = n.At - pipeEdge.Other(n).At;
            string text2 = ((Math.Abs(vec.X) >= Math.Abs(vec.Y)) ? ((vec.X > 0.0) ? "right" : "left") : ((!(vec.Y > 0.0)) ? "bottom" : "top"));
            string text3 = ((!shown.TryGetValue(pipeEdge, out var value)) ? (sizes.TryGetValue(pipeEdge, out var value2) ? value2 : null) : value);
            return IsoText.AtPipeEnd(text2, text3);
        }
    }
}
