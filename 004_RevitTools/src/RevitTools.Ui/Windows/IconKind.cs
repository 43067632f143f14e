/*
 * Names fourteen icon kinds; the companion IconTone enum offers two values, OnLight and OnDark.
 */
namespace RevitTools.Ui.Windows
{
    public enum IconKind
    {
        DeviceCount,
        Takeoff,
        DiffuserCount,
        OutsideAir,
        FixtureUnits,
        DuctCheck,
        OpenEnds,
        SheetCreator,
        StyleCleanup,
        ViewportAlign,
        Developer,
        About,
        Settings,
        ViewPlacer
    }

    public enum IconTone
    {
        OnLight,
        OnDark
    }
}
