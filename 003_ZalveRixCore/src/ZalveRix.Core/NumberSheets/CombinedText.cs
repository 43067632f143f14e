namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// The "combined text" form: the whole number on one text object, "3 OF 5" where that
    /// sheet's text reads "SHEET 3 OF 5".
    /// </summary>
    public static class CombinedText
    {
        /// <summary>
        /// Both numbers pass through NumberText.Plain; only the " OF " between them is fixed here.
        /// </summary>
        public static string Of(int x, int y) =>
            NumberText.Plain(x) + " OF " + NumberText.Plain(y);
    }
}
