/*
 * Reads layer names as words and maps them to pipe systems, and reads block names and labels as
 * fixtures or cleanouts. Classify checks its word lists in a fixed precedence. Belongs, SystemFor
 * and Guess build on it to decide which layers a diagram kind draws, and on which system. Matching
 * is by whole word after upper-casing, except for the FIXT and PFIX test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.PlumbingIso
{
    // AIA CAD Layer Guidelines plumbing layers: P-<F><DISC>[-MOD][-MOD]. The
    // discipline letters are the system.
    public static class PipeLayers
    {
        private static readonly string[] WasteWords =
        {
            "SANR", "SAN", "SANI", "SANT", "WAST", "WASTE", "SOIL", "SW", "SS", "DRAN"
        };

        private static readonly string[] VentWords = { "VENT", "VNT" };

        private static readonly string[] ColdWords = { "CW", "CWTR", "DCW", "COLD" };

        private static readonly string[] HotWords = { "HW", "HWTR", "DHW", "HOT" };

        private static readonly string[] ReturnWords =
        {
            "HWR", "HWRT", "HWC", "DHWR", "RECIRC"
        };

        // Bare water with no temperature is taken as cold, after every other word.
        private static readonly string[] WaterWords = { "DOMW", "WATR", "WATER", "DW", "DOM" };

        private static readonly HashSet<string> FixtureWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "WC", "LAV", "UR", "SINK", "SK", "FD", "MS", "DF", "EWC",
            "SH", "SHWR", "WH", "TUB", "BT", "HB", "WB",
            "TOILET", "URINAL", "LAVATORY"
        };

        private static readonly HashSet<string> CleanoutWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "CO", "CLEANOUT", "FCO", "WCO"
        };

        /// <summary>
        /// The layer's base name is upper-cased and split on every run of characters other than
        /// letters and digits, with empty pieces dropped; digits stay attached, so "CW2" does not
        /// match "CW".
        /// </summary>
        public static List<string> Words(string layer)
        {
            return Regex.Split(WallLayers.BaseName(layer).ToUpperInvariant(), "[^A-Z0-9]+")
                .Where(w => w.Length > 0).ToList();
        }

        /// <summary>
        /// The order of the checks decides ties: vent, then return, hot, cold, waste, and bare
        /// water last. The words HW and HWR give HotWaterReturn, DOMW and HW give HotWater, and no
        /// listed word gives null.
        /// </summary>
        public static PipeSystem? Classify(string layer)
        {
            List<string> w = Words(layer);
            if (w.Any(x => VentWords.Contains(x)))
            {
                return PipeSystem.Vent;
            }
            if (w.Any(x => ReturnWords.Contains(x)))
            {
                return PipeSystem.HotWaterReturn;
            }
            if (w.Any(x => HotWords.Contains(x)))
            {
                return PipeSystem.HotWater;
            }
            if (w.Any(x => ColdWords.Contains(x)))
            {
                return PipeSystem.ColdWater;
            }
            if (w.Any(x => WasteWords.Contains(x)))
            {
                return PipeSystem.Waste;
            }
            return w.Any(x => WaterWords.Contains(x)) ? PipeSystem.ColdWater : (PipeSystem?)null;
        }

        /// <summary>
        /// The waste-and-vent kind takes only Waste and Vent; every other kind takes every system
        /// except those two.
        /// </summary>
        public static bool Belongs(DiagramKind kind, PipeSystem system)
        {
            return kind == DiagramKind.WasteAndVent
                ? system == PipeSystem.Waste || system == PipeSystem.Vent
                : system != PipeSystem.Waste && system != PipeSystem.Vent;
        }

        // The system to draw, read from the layer. A layer the naming rules do
        // not place still draws: a vent-only drawing has no water in it.
        public static PipeSystem SystemFor(DiagramKind kind, string layer)
        {
            PipeSystem? system = Classify(layer);
            if (system.HasValue && Belongs(kind, system.Value))
            {
                return system.Value;
            }
            // A layer that classifies to nothing, or to a system this kind does not show, falls
            // back by kind: a CW layer on a waste-and-vent drawing draws as Waste.
            return kind == DiagramKind.WasteAndVent ? PipeSystem.Waste : PipeSystem.ColdWater;
        }

        // Defaults to every layer in the drawing whose name places it in a
        // system this kind of drawing shows.
        public static List<string> Guess(DiagramKind kind, IEnumerable<string> layers)
        {
            // Unlike SystemFor, this leaves out unclassified layers instead of giving them a
            // default system.
            return WallLayers.Clean((layers ?? Enumerable.Empty<string>())
                .Where(n =>
                {
                    PipeSystem? system = Classify(n);
                    return system.HasValue && Belongs(kind, system.Value);
                }));
        }

        public static bool IsPicked(IEnumerable<string> picked, string layer)
        {
            return WallLayers.IsWall(picked, layer);
        }

        public static bool LooksLikeFixture(string blockName, string layer)
        {
            // A cleanout block name rules out a fixture first, so "CO-WC" is not a fixture even
            // though WC is a fixture word.
            if (IsCleanout(blockName, null))
            {
                return false;
            }
            IEnumerable<string> bare = BareWords(blockName);
            // The layer test matches FIXT or PFIX anywhere inside a word, not only as a whole
            // word.
            return bare.Any(FixtureWords.Contains)
                || Words(layer).Any(x => x.Contains("FIXT") || x.Contains("PFIX"));
        }

        public static bool IsCleanout(string blockName, string label)
        {
            if (BareWords(blockName).Any(CleanoutWords.Contains))
            {
                return true;
            }
            // "CO-7" labels a cleanout too.
            string first = BareWords(label).Take(1).FirstOrDefault();
            // Only the label's first word counts. "CO-7" gives CO, but in "7-CO" the digits are
            // stripped to an empty first word, so it is not a cleanout.
            return !string.IsNullOrEmpty(first) && CleanoutWords.Contains(first);
        }

        // Words with their trailing numbers dropped, so "WC2" reads as WC.
        private static List<string> BareWords(string text)
        {
            // Only trailing digits are cut, and a word they empty is kept, so "7" becomes an empty
            // word rather than disappearing.
            return Regex.Split((text ?? string.Empty).ToUpperInvariant(), "[^A-Z0-9]+")
                .Where(x => x.Length > 0)
                .Select(x => Regex.Replace(x, "[0-9]+$", string.Empty))
                .ToList();
        }
    }
}
