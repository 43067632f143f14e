/*
 * Builds a FixtureInput from the plumbing fixture instances in one of three scopes, with the same
 * scope rules, progress throttling and skipping as the duct reader. Describe gives each fixture a
 * display name and a level name. It uses the element's own level first, then the level parameters.
 * It then walks the fixture's piping connectors and keeps the first sanitary system name and the
 * first domestic cold water system name it meets. A Revit exception on one fixture or one
 * connector drops only that fixture or connector.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using RevitTools.Core.Fixtures;
using RevitTools.Revit.Hosting;
using RevitTools.Ui.Hosting;
using UiScope = RevitTools.Ui.Hosting.FixtureScope;

namespace RevitTools.Revit.Fixtures;

/// <summary>
/// Reads the plumbing fixtures in a scope: each one's type, its level and the sanitary
/// and domestic cold water systems on its piping connectors. The whole-model scope reads
/// everything; the selection scope reads the picked elements and the active-view scope
/// what that view shows.
/// </summary>
internal sealed class FixtureCollector
{
    private readonly Document _doc;
    private readonly UiScope _scope;
    private readonly ICollection<ElementId> _selection;
    private readonly View? _activeView;
    /// <summary>
    /// Returning false from this callback cancels the read by throwing OperationCanceledException.
    /// </summary>
    private readonly System.Func<string, int, int, bool> _progress;

    public FixtureCollector(Document doc, UiScope scope, ICollection<ElementId> selection,
        View? activeView, System.Func<string, int, int, bool> progress)
    {
        _doc = doc;
        _scope = scope;
        _selection = selection;
        _activeView = activeView;
        _progress = progress;
    }

    /// <summary>Collects the fixtures, described for the pure sums to work from.</summary>
    public FixtureInput Collect()
    {
        var input = new FixtureInput();
        FilteredElementCollector collector;
        switch (_scope)
        {
            case UiScope.Selection:
                input.ScopeText = "Current selection (" + _selection.Count + " picked)";
                // NothingSelected is set only for an empty selection, so a caller can tell that
                // case apart from an active view that cannot be read, which returns empty with the
                // flag unset.
                if (_selection.Count == 0) { input.NothingSelected = true; return input; }
                collector = new FilteredElementCollector(_doc, _selection);
                break;
            case UiScope.ActiveView:
                input.ScopeText = "Visible in " + (_activeView?.Name ?? "the active view");
                if (_activeView is null || !ModelViews.Contains(_activeView.ViewType))
                    return input;
                collector = new FilteredElementCollector(_doc, _activeView.Id);
                break;
            default:
                input.ScopeText = "Whole model";
                collector = new FilteredElementCollector(_doc);
                break;
        }

        // Only fixture instances are read; WhereElementIsNotElementType drops the fixture types.
        var elements = collector
            .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
            .WhereElementIsNotElementType()
            .ToElements();
        const int progressEvery = 200;
        for (var i = 0; i < elements.Count; i++)
        {
            // Progress is reported at every 200th index, starting at 0. Returning false cancels
            // the read.
            if (i % progressEvery == 0 && !_progress("Reading plumbing fixtures", i, elements.Count))
                throw new System.OperationCanceledException();

            var e = elements[i];
            // View-specific, demolished and secondary design-option elements are skipped;
            // main-model elements have a null DesignOption and are kept.
            if (e.ViewSpecific || Ids.IsValid(e.DemolishedPhaseId)) continue;
            if (e.DesignOption is { IsPrimary: false }) continue;
            try { input.Items.Add(Describe(e)); }
            catch (ApplicationException) { }
        }

        // Reports completion; its return value is ignored.
        _progress("Reading plumbing fixtures", elements.Count, elements.Count);
        return input;
    }

    /// <summary>
    /// Describes one fixture: its type, its level and the first sanitary and domestic
    /// cold water systems found on its piping connectors.
    /// </summary>
    private FixtureItem Describe(Element e)
    {
        var item = new FixtureItem { Id = Ids.Value(e.Id) };
        // A family instance is named by its family and type, and any other element by its own
        // name.
        item.Name = e is FamilyInstance fi ? ElementFacts.FamilyType(_doc, fi) : e.Name;

        // An invalid LevelId, or one that points to something other than a Level, leaves level
        // null and falls through to the parameter fallback.
        var level = e.LevelId is not null && Ids.IsValid(e.LevelId)
            ? _doc.GetElement(e.LevelId) as Level
            : null;
        // Failing the element's own level, the level parameters that point at one.
        if (level is null)
        {
            // The schedule-only level parameter is tried before the family level parameter. Its
            // value is used only when it is stored as an element id, and it counts only if that id
            // resolves to a Level.
            var levelParameter = e.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM)
                ?? e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
            if (levelParameter is not null && levelParameter.StorageType == StorageType.ElementId)
                level = _doc.GetElement(levelParameter.AsElementId()) as Level;
        }
        // A fixture with no level found gets an empty level name.
        item.Level = level?.Name ?? string.Empty;

        ConnectorManager? cm = null;
        // cm stays null when the element is not a family instance, has no MEP model, or reading it
        // throws, and the item is then returned without system names.
        try { cm = (e as FamilyInstance)?.MEPModel?.ConnectorManager; }
        catch (ApplicationException) { }
        if (cm is null) return item;

        foreach (Connector c in cm.Connectors)
        {
            try
            {
                // Only piping connectors are considered, so other domains such as electrical are
                // ignored.
                if (c.Domain != Domain.DomainPiping) continue;
                var name = c.MEPSystem?.Name ?? string.Empty;
                // A connector with no named system is skipped, so an unconnected connector cannot
                // fill in a system name.
                if (name.Length == 0) continue;
                var system = c.MEPSystem as PipingSystem;
                // The type comes from the PipingSystem when there is one, and otherwise from the
                // connector's own pipe system type.
                var systemType = system?.SystemType ?? c.PipeSystemType;
                // The first matching connector wins. If the enumeration yields sanitary connectors
                // on "S1" and then "S2", the fixture keeps "S1".
                if (systemType == PipeSystemType.Sanitary && item.SanitarySystem.Length == 0)
                    item.SanitarySystem = name;
                else if (systemType == PipeSystemType.DomesticColdWater && item.ColdWaterSystem.Length == 0)
                    item.ColdWaterSystem = name;
            }
            catch (ApplicationException) { }
        }
        return item;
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
