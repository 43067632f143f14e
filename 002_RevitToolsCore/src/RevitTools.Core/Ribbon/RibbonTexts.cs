namespace RevitTools.Core.Ribbon
{
    /// <summary>
    /// The words on the ribbon settings page, kept apart from its wiring so they can be read as
    /// prose and checked in one place.
    /// </summary>
    public static class RibbonTexts
    {
        /// <summary>
        /// Which tools the ribbon shows, written where someone looking for a way to tidy the
        /// ribbon will find it. Hiding a button is a basic tidying a manager asks for within a
        /// week, and nothing in this add-in offered it, so the choice read like a limitation
        /// rather than a setting.
        /// </summary>
        public const string Section = "Ribbon buttons";

        /// <summary>
        /// One sentence that says what ticking a box does, and names the part that persists.
        /// Without it the page is a list of checkboxes next to headings, and nothing on it
        /// before the restart to say that a choice made now will still be there afterwards.
        /// </summary>
        public const string Hint =
            "Untick the tools you do not use to hide them from the ribbon. Tick them again to "
            + "bring them back. The ribbon changes at once, and your choice is kept when "
            + "Setwise for Revit is updated.";

        /// <summary>The label above the two tools that cannot be hidden.</summary>
        public const string AlwaysShown = "Setwise (always shown)";

        /// <summary>The button that puts every tool back.</summary>
        public const string ShowAll = "Show all";

        /// <summary>The status line, phrased as what it means rather than a bare ratio.</summary>
        public static string Shown(int shown, int total) =>
            shown + " of " + total + " tools shown";

        /// <summary>
        /// The two entries that are always present. They are what left the ribbon when the
        /// settings file would not read, so a tool that hides itself is also the way back.
        /// </summary>
        public static readonly string[] AlwaysShownTools =
            { "Files and Logs", "About / License" };
    }
}
