using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.DuctLines
{
    /// <summary>Which layers hold the duct lines.</summary>
    public static class DuctLayers
    {
        /// <summary>
        /// The comparer is ordinal and Words upper-cases before the lookup, so the entries in both
        /// sets must stay in upper case.
        /// </summary>
        static readonly HashSet<string> DuctWords = new(System.StringComparer.Ordinal)
        {
            "DUCT","DUCTS","HVAC","SUPP","SUPPLY","SUPL","RETN","RETURN",
            "RTRN","EXHS","EXHAUST","EXH","OA","OUTSIDE","SA","RA","EA",
        };

        // words that mark annotation or equipment layers rather than duct lines
        static readonly HashSet<string> NotDuctWords = new(System.StringComparer.Ordinal)
        {
            "TEXT","ANNO","IDEN","DIMS","NOTE","TAG","SYMB","PATT","HATCH",
            "GRID","EQPM","EQUIP","DIFF","GRIL",
        };

        /// <summary>Duct layers hide in project prefixes and their separators:
        /// P2-HVAC-EXH3, P2-DUCT-MAIN-EXH2. The words come out the same way the
        /// walls' do.</summary>
        public static List<string> Words(string layer) => Regex
            .Split(WallLayers.BaseName(layer).ToUpperInvariant(), "[^A-Z0-9]+")
            .Where(w => w.Length > 0).ToList();

        public static bool LooksLikeDuct(string layer)
        {
            // Only whole words match. EXH3 is not EXH, so such a layer passes only through another
            // word, like HVAC.
            var words = Words(layer);
            // A duct word is needed, and any excluding word refuses the layer.
            return words.Any(DuctWords.Contains)
                && !words.Any(NotDuctWords.Contains);
        }

        /// <summary>The layers whose names look like duct layers - no geometry
        /// needed.</summary>
        public static List<string> Guess(IEnumerable<string> layers) =>
            WallLayers.Clean((layers ?? Enumerable.Empty<string>())
                .Where(LooksLikeDuct));

        /// <summary>
        /// Duct layer picks follow the same rule as wall layer picks.
        /// </summary>
        public static bool IsPicked(IEnumerable<string> picked, string layer) =>
            WallLayers.IsWall(picked, layer);

        /// <summary>Goes by object type, not by layer: a class name holding
        /// "Duct" passes, unless it names a fitting, label, flag, tag, style,
        /// display, size or custom object.</summary>
        public static bool IsDuctClass(string className)
        {
            // A null class name counts as empty and so never passes.
            var c = className ?? string.Empty;
            // Both tests are case-insensitive substring matches. "Disp" catches any name that
            // holds it, such as a display class.
            return c.IndexOf("Duct", StringComparison.OrdinalIgnoreCase) >= 0
                && !new[] { "Fitting","Label","Flag","Tag","Style","Disp","Size","Custom" }
                    .Any(s => c.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
