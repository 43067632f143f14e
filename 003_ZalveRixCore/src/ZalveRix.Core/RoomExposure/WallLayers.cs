using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// Layer names as the setups keep them: by base name, so a layer ticked in the plan also
    /// matches the same layer coming in through an xref (XREF|A-WALL, or XREF$0$A-WALL once bound).
    /// </summary>
    public static class WallLayers
    {
        /// <summary>The layer's own name, without the xref it comes from.</summary>
        public static string BaseName(string layer)
        {
            string name = (layer ?? string.Empty).Trim();
            int bar = name.LastIndexOf('|');
            if (bar >= 0) return name.Substring(bar + 1);
            int bound = name.IndexOf("$0$", StringComparison.Ordinal);
            return bound > 0 ? name.Substring(bound + 3) : name;
        }

        /// <summary>The base names, each once, in name order.</summary>
        public static List<string> Clean(IEnumerable<string> layers) =>
            (layers ?? Enumerable.Empty<string>()).Select(BaseName).Where(n => n.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Whether the layer is one of the ticked ones.</summary>
        public static bool IsWall(IEnumerable<string> ticked, string layer)
        {
            string name = BaseName(layer);
            return (ticked ?? Enumerable.Empty<string>()).Any(t => string.Equals(BaseName(t), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The layer an object draws on: one on layer 0 inside a block takes the block's layer.</summary>
        public static string Effective(string layer, string parentLayer) =>
            layer == "0" && !string.IsNullOrEmpty(parentLayer) ? parentLayer : layer;

        /// <summary>Whether the layer holds every word of the filter; an empty filter lets every layer through.</summary>
        public static bool MatchesFilter(string layer, string filter) =>
            (filter ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .All(w => (layer ?? string.Empty).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);

        public static string NoMatch(string filter) => "No layer name has \"" + (filter ?? string.Empty).Trim() + "\" in it.";

        public static string Count(int ticked, int total) => ticked + " of " + total + " layer" + (total == 1 ? string.Empty : "s") + " ticked";

        /// <summary>The count, with the MEP objects read by their type whatever their layer.</summary>
        public static string CountWithMep(int ticked, int total, string mep) => Count(ticked, total) + ", plus " + mep;

        /// <summary>The ticked layers first, each group in the order given.</summary>
        public static List<string> TickedFirst(List<string> layers, Func<string, bool> ticked) =>
            layers.Where(ticked).Concat(layers.Where(l => !ticked(l))).ToList();
    }
}
