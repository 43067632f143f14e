namespace ZalveRix.Core.SheetSet
{
    /// <summary>The words of Make the Sheet Set.</summary>
    public static class SheetSetText
    {
        /// <summary>"1 sheet", "3 sheets".</summary>
        public static string Sheets(int count)
        {
            return count == 1 ? "1 sheet" : count + " sheets";
        }
    }
}
