/*
 * Places cleanouts on the waste piping graph and phrases where fixtures and stacks sit.
 * placeCleanouts first measures distance along waste edges from the drain exits, which are
 * sewer-noted continuations or, failing those, down-noted stacks. It then adds cleanouts at user
 * spots, at exits, at stack bases, at sharp bends and at the upstream end of water-closet
 * branches. Each one goes through a DrainWalk that shares the distance map, the done list and the
 * cleanout list. Bends just below certain fixtures become fixture-directed entries instead.
 * anchorOut supplies a point some length along a run for measuring directions, and fixtureText
 * names the nearest tagged fixture or stack to a plan point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;
using ZalveRix.Core.Geometry;
using ZalveRix.Core.PlumbingSymbols;

namespace ZalveRix.Core.PlumbingIso
{
    public static partial class IsoBuilder
    {
        private sealed partial class BuildScope
        {
            /// <summary>
            /// Picks whichever lies nearer within NearFt * upf: a tagged fixture or a stack spot,
            /// with the fixture winning ties. Returns an empty string when neither is in reach. The
            /// bool given to IsoText is true when the match is more than 6 * upf away.
            /// </summary>
            internal string fixtureText(ZalveRix.Core.Align.Vec plan)
            {
                var reach = NearFt * upf;
                // Equal distances fall back to ordinal tag order, so the pick does not depend on
                // the order of tagged.
                var fx = tagged.Select(t => (Tag: t.Item2, Dist: (t.Item1 - plan).Length))
                    .Where(t => t.Item2 <= reach)
                    .OrderBy(t => t.Item2).ThenBy(t => t.Item1, StringComparer.Ordinal).FirstOrDefault();
                var b = stackSpots.Select(t => (Tag: t.Item2, Dist: (t.Item1 - plan).Length))
                    .Where(t => t.Item2 <= reach)
                    .OrderBy(t => t.Item2).FirstOrDefault();
                var onSck = 6 * upf;
                // fx.Item1 is null when no tagged fixture is in reach, because FirstOrDefault then
                // yields a default tuple; the same holds for b.
                if (fx.Item1 != null && (b.Item1 == null || fx.Item2 <= b.Item2))
                {
                    // When one tag sits at several distinct points, they are ordered by X then Y,
                    // and the one nearest plan is numbered among them. For example, three points
                    // with the nearest one second by X give OneOf(1, 3). A single point adds no
                    // suffix.
                    var near = tagged.Where(t => t.Item2 == fx.Item1).Select(t => t.Item1)
                        .Distinct().OrderBy(t => t.X).ThenBy(t => t.Y).ToList();
                    var ix = near.Count > 1
                        ? near.IndexOf(near.OrderBy(t => (t - plan).Length).First()) : -1;
                    return IsoText.AtFixture(fx.Item1, fx.Item2 > onSck)
                        + (ix < 0 ? "" : IsoText.OneOf(ix, near.Count));
                }
                return b.Item1 == null ? ""
                    : IsoText.AtStack(b.Item1, b.Item2 > onSck, water);
            }
            internal void placeCleanouts()
            {
                var coReach = CodeCleanoutReachFt * upf;
                var stub = CleanoutStubFt * upf;
                var done = new List<ZalveRix.Core.Align.Vec>();
                // Exits named by a waste continuation whose note reads as a sewer note; these also
                // supply the quoted exit name used below.
                var exitNames = continuations.Where(c => c.Key.System == PipeSystem.Waste && IsSewerNote(c.Value))
                    .Select(c => c.Key).ToList();
                // Fallback when nothing is sewer-noted: each waste place whose nearest stack note
                // is a down note maps to the nearest waste graph end within join * 2. Places with
                // no such end are dropped, and duplicates are removed.
                var exits = exitNames.Count > 0 ? exitNames
                    : places.Where(p => p.Item2 == PipeSystem.Waste)
                        .Where(p => stackNotes.Where(t => (t.At - p.Item1).Length <= noteReach)
                            .OrderBy(t => (t.At - p.Item1).Length)
                            .Select(t => IsDown(t.Text)).FirstOrDefault())
                        .Select(p => graph.Ends
                            .Where(n => n.System == PipeSystem.Waste
                                        && (n.At - p.Item1).Length <= join * 2)
                            .OrderBy(n => (n.At - p.Item1).Length).FirstOrDefault())
                        .Where(n => n != null).Distinct().ToList();
                // Distance along the waste graph from each drain exit.
                var dist = new Dictionary<PipeNode, double>();
                // List-based shortest-path search. Each round takes the open node with the least
                // distance, ties broken by Id, and reopens a neighbour whenever a shorter route to
                // it is found. Nodes joined to no exit by waste edges never enter dist, and later
                // steps use that to skip them.
                var open = new List<PipeNode>(exits);
                foreach (var e in exits)
                {
                    dist[e] = 0;
                }
                while (open.Count > 0)
                {
                    var n = open.OrderBy(x => dist[x]).ThenBy(x => x.Id).First();
                    open.Remove(n);
                    foreach (var e in n.Edges.Where(x => x.System == PipeSystem.Waste))
                    {
                        var o = e.Other(n);
                        var d = dist[n] + e.Length;
                        if (!dist.TryGetValue(o, out var old) || old > d)
                        {
                            dist[o] = d;
                            if (!open.Contains(o))
                            {
                                open.Add(o);
                            }
                        }
                    }
                }
                var cos = new List<(ZalveRix.Core.Align.Vec, PipeNode, bool)>();
                var walk = new DrainWalk { dist = dist, done = done, coReach = coReach, cos = cos, stub = stub, scope = this };
                // User-placed cleanout spots are kept as given and tied to their nearest drain.
                foreach (var sp in coSpots)
                {
                    cos.Add((sp, walk.NearestDrain(sp), true));
                    sk.CleanoutSpots.Add((sp, false, false));
                }
                var exitName = exitNames.Select(x => "\"" + Regex.Replace(continuations[x], @"\s+", " ").Trim() + "\"")
                    .FirstOrDefault();
                walk.exitName = exitName;
                foreach (var x in exitNames.OrderBy(n => n.Id))
                {
                    var e = x.Edges.First();
                    // Puts the exit cleanout 2 * upf along the exit's first edge, measured from
                    // the exit end, but never past the midpoint. An edge of 10 * upf gives s =
                    // 0.2. t flips to 1 - s when the exit is not e.A.
                    var s = Math.Min(0.5, 2 * upf / Math.Max(e.Length, 1e-9));
                    var t = e.A == x ? s : 1 - s;
                    walk.AddCleanout(
                        "where the building drain leaves, at \"" + Regex.Replace(continuations[x], @"\s+", " ").Trim()
                            + "\"", null, default,
                        OnEdge(e, t), OnEdge(e, t).At, x, 0, true);
                }
                // A stack whose nearest note exists and is not a down note gets a base cleanout.
                // Its direction runs from the end's single neighbour toward the end. When no waste
                // end lies within join * 2, the plan point is used instead. Here the first
                // matching end is taken, not the nearest.
                foreach (var p in places.Where(q => q.Item2 == PipeSystem.Waste))
                {
                    var at = p.Item1;
                    var note = stackNotes.Where(t => (t.At - at).Length <= noteReach)
                        .OrderBy(t => (t.At - at).Length).FirstOrDefault();
                    if (note == null || IsDown(note.Text))
                    {
                        continue;
                    }
                    var root = graph.Ends.FirstOrDefault(n => n.System == PipeSystem.Waste
                                                              && (n.At - at).Length <= join * 2);
                    if (root != null)
                    {
                        walk.AddCleanout("at the base of the stack", root, root.At - root.Edges[0].Other(root).At,
                            null, root.At, null, 0, false);
                    }
                    else
                    {
                        walk.AddCleanout("at the base of the stack", null, default, p.Item3, at, null, 0, false);
                    }
                }
                // Every step below needs distances from an exit, so without exits only the spot,
                // exit and stack-base cleanouts are kept.
                if (exits.Count == 0)
                {
                    return;
                }
                // Down-against-fall checks run only when a sewer continuation names the exit;
                // otherwise down notes themselves define the exits.
                var wastePts = exitNames.Count > 0
                    ? (IEnumerable<System.ValueTuple<ZalveRix.Core.Align.Vec, PipeSystem, PlanPt>>)places
                        .Where(p => p.Item2 == PipeSystem.Waste) : new List<System.ValueTuple<ZalveRix.Core.Align.Vec, PipeSystem, PlanPt>>();
                foreach (var p in wastePts)
                {
                    var at = p.Item1;
                    var note = stackNotes.Where(t => (t.At - at).Length <= noteReach)
                        .OrderBy(t => (t.At - at).Length).FirstOrDefault();
                    if (note == null || !IsDown(note.Text) || IsSewerNote(note.Text))
                    {
                        continue;
                    }
                    var root = graph.Ends.Where(n => graph.Nodes.Contains(n))
                        .Where(n => n.System == PipeSystem.Waste && (n.At - at).Length <= join * 2)
                        .OrderBy(n => (n.At - at).Length).FirstOrDefault();
                    // rd > 0 leaves out an exit node itself, so only down stacks that meet the
                    // drain upstream of an exit are flagged.
                    if (root != null && (root.At - at).Length <= join * 2 && dist.TryGetValue(root, out var rd) && rd > 0)
                    {
                        sk.Checks.Add((p.Item3, sk.Zs(PipeSystem.Waste, riser), IsoText.DownAgainstFall(Regex.Replace(note.Text, @"\s+", " ").Trim()), at));
                    }
                }
                var turns = new List<(PipeNode, double)>();
                var directed = new List<(PipeNode, string)>();
                // Only plain bends qualify: exactly two edges, both waste.
                foreach (var n in graph.Nodes.Where(n => n.Edges.Count(e => e.System == PipeSystem.Waste) == 2
                                                           && !n.Edges.Any(e => e.System != PipeSystem.Waste)))
                {
                    // Directions are taken from points about 2 * upf away, so very short segments
                    // near the bend do not decide the angle.
                    anchorOut(n, n.Edges[0], 2 * upf, out var a);
                    anchorOut(n, n.Edges[1], 2 * upf, out var b);
                    // ang is the deflection between the incoming and outgoing direction: 0 for a
                    // straight run, 90 for a right-angle bend. The clamp keeps rounding from
                    // pushing the dot product outside the domain of Acos, and the small tolerance
                    // lets exact 45-degree bends be skipped.
                    var ang = Math.Acos(Math.Max(-1, Math.Min(1, ((n.At - a).Unit).Dot((b - n.At).Unit))))
                              * 180 / Math.PI;
                    if (ang <= 45.000001)
                    {
                        continue;
                    }
                    // A bend within 6 * upf below a floor drain, urinal, lavatory, sink or
                    // drinking fountain is listed as a branch note named after that fixture and
                    // its downstream pipe size, not as a drain cleanout.
                    var onChain = walk.UpstreamFixture(n, 6 * upf);
                    if (onChain != null)
                    {
                        var part = FixtureTypes.Resolve(TagOf(onChain), onChain.Name, onChain.Layer, symbols?.Options.Picks).Item1;
                        if (part == RiserPart.FloorDrain || part == RiserPart.Urinal
                            || part == RiserPart.Lavatory || part == RiserPart.Sink
                            || part == RiserPart.DrinkingFountain)
                        {
                            var bend = walk.Downstream(n);
                            var size = bend != null && sizes.TryGetValue(bend, out var sz) ? sz : null;
                            directed.Add((n, "at a change of direction of the "
                                + (size ?? "waste") + " branch"
                                + (TagOf(onChain).Length > 0
                                    ? fixtureText(anchor.TryGetValue(onChain, out var ap) ? ap : onChain.At)
                                    : IsoText.AtFixture(IsoText.UntaggedFixtureName(onChain.Name), false))));
                            continue;
                        }
                    }
                    turns.Add((n, ang));
                }
                var keep = sk.CodeCleanouts.Count;
                // Bends are offered farthest from the exit first, ties by Id; bends with no
                // downstream edge are skipped.
                foreach (var (n, _) in turns.OrderByDescending(x => dist.TryGetValue(x.Item1, out var dv) ? dv : 0).ThenBy(x => x.Item1.Id))
                {
                    var e = walk.Downstream(n);
                    if (e == null)
                    {
                        continue;
                    }
                    anchorOut(n, e, 2 * upf, out var back);
                    walk.AddCleanout("at a change of direction of the building drain", n, n.At - back, null, n.At, n, CleanoutRunFt, false);
                }
                // The entries appended for bends are reversed, so that part of the list reads from
                // the exit outward, opposite to the order they were processed in.
                sk.CodeCleanouts.Reverse(keep, sk.CodeCleanouts.Count - keep);
                // Fixture-directed entries go straight into the list with state Fixture, nearest
                // the exit first, without passing through AddCleanout.
                foreach (var (n, s) in directed.OrderBy(x => dist.TryGetValue(x.Item1, out var dv) ? dv : 0).ThenBy(x => x.Item1.Id))
                {
                    var nm = s;
                    sk.CodeCleanouts.Add((nm, CodeCleanoutState.Fixture));
                }
                if (!input.WaterClosetBranchCleanout)
                {
                    return;
                }
                {
                    var wcAt = new Dictionary<PipeNode, List<PipeNode>>();
                    foreach (var o in fixtureOf.Where(k => k.Key.System == PipeSystem.Waste))
                    {
                        var part = FixtureTypes.Resolve(TagOf(o.Value), o.Value.Name, o.Value.Layer, symbols?.Options.Picks).Item1;
                        // Only water closets sitting on a leaf node (one edge) start a walk.
                        if (part != RiserPart.WaterCloset || o.Key.Edges.Count != 1)
                        {
                            continue;
                        }
                        // Walk to the first node shared with another chain (degree >= 3)
                        // and add this fixture to that node's bucket.
                        var n = o.Key;
                        var e = n.Edges[0];
                        // The 50-step bound caps the walk on long chains. A chain that ends at
                        // another end before reaching a junction adds nothing to any bucket.
                        for (int bound = 0; bound < 50; bound++)
                        {
                            var m = e.Other(n);
                            if (m.Edges.Count >= 3)
                            {
                                if (!wcAt.TryGetValue(m, out var wl))
                                {
                                    wcAt[m] = wl = new List<PipeNode>();
                                }
                                wl.Add(o.Key);
                                break;
                            }
                            if (m.Edges.Count != 2)
                            {
                                break;
                            }
                            n = m;
                            e = m.Edges.First(x => x != e);
                        }
                    }
                    // Junctions that cannot be reached from an exit are ignored.
                    foreach (var j in wcAt.Keys.Where(dist.ContainsKey).OrderBy(x => x.Id))
                    {
                        var bstub = walk.Downstream(j);
                        if (bstub == null)
                        {
                            continue;
                        }
                        // The trunk heading away from this joint.
                        var n = j;
                        var e = PipeGraph.StraightOn(bstub, j);
                        var sp2 = j.At - bstub.Other(j).At;
                        var f = j;
                        var shared = false;
                        // Follows straight-on edges upstream. f and sp2 end as the last node
                        // reached and the direction of the last step. With no straight
                        // continuation, they stay j and the direction from bstub into j. If
                        // another water-closet junction lies straight upstream, that junction
                        // handles the run and this one is skipped.
                        while (e != null)
                        {
                            var o2 = e.Other(n);
                            if (wcAt.ContainsKey(o2))
                            {
                                shared = true;
                                break;
                            }
                            sp2 = o2.At - n.At;
                            f = o2;
                            var nx = PipeGraph.StraightOn(e, o2);
                            n = o2;
                            e = nx;
                        }
                        if (shared)
                        {
                            continue;
                        }
                        n = j;
                        e = bstub;
                        var qty = wcAt[j].Count;
                        // Counts the water closets on the run: j's own bucket plus the buckets of
                        // every junction met straight downstream. For example, j with one closet
                        // and one downstream junction with one closet give 2, enough for a
                        // cleanout, while a lone closet gives 1 and is skipped.
                        while (e != null)
                        {
                            var o = e.Other(n);
                            if (wcAt.TryGetValue(o, out var q))
                            {
                                qty += q.Count;
                            }
                            var nx = PipeGraph.StraightOn(e, o);
                            n = o;
                            e = nx;
                        }
                        if (qty < 2)
                        {
                            continue;
                        }
                        // When the upstream end is itself a fixture node, no direction is passed,
                        // and f goes in the last node argument instead.
                        if (fixtureOf.ContainsKey(f))
                        {
                            walk.AddCleanout("at the upstream end of the water closet branch", null, default, null, f.At, f, 0, false);
                        }
                        else
                        {
                            walk.AddCleanout("at the upstream end of the water closet branch", f, sp2, null, f.At, null, 0, false);
                        }
                    }
                }
            }
            /// <summary>
            /// Walks from n along e through nodes with exactly two edges, adding edge lengths until
            /// the total reaches want. It also stops at a branch or end, at a fixture node, or
            /// where the next edge is not waste. p is the node reached, and the return value is the
            /// length walked. Edges of 1 and 1.5 * upf with want 2 * upf return 2.5 * upf.
            /// </summary>
            internal double anchorOut(PipeNode n, PipeEdge e, double want, out ZalveRix.Core.Align.Vec p)
            {
                var node = n;
                var edge = e;
                var d = 0.0;
                p = n.At;
                while (true)
                {
                    var o1 = edge.Other(node);
                    d += edge.Length;
                    p = o1.At;
                    if (d >= want || o1.Edges.Count != 2 || fixtureOf.ContainsKey(o1))
                    {
                        return d;
                    }
                    var nx = o1.Edges.First(x => x != edge);
                    if (nx.System != PipeSystem.Waste)
                    {
                        return d;
                    }
                    node = o1;
                    edge = nx;
                }
            }
            /// <summary>
            /// True for any node not recorded in loopEnds.
            /// </summary>
            internal bool notLoopEnd(PipeNode x)
            {
                return !loopEnds.Contains(x);
            }
        }
    }
}
