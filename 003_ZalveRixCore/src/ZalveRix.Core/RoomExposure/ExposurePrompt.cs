using System.Collections.Generic;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// The words typed to answer the tool's prompts.
    /// </summary>
    public static class ExposurePrompt
    {
        public const string Corners = "Corners";
        public const string Setup = "Setup";
        public const string Log = "Log";
        public const string Done = "Done";
        public const string Panel = "Panel";

        /// <summary>The words offered in the prompts.</summary>
        public static readonly IReadOnlyList<string> Shown = new[] { Corners, Setup, Log, Done };

        /// <summary>
        /// Every word the prompts accept: <see cref="Shown"/> plus Panel, which
        /// answers a prompt from the panel.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[] { Corners, Setup, Log, Done, Panel };

        /// <summary>The keyword behind a panel action, or null when the tool simply ends.</summary>
        public static string KeywordFor(ExposurePanelAction action)
        {
            // Setup and Log have keywords of their own. The three panel actions that change a row
            // all answer with the one Panel keyword. Any other value, ExposurePanelAction.None
            // included, gives null.
            switch (action)
            {
                case ExposurePanelAction.Setup: return Setup;
                case ExposurePanelAction.Log: return Log;
                case ExposurePanelAction.TurnOff:
                case ExposurePanelAction.UseSuggestion:
                case ExposurePanelAction.Rename:
                    return Panel;
                default: return null;
            }
        }

        /// <summary>The text a prompt needs typed for a keyword to act.</summary>
        public static string Typed(string keyword)
        {
            // String concatenation treats null as empty, so a null keyword gives a single space.
            return keyword + " ";
        }
    }
}
