/*
 * Reads the air terminals in a chosen scope into a DiffuserInput of plain values for the count
 * engine. Collect builds an element collector for the selection, the active view or the whole
 * model, and drops instances that should not count. It passes each remaining element to Describe,
 * which reads the mark parameters off the instance and sums flow through its HVAC connectors.
 * Describe also finds the element's system there and uses it to fill any system name, abbreviation
 * or classification left empty.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitTools.Core.Diffusers;
using RevitTools.Revit.Hosting;
using RevitTools.Ui.Hosting;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace RevitTools.Revit.Diffusers;

/// <summary>
/// Gathers the air terminals the engine counts, reading everything the engine needs off the element
/// in one transaction-free pass: the mark parameters off the instance, the real flow and the system
/// off its connector. Every value crosses the boundary as text or a number so Revit isn't needed to
/// test the count.
/// </summary>
internal sealed class DiffuserCollector
{
    private readonly Document _doc;
    private readonly DiffuserScope _scope;
    private readonly ICollection<ElementId> _selection;
    private readonly View? _activeView;
    private readonly Func<string, int, int, bool> _progress;

    /// <summary>
    /// The progress callback takes a stage label, the number done and the total, and returning
    /// false cancels the pass.
    /// </summary>
    public DiffuserCollector(Document doc, DiffuserScope scope, ICollection<ElementId> selection,
        View? activeView, Func<string, int, int, bool> progress)
    {
        _doc = doc;
        _scope = scope;
        _selection = selection;
        _activeView = activeView;
        _progress = progress;
    }

    /// <summary>
    /// Revit's internal flow unit is cubic feet per second, so multiplying by 60 gives cubic feet
    /// per minute: 0.5 becomes 30 CFM.
    /// </summary>
    private const double CfmPerCubicFootPerSecond = 60.0;

    public DiffuserInput Collect()
    {
        var input = new DiffuserInput();

        FilteredElementCollector terminals;
        switch (_scope)
        {
            case DiffuserScope.Selection:
                input.ScopeText = $"Current selection ({_selection.Count} picked)";
                // An empty pick returns an input with only the scope text set, before any
                // collector is built from the empty set.
                if (_selection.Count == 0) return input;
                terminals = new FilteredElementCollector(_doc, _selection);
                break;

            case DiffuserScope.ActiveView:
                input.ScopeText = $"Visible in {_activeView?.Name ?? "the active view"}";
                // No active view, or a schedule, sheet or other view outside ModelViews, gives an
                // empty input rather than an error.
                if (_activeView is null || !ModelViews.Contains(_activeView.ViewType)) return input;
                terminals = new FilteredElementCollector(_doc, _activeView.Id);
                break;

            default:
                input.ScopeText = "Whole model";
                terminals = new FilteredElementCollector(_doc);
                break;
        }

        var all = terminals.OfCategory(BuiltInCategory.OST_DuctTerminal).WhereElementIsNotElementType().ToElements();
        for (var i = 0; i < all.Count; i++)
        {
            // Progress is reported at elements 0, 200, 400 and so on, and a false reply stops the
            // whole pass by throwing OperationCanceledException.
            if (i % 200 == 0 && !_progress("Reading air terminals", i, all.Count)) throw new OperationCanceledException();
            var e = all[i];
            // View-specific elements and elements demolished in a phase are left out of the count.
            if (e.ViewSpecific || Ids.IsValid(e.DemolishedPhaseId)) continue;
            // Elements in a secondary design option are skipped, while those outside any option
            // have a null DesignOption and stay.
            if (e.DesignOption is { IsPrimary: false }) continue;
            try { input.Items.Add(Describe(e)); }
            // A Revit read failing on one element skips that element rather than the count.
            catch (ApplicationException) { }
        }
        _progress("Reading air terminals", all.Count, all.Count);
        return input;
    }

    private static readonly HashSet<ViewType> ModelViews = new()
    {
        ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan, ViewType.AreaPlan,
        ViewType.Section, ViewType.Elevation, ViewType.Detail, ViewType.ThreeD,
    };

    private DiffuserItem Describe(Element e)
    {
        var item = new DiffuserItem
        {
            Id = Ids.Value(e.Id),
            Classification = ElementFacts.Text(e.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)),
            SystemName = ElementFacts.Text(e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)),
            SystemAbbreviation = ElementFacts.Text(e.get_Parameter(BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM)),
        };

        var flow = 0.0;
        MEPSystem? system = null;
        // Flow is summed over every HVAC connector, so two connectors of 0.25 give 0.5, and the
        // first connector that has a system supplies it.
        var connectors = SafeManager(e);
        if (connectors is not null)
            foreach (Connector c in connectors.Connectors)
                if (c.Domain == Domain.DomainHvac)
                {
                    try
                    {
                        flow += c.Flow;
                        system ??= c.MEPSystem;
                    }
                    catch (ApplicationException)
                    {
                    }
                }
        if (flow <= 0) // a terminal not yet wired into anything still carries its rating
        {
            var rating = e.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
            if (rating is { HasValue: true, StorageType: StorageType.Double }) flow = rating.AsDouble();
        }
        // Cfm keeps its default unless a positive flow was found.
        if (flow > 0) item.Cfm = flow * CfmPerCubicFootPerSecond;

        // Values from the instance parameters win, and the connected system and its type only fill
        // the ones left empty.
        if (system is not null)
        {
            if (item.SystemName.Length == 0) item.SystemName = system.Name ?? string.Empty;
            if (item.Classification.Length == 0 || item.SystemAbbreviation.Length == 0)
                if (_doc.GetElement(system.GetTypeId()) is MEPSystemType type)
                {
                    if (item.SystemAbbreviation.Length == 0) item.SystemAbbreviation = type.Abbreviation ?? string.Empty;
                    if (item.Classification.Length == 0) item.Classification = type.SystemClassification.ToString();
                }
        }
        return item;
    }

    private static ConnectorManager? SafeManager(Element e)
    {
        try { return (e as FamilyInstance)?.MEPModel?.ConnectorManager; }
        catch (ApplicationException) { return null; }
    }
}
