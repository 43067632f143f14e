/*
 * Two theme modes, Light and Dark; no other values are declared.
 */
namespace RevitTools.Ui.Windows
{
    public enum ThemeMode
    {
        Light,
        Dark
    }
}
