using System;
using System.Collections.Generic;

namespace ZalveRix.Core.PlumbingIso
{
    // ---- What the symbol run is given -------------------------------------------
    public sealed class SymbolOptions
    {
        public string PairsFileName { get; set; } = string.Empty;
        public bool FirmBlocks { get; set; }
        /// <summary>
        /// Never null unless a caller assigns null.
        /// </summary>
        public IReadOnlyDictionary<string, RiserPart> Picks { get; set; }
            = new Dictionary<string, RiserPart>();
        // The measured box of a named block; null where none is read.
        public Func<string, BlockBox?> BlockBoxOf { get; set; } = _ => null;
        // The resolved symbol set.
        public SymbolSet Set { get; set; }
        /// <summary>
        /// Reaches the plan's Problems only when FirmBlocks is set.
        /// </summary>
        public string TemplateProblem { get; set; } = string.Empty;
    }
}
