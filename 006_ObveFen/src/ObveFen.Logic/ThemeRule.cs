namespace ObveFen.Logic
{
    /// <summary>Follows the Windows app theme.
    ///
    /// HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize\AppsUseLightTheme
    /// is the Windows value: DWORD 1 light, 0 dark, absent light.</summary>
    public static class ThemeRule
    {
        /// <summary>
        /// Only 0 means dark. A missing value (null), 1 or any other number means light.
        /// </summary>
        public static bool IsDark(int? appsUseLightTheme) =>
            appsUseLightTheme == 0;
    }
}
