using System;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    // Per-part symbol factory: a firm block symbol when the set pairs one with the part, else the hand-drawn
    // standard shapes. Every result is an IsoSymbol with its bounds.
    internal sealed class PartSymbols
    {
        private readonly SymbolOptions options;
        private readonly SymbolSet set;   // null unless the firm-symbol mode is in force on a clean template read
        private readonly double scale;    // per-part block scale

        public PartSymbols(SymbolOptions options, double textHeight)
        {
            this.options = options;
            // A zero or negative text height falls back to 1.0, so the block scale and the
            // hand-drawn sizes never collapse to zero.
            TextHeight = textHeight > 0 ? textHeight : 1.0;
            // firm symbols ⇔ the mode is on, a set is resolved and the template read reported no problem
            var firm = options != null && options.FirmBlocks && options.Set != null && options.TemplateProblem.Length == 0;
            set = firm ? options.Set : null;
            scale = firm ? RiserSymbols.BlockScale(set, options.BlockBoxOf, TextHeight) : 1.0;
            TemplatePath = set?.TemplatePath ?? string.Empty;
        }

        public double TextHeight { get; }
        /// <summary>The resolved set's template path, or "" when every part draws hand-drawn.</summary>
        public string TemplatePath { get; }

        public IsoSymbol Make(RiserPart part, Vec axis, PartPlacement placement)
        {
            var h = TextHeight;
            // A zero-length axis is taken as +X.
            var ax = axis.Length > 1e-12 ? axis.Unit : new Vec(1, 0);
            // the axis always points toward +X
            if (ax.X < -1e-12) ax = ax * -1;

            IsoSymbol sym;
            // --- firm block symbol first: used when the set pairs a block with the part ---
            var pair = set?.Pair(part);
            var box = pair != null && pair.HasBlock ? options.BlockBoxOf(pair.Block) : null;
            // A pair without a block, or a block with no known box, falls through to the
            // hand-drawn shapes.
            if (pair != null && box != null)
            {
                var r = (placement == PartPlacement.Inline) ? Math.Atan2(ax.Y, ax.X) : 0.0;   // box along the run;
                var ca = Math.Cos(r); var sa = Math.Sin(r);                                  // other placements stay level
                var c = box.Value;
                // Bounds are the axis-aligned box of the rotated, scaled corners. For example, a
                // 0..2 by 0..1 box turned by π/2 at scale 1 gives (-1,0)..(0,2).
                var corners = new[] { c.Min, new Vec(c.Max.X, c.Min.Y), c.Max, new Vec(c.Min.X, c.Max.Y) }
                    .Select(p => new Vec((p.X * ca - p.Y * sa) * scale, (p.X * sa + p.Y * ca) * scale)).ToList();
                sym = new IsoSymbol(pair.Block, part, scale, false, null,
                    new Vec(corners.Min(p => p.X), corners.Min(p => p.Y)),
                    new Vec(corners.Max(p => p.X), corners.Max(p => p.Y)))
                {
                    Rotation = r,
                };
            }
            else
            {
                // --- hand-drawn: box parts (bar the booster pump) placed on the axis draw as equipment ---
                var isBox = PlumbingParts.IsBoxPart(part) && part != RiserPart.BoosterPump;
                var boxSize = isBox ? PlumbingParts.BoxSize(part, h) : new Vec(0, 0);
                // An inline box part draws the equipment shape but keeps its own part in the
                // symbol.
                var shapes = PlumbingParts.StandardShapes(isBox && placement == PartPlacement.Inline ? RiserPart.Equipment : part, ax, h, boxSize);
                // StandardShapes must yield at least one point, or the Min/Max below throws.
                var all = shapes.SelectMany(x => x.Item1).ToList();
                // Scale is 1.0 because hand-drawn shapes are already sized from the text height.
                sym = new IsoSymbol(null, part, 1.0, false, null,
                    new Vec(all.Min(p => p.X), all.Min(p => p.Y)),
                    new Vec(all.Max(p => p.X), all.Max(p => p.Y))) { Shapes = shapes };
            }
            sym.IsPart = true;
            // Only inline symbols carry an axis, and only box placements get ports.
            if (placement == PartPlacement.Inline) sym.Axis = ax;
            if (placement == PartPlacement.Box) sym.HasPorts = true;
            return sym;
        }
    }
}
