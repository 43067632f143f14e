using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using RevitTools.Core.Takeoff;
using DBPoint = Autodesk.Revit.DB.XYZ;

namespace RevitTools.Revit.Developer
{
    /// <summary>Which standard test model to build in the current new project.</summary>
    internal enum SyntheticModelKind
    {
        /// <summary>
        /// Values are implicit from zero, so add new kinds at the end to keep existing numbers
        /// unchanged.
        /// </summary>
        DeviceCount,
        OpenEnds,
        Sheets,
        Styles,
        StylesTemplate,
        Layout,
        ViewPlacer,
        DuctVelocity,
        OutsideAir,
        FixtureUnits
    }
}
