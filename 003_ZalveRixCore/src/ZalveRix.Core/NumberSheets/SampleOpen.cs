using System;
using System.IO;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>Whether a sample drawing can be opened for a pick.</summary>
    public enum SampleOpenKind
    {
        /// <summary>The drawing is open in AutoCAD already, so it is picked from there.</summary>
        UseOpen,
        /// <summary>Opened here read-only, to be picked from, and never saved.</summary>
        OpenReadOnly,
        /// <summary>Nothing to pick from. Show the message.</summary>
        Refuse
    }

    public sealed class SampleFacts
    {
        public string File { get; set; } = string.Empty;

        /// <summary>"X" or "Y", for the messages.</summary>
        public string Which { get; set; } = "X";

        public bool Exists { get; set; }
        public bool OpenInAutoCad { get; set; }
        public bool FileReadOnly { get; set; }

        /// <summary>The file could not be opened: another AutoCAD session has it.</summary>
        public bool LockedByOther { get; set; }
    }

    public sealed class SampleOpenPlan
    {
        public SampleOpenKind Kind { get; set; }

        /// <summary>The whole reason, when Kind is Refuse.</summary>
        public string Refusal { get; set; }

        /// <summary>A note for the end of a run, when read-only was chosen over something better.</summary>
        public string Note { get; set; }

        /// <summary>Only when this tool opened it. A drawing that was already open stays open when the run ends.</summary>
        public bool OpenedByTool => Kind == SampleOpenKind.OpenReadOnly;
    }

    /// <summary>
    /// Picking text off a finished sheet means reading a drawing that is on screen, or one the
    /// tool opens read-only. Either is only read: nothing is saved while this runs.
    /// </summary>
    public static class SampleOpenPlanner
    {
        /// <summary>
        /// Order matters. A missing file is refused first. A drawing already open is used as it is,
        /// before any lock or read-only check.
        /// </summary>
        public static SampleOpenPlan Plan(SampleFacts facts)
        {
            if (facts == null)
            {
                throw new ArgumentNullException(nameof(facts));
            }

            // Messages name only the file, not its folder.
            var file = Path.GetFileName(facts.File);

            if (!facts.Exists)
            {
                return new SampleOpenPlan
                {
                    Kind = SampleOpenKind.Refuse,
                    Refusal = file + " was not found. Check that the file is still there, then pick " + facts.Which + " again."
                };
            }

            if (facts.OpenInAutoCad)
            {
                return new SampleOpenPlan { Kind = SampleOpenKind.UseOpen };
            }

            string note = null;
            // Every other case opens read-only. A note explains why only when the file is locked,
            // or else read-only; otherwise Note stays null.
            if (facts.LockedByOther)
            {
                note = file + " is open in another AutoCAD session, so it is opened read-only here. The tool never saves it.";
            }
            else if (facts.FileReadOnly)
            {
                note = file + " is read-only. It is opened read-only here and never saved.";
            }

            return new SampleOpenPlan { Kind = SampleOpenKind.OpenReadOnly, Note = note };
        }
    }

    /// <summary>The wording for the Pick X / Pick Y prompts.</summary>
    public static class SamplePickText
    {
        public const string NothingWaiting = "Number Sheets: nothing is waiting for a pick. Start with Number Sheets and use Pick X on a sample sheet.";

        /// <summary>Why a text inside a block was refused.</summary>
        public const string BlockRefusal = "That text is inside a block, so this tool cannot change it. Choose 'Fill in X only' and type Y yourself, or pick text that is not in a block.";

        public const string NotText = "That is not a text object. Click the text that holds the number.";
        public const string NoNumber = "That text holds no number, X, # or dash.";
        public const string ManyNumbers = "That text holds more than one number, so the tool cannot tell which to change. Pick a text with only the number in it.";
        public const string YIsX = "That is the X text. Click the text that holds the total number of sheets.";

        public static string OpenFailed(string file, string which)
        {
            return "The tool could not open " + Path.GetFileName(file) + " itself. Open it in AutoCAD and switch to its layout tab, then pick " + which + " again.";
        }

        public static string CouldNotStart(string file, string which)
        {
            return "The tool could not start the pick in " + Path.GetFileName(file) + ". Open it in AutoCAD and switch to its layout tab, then pick " + which + " again.";
        }

        public static string Prompt(bool forY)
        {
            // The leading newline starts the prompt on a fresh command line.
            return "\nClick the " + (forY ? "Y" : "X") + " text (" + (forY ? "the total number of sheets" : "this sheet's number") + "), Esc cancels: ";
        }

        public static string Starting(string file, string layout, bool forY)
        {
            return "Number Sheets: " + Path.GetFileName(file) + ", layout \"" + layout + "\". Click the " + (forY ? "Y" : "X") + " text.";
        }

        public static string WrongDrawing(string file)
        {
            return "Number Sheets: the pick belongs to " + Path.GetFileName(file) + ", which is not the active drawing. Start again with Number Sheets.";
        }

        public static string NoLayout(string file)
        {
            return Path.GetFileName(file) + " has no layout tab. The sheet number must be on a layout (paper space), not in model space.";
        }

        public static string YLayout(string xLayout)
        {
            return "Y must be on the same layout as X (\"" + xLayout + "\").";
        }
    }
}
