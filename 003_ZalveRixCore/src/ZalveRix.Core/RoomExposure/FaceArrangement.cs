using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// A planar subdivision of the plan, built once: every wall cut at every
    /// other wall it crosses, walls merged end to end, traced into faces. A
    /// tenant's room is the face that holds their point.
    ///
    /// This is the only construction of a room that is guaranteed to produce
    /// interiors which never overlap: the faces of an arrangement tile the
    /// plane, so two rooms built on the same wall network cannot intersect —
    /// the shared edge between them is a wall.
    /// </summary>
    public sealed class FaceArrangement
    {
        private readonly double _unitsPerFoot;
        private readonly FaceFinderOptions _options;
        private readonly List<(List<Vec> Ring, double Area, (double minX, double minY, double maxX, double maxY) Box)> _faces;
        private readonly List<(List<Vec> Ring, double Area)> _islands;
        private readonly List<(Vec A, Vec B)> _closers;
        private readonly double _snap;

        private FaceArrangement(double unitsPerFoot, FaceFinderOptions options,
            List<(List<Vec>, double, (double, double, double, double))> faces,
            List<(List<Vec>, double)> islands,
            List<(Vec A, Vec B)> closers,
            double snap)
        {
            _unitsPerFoot = unitsPerFoot;
            _options = options;
            _faces = faces;
            _islands = islands;
            _closers = closers;
            _snap = snap;
        }

        public int FaceCount => _faces.Count;

        public static FaceArrangement Build(IReadOnlyList<(Vec A, Vec B)> walls, double unitsPerFoot,
            FaceFinderOptions options = null)
        {
            options ??= new FaceFinderOptions();
            // Kept above zero because snap, and half of it, set grid cell sizes and every
            // tolerance below.
            double snap = Math.Max(options.SnapFt * unitsPerFoot, 1e-9);
            // A door is a hole. An arrangement has no tolerance for one: its
            // edges are the walls, so a gap left open is a boundary crossed, a
            // neighbour approached through, and a face that leaks.
            double extend = Math.Max(options.ExtendFt * unitsPerFoot, snap);
            // Walls shorter than a tenth of snap are dropped before door gaps or bridges are
            // derived from them.
            var originals = walls.Where(w => (w.B - w.A).Length > snap * 0.1).ToList();

            // Name the door gaps first, from the plan as drawn, before the
            // bridges are added to it.
            var doorGaps = options.CloseDoorGaps
                ? RoomTracer.DoorGaps(originals, unitsPerFoot)
                : new List<(Vec A, Vec B)>();
            // Bridges are computed from the walls as they stand before this line adds them, so no
            // bridge is aimed at another bridge. Door gaps are kept out of that input and join
            // only at the split.
            originals.AddRange(Bridges(originals, snap, extend,
                Math.Max(0d, options.GapFt) * unitsPerFoot));

            // Door gaps are split and traced like walls, so a doorway closes its room. This
            // tolerance matches the graph's node tolerance of half a snap.
            var segs = SplitAll(originals.Concat(doorGaps).ToList(), snap * 0.5).ToList();

            var graph = new PlanarGraph(snap * 0.5);
            foreach (var s in segs)
                graph.AddEdge(s.A, s.B);

            var faces = new List<(List<Vec> Ring, double Area, (double minX, double minY, double maxX, double maxY) Box)>();
            var counters = new List<(List<Vec> Ring, double Area)>();

            foreach (var cycle in graph.Cycles())
            {
                var pts = cycle.Select(i => graph.Points[i]).ToList();
                double signed = ExposureGeometry.SignedArea(pts);
                // Interior faces come out with positive area. A negative cycle is the outside of a
                // connected group of walls and is kept as a possible island. A zero-area walk,
                // such as both sides of a hanging wall, is neither.
                if (signed > 0)
                {
                    faces.Add((pts, signed, (
                        pts.Min(p => p.X), pts.Min(p => p.Y),
                        pts.Max(p => p.X), pts.Max(p => p.Y))));
                }
                else if (signed < 0)
                {
                    counters.Add((pts, -signed));
                }
            }

            // Negative cycles become the islands, and the door gaps the closers reported with each
            // face.
            return new FaceArrangement(unitsPerFoot, options, faces, counters, doorGaps, snap);
        }

        /// <summary>Room containing <paramref name="point"/>, or a reason there isn't one.</summary>
        public FaceResult Find(Vec point) => Pick(point, sane: false, double.MaxValue);

        /// <summary>The same, but only a face that is a room: within the size bounds
        /// and not larger than <paramref name="maxArea"/>.</summary>
        public FaceResult FindSane(Vec point, double maxArea = double.MaxValue) => Pick(point, sane: true, maxArea);

        /// <summary>
        /// Every face that would stand as a room by itself: within the size
        /// bounds, no larger than <paramref name="maxArea"/>, and not thinner
        /// than its area over its perimeter allows.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<FaceResult> SaneFaces(double maxArea = double.MaxValue)
        {
            double foot2 = _unitsPerFoot * _unitsPerFoot;
            var list = new List<FaceResult>();
            foreach (var face in _faces)
            {
                // Dividing square plan units by units per foot squared gives square feet for the
                // size bounds.
                if (face.Area / foot2 < _options.MinRoomSf || face.Area / foot2 > _options.MaxRoomSf) continue;
                if (face.Area > maxArea) continue;
                double perimeter = 0;
                for (int i = 0; i < face.Ring.Count; i++)
                    perimeter += (face.Ring[(i + 1) % face.Ring.Count] - face.Ring[i]).Length;
                // Area over perimeter is in plan units, hence the scaling. For a long strip of
                // width w it tends to w/2, so a strip 100 ft long and 0.9 ft wide gives 90/201.8 ≈
                // 0.446 and fails. A 10×10 ft room gives 100/40 = 2.5.
                if (perimeter <= 0 || face.Area / perimeter < 0.45 * _unitsPerFoot) continue;
                list.Add(Result(face.Ring, face.Area, new[] { face.Area }, null));
            }
            return list;
        }

        private FaceResult Pick(Vec point, bool sane, double maxArea)
        {
            // Smallest first. A face with an island has a ring that also encloses the island's
            // faces, and a point on a shared wall falls in both neighbours, so the smallest
            // containing face is the one meant.
            var containing = _faces
                .Where(f => point.X >= f.Box.minX && point.X <= f.Box.maxX && point.Y >= f.Box.minY && point.Y <= f.Box.maxY)
                .Where(f => ExposureGeometry.Contains(f.Ring, point))
                .OrderBy(f => f.Area)
                .ToList();
            var areas = containing.Select(f => f.Area).ToList();

            if (containing.Count == 0)
                return new FaceResult(null, 0, 0, Array.Empty<(Vec, Vec)>(), areas,
                    "the walls around the point are not closed");

            double foot2 = _unitsPerFoot * _unitsPerFoot;
            string skipped = null;
            foreach (var face in containing)
            {
                if (sane)
                {
                    // A pocket below the minimum is passed over for the next larger face holding
                    // the point, and is named in the reason.
                    if (face.Area / foot2 < _options.MinRoomSf)
                    {
                        skipped = "a " + Math.Round(face.Area / foot2, 1) + " SF pocket was skipped";
                        continue;
                    }
                    // The list is ascending, so once one face is too big every later one is too,
                    // and refusing here ends the search. maxArea is in square plan units; the
                    // bounds are in square feet.
                    if (face.Area / foot2 > _options.MaxRoomSf || face.Area > maxArea)
                        return new FaceResult(null, 0, 0, Array.Empty<(Vec, Vec)>(), areas,
                            (skipped == null ? "" : skipped + "; ") + "refused: " + Math.Round(face.Area / foot2) + " SF is too big for a room (a leak)");
                }
                return Result(face.Ring, face.Area, areas, skipped);
            }
            // Reached only in sane mode, when every containing face was below the minimum.
            return new FaceResult(null, 0, 0, Array.Empty<(Vec, Vec)>(), areas, skipped ?? "no face");
        }

        private FaceResult Result(List<Vec> pts, double area, IReadOnlyList<double> areas, string reason)
        {
            // A group of walls inside this face traces a negative cycle whose ring lies within the
            // face or on its edge. The 0.999 factor leaves out the face's own outside walk: a
            // single closed room of area A also yields a counter-cycle of area A on the same ring.
            int islands = _islands.Count(i => i.Area < area * 0.999 &&
                i.Ring.All(p => ExposureGeometry.Contains(pts, p) ||
                    ExposureGeometry.DistanceToEdges(pts, p) <= _snap));
            // A door gap that bounds this face has its midpoint within snap of the face's edges,
            // so it is reported as closed for this face.
            var closed = _closers.Where(c => ExposureGeometry.DistanceToEdges(pts, (c.A + c.B) * 0.5) <= _snap).ToList();

            return new FaceResult(ExposureGeometry.Ccw(ExposureGeometry.Clean(pts, _snap * 0.01)), area, islands, closed, areas, reason);
        }

        /// <summary>
        /// Every wall end moved onto the first end already seen within
        /// <paramref name="snap"/> of it; walls that collapse to a point are dropped.
        /// </summary>
        internal static List<(Vec A, Vec B)> Snap(List<(Vec A, Vec B)> segs, double snap)
        {
            // From here on two walls that are drawn to join are the same point
            // bit for bit, so a node can be told from a gap exactly.
            var index = new Dictionary<(long X, long Y), List<Vec>>();
            Vec Merge(Vec p)
            {
                // Cells are snap wide, so the 3×3 block finds every kept end within snap. The
                // first found wins, so the result depends on wall order.
                long cx = (long)Math.Floor(p.X / snap), cy = (long)Math.Floor(p.Y / snap);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (index.TryGetValue((cx + dx, cy + dy), out var list))
                            foreach (var q in list)
                                if ((q - p).Length <= snap) return q;
                if (!index.TryGetValue((cx, cy), out var home)) index[(cx, cy)] = home = new List<Vec>();
                home.Add(p);
                return p;
            }
            (Vec A, Vec B) MergeEnds((Vec A, Vec B) s) => (Merge(s.A), Merge(s.B));
            bool Stands((Vec A, Vec B) s) => (s.B - s.A).Length > snap * 0.1;
            // A wall whose two ends have come to stand on one another is no
            // wall, and a face walk is not defined on it.
            return segs.Select(MergeEnds)
                       .Where(Stands)
                       .ToList();
        }

        /// <summary>
        /// A bridge across a gap a person would have drawn and not done.
        ///
        /// A bridge is added only where a face would otherwise leak: a wall's
        /// end is open and there is another wall within `extend` ahead of it,
        /// another open end leaning towards it, or, where `gap` reaches further
        /// than `extend`, a wall within `gap`. Walls that simply meet keep
        /// meeting at the snap node; walls with a run of daylight between them
        /// get a wall.
        /// </summary>
        internal static List<(Vec A, Vec B)> Bridges(List<(Vec A, Vec B)> segs, double snap, double extend, double gap = 0)
        {
            var index = new SegmentIndex(segs, Math.Max(Math.Max(extend, gap) * 2, snap * 8));
            var open = new List<(int Seg, Vec A, Vec Along)>();
            var bridges = new List<(Vec, Vec)>();

            for (int i = 0; i < segs.Count; i++)
            {
                // Each wall is tested from both ends. `from` is the end under test, so `Along`
                // points out past it, away from the wall.
                foreach (var (from, to) in new[] { (segs[i].A, segs[i].B), (segs[i].B, segs[i].A) })
                {
                    // Only a distance from a wall's side counts.
                    var others = index.Near(from, snap);
                    double best = double.MaxValue; int bestSeg = -1;
                    foreach (int j in others)
                    {
                        if (j == i) continue;
                        double d = AlignGeometry.SegmentDistance(segs[j].A, segs[j].B, from);
                        if (d < best) { best = d; bestSeg = j; }
                    }
                    // An end with no other wall within snap is open. One within 5% of snap already
                    // meets its wall and gets nothing.
                    if (bestSeg < 0 || best > snap)
                        open.Add((i, from, (from - to).Unit));
                    else if (best > snap * 0.05)
                        // A wall that comes to an end against the line a
                        // neighbour was drawn along rather than against its end.
                        // A face walk is undefined where a cycle closes against
                        // another without joining, so the end is joined to it.
                        bridges.Add((from, Closest(segs[bestSeg], from)));
                }
            }

            var mended = new HashSet<int>();
            for (int a = 0; a < open.Count; a++)
            {
                var (seg, from, along) = open[a];
                var to = from + along * extend;
                double bestT = double.MaxValue;
                Vec? hit = null;
                foreach (int j in index.Near(from, extend))
                {
                    if (j == seg) continue;
                    if (!RoomTracer.Intersect(from, to, segs[j].A, segs[j].B, out double t, out _)) continue;
                    // Only the nearest crossing strictly ahead of the end is kept. t is the
                    // fraction of the `extend` reach.
                    if (t <= 1e-9 || t >= bestT) continue;
                    bestT = t;
                    hit = from + (to - from) * t;
                }
                if (hit is null) continue;
                bridges.Add((from, hit.Value));
                // mended holds indices into `open`, not `segs`; a mended end is skipped by the
                // later passes.
                mended.Add(a);
            }

            // Two open ends that lean towards one another across a walkable span
            // are one gap, not two dead ends. Join them.
            for (int a = 0; a < open.Count; a++)
            {
                if (mended.Contains(a)) continue;
                var (segA, pa, ua) = open[a];
                for (int b = a + 1; b < open.Count; b++)
                {
                    if (mended.Contains(b)) continue;
                    var (segB, pb, ub) = open[b];
                    if (open[b].Seg == segA) continue;
                    var span = pb - pa;
                    // Each end may travel at most `extend` to the meeting point, so ends further
                    // apart than twice that cannot meet.
                    if (span.Length > extend * 2) continue;
                    double cross = ua.Cross(ub);
                    // A cross product of at most 0.2 means directions within about 11.5° of
                    // parallel. A dot product below -0.9 means within about 26° of opposite.
                    if (Math.Abs(cross) <= 0.2)
                    {
                        // Parallel ends: walls drawn either side of a run of
                        // air. Bridge a span whose ends face each other.
                        if (span.Length <= extend && ua.Dot(ub) < -0.9)
                        {
                            bridges.Add((pa, pb));
                            mended.Add(a); mended.Add(b);
                            // Each end is paired once: a takes its first eligible partner, and b's
                            // mark keeps it out of later pairs.
                            break;
                        }
                        continue;
                    }
                    // Solves pa + ua·t = pb + ub·s. Both directions are unit vectors, so t and s
                    // are the distances each end travels, and each must lie within extend.
                    double t = span.Cross(ub) / cross;
                    double s = span.Cross(ua) / cross;
                    if (t < 0 || t > extend || s < 0 || s > extend) continue;
                    var hit = pa + ua * t;
                    bridges.Add((pa, hit));
                    bridges.Add((pb, hit));
                    mended.Add(a); mended.Add(b);
                    break;
                }
            }

            // An open end still unmended is bridged to the nearest wall within
            // `gap`, unless another wall already crosses the bridge's span.
            if (gap > extend)
            {
                for (int a = 0; a < open.Count; a++)
                {
                    if (mended.Contains(a)) continue;
                    var (seg, from, _) = open[a];
                    double best = double.MaxValue;
                    Vec? bestPt = null;
                    foreach (int j in index.Near(from, gap))
                    {
                        if (j == seg) continue;
                        var pt = Closest(segs[j], from);
                        double d = (pt - from).Length;
                        if (d < best && d <= gap) { best = d; bestPt = pt; }
                    }
                    if (bestPt is null) continue;
                    var span = (from, bestPt.Value);
                    bool walled = false;
                    foreach (int j in index.Overlapping(span, snap))
                    {
                        if (j == seg) continue;
                        double t;
                        if (!RoomTracer.Intersect(span.Item1, span.Item2, segs[j].A, segs[j].B, out t, out _)) continue;
                        // t·best is the distance from the open end to the crossing. A crossing
                        // within snap of either end of the span does not count, so only a wall
                        // standing between the two ends blocks the bridge. With a span of 10 and
                        // snap 0.5, a crossing 0.3 from the end is ignored.
                        if (t * best > snap && (1 - t) * best > snap) { walled = true; break; }
                    }
                    if (walled) continue;
                    bridges.Add(span);
                    mended.Add(a);
                }

                // Short walls whose ends both turn the same way get their
                // mouth closed.
                bridges.AddRange(CappedEnds(segs, index, snap, gap));
            }

            return bridges.Where(b => (b.Item2 - b.Item1).Length > 1e-9).ToList();
        }

        /// <summary>
        /// Walls no longer than <paramref name="gap"/> whose two ends each
        /// meet a wall square to them, both turning the same way: each end is
        /// carried on, against that turn, to the first wall within
        /// <paramref name="gap"/>, and both bridges are returned.
        /// </summary>
        private static IEnumerable<(Vec A, Vec B)> CappedEnds(
            List<(Vec A, Vec B)> segs, SegmentIndex index, double snap, double gap)
        {
            // Looks for another wall with an end within snap of this corner, running within about
            // 5.7° of square to u (|dot| at most 0.1). Returns the direction from the corner along
            // that wall.
            Vec? Outward(Vec corner, (Vec A, Vec B) s, int skip, Vec u)
            {
                foreach (int d in index.Near(corner, snap))
                {
                    if (d == skip) continue;
                    var wall = segs[d];
                    Vec end;
                    if ((wall.A - corner).Length <= snap) end = wall.B;
                    else if ((wall.B - corner).Length <= snap) end = wall.A;
                    else continue;
                    var off = (end - corner).Unit;
                    if (Math.Abs(off.Dot(u)) <= 0.1) return off;
                }
                return null;
            }

            Vec? Cap(Vec from, Vec outward, int skip)
            {
                var target = from + outward * gap;
                double bestT = double.MaxValue;
                Vec? best = null;
                foreach (int i in index.Near(from, gap))
                {
                    if (i == skip) continue;
                    var wall = segs[i];
                    // Walls touching the start point form the corner itself and are not targets.
                    if ((wall.A - from).Length <= snap || (wall.B - from).Length <= snap) continue;
                    if (!RoomTracer.Intersect(from, target, wall.A, wall.B, out double t, out _)) continue;
                    if (t * gap <= snap || t >= bestT) continue;
                    bestT = t;
                    best = from + (target - from) * t;
                }
                return best;
            }

            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                var dx = s.B - s.A;
                double len = dx.Length;
                if (len <= snap || len > gap) continue;
                var u = dx.Unit;

                var a = Outward(s.A, s, i, u);
                var b = Outward(s.B, s, i, u);
                // Both ends must turn the same way, to within about 11.5° (dot at least 0.98). The
                // caps run opposite to that turn.
                if (a is null || b is null || a.Value.Dot(b.Value) < 0.98) continue;
                var outward = a.Value * -1;

                var from = Cap(s.A, outward, i);
                var to = Cap(s.B, outward, i);
                // Both ends must find a wall; a single cap is never returned.
                if (from is null || to is null) continue;

                yield return (s.A, from.Value);
                yield return (s.B, to.Value);
            }
        }

        /// <summary>The point of the segment nearest <paramref name="p"/>.</summary>
        private static Vec Closest((Vec A, Vec B) s, Vec p)
        {
            var d = s.B - s.A;
            double len2 = d.Dot(d);
            if (len2 < 1e-18) return s.A;
            // Clamped so the nearest point stays on the segment, not on its extended line.
            double t = Math.Max(0, Math.Min(1, (p - s.A).Dot(d) / len2));
            return s.A + d * t;
        }

        /// <summary>
        /// Every planned wall, cut at every point it crosses or ends against
        /// another: the segments of the network with no interior crossing.
        ///
        /// A face is a cycle of the network's edges, and an edge is a segment,
        /// so this is what makes the faces tile the plan. Two drawn walls that
        /// cross where neither has an end there would otherwise pass one
        /// another, and every face beside the crossing would join into one.
        /// </summary>
        private static IEnumerable<(Vec A, Vec B)> SplitAll(List<(Vec A, Vec B)> segs, double tol)
        {
            // Every wall keeps its own ends as cuts at 0 and 1.
            var cuts = segs.Select(_ => new List<double> { 0d, 1d }).ToList();

            // A wall does not have to cross another for the two to be meant
            // to join: an end may land on a neighbour's drawn line. Where two
            // walls do not cross, each endpoint is asked whether it sits ON the
            // other wall; a cut it makes is what lets a face walk turn down it
            // rather than run past its end.
            double typical = Typical(segs);
            var index = new SegmentIndex(segs, Math.Max(tol * 64, typical));
            for (int i = 0; i < segs.Count; i++)
            {
                foreach (int j in index.Overlapping(segs[i], tol))
                {
                    if (j <= i) continue;
                    var p = segs[i]; var q = segs[j];
                    if (RoomTracer.Intersect(p.A, p.B, q.A, q.B, out double tp, out double tq))
                    {
                        cuts[i].Add(tp);
                        cuts[j].Add(tq);
                    }
                    else
                    {
                        // Tested both ways, since either wall's end may lie on the other.
                        Touch(p, q, cuts[i], tol);
                        Touch(q, p, cuts[j], tol);
                    }
                }
            }

            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                var u = s.B - s.A;
                // Clamped to the wall and sorted. Repeated cuts give zero-length pieces, which are
                // skipped below.
                var ts = cuts[i].Select(t => Math.Max(0, Math.Min(1, t))).OrderBy(t => t).ToList();
                for (int k = 0; k + 1 < ts.Count; k++)
                {
                    // Pieces no longer than tol are dropped. tol is the same half snap the graph
                    // merges nodes at.
                    if ((ts[k + 1] - ts[k]) * u.Length <= tol) continue;
                    yield return (s.A + u * ts[k], s.A + u * ts[k + 1]);
                }
            }
        }

        /// <summary>The median wall length, used as the index's cell size.</summary>
        private static double Typical(List<(Vec A, Vec B)> segs)
        {
            if (segs.Count == 0) return 1;
            var lens = segs.Select(s => (s.B - s.A).Length).OrderBy(x => x).ToList();
            // Count/2 is the upper middle for an even count. The floor keeps the cell size
            // positive when most walls have no length.
            return Math.Max(lens[lens.Count / 2], 1e-6);
        }

        private static void Touch((Vec A, Vec B) on, (Vec A, Vec B) other, List<double> cuts, double tol)
        {
            var d = on.B - on.A;
            double len2 = d.Dot(d);
            if (len2 < 1e-18) return;
            foreach (var end in new[] { other.A, other.B })
            {
                double t = (end - on.A).Dot(d) / len2;
                // Strictly inside: an end at the wall's own end would repeat the 0 or 1 cut.
                if (t <= 0 || t >= 1) continue;
                if (AlignGeometry.SegmentDistance(on.A, on.B, end) <= tol) cuts.Add(t);
            }
        }

        /// <summary>
        /// A fixed-cell spatial index over segments, so a tolerance check asks
        /// only the walls near a point instead of all of them.
        /// </summary>
        private sealed class SegmentIndex
        {
            private readonly List<(Vec A, Vec B)> _segs;
            private readonly Dictionary<(long, long), List<int>> _grid = new Dictionary<(long, long), List<int>>();
            private readonly double _cell;

            public SegmentIndex(List<(Vec A, Vec B)> segs, double cell)
            {
                _segs = segs;
                _cell = Math.Max(cell, 1e-9);
                for (int i = 0; i < segs.Count; i++)
                {
                    var s = segs[i];
                    long x0 = Cell(Math.Min(s.A.X, s.B.X)), x1 = Cell(Math.Max(s.A.X, s.B.X));
                    long y0 = Cell(Math.Min(s.A.Y, s.B.Y)), y1 = Cell(Math.Max(s.A.Y, s.B.Y));
                    // A segment covering more than 20000 cells goes in one shared bucket that
                    // every query visits, instead of into every cell.
                    if ((x1 - x0 + 1) * (y1 - y0 + 1) > 20000)
                    {
                        Add((long.MinValue, long.MinValue), i);
                        continue;
                    }
                    for (long x = x0; x <= x1; x++)
                        for (long y = y0; y <= y1; y++)
                            Add((x, y), i);
                }
            }

            private long Cell(double v) => (long)Math.Floor(v / _cell);

            private void Add((long, long) key, int i)
            {
                if (!_grid.TryGetValue(key, out var list)) _grid[key] = list = new List<int>();
                list.Add(i);
            }

            /// <summary>Candidate walls within <paramref name="r"/> of a point.</summary>
            public IEnumerable<int> Near(Vec p, double r) =>
                Box(p.X - r, p.Y - r, p.X + r, p.Y + r);

            /// <summary>Candidate walls whose bounding box overlaps <paramref name="s"/> (within tol).</summary>
            public IEnumerable<int> Overlapping((Vec A, Vec B) s, double tol) =>
                Box(Math.Min(s.A.X, s.B.X) - tol, Math.Min(s.A.Y, s.B.Y) - tol,
                    Math.Max(s.A.X, s.B.X) + tol, Math.Max(s.A.Y, s.B.Y) + tol);

            private IEnumerable<int> Box(double minX, double minY, double maxX, double maxY)
            {
                var seen = new HashSet<int>();
                long x0 = Cell(minX), x1 = Cell(maxX), y0 = Cell(minY), y1 = Cell(maxY);
                var cells = new List<(long, long)> { (long.MinValue, long.MinValue) }; // unbounded walls
                // A query box over the same limit scans every bucket. The bounding-box test below
                // still filters the results.
                if ((x1 - x0 + 1) * (y1 - y0 + 1) <= 20000)
                {
                    for (long x = x0; x <= x1; x++)
                        for (long y = y0; y <= y1; y++)
                            cells.Add((x, y));
                }
                else
                {
                    cells.AddRange(_grid.Keys);
                }
                foreach (var key in cells)
                {
                    if (!_grid.TryGetValue(key, out var list)) continue;
                    foreach (int i in list)
                    {
                        var s = _segs[i];
                        if (Math.Max(s.A.X, s.B.X) < minX || Math.Min(s.A.X, s.B.X) > maxX) continue;
                        if (Math.Max(s.A.Y, s.B.Y) < minY || Math.Min(s.A.Y, s.B.Y) > maxY) continue;
                        // A segment sits in every cell it covers; seen reports each one once.
                        if (seen.Add(i)) yield return i;
                    }
                }
            }
        }

        /// <summary>
        /// A planar subdivision's edges, traced into faces.
        ///
        /// Every node is reached by identifying every planned endpoint that lies
        /// within half a snap of one already seen. Two endpoints that the snap
        /// makes coincident must reach the same node — a join between coincident
        /// walls that gets two nodes lets the traversal cross a wall head on and
        /// run down its other side, so the room covers the wall it is built
        /// against.
        /// </summary>
        private sealed class PlanarGraph
        {
            private readonly double _tol;
            private readonly Dictionary<(long, long), List<int>> _grid = new Dictionary<(long, long), List<int>>();
            private readonly List<List<int>> _out = new List<List<int>>();
            private readonly HashSet<(int, int)> _edges = new HashSet<(int, int)>();

            public PlanarGraph(double tol) => _tol = Math.Max(tol, 1e-9);
            public List<Vec> Points { get; } = new List<Vec>();

            private int Node(Vec p)
            {
                // Cells are tol wide, so the 3×3 block around p holds every node within tol. The
                // first found is reused, so which node a point joins depends on insertion order.
                long cx = (long)Math.Floor(p.X / _tol), cy = (long)Math.Floor(p.Y / _tol);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (_grid.TryGetValue((cx + dx, cy + dy), out var cell))
                            foreach (int i in cell)
                                if ((Points[i] - p).Length <= _tol) return i;
                Points.Add(p);
                _out.Add(new List<int>());
                if (!_grid.TryGetValue((cx, cy), out var home)) _grid[(cx, cy)] = home = new List<int>();
                home.Add(Points.Count - 1);
                return Points.Count - 1;
            }

            public void AddEdge(Vec a, Vec b)
            {
                int u = Node(a), v = Node(b);
                // An edge whose ends share a node is dropped, and a repeated edge is ignored, so
                // each node lists each neighbour once.
                if (u == v) return;
                if (!_edges.Add((Math.Min(u, v), Math.Max(u, v)))) return;
                _out[u].Add(v);
                _out[v].Add(u);
            }

            /// <summary>
            /// Every cycle of the graph, by the face-walking rule: from each
            /// directed edge, keep to the next edge clockwise at each node.
            /// Faces come out counter-clockwise; everything else is the far
            /// side of the same cycle.
            /// </summary>
            public IEnumerable<List<int>> Cycles()
            {
                for (int v = 0; v < _out.Count; v++)
                {
                    var c = Points[v];
                    // Sorted in place by angle, counter-clockwise from -π. The rotation in the
                    // walk below depends on this order.
                    _out[v].Sort((x, y) => Angle(Points[x] - c).CompareTo(Angle(Points[y] - c)));
                }

                var used = new HashSet<(int, int)>();
                int limit = _edges.Count * 2 + 4;
                for (int start = 0; start < _out.Count; start++)
                {
                    foreach (int n in _out[start])
                    {
                        if (used.Contains((start, n))) continue;
                        var path = new List<int>();
                        int from = start, to = n, guard = 0;
                        // The walk ends when it would reuse a directed edge, which is how a cycle
                        // closes on its first edge. The guard, a little above the count of
                        // directed edges, bounds it even if the rotation never comes back to the
                        // start.
                        while (used.Add((from, to)) && guard++ < limit)
                        {
                            path.Add(from);
                            var nb = _out[to];
                            int i = nb.IndexOf(from);
                            from = to;
                            // Neighbours are sorted by angle, so the entry before `from` is the
                            // next edge clockwise from the one arrived on. At a dead end with one
                            // neighbour this is `from` itself, and the walk turns back along the
                            // same wall.
                            to = nb[(i - 1 + nb.Count) % nb.Count];
                        }
                        // A lone wall is walked out and back in two steps, so paths under three
                        // nodes enclose nothing and are dropped.
                        if (path.Count >= 3) yield return path;
                    }
                }
            }

            private static double Angle(Vec v) => Math.Atan2(v.Y, v.X);
        }
    }
}
