using System.Collections.Generic;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>One point of the network where pipes meet or end, and what it carries.</summary>
    public sealed class PipeNode
    {
        internal PipeNode(int id, Vec at, PipeSystem system)
        {
            Id = id;
            At = at;
            System = system;
        }

        public int Id { get; }
        public Vec At { get; internal set; }
        public PipeSystem System { get; }
        /// <summary>
        /// IsEnd counts this list, so a node with no edges, or with three or more, is not an end.
        /// </summary>
        public List<PipeEdge> Edges { get; } = new List<PipeEdge>();

        /// <summary>True where only one pipe meets: a fixture, a cleanout, or a thing that ends.</summary>
        public bool IsEnd => Edges.Count == 1;
    }

    /// <summary>One pipe of the network between two ends, with the size the plan shows on it.</summary>
    public sealed class PipeEdge
    {
        internal PipeEdge(int id, PipeNode a, PipeNode b, PipeSystem system, string layer, string size)
        {
            Id = id;
            A = a;
            B = b;
            System = system;
            Layer = layer;
            OwnSize = size;
        }

        public int Id { get; }
        public PipeNode A { get; }
        public PipeNode B { get; }
        public PipeSystem System { get; }
        public string Layer { get; }
        public string OwnSize { get; }

        /// <summary>The loop the pipe is numbered into, or 0 where no loop is numbered.</summary>
        public int Circuit { get; internal set; }

        /// <summary>
        /// Compares by reference: A gives B, and any other node gives A, whether that node is B or
        /// on neither end.
        /// </summary>
        public PipeNode Other(PipeNode n) => ReferenceEquals(n, A) ? B : A;

        /// <summary>
        /// Length and Direction are read from the nodes' current At each time, so moving a node
        /// changes every edge on it.
        /// </summary>
        public double Length => (B.At - A.At).Length;
        /// <summary>
        /// Points from A towards B; the other way round is the negation.
        /// </summary>
        public Vec Direction => (B.At - A.At).Unit;
    }
}
