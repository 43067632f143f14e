/*
 * Builds a DuctInput from the rigid and flex duct instances in one of three scopes: the whole
 * model, the current selection or what the active view shows. Collect sets the scope text, picks
 * the collector for the scope, filters to the two duct categories and walks the elements. It calls
 * the progress callback as it goes and stops the read if the callback declines. Describe turns
 * each kept element into a DuctItem. Converted gives the airflow, velocity and friction in display
 * units, or null when a duct has no such value.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using RevitTools.Core.DuctCheck;
using RevitTools.Revit.Hosting;
using RevitTools.Ui.Hosting;
using UiScope = RevitTools.Ui.Hosting.DuctScope;

namespace RevitTools.Revit.DuctCheck;

/// <summary>
/// Reads the placed ducts and flex ducts in a scope. The whole-model scope reads
/// everything; the selection scope reads the picked elements and the active-view scope
/// what that view shows. The airflow, velocity and friction are read off each duct and
/// converted to the display units.
/// </summary>
internal sealed class DuctCheckCollector
{
    private readonly Document _doc;
    private readonly UiScope _scope;
    private readonly ICollection<ElementId> _selection;
    private readonly View? _activeView;
    /// <summary>
    /// Takes a phase label, the current index and the total. Returning false cancels the read,
    /// except on the closing call in Collect.
    /// </summary>
    private readonly System.Func<string, int, int, bool> _progress;

    public DuctCheckCollector(Document doc, UiScope scope, ICollection<ElementId> selection,
        View? activeView, System.Func<string, int, int, bool> progress)
    {
        _doc = doc;
        _scope = scope;
        _selection = selection;
        _activeView = activeView;
        _progress = progress;
    }

    /// <summary>Collects the ducts, described for the pure sums to work from.</summary>
    public DuctInput Collect()
    {
        var input = new DuctInput();
        FilteredElementCollector collector;
        switch (_scope)
        {
            case UiScope.Selection:
                input.ScopeText = "Current selection (" + _selection.Count + " picked)";
                // An empty selection returns at once with no items, though the scope text is
                // already set, so the caller still gets a labelled result.
                if (_selection.Count == 0) return input;
                collector = new FilteredElementCollector(_doc, _selection);
                break;
            case UiScope.ActiveView:
                input.ScopeText = "Visible in " + (_activeView?.Name ?? "the active view");
                // A missing view, or one whose type is not in ModelViews (for example a sheet,
                // schedule or drafting view), gives an empty result rather than an error.
                if (_activeView is null || !ModelViews.Contains(_activeView.ViewType))
                    return input;
                collector = new FilteredElementCollector(_doc, _activeView.Id);
                break;
            default:
                input.ScopeText = "Whole model";
                collector = new FilteredElementCollector(_doc);
                break;
        }

        // The multicategory filter keeps rigid and flex ducts together, and
        // WhereElementIsNotElementType drops their type elements so only placed instances are
        // read.
        var elements = collector
            .WherePasses(new ElementMulticategoryFilter(
                [BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves]))
            .WhereElementIsNotElementType()
            .ToElements();
        const int progressEvery = 200;
        for (var i = 0; i < elements.Count; i++)
        {
            // Progress is reported at indices 0, 200, 400 and so on. With 450 ducts the calls fall
            // at 0, 200 and 400, followed by the closing 450 of 450 after the loop.
            if (i % progressEvery == 0 && !_progress("Reading ducts", i, elements.Count))
                throw new System.OperationCanceledException();

            var e = elements[i];
            // View-specific and demolished elements are skipped. For design options, only elements
            // in a secondary option are dropped; main-model elements have a null DesignOption, so
            // the pattern fails and they are kept.
            if (e.ViewSpecific || Ids.IsValid(e.DemolishedPhaseId)) continue;
            if (e.DesignOption is { IsPrimary: false }) continue;
            // A Revit exception while describing one duct drops only that duct, and the loop goes
            // on.
            try { input.Items.Add(Describe(e)); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }

        // The closing call reports completion; its return value is ignored, so cancelling no
        // longer applies here.
        _progress("Reading ducts", elements.Count, elements.Count);
        return input;
    }

    /// <summary>Describes one duct: its system, size, airflow, velocity and friction.</summary>
    private static DuctItem Describe(Element e)
    {
        var item = new DuctItem
        {
            Id = Ids.Value(e.Id),
            System = ElementFacts.Text(e.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)),
            Size = ElementFacts.Text(e.get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE)),
            Cfm = Converted(e, BuiltInParameter.RBS_DUCT_FLOW_PARAM, UnitTypeId.CubicFeetPerMinute),
            VelocityFpm = Converted(e, BuiltInParameter.RBS_VELOCITY, UnitTypeId.FeetPerMinute),
            FrictionInWg = Converted(e, BuiltInParameter.RBS_PRESSURE_DROP_PER_UNIT_LENGTH,
                UnitTypeId.InchesOfWater60DegreesFahrenheitPer100Feet)
        };
        // When the system-type parameter gives no text, the name of the duct's MEP system is used.
        // If reading that system throws, the system is left empty.
        if (item.System.Length == 0 && e is MEPCurve mep)
        {
            try { item.System = mep.MEPSystem?.Name ?? string.Empty; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { item.System = string.Empty; }
        }
        return item;
    }

    /// <summary>
    /// Converted returns null when the parameter is missing, holds no value or is not stored as a
    /// double. Otherwise it converts from Revit's internal feet-and-seconds units; for example, an
    /// internal velocity of 10 ft/s becomes 600 FPM.
    /// </summary>
    private static double? Converted(Element e, BuiltInParameter parameter, ForgeTypeId unit)
    {
        var p = e.get_Parameter(parameter);
        if (p is null || !p.HasValue || p.StorageType != StorageType.Double) return null;
        return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), unit);
    }

    /// <summary>
    /// These are the only view types the active-view scope will read from.
    /// </summary>
    private static readonly HashSet<ViewType> ModelViews = new()
    {
        ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan,
        ViewType.AreaPlan, ViewType.Section, ViewType.Elevation, ViewType.Detail,
        ViewType.ThreeD
    };
}
