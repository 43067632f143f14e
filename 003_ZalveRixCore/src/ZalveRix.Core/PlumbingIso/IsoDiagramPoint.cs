/*
 * Plain data records for the symbol step of an isometric riser diagram. A DrawnFixture holds what
 * the builder drew for one fixture. An IsoSymbol holds the symbol chosen for a mark: its block or
 * trap polyline, offsets from the mark's centre, and flags. Record reads those flags to turn each
 * symbol into SymbolPlacement entries, trap polylines and SymbolNote entries, and gathers them in
 * a SymbolPlan with per-category counts. BlockBox carries a block's measured extent, which
 * BlockScale uses to size fixture blocks.
 */
using ZalveRix.Core.Align;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.PlumbingIso
{
    public sealed class DrawnFixture
    {
        /// <summary>
        /// A null tag is stored as an empty string, so the tag-length filter in Fixtures and
        /// TagRows never meets null.
        /// </summary>
        internal DrawnFixture(IsoMark mark, FixturePoint fixture, string tag, Vec planAt, Vec pipeDirection)
            => (Mark, Fixture, Tag, PlanAt, PipeDirection) = (mark, fixture, tag ?? string.Empty, planAt, pipeDirection);
        public IsoMark Mark { get; }
        public FixturePoint Fixture { get; }
        public string Tag { get; }
        public Vec PlanAt { get; }
        public Vec PipeDirection { get; }
        /// <summary>
        /// The trap opens away from the run. A direction of (3,0) gives Left, and (-2,5) gives
        /// Right. A purely vertical (0,4) falls inside the 1e-9 band and also gives Left.
        /// </summary>
        public Facing Wanted => RiserSymbols.FacingAwayFrom(PipeDirection);
    }

    // ---- A picked block, and exactly what it was given -------------------------
    public readonly struct BlockBox
    {
        public BlockBox(Vec min, Vec max) { Min = min; Max = max; }
        public Vec Min { get; } public Vec Max { get; }
        /// <summary>
        /// For example, Min.Y 2 and Max.Y 5 give 3. BlockScale ignores any box whose height is 1e-9
        /// or less.
        /// </summary>
        public double Height => Max.Y - Min.Y;
    }

    public sealed class IsoSymbol
    {
        // The design tag of the fixture this symbol is.
        internal string Tag { get; set; } = string.Empty;
        /// <summary>
        /// Lo and Hi are offsets from the mark's centre. TurnedOver negates and swaps them (the new
        /// Lo is the old Hi negated), so Lo stays the lower corner.
        /// </summary>
        internal IsoSymbol(string block, RiserPart part, double scale, bool mirror,
            IReadOnlyList<Vec> trap, Vec lo, Vec hi)
            => (Block, Part, Scale, Mirror, Trap, Lo, Hi) = (block, part, scale, mirror, trap, lo, hi);

        public string Block { get; }
        public RiserPart Part { get; }
        public double Scale { get; }
        public bool Mirror { get; }
        public IReadOnlyList<Vec> Trap { get; }
        public Vec Lo { get; }
        public Vec Hi { get; }
        /// <summary>
        /// In Record, symbols without this flag are counted as vent terminals or, for any other
        /// part, as cleanouts.
        /// </summary>
        internal bool IsFixture { get; set; }
        // Each outline's points and whether it is hatched.
        public IReadOnlyList<(IReadOnlyList<Vec> Points, bool Hatch)> Shapes { get; internal set; }
        // Radians about the part's own origin.
        public double Rotation { get; internal set; }
        /// <summary>
        /// Record skips part symbols entirely: they are neither placed nor counted.
        /// </summary>
        internal bool IsPart { get; set; }
        internal Vec? Axis { get; set; }
        internal Vec? SidePort { get; set; }
        internal PipeSystem? EndOf { get; set; }
        internal bool HasPorts { get; set; }
        public bool Water { get; internal set; }
        /// <summary>
        /// An untyped fixture is counted as a trap fixture even when it has a block. It is also
        /// grouped by tag into one TrapOnly note.
        /// </summary>
        internal bool NoType { get; set; }
        /// <summary>
        /// When set, Record adds a fixture-arm note at the mark's centre.
        /// </summary>
        internal RiserPart? ArmFor { get; set; }
        // Where the block's origin sits from its station
        public Vec Insert { get; internal set; }
        public bool Plain { get; internal set; }
        internal IsoSymbol Mirrored { get; set; }
    }

    public sealed class SymbolPlacement
    {
        internal SymbolPlacement(string block, Vec at, double scale, bool mirror, RiserPart part, string tag)
            => (Block, At, Scale, Mirror, Part, Tag) = (block, at, scale, mirror, part, tag);
        public string Block { get; }
        public Vec At { get; }
        public double Scale { get; }
        public bool Mirror { get; }
        public RiserPart Part { get; }
        public string Tag { get; }
    }

    public sealed class SymbolNote
    {
        internal SymbolNote(string text, Vec diagramAt) => (Text, DiagramAt) = (text, diagramAt);
        public string Text { get; }
        public Vec DiagramAt { get; }
    }

    public sealed class SymbolPlan
    {
        public string PairsFileName { get; internal set; } = string.Empty;
        public string TemplatePath { get; internal set; } = string.Empty;
        public List<SymbolPlacement> Blocks { get; } = new List<SymbolPlacement>();
        /// <summary>
        /// Each trap is stored as absolute points: the symbol's offsets plus its mark's centre.
        /// </summary>
        public List<IReadOnlyList<Vec>> Traps { get; } = new List<IReadOnlyList<Vec>>();
        public List<SymbolNote> TrapOnly { get; } = new List<SymbolNote>();
        public List<SymbolNote> FixtureArm { get; } = new List<SymbolNote>();
        public List<string> Problems { get; } = new List<string>();
        internal SymbolPlan(IsoDiagram diagram) { Diagram = diagram; }
        public IsoDiagram Diagram { get; }
        /// <summary>
        /// When this is set and the options carry a template problem, Record adds that problem to
        /// Problems.
        /// </summary>
        public bool FirmBlocks { get; internal set; }
        public int FirmFixtures { get; internal set; }
        public int TrapFixtures { get; internal set; }
        public int PlainFixtures { get; internal set; }
        public int OutlineFixtures { get; internal set; }
        public int Cleanouts { get; internal set; }
        public int Vtrs { get; internal set; }

        /// <summary>
        /// Names are compared case-insensitively, so "WC" and "wc" appear once, in the casing met
        /// first.
        /// </summary>
        public IEnumerable<string> BlockNames => Blocks.Select(b => b.Block).Distinct(StringComparer.OrdinalIgnoreCase);

        // The diagram's Min when the plan was recorded; Shift is how far it has moved since.
        internal Vec BuiltMin { get; set; } = default;
        /// <summary>
        /// If Record saw Min (10,5) and the diagram's Min is now (12,5), Shift is (2,0). Right
        /// after Record it is zero.
        /// </summary>
        public Vec Shift => Diagram.Min - BuiltMin;
    }
}
