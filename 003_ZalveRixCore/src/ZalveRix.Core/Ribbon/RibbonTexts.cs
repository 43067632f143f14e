namespace ZalveRix.Core.Ribbon
{
    /// <summary>
    /// The words of the ribbon part of Settings. The tools and the choice are the shared RevitTools.Core.Ribbon ones;
    /// the words name this product's own Setwise panel.
    /// </summary>
    public static class RibbonTexts
    {
        /// <summary>The Setwise panel's two buttons, always shown: the way back to this page and to the license.</summary>
        public static readonly string[] AlwaysShownTools = { "Settings", "About / License" };

        public static string Shown(int shown, int total) => shown + " of " + total + " tools shown";
    }
}
