using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    // What the closure pieces (Selectors, PartChecks, Scopes and Cleanouts) call and none of them holds.
    public static partial class IsoBuilder
    {
        /// <summary>A pipe drawn as a pipe of the network (a run, a bridge or a bend), not a point.</summary>
        private static bool CyclePipe(PipeEdge e) => e.Length > 1e-9;

        /// <summary>Whether a run goes mostly along X.</summary>
        private static bool AlongX(PipeEdge e) => Math.Abs(e.B.At.X - e.A.At.X) >= Math.Abs(e.B.At.Y - e.A.At.Y);

        private struct EdgeRef
        {
            public PipeEdge edge;
        }

        /// <summary>The sizes a run's labels reach along it, and the pipes none reaches.</summary>
        private sealed class SizeSpread
        {
            public BuildScope owner;
            public Dictionary<PipeEdge, HashSet<string>> reach;
            public Func<PipeEdge, bool> openCheck;

            /// <summary>
            /// Open means no size has been assigned to the pipe.
            /// </summary>
            internal bool IsOpen(PipeEdge e) => !owner.sizes.ContainsKey(e);
        }

        private sealed partial class LoopNodeScope
        {
            public Func<PipeEdge, bool> edgeCheck;
        }

        private sealed partial class Selectors
        {
            internal static readonly Selectors Instance = new Selectors();
            internal static Func<PipeEdge, int> EdgeOrderSelector, TieBreakSelector;
            internal static Func<PipeEdge, double> EdgeSpanSelector, LongestSelector;
            internal static Func<ValueTuple<Vec, PipeNode>, int> TieOrderSelector;
            internal static Func<PipeEdge, bool> TieEdgeSelector;
            internal static Func<KeyValuePair<PipeNode, Vec>, Vec> NewAtSelector, OldAtSelector;

            /// <summary>
            /// Ordering by Id gives a repeatable order wherever lengths or positions tie.
            /// </summary>
            internal int EdgeOrder(PipeEdge e) => e.Id;
            internal double EdgeSpan(PipeEdge e) => e.Length;
            internal double Longest(PipeEdge e) => e.Length;
            internal int TieBreak(PipeEdge e) => e.Id;
            internal int TieOrder(ValueTuple<Vec, PipeNode> t) => t.Item2.Id;
            internal bool IsTieEdge(PipeEdge e) => e.System == PipeSystem.Vent;
            // byOld is keyed by where a node stood before the shift, and gives where it stands after.
            internal Vec NewAt(KeyValuePair<PipeNode, Vec> p) => p.Key.At;
            internal Vec OldAt(KeyValuePair<PipeNode, Vec> p) => p.Value;
        }

        private sealed partial class BuildScope
        {
            /// <summary>
            /// Both names go through fixtureText, so each gives an empty string when nothing is in
            /// reach.
            /// </summary>
            internal string LabelAt(Vec at) => fixtureText(at);

            internal string NearPlace(Vec at) => fixtureText(at);

            internal bool IsContinued(PipeNode n) => continuations.ContainsKey(n);

            internal string FixtureName(FixturePoint f) => TagOf(f);
        }
    }
}
