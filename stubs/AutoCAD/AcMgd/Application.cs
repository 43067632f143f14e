// Stand-in for AutoCAD's AcMgd: the user-interface Application (over Core.Application's documents) and the ribbon palette of Autodesk.AutoCAD.Ribbon.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition)
            => Core.Application.ShowModalWindow(owner, formToShow, persistSizeAndPosition);
    }
}

namespace Autodesk.AutoCAD.Ribbon
{
    public sealed class RibbonPaletteSet
    {
        public event EventHandler WorkspaceLoaded;
    }

    // The ribbon palette exists once the host made it (CreateRibbonPaletteSet raises RibbonPaletteSetCreated).
    public static class RibbonServices
    {
        public static RibbonPaletteSet RibbonPaletteSet { get; private set; }
        public static event EventHandler RibbonPaletteSetCreated;

        public static RibbonPaletteSet CreateRibbonPaletteSet()
        {
            RibbonPaletteSet = new RibbonPaletteSet();
            RibbonPaletteSetCreated?.Invoke(null, EventArgs.Empty);
            return RibbonPaletteSet;
        }
    }
}
