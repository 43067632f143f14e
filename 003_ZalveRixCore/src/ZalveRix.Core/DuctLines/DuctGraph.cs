using ZalveRix.Core.Align;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.DuctLines
{
    public sealed class DuctGraph
    {
        public List<DuctNode> Nodes { get; } = new List<DuctNode>();
        public List<DuctEdge> Edges { get; } = new List<DuctEdge>();
        public List<(Vec At, double Length)> Overshoots { get; } = new List<(Vec, double)>();

        DuctGraph() { }

        public static string SystemOf(string layer)
        {
            return ZalveRix.Core.RoomExposure.WallLayers.BaseName(layer).ToUpperInvariant();
        }

        public static DuctGraph Build(IEnumerable<DuctSegment> segments, double tolerance)
        {
            return Build(segments, tolerance, 0.0);
        }

        /// <summary>Build the graph, first shortening the run ends we drew past their neighbours: a
        /// draftsman overshoots the corner where he stops a line to start the next one.
        /// The cut is bounded by the overshoot limit and only proceeds while nothing else crosses the
        /// segment in the way, so ducts genuinely meeting at an angle are never touched.</summary>
        public static DuctGraph Build(IEnumerable<DuctSegment> segments, double tolerance, double overshoot)
        {
            // Null input yields an empty graph. Segments shorter than 5% of the tolerance are
            // dropped, e.g. under 0.05 with a tolerance of 1.
            var pieces = (segments ?? Enumerable.Empty<DuctSegment>())
                .Where(s => (s.B - s.A).Length > tolerance * 0.05)
                .Select(s => new Piece(s.A, s.B, SystemOf(s.Layer),
                    ZalveRix.Core.RoomExposure.WallLayers.BaseName(s.Layer), s.Source, s.Mep)).ToList();
            // Trimming runs before the tee split so that a shortened tip, which now lies on its
            // neighbour, is found by the split and joined there.
            var trimmed = TrimOvershoots(pieces, tolerance, overshoot);

            SplitAtTees(pieces, tolerance);

            var g = new DuctGraph();
            foreach (var p in pieces)
            {
                // Passing a as the excluded node makes a piece shorter than the tolerance still
                // get two distinct nodes instead of both ends snapping to one.
                var a = g.NodeAt(p.A, p.System, tolerance, null);
                var b = g.NodeAt(p.B, p.System, tolerance, a);
                if (ReferenceEquals(a, b)) continue;

                // Another edge between the same two nodes is the same duct drawn twice. Its
                // sources are pooled, and Mep stays set if either copy had it.
                var dup = a.Edges.FirstOrDefault(e => ReferenceEquals(e.Other(a), b));
                if (dup != null)
                {
                    // The same duct drawn twice — keep its heaviest state, drop the twin.
                    if (p.Source >= 0) dup.Sources.Add(p.Source);
                    if (p.Mep) dup.Mep = true;
                    continue;
                }

                // Edge ids equal their index in Edges. A source below zero means none and is not
                // recorded.
                var edge = new DuctEdge(g.Edges.Count, a, b, p.Layer);
                if (p.Source >= 0) edge.Sources.Add(p.Source);
                edge.Mep = p.Mep;
                g.Edges.Add(edge);
                a.Edges.Add(edge);
                b.Edges.Add(edge);
            }

            g.Overshoots.AddRange(trimmed);

            // Through-pairs are chosen only after every edge is in place, because branch lengths
            // walk the whole connected graph.
            foreach (var node in g.Nodes) node.Main = g.MainPair(node);
            return g;
        }

        /// <summary>Shorten a run end where it overruns a neighbouring duct instead of stopping on
        /// it. Reports each trimmed point with the length removed; the worklist writes the
        /// accountability note from that.</summary>
        static List<(Vec At, double Length)> TrimOvershoots(List<Piece> pieces, double tolerance, double limit)
        {
            var found = new List<(Vec At, double Length)>();
            // A limit at or below the tolerance disables trimming, which is what the two-argument
            // Build relies on by passing zero.
            if (limit <= tolerance) return found;

            for (int i = 0; i < pieces.Count; i++)
            {
                for (int end = 0; end < 2; end++)
                {
                    // Re-read each time so the second end works on the piece as the first end left
                    // it. Pieces are rewritten in place, so later pieces see earlier trims and the
                    // result depends on list order.
                    var p = pieces[i];
                    var tip = end == 0 ? p.A : p.B;
                    var rest = end == 0 ? p.B : p.A;
                    double len = (tip - rest).Length;
                    // Runs no longer than twice the tolerance are never trimmed.
                    if (len <= 2 * tolerance) continue;
                    var along = (tip - rest).Unit;

                    bool clear = true;
                    for (int k = 0; k < pieces.Count && clear; k++)
                    {
                        if (k == i) continue;
                        // A junction at or near this run's own end means the duct is meant to go no
                        // further — that is the join, so the end is not an overshoot.
                        if (pieces[k].System == p.System &&
                            ((pieces[k].A - tip).Length <= tolerance || (pieces[k].B - tip).Length <= tolerance))
                            clear = false;
                        // Anything else lying across this run's own path stops the cut: the duct is
                        // meant to pass through there, so ending on it is deliberate.
                        else if (pieces[k].System == p.System &&
                            AlignGeometry.SegmentDistance(pieces[k].A, pieces[k].B, tip) <= tolerance &&
                            Math.Abs(((pieces[k].B - pieces[k].A).Unit).Cross(along)) > 0.17)
                            clear = false;
                    }
                    if (!clear) continue;

                    // The piece this end runs past: the nearest same-system segment its direction
                    // crosses with the end inside it but the rest of this run clear of it.
                    double cut = double.MaxValue;
                    for (int k = 0; k < pieces.Count; k++)
                    {
                        if (k == i || pieces[k].System != p.System) continue;
                        var m = pieces[k];
                        var d = m.B - m.A;
                        double dl = d.Length;
                        if (dl <= 1e-12) continue;
                        double cross = along.Cross(d);
                        // With a unit direction, the cross product is dl times the sine of the
                        // angle between the runs. Pieces within about 10 degrees of parallel (sine
                        // 0.17) are skipped.
                        if (Math.Abs(cross) < 0.17 * dl) continue;
                        // t is a distance from the far end because along is a unit vector. s is a
                        // fraction of the other piece, so s times dl is a length.
                        double t = (m.A - rest).Cross(d) / cross;            // along this run
                        double s = (m.A - rest).Cross(along) / cross;        // across the other piece
                        double ahead = len - t;                              // overrun past the tip
                        if (ahead <= tolerance) continue;
                        if (ahead > limit) continue;
                        // The crossing must lie further from the other end of this run than the
                        // overrun itself, or this is a real crossing, not an overshoot.
                        double depth = Math.Max(tolerance, ahead);
                        if (t <= depth) continue;
                        // The crossing must fall on the other piece, allowing the tolerance past
                        // either of its ends.
                        if (s * dl < -tolerance || (s - 1) * dl > tolerance) continue;
                        // The nearest crossing is the one with the smallest overrun. Example: a
                        // run of 10 crossing at t = 9.4 has an overrun of 0.6, and with tolerance
                        // 0.1 and limit 1 the tip moves back to 9.4.
                        if (ahead < cut) cut = ahead;
                    }
                    if (cut == double.MaxValue) continue;

                    var newTip = rest + along * (len - cut);
                    pieces[i] = end == 0
                        ? new Piece(newTip, p.B, p.System, p.Layer, p.Source, p.Mep)
                        : new Piece(p.A, newTip, p.System, p.Layer, p.Source, p.Mep);
                    found.Add((newTip, cut));
                }
            }
            return found;
        }

        /// <summary>The through-pair at a node: two branches laid end to end. Prefers, in order, the
        /// pairing with the longest branch, the longest pairing overall, a pairing whose ducts share
        /// a source, then the lowest-numbered duct.</summary>
        (DuctEdge, DuctEdge)? MainPair(DuctNode n)
        {
            // Fewer than four ducts at a node cannot hold two through-pairs, so there is no main
            // pair.
            if (n.Edges.Count < 4) return null;
            // Cosine of 10 degrees, about 0.985. A pair counts when their outward directions are
            // within 10 degrees of opposite.
            double min = Math.Cos(0.17453292519943295);

            var pairs = new List<(DuctEdge, DuctEdge)>();
            for (int i = 0; i < n.Edges.Count; i++)
                for (int j = i + 1; j < n.Edges.Count; j++)
                    if (n.Edges[i].Out(n).Dot(n.Edges[j].Out(n)) <= -min)
                        pairs.Add((n.Edges[i], n.Edges[j]));
            // A single straight pair is not ambiguous, so a main pair is only recorded when two or
            // more compete.
            if (pairs.Count < 2) return null;

            var part = n.Edges.ToDictionary(e => e, e => PartLength(n, e));
            return pairs
                .OrderByDescending(p => Math.Max(part[p.Item1], part[p.Item2]))
                .ThenByDescending(p => part[p.Item1] + part[p.Item2])
                .ThenByDescending(p =>
                {
                    // Between equally good pairings, prefer continuing one the drawing says belongs
                    // together.
                    var a = p.Item1.Sources;
                    var b = p.Item2.Sources;
                    return a.Overlaps(b) ? 1 : 0;
                })
                .ThenBy(p => Math.Min(p.Item1.Id, p.Item2.Id))
                .First();
        }

        /// <summary>
        /// Total length reachable through first without expanding n. Each edge is counted once.
        /// Edges that loop back into n are counted, so branches joined by a loop share length.
        /// </summary>
        static double PartLength(DuctNode n, DuctEdge first)
        {
            var seenEdges = new HashSet<DuctEdge> { first };
            var seenNodes = new HashSet<DuctNode> { n };
            var queue = new Queue<DuctNode>();
            queue.Enqueue(first.Other(n));
            double total = first.Length;
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                // A node can be queued more than once before it is visited. Later copies are
                // skipped here.
                if (!seenNodes.Add(cur)) continue;
                foreach (var e in cur.Edges)
                {
                    if (!seenEdges.Add(e)) continue;
                    total += e.Length;
                    var o = e.Other(cur);
                    if (!seenNodes.Contains(o)) queue.Enqueue(o);
                }
            }
            return total;
        }

        /// <summary>
        /// Returns the nearest same-system node within the tolerance, otherwise a new node whose Id
        /// is its index. Each lookup scans every node.
        /// </summary>
        DuctNode NodeAt(Vec p, string system, double tolerance, DuctNode not)
        {
            DuctNode best = null;
            double bestDist = double.MaxValue;
            foreach (var n in Nodes)
            {
                // A node is only shared between ducts of the same system. Ducts of different systems
                // that appear to cross have not been joined.
                if (n.System != system) continue;
                if (ReferenceEquals(n, not)) continue;
                double d = (n.At - p).Length;
                if (d <= tolerance && d < bestDist) { best = n; bestDist = d; }
            }
            if (best != null) return best;

            var node = new DuctNode(Nodes.Count, p, system);
            Nodes.Add(node);
            return node;
        }

        /// <summary>Break pieces whose ends land on another piece's interior (T-junctions that were
        /// not drawn as shared endpoints). Mutates the list; new pieces are appended.</summary>
        static void SplitAtTees(List<Piece> pieces, double tolerance)
        {
            // At most six passes. Splits still pending after the sixth are left undone.
            for (int pass = 0; pass < 6; pass++)
            {
                bool splitSomething = false;
                // Count is re-read, so pieces appended during a pass are examined in that same
                // pass.
                for (int i = 0; i < pieces.Count; i++)
                {
                    for (int end = 0; end < 2; end++)
                    {
                        var p = end == 0 ? pieces[i].A : pieces[i].B;
                        for (int j = 0; j < pieces.Count; j++)
                        {
                            if (i == j) continue;
                            // Two systems crossing is a crossing, not a junction.
                            if (pieces[j].System != pieces[i].System) continue;

                            var m = pieces[j];
                            var d = m.B - m.A;
                            double len = d.Length;
                            if (len <= 1e-12) continue;
                            double t = (p - m.A).Dot(d) / (len * len);
                            var foot = m.A + d * t;
                            if ((p - foot).Length > tolerance) continue;
                            if (t * len <= tolerance || (1 - t) * len <= tolerance) continue; // already a shared end

                            // Split piece j at the foot, and attach the other end of i there.
                            pieces[j] = new Piece(m.A, foot, m.System, m.Layer, m.Source, m.Mep);
                            pieces.Add(new Piece(foot, m.B, m.System, m.Layer, m.Source, m.Mep));
                            if (end == 0)
                                pieces[i] = new Piece(foot, pieces[i].B, pieces[i].System, pieces[i].Layer, pieces[i].Source, pieces[i].Mep);
                            else
                                pieces[i] = new Piece(pieces[i].A, foot, pieces[i].System, pieces[i].Layer, pieces[i].Source, pieces[i].Mep);

                            splitSomething = true;
                            // This end has just moved onto the foot, so scanning further with the
                            // old point would be stale.
                            break;
                        }
                    }
                }
                if (!splitSomething) return;
            }
        }

        /// <summary>Across a node: the node's through-pair where it has one, otherwise the
        /// straightest continuation within ten degrees.</summary>
        public static DuctEdge StraightOn(DuctEdge edge, DuctNode node)
        {
            var main = node.Main;
            // Where a node has a main pair, only the two ducts of that pair continue across it.
            // Any other duct gets null.
            if (main != null && main.Value.Item1 != null && main.Value.Item2 != null)
            {
                if (ReferenceEquals(edge, main.Value.Item1)) return main.Value.Item2;
                if (ReferenceEquals(edge, main.Value.Item2)) return main.Value.Item1;
                return null;
            }

            var dir = (node.At - edge.Other(node).At).Unit;
            DuctEdge best = null;
            // Starts at cos 10 degrees, so only continuations within 10 degrees qualify. Ties keep
            // the earlier edge, and null means none.
            double bestDot = Math.Cos(0.17453292519943295);
            foreach (var e in node.Edges)
            {
                if (ReferenceEquals(e, edge)) continue;
                double dot = dir.Dot(e.Out(node));
                if (dot >= bestDot) { best = e; bestDot = dot; }
            }
            return best;
        }

        readonly struct Piece
        {
            public Piece(Vec a, Vec b, string system, string layer, int source, bool mep)
            { A = a; B = b; System = system; Layer = layer; Source = source; Mep = mep; }
            public Vec A { get; }
            public Vec B { get; }
            public string System { get; }
            public bool Mep { get; }
            public string Layer { get; }
            public int Source { get; }
        }
    }
}
