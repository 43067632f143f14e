/*
 * Maps plumbing riser parts to schedule names and stable keys, and reads a fixture's type off
 * drawn plan text. Resolve tries its sources in a fixed order: a user pick keyed by the cleaned
 * tag, then the letters before a tag's number, then the words of the block name, then the words of
 * the layer. It reports which source decided. User picks round-trip through JSON: PicksToJson
 * writes them with sorted keys, and PicksFromJson keeps only entries that name a fixture type. The
 * classification helpers compare the enum's underlying values, so their answers follow RiserPart's
 * declaration order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;
using ZalveRix.Core.Licensing;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>A leader from the plan view: its arrow end and its tail.</summary>
    public sealed class PlanLeader
    {
        public PlanLeader(Vec arrow, Vec tail) { Arrow = arrow; Tail = tail; }
        public Vec Arrow { get; }
        public Vec Tail { get; }
    }
    /// <summary>A plan's tags, resolved per fixture.</summary>
    public sealed class FixtureTagReading
    {
        /// <summary>Fixture -> its tag, as the plan authored it.</summary>
        public Dictionary<FixturePoint, string> Tags { get; } = new Dictionary<FixturePoint, string>();
        public HashSet<FixturePoint> TooClose { get; } = new HashSet<FixturePoint>();
        internal HashSet<FixturePoint> Conflicted { get; } = new HashSet<FixturePoint>();
        public Dictionary<FixturePoint, TagGuess> Guessed { get; } = new Dictionary<FixturePoint, TagGuess>();
    }

    /// <summary>The inference behind a tag whose type was guessed.</summary>
    public sealed class TagGuess
    {
        public TagGuess(TagGuessKind kind, double distanceFt)
        { Kind = kind; DistanceFt = distanceFt; }
        /// <summary>What inferred the type.</summary>
        public TagGuessKind Kind { get; }
        public double DistanceFt { get; }
    }

    /// <summary>The vocabulary of riser parts: fixtures and the other
    /// fittings that appear on a stack.</summary>
    public static class FixtureTypes
    {
        public static bool IsValveOrEquipment(RiserPart part)
        {
            // Compares underlying enum values, so every part whose value is at or above
            // ShutoffValve counts, including any declared after the listed water parts.
            return (int)part >= (int)RiserPart.ShutoffValve;
        }

        public static bool IsFixture(RiserPart part)
        {
            // Also compares underlying values: every part at or below HubDrain in the enum's
            // numeric order is a fixture.
            return (int)part <= (int)RiserPart.HubDrain;
        }

        public static bool HasFacing(RiserPart part)
        {
            // Parts up to DrinkingFountain in numeric order face a direction, plus the two
            // fittings named here. Shower and the drains after DrinkingFountain do not.
            return (int)part <= (int)RiserPart.DrinkingFountain
                || part == RiserPart.WallCleanout
                || part == RiserPart.FixtureArm;
        }

        /// <summary>What the schedule calls each part, sentence case.</summary>
        public static string Name(RiserPart part)
        {
            // No case is written for FixtureArm, so it and any value not listed fall to the
            // default text.
            switch (part)
            {
                case RiserPart.WaterCloset: return "Water closet";
                case RiserPart.Urinal: return "Urinal";
                case RiserPart.Lavatory: return "Lavatory";
                case RiserPart.Sink: return "Sink";
                case RiserPart.MopSink: return "Mop sink";
                case RiserPart.DrinkingFountain: return "Drinking fountain";
                case RiserPart.Shower: return "Shower";
                case RiserPart.FloorDrain: return "Floor drain";
                case RiserPart.FloorSink: return "Floor sink";
                case RiserPart.HubDrain: return "Hub drain";
                case RiserPart.Cleanout: return "Cleanout (CO)";
                case RiserPart.WallCleanout: return "Wall cleanout (WCO)";
                case RiserPart.FloorCleanout: return "Floor cleanout (FCO)";
                case RiserPart.ExteriorCleanout: return "Exterior cleanout (ECO)";
                case RiserPart.Vtr: return "Vent through roof (VTR)";
                case RiserPart.Aav: return "Air admittance valve";
                case RiserPart.ShutoffValve: return "Shutoff valve";
                case RiserPart.CheckValve: return "Check valve";
                case RiserPart.BalancingValve: return "Balancing valve";
                case RiserPart.PressureReducingValve: return "Pressure reducing valve";
                case RiserPart.MixingValve: return "Mixing valve";
                case RiserPart.BackflowPreventer: return "Backflow preventer";
                case RiserPart.HoseBibb: return "Hose bibb";
                case RiserPart.WaterHammerArrestor: return "Water hammer arrestor";
                case RiserPart.CirculatingPump: return "Circulating pump";
                case RiserPart.BoosterPump: return "Booster pump";
                case RiserPart.WaterHeater: return "Water heater";
                case RiserPart.ExpansionTank: return "Expansion tank";
                case RiserPart.MixingValveStation: return "Mixing valve station";
                case RiserPart.GreaseInterceptor: return "Grease interceptor";
                case RiserPart.Equipment: return "Other equipment";
                default: return "Fixture arm (for any type with no block)";
            }
        }

        /// <summary>The lower-case noun of a part, for a clause that names one.</summary>
        public static string Lower(RiserPart part)
        {
            // Invariant lower-casing keeps the result the same on every machine culture, e.g.
            // "Wall cleanout (WCO)" becomes "wall cleanout (wco)".
            return Name(part).ToLowerInvariant();
        }

        /// <summary>The stable key for a part.</summary>
        public static string Key(RiserPart part)
        {
            // The enum member name is the key, which FromKey parses back case-insensitively.
            return part.ToString();
        }

        public static RiserPart? FromKey(string key)
        {
            RiserPart part;
            // A null key becomes an empty string, and TryParse fails on it. TryParse also accepts
            // numeric text such as "999", so IsDefined is needed to reject numbers that name no
            // member.
            return Enum.TryParse((key ?? string.Empty).Trim(), true, out part) && Enum.IsDefined(typeof(RiserPart), part)
                ? (RiserPart?)part : null;
        }

        /// <summary>A fixture's plan tag, by its LETTERS: "WC-1" is a water
        /// closet, "FD2" a floor drain.</summary>
        public static RiserPart? FromTag(string tag)
        {
            // The letters must be upper case and directly followed by a digit, with at most one
            // hyphen between them. A cleaned "WC-1" or "FD2" matches, with letters "WC" or "FD",
            // but "WC" alone has no digit and yields null.
            Match match = Regex.Match(FixtureTags.Clean(tag), "^([A-Z]+)-?[0-9]");
            if (!match.Success) { return null; }
            RiserPart part;
            // Letters with a digit but not in TagLetters, such as "XY-1", give null rather than a
            // guess.
            return TagLetters.TryGetValue(match.Groups[1].Value, out part) ? (RiserPart?)part : null;
        }

        /// <summary>The upper-cased words of a string, each with any trailing
        /// number dropped, as a set.</summary>
        private static HashSet<string> Words(string text)
        {
            // Splits on every run of characters that are not a letter or digit, then strips a
            // trailing number with an optional letter after it. "LAV2" becomes "LAV" and "WC12A"
            // becomes "WC", while a word that is all number, such as "12", is dropped.
            return new HashSet<string>(
                Regex.Split((text ?? string.Empty).ToUpper(CultureInfo.InvariantCulture), "[^A-Z0-9]+")
                    .Where(x => x.Length > 0)
                    .Select(x => Regex.Replace(x, "[0-9]+[A-Z]?$", string.Empty))
                    .Where(x => x.Length > 0),
                StringComparer.Ordinal);
        }

        /// <summary>The fixture the words mean, or null where they do not
        /// decide between types.</summary>
        public static RiserPart? FromWords(string text)
        {
            System.Collections.Generic.HashSet<string> words = Words(text);
            // Empty, null or all-punctuation text gives no words and so no type.
            if (words.Count == 0) { return null; }
            // True when the word set holds at least one of the given words, matched exactly and
            // case-sensitively against the upper-cased set.
            System.Func<string[], bool> any = delegate(string[] xs)
            {
                return System.Linq.Enumerable.Any<string>((System.Collections.Generic.IEnumerable<string>)xs, new System.Func<string, bool>(words.Contains));
            };
            // The compound types are tested first because their words overlap later ones. "SERVICE
            // SINK" must become a mop sink before the bare "SINK" test below would call it a sink.
            if (any(new string[] { "MOP", "MSB", "MS", "MOPSINK" })
                || any(new string[] { "SERVICE" }) && any(new string[] { "SINK", "BASIN" }))
            { return RiserPart.MopSink; }
            if (any(new string[] { "FS", "FLOORSINK" })
                || any(new string[] { "FLOOR" }) && any(new string[] { "SINK" }))
            { return RiserPart.FloorSink; }
            // "FLOOR SINK" has already returned above, so here "FLOOR" only pairs with "DRAIN".
            if (any(new string[] { "FD", "FLOORDRAIN" })
                || any(new string[] { "FLOOR", "AREA", "TRENCH" }) && any(new string[] { "DRAIN" }))
            { return RiserPart.FloorDrain; }
            if (any(new string[] { "HD", "HUB" })) { return RiserPart.HubDrain; }
            if (any(new string[] { "EWC", "DF", "EDF", "DFN", "FOUNTAIN", "COOLER", "DRINKING", "BOTTLE" }))
            { return RiserPart.DrinkingFountain; }
            // The remaining types are collected rather than returned at once, so text naming two
            // of them, e.g. "WC LAV", gives two kinds and so null.
            var kinds = new System.Collections.Generic.List<RiserPart>();
            if (any(new string[] { "WC", "TOILET", "CLOSET", "WATERCLOSET" })) { kinds.Add(RiserPart.WaterCloset); }
            if (any(new string[] { "UR", "URINAL" })) { kinds.Add(RiserPart.Urinal); }
            if (any(new string[] { "LAV", "LAVATORY", "LAVATORIES" })) { kinds.Add(RiserPart.Lavatory); }
            if (any(new string[] { "SINK", "SK" })) { kinds.Add(RiserPart.Sink); }
            if (any(new string[] { "SHOWER", "SHWR", "SHR", "SH" })) { kinds.Add(RiserPart.Shower); }
            // Exactly one kind decides. None, or more than one, leaves the type undecided.
            return kinds.Count == 1 ? kinds[0] : (RiserPart?)null;
        }

        /// <summary>An item's type read off drawn text: the user's pick for
        /// its tag, else its tag letters, else the words of its block name,
        /// else the words of its layer.</summary>
        /// <returns>The type read off the text (or null) and where it was
        /// read.</returns>
        public static (RiserPart? part, TypeSource source) Resolve(
            string tag, string blockName, string layer, IReadOnlyDictionary<string, RiserPart> picked)
        {
            // The pick lookup uses the same cleaning as TagKey, so picks loaded by PicksFromJson
            // match here.
            string key = FixtureTags.Clean(tag);
            RiserPart bound;
            // A user pick wins over every reading of the text, but only when the cleaned tag is
            // non-empty.
            if (key.Length > 0 && picked != null && picked.TryGetValue(key, out bound))
            { return (bound, TypeSource.Picked); }

            RiserPart? found = FromTag(tag);
            // Tag letters count only when they name a fixture. Otherwise reading falls through to
            // the block name.
            if (found.HasValue && IsFixture(found.Value))
            { return (found.Value, TypeSource.TagLetters); }
            found = FromWords(blockName);
            if (found.HasValue) { return (found.GetValueOrDefault(), TypeSource.BlockName); }
            // Layer words are filtered of structural words first, so a layer like "P-FIXT-LAV"
            // reads only as "LAV".
            found = FromWords(LayerWords(layer));
            if (found.HasValue) { return (found.GetValueOrDefault(), TypeSource.Layer); }
            // Reached only when every source failed, so found is null here.
            return (found, TypeSource.None);
        }

        /// <summary>A fixture's LAYER read as words, with the plan's own
        /// layer-structure words ("P", "PFIX", "PLBG" ...) left out.</summary>
        private static string LayerWords(string layer)
        {
            // Words has already dropped trailing numbers, so a word such as "PLBG2" is removed as
            // "PLBG". The survivors are rejoined with spaces, and FromWords splits them again.
            return string.Join(" ", Words(layer).Where(w =>
                w != "P" && w != "FIXT" && w != "PFIX" && w != "FIXTURE" && w != "FIXTURES" && w != "PLBG" && w != "PLUMB"));
        }

        public static string TagKey(string tag)
        {
            return FixtureTags.Clean(tag);
        }

        /// <summary>The user-chosen types, tag -> part key, as canonical JSON.</summary>
        public static string PicksToJson(IReadOnlyDictionary<string, RiserPart> picks)
        {
            var root = new JsonObject();
            // The version marker is written but PicksFromJson does not check it.
            root.Add("version", 1L);
            var types = new JsonObject();
            // A null dictionary writes an empty "types" object. Ordinal key order makes the same
            // picks produce the same text whatever their insertion order.
            foreach (var kv in (picks ?? new Dictionary<string, RiserPart>())
                .OrderBy(x => x.Key, StringComparer.Ordinal))
            { types.Add(kv.Key, Key(kv.Value)); }
            root.Add("types", types);
            return LicenseJson.Canonical(root);
        }

        public static Dictionary<string, RiserPart> PicksFromJson(string json)
        {
            var picks = new Dictionary<string, RiserPart>(StringComparer.Ordinal);
            // Empty or whitespace-only JSON gives an empty set of picks, not an error.
            if (string.IsNullOrWhiteSpace(json)) { return picks; }
            try
            {
                var root = LicenseJson.Parse(json) as JsonObject;
                var types = root == null ? null : root.Get("types") as JsonObject;
                // A root that is not an object, or a missing or non-object "types", also gives no
                // picks.
                if (types == null) { return picks; }
                foreach (var kv in types.Pairs)
                {
                    // A value that is not a string reaches FromKey as null and so yields no part.
                    var part = FromKey(kv.Value as string);
                    // Keys are re-cleaned on load. Two keys that clean to the same tag collapse,
                    // and the later pair wins.
                    var itemTag = TagKey(kv.Key);
                    // Entries naming a non-fixture part or an empty tag are skipped silently,
                    // matching what Resolve accepts from tag letters.
                    if (part.HasValue && IsFixture(part.Value) && itemTag.Length > 0)
                    { picks[itemTag] = part.Value; }
                }
            }
            catch (FormatException)
            {
                // A parse failure discards entries already read, so a caller never gets a partial
                // set.
                picks.Clear();
            }
            return picks;
        }

        /// <summary>The fixture types.</summary>
        public static readonly IReadOnlyList<RiserPart> Fixtures = new[]
        {
            RiserPart.WaterCloset, RiserPart.Urinal, RiserPart.Lavatory,
            RiserPart.Sink, RiserPart.MopSink, RiserPart.DrinkingFountain,
            RiserPart.Shower, RiserPart.FloorDrain, RiserPart.FloorSink,
            RiserPart.HubDrain,
        };

        /// <summary>Waste and vent fittings.</summary>
        public static readonly IReadOnlyList<RiserPart> Parts = new[]
        {
            RiserPart.Cleanout, RiserPart.WallCleanout, RiserPart.FloorCleanout,
            RiserPart.ExteriorCleanout, RiserPart.Vtr, RiserPart.Aav,
            RiserPart.FixtureArm,
        };

        /// <summary>The water fittings and equipment.</summary>
        public static readonly IReadOnlyList<RiserPart> WaterParts = new[]
        {
            RiserPart.ShutoffValve, RiserPart.CheckValve, RiserPart.BalancingValve,
            RiserPart.PressureReducingValve, RiserPart.MixingValve,
            RiserPart.BackflowPreventer, RiserPart.HoseBibb, RiserPart.WaterHammerArrestor,
            RiserPart.CirculatingPump, RiserPart.BoosterPump, RiserPart.WaterHeater,
            RiserPart.ExpansionTank, RiserPart.MixingValveStation, RiserPart.GreaseInterceptor,
            RiserPart.Equipment,
        };

        /// <summary>Fixture tag letters -> the fixture they name.</summary>
        private static readonly Dictionary<string, RiserPart> TagLetters = new Dictionary<string, RiserPart>(StringComparer.Ordinal)
        {
            ["WC"] = RiserPart.WaterCloset,
            ["UR"] = RiserPart.Urinal,
            ["LAV"] = RiserPart.Lavatory,
            ["LV"] = RiserPart.Lavatory,
            ["SK"] = RiserPart.Sink,
            ["SINK"] = RiserPart.Sink,
            ["MSB"] = RiserPart.MopSink,
            ["MS"] = RiserPart.MopSink,
            ["EWC"] = RiserPart.DrinkingFountain,
            ["DF"] = RiserPart.DrinkingFountain,
            ["EDF"] = RiserPart.DrinkingFountain,
            ["DFN"] = RiserPart.DrinkingFountain,
            ["SH"] = RiserPart.Shower,
            ["SHR"] = RiserPart.Shower,
            ["SHWR"] = RiserPart.Shower,
            ["FD"] = RiserPart.FloorDrain,
            ["FS"] = RiserPart.FloorSink,
            ["HD"] = RiserPart.HubDrain,
        };
    }
}
