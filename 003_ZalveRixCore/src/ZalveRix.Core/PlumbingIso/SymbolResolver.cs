using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    // Hands out the symbol a fixture draws: the firm block with its type's arm, that arm on its own,
    // or a trap when there is no arm nor block. Asking whether a name is a block, and how big it is,
    // go through the options so nothing here touches a drawing.
    internal sealed class SymbolResolver
    {
        private readonly SymbolSet set;
        private readonly double scale;
        /// <summary>
        /// Kept free of duplicates, ignoring case, by BoxOf.
        /// </summary>
        private readonly System.Collections.Generic.List<string> missing = new System.Collections.Generic.List<string>();

        public SymbolResolver(SymbolOptions options, double textHeight, double riserLength)
        {
            Options = options ?? throw new System.ArgumentNullException(nameof(options));
            // A height of zero or less is treated as 1, so the outlines and traps still have size.
            TextHeight = textHeight > 0 ? textHeight : 1;
            // For example, a riser length of 10 gives 4. With no length and a text height of 2.5,
            // it gives 2.5 * 6 * 0.4 = 6.
            TieDepth = (riserLength > 0 ? riserLength : TextHeight * 6) * 0.4;

            // All three must hold; without them there is no set, and the scale is 1.
            Firm = options.FirmBlocks && options.Set != null && options.TemplateProblem.Length == 0;
            set = Firm ? options.Set : null;
            scale = Firm ? RiserSymbols.BlockScale(set, options.BlockBoxOf, TextHeight) : 1;
        }
        public SymbolOptions Options { get; }
        public double TextHeight { get; }
        // How far a fixture's pipe goes into its fixture, in drawing units: 40% of the riser length.
        public double TieDepth { get; }

        // Firm blocks are in use, and the template is readable.
        public bool Firm { get; }

        // Block names that were asked for and are not there, in the order asked for.
        public System.Collections.Generic.IReadOnlyList<string> Missing => missing;

        /// <summary>
        /// Each name that has no box is recorded once, even though lookups repeat for both facings
        /// and every fixture.
        /// </summary>
        private BlockBox? BoxOf(string block)
        {
            BlockBox? box = Options.BlockBoxOf(block);
            if (box == null && !missing.Contains(block, System.StringComparer.OrdinalIgnoreCase))
                missing.Add(block);
            return box;
        }

        public IsoSymbol Fixture(FixturePoint f, string tag, Vec pipeDirection)
        {
            Facing wanted = RiserSymbols.FacingAwayFrom(pipeDirection);
            IsoSymbol symbol = Fixture(f, tag, wanted);
            // The opposite-facing symbol is built up front, so the caller can swap sides without
            // resolving the type again.
            if (symbol.Trap != null || FixtureTypes.HasFacing(symbol.Part))
                symbol.Mirrored = Fixture(f, tag, wanted == Facing.Left ? Facing.Right : Facing.Left);
            return symbol;
        }

        public IsoSymbol WaterFixture(FixturePoint f, string tag)
        {
            // The type is resolved whether or not firm blocks are in use. An unknown type keeps
            // the FixtureArm part, and its bounds come from the outline points.
            RiserPart? type = FixtureTypes.Resolve(tag, f.Name, f.Layer, Options.Picks).part;
            System.Collections.Generic.List<Vec> loop = RiserSymbols.WaterOutline(type, new Vec(0, 0), TextHeight);
            return new IsoSymbol(null, type ?? RiserPart.FixtureArm, 1, false, loop,
                new Vec(loop.Min(p => p.X), loop.Min(p => p.Y)),
                new Vec(loop.Max(p => p.X), loop.Max(p => p.Y))) { IsFixture = true, Tag = tag ?? string.Empty, Water = true };
        }

        private IsoSymbol Fixture(FixturePoint f, string tag, Facing wanted)
        {
            RiserPart? type = FixtureTypes.Resolve(tag, f.Name, f.Layer, Options.Picks).part;
            // The block lookup uses only the firm type. The raw type still decides the built-in
            // trap and NoType below.
            RiserPart? resolved = Firm ? type : null;

            string block = null;
            RiserPart fallback = RiserPart.FixtureArm;
            Facing drawn = Facing.Left;
            RiserPart? armFor = null;

            if (set != null && resolved.HasValue)
            {
                SymbolPair pair = set.Pair(resolved.Value);
                // A pair counts only if its block is also found in the template. Otherwise the
                // fallbacks below are tried.
                if (pair.HasBlock && BoxOf(pair.Block) != null)
                {
                    block = pair.Block;
                    fallback = resolved.Value;
                    drawn = pair.Facing;
                }
                else if (pair.Use == PairUse.Trap || RiserSymbols.HasBuiltInTrap(resolved))
                {
                    fallback = resolved.Value;
                }
                else
                {
                    // The type's arm. A type is never left out of the drawing because its block is
                    // not there; it is drawn with the block that is.
                    armFor = resolved.Value;
                    SymbolPair arm = set.Pair(RiserPart.FixtureArm);
                    if (arm.HasBlock && BoxOf(arm.Block) != null)
                    {
                        block = arm.Block;
                        drawn = arm.Facing;
                    }
                }
            }
            else if (set != null && Firm)
            {
                SymbolPair arm = set.Pair(RiserPart.FixtureArm);
                if (arm.HasBlock && BoxOf(arm.Block) != null)
                {
                    block = arm.Block;
                    drawn = arm.Facing;
                }
            }

            IsoSymbol symbol;
            if (block != null)
            {
                // The block is assigned only after BoxOf returned a box for it.
                BlockBox a = Options.BlockBoxOf(block).Value;
                // Only parts that have a facing are mirrored; the others keep their drawn
                // orientation.
                bool mirrored = FixtureTypes.HasFacing(fallback) && drawn != wanted;
                // Mirroring swaps and negates the X extents. For example, X from -2 to 5 at scale
                // 2 becomes -10 to 4.
                double minX = (mirrored ? -a.Max.X : a.Min.X) * scale;
                double maxX = (mirrored ? -a.Min.X : a.Max.X) * scale;
                symbol = new IsoSymbol(block, fallback, scale, mirrored, null,
                    new Vec(minX, a.Min.Y * scale), new Vec(maxX, a.Max.Y * scale));
            }
            else
            {
                // This uses the raw type, so a fixture with a built-in trap gets its plain
                // connection even without firm blocks.
                bool builtIn = RiserSymbols.HasBuiltInTrap(type);
                var path = builtIn ? RiserSymbols.PlainPath(new Vec(0, 0), TextHeight, wanted)
                    : RiserSymbols.TrapPath(new Vec(0, 0), TextHeight, wanted);
                symbol = new IsoSymbol(null, builtIn ? type.Value : fallback, 1, false, path,
                    new Vec(path.Min(p => p.X), path.Min(p => p.Y)),
                    new Vec(path.Max(p => p.X), path.Max(p => p.Y))) { Plain = builtIn };
            }

            symbol.IsFixture = true;
            symbol.Tag = tag ?? string.Empty;
            // Only the firm path reports a missing type; without blocks every fixture draws the
            // same way anyway.
            symbol.NoType = Firm && !type.HasValue;
            symbol.ArmFor = armFor;
            return symbol;
        }

        // A cleanout draws the firm's block for its kind of cleanout, or failing that the firm's plain
        // cleanout block; with neither paired there is no symbol.
        public IsoSymbol Cleanout(FixturePoint block)
        {
            // Without firm blocks there is no cleanout symbol at all.
            if (set == null)
                return null;
            RiserPart which = RiserSymbols.CleanoutKind(block?.Name, block?.Label);
            SymbolPair pair = set.Pair(which);
            // A specific cleanout kind with no block falls back to the plain cleanout pair.
            if (!pair.HasBlock && which != RiserPart.Cleanout)
                pair = set.Pair(RiserPart.Cleanout);
            if (!pair.HasBlock)
                return null;
            return Block(pair.Block, which);
        }

        // The vent through the roof is a firm-owned block, never a trapezoid imitation.
        public IsoSymbol Vtr()
        {
            if (set == null)
                return null;
            SymbolPair pair = set.Pair(RiserPart.Vtr);
            return pair.HasBlock ? Block(pair.Block, RiserPart.Vtr) : null;
        }

        private IsoSymbol Block(string name, RiserPart part)
        {
            // A block paired but absent from the template gives no symbol. Its name is then listed
            // in Missing.
            if (!(BoxOf(name) is BlockBox box))
                return null;
            return new IsoSymbol(name, part, scale, false, null, box.Min * scale, box.Max * scale);
        }
    }
}
