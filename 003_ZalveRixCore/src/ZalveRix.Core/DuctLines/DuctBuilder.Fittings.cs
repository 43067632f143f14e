using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;
using ZalveRix.Core.PlumbingIso;

namespace ZalveRix.Core.DuctLines
{
    public static partial class DuctBuilder
    {
        private sealed partial class Drawer
        {
            private void Labels()
            {
                var pieces = new Dictionary<DuctEdge, DuctLabelPlacer.Piece>();
                foreach (Geom g in _g.Values)
                {
                    // w1 is the deeper of the tail's two trims, and w2 is the length less the
                    // deeper head trim. For example, Len 120 with tail trims (10, 14) and head
                    // trims (6, 8) gives a label room of 14 to 112.
                    double w1 = Math.Max(g.Trim[0, 0], g.Trim[0, 1]);
                    double w2 = g.Len - Math.Max(g.Trim[1, 0], g.Trim[1, 1]);
                    pieces[g.E] = new DuctLabelPlacer.Piece(g.Size, g.A, g.Dir, g.Len, g.W, w1, w2);
                }

                // Edges that were not drawn, or whose sources were not all drawn, are passed on by their end points.
                var sources = _plan.Graph.Edges.Where(e => !_g.ContainsKey(e) || e.Sources.Count == 0 || !e.Sources.All(i => _r.DrawnSources.Contains(i))).Select(e => (e.A.At, e.B.At)).ToList();

                // Each forced neck gets a label piece of its own, on a stand-in edge with negative ids.
                var necks = new List<(DuctEdge E, DuctLabelPlacer.Piece P)>();
                int id = -1;
                foreach (var (g, node, cut, x0, wide) in _necks)
                {
                    Vec o = Out(g, node);
                    Vec a = node.At + o * cut;
                    // A cut at or past x0 would give a length of zero or less, so 1e-6 keeps the
                    // piece a valid length.
                    double len = Math.Max(x0 - cut, 1e-6);

                    var na = new DuctNode(id--, a, node.System);
                    var nb = new DuctNode(id--, a + o * len, node.System);
                    var e = new DuctEdge(id--, na, nb, g.E.Layer);
                    necks.Add((e, new DuctLabelPlacer.Piece(wide, a, o, len, wide.WidthUnits(_upf), 0, len)));
                }

                DuctLabelPlacer.Place(_input, _plan, _r, pieces, sources, Problem, necks);
            }

            /// <summary>True when g's end n is its tail.</summary>
            private static bool AtA(Geom g, DuctNode n) => ReferenceEquals(g.E.A, n);
            /// <summary>A piece's direction from n, whichever end n is.</summary>
            private static Vec Out(Geom g, DuctNode n) => AtA(g, n) ? g.Dir : g.Dir * -1;

            /// <summary>A point x along g from n, w/2 off its axis on side so (+1 or -1).</summary>
            private static Vec Point(Geom g, DuctNode n, int so, double x, double w)
            {
                Vec o = Out(g, n);
                return n.At + o * x + o.Perp * (so * w / 2);
            }

            /// <summary>Draws one straight duct line on the given layer, skipping lines of no length.</summary>
            private void Line(Vec a, Vec b, string layer)
            {
                if ((b - a).Length <= 1e-9)
                {
                    return;
                }

                _r.Lines.Add(new DuctLine(a, b, layer));
            }

            /// <summary>Records a problem with the point it happens at, in feet.</summary>
            private void Problem(string text, Vec at)
            {
                // The position is shown in feet with invariant formatting, so the decimal mark is
                // a dot in every locale.
                _r.Problems.Add(text + " at " + (at.X / _upf).ToString("0.#", CultureInfo.InvariantCulture) + ", " + (at.Y / _upf).ToString("0.#", CultureInfo.InvariantCulture) + " ft");
                // Any trailing full stops are replaced by exactly one.
                _r.ProblemPlaces.Add((text.TrimEnd('.') + ".", at));
            }

            /// <summary>The flat end across g at node n.</summary>
            private void Cap(Geom g, DuctNode n) => Line(Point(g, n, 1, 0, g.W), Point(g, n, -1, 0, g.W), g.E.Layer);

            /// <summary>Two ducts at a node: a transition where they run straight on, else an elbow.</summary>
            private void Two(Geom a, Geom b, DuctNode n)
            {
                Vec oa = Out(a, n), ob = Out(b, n);
                // Both directions point away from the node, so a straight run has a dot product
                // near -1. cos 5° ≈ 0.9962.
                bool straight = oa.Dot(ob) <= -Math.Cos(5 * Math.PI / 180); // within five degrees of a straight run

                // The larger end leads.
                Geom big = a.W >= b.W ? a : b, small = ReferenceEquals(big, a) ? b : a;

                if (straight)
                {
                    if (Math.Abs(a.W - b.W) > 1e-9)
                    {
                        Taper(big, small, n, 0);
                    }

                    return; // a straight run without a size change needs no fitting
                }

                // The turn angle: 0 for a straight run, 90° for a right-angle turn. The dot
                // product is clamped to [-1, 1] because rounding can push it just past 1, and Acos
                // would then return NaN.
                double theta = Math.PI - Math.Acos(Math.Max(-1, Math.Min(1, oa.Dot(ob))));
                if (theta > 170 * Math.PI / 180)
                {
                    Cap(a, n); Cap(b, n);
                    Problem("A duct turns back on itself: no elbow drawn", n.At);
                    return;
                }

                // A round duct always turns with a radius elbow.
                if (a.Round || b.Round || _input.Fittings.Elbows == ElbowStyle.Radius)
                {
                    RadiusElbow(big, small, n, theta);
                }
                else
                {
                    SquareElbow(big, small, n);
                }
            }

            /// <summary>A taper from big's width down to small's, starting x0 along small from n, and never longer than 60% of small.</summary>
            private void Taper(Geom big, Geom small, DuctNode n, double x0)
            {
                double ang = _input.Fittings.TransitionAngle * Math.PI / 180;
                // This is the taper length for half the width change at the transition angle.
                // Going from 24 to 12 at 15°: 6 / tan 15° ≈ 22.4.
                double co = (big.W - small.W) / 2 / Math.Tan(ang);
                // Clamped at 0, so a start already past 60% of small gives a taper of no length.
                double room = Math.Max(0, small.Len * 0.6 - x0);
                if (co > room)
                {
                    co = room;
                    Problem("A transition was shortened to fit its duct", n.At);
                }

                for (int so = -1; so <= 1; so += 2)
                {
                    Line(Point(small, n, so, x0, big.W), Point(small, n, so, x0 + co, small.W), big.E.Layer);
                    SetTrim(small, n, so, x0 + co);
                    Fit(small, n, x0 + co);
                }

                // A transition that ends close to a tee at the far end of its duct is flagged.
                DuctNode far = small.E.Other(n);
                if (far.Edges.Count((DuctEdge e) => _g.ContainsKey(e)) >= 3)
                {
                    DuctEdge on = DuctGraph.StraightOn(small.E, far);
                    // These are the branches at the far node, excluding small itself and its
                    // straight-on run. DefaultIfEmpty keeps Max from throwing when there are none.
                    double widest = far.Edges.Where((DuctEdge e) => _g.ContainsKey(e) && !ReferenceEquals(e, small.E) && !ReferenceEquals(e, on)).Select((DuctEdge e) => _g[e].W).DefaultIfEmpty(0).Max();

                    // This fires when what is left of small after the taper is shorter than the
                    // widest branch plus the larger of half a foot and a quarter of big's width.
                    if (small.Len - x0 - co < widest + Math.Max(0.5 * _upf, 0.25 * big.W))
                    {
                        Check("A transition from " + _form.Write(big.Size) + " to " + _form.Write(small.Size) + " ends right at the takeoff after it: move the transition past the takeoff by hand.", far.At, DuctCheckRank.Build, null, false);
                    }
                }
            }

            /// <summary>A radius elbow: two arcs about one centre, followed by a transition when the sizes differ.</summary>
            private void RadiusElbow(Geom big, Geom small, DuctNode n, double theta)
            {
                double w = big.W;
                Vec oa = Out(big, n), ob = Out(small, n);

                // A round duct keeps at least half a width of inner radius.
                double rUsed = (big.Round || small.Round ? Math.Max(_input.Fittings.InnerRadius, 0.5) : _input.Fittings.InnerRadius) * w;
                double rc = rUsed + w / 2;
                double h = Math.Tan(theta / 2);
                double x0 = rc * h;

                bool change = Math.Abs(big.W - small.W) > 1e-9;
                // tr is the straight stretch at the big width between the bend and the taper. It
                // is zero when the size does not change.
                double tr = change ? Math.Max(0.25 * _upf, 0.1 * w) : 0; // the taper begins a quarter foot past the bend, or ten percent of the width
                double ang = _input.Fittings.TransitionAngle * Math.PI / 180;
                double co = change ? (big.W - small.W) / 2 / Math.Tan(ang) : 0;

                // The room the elbow has, leaving space for the transition.
                double away = Math.Min(ElbowRoom(big, n), ElbowRoom(small, n) - tr - co);
                // One inch of slack is allowed before the elbow is tightened.
                if (x0 > away + _upf / 12)
                {
                    if (change)
                    {
                        Check("No room for a full " + _form.Write(big.Size) + " radius elbow before the transition to " + _form.Write(small.Size) + ": the elbow was drawn tighter. Check it, or move the size change along the duct.", n.At, DuctCheckRank.Build, null, false);
                    }

                    // The elbow is shrunk to the room there is, but never below a fifth of the
                    // shorter piece. rc stays at least w/2 so the inner radius cannot go negative,
                    // and x0 is recomputed from rc, so it may end up past away.
                    x0 = Math.Max(away, Math.Min(big.Len, small.Len) * 0.2); // never less than a fifth of the shorter piece
                    rc = Math.Max(w / 2, x0 / h);
                    x0 = rc * h;
                }

                Vec bis = (oa + ob).Unit;
                // The arc centre lies on the bisector, rc / cos(theta/2) from the node. At 90°
                // that is rc·√2. The bisector is never zero here, because straight runs and turns
                // past 170° have already returned.
                Vec center = n.At + bis * (rc / Math.Cos(theta / 2));
                int s1 = Math.Sign(oa.Perp.Dot(bis)); if (s1 == 0) s1 = 1;
                int s2 = Math.Sign(ob.Perp.Dot(bis)); if (s2 == 0) s2 = 1;

                // The inner arc sits on the centre's side at rc - w/2, and the outer arc on the
                // far side at rc + w/2.
                foreach ((double offset, int a0, int a1) in new[] { (rc - w / 2, s1, s2), (rc + w / 2, -s1, -s2) })
                {
                    if (offset <= 1e-9)
                    {
                        continue; // no inner arc when the radius leaves none
                    }

                    Vec q1 = Point(big, n, a0, x0, w), q2 = Point(small, n, a1, x0, w);
                    ArcThrough(center, offset, q1, q2, big.E.Layer);
                }

                for (int so = -1; so <= 1; so += 2)
                {
                    // Only big is trimmed here. Small's sides are trimmed by Taper or by the loop
                    // below.
                    SetTrim(big, n, so, x0);
                }
                Fit(big, n, x0);
                Fit(small, n, x0);

                if (change)
                {
                    for (int so = -1; so <= 1; so += 2)
                    {
                        Line(Point(small, n, so, x0, w), Point(small, n, so, x0 + tr, w), big.E.Layer);
                    }

                    Taper(big, small, n, x0 + tr);
                }
                else
                {
                    for (int so = -1; so <= 1; so += 2)
                    {
                        SetTrim(small, n, so, x0);
                    }
                }
            }

            /// <summary>The length of g an elbow at n may take, keeping clear of a fitting at g's far end, and never less than 45% of g.</summary>
            private double ElbowRoom(Geom g, DuctNode n)
            {
                DuctNode v = g.E.Other(n);
                var others = v.Edges.Where(e => _g.ContainsKey(e) && !ReferenceEquals(e, g.E)).Select(e => _g[e]).ToList();
                double air = _upf / 12;
                double across;
                // Two or more other drawn ducts at the far end mean a tee there.
                if (others.Count >= 2)
                {
                    // A tee at the far end.
                    DuctEdge on = DuctGraph.StraightOn(g.E, v);
                    if (on != null && _g.ContainsKey(on))
                    {
                        // g runs on straight there: clear the widest branch.
                        across = others.Where(o => !ReferenceEquals(o.E, on)).Select(o => o.W / 2 + Math.Max(air, 0.15 * o.W)).DefaultIfEmpty(0).Max() + air;
                    }
                    else
                    {
                        across = others.Max(o => o.W) / 2 + Math.Max(g.W / 2, Math.Max(air, 0.15 * g.W)) + air;
                    }
                }
                else
                {
                    // With no tee at the far end, across is 55%, so the room comes out at exactly
                    // 45% of g.
                    across = 0.55 * g.Len;
                }

                return Math.Max(0.45 * g.Len, g.Len - across);
            }

            /// <summary>An arc about center from p1 to p2, the short way round.</summary>
            private void ArcThrough(Vec center, double radius, Vec p1, Vec p2, string layer)
            {
                double a0 = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
                double a1 = Math.Atan2(p2.Y - center.Y, p2.X - center.X);
                // span is normalised into [0, 2π). Above π the ends are swapped so the arc takes
                // the shorter sweep. For example, a0 = 170° and a1 = -170° give -340°, then 20°,
                // drawn from a0 to a1.
                double span = a1 - a0;
                while (span < 0)
                {
                    span += 2 * Math.PI;
                }

                if (span > Math.PI)
                {
                    _r.Arcs.Add(new DuctArc(center, radius, a1, a0, layer));
                }
                else
                {
                    _r.Arcs.Add(new DuctArc(center, radius, a0, a1, layer));
                }
            }

            /// <summary>A mitred elbow: the sheets meet on the diagonal, with turning vanes along it.</summary>
            private void SquareElbow(Geom big, Geom small, DuctNode n)
            {
                double w = big.W;
                Vec oa = Out(big, n), ob = Out(small, n);
                Vec bis = (oa + ob).Unit;
                // This theta is half the angle between the two outward directions, not the turn
                // angle used in Two. For a right-angle turn it is 45°, so d0 = (w/2)/sin 45° ≈
                // 0.707 w.
                double theta = Math.Acos(Math.Max(-1, Math.Min(1, oa.Dot(ob)))) / 2;
                double d0 = w / 2 / Math.Sin(theta); // the corner, out along the diagonal
                Vec corner = n.At + bis * d0, back = n.At - bis * d0;
                int so = Math.Sign(oa.Perp.Dot(bis)); if (so == 0) so = 1;
                int so2 = Math.Sign(ob.Perp.Dot(bis)); if (so2 == 0) so2 = 1;

                // The cut-backs are the diagonal's two ends projected onto each axis. The one at
                // back lies behind the node and so is negative.
                SetTrim(big, n, so, (corner - n.At).Dot(oa));
                Fit(big, n, (corner - n.At).Dot(oa));
                Fit(small, n, Math.Max(0, (corner - n.At).Dot(ob)));
                SetTrim(big, n, -so, (back - n.At).Dot(oa));

                if (Math.Abs(big.W - small.W) > 1e-9)
                {
                    // A size change at a mitre: the big width carries on past the turn, then the taper starts.
                    double tz = Math.Max(0, (corner - n.At).Dot(ob));
                    Line(back, Point(small, n, -so2, tz, w), big.E.Layer);
                    Line(corner, Point(small, n, so2, tz, w), big.E.Layer);
                    Taper(big, small, n, tz);
                }
                else
                {
                    SetTrim(small, n, so2, (corner - n.At).Dot(ob));
                    SetTrim(small, n, -so2, (back - n.At).Dot(ob));
                }

                // Turning vanes along the diagonal, three to fourteen of them, spaced by the printed vane gap.
                double sweep = Math.PI - 2 * theta, mid = Math.Atan2(-bis.Y, -bis.X);
                double span = (back - corner).Length;
                double drawing = IsoLabels.DrawingHeight(VaneGapPrintedIn, IsoLabels.Scale(_input.PlotScale), _upf);
                // The vane count is floor(span / gap - 0.5), clamped to 3..14. Span 30 with a
                // drawn gap of 4 gives 7 vanes spaced 30 / 7.5 = 4 apart. The 1e-9 floor avoids
                // dividing by zero.
                int n0 = Math.Max(3, Math.Min(14, (int)Math.Floor(span / Math.Max(drawing, 1e-9) - 0.5)));
                double d = span / (n0 + 0.5);
                double r0 = IsoLabels.DrawingHeight(VaneMinRadiusPrintedIn, IsoLabels.Scale(_input.PlotScale), _upf);
                // The vane radius never exceeds the spacing. The first centre sits 1.05 r in from
                // the corner, and the last sits r short of the far end at chord.
                double r = Math.Min(d, Math.Max(VaneRadiusShare * span, r0)), D = 1.05 * r, chord = span - D;
                for (int i = 0; i < n0; i++)
                {
                    Vec o = corner + (back - corner).Unit * (D + (chord - D) * i / Math.Max(1, n0 - 1)) + bis * r;
                    _r.Vanes.Add(new DuctArc(o, r, mid - sweep / 2, mid + sweep / 2, big.E.Layer));
                }
            }

            /// <summary>Records where side so of g's end at n is cut back to.</summary>
            private static void SetTrim(Geom g, DuctNode n, int so, double x) => g.Trim[AtA(g, n) ? 0 : 1, so < 0 ? 0 : 1] = x;

            /// <summary>Three or more ducts at the node: the main runs through, every other duct is a branch cut into its side.</summary>
            private void Tee(List<Geom> list, DuctNode n)
            {
                // The main is the pair the node records; failing that, the two ducts nearest to running straight on, within ten degrees.
                (DuctEdge ma, DuctEdge mb) = n.Main ?? (null, null);
                // n.Main may name edges that are not drawn here, in which case the angle search
                // below picks the main.
                Geom m1 = ma == null ? null : list.FirstOrDefault(g => ReferenceEquals(g.E, ma)), m2 = mb == null ? null : list.FirstOrDefault(g => ReferenceEquals(g.E, mb));
                if (m1 == null || m2 == null)
                {
                    // best starts at -cos 10°, so only pairs within ten degrees of straight
                    // qualify. Because of <=, the later of two equally straight pairs wins.
                    double best = -Math.Cos(10 * Math.PI / 180);
                    for (int i = 0; i < list.Count; i++)
                    {
                        for (int j = i + 1; j < list.Count; j++)
                        {
                            double c = Out(list[i], n).Dot(Out(list[j], n));
                            if (c <= best)
                            {
                                best = c;
                                m1 = list[i];
                                m2 = list[j];
                            }
                        }
                    }
                }

                if (m1 == null || m2 == null)
                {
                    foreach (Geom g in list)
                    {
                        Cap(g, n);
                    }

                    Problem(list.Count + " ducts meet with no straight main: no fitting drawn, finish it by hand", n.At);
                    return;
                }

                // g1 is the wider main leg. When the widths are equal, it is the leg whose run
                // widens further on. m1 wins a tie.
                Geom g1 = Math.Abs(m1.W - m2.W) > 1e-9 ? (m1.W > m2.W ? m1 : m2) : (Further(m1, n) >= Further(m2, n) ? m1 : m2);
                Geom g2 = ReferenceEquals(g1, m1) ? m2 : m1;
                double W = g1.W;
                Vec bm = Out(g1, n); // the main's direction, away from the node

                // The direction the air takes through the node.
                Geom up = Upstream(m1, m2, n);
                Vec flow;
                if (up == null)
                {
                    flow = bm;
                }
                else
                {
                    // When the layer flows to the unit, the air is taken to leave along the main
                    // leg other than up. Otherwise it leaves along up.
                    flow = FlowsToUnit(g1.E.Layer) ? Out(ReferenceEquals(up, m1) ? m2 : m1, n) : Out(up, n);
                }

                var cuts = new List<(int So, double InEnd, double OutEnd)>();
                foreach (Geom g in list.Where(g => !ReferenceEquals(g, m1) && !ReferenceEquals(g, m2)))
                {
                    Vec o = Out(g, n);
                    double cross = bm.Cross(o);
                    // A cross product below 0.25 means the branch is within about 14.5° of the
                    // main's line.
                    if (Math.Abs(cross) < 0.25)
                    {
                        Cap(g, n);
                        Problem("A branch leaves its main at too shallow an angle: no fitting drawn", n.At);
                        continue;
                    }

                    Vec t = bm.Perp;
                    int so = Math.Sign(t.Dot(o));
                    Vec corner = n.At + bm.Perp * (so * W / 2);

                    // Where each side of the branch meets the main's side: m along the branch, side along the main.
                    var m = new Dictionary<int, double>();
                    var side = new Dictionary<int, double>();
                    for (int s2 = -1; s2 <= 1; s2 += 2)
                    {
                        Vec pb = n.At + o.Perp * (s2 * g.W / 2);
                        (double x, double y)? meet = Meet(pb, o, corner, bm);
                        if (meet != null)
                        {
                            (m[s2], side[s2]) = meet.Value;
                        }
                    }

                    // Both sides must cross the main's side. Otherwise the branch is only capped
                    // and no takeoff is recorded.
                    if (m.Count < 2)
                    {
                        Cap(g, n);
                        continue;
                    }

                    // The 45° entry is used only on square ducts that leave the main at more than
                    // about 44° (cross > 0.7).
                    bool turns = !g.Round && !g1.Round && _input.Fittings.Branches == BranchStyle.FortyFiveEntry && Math.Abs(cross) > 0.7;
                    double iin = Math.Min(side[-1], side[1]), iout = Math.Max(side[-1], side[1]);
                    if (turns)
                    {
                        // The side facing the flow is swept ahead onto the main.
                        Vec pm = o.Perp;
                        int toward = pm.Dot(flow) > 0 ? 1 : -1;
                        int inward = flow.Dot(bm) > 0 ? 1 : -1;
                        double faceA = g.W / 2;
                        Vec lipInner = Point(g, n, toward, m[toward] + faceA, g.W), leadOutline = corner + bm * (side[toward] + inward * faceA);
                        Line(lipInner, leadOutline, g.E.Layer);
                        SetTrim(g, n, toward, m[toward] + faceA);
                        Fit(g, n, m[toward] + faceA);
                        SetTrim(g, n, -toward, m[-toward]);
                        iin = Math.Min(iin, side[toward] + inward * faceA);
                        iout = Math.Max(iout, side[toward] + inward * faceA);
                        // Per component, the first place and name are kept and the count goes up
                        // by one for each such branch.
                        if (up == null && _comp.TryGetValue(n, out int ci))
                        {
                            (Vec At, string Who, int N) op = _flowUnknown.TryGetValue(ci, out var u) ? u : (n.At, _form.Write(g1.Size) + " " + SystemWord(g1.E.Layer) + " duct", 0);
                            _flowUnknown[ci] = (op.At, op.Who, op.N + 1);
                        }
                    }
                    else if (g.Round)
                    {
                        // A round branch: a flared collar out to the tap's length, then the branch's own width (stepped square where the main is not round).
                        bool bh = g1.Round;
                        double tlen = TapLength(g.W, bh), tflare = TapFlare(g.W, bh);
                        // catch0 is where the collar ends, and across is the flared width at the
                        // main.
                        double catch0 = Math.Max(m[1], m[-1]) + tlen, across = g.W + 2 * tflare;
                        var stub = new Dictionary<int, double>();
                        for (int s2 = -1; s2 <= 1; s2 += 2)
                        {
                            Vec pb = n.At + o.Perp * (s2 * across / 2);
                            double ix = m[s2];
                            (double x, double y)? meet = Meet(pb, o, corner, bm);
                            if (meet != null)
                            {
                                (ix, stub[s2]) = meet.Value;
                            }

                            if (bh)
                            {
                                Line(Point(g, n, s2, ix, across), Point(g, n, s2, catch0, g.W), g.E.Layer);
                            }
                            else
                            {
                                Line(Point(g, n, s2, ix, across), Point(g, n, s2, catch0, across), g.E.Layer);
                                Line(Point(g, n, s2, catch0, across), Point(g, n, s2, catch0, g.W), g.E.Layer);
                            }

                            SetTrim(g, n, s2, catch0);
                            Fit(g, n, catch0);
                        }

                        // The main's opening is widened to the flare only when both flared sides
                        // met the main.
                        if (stub.Count == 2)
                        {
                            iin = Math.Min(stub[-1], stub[1]);
                            iout = Math.Max(stub[-1], stub[1]);
                        }
                    }
                    else
                    {
                        SetTrim(g, n, 1, m[1]);
                        Fit(g, n, Math.Max(m[1], m[-1]));
                        SetTrim(g, n, -1, m[-1]);
                    }
                    cuts.Add((so, iin, iout));

                    _takeoffs.Add((n, g));
                    _tapFaces.Add((n, g, g1));
                }

                // How far past the branches the main's transition starts.
                double gap = cuts.Count == 0 ? 0 : Math.Max(0.5 * _upf, 0.25 * W);
                // A main that shrinks towards the unit downstream of the branches starts its taper
                // just two inches past them.
                if (cuts.Count > 0 && up != null && ReferenceEquals(up, g2) && FlowsToUnit(g1.E.Layer) && Math.Abs(g1.W - g2.W) > 1e-9)
                {
                    gap = _upf / 6;
                }
                else if (cuts.Count > 0 && Math.Abs(g1.W - g2.W) > 1e-9)
                {
                    // At least the widest branch, but no more than the smaller main leaves after its transition.
                    double widest = list.Where(g => !ReferenceEquals(g, m1) && !ReferenceEquals(g, m2)).Select(g => g.W).DefaultIfEmpty(0).Max();
                    double ang = _input.Fittings.TransitionAngle * Math.PI / 180, co = (g1.W - g2.W) / 2 / Math.Tan(ang);
                    // through is how far the openings reach back past the node along the smaller
                    // main. reserve is what is left of 60% of g2 after the taper and those
                    // openings.
                    double through = Math.Max(0, -cuts.Min(c => c.InEnd)), reserve = g2.Len * 0.6 - co - through;
                    // The gap never drops below the default of half a foot or a quarter of W.
                    gap = Math.Max(gap, Math.Min(widest, reserve));
                }

                double through2 = cuts.Count == 0 ? 0 : Math.Max(0, -cuts.Min(c => c.InEnd));
                double th = through2 + gap;
                if (Math.Abs(g1.W - g2.W) > 1e-9)
                {
                    // The smaller main's sides run at the big width up to the transition, open where a branch on that side cuts in.
                    for (int s2 = -1; s2 <= 1; s2 += 2)
                    {
                        // g2 points the other way from g1, so the main's side s2 is side -s2 in
                        // g2's own frame.
                        Vec ctr = Point(g2, n, -s2, 0, W), og = Point(g2, n, -s2, th, W);
                        // Branch openings lie at negative positions along the main. Negating them
                        // turns them into distances along g2, and intervals left empty are
                        // dropped.
                        List<(double A, double B)> wide = cuts.Where(o => o.So == s2).Select(o => (A: Math.Max(0, -o.OutEnd), B: Math.Max(0, -o.InEnd)))
                            .Where(c => c.B > c.A).ToList();
                        DrawCut(ctr, og, th, wide, g1.E.Layer);
                    }

                    Taper(g1, g2, n, th);
                }

                // Each branch opens the main's side it meets: past the node on the big main, before it on the other.
                foreach (var cut in cuts)
                {
                    if (cut.OutEnd > 0)
                    {
                        Gap(g1, n, cut.So, Math.Max(0, cut.InEnd), cut.OutEnd);
                        Fit(g1, n, cut.OutEnd);
                    }

                    if (cut.InEnd < 0)
                    {
                        // When the sizes differ, g2's sides were already drawn by DrawCut with
                        // these openings left out, so only an equal-size main needs the gap here.
                        if (Math.Abs(g1.W - g2.W) <= 1e-9)
                        {
                            Gap(g2, n, -cut.So, Math.Max(0, -cut.OutEnd), -cut.InEnd);
                        }

                        Fit(g2, n, -cut.InEnd);
                    }
                }
            }

            /// <summary>The width the run through g, away from n, next changes to, or g's own width when it does not change.</summary>
            private double Further(Geom g, DuctNode n)
            {
                DuctEdge prev = g.E; DuctNode v = n;
                double w = _plan.Sizes[prev].Width;
                // The 200-step limit stops the walk on a loop in the graph.
                for (int i = 0; i < 200; i++)
                {
                    v = prev.Other(v);
                    // The walk continues through a plain two-duct node, takes the straight-on edge
                    // at a tee, and stops at a dead end.
                    DuctEdge nx = v.Edges.Count == 2 ? (ReferenceEquals(v.Edges[0], prev) ? v.Edges[1] : v.Edges[0])
                        : v.Edges.Count >= 3 ? DuctGraph.StraightOn(prev, v) : null;
                    if (nx == null || !_plan.Sizes.TryGetValue(nx, out DuctSize ns))
                    {
                        return w;
                    }

                    if (Math.Abs(ns.Width - w) > 1e-9)
                    {
                        return ns.Width;
                    }

                    prev = nx;
                }

                return w;
            }

            /// <summary>Draws the line from a, len long towards b, except where the cuts (distances from a) interrupt it.</summary>
            private void DrawCut(Vec a, Vec b, double len, List<(double A, double B)> cuts, string layer)
            {
                if (len <= 1e-9)
                {
                    return;
                }

                Vec o = (b - a).Unit;

                foreach ((double q1, double q2) in Subtract(0, len, cuts))
                {
                    Line(a + o * q1, a + o * q2, layer);
                }
            }

            /// <summary>Where the lines from o1 along d1 and from o2 along d2 cross, as the distance along each, or null when they are parallel.</summary>
            private static (double x, double y)? Meet(Vec o1, Vec d1, Vec o2, Vec d2)
            {
                double det = d1.Cross(d2);
                // Directions closer than 1e-12 to parallel have no usable crossing.
                if (Math.Abs(det) < 1e-12)
                {
                    return null;
                }

                // This is Cramer's rule. x is measured in lengths of d1 and y in lengths of d2,
                // which are distances when those are unit vectors.
                double x = (o2 - o1).Cross(d2) / det, y = (o2 - o1).Cross(d1) / det;
                return (x, y);
            }
        }
    }
}
