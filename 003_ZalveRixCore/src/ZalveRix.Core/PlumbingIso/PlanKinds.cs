using System.Collections.Generic;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>What a line of plan text says: a stack note, a continuation, or neither.</summary>
    public enum TextKind
    {
        /// <summary>
        /// None comes first, so it is the value a TextKind takes before anything is read.
        /// </summary>
        None,
        Stack,
        Full,
    }

    /// <summary>How many times each way an isometric drawing is wrong, and where.</summary>
    public sealed class IsoClashCount
    {
        /// <summary>
        /// One counter for each kind of clash. Where gathers the positions for all kinds together.
        /// </summary>
        public int PipeOverlaps, Crossings, CrossNearJoint, DoubleBack, CloseParallel, JoinsClose, FalseJoint,
            CrossUnbroken, LeaderOnPipe, PipeOnFixture, LabelOnLine, SizeOffPipe, LabelOnLabel;
        public List<Vec> Where { get; } = new List<Vec>();
    }
}

// Named by usings in IsoClashes.cs and IsoBuilder.Cleanouts.cs; nothing from them is used.
namespace ZalveRix.Core.PplBlocks { }
namespace ZalveRix.Core.Geometry { }
namespace ZalveRix.Core.PlumbingSymbols { }
