/*
 * Draws the duct from each branch runout to the outlet it feeds and records the connection,
 * dampers, flex and messages in the shared result `_r`. Runouts makes two passes over `_runouts`:
 * the first collects the round sizes already used per outlet kind, and the second reads them when
 * a rectangular runout meets a ceiling diffuser and needs a round collar and neck. The helpers
 * below handle the geometry: Entry finds where a runout meets its outlet box, Neck and Flex draw
 * round duct and flex, Rounded and At smooth and walk the flex path, and Damper places blades.
 * After the runouts, grouped notes and checks compare outlets of the same kind. Tags reads the
 * lines and polylines drawn so far, so it only sees what has been added to `_r` before it is
 * called.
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
            private void Runouts()
            {
                // First pass: for each outlet key, the widths of runouts whose last segment is
                // round; NeckSize later takes the most common of these so like outlets get like
                // necks.
                var groups = new Dictionary<string, List<double>>(StringComparer.Ordinal);
                foreach (var r in _runouts)
                {
                    // Only the final segment counts, because that is the piece that reaches the
                    // outlet.
                    var last = r.Chain[r.Chain.Count - 1].E;
                    if (!last.Round) continue;
                    var k = OutletKey(r.Outlet);
                    List<double> l;
                    if (!groups.TryGetValue(k, out l)) groups[k] = l = new List<double>();
                    l.Add(last.Size.Width);
                }

                // Per outlet key, the collar details: how many outlets got one, plus the size,
                // reason and position taken from the first such outlet.
                var capped = new Dictionary<string, (int Count, double Round, string Why, Vec At)>(StringComparer.Ordinal);
                var deeper = new Dictionary<string, int>(StringComparer.Ordinal);
                var shortNecks = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var r in _runouts)
                {
                    var first = r.Chain[0];
                    var g0 = first.E;
                    // capT0 is how far the first segment is already cut back at its start, the
                    // larger of the two side trims, and never below 0.
                    double w0 = g0.W, capT0 = Math.Max(Math.Max(TrimAt(g0, first.From, 1), TrimAt(g0, first.From, -1)), 0);

                    var last = r.Chain[r.Chain.Count - 1];
                    var g = last.E;
                    var outDir = Out(g, last.From);
                    // entry is the distance along the last segment, from its start node, to where
                    // it first enters the outlet's box, or the whole length if it misses.
                    var entry = Entry(last.From.At, outDir, g.Len, r.Outlet);

                    // A ceiling diffuser fed by rectangular supply duct gets a round collar and neck sized for its air.
                    if (r.System == DuctSystem.Supply && !g.Round && DuctOutlets.IsCeilingDiffuser(r.Outlet))
                    {
                        List<double> alike;
                        var neck = NeckSize(r.Outlet, groups.TryGetValue(OutletKey(r.Outlet), out alike) ? alike : null);
                        double round = neck.Size;
                        // A collar cannot be wider than the rectangular duct it is cut from, so a
                        // 10 in mode on an 8 in wide duct gives 8 in.
                        round = Math.Min(round, g.Size.Width);
                        // round is in inches; dividing by 12 and scaling by `_upf`, the drawing
                        // length of one foot, turns it into drawing length.
                        double dAir = round / 12.0 * _upf;
                        double s0 = Math.Max(Math.Max(TrimAt(g, last.From, 1), TrimAt(g, last.From, -1)), 0);
                        // A one-segment takeoff also reserves room for the branch joint at its
                        // start, so it holds back more than a runout reached through several
                        // segments.
                        double adjust = r.Chain.Count == 1 && r.Takeoff
                            ? Math.Max(g.W, _upf) + Math.Max(w0, 0.5 * _upf)
                            : Math.Max(g.W * 0.5, 0.5 * _upf);
                        // cap is the length left for the round neck, at most 4 ft. For example,
                        // with `_upf` = 12, entry 60, s0 0 and adjust 6, cap = min(48, 54) = 48.
                        double cap = Math.Min(4 * _upf, entry - s0 - adjust);
                        // Without room for a collar the rectangular duct runs onto the outlet and a check is raised.
                        if (cap >= Math.Max(1.5 * dAir, _upf))
                        {
                            // x is where the rectangular duct is cut; from x to entry the neck is
                            // round.
                            double x = entry - cap;
                            bool damperedHere = false;

                            // A takeoff away from the end of the main gets a balancing damper on its runout.
                            bool mainEnd = MainEnd(r);
                            if (r.Takeoff && !mainEnd)
                            {
                                // Room for the damper: on a single segment it runs only up to the
                                // cut at x, otherwise it is the whole first segment, minus what is
                                // already trimmed at its start.
                                double room = (r.Chain.Count == 1 ? x : g0.Len) - capT0;
                                if (room > w0 * 0.5)
                                {
                                    RunoutDamper(g0, first.From, capT0 + Math.Min(Math.Max(w0, 0.5 * _upf), room * 0.4));
                                    damperedHere = true;
                                }
                            }

                            // needFlex is whether flex is wanted; Neck may clear flex when the
                            // neck is too short, and that difference marks a short neck.
                            bool needFlex = !_input.NoFlex && _input.Fittings.Flex(DuctSystem.Supply);
                            bool flex = needFlex;
                            double wall = Neck(g, last.From, x, entry, dAir, ref flex, r.Outlet, mainEnd);
                            // Each neck drawn is recorded with its segment, start node, cut and
                            // entry distances and round size.
                            _necks.Add((g, last.From, x, entry, DuctSize.RoundOf(round)));
                            // At the end of the main the damper sits in the neck (see Neck).
                            if (mainEnd) damperedHere = true;
                            _r.Connected.Add(new DuctOutletLink(r.Outlet, DuctOutlets.Tag(_input, r.Outlet), r.System, flex, wall,
                                damperedHere, last.From.At + outDir * entry) { ShortNeck = needFlex && !flex });
                            // Counts, per outlet key, the necks that wanted flex but became hard
                            // duct, for the wording of the note below.
                            if (needFlex && !flex) shortNecks[OutletKey(r.Outlet)] = shortNecks.TryGetValue(OutletKey(r.Outlet), out var nd) ? nd + 1 : 1;

                            (int Count, double Round, string Why, Vec At) prev;
                            (int Count, double Round, string Why, Vec At) c = capped.TryGetValue(OutletKey(r.Outlet), out prev) ? prev : (0, round, neck.Why, last.From.At + outDir * entry);
                            capped[OutletKey(r.Outlet)] = (c.Count + 1, c.Round, c.Why, c.At);
                            // The 1e-6 tolerance keeps a collar equal to the duct depth from
                            // counting as deeper.
                            if (round > g.Size.Depth + 1e-6)
                            {
                                // A collar deeper than the duct needs a rectangular-to-round transition; counted for the note below.
                                int cnt;
                                deeper[OutletKey(r.Outlet)] = (deeper.TryGetValue(OutletKey(r.Outlet), out cnt) ? cnt : 0) + 1;
                            }
                            // A drawn collar finishes this runout; the plain handling below is
                            // only for runouts without one.
                            continue;
                        }
                        // No collar fits, so the code falls through and draws this runout the
                        // ordinary way.
                        Check("No room for a round neck to the " + Named(r.Outlet) + ": the rectangular duct runs onto its face. Fix it by hand.",
                            last.From.At + outDir * entry, DuctCheckRank.Build);
                    }

                    // lo is the usable length of the first segment, up to the outlet for a single
                    // segment, past the trim at its start.
                    double lo = (r.Chain.Count == 1 ? entry : g0.Len) - capT0;
                    // Flex from the first segment: the hard duct stops at HardS.
                    if (r.Flex && r.HardSeg == 0) lo = Math.Min(lo, r.HardS - capT0);

                    bool damper = false;
                    bool mainEnd2 = MainEnd(r);
                    // Only an outlet whose word is exactly "diffuser" at the end of the main gets
                    // a damper in its own collar; other outlets there are recorded as main-end
                    // grilles.
                    bool insideWalls = mainEnd2 && DuctOutlets.Word(r.Outlet).Equals("diffuser", StringComparison.Ordinal);
                    // gS, fromS, capT and entryS describe the stretch of hard duct that holds a
                    // collar damper; the flex branches below move it to the hard part of the run.
                    var gS = g;
                    var fromS = last.From;
                    double capT = Math.Max(Math.Max(TrimAt(g, last.From, 1), TrimAt(g, last.From, -1)), 0);
                    double entryS = entry;
                    if (mainEnd2 && !insideWalls) _r.MainEndGrilles.Add(last.From.At + outDir * entry);
                    if (r.Takeoff && !mainEnd2 && lo > w0 * 0.5)
                    {
                        // A balancing damper on a takeoff away from the end of the main.
                        RunoutDamper(g0, first.From, capT0 + Math.Min(Math.Max(w0, 0.5 * _upf), lo * 0.4));
                        damper = true;
                    }

                    double flexLength = 0;
                    bool collarFlex = false;

                    // HardSeg below 0 means the flex starts at the takeoff and is handled in the
                    // next branch.
                    if (r.Flex && r.HardSeg >= 0)
                    {
                        // Hard duct up to HardS on the hard segment, flex from there to the outlet.
                        var hard = r.Chain[r.HardSeg];
                        var hg = hard.E;
                        var hfrom = hard.From;
                        gS = hg;
                        fromS = hfrom;
                        capT = Math.Max(Math.Max(TrimAt(hg, hfrom, 1), TrimAt(hg, hfrom, -1)), 0);
                        entryS = r.HardS;
                        // Both sides of the hard segment are cut back from its far end so that
                        // only HardS of it remains.
                        for (int s = -1; s <= 1; s += 2) SetTrim(hg, hg.E.Other(hfrom), s, hg.Len - r.HardS);
                        // The flex path starts where the hard duct stops, passes through each
                        // later node and ends where the duct meets the outlet.
                        var path = new List<Vec> { hfrom.At + Out(hg, hfrom) * r.HardS };
                        for (int j = r.HardSeg + 1; j < r.Chain.Count; j++) path.Add(r.Chain[j].From.At);
                        path.Add(last.From.At + outDir * entry);
                        flexLength = Flex(path, w0, g0.E.Layer);
                    }
                    else if (r.Flex)
                    {
                        // Flex from just past the takeoff to the outlet.
                        double leave = r.Takeoff ? capT0 + Math.Min(Math.Max(2 * w0, _upf), lo * 0.6) : capT0;
                        var path = new List<Vec> { first.From.At + Out(g0, first.From) * leave };
                        for (int j = 1; j < r.Chain.Count; j++) path.Add(r.Chain[j].From.At);
                        path.Add(last.From.At + outDir * entry);
                        // The short-leg test only applies to a single segment; a run through
                        // several segments keeps its flex however short.
                        if (Length(path) < Math.Max(w0, 2 * _upf) && r.Chain.Count == 1)
                        {
                            // A single leg shorter than two feet stays hard duct.
                            r.Flex = false;
                            // collarFlex marks the link as a short neck, which keeps it out of the
                            // consistency check at the end.
                            collarFlex = true;
                        }
                        else
                        {
                            // The first segment is trimmed from its far end so the hard duct ends
                            // at leave, where the flex takes over.
                            for (int s = -1; s <= 1; s += 2) SetTrim(g0, first.From == g0.E.A ? g0.E.B : g0.E.A, s, g0.Len - leave);
                            flexLength = Flex(path, w0, g0.E.Layer);
                            gS = g0;
                            fromS = first.From;
                            capT = capT0;
                            entryS = leave;
                        }
                    }

                    if (!r.Flex)
                    {
                        // Hard duct ending at the outlet: the last segment is cut back to end at
                        // entry.
                        double trim = g.Len - entry;
                        if (r.System == DuctSystem.Supply && g.Round)
                        {
                            // Round supply: the drop lands at the outlet's centre, or at the entry if that is further.
                            double landAt = Math.Max((r.Outlet.Center - last.From.At).Dot(outDir), Math.Min(entry, g.Len));
                            trim = g.Len - landAt;
                            NeckDrop(last.From.At + outDir * landAt, outDir, g.W / 2, g.E.Layer);
                        }
                        else
                        {
                            // A rectangular or return duct ends open at the outlet; the two
                            // corners of its mouth are recorded.
                            _r.OpenMouths.Add((Point(g, r.End, 1, trim, g.W), Point(g, r.End, -1, trim, g.W)));
                        }
                        for (int s = -1; s <= 1; s += 2) SetTrim(g, r.End, s, trim);
                        // entryS becomes where the hard duct now ends, for the collar damper
                        // below.
                        entryS = Math.Min(g.Len - trim, entry);
                    }

                    if (insideWalls)
                    {
                        // gap is the hard length between the start trim and the end of the duct;
                        // the damper needs more than half the duct width.
                        double gap = entryS - capT;
                        if (gap > gS.W * 0.5)
                        {
                            // The damper sits back from the end by the duct width (at least half a
                            // foot), but never more than 40% of the gap.
                            Damper(gS, fromS, entryS - Math.Min(Math.Max(gS.W, 0.5 * _upf), gap * 0.4), gS.W);
                            _r.MainEndDampers.Add(last.From.At + outDir * entry);
                            damper = true;
                        }
                        else Check("No room for a volume damper in the collar of the " + Named(r.Outlet) + " at the end of the main: add it by hand.",
                            last.From.At + outDir * entry, DuctCheckRank.Build);
                    }

                    _r.Connected.Add(new DuctOutletLink(r.Outlet, DuctOutlets.Tag(_input, r.Outlet), r.System, r.Flex, flexLength, damper,
                        last.From.At + outDir * entry) { ShortNeck = collarFlex });
                }

                foreach (var k in capped)
                {
                    var (n, a, why, at) = k.Value;
                    // The part after the '|' in the key is the readable tag and word, the same
                    // text Named gives.
                    string word = k.Key.Split('|')[1];
                    string align = _form.Write(DuctSize.RoundOf(a));
                    string many = n == 1 ? "The " + word + " at the end of a rectangular duct gets" : n + " " + word + "s at the end of a rectangular duct get";
                    // below counts the outlets of this kind whose collar is deeper than the duct.
                    int below = deeper.TryGetValue(k.Key, out var nb) ? nb : 0;
                    string joint = below == 0 ? string.Empty
                        : " On " + (below == n ? (n == 1 ? "it" : "all " + n) : below + " of them")
                          + " the round collar is deeper than the duct, so the shop will need a rectangular-to-round transition there.";
                    bool threshold = !_input.NoFlex && _input.Fittings.Flex(DuctSystem.Supply);
                    int thinNecks = shortNecks.TryGetValue(k.Key, out var sn) ? sn : 0;
                    // The wording depends on whether flex is in use and on how many necks of this
                    // kind fell back to hard duct.
                    string neckKind = !threshold ? " round neck, "
                        : thinNecks == 0 ? " round collar and flex, "
                        : thinNecks == n ? " round collar running on as hard round duct into the neck (flex there would be under 2 ft), "
                        : " round collar (" + (n - thinNecks) + " with flex, " + thinNecks + " running on as hard round duct into the neck, where flex would be under 2 ft), ";
                    // Only a size copied from like round runouts with no transition needed becomes
                    // a plain note; a size from CFM or the fallback guess, or one needing a
                    // transition, is raised as a check.
                    if (below == 0 && groups.ContainsKey(k.Key))
                        _r.Notes.Add((many + " " + DuctText.AnA(align).ToLowerInvariant() + " " + align + neckKind + why + ".", at));
                    else
                        Check(many + " " + DuctText.AnA(align).ToLowerInvariant() + " " + align + neckKind + why + ". Check the size." + joint,
                            at, DuctCheckRank.Build);
                }

                // Outlets of one kind should all be connected alike, short necks aside.
                foreach (var g in _r.Connected.Where(c => !c.ShortNeck).GroupBy(c => OutletKey(c.Outlet)).Where(
                    g => g.Select(c => c.Flex).Distinct().Count() > 1))
                {
                    // Each flagged group has both flex and hard links, so a hard one exists; only
                    // the first is marked.
                    var odd = g.First(c => !c.Flex);
                    Check("The " + g.Key.Split('|')[1] + "s are not all connected the same way: this one is hard duct, the others flex. Check it.",
                        odd.End, DuctCheckRank.Build);
                }
            }

            /// <summary>
            /// The key joins the upper-cased block name and the tag, then a '|', then the readable
            /// tag and word, so it separates outlets by block and tag and carries the name used in
            /// messages.
            /// </summary>
            private string OutletKey(DuctBlock b)
            {
                string tag = DuctOutlets.Tag(_input, b);
                return b.Name.ToUpperInvariant() + " " + tag + "|" + (tag.Length > 0 ? tag + " " : string.Empty) + DuctOutlets.Word(b);
            }

            private string Named(DuctBlock b)
            {
                string tag = DuctOutlets.Tag(_input, b);
                return (tag.Length > 0 ? tag + " " : string.Empty) + DuctOutlets.Word(b);
            }

            /// <summary>
            /// Picks the round neck size in inches and the reason shown in notes: the most common
            /// size among like round runouts, else a size from the outlet's CFM, else 8 in.
            /// </summary>
            private (double Size, string Why) NeckSize(DuctBlock outlet, List<double> alikeRound)
            {
                if (alikeRound != null && alikeRound.Count > 0)
                {
                    // Ties between equally common sizes go to the smallest.
                    double size = alikeRound.GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
                    string bit = DuctOutlets.Tag(_input, outlet);
                    return (size, "the same size as the round runouts to the other " + (bit.Length > 0 ? bit + " " : string.Empty) + DuctOutlets.Word(outlet) + "s");
                }
                double? cfm = DuctOutlets.Cfm(_input, outlet);
                if (cfm.HasValue && cfm.Value > 0)
                {
                    // Round duct at roughly 700 fpm: q[CFM] = 700 x pi/4 x (D in inches/12)^2
                    double d = Math.Sqrt(4 * (cfm.Value / 700.0) / Math.PI) * 12;
                    // Sizes are rounded to even inches with a 6 in minimum: 7.24 / 2 = 3.62 rounds
                    // to 4, giving 8 in. Math.Round sends halves to the even number.
                    return (Math.Max(6, 2 * Math.Round(d / 2)), "sized for its " + cfm.Value.ToString("0", CultureInfo.InvariantCulture) + " CFM at about 700 feet per minute");
                }
                return (8, "a guess, because no CFM or alike " + DuctOutlets.Word(outlet) + " was found");
            }

            /// <summary>
            /// Cuts the rectangular runout back at capS and draws a round neck to the outlet: a collar and flex where
            /// flex is wanted and long enough, else hard round duct ending in a neck drop. With a damper, a volume
            /// damper goes in the neck. Returns the length of the flex.
            /// </summary>
            private double Neck(Geom gl, DuctNode from, double capS, double entry, double d, ref bool flex, DuctBlock outlet, bool damper = false)
            {
                // capS is the cut along the segment from from; d is the round diameter in drawing
                // length.
                var layer = gl.E.Layer;
                var tip = gl.E.Other(from);
                // Flex is dropped when, after the collar, less than 2 ft would be left for it; the
                // caller reads this back through the ref.
                if (flex && entry - capS - CollarLength(d, entry - capS, damper) < 2 * _upf) flex = false;
                // Both sides are cut from the tip so the rectangular duct stops at capS, and a
                // line closes its end.
                for (int s = -1; s <= 1; s += 2) SetTrim(gl, tip, s, gl.Len - capS);
                Fit(gl, tip, gl.Len - capS);
                Line(Point(gl, from, 1, capS, gl.W), Point(gl, from, -1, capS, gl.W), layer);
                var outDir = Out(gl, from);
                if (damper)
                {
                    // With flex the damper sits in the middle of the collar; in hard duct it sits
                    // the diameter (at least half a foot) past the cut, but within 40% of the
                    // neck.
                    double trim = flex
                        ? CollarLength(d, entry - capS, true) * 0.5
                        : Math.Min(Math.Max(d, 0.5 * _upf), (entry - capS) * 0.4);
                    Damper(gl, from, capS + trim, d);
                    _r.MainEndDampers.Add(from.At + outDir * entry);
                }
                if (flex)
                {
                    double len = CollarLength(d, entry - capS, damper);
                    // The collar is a little wider than the flex where the duct allows, with a step down to it.
                    double hard = Math.Max(d, Math.Min(d + 2 * Math.Max(0.5 / 6 * _upf, d * 0.12), gl.W - 0.5 / 6 * _upf));
                    // A step of less than 0.5 in is not drawn; the collar then takes the flex
                    // width and its end is closed with a cross line.
                    bool ring = hard - d >= 0.5 / 6 * _upf - 1e-9;
                    if (!ring) hard = d;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        Line(Point(gl, from, s, capS, hard), Point(gl, from, s, capS + len, hard), layer);
                        if (ring) Line(Point(gl, from, s, capS + len, hard), Point(gl, from, s, capS + len, d), layer);
                    }
                    if (!ring) Line(Point(gl, from, 1, capS + len, d), Point(gl, from, -1, capS + len, d), layer);
                    // The flex runs straight from the end of the collar to the outlet.
                    var path = new List<Vec> { from.At + outDir * (capS + len), from.At + outDir * entry };
                    return Flex(path, d, layer);
                }
                // Hard round duct to the outlet, ending in a neck drop.
                double edge = Math.Max((outlet.Center - from.At).Dot(outDir), entry);
                for (int s = -1; s <= 1; s += 2) Line(Point(gl, from, s, capS, d), Point(gl, from, s, edge, d), layer);
                NeckDrop(from.At + outDir * edge, outDir, d / 2, layer);
                return 0;
            }

            /// <summary>Draws a neck drop symbol and records it</summary>
            private void NeckDrop(Vec c, Vec dir, double r, string layer)
            {
                // c is the centre, dir the duct direction and r the radius of the drop.
                CircleSymbol(c, dir, r, false, layer);
                _r.NeckDrops.Add((c, r));
            }

            /// <summary>
            /// Collar length for a neck of diameter d with room to spare: with a damper at least 8
            /// in or 0.9 d, capped at 40% of the room; otherwise at least 3 in or 0.35 d, capped by
            /// JoinToleranceFt of the room.
            /// </summary>
            private double CollarLength(double d, double room, bool damper)
            {
                return damper
                    ? Math.Min(Math.Max(8 / 12.0 * _upf, d * 0.9), room * 0.4)
                    : Math.Min(Math.Max(0.25 * _upf, d * 0.35), room * JoinToleranceFt);
            }

            /// <summary>how far along `dir` the line `from + dir*s` is inside the box (0 where from is already inside)</summary>
            private static double Entry(Vec from, Vec dir, double len, DuctBlock box)
            {
                // Slab test on x and y: lo and hi narrow to the part of the line that lies inside
                // the box on both axes.
                double lo = double.NegativeInfinity, hi = double.PositiveInfinity;
                foreach (var (p, d, min, max) in new[] { (from.X, dir.X, box.Min.X, box.Max.X), (from.Y, dir.Y, box.Min.Y, box.Max.Y) })
                {
                    // A line parallel to an axis enters only if it already lies within that axis
                    // range; otherwise it misses and the full length is returned.
                    if (Math.Abs(d) < 1e-12)
                    {
                        if (p < min || p > max) return len;
                        continue;
                    }
                    double a = (min - p) / d, b = (max - p) / d;
                    lo = Math.Max(lo, Math.Min(a, b));
                    hi = Math.Min(hi, Math.Max(a, b));
                }
                // An empty overlap, or a box wholly behind the start, counts as a miss; lo below 0
                // means from is inside, so the result is 0.
                if (lo > hi || hi < 0) return len;
                return Math.Max(0, lo);
            }

            private static double Length(List<Vec> path)
            {
                double len = 0;
                // Sums the straight legs; an empty or one-point path has length 0.
                for (int i = 0; i + 1 < path.Count; i++) len += (path[i + 1] - path[i]).Length;
                return len;
            }

            /// <summary>A balancing damper on a runout, recorded as dampered.</summary>
            private void RunoutDamper(Geom g0, DuctNode from, double x)
            {
                // A width of -1 tells Damper to use the duct width.
                Damper(g0, from, x, -1);
                // The node and edge are kept in `_dampered`.
                _dampered.Add((from, g0.E));
            }

            private bool MainEnd(Runout ro)
            {
                // Only a takeoff can be at the end of a main.
                if (!ro.Takeoff) return false;
                // It counts as the main's end only when the edge running straight on past the
                // takeoff point is one this drawer holds in `_g`.
                var edge = DuctGraph.StraightOn(ro.Chain[0].E.E, ro.Start);
                return edge != null && _g.ContainsKey(edge);
            }

            /// <summary>
            /// A volume damper across the duct at x: a blade wider than the duct, with a tab on one side
            /// for the handle.
            /// </summary>
            private void Damper(Geom g, DuctNode n, double x, double w = -1)
            {
                // A width of 0 or below means the duct's own width.
                if (w <= 0) w = g.W;
                // The blade sticks out past each side by w/4, held between 1.5 in and 4 in, and is
                // w/5 deep, held between 1 in and 3 in.
                double overhang = Math.Max(0.125 * _upf, Math.Min(w * 0.25, 4 / 12.0 * _upf)), depth = Math.Max(1 / 12.0 * _upf, Math.Min(w * 0.2, 3 / 12.0 * _upf));
                var p1 = Point(g, n, -1, x, w + 2 * overhang);
                var p2 = Point(g, n, 1, x, w + 2 * overhang);
                // The tab for the handle lies on the +1 side, 3.2 blade depths beyond the blade
                // end.
                var tab = Point(g, n, 1, x, w + 2 * overhang + (16 / 5.0) * depth);
                _r.Dampers.Add(new DuctDamper(p1, p2, tab, depth, g.E.Layer));
            }

            private double Flex(List<Vec> path, double w, string layer)
            {
                // Corners are rounded to 1.5 times the flex width. A path needs at least two
                // distinct points, or pts[1] below fails.
                var pts = Rounded(path, 1.5 * w);
                var left = new List<Vec>();
                var right = new List<Vec>();
                for (int i = 0; i < pts.Count; i++)
                {
                    // u is the direction into point i and v the direction out of it; the ends use
                    // their one neighbouring leg for both.
                    var u = i > 0 ? (pts[i] - pts[i - 1]).Unit : (pts[1] - pts[0]).Unit;
                    var v = i + 1 < pts.Count ? (pts[i + 1] - pts[i]).Unit : u;
                    var pu = u.Perp;
                    var pv = v.Perp;
                    // Offset along the bisector of the two normals so both walls keep the width through a bend.
                    var bis = (pu + pv).Unit;
                    // Dividing by the cosine keeps the walls w/2 off each leg; the 0.5 floor
                    // limits a sharp bend to twice that offset.
                    double c = Math.Max(0.5, bis.Dot(pu));
                    var o = w / 2.0;
                    left.Add(pts[i] + bis * (o / c));
                    right.Add(pts[i] - bis * (o / c));
                }
                // The two walls and the open mouth at the end, then the ribs zig-zagging along the middle.
                _r.Polylines.Add(new DuctPolyline(left, layer));
                _r.Polylines.Add(new DuctPolyline(right, layer));
                // The flex end at the outlet is recorded as an open mouth.
                _r.OpenMouths.Add((left[left.Count - 1], right[right.Count - 1]));
                double total = Length(pts);
                // Ribs alternate sides every half pitch, a pitch being half the width but at least
                // 1 in.
                double pitch = Math.Max(w / 2, 1.0 / 12 * _upf);
                var ribs = new List<Vec>();
                int side = 1;
                // The loop stops a quarter pitch before the end so no rib sits on the mouth.
                for (double s = pitch / 2; s < total - pitch / 4; s += pitch / 2, side = -side)
                {
                    var (pos, dir) = At(pts, s);
                    // Each rib point sits 0.38 of the width off the centre line, inside the walls
                    // at 0.5.
                    ribs.Add(pos + dir.Perp * (side * w * 0.38));
                }
                // A zig-zag needs at least two points, so very short flex gets no ribs.
                if (ribs.Count >= 2) _r.Polylines.Add(new DuctPolyline(ribs, layer, ribs: true));
                return total;
            }

            /// <summary>
            /// Walks the polyline to arc length s and returns that point and the leg's direction.
            /// </summary>
            private static (Vec Pos, Vec Dir) At(List<Vec> pts, double s)
            {
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var d = pts[i + 1] - pts[i];
                    double len = d.Length;
                    // Past the end of the path the last leg's end point is returned.
                    if (s <= len || i + 2 == pts.Count) return (pts[i] + d.Unit * Math.Min(s, len), d.Unit);
                    s -= len;
                }
                // Reached only with fewer than two points; the direction then defaults to +x.
                return (pts[pts.Count - 1], new Vec(1, 0));
            }

            /// <summary>The straight path with its corners rounded to a radius of r, so the coils are smooth</summary>
            private static List<Vec> Rounded(List<Vec> path, double r)
            {
                // Drops points that repeat their predecessor, since a zero-length leg has no
                // direction.
                var p = new List<Vec> { path[0] };
                foreach (var q in path.Skip(1))
                {
                    if ((q - p[p.Count - 1]).Length > 1e-6) p.Add(q);
                }
                if (p.Count < 3) return p;
                var o = new List<Vec> { p[0] };
                for (int i = 1; i + 1 < p.Count; i++)
                {
                    var u = (p[i] - p[i - 1]).Unit;
                    var v = (p[i + 1] - p[i]).Unit;
                    double th = Math.Acos(Math.Max(-1, Math.Min(1, u.Dot(v))));
                    // Corners that barely turn or fold right back are kept sharp, because their
                    // fillet would be zero or unbounded.
                    if (th < 1e-3 || th > Math.PI - 1e-3) { o.Add(p[i]); continue; }
                    // t is the tangent length, r tan(th/2), capped at 45% of the shorter leg so
                    // the fillets at the two ends of a leg cannot overlap.
                    double t = Math.Min(r * Math.Tan(th / 2), 0.45 * Math.Min((p[i] - p[i - 1]).Length, (p[i + 1] - p[i]).Length));
                    // arc is the radius that actually fits t. At a 90 degree turn with r = 12, t =
                    // 12, and legs of at least 26.7 keep arc = 12.
                    double arc = t / Math.Tan(th / 2);
                    var a = p[i] - u * t;
                    // turn is the bend's direction: counter-clockwise when the cross product is
                    // positive. The centre lies to that side of the incoming leg.
                    int turn = u.Cross(v) > 0 ? 1 : -1;
                    var ctr = a + u.Perp * (turn * arc);
                    double ang0 = Math.Atan2(a.Y - ctr.Y, a.X - ctr.X);
                    // One arc piece per 11.25 degrees, at least three.
                    int seg = Math.Max(3, (int)Math.Ceiling(th / (Math.PI / 16)));
                    for (int s = 0; s <= seg; s++)
                    {
                        double af = ang0 + turn * th * s / seg;
                        o.Add(ctr + new Vec(Math.Cos(af), Math.Sin(af)) * arc);
                    }
                }
                o.Add(p[p.Count - 1]);
                return o;
            }

            /// <summary>Records the outlet tags in the plan that a drawn duct line crosses</summary>
            private void Tags()
            {
                // Every drawn straight line and polyline leg is tested, except the rib zig-zags
                // inside flex.
                var segments = new List<(Vec, Vec)>();
                segments.AddRange(_r.Lines.Select(l => (l.A, l.B)));
                foreach (var poly in _r.Polylines.Where(p => !p.Ribs))
                {
                    for (int i = 0; i + 1 < poly.Points.Count; i++) segments.Add((poly.Points[i], poly.Points[i + 1]));
                }
                for (int i = 0; i < _input.Texts.Count; i++)
                {
                    var text = _input.Texts[i];
                    // Texts that look like tags and that a drawn segment crosses at the label
                    // height are recorded with their trimmed text and position.
                    if (DuctOutlets.LooksLikeTag(text.Text) && DuctLabelPlacer.Crossed(text, _r.LabelHeight, segments))
                        _r.TagsCrossed.Add((text.Text.Trim(), text.At));
                }
            }
        }
    }
}
