using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    public static partial class DuctBuilder
    {
        private sealed partial class Drawer
        {
            /// <summary>Move the takeoff off a fitting it is drawn against.</summary>
            /// <remarks>
            /// A takeoff whose tap would reach into the fitting next to it is moved along the main, by at most a foot, when the branches behind it can follow. A tap that is still left with less than a tap diameter of straight duct is listed in <see cref="DuctResult.TightTaps"/> and reported.
            /// </remarks>
            private void MoveTakeoffsClear(HashSet<DuctEdge> drawn)
            {
                // With _upf units to the foot, this is 3 in of straight duct.
                double min = 0.25 * _upf;
                Func<DuctEdge, double> tapWidth = e => _plan.Sizes[e].WidthUnits(_upf);
                foreach (DuctNode t in _plan.Graph.Nodes.OrderBy(x => x.Id).ToList())
                {
                    List<DuctEdge> branches = t.Edges.Where(drawn.Contains).ToList();
                    if (branches.Count < 3) { continue; }
                    DuctEdge m1 = null, m2 = null;
                    // The main the duct line tool stored for this node is tried before the flattest pair of branches.
                    if (t.Main is var lay && lay.HasValue && lay.Value.Item1 != null && lay.Value.Item2 != null
                        && branches.Contains(lay.Value.Item1) && branches.Contains(lay.Value.Item2))
                    { m1 = lay.Value.Item1; m2 = lay.Value.Item2; }
                    else
                    {
                        // Only a pair within 10° of straight on (dot ≤ about -0.985) can be the
                        // main. On a tie, the later pair wins.
                        double bestDot = -Math.Cos(10 * Math.PI / 180);
                        for (int i = 0; i < branches.Count; i++)
                        {
                            for (int j = i + 1; j < branches.Count; j++)
                            {
                                double d = branches[i].Out(t).Dot(branches[j].Out(t));
                                if (d <= bestDot) { bestDot = d; m1 = branches[i]; m2 = branches[j]; }
                            }
                        }
                    }
                    if (m1 == null || m2 == null) { continue; }
                    bool mainRound = _plan.Sizes[m1].Round || _plan.Sizes[m2].Round;
                    List<DuctEdge> side = branches.Where(e => e != m1 && e != m2 && _plan.Sizes[e].Round != mainRound).ToList();
                    if (side.Count == 0) { continue; }   // a branch of the main's own shape has no tap to keep clear
                    double half = side.Max(e => _plan.Sizes[e].WidthUnits(_upf)) / 2;
                    // Zero when no side branch is round; then no tap can be reported tight.
                    double loss = side.Where(e => _plan.Sizes[e].Round).Select(tapWidth).DefaultIfEmpty(0).Max();
                    double intoMain = Math.Max(min, loss);
                    // The straight main left along m past the tap's side and the fitting at m's far end, less the room asked for.
                    double ProjOn(DuctNode at, DuctEdge m, double room) => m.Length - half - Reach(m.Other(at), m, drawn) - room;
                    double sideA = ProjOn(t, m1, intoMain), sideB = ProjOn(t, m2, intoMain);
                    double nearA = ProjOn(t, m1, min), nearB = ProjOn(t, m2, min);
                    // When both ends are short, m1 is named, and the move loop below leaves the
                    // takeoff where it is.
                    DuctEdge toward = sideA < -1e-9 ? m1 : sideB < -1e-9 ? m2 : null;
                    if (toward == null) { continue; }
                    double need = toward == m1 ? sideA : sideB;
                    double got = toward == m1 ? nearA : nearB;
                    DuctEdge through = toward == m1 ? m2 : m1;
                    double shift = 0;
                    // A takeoff too near one end of the main moves away from it; one too near both ends cannot move.
                    foreach ((double first, double second) in new[] { (sideA, sideB), (nearA, nearB) })
                    {
                        if (first >= -1e-9 && second >= -1e-9) { continue; }
                        if (first < -1e-9 && second < -1e-9) { continue; }
                        // Deep is the shortfall at the short end, plus 1e-6 so the move lands just
                        // past zero rather than on it.
                        double deep = -Math.Min(first, second) + 1e-6;
                        // A move over 1 ft is never made, nor one that would leave the other end
                        // short in turn.
                        if (deep > 1 * _upf || Math.Max(first, second) < deep) { continue; }
                        // The takeoff slides toward the main on the side that has room, away from
                        // the short end.
                        if (Shift(t, side, first < 0 ? m2 : m1, deep, drawn, tapWidth)) { shift = deep; break; }
                    }
                    // The note gives whole inches, never under 1.
                    string distance = Math.Max(1, Math.Round(shift / _upf * 12)).ToString(CultureInfo.InvariantCulture);
                    double taken = need + shift;
                    // Tight means a round tap is still short of its full room by more than a
                    // quarter inch, yet has reached the 3 in minimum.
                    bool tight = loss > 0 && taken < -0.25 / 12 * _upf && got + shift >= -1e-6;
                    if (shift > 0 && !tight)
                    {
                        string what = side.Count == 1 ? _form.Write(_plan.Sizes[side[0]]) + " takeoff" : "takeoffs";
                        _r.Notes.Add(("The " + what + " here was moved " + distance + " in along the " + _form.Write(_plan.Sizes[through])
                            + " duct, clear of the fitting next to it, so the two do not share a seam.", t.At));
                    }
                    if (tight)
                    {
                        // Taken is negative when room is short. With intoMain 0.5 and taken -0.2,
                        // the tap keeps 0.3 of straight duct.
                        double win = Math.Max(0, intoMain + taken);
                        DuctEdge tapE = side.Where(e => _plan.Sizes[e].Round)
                            .OrderByDescending(tapWidth).First();
                        _r.TightTaps.Add((t.At, win, loss));
                        string to = EndBlock(tapE, t) is DuctBlock b ? DuctOutlets.Tag(_input, b) : string.Empty;
                        Check("The " + _form.Write(_plan.Sizes[tapE]) + " tap" + (to.Length > 0 ? " to " + to : string.Empty) + " leaves the " + _form.Write(_plan.Sizes[toward]) + " duct with "
                            + Inches(win) + " of straight duct to the fitting next to it; a tap needs about one tap diameter (" + Inches(loss) + "). "
                            + (shift > 0 ? "It was moved " + distance + " in, and there was no room to move it farther" : "There was no room to move it")
                            + ". Check it with the engineer, or move the tap by hand.", t.At, DuctCheckRank.Build);
                    }
                }
            }

            /// <summary>A length in drawing units, as a whole inch count for a note.</summary>
            private string Inches(double units) { return Math.Max(0, Math.Round(units / _upf * 12)).ToString(CultureInfo.InvariantCulture) + " in"; }

            /// <summary>The length and width of the flare into a tap's duct: a short transition down to the tap, or a longer conical one.</summary>
            /// <param name="w">The tap's width.</param>
            /// <param name="conical">True for a conical tap.</param>
            private double TapFlare(double w, bool conical) { return conical ? Math.Max(1.0 / 12 * _upf, w * 0.15) : Math.Max(0.5 / 12 * _upf, w * 0.1); }
            /// <summary>
            /// For a 10 in tap, a conical tap is 5 in long and a plain one 1.5 in. The floors are 4
            /// in and 1 in.
            /// </summary>
            private double TapLength(double w, bool conical) { return conical ? Math.Max(1.0 / 3 * _upf, w * 0.5) : Math.Max(1.0 / 12 * _upf, w * 0.15); }

            /// <summary>The block at the far end of a tap's branch, if the branch ends in one.</summary>
            /// <remarks><c>t</c> is the center line's end, not the far end of the branch, so the walk starts at the branch.</remarks>
            private DuctBlock EndBlock(DuctEdge branch, DuctNode t)
            {
                DuctEdge prev = branch;
                DuctNode n = t;
                // The walk is capped at 50 steps so a ring of plain joints cannot loop forever.
                for (int i = 0; i < 50; i++)
                {
                    n = prev.Other(n);
                    if (n.Edges.Count != 2) { break; }
                    prev = n.Edges[0] == prev ? n.Edges[1] : n.Edges[0];
                }
                double tol = JoinToleranceFt * _upf;
                // Only a lone end looks for a block; when several hold it, the block whose center
                // is nearest wins.
                return n.Edges.Count != 1 ? null
                       : _input.Blocks.Where(b => b.Contains(n.At, tol)).OrderBy(b => (b.Center - n.At).Length).FirstOrDefault();
            }

            /// <summary>Slide the takeoffs at a node, and the branches behind them, along the main by <paramref name="need"/>.</summary>
            /// <remarks>
            /// Each branch is followed through straight joints to its end; the walk stops at a turn, at a rise or drop, or at a joint that is not drawn. The move is refused when a branch does not come to an end, or when a block at its end would no longer hold the tap.
            /// </remarks>
            private bool Shift(DuctNode t, List<DuctEdge> branches, DuctEdge toward, double need,
                               HashSet<DuctEdge> drawn, Func<DuctEdge, double> width)
            {
                var along = new List<DuctNode>();
                var ends = new List<(DuctNode end, DuctEdge tap)>();
                foreach (DuctEdge tap in branches)
                {
                    DuctEdge prev = tap;
                    DuctNode n = tap.Other(t);
                    bool found = false;
                    for (int i = 0; i < 50; i++)
                    {
                        // Each node is listed before it is tested, so the lone end and every joint
                        // passed through move with the takeoff.
                        along.Add(n);
                        if (n.Edges.Count == 1) { found = true; break; }
                        DuctEdge next = n.Edges.Count == 2 ? (n.Edges[0] == prev ? n.Edges[1] : n.Edges[0]) : null;
                        if (next == null || !drawn.Contains(next)) { break; }
                        Vec continued = next.Out(n);
                        // A joint bent more than 5° off straight ends the walk, which leaves that
                        // branch without an end.
                        if (continued.Dot(prev.Out(n)) > -Math.Cos(5 * Math.PI / 180)) { break; }
                        if (_input.RisesDrops.Any(rd => (rd.At - n.At).Length < JoinToleranceFt * _upf)) { break; }
                        prev = next;
                        n = next.Other(n);
                    }
                    // Nothing has moved yet when this returns, because positions change only after
                    // every branch and block has passed.
                    if (!found) { return false; }
                    ends.Add((n, tap));
                }
                Vec slide = toward.Out(t) * need;
                double tol = JoinToleranceFt * _upf;
                foreach ((DuctNode end, DuctEdge tap) in ends)
                {
                    DuctBlock b = _input.Blocks.Where(x => x.Contains(end.At, tol)).OrderBy(x => (x.Center - end.At).Length).FirstOrDefault();
                    // An end with no block around it is not checked and moves freely.
                    if (b == null) { continue; }
                    Vec across = tap.Out(t);
                    Vec side = across.Perp * (width(tap) / 2);
                    // Each tap edge may fall up to 1 in outside the block.
                    double mar = 1.0 / 12 * _upf;
                    // Both sides of the tap must stay inside the block after the slide.
                    if (!b.Contains(end.At + slide + side, mar) || !b.Contains(end.At + slide - side, mar)) { return false; }
                }
                Vec was = t.At;
                t.At = t.At + slide;
                // Distinct keeps a node shared by two branches from moving twice.
                foreach (DuctNode n in along.Distinct()) { n.At = n.At + slide; }
                _r.MovedTakeoffs.Add((was, t.At));
                return true;
            }

            /// <summary>How far the fitting at <paramref name="f"/> reaches along <paramref name="m"/>.</summary>
            /// <remarks>A lone end reaches a duct width only at a rise or drop; an end shared by more than two drawn center lines reaches nothing here.</remarks>
            private double Reach(DuctNode f, DuctEdge m, HashSet<DuctEdge> drawn)
            {
                List<DuctEdge> be = f.Edges.Where(drawn.Contains).ToList();
                double w = _plan.Sizes[m].WidthUnits(_upf);
                // A lone end reaches a full duct width only at a rise or drop.
                if (be.Count == 1)
                {
                    return _input.RisesDrops.Any(rd => (rd.At - f.At).Length < JoinToleranceFt * _upf) ? w : 0;
                }
                if (be.Count != 2) { return 0; }
                DuctEdge o = be[0] == m ? be[1] : be[0];
                double ow = _plan.Sizes[o].WidthUnits(_upf);
                double t = _input.Fittings.TransitionAngle * Math.PI / 180;
                // A wider duct on the far side needs a transition whose length follows from the
                // fitting angle. For 20 narrowing to 12 at 30°, that is 4 / tan 30° ≈ 6.9.
                double flare = ow > w + 1e-9 ? (ow - w) / 2 / Math.Tan(t) : 0;
                double ang = m.Out(f).Dot(o.Out(f));
                if (ang <= -Math.Cos(5 * Math.PI / 180)) { return flare; }
                double wideW = Math.Max(w, ow);
                // Turn is the bend away from straight. The cosine is clamped first so rounding
                // past ±1 cannot make Acos return NaN.
                double turn = Math.PI - Math.Acos(Math.Max(-1, Math.Min(1, ang)));
                // The stub before an elbow is added only when a transition also sits there: at
                // least 3 in, or a tenth of the wider width, plus the flare.
                double stub = flare > 0 ? Math.Max(0.25 * _upf, 0.1 * wideW) + flare : 0;
                bool round = _plan.Sizes[m].Round || _plan.Sizes[o].Round;
                // A round elbow, or a rectangular elbow with a radius; otherwise a mitered rectangular ell.
                if (round || _input.Fittings.Elbows == ElbowStyle.Radius)
                {
                    // A round elbow never uses an inner radius ratio below 0.5, whatever the
                    // settings give.
                    double ri = round ? Math.Max(_input.Fittings.InnerRadius, 0.5) : _input.Fittings.InnerRadius;
                    // An elbow reaches its tangent length, (ri·W + W/2)·tan(turn/2). For a 90°
                    // turn with ri 0.5 and W of 1 ft that is 1 ft, plus any stub.
                    return (ri * wideW + wideW / 2) * Math.Tan(turn / 2) + stub;
                }
                double trim = (Math.PI - turn) / 2;
                // A mitered ell reaches W/2 over the tangent of half the included angle, so a 90°
                // turn reaches W/2. The 0.001 floor keeps a full reversal from dividing by tan(0).
                return wideW / 2 / Math.Tan(Math.Max(trim, 0.001)) + stub;
            }

            /// <summary>Record how far a fitting at <paramref name="n"/> reaches into the center line, keeping the larger of this and what is already recorded for that end.</summary>
            private static void Fit(Geom g, DuctNode n, double x) { g.Fit[AtA(g, n) ? 0 : 1] = Math.Max(g.Fit[AtA(g, n)?0:1], x); }

            /// <summary>
            /// This flags each hard center line where the fittings at both ends leave under 3 in of
            /// straight duct between them.
            /// </summary>
            private void Seams()
            {
                double min = 0.25 * _upf;
                foreach (Geom g in _g.Values.OrderBy(x => x.E.Id))
                {
                    // Flex, and a center line with no fitting at one end, have no seam to share.
                    if (_flexOnly.Contains(g.E) || g.Fit[0] <= 1e-9 || g.Fit[1] <= 1e-9) { continue; }
                    double gap = g.Len - g.Fit[0] - g.Fit[1];
                    if (gap >= min - 1e-6) { continue; }
                    // Gap is clamped at zero, so overlapping fittings are marked where the first
                    // one ends.
                    Vec mid = g.A + g.Dir * (g.Fit[0] + Math.Max(gap, 0) / 2);
                    _r.SharedSeams.Add((mid, gap));
                    Check("Two fittings on the " + _form.Write(g.Size) + " duct here meet with " + (gap <= 1e-6 ? "no" : "under " + 3.0.ToString(CultureInfo.InvariantCulture) + " in of") + " straight duct between them. Move one by hand, or check that the shop can build them as one fitting.", mid, DuctCheckRank.Build);
                }
            }

            /// <summary>An end with nothing else at it only gets a fitting when there is an outlet within reach. Otherwise the line is left as drawn; <see cref="DuctResult.ShortEnds"/> still lists where it happened, so a review can say whether the ending was intended.</summary>
            private void Ends()
            {
                double tol = JoinToleranceFt * _upf;
                // Kinds are looked up per block, once, so the two filters below do not each redo the same work.
                var kinds = _input.Blocks.Select(b => (b, kind: DuctOutlets.Kind(b, _upf))).ToList();
                // An outlet that already holds a duct is not offered to an open end.
                List<DuctBlock> outlets = kinds.Where(k => k.kind == DuctBlockKind.Outlet
                        && !DuctOutlets.HoldsDuct(k.b, _plan.Graph.Edges.Select(e => (e.A.At, e.B.At)), tol))
                    .Select(k => k.b).ToList();
                List<DuctBlock> eq = kinds.Where(k => k.kind == DuctBlockKind.Equipment).Select(k => k.b).ToList();
                var linked = new HashSet<DuctBlock>();
                // An open end of a kept single center line is tied to the outlet it touches.
                foreach (DuctEdge e in _keptSingle)
                {
                    foreach (DuctNode end in new[] { e.A, e.B }.Where(x => x.Edges.Count == 1))
                    {
                        DuctBlock b = outlets.Where(x => x.Distance(end.At) <= tol).OrderBy(x => (x.Center - end.At).Length).FirstOrDefault();
                        if (b != null) { _keptOutlets[e] = b; linked.Add(b); }
                    }
                }
                foreach (DuctNode n in _plan.Graph.Nodes.OrderBy(x => x.Id))
                {
                    if (n.Edges.Count != 1 || !_g.ContainsKey(n.Edges[0]) || _riseEnds.ContainsKey(n)) { continue; }
                    DuctBlock b = outlets.Where(k => k.Contains(n.At, tol)).OrderBy(k => (k.Center - n.At).Length).FirstOrDefault();
                    if (b != null) { _outletAt[n] = b; linked.Add(b); continue; }
                    DuctBlock a = eq.Where(k => k.Contains(n.At, tol)).FirstOrDefault();
                    if (a != null) { _equipmentAt.Add(n); _equipmentBlock[n] = a; continue; }
                    // Outlets more than 3 ft away are ignored.
                    List<DuctBlock> near = outlets.Where(k => k.Distance(n.At) <= 3 * _upf).OrderBy(k => k.Distance(n.At)).ToList();
                    if (near.Count == 0) { continue; }      // no outlet near: leave as drawn
                    double gap = near[0].Distance(n.At);
                    double reach = Math.Max(2 * _upf, 1.5 * _g[n.Edges[0]].W);
                    Vec awayOut = (n.At - n.Edges[0].Other(n).At).Unit;
                    double t = Entry(n.At, awayOut, double.PositiveInfinity, near[0]);
                    // The nearest outlet counts as the only one when the next is beyond gap plus
                    // the larger of 1 ft and gap. At a 1 ft gap, the next must lie past 2 ft.
                    bool sole = near.Count == 1 || near[1].Distance(n.At) > gap + Math.Max(1 * _upf, gap);
                    // Both outcomes mark the outlet as linked, so a short end's outlet is not also
                    // reported as unreached.
                    if (gap <= reach && !double.IsInfinity(t) && t <= gap * 1.5 + 0.5 * _upf && sole) { _outletAt[n] = near[0]; linked.Add(near[0]); }
                    else { _r.ShortEnds.Add((n.At, gap, near[0])); linked.Add(near[0]); }
                }
                foreach (DuctBlock b in outlets)
                {
                    if (!linked.Contains(b) && DuctOutlets.LooksLikeOutlet(_input, b)) { _r.NotReached.Add(b); }
                }
                var done = new HashSet<DuctEdge>();
                foreach (var ao in _outletAt.OrderBy(x => x.Key.Id))
                {
                    DuctNode start = ao.Key;
                    var chain = new List<(Geom g, DuctNode node)>();
                    DuctNode f = start;
                    DuctEdge real = start.Edges[0];
                    DuctSize size = _g[real].Size;
                    while (true)
                    {
                        done.Add(real);
                        DuctNode o = real.Other(f);
                        // Inserting at the front leaves chain[0] as the piece farthest from the
                        // outlet.
                        chain.Insert(0, (_g[real], o));
                        List<DuctEdge> onward = o.Edges.Where(_g.ContainsKey).ToList();
                        if (o.Edges.Count != 2 || onward.Count != 2) { break; }
                        DuctEdge r2 = onward[0] == real ? onward[1] : onward[0];
                        // The walk stops at a size change, at a piece already used, or after 50
                        // pieces.
                        if (!_g[r2].Size.Equals(size) || done.Contains(r2) || chain.Count >= 50) { break; }
                        f = o; real = r2;
                    }
                    DuctNode end = chain[0].node;
                    // Flex is used only for a round runout on a system that allows it; a runout whose far end
                    // meets three or more drawn center lines comes off a main.
                    DuctSystem sys = DuctOutlets.SystemOf(start.Edges[0].Layer);
                    bool flexOk = !_input.NoFlex && _input.Fittings.Flex(sys) && size.Round;
                    bool onTheMain = end.Edges.Count(_g.ContainsKey) >= 3;
                    var ro = new Runout(start, ao.Value, chain, end,
                            onTheMain, flexOk, sys);
                    _runouts.Add(ro);
                    if (flexOk)
                    {
                        int segments = 1;
                        if (SplitLongFlex(ro) is ValueTuple<int, double> s) { ro.HardSeg = s.Item1; ro.HardS = s.Item2; segments = s.Item1 + 1; }
                        // The piece nearest the far end, or every piece up to the split, stays
                        // hard; the rest become flex.
                        for (int i = segments; i < chain.Count; i++) { _flexOnly.Add(chain[i].g.E); _flexNodes.Add(chain[i].node); }
                    }
                }
            }



            /// <summary>If a flex runout is longer than the longest flex piece allowed, the piece of the runout where the hard duct ends and the distance along that piece; null when the runout needs no split or no split fits.</summary>
            private (int seg, double s)? SplitLongFlex(Runout ro)
            {
                double max = _input.Fittings.LongestFlexFt * _upf;
                if (max <= 0) { return null; }
                int n = ro.Chain.Count;
                double w = ro.Chain[0].E.W;
                Geom g0 = ro.Chain[n - 1].E;
                Vec outward = Out(g0, ro.Chain[n - 1].From);
                double hook = Entry(ro.Chain[n - 1].From.At, outward, g0.Len, ro.Outlet);
                var segLen = new double[n];
                // The outlet-end piece counts only up to where it enters the outlet.
                for (int i = 0; i < n; i++) { segLen[i] = i + 1 < n ? (ro.Chain[i + 1].From.At - ro.Chain[i].From.At).Length : hook; }
                double turnHalf = ro.Start.Edges.Where(e => _g.ContainsKey(e)).Select(e => _g[e].W).DefaultIfEmpty(0).Max() / 2;
                // A takeoff keeps half the main's width, then the larger of 2w and 1 ft, then w,
                // as hard duct before flex may start.
                double startMin = ro.Takeoff ? turnHalf + Math.Max(2 * w, 1 * _upf) + w : w;
                double elbowLen = (Math.Max(_input.Fittings.InnerRadius, 0.5) + 0.5) * w + 0.25 * _upf;
                if (Enumerable.Sum(segLen) - startMin <= max + 1e-6) { return null; }
                double need = max;
                int i2 = n - 1;
                double mid = 0;
                // Flex is measured back from the outlet; mid is the hard length left in the piece
                // where the allowance runs out.
                for (; i2 >= 0; i2--) { if (need <= segLen[i2]) { mid = segLen[i2] - need; break; } need -= segLen[i2]; }
                if (i2 < 0) { return null; }
                // When that piece would hold too much hard duct, the split moves one piece toward
                // the outlet, at its least hard length.
                if (mid > MaxHardS(ro, segLen, startMin, elbowLen, i2) && i2 + 1 < n)
                {
                    i2++;
                    mid = MinHardS(ro, segLen, startMin, elbowLen, i2);
                }
                mid = Math.Max(mid, MinHardS(ro, segLen, startMin, elbowLen, i2));
                if (mid > MaxHardS(ro, segLen, startMin, elbowLen, i2)) { return null; }
                double s = segLen[i2] - mid;    // what is left of the last hard piece
                for (int i = i2 + 1; i < n; i++) { s += segLen[i]; }
                // Flex under 1 ft is not worth a split.
                if (s < 1 * _upf) { return null; }
                return (i2, mid);
            }

            /// <summary>True for any layer that is not supply, and for a supply layer whose words name outside or fresh air.</summary>
            private static bool FlowsToUnit(string layer)
            {
                if (DuctOutlets.SystemOf(layer) != DuctSystem.Supply) { return true; }
                return DuctLayers.Words(layer).Any(x => x == "OA" || x == "OSA" || x == "OUTSIDE" || x == "FRESH");
            }

            /// <summary>The system word a note names a unit's ducts with.</summary>
            private static string SystemWord(string layer) => DuctText.SystemWord(layer);
        }
    }
}
