/*
 * Lists the three element scopes a takeoff can scan: a selection, the active view or the whole
 * model.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Core.Takeoff;

namespace RevitTools.Revit.Takeoff
{
    /// <summary>Which elements a takeoff scans.</summary>
    internal enum TakeoffScope
    {
        Selection,
        ActiveView,
        WholeModel
    }
}
