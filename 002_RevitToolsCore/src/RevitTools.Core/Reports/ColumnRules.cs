using System;

namespace RevitTools.Core.Reports
{
    /// <summary>
    /// The width of a column in the report window, worked out the way a column in a spreadsheet is
    /// sized rather than the way a dialog is: from what has to fit in it.
    /// </summary>
    /// <remarks>
    /// A grid is sized by its contents. The header is always there, so a column is never narrower
    /// than its own title; on top of that each kind of column has a reading width, because a
    /// distance and a name ask different things of the same number of pixels.
    ///
    /// Widths that are equal across the product cannot be read out of every tool, because the six
    /// windows do not show the same columns. What can be unified is the reason: these numbers are
    /// the one place the rule lives, so a column has the width it earns.
    /// </remarks>
    public static class ColumnRules
    {
        /// <summary>
        /// The narrowest a text column that carries a field of prose is ever drawn. Without it a
        /// Reason column the words fit beside is one character wide, and every value in it hangs on
        /// a line of its own straight down the page — which read in use as the window drawing
        /// diagonal lines.
        /// </summary>
        public const double WrapMinWidth = 160d;

        /// <summary>
        /// The width a column asks for before a row has contributed anything: its own title, then a
        /// character of room for each character of it at the height the grid is set in, behind the
        /// margin the grid gives a cell on each side.
        /// </summary>
        public static double HeaderWidth(string header) => 16 + 7.2 * (header ?? string.Empty).Length;

        // A data row is drawn a little more set in than its header, so it earns more of the
        // margin, and a little more of a character each.
        /// <summary>The width a cell needs to show its own words without clipping them.</summary>
        public static double TextWidth(string text) => 24 + 8 * (text ?? string.Empty).Length;

        /// <summary>
        /// Whether a column should absorb what is left over when the window is wider than the words.
        /// Only for the columns that carry what the report is about. Giving the spare room to every
        /// text column spread the same hundred pixels across seven of them — about fourteen on each,
        /// which is next to nothing — so what someone came for still ended the window and they
        /// scrolled sideways to read it.
        /// </summary>
        public static bool FillsSpareWidth(string header)
        {
            // Trimmed and lower-cased invariantly, so " Notes " matches. Only these exact names
            // qualify, so "Reasons" or "Check result" do not fill.
            string h = (header ?? string.Empty).Trim().ToLowerInvariant();
            // "Check" is the one header that both takes spare width and wraps, per Wraps below.
            return h == "reason" || h == "note" || h == "notes" || h == "where used"
                || h == "problem" || h == "check";
        }

        /// <summary>
        /// Whether a column's own text is made to wrap rather than cut off, and so is worth room on
        /// a window that is already too wide to read with the text cut off at its right edge.
        /// </summary>
        public static bool Wraps(string header) =>
            string.Equals((header ?? string.Empty).Trim(), "Check", StringComparison.OrdinalIgnoreCase);
    }
}
