/*
 * Holds the wording for the fixture symbols step, its setup dialog, the review of tags without a
 * type, the schedule picker and the lines reported after drawing. Fixed wording is kept as
 * constants, and wording that depends on counts, files or tags is built by static methods. Those
 * methods share the small helpers at the end: Count adds a plural "s" to every count but 1, and
 * Number writes integers with the invariant culture so the digits do not change with the user's
 * settings. Lists passed in may be null and are then read as empty.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static System.Globalization.CultureInfo;

namespace ZalveRix.Core.PlumbingIso
{
    // Every sentence the fixture symbol setup and the step before the review panel have on them.
    public static class RiserSymbolText
    {
        // The step and its two choices.
        public const string Step = "6  Fixture symbols";
        public const string FirmBlocks = "The firm's riser blocks";
        public const string TrapOnly = "A trap at each fixture (no firm blocks)";
        public const string StepHint = "Set up once. Keep the file on the firm's server so everyone draws the same symbols.";

        public const string WaterHint =
            "A domestic water riser draws each fixture with the firm's riser block for its type when the "
            + "firm's blocks are picked for waste and vent risers, and a plain outline of their type "
            + "otherwise.";

        // State
        public const string NotSetUp = "Not set up";
        public const string NotSetUpHint = "Pair your firm's riser blocks with fixture types once.";

        // Actions
        public const string SetUp = "Set up symbols...";
        public const string UseFirmFile = "Use the firm's file...";
        public const string EditPairs = "Edit the pairs...";
        public const string UseAnother = "Use another file...";

        // Messages
        public const string NeedFile =
            "Set up the fixture symbols, or use the firm's file, or pick a trap at each fixture.";

        // Dialogs
        public const string OpenTitle = "Use the firm's fixture symbols file";
        public const string SaveTitle = "Save the fixture symbols file";
        public const string TemplateTitle = "Your firm's riser template drawing";
        public const string Filter = "Fixture symbols (*.swsym)|*.swsym";

        // ----- Setup dialog
        public const string SetupTitle = "Fixture symbols";
        public const string SetupSubtitle =
            "Pair your firm's riser blocks with fixture types. Done once; the whole firm can share the file.";
        public const string TemplateStep = "1  Your firm's riser template drawing";
        public const string PairStep = "2  Pair each type with a block";
        public const string SaveStep = "3  Save for the firm";

        public const string NoTemplate =
            "Browse to the drawing that holds your firm's riser blocks. It is read only, never changed.";
        public const string FixturesGroup = "Fixtures";
        public const string PartsGroup = "Riser parts";
        public const string ValvesGroup = "Valves and equipment";
        public const string TypeHead = "Type";
        public const string BlockHead = "Firm block";
        public const string FacingHead = "Drawn facing";
        public const string Guessed = "Guessed";
        public const string NoBlockFound = "No block found";
        public const string SaveHint =
            "One small file with the template's path and these pairs. The blocks are copied from the "
            + "template into a drawing the first time a riser there needs them.";
        public const string SaveButton = "Save the file...";
        public const string NeedTemplate = "Browse to your firm's riser template drawing first.";
        /// <summary>
        /// With blocks 1 and guessed false this gives "Read only, never changed. 1 block found.";
        /// the sentence asking to check the pairs is added only when guessed is true.
        /// </summary>
        public static string TemplateRead(int blocks, bool guessed) =>
            "Read only, never changed. " + Count(blocks, "block") + " found."
            + (guessed ? " The pairs below were guessed from the block names: check each one." : string.Empty);
        public static string TemplateUnreadable(string file, string why) =>
            file + " could not be read (" + why + "). Browse to the firm's riser template drawing.";
        public static string TemplateEmpty(string file) =>
            file + " holds no blocks. Browse to the drawing that holds your firm's riser blocks.";
        public static string PairHint(IEnumerable<string> notPaired)
        {
            // A null list is read as empty, so the "Not paired" sentence is left off entirely
            // rather than printed with nothing after it.
            List<string> left = notPaired?.ToList() ?? new List<string>();
            return "Each list holds the template's blocks, plus \"Fixture arm only\" and \"Trap only\". "
                + "Each block goes in by its base point at the end of the fixture pipe. \"Drawn facing\" tells "
                + "the tool which way the block points (Left: the fixture is drawn to the left of its pipe "
                + "connection), so it can mirror it for a fixture on the other side of the pipe."
                + (left.Count > 0 ? " Not paired (left out): " + string.Join(", ", left) + "." : string.Empty);
        }
        /// <summary>
        /// SetupStatus(5, 1) gives "5 types paired, 1 uses the fixture arm." and SetupStatus(5, 0)
        /// drops the arm clause, giving "5 types paired."
        /// </summary>
        public static string SetupStatus(int paired, int arm) =>
            Count(paired, "type") + " paired" + (arm > 0 ? ", " + Number(arm) + " " + (arm == 1 ? "uses" : "use") + " the fixture arm" : string.Empty) + ".";
        public static string PairsMissing(string file) =>
            file + " cannot be found. Use the firm's file, or set up the symbols again.";
        public static string NotAPairsFile(string file) =>
            file + " is not a fixture symbols file. Pick the file made with Set up symbols.";
        public static string PairsUnreadable(string file, string why) =>
            file + " could not be read (" + why + ").";
        public static string PairsNotSaved(string file, string why) =>
            file + " could not be saved (" + why + "). If it is the firm's read-only copy, ask your "
            + "CAD manager, or save it under another name.";

        // ----- Review, per kind of fixture
        public const string NoTypeSubtitle =
            "Pick each tag's type once. Every fixture with that tag gets it, and this drawing remembers it.";
        /// <summary>
        /// Only exactly one tag takes the singular wording, so 0 reads "0 fixture tags have no
        /// type".
        /// </summary>
        public static string NoTypeTitle(int n) => Number(n) + " fixture " + (n == 1 ? "tag has" : "tags have") + " no type";
        public const string TagHead = "Tag";
        public const string CountHead = "Fixtures";
        public const string OnPlanHead = "On the plan";
        public const string PickAType = "Pick a type";
        /// <summary>
        /// The count is used only in the "Show" wording; when the typed tags are already shown, n
        /// is ignored.
        /// </summary>
        public static string ShowTyped(int n, bool shown) =>
            shown ? "Hide the tags with a type" : "Show the " + Count(n, "tag") + " with a type";
        // Where a guess came from.
        public static string NoTypeHint(int typed, IEnumerable<string> fromLetters, IEnumerable<string> fromBlock,
                                        IEnumerable<string> fromLayer)
        {
            // Each source of a guess is mentioned only if it supplied at least one tag, and each
            // one lists no more than three tags through Few.
            List<string> by = new List<string>();
            List<string> lt = fromLetters?.ToList() ?? new List<string>();
            List<string> bk = fromBlock?.ToList() ?? new List<string>();
            List<string> ly = fromLayer?.ToList() ?? new List<string>();
            if (lt.Count > 0) by.Add("the tag letters (" + Few(lt) + ")");
            if (bk.Count > 0) by.Add("the block name (" + Few(bk) + ")");
            if (ly.Count > 0) by.Add("the layer (" + Few(ly) + ")");

            // The opening sentence needs both a nonzero typed count and at least one source;
            // otherwise only the closing sentence is returned. With typed 2, letters WC and LAV,
            // no blocks, and layer P-FIX, this reads "The 2 others were found from the tag letters
            // (WC, LAV) or the layer (P-FIX). "
            string head = typed > 0 && by.Count > 0
                ? "The " + Number(typed) + " " + (typed == 1 ? "other was" : "others were") + " found from " + Join(by) + ". "
                : string.Empty;
            return head + "A tag left without a type is drawn with a trap only and listed after Draw.";
        }

        // ----- The picker
        public const string ReadSchedule = "Read the fixture schedule...";
        public const string ZoomTo = "Zoom to";
        public const string Draw = "Draw";
        /// <summary>
        /// The leading "\n" starts the prompt on a fresh line.
        /// </summary>
        public const string SchedulePrompt =
            "\nSelect the plumbing fixture schedule (a table, or its lines and text): ";
        public const string BackPrompt = "\nPress Enter to go back to the list of tags: ";

        // ----- Drawing
        public const string SymbolsChip = "Symbols";
        public const string TrapOnlyChip = "Trap only";
        public const string FixtureArmChip = "Fixture arm";
        public const string UpdateAfterPick = "Picked a type for these tags now? Update the diagram to redraw it with the right symbols.";
        public static string PairsChip(int n) => Count(n, "pair");
        /// <summary>
        /// Zero gets its own sentence, so the count form is only used when at least one tag is
        /// left.
        /// </summary>
        public static string StillNoType(int n) =>
            n == 0 ? "Every tag has a type." : Count(n, "tag") + " still " + (n == 1 ? "has" : "have") + " no type.";
        /// <summary>
        /// Both arguments are read through Length, so they must be non-null; an empty one leaves
        /// out its part, and two empty ones give just "A fixture block".
        /// </summary>
        public static string OnPlan(string blockName, string layer) =>
            (blockName.Length > 0 ? "Block " + blockName : "A fixture block") + (layer.Length > 0 ? ", layer " + layer : string.Empty);
        public static string ScheduleRead(int rows, int typed, int notInSchedule)
        {
            // No rows returns the guidance sentence on its own, and the typed and missing counts
            // are ignored.
            if (rows == 0)
                return "No fixture rows were found in what you selected. Select the schedule's table, or its text.";
            return "Read " + Count(rows, "row") + " of the schedule: " + Count(typed, "tag") + " got a type"
                + (notInSchedule > 0 ? ", " + Count(notInSchedule, "tag") + " not in the schedule" : string.Empty) + ".";
        }
        public static string TemplateGone(string file, string why) =>
            "The riser template " + file + " could not be read (" + why + "), so a trap was drawn at each fixture.";
        // One clause of a sentence, not a line of its own.
        public static string BlockMissing(string block, string file) =>
            "the block " + block + " is not in " + file + ", so a fixture arm or trap was drawn";
        public static string SymbolsLine(int fixtures, string file, int cleanouts, int vtrs)
        {
            // An empty file name leaves off the parenthesis. SymbolsLine(3, "", 0, 2) gives "3
            // fixtures with the firm's blocks, 2 VTR", because the cleanout clause appears only
            // when nonzero and "VTR" is never pluralized.
            string line = Count(fixtures, "fixture") + " with the firm's blocks" + (file.Length > 0 ? " (" + file + ")" : string.Empty);
            if (cleanouts > 0)
                line += ", " + Count(cleanouts, "cleanout");
            if (vtrs > 0)
                line += ", " + Number(vtrs) + " VTR";
            return line;
        }
        /// <summary>
        /// The possessive follows the count, so 1 gives "1 fixture drawn as a plain outline of its
        /// type".
        /// </summary>
        public static string OutlinesLine(int fixtures) =>
            Count(fixtures, "fixture") + " drawn as a plain outline of " + (fixtures == 1 ? "its" : "their") + " type";
        public static string TrapsLine(int fixtures) =>
            "a trap at each of the " + Count(fixtures, "fixture") + " (no firm blocks)";
        /// <summary>
        /// When plain is 0 this falls back to the one-argument form. TrapsLine(4, 1) names "the
        /// plain connection of the 1 water closet or urinal, whose trap is built in".
        /// </summary>
        public static string TrapsLine(int traps, int plain) =>
            plain != 0
                ? "a trap at each of the " + Count(traps, "fixture") + ", and the plain connection of the "
                  + Number(plain) + " water closet" + (plain == 1 ? " or urinal, whose trap is" : "s and urinals, whose traps are") + " built in (no firm blocks)"
                : TrapsLine(traps);
        /// <summary>
        /// An empty tag is reported as "Fixtures with no tag" with the reason "no tag, so no type"
        /// instead of "no type picked".
        /// </summary>
        public static string TrapOnlyLine(string tag, int count) =>
            (tag.Length > 0 ? tag : "Fixtures with no tag") + " (" + Count(count, "fixture") + "): "
            + (tag.Length > 0 ? "no type picked" : "no tag, so no type");
        /// <summary>
        /// The tag and its trailing space are dropped when the tag is empty, so the line then
        /// starts with the lower-case type name.
        /// </summary>
        public static string FixtureArmLine(string tag, RiserPart type) =>
            (tag.Length > 0 ? tag + " " : string.Empty) + FixtureTypes.Lower(type) + ": no firm block paired with " + FixtureTypes.Name(type);

        // ----- Small pieces
        private static string Few(List<string> tags) =>
            string.Join(", ", tags.Take(3)) + (tags.Count > 3 ? ", ..." : string.Empty);
        /// <summary>
        /// The list must hold at least one part, because the last element is indexed directly.
        /// Three parts a, b, c give "a, b or c", and two give "a or b".
        /// </summary>
        private static string Join(List<string> parts) =>
            parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " or " + parts[parts.Count - 1];
        private static string Number(int n) => n.ToString(InvariantCulture);
        /// <summary>
        /// Count(0, "row") gives "0 rows", Count(1, "row") gives "1 row" and Count(12, "row") gives
        /// "12 rows"; the word must take a plain "s" plural.
        /// </summary>
        public static string Count(int n, string word) => Number(n) + " " + word + (n == 1 ? string.Empty : "s");
    }
}
