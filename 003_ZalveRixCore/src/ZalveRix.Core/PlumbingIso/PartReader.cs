/*
 * Matches plumbing parts, from drawing blocks and loose tag texts, to the pipe network of one
 * diagram kind and records them in the iso sketch. Read first merges tag texts into nearby
 * untagged blocks or turns them into text-only items. Then, in left-to-right order, it decides for
 * each part whether it claims open pipe ends (as a box or an end part), sits on a run as an inline
 * mark, or is only listed as not drawn. Claimed ends go into a dictionary that both the end filter
 * and the take helper use, so an end serves at most one part; that dictionary is returned. AddBox
 * places equipment and its ports, with LegOf and TravelOf describing water-heater legs, and a
 * final pass re-aims inline parts lying on those legs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    internal static class PartReader
    {
        // Longest straight run, in feet, followed out of a heater end.
        internal const double HeaterLegMaxFt = 12;

        /// <summary>
        /// Returns each pipe end claimed by a part, mapped to the fixture point made for that part;
        /// everything else is written into sk. The riser parameter sets the heights of risers and
        /// boxes, and upf scales every distance.
        /// </summary>
        public static Dictionary<PipeNode, FixturePoint> Read(
            IsoInput input, PipeGraph graph, IsoSketch sk, PartSymbols symbols, double riser, double upf)
        {
            var kind = input.Kind;
            // Domestic water flips the riser direction below; every other kind is treated as waste
            // in the wording of unplaced parts.
            var cold = kind == DiagramKind.DomesticWater;
            var taken = new Dictionary<PipeNode, FixturePoint>();
            // A block must lie within reach of a pipe end or a run; text-only items get 1.5 × upf.
            // A tag text binds to a block within toBlock.
            double reach = 1 * upf;
            double toBlock = 2 * upf;

            var items = new List<Item>();
            foreach (var b in input.Parts)
                items.Add(new Item { Block = b, Tag = b.Tag, Type = PlumbingParts.Resolve(b.Tag, b.Name, b.Layer), At = b.Middle, Min = b.Min, Max = b.Max });

            // Tag texts are taken in X-then-Y order, so when two texts compete for one block, the
            // leftmost claims it.
            foreach (var t in input.Texts.Where(x => PlumbingParts.IsPartTag(x.Text))
                         .OrderBy(x => x.At.X).ThenBy(x => x.At.Y))
            {
                var tag = FixtureTags.Clean(t.Text);
                // A block that already carries this tag nearby makes the text a duplicate, and it
                // is dropped.
                if (items.Any(i => i.Tag == tag && BoxDistance(i, t.At) <= toBlock))
                    continue;
                var named = PlumbingParts.FromTag(tag);
                // Among untagged blocks within toBlock, the order is: a block whose resolved type
                // matches the tag's type, then an unresolved block, then any other, with the
                // nearest first in each group.
                var near = items.Where(i => i.Block != null && i.Tag.Length == 0 && BoxDistance(i, t.At) <= toBlock)
                    .OrderBy(i => i.Type == named ? 0 : i.Type == null ? 1 : 2).ThenBy(i => BoxDistance(i, t.At)).FirstOrDefault();
                if (near != null)
                {
                    near.Tag = tag;
                    // When the tag names no known type, the block keeps the type resolved from its
                    // name or layer.
                    near.Type = PlumbingParts.FromTag(tag) ?? near.Type;
                }
                else
                    items.Add(new Item { Tag = tag, Type = PlumbingParts.FromTag(tag), At = t.At, Min = t.At, Max = t.At });
            }

            // Only runs whose system belongs to this diagram kind can take parts.
            var edges = graph.Edges.Where(e => PipeLayers.Belongs(kind, e.System)).ToList();
            double above = cold ? -riser : riser;

            foreach (var it in items.OrderBy(i => i.At.X).ThenBy(i => i.At.Y))
            {
                // The nearest run is found once here and reused by the unknown-type branch and by
                // the default placement.
                var near = it.Block != null ? reach : 1.5 * upf;
                var (edge, gap) = Nearest(edges, it, null);

                if (it.Type == null)
                {
                    // An unknown part counts as not drawn only if it lies on a run; one lying off
                    // every pipe is ignored.
                    if (edge != null && gap <= near)
                    {
                        string nm = it.Block?.Name ?? "", sw = IsoBuilder.SystemWord(edge.System);
                        sk.PartsListed.Add(IsoText.PartUnknown(nm, sw, ""));
                        // The index and a builder callback let a later step rewrite this entry
                        // with a location phrase.
                        sk.PartsListedAt.Add((sk.PartsListed.Count - 1, it.At, edge, place => IsoText.PartUnknown(nm, sw, place)));
                        sk.ValvesNotDrawn++;
                    }
                }
                else
                {
                    var type = it.Type.Value;
                    // A known part that does not belong to this diagram kind is skipped without
                    // any note.
                    if (PlumbingParts.Belongs(type, kind))
                    {
                        var valve = PlumbingParts.IsValve(type);
                        // Open ends count only if they are unclaimed, near the part's box, and not
                        // inside a same-system circle widened by 0.3 × upf.
                        var ends = graph.Ends.Where(n => PipeLayers.Belongs(kind, n.System)
                            && !taken.ContainsKey(n)
                            && !input.Circles.Any(c => c.System == n.System && (c.Center - n.At).Length <= c.Radius + 0.3 * upf)
                            && BoxDistance(it, n.At) <= near).ToList();
                        var stand = new FixturePoint(it.At, it.Tag, it.Min, it.Max, it.Block?.Name ?? "", it.Block?.Layer ?? "");
                        // Claims an end for the part. If a fixture also stands within reach of
                        // that end, the shared end is listed against the fixture's label, or
                        // against its block name when it has no label.
                        void take(PipeNode n)
                        {
                            taken[n] = stand;
                            var beyond = input.Fixtures.Where(f => BoxDistance(f.Min, f.Max, f.At, n.At) <= reach)
                                .OrderBy(f => BoxDistance(f.Min, f.Max, f.At, n.At)).FirstOrDefault();
                            if (beyond != null)
                                sk.PartsListed.Add(IsoText.PartEndShared(PlumbingParts.Describe(type, it.Tag), IsoBuilder.SystemWord(n.System), beyond.Label.Length > 0 ? beyond.Label : "block " + beyond.Name));
                        }
                        // A booster pump needs at least two ends before it becomes a box; any
                        // other box part needs one.
                        if (PlumbingParts.IsBoxPart(type) && type != RiserPart.BoosterPump && ends.Count > 0 || type == RiserPart.BoosterPump && ends.Count > 1)
                        {
                            foreach (var n in ends) take(n);
                            AddBox(input, sk, symbols, it, type, ends, riser, reach, upf);
                        }
                        else if (PlumbingParts.IsEndPart(type) && ends.Count > 0)
                        {
                            // An end part claims only the nearest end. Its riser goes from the
                            // system's height to above, which is -riser for domestic water and
                            // +riser otherwise.
                            var best = ends.OrderBy(n => BoxDistance(it, n.At)).First();
                            take(best);
                            double nz = sk.Zs(best.System, riser);
                            sk.Lines.Add(new SketchLine(PlanPt.Of(best.At), nz, PlanPt.Of(best.At), above, best.System, IsoLineKind.Riser));
                            AddMark(sk, symbols, it, type, PlanPt.Of(best.At), above, new Vec(0, -1), PartPlacement.End, best.System);
                        }
                        else switch (true)
                            {
                                case true when PlumbingParts.IsEndPart(type):
                                    // An end part with no free end taps the nearest run of its tee
                                    // system, or any nearest run when that one is missing or more
                                    // than 3 × upf away.
                                    var (feeder, feederGap) = Nearest(edges, it, PlumbingParts.TeeSystem(type));
                                    if (feeder == null || feederGap > 3 * upf) (feeder, feederGap) = (edge, gap);
                                    if (feeder != null && feederGap <= 3 * upf)
                                    {
                                        var p = OnEdge(feeder, it.At);
                                        // The riser drops half a riser height from the run.
                                        // Example: with riser 4 and the run at z 10, it ends at z
                                        // 8.
                                        double fz = sk.Zs(feeder.System, riser), sz = fz - riser * 0.5;
                                        sk.Lines.Add(new SketchLine(p, fz, p, sz, feeder.System, IsoLineKind.Riser));
                                        AddMark(sk, symbols, it, type, p, sz, new Vec(0, -1), PartPlacement.End, feeder.System);
                                        break;
                                    }
                                    goto default;
                                case true when ends.Count > 0:
                                    // Nearest unclaimed end; the inline mark is aimed along that
                                    // end's first pipe.
                                    var far = ends.OrderBy(n => BoxDistance(it, n.At)).First();
                                    // A part on an open pipe goes on that run; one at a fitting goes on a branch.
                                    if (edge == null || gap > 1e-6 * upf || far.Edges.Contains(edge))
                                    {
                                        take(far);
                                        AddMark(sk, symbols, it, type, PlanPt.Of(far.At), sk.Zs(far.System, riser), IsoDir(far.Edges[0].Other(far).At - far.At), PartPlacement.Inline);
                                        break;
                                    }
                                    goto default;
                                default:
                                    // Off every end, a part is drawn inline at its projection onto
                                    // the nearest run, provided that run is within the part's
                                    // reach.
                                    if (edge != null && gap <= near)
                                        AddMark(sk, symbols, it, type, OnEdge(edge, it.At), sk.Zs(edge.System, riser), IsoDir(edge.B.At - edge.A.At), PartPlacement.Inline);
                                    else
                                    {
                                        var what = PlumbingParts.Describe(type, it.Tag);
                                        var which = cold ? "water" : "waste";
                                        // The reach quoted in the note is in upf multiples and
                                        // matches near: 1 for blocks, 1.5 for text-only items.
                                        double pr = it.Block != null ? 1 : 1.5;
                                        sk.PartsListed.Add(IsoText.PartNotOnPipe(what, which, pr, ""));
                                        string pw = which, pd = what;
                                        // Copies into locals so the callback captures these two
                                        // values rather than the loop's variables.
                                        sk.PartsListedAt.Add((sk.PartsListed.Count - 1, it.At, null, place => IsoText.PartNotOnPipe(pd, pw, pr, place)));
                                        if (valve) sk.ValvesNotDrawn++; else sk.EquipmentNotDrawn++;
                                    }
                                    break;
                            }
                    }
                }
            }

            // An inline part lying on a heater's leg turns to face the way
            // that leg runs out.
            foreach (var port in sk.Ports.Where(q => q.Leg != null))
            {
                // Plan points along this heater leg, used to test whether an inline mark lies on
                // it.
                var reach2 = new HashSet<Vec>(port.Leg.Points.Select(q => q.Pt));
                foreach (var p in sk.Parts.Where(v => v.Placement == PartPlacement.Inline))
                {
                    var m = sk.Squares[p.Mark];
                    // A mark whose start lies on the leg, and whose end also lies on it unless T
                    // is zero, is remade to face the leg's way out.
                    if (reach2.Contains(m.A) && (m.T == 0 || reach2.Contains(m.B)))
                        sk.SquareSymbols[p.Mark] = symbols.Make(p.Part, IsoDir(port.Leg.Way), PartPlacement.Inline);
                }
            }

            // The template the part symbols were drawn into — the renderer embeds it.
            if (symbols.TemplatePath.Length > 0 && sk.Parts.Any(p => sk.SquareSymbols[p.Mark]?.Block != null))
                sk.PartTemplatePath = symbols.TemplatePath;

            // Only the ends claimed in this call; fixture matching elsewhere can use this to skip
            // ends already used by parts.
            return taken;
        }

        /// <summary>
        /// Projects a plan direction into iso space at zero height.
        /// </summary>
        static Vec IsoDir(Vec plan) => IsoBuilder.Project(plan, 0);

        /// <summary>
        /// Adds one mark symbol, its part record, and a tag note when the part has a tag; endOf is
        /// used only for End placement.
        /// </summary>
        static void AddMark(IsoSketch sk, PartSymbols symbols, Item it, RiserPart type, PlanPt at, double z, Vec axis, PartPlacement placement, PipeSystem? endOf = null)
        {
            var sym = symbols.Make(type, axis, placement);
            if (placement == PartPlacement.End) sym.EndOf = endOf;
            int mark = sk.AddMark(at, z, sym);
            sk.Parts.Add(new SketchPart(mark, type, it.Tag, it.At, placement));
            if (it.Tag.Length > 0)
                sk.Notes.Add(new SketchNote(at, z, it.Tag, IsoTextKind.Part) { Mark = mark });
        }

        /// <summary>
        /// Places a box part and its ports. The box sits at the centroid of its ends, pulled back
        /// against the way their pipes run when they mostly agree, and it is given a port per end.
        /// </summary>
        static void AddBox(IsoInput input, IsoSketch sk, PartSymbols symbols, Item it, RiserPart type, List<PipeNode> ends, double riser, double reach, double upf)
        {
            var c = new Vec(ends.Average(n => n.At.X), ends.Average(n => n.At.Y));
            double z = -riser;
            var sym = symbols.Make(type, new Vec(1, 0), PartPlacement.Box);
            Vec outward = new Vec(0, 0);
            // Sums unit vectors from each end toward its first neighbour. Two ends whose pipes
            // both run +Y give (0,2), length 2, which is more than 0.30 × 2, so the box shifts -Y.
            foreach (var n in ends)
                if (n.Edges.Count > 0)
                    outward += (n.Edges[0].Other(n).At - n.At).Unit;
            var boxAt = c;
            if (outward.Length > 0.30 * ends.Count)
            {
                var d = outward.Unit;
                const double boxClear = 3.0; // text heights of label band between leg ends and block edge
                double iso = Math.Abs(IsoBuilder.Project(d, 0).X);
                // The offset clears half the symbol's width plus three text heights, divided by
                // how far the direction shows across in iso (at least 0.2), and is capped at 6 ×
                // upf.
                double legReach = Math.Min((Math.Max(-sym.Lo.X, sym.Hi.X) + boxClear * symbols.TextHeight) / Math.Max(iso, 0.2), 6 * upf);
                boxAt = c - d * legReach;
            }
            var inlet = new Dictionary<PipeNode, bool>();
            // With mixed systems or a water heater, inlets are chosen by system. Otherwise exactly
            // one end is picked: the end with the most fixtures for waste and vent, or the one
            // with the fewest for other kinds.
            bool mixedSystems = ends.Select(n => n.System).Distinct().Count() > 1;
            if (mixedSystems || type == RiserPart.WaterHeater)
            {
                foreach (var n in ends)
                    inlet[n] = n.System == PipeSystem.ColdWater || n.System == PipeSystem.HotWaterReturn || n.System == PipeSystem.Waste;
            }
            else
            {
                bool ventStack = input.Kind == DiagramKind.WasteAndVent;
                var counts = ends.ToDictionary(n => n, n => FixturesUpstream(input, n, reach));
                PipeNode pick = ventStack ? ends.OrderByDescending(n => counts[n]).First() : ends.OrderBy(n => counts[n]).First();
                foreach (var n in ends) inlet[n] = (object)n == pick;
            }
            // Guarantees at least one inlet, so legs is never empty and legs[0] below is valid.
            if (!inlet.Values.Any(v => v)) inlet[ends[0]] = true;

            double IsoX(PipeNode n) => IsoBuilder.Project(n.At, 0).X;
            var legs = ends.Where(n => inlet[n]).ToList();
            var supply = ends.Where(n => !inlet[n]).ToList();
            // Inlet ports go on the side where the inlet ends lie in iso X, ignoring hot-water
            // returns unless they are all that is there; with no supply ends, the side is -1.
            int outDir = supply.Count > 0 && (legs.Where(n => n.System != PipeSystem.HotWaterReturn).DefaultIfEmpty(legs[0]).Average(IsoX) > supply.Average(IsoX) + 1e-9) ? 1 : -1;
            int inDir = -outDir;
            int j = sk.AddMark(PlanPt.Of(boxAt), z, sym);
            sk.Parts.Add(new SketchPart(j, type, it.Tag, boxAt, PartPlacement.Box));
            if (it.Tag.Length > 0)
                sk.Notes.Add(new SketchNote(PlanPt.Of(boxAt), z, it.Tag, IsoTextKind.Part) { Mark = j });
            foreach (var (group, dir, isOutlet) in new[] { (legs, outDir, true), (supply, inDir, false) })
            {
                // Hot-water returns sort last on each side, and the rest sort left to right in
                // iso.
                var side = group.OrderBy(n => n.System == PipeSystem.HotWaterReturn ? 1 : 0).ThenBy(IsoX).ToList();
                for (int i = 0; i < side.Count; i++)
                {
                    // Port positions spread from 0.80 down to 0.25 along the side; three ports get
                    // 0.80, 0.525 and 0.25, and a lone port gets 0.70.
                    double fraction = side.Count == 1 ? 0.70 : 0.80 - 0.55 * i / (side.Count - 1);
                    sk.Ports.Add(new SketchPort(j, PlanPt.Of(side[i].At), sk.Zs(side[i].System, riser), side[i].System, dir, fraction, isOutlet)
                    {
                        Leg = type == RiserPart.WaterHeater ? LegOf(side[i], upf) : null,
                        Travel = type == RiserPart.WaterHeater ? TravelOf(side[i]) : null,
                    });
                }
            }
            // Boxes with several ends record the end points as one tie group, with zero room.
            if (ends.Count > 1)
            {
                sk.Ties.Add(ends.Select(n => n.At).ToList());
                sk.TieRoom.Add(0);
            }
        }

        // The axis-aligned way a single straight pipe runs into a heater end;
        // none where the end has several pipes or a slanted one.
        static Vec? TravelOf(PipeNode end)
        {
            // The direction runs from the neighbour into the end. It is null for a zero-length
            // pipe, or when both components exceed a millionth of its length.
            if (end.Edges.Count != 1) return null;
            var way = end.At - end.Edges[0].Other(end).At;
            if (way.Length < 1e-9 || Math.Abs(way.X) > 1e-6 * way.Length && Math.Abs(way.Y) > 1e-6 * way.Length)
                return null;
            return Math.Abs(way.X) >= Math.Abs(way.Y) ? new Vec(Math.Sign(way.X), 0) : new Vec(0, Math.Sign(way.Y));
        }

        // Follow the pipe out of a heater end while it runs in one straight
        // line. A pipe that turns straight away is a spur, and a heater with
        // no such run is left as it was.
        static SketchLeg LegOf(PipeNode end, double upf)
        {
            // Walks one node at a time along same-system pipes, never going back over the edge
            // just used, for at most 200 steps.
            if (end.Edges.Count != 1) return null;
            var path = new List<PipeNode> { end };
            var at = end;
            PipeEdge last = null;
            Vec? run = null;
            for (int i = 0; i < 200; i++)
            {
                // Stops at a branch or a dead end, where there are zero or several ways on.
                var onward = at.Edges.Where(e => !ReferenceEquals(e, last) && e.System == end.System).ToList();
                if (onward.Count != 1) break;
                var next = onward[0].Other(at);
                var way = at.At - next.At;
                if (way.Length < 1e-9) break;
                var dir = way.Unit;
                // Each direction is measured from the farther node to the nearer one. The first
                // must be axis-aligned; any later direction that is not parallel, or that points
                // the opposite way, ends the walk at that node.
                if (run == null)
                {
                    if (Math.Abs(dir.X) > 1e-6 && Math.Abs(dir.Y) > 1e-6) return null;
                    run = dir;
                }
                else if (Math.Abs(dir.Cross(run.Value)) > 1e-6 || dir.Dot(run.Value) < 0)
                    break;
                path.Add(next);
                last = onward[0];
                at = next;
                if (next.Edges.Count != 2) break; // a fitting — the corner is reached
            }
            var corner = path[path.Count - 1];
            // The walk must end at a node with two or more pipes, one straight step away or more;
            // a run ending at a dead end gives no leg.
            if (path.Count < 2 || corner.Edges.Count < 2) return null;
            if (run == null) return null;
            double length = (end.At - corner.At).Length;
            if (length > HeaterLegMaxFt * upf || length < 1e-9) return null;

            // The drawn way out is where the pipe leaves the line, not where
            // the line came from — a corner turning upward does not lift the
            // run. A line with no clear way out keeps the way it ran in.
            var away = new Vec(0, 0);
            foreach (var e in corner.Edges.Where(e => !path.Contains(e.Other(corner))))
            {
                var step = corner.At - e.Other(corner).At;
                if (step.Length > 1e-9) away += step.Unit;
            }
            var out_ = away.Length < 0.30
                ? run.Value
                : Math.Abs(away.X) >= Math.Abs(away.Y) ? new Vec(Math.Sign(away.X), 0) : new Vec(0, Math.Sign(away.Y));
            if (out_.Dot(run.Value) < -0.5) out_ = run.Value;
            // Fractions run from 1 at the heater end to 0 at the corner. Example: end (0,0),
            // middle node (3,0), corner (6,0) give 1, 0.5 and 0.
            var pts = path.Select(n => (n.At, (n.At - corner.At).Length / length)).ToList();
            return new SketchLeg(corner.At, out_, pts);
        }

        /// <summary>
        /// Counts every other open end, reachable through any pipe of any system, that has a
        /// fixture within reach. The walk covers the whole connected network, not one direction.
        /// </summary>
        static int FixturesUpstream(IsoInput input, PipeNode start, double reach)
        {
            var seen = new HashSet<PipeNode> { start };
            var stack = new Stack<PipeNode>(); stack.Push(start);
            int count = 0;
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                // The start itself is never counted, even when it sits beside a fixture.
                if (n.IsEnd && n != start && input.Fixtures.Any(f => BoxDistance(f.Min, f.Max, f.At, n.At) <= reach)) count++;
                foreach (var e in n.Edges)
                {
                    var o = e.Other(n);
                    if (seen.Add(o)) stack.Push(o);
                }
            }
            return count;
        }

        static PlanPt OnEdge(PipeEdge e, Vec p)
        {
            var dir = e.B.At - e.A.At;
            // Projection of p onto the edge, clamped to the segment. For an edge from (0,0) to
            // (10,0) and p at (4,3), t is 0.4, giving (4,0); values within 1e-9 of an endpoint
            // snap to that node.
            double t = Math.Max(0, Math.Min(1, (p - e.A.At).Dot(dir) / Math.Max(dir.Dot(dir), 1e-12)));
            return t <= 1e-9 ? PlanPt.Of(e.A.At) : t >= 1 - 1e-9 ? PlanPt.Of(e.B.At) : PlanPt.On(e.A.At, e.B.At, t);
        }

        /// <summary>
        /// The gap is the smaller of the distance to the part's centre and to its box. With no
        /// matching edge, the result is null with double.MaxValue.
        /// </summary>
        static (PipeEdge, double) Nearest(List<PipeEdge> edges, Item it, PipeSystem? system)
        {
            PipeEdge best = null; double bestG = double.MaxValue;
            foreach (var e in edges)
            {
                if (system != null && e.System != system) continue;
                double g = Math.Min(AlignGeometry.SegmentDistance(e.A.At, e.B.At, it.At), SegmentToBox(e.A.At, e.B.At, it.Min, it.Max));
                // A later edge must be closer by more than 1e-9, so on a tie the first edge in the
                // list wins.
                if (g < bestG - 1e-9) (best, bestG) = (e, g);
            }
            return (best, bestG);
        }

        // How far a segment reaches into a box. Measured corner to corner, a
        // run that cuts a corner reads far away and what stands in it unplaceable.
        static double SegmentToBox(Vec a, Vec b, Vec lo, Vec hi)
        {
            var corners = new[] { lo, new Vec(hi.X, lo.Y), hi, new Vec(lo.X, hi.Y) };
            if (IsoClashes.PolygonsTouch(corners, new[] { a, b })) return 0;
            // The endpoint distances are box distances, since lo lies inside the box and so can
            // never be nearer than it.
            double best = Math.Min(BoxDistance(lo, hi, lo, a), BoxDistance(lo, hi, lo, b));
            foreach (var c in corners) best = Math.Min(best, AlignGeometry.SegmentDistance(a, b, c));
            return best;
        }

        static double BoxDistance(Item i, Vec p) { return BoxDistance(i.Min, i.Max, i.At, p); }

        /// <summary>
        /// Zero inside the box, otherwise the straight-line gap to it, capped by the distance to
        /// at. Box (0,0)-(2,2) and p (5,6) give dx 3 and dy 4, so 5.
        /// </summary>
        static double BoxDistance(Vec lo, Vec hi, Vec at, Vec p)
        {
            double dx = Math.Max(0, Math.Max(lo.X - p.X, p.X - hi.X));
            double dy = Math.Max(0, Math.Max(lo.Y - p.Y, p.Y - hi.Y));
            return Math.Min(Math.Sqrt(dx * dx + dy * dy), (at - p).Length);
        }

        /// <summary>
        /// A candidate part. Block is null for one made only from a tag text, whose box then
        /// collapses to the text point.
        /// </summary>
        sealed class Item
        {
            public PlanPart Block;
            public string Tag = "";
            public RiserPart? Type;
            public Vec At, Min, Max;
        }
    }
}
