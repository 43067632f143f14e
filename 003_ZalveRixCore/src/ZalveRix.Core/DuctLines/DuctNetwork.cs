using System.Collections.Generic;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    /// <summary>One point of the duct graph where center lines meet or end, and the system it carries.</summary>
    public sealed class DuctNode
    {
        internal DuctNode(int id, Vec at, string system)
        {
            Id = id;
            At = at;
            System = system;
        }

        public int Id { get; }
        public Vec At { get; internal set; }
        public string System { get; }
        public List<DuctEdge> Edges { get; } = new List<DuctEdge>();

        /// <summary>The two ducts that run straight through here, where four or more meet.</summary>
        public (DuctEdge, DuctEdge)? Main { get; internal set; }
    }

    /// <summary>One center line of the graph between two nodes, with the drawing objects it was read from.</summary>
    public sealed class DuctEdge
    {
        internal DuctEdge(int id, DuctNode a, DuctNode b, string layer)
        {
            Id = id;
            A = a;
            B = b;
            Layer = layer;
        }

        public int Id { get; }
        public DuctNode A { get; }
        public DuctNode B { get; }
        public string Layer { get; }

        /// <summary>The read order of the objects drawn along this line.</summary>
        public HashSet<int> Sources { get; } = new HashSet<int>();

        /// <summary>Read from an AutoCAD MEP duct object.</summary>
        public bool Mep { get; internal set; }

        /// <summary>A line with no object to erase (inside a block used more than once, an xref, an MEP duct) stays single-line.</summary>
        public bool KeptSingle => Sources.Count == 0;

        public DuctNode Other(DuctNode n) => ReferenceEquals(n, A) ? B : A;

        public double Length => (B.At - A.At).Length;

        /// <summary>The unit direction of this line away from <paramref name="n"/>.</summary>
        public Vec Out(DuctNode n) => (Other(n).At - n.At).Unit;
    }
}
