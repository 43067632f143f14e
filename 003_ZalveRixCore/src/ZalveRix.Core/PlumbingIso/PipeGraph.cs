/*
 * Turns loose pipe segments into a graph of joints and pipes, one set of nodes per system. Build
 * drops near-zero segments and has SplitAtTees cut any run that another piece ends partway along.
 * It then merges each piece end into the nearest same-system node within tolerance, so pipes of
 * different systems never share a node. StraightOn and BendOn pick which pipe continues from a
 * given pipe through a node, judged by the angle between their directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    // Connectivity from pipe centerlines: an end point is one that no other
    // pipe of the same system runs through.
    public sealed class PipeGraph
    {
        public List<PipeNode> Nodes { get; } = new List<PipeNode>();
        public List<PipeEdge> Edges { get; } = new List<PipeEdge>();

        private PipeGraph() { }

        public IEnumerable<PipeNode> Ends { get { return Nodes.Where(n => n.IsEnd); } }

        // The number of independent loops: pipes, less joints, plus separate networks.
        public int Cyclomatic
        {
            get
            {
                HashSet<PipeNode> seen = new HashSet<PipeNode>();
                int networks = 0;
                // The Where is lazy, so a node already reached by an earlier walk fails seen.Add
                // and starts no new network; each start counted is a fresh connected network.
                foreach (PipeNode start in Nodes.Where(n => seen.Add(n)))
                {
                    networks++;
                    Stack<PipeNode> open = new Stack<PipeNode>(new[] { start });
                    while (open.Count > 0)
                    {
                        PipeNode n = open.Pop();
                        foreach (PipeEdge e in n.Edges.Where(e => seen.Add(e.Other(n))))
                        {
                            open.Push(e.Other(n));
                        }
                    }
                }
                // Example: three pipes around a triangle give 3 - 3 + 1 = 1, and a branching tree
                // of four nodes and three pipes gives 0.
                return Edges.Count - Nodes.Count + networks;
            }
        }

        private readonly struct Piece
        {
            public Piece(Vec a, Vec b, PipeSystem system, string layer, string size)
            {
                A = a; B = b; System = system; Layer = layer; Size = size;
            }

            public Vec A { get; }
            public Vec B { get; }
            public PipeSystem System { get; }
            public string Layer { get; }
            public string Size { get; }
        }

        public static PipeGraph Build(IEnumerable<PipeSegment> segments, double tolerance)
        {
            // A segment no longer than 5% of the tolerance is dropped: with tolerance 1.0, a
            // 0.04-long stub never reaches the graph.
            List<Piece> pieces = (segments ?? Enumerable.Empty<PipeSegment>())
                .Where(s => (s.B - s.A).Length > tolerance * 0.05)
                .Select(s => new Piece(s.A, s.B, s.System, s.Layer, s.Size))
                .ToList();

            SplitAtTees(pieces, tolerance);

            PipeGraph graph = new PipeGraph();
            foreach (Piece piece in pieces)
            {
                PipeNode a = graph.NodeAt(piece.A, piece.System, tolerance, null);
                // Passing a as the excluded node makes b a different node from a, even when the
                // piece is shorter than the tolerance.
                PipeNode b = graph.NodeAt(piece.B, piece.System, tolerance, a);
                if (ReferenceEquals(a, b))
                {
                    continue;
                }
                if (a.Edges.Any(e => ReferenceEquals(e.Other(a), b)))
                {
                    continue; // a doubled line, not a second pipe
                }
                PipeEdge edge = new PipeEdge(graph.Edges.Count, a, b, piece.System, piece.Layer, piece.Size);
                graph.Edges.Add(edge);
                a.Edges.Add(edge);
                b.Edges.Add(edge);
            }
            return graph;
        }

        /// <summary>
        /// Picks the closest same-system node within the tolerance, skipping not. With none in
        /// reach it adds a new node at p, so the first end seen fixes that node's position.
        /// </summary>
        private PipeNode NodeAt(Vec p, PipeSystem system, double tolerance, PipeNode not)
        {
            PipeNode best = null;
            double bestDistance = double.MaxValue;
            foreach (PipeNode node in Nodes)
            {
                if (node.System != system || ReferenceEquals(node, not))
                {
                    continue;
                }
                double d = (node.At - p).Length;
                if (d <= tolerance && d < bestDistance)
                {
                    best = node;
                    bestDistance = d;
                }
            }
            if (best != null)
            {
                return best;
            }
            PipeNode fresh = new PipeNode(Nodes.Count, p, system);
            Nodes.Add(fresh);
            return fresh;
        }

        // A piece of pipe that ends in the middle of another one is a tee. It
        // has to leave through all three limbs, so the run it meets is split
        // at that point before the graph is built. Runs meeting end to end do
        // not count: that is one pipe drawn in two parts.
        private static void SplitAtTees(List<Piece> pieces, double tolerance)
        {
            // A pass may expose new tees on the pieces it appended. Six passes cap the work, and a
            // pass with no split returns early.
            for (int pass = 0; pass < 6; pass++)
            {
                bool split = false;
                for (int i = 0; i < pieces.Count; i++)
                {
                    for (int end = 0; end < 2; end++)
                    {
                        Vec tip = end == 0 ? pieces[i].A : pieces[i].B;
                        for (int j = 0; j < pieces.Count; j++)
                        {
                            if (j == i || pieces[j].System != pieces[i].System)
                            {
                                continue;
                            }
                            Piece host = pieces[j];
                            Vec axis = host.B - host.A;
                            double length = axis.Length;
                            if (length <= 1e-12)
                            {
                                continue;
                            }
                            // along is the tip's projection as a fraction of the host, 0 at A and
                            // 1 at B; values outside 0..1 lie beyond the ends.
                            double along = (tip - host.A).Dot(axis) / (length * length);
                            Vec foot = host.A + axis * along;
                            // Example: host (0,0)-(10,0), tolerance 0.5, tip (4,0.1) gives along
                            // 0.4 and foot (4,0), 0.1 off the host and 4 and 6 from its ends, so
                            // the host splits. A foot within 0.5 of an end, or beyond one, is
                            // skipped.
                            if ((tip - foot).Length > tolerance
                                || along * length <= tolerance
                                || (1.0 - along) * length <= tolerance)
                            {
                                continue;
                            }
                            pieces[j] = new Piece(host.A, foot, host.System, host.Layer, host.Size);
                            // The second half is appended, so the loops and later passes test it
                            // both as a host and as a tip.
                            pieces.Add(new Piece(foot, host.B, host.System, host.Layer, host.Size));
                            // The tip is moved onto the foot so all three pieces meet at one
                            // point, which now sits on host ends and is not split again.
                            if (end == 0)
                            {
                                pieces[i] = new Piece(foot, pieces[i].B, pieces[i].System, pieces[i].Layer, pieces[i].Size);
                            }
                            else
                            {
                                pieces[i] = new Piece(pieces[i].A, foot, pieces[i].System, pieces[i].Layer, pieces[i].Size);
                            }
                            split = true;
                            break;
                        }
                    }
                }
                if (!split)
                {
                    return;
                }
            }
        }

        // The run that goes straight through a fitting. A 45 is bent, so the
        // turn-off limit decides.
        public static PipeEdge StraightOn(PipeEdge edge, PipeNode node)
        {
            // inbound points along edge into the node and outbound along the other pipe away from
            // it, so a straight run gives a dot near 1.
            Vec inbound = (node.At - edge.Other(node).At).Unit;
            PipeEdge best = null;
            // bestDot starts at cos 5°, about 0.996, so a 45 with a dot of about 0.707 yields
            // null. Among several close runs, the straightest wins.
            const double maxTurn = 5.0 * Math.PI / 180.0;
            double bestDot = Math.Cos(maxTurn);
            foreach (PipeEdge other in node.Edges)
            {
                if (ReferenceEquals(other, edge) || other.System != edge.System)
                {
                    continue;
                }
                Vec outbound = (other.Other(node).At - node.At).Unit;
                double dot = inbound.Dot(outbound);
                if (dot >= bestDot)
                {
                    best = other;
                    bestDot = dot;
                }
            }
            return best;
        }

        // The run that leaves a two-way fitting, when it turns by no more than
        // the given angle.
        public static PipeEdge BendOn(PipeEdge edge, PipeNode node, double maxDegrees)
        {
            // A tee or an end has no single continuation, so only a node with exactly two edges
            // answers.
            if (node.Edges.Count != 2)
            {
                return null;
            }
            PipeEdge other = ReferenceEquals(node.Edges[0], edge) ? node.Edges[1] : node.Edges[0];
            if (ReferenceEquals(other, edge) || other.System != edge.System)
            {
                return null;
            }
            Vec inbound = (node.At - edge.Other(node).At).Unit;
            Vec outbound = (other.Other(node).At - node.At).Unit;
            // Example: maxDegrees 50 gives a limit of cos 50°, about 0.643; a 45-degree turn has a
            // dot of about 0.707 and returns other.
            return inbound.Dot(outbound) >= Math.Cos(maxDegrees * Math.PI / 180.0) ? other : null;
        }
    }
}
