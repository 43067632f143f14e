using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZalveRix.Core.Licensing;

namespace ZalveRix.Core.PlumbingIso
{
    // What a block in the firm's template is changed into. A fixture arm or a
    // trap stands in for a fixture that has no block. Only fixtures may take
    // either choice; every other part can only be drawn or left out.
    public enum PairUse { Block, None, FixtureArm, Trap }

    // One firm-template block standing in for a part of the riser. The block's
    // facing is kept with it.
    public sealed class SymbolPair
    {
        public SymbolPair(RiserPart part, PairUse use, string block = "",
            Facing facing = Facing.Left, bool guessed = false)
        {
            Part = part;
            Use = use;
            // Block is cleared for any use but Block, so a name read alongside another choice is
            // dropped here.
            Block = use == PairUse.Block ? (block ?? string.Empty).Trim() : string.Empty;
            Facing = facing;
            Guessed = guessed;
        }

        public RiserPart Part { get; }

        public PairUse Use { get; set; }

        public string Block { get; set; }

        public Facing Facing { get; set; }

        public bool Guessed { get; set; }

        /// <summary>
        /// A Block choice with an empty name does not count as paired.
        /// </summary>
        public bool HasBlock { get { return Use == PairUse.Block && Block.Length > 0; } }
    }

    // The fixture picture a riser is drawn with: which firm-template block
    // stands for each part of it. Saved as a .swsym file so it can be shared;
    // the same file loads back here.
    public sealed class SymbolSet
    {
        public const string Extension = ".swsym";

        public const string DefaultFileName = "Firm riser symbols" + Extension;

        public string TemplatePath { get; set; } = string.Empty;

        public List<SymbolPair> Pairs { get; } = new List<SymbolPair>();

        public static IEnumerable<RiserPart> AllParts
        {
            get { return FixtureTypes.Fixtures.Concat(FixtureTypes.Parts).Concat(FixtureTypes.WaterParts); }
        }

        // The one pairing for a part, changed in place and kept even when
        // empty, so choosing a block for a part that had none takes effect.
        public SymbolPair Pair(RiserPart part)
        {
            // The first pairing for the part wins. A new one starts at the part's no-block
            // default.
            SymbolPair existing = Pairs.FirstOrDefault(x => x.Part == part);
            if (existing != null)
            {
                return existing;
            }
            existing = new SymbolPair(part, NoBlock(part));
            Pairs.Add(existing);
            return existing;
        }

        // The pairings a drawing can actually use.
        public int PairedCount { get { return Pairs.Count(p => p.HasBlock); } }

        public int FixtureArmCount
        {
            get { return Pairs.Count(p => FixtureTypes.IsFixture(p.Part) && p.Use == PairUse.FixtureArm); }
        }

        // A fixture with no block stands in with its arm, a fixture arm with
        // its trap, and every other part with nothing.
        public static PairUse NoBlock(RiserPart part)
        {
            if (FixtureTypes.IsFixture(part))
            {
                return PairUse.FixtureArm;
            }
            return part == RiserPart.FixtureArm ? PairUse.Trap : PairUse.None;
        }

        // A first guess from names alone, offered back to the user to confirm.
        public static SymbolSet Guess(string templatePath, IEnumerable<string> blockNames)
        {
            SymbolSet set = new SymbolSet { TemplatePath = templatePath ?? string.Empty };
            // Blank names are dropped, and names differing only in case keep their first spelling.
            List<string> names = (blockNames ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (RiserPart part in AllParts)
            {
                // Among the matching names, ones with an ISO, ISOM or RISER word come first, then
                // the shortest, then alphabetical ignoring case. For a cleanout, "CO-ISO" beats
                // "CO", and "CO" beats "CLEANOUT".
                string block = names
                    .Where(n => Says(n, part))
                    .OrderByDescending(n => Words(n).Any(w => w == "ISO" || w == "ISOM" || w == "RISER") ? 1 : 0)
                    .ThenBy(n => n.Length)
                    .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                // Every part gets a pairing marked guessed, even when no name matched.
                set.Pairs.Add(block == null
                    ? new SymbolPair(part, NoBlock(part), string.Empty, Facing.Left, true)
                    : new SymbolPair(part, PairUse.Block, block, Facing.Left, true));
            }
            return set;
        }

        // Blocks in the template the set does not use, so the user can see
        // nothing was skipped by mistake (a stamp, a title block, another
        // drawing's same-named arm).
        public IEnumerable<string> NotPaired(IEnumerable<string> blockNames)
        {
            // Matching ignores case. The names come back as given, duplicates included.
            return (blockNames ?? Enumerable.Empty<string>())
                .Where(n => !Pairs.Any(p => p.HasBlock
                    && string.Equals(p.Block, n, StringComparison.OrdinalIgnoreCase)));
        }

        public static bool Says(string name, RiserPart part)
        {
            List<string> w = Words(name);
            switch (part)
            {
                case RiserPart.Cleanout:
                    // Words naming a wall, floor or exterior cleanout keep a plain cleanout from
                    // taking that block, so "WALL CO" goes only to the wall cleanout.
                    return w.Any(x => x == "CO" || x == "CLEANOUT")
                        && !w.Any(x => x == "WCO" || x == "FCO" || x == "ECO" || x == "WALL" || x == "FLOOR" || x == "EXTERIOR" || x == "GRADE");
                case RiserPart.WallCleanout:
                    return w.Contains("WCO") || (w.Contains("WALL") && w.Any(x => x == "CO" || x == "CLEANOUT"));
                case RiserPart.FloorCleanout:
                    return w.Contains("FCO") || (w.Contains("FLOOR") && w.Any(x => x == "CO" || x == "CLEANOUT"));
                case RiserPart.ExteriorCleanout:
                    return w.Contains("ECO") || w.Contains("GCO") || ((w.Contains("EXTERIOR") || w.Contains("GRADE")) && w.Any(x => x == "CO" || x == "CLEANOUT"));
                case RiserPart.Vtr:
                    return w.Contains("VTR");
                case RiserPart.Aav:
                    return w.Contains("AAV");
                case RiserPart.FixtureArm:
                    // GREASE keeps a grease trap from being taken as a fixture arm.
                    return w.Any(x => x == "ARM" || x == "TRAP" || x == "PTRAP") && !w.Contains("GREASE");
            }
            if (FixtureTypes.IsValveOrEquipment(part))
            {
                // Equipment is never guessed.
                return part != RiserPart.Equipment && PlumbingParts.FromWords(name) == part;
            }
            // A fixture name that also carries a cleanout word, or a tag, hex, title or keynote
            // word, is rejected.
            return !w.Any(x => x == "CO" || x == "WCO" || x == "FCO" || x == "ECO" || x == "TAG" || x == "HEX" || x == "TITLE" || x == "KEYNOTE")
                && FixtureTypes.FromWords(name) == part;
        }

        private static List<string> Words(string text)
        {
            // The text is upper-cased and split on anything but letters and digits. Trailing
            // digits come off each word, and all-digit words are dropped, so "iso-co12" gives ISO
            // and CO.
            return Regex.Split((text ?? string.Empty).ToUpperInvariant(), "[^A-Z0-9]+")
                .Where(x => x.Length > 0)
                .Select(x => Regex.Replace(x, "[0-9]+$", string.Empty))
                .Where(x => x.Length > 0)
                .ToList();
        }

        public string ToJson()
        {
            JsonObject root = new JsonObject();
            root.Add("version", 1L);
            root.Add("product", "Setwise for AutoCAD: Plumbing Isometric fixture symbols");
            root.Add("template", TemplatePath ?? string.Empty);
            List<object> pairs = new List<object>();
            // Every part is written, and Pair adds any missing one to Pairs as it goes, so saving
            // fills the set.
            foreach (RiserPart part in AllParts)
            {
                SymbolPair pair = Pair(part);
                JsonObject o = new JsonObject();
                o.Add("type", FixtureTypes.Key(part));
                o.Add("use", UseKey(pair.Use));
                // A block name is written only for a Block choice that has a name, and facing only
                // for parts that have one.
                if (pair.HasBlock)
                {
                    o.Add("block", pair.Block);
                }
                if (FixtureTypes.HasFacing(part))
                {
                    o.Add("facing", pair.Facing == Facing.Right ? "right" : "left");
                }
                pairs.Add(o);
            }
            root.Add("pairs", pairs);
            return LicenseJson.Indented(root);
        }

        public static SymbolSet FromJson(string json)
        {
            // Null means not a pairs file: blank text, a root that is not an object, no pairs
            // array, or a FormatException from the parser.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                JsonObject root = LicenseJson.Parse(json) as JsonObject;
                if (root == null || !(root.Get("pairs") is List<object> rows))
                {
                    return null;
                }
                SymbolSet set = new SymbolSet { TemplatePath = root.Get("template") as string ?? string.Empty };
                foreach (JsonObject o in rows.OfType<JsonObject>())
                {
                    RiserPart? mapped = FixtureTypes.FromKey(o.Get("type") as string);
                    if (mapped == null)
                    {
                        continue; // a part this version does not know
                    }
                    RiserPart part = mapped.Value;
                    // The first row for a part wins, and later rows for it are ignored.
                    if (set.Pairs.Any(x => x.Part == part))
                    {
                        continue;
                    }
                    // A block chosen without a name falls back to the part's
                    // default.
                    PairUse use = UseFromKey(o.Get("use") as string) ?? NoBlock(part);
                    string block = o.Get("block") as string ?? string.Empty;
                    if (use == PairUse.Block && block.Trim().Length == 0)
                    {
                        use = NoBlock(part);
                    }
                    // A choice this part cannot make is not drawn as some other
                    // part's block.
                    if (!Allowed(part, use))
                    {
                        use = NoBlock(part);
                    }
                    // Anything but "right", in any case, reads as left.
                    Facing facing = string.Equals(o.Get("facing") as string, "right", StringComparison.OrdinalIgnoreCase)
                        ? Facing.Right : Facing.Left;
                    set.Pairs.Add(new SymbolPair(part, use, block, facing));
                }
                // A part missing from the file still has its default picture.
                foreach (RiserPart part in AllParts)
                {
                    set.Pair(part);
                }
                // Sorted by part, so the row order in the file does not matter.
                set.Pairs.Sort((a, b) => a.Part.CompareTo(b.Part));
                return set;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        // The choices a part may take besides a block.
        public static IReadOnlyList<PairUse> OtherChoices(RiserPart part)
        {
            // Fixtures may stand in with an arm or a trap, and a fixture arm only with a trap.
            // Every other part can only be left out.
            if (FixtureTypes.IsFixture(part))
            {
                return new[] { PairUse.FixtureArm, PairUse.Trap };
            }
            return part == RiserPart.FixtureArm
                ? (IReadOnlyList<PairUse>)new[] { PairUse.Trap }
                : (IReadOnlyList<PairUse>)new[] { PairUse.None };
        }

        public static bool Allowed(RiserPart part, PairUse use)
        {
            // A block is allowed for every part.
            return use == PairUse.Block || OtherChoices(part).Contains(use);
        }

        // The name a choice is shown with.
        public static string ChoiceName(PairUse use)
        {
            switch (use)
            {
                case PairUse.Trap:
                    return "Trap only";
                case PairUse.FixtureArm:
                    return "Fixture arm only";
            }
            return "No block (note only)";
        }

        // A valve or equipment with no block draws its standard symbol, not a
        // note, so the dialog calls it what it is.
        public static string ChoiceName(RiserPart part, PairUse use)
        {
            return use == PairUse.None && FixtureTypes.IsValveOrEquipment(part)
                ? "Standard symbol" : ChoiceName(use);
        }

        private static string UseKey(PairUse use)
        {
            switch (use)
            {
                case PairUse.Trap: return "trap";
                case PairUse.FixtureArm: return "fixtureArm";
                case PairUse.Block: return "block";
            }
            return "none";
        }

        /// <summary>
        /// Keys are read ignoring case, so the written "fixtureArm" reads back. An unknown key
        /// gives null.
        /// </summary>
        private static PairUse? UseFromKey(string key)
        {
            switch ((key ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "block": return PairUse.Block;
                case "fixturearm": return PairUse.FixtureArm;
                case "trap": return PairUse.Trap;
                case "none": return PairUse.None;
            }
            return null;
        }

        public static SymbolSet Load(string path, out string problem)
        {
            // Problem stays null on success. A missing file or unparsable content returns null
            // with a message. Only the listed exception types are caught.
            problem = null;
            try
            {
                if (!File.Exists(path))
                {
                    problem = RiserSymbolText.PairsMissing(Path.GetFileName(path));
                    return null;
                }
                SymbolSet set = FromJson(File.ReadAllText(path, Encoding.UTF8));
                if (set == null)
                {
                    problem = RiserSymbolText.NotAPairsFile(Path.GetFileName(path));
                }
                return set;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is NotSupportedException)
            {
                problem = RiserSymbolText.PairsUnreadable(Path.GetFileName(path), ex.Message);
                return null;
            }
        }

        public bool Save(string path, out string problem)
        {
            problem = null;
            try
            {
                // Written as UTF-8 without a byte order mark, and an existing file is overwritten.
                File.WriteAllText(path, ToJson(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is NotSupportedException)
            {
                problem = RiserSymbolText.PairsNotSaved(Path.GetFileName(path), ex.Message);
                return false;
            }
        }
    }
}
