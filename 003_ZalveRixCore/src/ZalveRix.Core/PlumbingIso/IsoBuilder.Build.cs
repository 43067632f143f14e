/*
 * Builds a plumbing isometric diagram from an IsoInput and provides the plan and projection
 * geometry that the sketching steps rely on. Build resolves symbols, sketches the input, spreads
 * that one sketch, emits it, finishes the diagram, and then records riser symbols. The internal
 * helpers work on a PipeGraph: they test projected routes against fixtures and other systems,
 * choose drop points and riser lengths, shift a return pipe, snap near-straight runs, and join
 * gentle bends into one corner. Several of them project plan points at a height with Project and
 * skip waste and vent edges when looking for conflicts. The text helpers classify note strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// Builds the plumbing isometric diagram from the imported pipe plan.
    /// </summary>
    public static partial class IsoBuilder
    {
        public static IsoDiagram Build(IsoInput input, SymbolOptions symbols = null)
        {
            // Resolver returns null when symbols or input is null, and in that case the
            // riser-symbol step at the end is skipped.
            var resolver = Resolver(input, symbols);
            var sketch = SketchOf(input, resolver, symbols);
            // Spread takes an array of sketches. Here it gets only this one, and its two spacing
            // results feed Emit.
            var (main, cross) = IsoLayout.Spread(new[] { sketch });
            var diagram = IsoLayout.Emit(sketch, main, cross).Diagram;
            IsoFinish.Apply(diagram, input.Kind, sketch.TextHeight, string.Empty, true);
            if (resolver != null) RiserSymbols.Record(diagram, resolver);
            return diagram;
        }

        /// <summary>
        /// Projects all three points at height z and reports whether the from-corner segment passes
        /// above the fixture. The fixture's X must lie strictly inside the segment's X range
        /// widened by margin. For example, o=(0,0), c=(10,5), f=(4,1) gives t=0.4, a segment height
        /// of 2 &gt; 1, so the result is true.
        /// </summary>
        internal static bool OverDrop(Vec from, Vec corner, Vec fixture, double z, double margin = 0.0)
        {
            var o = Project(from, z);
            var c = Project(corner, z);
            var f = Project(fixture, z);
            var minX = Math.Min(o.X, c.X) - margin;
            var maxX = Math.Max(o.X, c.X) + margin;
            if (f.X <= minX || f.X >= maxX) return false;
            // A vertical projected segment has no slope to interpolate, so its higher end is
            // compared instead.
            if (Math.Abs(c.X - o.X) < 1e-12) return Math.Max(o.Y, c.Y) > f.Y;
            var t = Math.Max(0.0, Math.Min(1.0, (f.X - o.X) / (c.X - o.X)));
            return o.Y + (c.Y - o.Y) * t > f.Y;
        }

        /// <summary>
        /// Treats both edges as plan segments and solves for the parameters t (on the stub) and u
        /// (on the other edge) where they intersect. Only edges of a different pressure system are
        /// tested. Parallel pairs are skipped.
        /// </summary>
        internal static bool CrossesOtherSystem(PipeEdge stub, PipeGraph g)
        {
            foreach (var other in g.Edges)
            {
                if (other.System == stub.System || other.System == PipeSystem.Waste ||
                    other.System == PipeSystem.Vent) continue;
                var p = stub.A.At;
                var r = stub.B.At - p;
                var q = other.A.At;
                var s = other.B.At - q;
                var den = r.Cross(s);
                if (Math.Abs(den) < 1e-12) continue;
                var t = (q - p).Cross(s) / den;
                var u = (q - p).Cross(r) / den;
                // Requiring both parameters inside 0.02–0.98 ignores meetings at or near the ends,
                // so pipes that merely share or touch a joint do not count as crossing.
                if (t > 0.02 && t < 0.98 && u > 0.02 && u < 0.98) return true;
            }
            return false;
        }

        /// <summary>
        /// Proposes a new point where a stub should drop to its fixture, or returns null to keep
        /// the stub's far node. Each route is weighed in projection as three legs: along level z
        /// from inner, down to fixtureLevel, then across to the fixture.
        /// </summary>
        internal static Vec? DropSpot(PipeNode inner, PipeEdge stub, Vec fixture, double z,
            double fixtureLevel, PipeGraph g, IsoSketch sk, double riser, double upf, double textH)
        {
            // The candidates are inner itself plus points every quarter foot along each other
            // same-system pressure edge leaving inner.
            var candidates = new List<Vec> { inner.At };
            foreach (var m in inner.Edges.Where(e => e.System == stub.System &&
                                                     e.System != PipeSystem.Waste &&
                                                     e.System != PipeSystem.Vent &&
                                                     ReferenceEquals(e, stub) == false))
            {
                var dir = (m.Other(inner).At - inner.At).Unit;
                // Candidates stop at BundleFt feet, or half a foot short of the edge's far end if
                // that comes first.
                var limit = Math.Min(BundleFt * upf, m.Length - 0.5 * upf);
                for (var dist = 0.25 * upf; dist <= limit + 1e-9; dist += 0.25 * upf)
                    candidates.Add(inner.At + dir * dist);
            }

            // A joint is any node without exactly two edges, or a two-edge node whose edges are
            // not nearly collinear (|dot| < 0.99). The short-circuit keeps Edges[1] from being
            // read on nodes with fewer edges.
            var joints = g.Nodes.Where(nd => nd.Edges.Count != 2 ||
                Math.Abs((nd.Edges[0].Other(nd).At - nd.At).Unit
                    .Dot((nd.Edges[1].Other(nd).At - nd.At).Unit)) < 0.99).ToList();
            // A path weighs its length, and a joint it runs across costs a crossing.
            double Weigh((Vec A, Vec B)[] path) => path.Sum(s => (s.B - s.A).Length) + JointCrossCost * joints
                .Count(j => j != inner && j != stub.Other(inner) && path.Any(s =>
                    AlignGeometry.SegmentDistance(s.A, s.B, Project(j.At, sk.Zs(j.System, riser))) < 0.5 * textH));
            var stable = stub.Other(inner).At;
            // The baseline is the current route through the stub's far node.
            var baseline = Weigh(new[] { (Project(inner.At, z), Project(stable, z)),
                (Project(stable, z), Project(stable, fixtureLevel)),
                (Project(stable, fixtureLevel), Project(fixture, fixtureLevel)) });
            double Cost(Vec point) => Weigh(new[] { (Project(inner.At, z), Project(point, z)),
                (Project(point, z), Project(point, fixtureLevel)),
                (Project(point, fixtureLevel), Project(fixture, fixtureLevel)) });
            // OrderBy is stable, so on equal cost the earliest candidate wins, which is inner.At.
            var best = candidates.OrderBy(Cost).First();
            // A new spot is returned only when the baseline weighs at least JointCrossCost and the
            // best candidate is strictly cheaper.
            return baseline >= JointCrossCost && Cost(best) < baseline - 1e-9
                ? best : (Vec?)null;
        }

        /// <summary>
        /// Starts from the full riser and shortens it so the riser top stays two text heights below
        /// any other pressure-system edge that passes above it, each edge projected at its own
        /// system level. For example, with riser=10 and textH=1, an edge 6 above gives a length of
        /// 4. A result under BundleFt·textH falls back to the full riser.
        /// </summary>
        internal static double UpRiserLength(Vec at, double z, PipeSystem system,
            PipeGraph g, IsoSketch sk, double riser, double textH)
        {
            var o = Project(at, z);
            var len = riser;
            foreach (var e in g.Edges.Where(x => x.System != system &&
                                                 x.System != PipeSystem.Waste &&
                                                 x.System != PipeSystem.Vent))
            {
                var zz = sk.Zs(e.System, riser);
                var p = Project(e.A.At, zz);
                var q = Project(e.B.At, zz);
                // Skips vertical projections and edges whose ends are both strictly on one side of
                // the riser's X. An end exactly at that X still counts.
                if (Math.Abs(q.X - p.X) < 1e-9 || (p.X - o.X) * (q.X - o.X) > 0) continue;
                var y = p.Y + (q.Y - p.Y) * (o.X - p.X) / (q.X - p.X);
                var h = y - o.Y;
                if (h > 0 && h < riser + 2.0 * textH) len = Math.Min(len, h - 2.0 * textH);
            }
            return len >= BundleFt * textH ? len : riser;
        }

        /// <summary>
        /// Computes how far across the main axis to move the return pipe so it sits below the
        /// mains. It also outputs, in lockAcross, two points at the return's A end that span from
        /// the lowest main to the return. The result is zero, with lockAcross null, whenever no
        /// shift applies.
        /// </summary>
        internal static double ReturnShiftFor(PipeGraph g, double upf, double textH, double riser,
            out List<Vec> lockAcross)
        {
            lockAcross = null;
            // The return is the longest cycle pipe whose circuit (0 read as 1) equals the graph's
            // cyclomatic number, with ties broken by Id.
            PipeEdge ret = g.Edges.Where(e => CyclePipe(e) &&
                    g.Cyclomatic == (e.Circuit != 0 ? e.Circuit : 1))
                .OrderByDescending(e => e.Length).ThenBy(e => e.Id).FirstOrDefault();
            if (ret == null) return 0.0;
            bool axis = AlongX(ret);
            double rs = AcrossCoordinate(ret, axis);
            // Without any edge that runs straight along the axis there are no mains, and the Min
            // below would have nothing to take.
            if (g.Edges.Where(e => axis ? Math.Abs(e.A.At.Y - e.B.At.Y) <= e.Length * 1e-6 + 1e-12 :
                Math.Abs(e.A.At.X - e.B.At.X) <= e.Length * 1e-6 + 1e-12).ToList().Count == 0)
                return 0.0;

            var mains = g.Edges.Where(e => axis ? Math.Abs(e.A.At.Y - e.B.At.Y) <= e.Length * 1e-6 + 1e-12 :
                Math.Abs(e.A.At.X - e.B.At.X) <= e.Length * 1e-6 + 1e-12).ToList();
            int up = 0, down = 0;
            var seen = new HashSet<PipeNode>();
            // Each main node is visited once. At each one, cycle branches other than the return
            // are counted by which side of the axis they leave toward; offsets under half a foot
            // are ignored.
            foreach (var m in mains) foreach (var n in new[] { m.A, m.B })
            {
                if (!seen.Add(n)) continue;
                foreach (var a in n.Edges.Where(e => CyclePipe(e) && ReferenceEquals(e, ret) == false))
                {
                    var delta = a.Other(n).At - n.At;
                    var s = axis ? delta.Y : delta.X;
                    if (Math.Abs(s) < 0.5 * upf) continue;
                    if (s > 0) up++; else down++;
                }
            }
            // A shift happens only when more branches go up than down; a tie leaves the return in
            // place.
            if (up <= down) return 0.0;

            var y = mains.Min(e => AcrossCoordinate(e, axis));
            var rx = AcrossCoordinate(ret, axis);
            // For example, with the lowest main at 20 and ReturnBelowH·textH = 5, the target is
            // 15. A return at 18 then yields −3.
            var target = y - ReturnBelowH * textH;
            if (rx <= target) return 0.0;
            var line = mains.OrderBy(e => AcrossCoordinate(e, axis)).First();
            var other = ret.A.At;
            lockAcross = axis
                ? new List<Vec> { new Vec(other.X, AcrossCoordinate(line, axis)), new Vec(other.X, AcrossCoordinate(ret, axis)) }
                : new List<Vec> { new Vec(AcrossCoordinate(line, axis), other.Y), new Vec(AcrossCoordinate(ret, axis), other.Y) };
            return target - rx;
        }

        /// <summary>
        /// For each axis (0 snaps Y on near-horizontal edges, 1 snaps X on near-vertical ones),
        /// nodes joined by edges within TurnTol of that axis are grouped with union-find. Every
        /// node in a group is moved onto the group's most common coordinate. origAt keeps each
        /// moved node's first position, so later moves do not overwrite it.
        /// </summary>
        internal static void SquareUp(PipeGraph g, Dictionary<PipeNode, Vec> origAt, double upf)
        {
            const double TurnTol = 0.06981317007977318;
            const double IdTol = 1e-9;
            double tan = Math.Tan(TurnTol);
            for (int axis = 0; axis < 2; axis++)
            {
                var parent = g.Nodes.ToDictionary(n => n, n => n);
                PipeNode Root(PipeNode x) { while (!ReferenceEquals(parent[x], x)) x = parent[x]; return x; }
                Func<PipeNode, double> line = xx => axis == 0 ? xx.At.Y : xx.At.X;
                Func<Vec, double> along = v => axis == 0 ? v.X : v.Y, across = v => axis == 0 ? v.Y : v.X;
                bool any = false;
                foreach (var e in g.Edges)
                {
                    var d = e.B.At - e.A.At;
                    // Edges too steep for this axis, or with no length along it, do not join
                    // groups.
                    if (Math.Abs(across(d)) > tan * Math.Abs(along(d)) ||
                        Math.Abs(along(d)) < 1e-9) continue;
                    if (Math.Abs(across(d)) > 1e-9) any = true;
                    var ra = Root(e.A); var rb = Root(e.B);
                    if (!ReferenceEquals(ra, rb)) parent[ra] = rb;
                }
                // If every qualifying edge is already exactly straight, nothing on this axis needs
                // snapping.
                if (!any) continue;
                foreach (var comp in g.Nodes.GroupBy(Root).Select(x => x.ToList()).Where(x => x.Count > 1))
                {
                    var vals = comp.Select(line).ToList();
                    if (vals.Max() - vals.Min() <= IdTol) continue;
                    // Values are grouped after rounding to 6 places, taking the biggest group and,
                    // on a tie, the smaller key. For example, 5.0, 5.0, 5.03 gives a target of
                    // 5.0.
                    var target = comp.Select(line).GroupBy(v => Math.Round(v, 6))
                        .OrderByDescending(x => x.Count()).ThenBy(x => x.Key).First().First();
                    // A group that would move any node more than one foot (upf) is left untouched.
                    if (vals.Any(v => Math.Abs(v - target) > upf)) continue;
                    foreach (var n in comp)
                    {
                        if (Math.Abs(across(n.At) - target) <= IdTol) continue;
                        if (!origAt.ContainsKey(n)) origAt[n] = n.At;
                        n.At = axis == 0 ? new Vec(n.At.X, target) : new Vec(target, n.At.Y);
                    }
                }
            }
        }

        /// <summary>
        /// Grows runs of same-system cycle pipes through two-edge nodes, where every turn lies
        /// between AngTol and MaxBend and all turns go the same way. Each run of two or more edges
        /// is replaced by two straight segments meeting where the lines of its end edges intersect.
        /// made receives those corner points. With no runs, g itself is returned unchanged.
        /// </summary>
        internal static PipeGraph SharpBends(PipeGraph g, double tolerance, double upf, out List<Vec> made)
        {
            double Turn(Vec a, Vec b) => Math.Atan2(a.Cross(b), a.Dot(b));
            made = new List<Vec>();
            const double AngTol = Math.PI / 180.0, Lmax = 1.0;
            const double MaxBend = 0.8028514559173915, PieceMax = Lmax;
            double piece = PieceMax * upf;
            var used = new HashSet<PipeEdge>();
            var bridges = new List<(List<PipeEdge> run, PipeNode p, PipeNode q, Vec vertex)>();
            foreach (var start in g.Edges.Where(CyclePipe).OrderBy(e => e.Id))
            {
                if (used.Contains(start)) continue;
                var run = new List<PipeEdge> { start };
                var ends = new[] { start.A, start.B };
                int sign = 0;
                for (int side = 0; side < 2; side++)
                {
                    PipeNode cur = ends[side]; PipeEdge prev = start;
                    // Each side walks at most 64 edges.
                    for (int guard = 0; guard < 64; guard++)
                    {
                        if (cur.Edges.Count != 2) break; var next = (ReferenceEquals(cur.Edges[0], prev) ? cur.Edges[1] : cur.Edges[0]);
                        if (!CyclePipe(next) || used.Contains(next) || run.Contains(next) || next.System != prev.System) break;
                        double signed = Turn(cur.At - prev.Other(cur).At, next.Other(cur).At - cur.At);
                        // Walking side 0 runs backward along the run, so its turn sign is flipped
                        // to match side 1.
                        int turn = Math.Sign(side == 0 ? -signed : signed);
                        if (Math.Abs(signed) < AngTol || Math.Abs(signed) > MaxBend || (sign != 0 && turn != sign)) break;
                        sign = turn;
                        if (side == 0) run.Insert(0, next); else run.Add(next);
                        cur = next.Other(cur); prev = next;
                    }
                    ends[side] = cur;
                }
                if (run.Count < 2) continue;
                var p = ends[0]; var q = ends[1];
                Vec dirOut(PipeNode n, PipeEdge e) => (e.Other(n).At - n.At).Unit * -1.0;
                var u = dirOut(p, run[0]); var v = dirOut(q, run[run.Count - 1]);
                double denom = u.Cross(v);
                // Runs whose end directions are too close to opposite, or whose end lines are
                // nearly parallel, are skipped.
                if (Math.Abs(Turn(u, v * -1.0)) < 0.5235987755982988 || Math.Abs(denom) < 1e-6) continue;
                double tParam = (q.At - p.At).Cross(v) / denom; var vertex = p.At + u * tParam;
                double length = run.Sum(e => e.Length);
                // The corner must lie on the positive side of p along u, within 1.5 times the
                // run's length of both p and q.
                if (tParam <= 0 || (vertex - q.At).Length > length * 1.5 || tParam > length * 1.5) continue;
                foreach (var e in run) used.Add(e);
                bridges.Add((run, p, q, vertex));
            }
            made.AddRange(bridges.Select(b => b.vertex));
            if (bridges.Count == 0) return g;
            // The graph is rebuilt from the untouched edges plus two segments per run. Those
            // segments take the system, layer and size of the run's first edge.
            var segments = g.Edges.Where(e => !used.Contains(e)).Select(e => new PipeSegment(e.A.At, e.B.At, e.System, e.Layer, e.OwnSize)).ToList();
            foreach (var bridge in bridges)
            {
                var head = bridge.run[0]; segments.Add(new PipeSegment(bridge.p.At, bridge.vertex, head.System, head.Layer, head.OwnSize));
                segments.Add(new PipeSegment(bridge.vertex, bridge.q.At, head.System, head.Layer, head.OwnSize));
            }
            return PipeGraph.Build(segments, tolerance);
        }

        internal static SymbolResolver Resolver(IsoInput input, SymbolOptions symbols)
        {
            if (symbols == null || input == null) return null;
            var (_, riserSize, textH) = Sizes(input);
            return new SymbolResolver(symbols, textH, riserSize);
        }

        /// <summary>
        /// Falls back to FlushGroupFt units per foot, a 3 ft riser, and a label-derived text height
        /// when the inputs are not positive or valid. The riser size is in drawing units, so with
        /// upf=12 a 3 ft riser becomes 36.
        /// </summary>
        private static (double UnitsPerFoot, double RiserSize, double TextHeight) Sizes(IsoInput input)
        {
            var upf = input.UnitsPerFoot > 0.0 ? input.UnitsPerFoot : FlushGroupFt;
            var rf = IsoSetup.ValidRiser(input.RiserLengthFt) ? input.RiserLengthFt : 3.0;
            var th = input.TextHeight > 0.0
                ? input.TextHeight
                : IsoLabels.DrawingHeight(0.125, IsoLabels.Scale(null), upf);
            return (upf, rf * upf, th);
        }

        /// <summary>
        /// Parameters within 1e-9 of either end snap to the exact endpoint instead of being
        /// interpolated.
        /// </summary>
        private static PlanPt OnEdge(PipeEdge e, double t) =>
            t <= 1e-9 ? PlanPt.Of(e.A.At)
            : t >= 1.0 - 1e-9 ? PlanPt.Of(e.B.At)
            : PlanPt.On(e.A.At, e.B.At, t);

        /// <summary>True for a note that names a continuation rather than a size
        /// or a stack.</summary>
        public static bool IsContinuationNote(string text) =>
            ParseSize(text) == null && !IsStackNote(text) &&
            ContinuationWords.IsMatch(text ?? string.Empty);

        /// <summary>Continuation text with collapsed whitespace; sanitary sewer notes
        /// get a pointer to the civil drawings.</summary>
        public static string ContinuationText(string note, PipeSystem system)
        {
            // A null note becomes empty, and runs of whitespace collapse to single spaces.
            var text = Regex.Replace(note ?? string.Empty, @"\s+", " ").Trim();
            // Notes that already contain SEE, CIVIL or SITE are left alone, so running the text
            // through again never appends a second pointer.
            if (system == PipeSystem.Waste &&
                Regex.IsMatch(text, @"\bSEWER\b", RegexOptions.IgnoreCase) &&
                !Regex.IsMatch(text, @"\b(SEE|CIVIL|SITE)\b", RegexOptions.IgnoreCase))
                text += ", SEE CIVIL";
            return text;
        }

        /// <summary>
        /// Matches whole words without regard to case. A null string is treated as empty and gives
        /// false.
        /// </summary>
        private static bool IsDown(string words) =>
            Regex.IsMatch(words ?? string.Empty,
                @"\b(DN|DOWN|DROP|TO BLDG SEWER|TO BUILDING SEWER|FROM BELOW)\b",
                RegexOptions.IgnoreCase);

        /// <summary>
        /// Draws a stack line from z up or down by riser and attaches its note at the top. A VTR
        /// mark is added only for upward vent stacks whose title IsVtr and when the sketch has
        /// symbols; otherwise the mark is −1.
        /// </summary>
        private static void AddStack(IsoSketch sk, Vec at, PlanPt pt, double z, double riser,
            PipeSystem system, bool down, string note)
        {
            var top = z + (down ? -riser : riser);
            sk.Lines.Add(new SketchLine(pt, z, pt, top, system, IsoLineKind.Stack));
            var title = Regex.Replace(note, @"\s+", " ").Trim();
            var vtr = !down && system == PipeSystem.Vent && RiserSymbols.IsVtr(title)
                ? sk.Symbols?.Vtr() : null;
            var mark = vtr == null ? -1 : sk.AddMark(pt, top, vtr);
            sk.Notes.Add(new SketchNote(pt, top, title, IsoTextKind.Stack, down) { Mark = mark });
            // The stack stores the indexes of the line and note added just above, so those two
            // additions must happen first.
            sk.Stacks.Add(new SketchStack(at, system, down, sk.Lines.Count - 1, sk.Notes.Count - 1));
        }

        /// <summary>
        /// For each zone, collects the distinct pipe ends of the zone's system that lie inside its
        /// box widened by tolerance, merging ends closer than tolerance. Two ends are joined
        /// directly, and more than two are each joined to the box centre. Zones are checked only
        /// against the given pipes, never against bridges made earlier.
        /// </summary>
        public static List<PipeSegment> Bridges(IEnumerable<PipeSegment> pipes,
            IEnumerable<SymbolZone> zones, double tolerance)
        {
            var all = pipes.ToList(); var bridges = new List<PipeSegment>();
            foreach (var z in zones)
            {
                var ends = new List<(Vec At, string Layer)>();
                foreach (var p in all.Where(x => x.System == z.System))
                    foreach (var e in new[] { p.A, p.B })
                    {
                        if (e.X < z.Min.X - tolerance || e.X > z.Max.X + tolerance ||
                            e.Y < z.Min.Y - tolerance || e.Y > z.Max.Y + tolerance) continue;
                        if (!ends.Any(x => (x.At - e).Length <= tolerance)) ends.Add((e, p.Layer));
                    }
                // Each bridge takes the layer of the first end found, or of its own end in the hub
                // case.
                if (ends.Count == 2) bridges.Add(new PipeSegment(ends[0].At, ends[1].At, z.System, ends[0].Layer));
                else if (ends.Count > 2)
                {
                    var hub = (z.Min + z.Max) * 0.5;
                    foreach (var e in ends) bridges.Add(new PipeSegment(e.At, hub, z.System, e.Layer));
                }
            }
            return bridges;
        }

        /// <summary>
        /// Moves a line's Space span to follow a diagram shift. The X part becomes an equal and
        /// opposite plan move of shift.X/(2·Cos30), and the Y part is added to both heights. For
        /// example, shift.X = 2·Cos30 moves each plan point by (1, −1).
        /// </summary>
        internal static void ShiftSpace(IsoLine l, Vec shift)
        {
            if (l.Space is not { } span) return;
            var along = shift.X / (2.0 * Cos30);
            var move = new Vec(along, -along);
            l.Space = (span.A + move, span.ZA + shift.Y, span.B + move, span.ZB + shift.Y);
        }

        /// <summary>
        /// Returns the diagram's box placed at corner, going round from corner through +X and then
        /// +Y. Inverted extents clamp to zero size.
        /// </summary>
        public static Vec[] PlacedOutline(IsoDiagram d, Vec corner)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));
            var w = Math.Max(0.0, d.Max.X - d.Min.X);
            var h = Math.Max(0.0, d.Max.Y - d.Min.Y);
            return new[] { corner, new Vec(corner.X + w, corner.Y),
                new Vec(corner.X + w, corner.Y + h), new Vec(corner.X, corner.Y + h) };
        }
    }
}
