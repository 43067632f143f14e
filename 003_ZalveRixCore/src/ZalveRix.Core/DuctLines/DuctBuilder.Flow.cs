/*
 * Works out air flow along the drawn ducts and uses it to finish mains and their fittings, writing
 * lines, fills, notes and checks into _r. Flow splits the drawn edges (_g) into components and,
 * where it can, records each edge's upstream end in _upNode. Upstream reads that map, or falls
 * back to size, and PastLastTakeoff and End build on it to choose between a cap, a cut back, a
 * break and an open end. MarkRisesDrops fills _riseEnds and _riseMids, which End and MidRisesDrops
 * then draw through RiseBox or RiseCircle. Flow and MarkRisesDrops have to run first, or the later
 * steps see no flow and no rise ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    public static partial class DuctBuilder
    {
        private sealed partial class Drawer
        {
            /// <summary>
            /// Splits the drawn mains into connected components. Where a component
            /// has exactly one open end at a unit, every main in it gets its upstream
            /// end from its distance to that unit.
            /// </summary>
            private void Flow()
            {
                // Text within this distance of an open end can mark that end as a unit.
                double reach = 4.0 * _upf;
                int component = 0;
                // Both ends of every drawn edge are visited in Id order, so component numbers come
                // out the same on each run. Nodes shared by several edges repeat here and are
                // skipped below once labelled.
                foreach (DuctNode start in _g.Keys.SelectMany(e => new[] { e.A, e.B }).OrderBy(x => x.Id))
                {
                    if (_comp.ContainsKey(start))
                    {
                        continue;
                    }
                    var members = new List<DuctNode>();
                    var queue = new Queue<DuctNode>();
                    queue.Enqueue(start);
                    // The node is labelled before it is queued, so each node enters the queue
                    // once.
                    _comp[start] = component;
                    while (queue.Count > 0)
                    {
                        DuctNode node = queue.Dequeue();
                        members.Add(node);
                        // Only edges still in _g are followed, so a node's other edges do not join
                        // components.
                        foreach (DuctEdge e in node.Edges.Where(_g.ContainsKey))
                        {
                            DuctNode other = e.Other(node);
                            if (!_comp.ContainsKey(other))
                            {
                                _comp[other] = component;
                                queue.Enqueue(other);
                            }
                        }
                    }
                    var units = new List<DuctNode>();
                    foreach (DuctNode n in members)
                    {
                        // An open end has exactly one drawn edge. Ends that carry an outlet never
                        // count as units.
                        if (n.Edges.Count(_g.ContainsKey) != 1 || _outletAt.ContainsKey(n))
                        {
                            continue;
                        }
                        // An end is at a unit if equipment sits there, if a rise or drop ends
                        // there with a note matching UnitTag, or if matching text lies within
                        // reach. A missing note is tested as an empty string.
                        bool atUnit = _equipmentAt.Contains(n)
                            || (_riseEnds.TryGetValue(n, out int riseDrop)
                                && UnitTag.IsMatch(_input.RisesDrops[riseDrop].Note ?? string.Empty))
                            || _input.Texts.Any(t => (t.At - n.At).Length <= reach && UnitTag.IsMatch(t.Text));
                        if (atUnit)
                        {
                            units.Add(n);
                        }
                    }
                    // With no unit or with two or more, the component gets no _upNode entries, and
                    // Upstream falls back to sizes.
                    if (units.Count == 1)
                    {
                        // Breadth-first depths from the unit: in a chain U-X-Y, U is 0, X is 1 and
                        // Y is 2.
                        var depth = new Dictionary<DuctNode, int> { [units[0]] = 0 };
                        var walk = new Queue<DuctNode>();
                        walk.Enqueue(units[0]);
                        while (walk.Count > 0)
                        {
                            DuctNode node = walk.Dequeue();
                            foreach (DuctEdge e in node.Edges.Where(_g.ContainsKey))
                            {
                                DuctNode other = e.Other(node);
                                if (!depth.ContainsKey(other))
                                {
                                    depth[other] = depth[node] + 1;
                                    walk.Enqueue(other);
                                }
                            }
                        }
                        // All of _g is scanned, but depth holds only this component's nodes, so
                        // only its edges get an entry.
                        foreach (DuctEdge e in _g.Keys)
                        {
                            if (depth.TryGetValue(e.A, out int depthA) && depth.TryGetValue(e.B, out int depthB))
                            {
                                // The end nearer the unit wins, and equal depths (possible in a
                                // loop) pick A. For edge X-Y above, near is X. It is the upstream
                                // end unless the layer flows to a unit, in which case Y is.
                                DuctNode near = depthA <= depthB ? e.A : e.B;
                                _upNode[e] = FlowsToUnit(e.Layer) ? e.Other(near) : near;
                            }
                        }
                    }
                    // The number only advances for a new component, because labelled starts are
                    // skipped before this.
                    component++;
                }
            }

            /// <summary>
            /// Which of two mains meeting at <paramref name="n"/> is upstream: from the
            /// known flow if there is one, else the wider (or the longer) of the two.
            /// Null where nothing tells them apart.
            /// </summary>
            private Geom Upstream(Geom m1, Geom m2, DuctNode n)
            {
                // _upNode holds the upstream end of an edge. If m1's upstream end is not n, air
                // enters m1 at its far end and reaches n through it, so m1 is upstream. Otherwise
                // m1 leaves n and m2 is taken. m2's entry is used only when m1 has none.
                if (_upNode.TryGetValue(m1.E, out DuctNode up1))
                {
                    return !ReferenceEquals(up1, n) ? m1 : m2;
                }
                if (_upNode.TryGetValue(m2.E, out DuctNode up2))
                {
                    return !ReferenceEquals(up2, n) ? m2 : m1;
                }
                // Widths within 1e-9 count as equal, and then the Further values decide instead.
                double c = m1.W;
                double d = m2.W;
                if (Math.Abs(c - d) <= 1e-9)
                {
                    c = Further(m1, n);
                    d = Further(m2, n);
                }
                if (Math.Abs(c - d) <= 1e-9)
                {
                    return null;
                }
                Geom larger = c > d ? m1 : m2;
                Geom smaller = ReferenceEquals(larger, m1) ? m2 : m1;
                // The layer of m1 alone decides. Given widths 12 and 8, the 12 main is returned,
                // or the 8 main where the layer flows to a unit.
                return FlowsToUnit(m1.E.Layer) ? smaller : larger;
            }

            /// <summary>
            /// Writes one check per _flowUnknown entry, in key order. A count of 3 gives "45-degree
            /// takeoffs (3)" and "them". The invariant culture keeps the digits the same in every
            /// locale.
            /// </summary>
            private void ReportFlow()
            {
                foreach (var entry in _flowUnknown.OrderBy(k => k.Key))
                {
                    (Vec at, string layer, int count) = entry.Value;
                    Check("The air flow direction on the " + layer
                        + " could not be told from the drawing (no fan, unit or size change found), so its "
                        + (count == 1
                            ? "45-degree takeoff"
                            : "45-degree takeoffs (" + count.ToString(CultureInfo.InvariantCulture) + ")")
                        + " may face the wrong way. Check " + (count == 1 ? "it" : "them") + ".",
                        at, DuctCheckRank.Build);
                }
            }

            private void TakeoffDampers()
            {
                // Every takeoff point goes into Takeoffs before any of the skips below.
                foreach ((DuctNode at, Geom takeoff) in _takeoffs)
                {
                    _r.Takeoffs.Add(at.At);
                    // A takeoff and node pair that already has a damper is skipped, so it never
                    // gets a second.
                    if (_dampered.Contains((at, takeoff.E)))
                    {
                        continue;
                    }
                    // A takeoff whose run ends at a terminal unit is listed in VavTaps instead of
                    // getting a damper.
                    if (FeedsTerminal(takeoff, at))
                    {
                        _r.VavTaps.Add(at.At);
                        continue;
                    }
                    // The deeper trim of the two sides is used at each end, floored at zero.
                    double trimNear = Math.Max(Math.Max(TrimAt(takeoff, at, 1), TrimAt(takeoff, at, -1)), 0.0);
                    DuctNode far = takeoff.E.Other(at);
                    double trimFar = Math.Max(Math.Max(TrimAt(takeoff, far, 1), TrimAt(takeoff, far, -1)), 0.0);
                    // Example: Len 10, near trim 1, far trim 2, W 1 gives free 7. With _upf 1 the
                    // damper sits at 1 + min(max(1, 0.5), 2.8) = 2 from the node.
                    double free = takeoff.Len - trimNear - trimFar;
                    // Flex-only takeoffs, and takeoffs whose free length is no more than half
                    // their width, get a check instead of a damper.
                    if (!_flexOnly.Contains(takeoff.E) && free > takeoff.W * 0.5)
                    {
                        Damper(takeoff, at, trimNear + Math.Min(Math.Max(takeoff.W, 0.5 * _upf), free * 0.4), -1.0);
                        _dampered.Add((at, takeoff.E));
                    }
                    else
                    {
                        Check("No room for a volume damper on the " + _form.Write(takeoff.Size)
                            + " takeoff: add it by hand.", at.At, DuctCheckRank.Build);
                    }
                }
            }

            /// <summary>
            /// Notes each other line that runs along inside a drawn duct, once per spot.
            /// </summary>
            private void LinesInside()
            {
                // A margin of 0.5/12 × _upf that a line must keep inside each duct wall.
                double inset = 0.5 / 12.0 * _upf;
                // Cosine of 5 degrees, about 0.9962. Lines more than about 5 degrees off the
                // duct's axis, in either sense, are skipped.
                double parallel = Math.Cos(5.0 * Math.PI / 180.0);
                // Keyed on DuctBuilder.Key of the note point, so two lines found at the same spot
                // give one note.
                var reported = new HashSet<string>(StringComparer.Ordinal);
                foreach ((Vec start, Vec end, string what) in _input.OtherLines)
                {
                    double length = (end - start).Length;
                    // Zero-length lines have no direction and would divide by zero.
                    if (length < 1e-9)
                    {
                        continue;
                    }
                    Vec dir = (end - start) * (1.0 / length);
                    var hits = new List<(Geom Duct, Vec Mid, double Run)>();
                    foreach (Geom p in _g.Values.OrderBy(x => x.E.Id))
                    {
                        if (_flexOnly.Contains(p.E) || Math.Abs(dir.Dot(p.Dir)) < parallel)
                        {
                            continue;
                        }
                        // Both ends of the line must lie strictly less than half the width minus
                        // the inset from the centreline. Ducts narrower than twice the inset take
                        // nothing.
                        double half = p.W / 2.0 - inset;
                        if (half <= 0.0
                            || Math.Abs((start - p.A).Dot(p.Perp)) >= half
                            || Math.Abs((end - p.A).Dot(p.Perp)) >= half)
                        {
                            continue;
                        }
                        // The overlap is clipped to the duct's untrimmed length, using the deeper
                        // side trim at each end.
                        double lo = Math.Max(Math.Min((start - p.A).Dot(p.Dir), (end - p.A).Dot(p.Dir)),
                            Math.Max(p.Trim[0, 0], p.Trim[0, 1]));
                        double hi = Math.Min(Math.Max((start - p.A).Dot(p.Dir), (end - p.A).Dot(p.Dir)),
                            p.Len - Math.Max(p.Trim[1, 0], p.Trim[1, 1]));
                        // The overlap needs min(_upf, half the duct length). With _upf 1, a duct
                        // of length 1.2 needs 0.6 and a duct of length 10 needs 1.0.
                        if (hi - lo < Math.Min(1.0 * _upf, 0.5 * Math.Max(p.Len, 1e-9)))
                        {
                            continue;
                        }
                        hits.Add((p, p.A + p.Dir * ((lo + hi) / 2.0), hi - lo));
                    }
                    if (hits.Count == 0)
                    {
                        continue;
                    }
                    // The longest overlap gives the note's position and the system word.
                    var longest = hits.OrderByDescending(h => h.Run).First();
                    if (!reported.Add(DuctBuilder.Key(longest.Mid)))
                    {
                        continue;
                    }
                    // Three distinct sizes read as "a, b and c", followed by "ducts" when more
                    // than one duct was hit.
                    List<string> sizes = hits.Select(h => _form.Write(h.Duct.Size)).Distinct().ToList();
                    string ducts = (sizes.Count == 1
                            ? sizes[0]
                            : string.Join(", ", sizes.Take(sizes.Count - 1)) + " and " + sizes[sizes.Count - 1])
                        + " " + SystemWord(longest.Duct.E.Layer) + (hits.Count == 1 ? " duct" : " ducts");
                    _r.Notes.Add((DuctText.LineInsideNote(what, ducts), longest.Mid));
                }
            }

            /// <summary>Whether the run off <paramref name="n"/> ends, unbranched, at a terminal unit.</summary>
            private bool FeedsTerminal(Geom g, DuctNode n)
            {
                // Walks away from n: each step moves to the far node of the current edge.
                DuctEdge edge = g.E;
                DuctNode node = n;
                for (int step = 0; step < 500; step++)
                {
                    node = edge.Other(node);
                    List<DuctEdge> next = node.Edges.Where(_g.ContainsKey).ToList();
                    // At a dead end, the answer is whether an equipment block there passes
                    // DuctOutlets.IsTerminal.
                    if (next.Count == 1)
                    {
                        return _equipmentBlock.TryGetValue(node, out DuctBlock block)
                            && DuctOutlets.IsTerminal(_input, block, _upf);
                    }
                    // A branch, or a node with no drawn edge, means the run is not unbranched, so
                    // the answer is false.
                    if (next.Count != 2)
                    {
                        return false;
                    }
                    // At a node with two drawn edges the walk carries on along the edge it did not
                    // arrive on. The 500-step cap ends walks around a loop.
                    edge = ReferenceEquals(next[0], edge) ? next[1] : next[0];
                }
                return false;
            }

            private void Check(string text, Vec at, DuctCheckRank rank = DuctCheckRank.Build,
                IReadOnlyList<DuctReportStep> steps = null, bool listed = false)
            {
                // A riseDrop of -1 ties the check to no rise or drop. CheckOne passes a rise or
                // drop index instead.
                _r.Checks.Add(new DuctCheckLine(text, at, rank, steps, listed, -1));
            }

            private void CheckOne(string text, Vec at, DuctCheckRank rank, int riseDrop)
            {
                _r.Checks.Add(new DuctCheckLine(text, at, rank, null, false, riseDrop));
            }

            /// <summary>
            /// Whether the run ending at <paramref name="n"/> lies past the last takeoff
            /// of the main it leaves, going straight on from it.
            /// </summary>
            private bool PastLastTakeoff(Geom g, DuctNode n)
            {
                DuctEdge edge = g.E;
                DuctNode node = n;
                for (int step = 0; step < 500; step++)
                {
                    // Walks from n along the main until the first node with three or more drawn
                    // edges.
                    node = edge.Other(node);
                    List<DuctEdge> next = node.Edges.Where(_g.ContainsKey).ToList();
                    if (next.Count >= 3)
                    {
                        // Without a drawn straight-on edge at the junction, the answer is false.
                        DuctEdge straight = DuctGraph.StraightOn(edge, node);
                        if (straight == null || !_g.ContainsKey(straight))
                        {
                            return false;
                        }
                        Geom came = _g[edge];
                        Geom on = _g[straight];
                        Geom up = Upstream(came, on, node);
                        if (up == null)
                        {
                            return false;
                        }
                        // This picks the main that feeds the junction. Where the layer flows to a
                        // unit, that is the one Upstream did not return. The result is true when
                        // the feeding main is the straight-on one, so the run walked lies beyond
                        // the junction.
                        Geom feeding = FlowsToUnit(edge.Layer) ? (ReferenceEquals(up, came) ? on : came) : up;
                        return ReferenceEquals(feeding, on);
                    }
                    // Dead ends, branches and rise ends passed on the way stop the walk with
                    // false.
                    if (next.Count != 2 || _riseEnds.ContainsKey(node))
                    {
                        return false;
                    }
                    edge = ReferenceEquals(next[0], edge) ? next[1] : next[0];
                }
                return false;
            }

            /// <summary>
            /// Finishes a main's end: a rise or drop, an open mouth, a break at the
            /// selected window, a cut back, or a cap past the last takeoff.
            /// </summary>
            private void End(Geom g, DuctNode n)
            {
                // The branches below run in a fixed order: outlet, rise or drop, mouth left open,
                // past the window, past the last takeoff, and plain open end.
                if (_outletAt.ContainsKey(n))
                {
                    return;
                }
                if (_riseEnds.TryGetValue(n, out int riseDrop))
                {
                    // A round duct is trimmed back half its width on both sides, and a circle is
                    // drawn there.
                    if (g.Round)
                    {
                        for (int side = -1; side <= 1; side += 2)
                        {
                            SetTrim(g, n, side, g.W / 2.0);
                        }
                        RiseCircle(g, n, g.W / 2.0, riseDrop);
                        return;
                    }
                    // Example: a Depth of 10 with _upf 1 gives a Section of about 0.833. On a main
                    // of length 0.5 the band shrinks to 0.4.
                    double band = Math.Min(Section(g), g.Len * 0.8);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        SetTrim(g, n, side, band);
                    }
                    RiseBox(g, n, 0.0, band, riseDrop);
                    return;
                }
                // n.Edges counts all edges here, drawn or not. Ends at equipment or at a listed
                // short end stay open without a note.
                if (n.Edges.Count != 1
                    || _equipmentAt.Contains(n)
                    || _r.ShortEnds.Any(s => (s.Item1 - n.At).Length < 1e-9))
                {
                    _r.OpenMouths.Add((Point(g, n, 1, 0.0, g.W), Point(g, n, -1, 0.0, g.W)));
                    return;
                }
                if (_input.View.HasValue)
                {
                    (Vec low, Vec high) = _input.View.Value;
                    // An end outside the selected view rectangle gets a break at x = 0 for the A
                    // end or x = Len for the B end, with the sign pointing into the duct. Its size
                    // is max(0.125 × _upf, 0.15 × W).
                    if (n.At.X < low.X || n.At.X > high.X || n.At.Y < low.Y || n.At.Y > high.Y)
                    {
                        double x = AtA(g, n) ? 0.0 : g.Len;
                        BreakLine(g, x, x, AtA(g, n) ? 1 : -1, Math.Max(0.125 * _upf, 0.15 * g.W));
                        _r.BrokenEnds.Add(n.At);
                        _r.Notes.Add(("The " + _form.Write(g.Size)
                            + " duct runs on past the window you selected: its end gets a break symbol.", n.At));
                        return;
                    }
                }
                if (PastLastTakeoff(g, n))
                {
                    DuctNode other = g.E.Other(n);
                    // When the junction's straight-on main has the same size, the end is queued in
                    // _cutBacks instead of being capped.
                    if (other.Edges.Count(_g.ContainsKey) >= 3)
                    {
                        DuctEdge straight = DuctGraph.StraightOn(g.E, other);
                        if (straight != null && _g.TryGetValue(straight, out Geom on) && on.Size.Equals(g.Size))
                        {
                            _cutBacks.Add((g, n));
                            return;
                        }
                    }
                    Cap(g, n);
                    _r.CappedEnds.Add(n.At);
                    _r.Notes.Add(("The " + _form.Write(g.Size)
                        + " main ends here past its last takeoff, so it is capped.", n.At));
                    return;
                }
                // Any other end is drawn open and listed in OpenEnds.
                _r.OpenMouths.Add((Point(g, n, 1, 0.0, g.W), Point(g, n, -1, 0.0, g.W)));
                _r.OpenEnds.Add(n.At);
            }

            /// <summary>
            /// Finds the main each rise or drop sits on, and whether it stands at one
            /// of that main's open ends or somewhere along it.
            /// </summary>
            private void MarkRisesDrops()
            {
                double tol = JoinToleranceFt * _upf;
                for (int i = 0; i < _input.RisesDrops.Count; i++)
                {
                    DuctRiseDrop rd = _input.RisesDrops[i];
                    // The nearest duct within tol wins, and equal distances go to the lower edge
                    // Id.
                    Geom on = _g.Values
                        .Select(x => (Duct: x, Off: AlignGeometry.SegmentDistance(x.E.A.At, x.E.B.At, rd.At)))
                        .Where(x => x.Off <= tol)
                        .OrderBy(x => x.Off)
                        .ThenBy(x => x.Duct.E.Id)
                        .Select(x => x.Duct)
                        .FirstOrDefault();
                    // A rise or drop with no drawn duct in reach is reported and not drawn.
                    if (on == null)
                    {
                        Problem("A " + (rd.Rise ? "rise" : "drop") + " is not on a duct that is drawn: not drawn", rd.At);
                        continue;
                    }
                    if (rd.AtEnd)
                    {
                        // Only single-edge ends within tol count, and the nearest is taken. An end
                        // already held by another rise or drop leaves this one to be placed along
                        // the duct.
                        DuctNode end = new[] { on.E.A, on.E.B }
                            .Where(x => x.Edges.Count == 1 && (x.At - rd.At).Length <= tol)
                            .OrderBy(x => (x.At - rd.At).Length)
                            .FirstOrDefault();
                        if (end != null && !_riseEnds.ContainsKey(end))
                        {
                            _riseEnds[end] = i;
                            continue;
                        }
                    }
                    // The position along the duct is clamped to 0..Len. A projection of -0.3
                    // becomes 0.
                    _riseMids.Add((on, Math.Max(0.0, Math.Min(on.Len, (rd.At - on.A).Dot(on.Dir))), i));
                }
            }

            private void MidRisesDrops()
            {
                foreach ((Geom duct, double along, int index) in _riseMids)
                {
                    // A rise or drop on flex-only ducts is reported and not drawn.
                    if (_flexOnly.Contains(duct.E))
                    {
                        Problem("A " + (_input.RisesDrops[index].Rise ? "rise" : "drop") + " on flex is not drawn",
                            _input.RisesDrops[index].At);
                    }
                    else if (duct.Round)
                    {
                        // The circle's centre is kept at least half the width from each end. If
                        // Len is below W, the Max makes it W/2.
                        RiseCircle(duct, duct.E.A, Math.Max(duct.W / 2.0, Math.Min(duct.Len - duct.W / 2.0, along)), index);
                    }
                    else
                    {
                        double band = Math.Min(Section(duct), duct.Len * 0.8);
                        // The box start is clamped to 0..Len-band. With Len 10 and band 1, along
                        // 0.2 gives 0 and along 9.8 gives 9.
                        double x0 = Math.Max(0.0, Math.Min(duct.Len - band, along - band / 2.0));
                        for (int side = -1; side <= 1; side += 2)
                        {
                            // Both walls are gapped over the box span before the box is drawn
                            // across it.
                            Gap(duct, duct.E.A, side, x0, x0 + band);
                        }
                        RiseBox(duct, duct.E.A, x0, band, index);
                    }
                }
            }

            /// <summary>The length a rise or drop box takes along the main: its depth, or its width where none is known.</summary>
            private double Section(Geom g)
            {
                // The negated test also sends a NaN depth to the width. Depth is divided by 12,
                // then scaled by _upf.
                if (g.Round || !(g.Size.Depth > 0.0))
                {
                    return g.W;
                }
                return g.Size.Depth / 12.0 * _upf;
            }

            /// <summary>
            /// Draws a box bw long from x0 across the full width, measured out from n.
            /// </summary>
            private void RiseBox(Geom g, DuctNode n, double x0, double bw, int index)
            {
                Vec P(int side, double x) => Point(g, n, side, x, g.W);

                DuctRiseDrop rd = _input.RisesDrops[index];
                string layer = g.E.Layer;
                Line(P(1, x0), P(1, x0 + bw), layer);
                Line(P(1, x0 + bw), P(-1, x0 + bw), layer);
                Line(P(-1, x0 + bw), P(-1, x0), layer);
                Line(P(-1, x0), P(1, x0), layer);
                // A rise whose flag matches the RiseDiagonal setting gets one diagonal. Otherwise
                // half the box, one triangle, is filled.
                if (rd.Rise == _input.Fittings.RiseDiagonal)
                {
                    Line(P(1, x0), P(-1, x0 + bw), layer);
                }
                else
                {
                    _r.Fills.Add(new DuctFill(P(1, x0), P(-1, x0 + bw), P(-1, x0), layer));
                }
                Vec centre = n.At + Out(g, n) * (x0 + bw / 2.0);
                // The symbol stores the centre, both half-sizes and the outward direction, keyed
                // by the rise or drop index.
                _symbols[index] = (centre, bw / 2.0, g.W / 2.0, Out(g, n));
                _r.RiseBoxes.Add((index, centre, bw, g.W, Out(g, n)));
                _r.RisesDropsDrawn.Add(index);
            }
        }
    }
}
