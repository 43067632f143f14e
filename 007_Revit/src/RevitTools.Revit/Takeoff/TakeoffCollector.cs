/*
 * Reads the MEP elements of a Revit document into a TakeoffInput without changing the model.
 * Collect picks an element collector by scope and keeps only the mapped categories. Each surviving
 * element goes through KindOf and then Describe, which fills a TakeoffItem from typed API objects,
 * parameters, connectors and geometry. Items are also kept in a dictionary by id, so that
 * ReadSheets, run last and only when asked, can tag each item with the numbers of the sheets whose
 * views show it. Progress goes through the supplied callback, and a false return cancels the run
 * by throwing OperationCanceledException.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using RevitTools.Core.Takeoff;
using RevitTools.Revit.Hosting;

namespace RevitTools.Revit.Takeoff;

/// <summary>Walks ducts, pipes, fittings and equipment and reads the facts a contractor needs
/// off the model. Nothing here edits the model.</summary>
internal sealed class TakeoffCollector
{
    /// <summary>
    /// View types that can show model elements. Collect uses them to reject an active view that
    /// cannot hold any, and ReadSheets uses them to pick which views placed on sheets to read.
    /// </summary>
    private static readonly HashSet<ViewType> ModelViews = new()
    {
        ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan, ViewType.AreaPlan,
        ViewType.Section, ViewType.Elevation, ViewType.Detail, ViewType.ThreeD
    };
    /// <summary>
    /// KindOf scans this array in order and returns the first match. Fabrication ductwork and
    /// pipework share the Duct and Pipe kinds; Describe later turns their non-straight parts into
    /// fittings. Collect builds its category filter from this array, with duplicates removed.
    /// </summary>
    private static readonly (BuiltInCategory Category, TakeoffKind Kind)[] Categories =
    {
        (BuiltInCategory.OST_DuctCurves, TakeoffKind.Duct),
        (BuiltInCategory.OST_DuctFitting, TakeoffKind.DuctFitting),
        (BuiltInCategory.OST_FlexDuctCurves, TakeoffKind.FlexDuct),
        (BuiltInCategory.OST_PipeCurves, TakeoffKind.Pipe),
        (BuiltInCategory.OST_PipeFitting, TakeoffKind.PipeFitting),
        (BuiltInCategory.OST_DuctAccessory, TakeoffKind.DuctAccessory),
        (BuiltInCategory.OST_PipeAccessory, TakeoffKind.PipeAccessory),
        (BuiltInCategory.OST_DuctTerminal, TakeoffKind.AirTerminal),
        (BuiltInCategory.OST_MechanicalEquipment, TakeoffKind.Equipment),
        (BuiltInCategory.OST_PlumbingFixtures, TakeoffKind.PlumbingFixture),
        (BuiltInCategory.OST_FabricationDuctwork, TakeoffKind.Duct),
        (BuiltInCategory.OST_FabricationPipework, TakeoffKind.Pipe)
    };

    private readonly Document _doc;
    private readonly TakeoffScope _scope;
    private readonly ICollection<ElementId> _selection;
    private readonly View? _activeView;
    private readonly bool _readSheets;
    /// <summary>
    /// Receives a message, the count done and the total. Returning false makes Step throw
    /// OperationCanceledException.
    /// </summary>
    private readonly Func<string, int, int, bool> _progress;

    /// <summary>
    /// Only stores its arguments; all reading happens in Collect. The selection is used only for
    /// the Selection scope and the active view only for the ActiveView scope.
    /// </summary>
    public TakeoffCollector(Document doc, TakeoffScope scope, ICollection<ElementId> selection,
        View? activeView, bool readSheets, Func<string, int, int, bool> progress)
    {
        _doc = doc;
        _scope = scope;
        _selection = selection;
        _activeView = activeView;
        _readSheets = readSheets;
        _progress = progress;
    }

    public TakeoffInput Collect()
    {
        // Levels and scope text are set before any early return, so even an empty result carries
        // them.
        var input = new TakeoffInput { Levels = ElementFacts.Levels(_doc) };
        var multicategory = new ElementMulticategoryFilter(
            Categories.Select(c => c.Category).Distinct().ToList());

        FilteredElementCollector collector;
        switch (_scope)
        {
            case TakeoffScope.Selection:
                input.ScopeText = "Current selection";
                // An empty selection returns an input that has levels and scope text but no items.
                if (_selection.Count == 0) { return input; }
                collector = new FilteredElementCollector(_doc, _selection);
                break;

            case TakeoffScope.ActiveView:
                input.ScopeText = "Visible in " + (_activeView?.Name ?? "the active view");
                // A missing view, or a view type outside ModelViews such as a schedule, returns no
                // items.
                if (_activeView is null || !ModelViews.Contains(_activeView.ViewType)) { return input; }
                collector = new FilteredElementCollector(_doc, _activeView.Id);
                break;

            default:
                input.ScopeText = "Whole model";
                collector = new FilteredElementCollector(_doc);
                break;
        }

        var elements = collector.WherePasses(multicategory).WhereElementIsNotElementType().ToElements();
        var byId = new Dictionary<long, TakeoffItem>();
        var pipeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < elements.Count; i++)
        {
            // Reports at i = 0, 200, 400 and so on, so a cancel from the callback takes effect
            // within 200 elements.
            if (i % 200 == 0) { Step("Reading duct and pipe", i, elements.Count); }
            var element = elements[i];
            // Skips view-specific elements, demolished elements and elements in secondary design
            // options. Elements in the main model have no design option and pass.
            if (element.ViewSpecific || Ids.IsValid(element.DemolishedPhaseId)) { continue; }
            if (element.DesignOption is { IsPrimary: false }) { continue; }
            var kind = KindOf(element);
            if (kind is null) { continue; }

            TakeoffItem? item;
            // An API exception drops only that element. Other exceptions, including the
            // cancellation thrown by Step, propagate out of Collect.
            try
            {
                item = Describe(element, kind.Value);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                continue;
            }
            if (item is null) { continue; }
            input.Items.Add(item);
            byId[item.Id] = item;
            // The first pipe seen for each type name, compared without case, sets that type's
            // material. Later pipes of the same type cannot change it, and empty type names are
            // never listed.
            if (item.Kind == TakeoffKind.Pipe && item.PipeType.Length > 0
                && !pipeTypes.ContainsKey(item.PipeType))
            {
                pipeTypes[item.PipeType] = item.Material;
            }
        }
        input.PipeTypes = pipeTypes
            .Select(p => (p.Key, p.Value))
            .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Reuses the same category filter and id map, so only items already collected here can
        // receive sheet numbers.
        if (_readSheets) { ReadSheets(input, byId, multicategory); }
        return input;
    }

    private void Step(string what, int done, int total)
    {
        // Counts use invariant thousands separators, for example "Reading duct and pipe (1,200 of
        // 3,456)".
        if (!_progress($"{what} ({done.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)}"
            + $" of {total.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)})", done, total))
        {
            throw new OperationCanceledException();
        }
    }

    private static TakeoffKind? KindOf(Element e)
    {
        // An element with no category is looked up with the invalid element id. Any category is
        // compared against each built-in category's enum value.
        var cat = Ids.Value(e.Category?.Id ?? ElementId.InvalidElementId);
        foreach (var (category, kind) in Categories)
        {
            if (cat == (long)category) { return kind; }
        }
        return null;
    }

    /// <summary>
    /// Fills the fields common to every kind, then the fields for the given kind. It returns null
    /// when a duct or pipe category element is not a Duct or Pipe object, and Collect drops such
    /// elements.
    /// </summary>
    private TakeoffItem? Describe(Element e, TakeoffKind kind)
    {
        var item = new TakeoffItem
        {
            Id = Ids.Value(e.Id),
            Kind = kind,
            CategoryName = e.Category?.Name ?? string.Empty,
            TypeName = ElementFacts.FamilyType(_doc, e),
            Level = ElementFacts.LevelName(_doc, e)
        };
        // System details are read before any branching, so fabrication parts and every other kind
        // receive them.
        ReadSystem(e, item);

        if (e is FabricationPart fab)
        {
            bool straight;
            // If IsAStraight throws, the part is treated as straight and keeps the kind of its
            // category.
            try { straight = fab.IsAStraight(); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { straight = true; }
            if (!straight)
            {
                // Fabrication categories map only to Duct or Pipe, so a bent pipe part becomes a
                // PipeFitting and a bent duct part a DuctFitting.
                item.Kind = kind == TakeoffKind.Pipe ? TakeoffKind.PipeFitting : TakeoffKind.DuctFitting;
            }
            Fabrication(e, item);
            return item;
        }

        switch (kind)
        {
            case TakeoffKind.Duct:
                if (e is not Duct duct) { return null; }
                // The duct type name replaces the family type name when the duct has a type.
                item.TypeName = duct.DuctType?.Name ?? item.TypeName;
                // A null shape falls to the rectangular default in DuctSize.
                DuctSize(e, item, duct.DuctType?.Shape);
                item.LengthFt = Length(e);
                Insulation(e, item);
                break;

            case TakeoffKind.FlexDuct:
                item.LengthFt = Length(e);
                item.Shape = DuctShape.Round;
                item.DiameterIn = Inches(e.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM));
                break;

            case TakeoffKind.Pipe:
                if (e is not Pipe pipe) { return null; }
                item.PipeType = pipe.PipeType?.Name ?? string.Empty;
                item.DiameterIn = Inches(e.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM));
                item.OutsideDiameterIn = Inches(e.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER));
                item.Material = ElementFacts.Text(e.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM));
                item.LengthFt = Length(e);
                Insulation(e, item);
                break;

            case TakeoffKind.DuctFitting:
            case TakeoffKind.PipeFitting:
                Fitting(e, item);
                break;

            default:
                // The instance's own Weight parameter wins; the element's type is consulted only
                // when the instance gives none.
                item.KnownWeightLb = Weight(e) ?? Weight(_doc.GetElement(e.GetTypeId()));
                if (e is FamilyInstance piece) { LargestConnector(piece, item); }
                break;
        }
        return item;
    }

    private static double Length(Element e)
    {
        var p = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
        // Revit stores lengths in feet. A missing or empty parameter gives 0.
        return p is null || !p.HasValue ? 0 : p.AsDouble();
    }

    private static double Inches(Parameter? p)
        => p is null || !p.HasValue || p.StorageType != StorageType.Double ? 0 : p.AsDouble() * 12;

    /// <summary>
    /// Only round and oval are matched; any other profile, including null, is sized as rectangular.
    /// </summary>
    private static void DuctSize(Element e, TakeoffItem item, ConnectorProfileType? shape)
    {
        switch (shape)
        {
            case ConnectorProfileType.Round:
                item.Shape = DuctShape.Round;
                item.DiameterIn = Inches(e.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM));
                break;

            case ConnectorProfileType.Oval:
                item.Shape = DuctShape.Oval;
                item.WidthIn = Inches(e.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM));
                item.HeightIn = Inches(e.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM));
                break;

            default:
                item.Shape = DuctShape.Rectangular;
                item.WidthIn = Inches(e.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM));
                item.HeightIn = Inches(e.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM));
                break;
        }
    }

    private void ReadSystem(Element e, TakeoffItem item)
    {
        // A duct or pipe curve gives its system directly. Other elements take the system of the
        // first HVAC or piping connector that reports one, and connectors that throw are passed
        // over.
        MEPSystem? system = (e as MEPCurve)?.MEPSystem;
        if (system is null)
        {
            foreach (var connector in Connectors(e))
            {
                try { system = connector.MEPSystem; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { system = null; }
                if (system is not null) { break; }
            }
        }
        // These parameter values are stored even when no system object was found.
        item.SystemClassification = ElementFacts.Text(e.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM));
        item.SystemAbbreviation = ElementFacts.Text(e.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM));
        item.SystemName = TakeoffText.SystemNames(ElementFacts.Text(e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)));
        if (system is null) { return; }
        // Text from the system name parameter wins. The system object's name fills it only when
        // that text is empty, and the system type's abbreviation is used the same way.
        if (item.SystemName.Length == 0) { item.SystemName = system.Name ?? string.Empty; }
        if (_doc.GetElement(system.GetTypeId()) is MEPSystemType systemType)
        {
            item.SystemType = systemType.Name ?? string.Empty;
            if (item.SystemAbbreviation.Length == 0)
            {
                item.SystemAbbreviation = systemType.Abbreviation ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Lazily yields only HVAC and piping connectors, so electrical connectors are left out. It
    /// yields nothing for other element classes or when the connector manager cannot be read.
    /// Because this is an iterator, the manager lookup runs only when enumeration starts.
    /// </summary>
    private static IEnumerable<Connector> Connectors(Element e)
    {
        ConnectorManager? manager = null;
        try
        {
            manager = e switch
            {
                MEPCurve curve => curve.ConnectorManager,
                FamilyInstance fi => fi.MEPModel?.ConnectorManager,
                FabricationPart part => part.ConnectorManager,
                _ => null
            };
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            manager = null;
        }
        if (manager is null) { yield break; }
        foreach (Connector connector in manager.Connectors)
        {
            if (connector.Domain is Domain.DomainHvac or Domain.DomainPiping)
            {
                yield return connector;
            }
        }
    }

    /// <summary>
    /// Sets the part kind, the angle and the largest connector size. A pipe fitting then takes the
    /// pipe type of the first connected pipe that has a type and stops. A duct fitting instead gets
    /// its surface area.
    /// </summary>
    private void Fitting(Element e, TakeoffItem item)
    {
        if (e is not FamilyInstance fi) { return; }
        if (fi.MEPModel is MechanicalFitting fitting)
        {
            item.FittingKind = PartKind(fitting.PartType);
        }
        // Revit stores angles in radians, for example π/4 becomes 45 degrees.
        var angle = fi.LookupParameter("Angle");
        if (angle is not null && angle.HasValue && angle.StorageType == StorageType.Double)
        {
            item.AngleDeg = angle.AsDouble() * 180 / Math.PI;
        }
        LargestConnector(fi, item);

        if (item.Kind == TakeoffKind.PipeFitting)
        {
            foreach (var connector in Connectors(fi))
            {
                // AllRefs lists the connectors joined to this one. The first one owned by a pipe
                // that has a type decides the fitting's pipe type.
                foreach (Connector? other in connector.AllRefs)
                {
                    if (other?.Owner is Pipe { PipeType: not null } pipe)
                    {
                        item.PipeType = pipe.PipeType.Name;
                        return;
                    }
                }
            }
            return;
        }

        item.FittingSurfaceSf = Surface(fi);
    }

    /// <summary>
    /// Maps API part types to short lower-case words. All tap and spud variants count as "tap", and
    /// unlisted types become "other".
    /// </summary>
    private static string PartKind(Autodesk.Revit.DB.PartType type) => type switch
    {
        Autodesk.Revit.DB.PartType.Elbow => "elbow",
        Autodesk.Revit.DB.PartType.Tee => "tee",
        Autodesk.Revit.DB.PartType.Cross => "cross",
        Autodesk.Revit.DB.PartType.Transition => "transition",
        Autodesk.Revit.DB.PartType.TapPerpendicular or Autodesk.Revit.DB.PartType.TapAdjustable
            or Autodesk.Revit.DB.PartType.SpudPerpendicular or Autodesk.Revit.DB.PartType.SpudAdjustable => "tap",
        Autodesk.Revit.DB.PartType.Union => "union",
        Autodesk.Revit.DB.PartType.Cap => "cap",
        Autodesk.Revit.DB.PartType.Offset => "offset",
        _ => "other"
    };

    /// <summary>
    /// Keeps the size of the connector with the largest dimension, comparing round connectors by
    /// diameter and others by the larger of width and height. Each new winner clears the other
    /// profile's fields. Example: a 12 in round connector and a 14 x 8 in rectangular one give
    /// rectangular, because 14 &gt; 12.
    /// </summary>
    private static void LargestConnector(FamilyInstance fi, TakeoffItem item)
    {
        var widest = 0.0;
        foreach (var connector in Connectors(fi))
        {
            try
            {
                if (connector.Shape == ConnectorProfileType.Round)
                {
                    // Radius in feet times 24 gives the diameter in inches, for example 0.25 ft
                    // gives 6 in.
                    var dia = connector.Radius * 24.0;
                    if (dia > widest)
                    {
                        widest = dia;
                        // A round connector counts as Pipe on a pipe fitting or in the piping
                        // domain, and as Round otherwise.
                        item.Shape = item.Kind == TakeoffKind.PipeFitting || connector.Domain == Domain.DomainPiping
                            ? DuctShape.Pipe : DuctShape.Round;
                        // Rounds to the nearest eighth of an inch: 6.06 × 8 = 48.48, which rounds
                        // to 48, and 48 / 8 gives 6.0.
                        item.DiameterIn = Math.Round(dia * 8) / 8;
                        item.WidthIn = item.HeightIn = 0;
                    }
                }
                else
                {
                    var w = connector.Width * 12.0;
                    var h = connector.Height * 12.0;
                    if (Math.Max(w, h) > widest)
                    {
                        widest = Math.Max(w, h);
                        item.Shape = connector.Shape == ConnectorProfileType.Oval ? DuctShape.Oval : DuctShape.Rectangular;
                        item.WidthIn = w;
                        item.HeightIn = h;
                        item.DiameterIn = 0;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Skip a connector we cannot size.
            }
        }
    }

    /// <summary>
    /// Adds up the solid surface area at fine detail, then subtracts each connector's opening area,
    /// all in square feet. It returns null when there is no geometry, no area, nothing left after
    /// the subtraction, or an API exception.
    /// </summary>
    private static double? Surface(FamilyInstance fi)
    {
        try
        {
            var area = 0.0;
            var geometry = fi.get_Geometry(new Options { DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine, ComputeReferences = false });
            if (geometry is null) { return null; }
            foreach (var solid in Solids(geometry))
            {
                area += solid.SurfaceArea;
            }
            if (area <= 0) { return null; }
            foreach (var connector in Connectors(fi))
            {
                try
                {
                    // Revit reports connector areas in square feet, same as the surface area.
                    area -= connector.Shape == ConnectorProfileType.Round
                        ? Math.PI * connector.Radius * connector.Radius
                        : connector.Width * connector.Height;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    // Nothing to do for a connector we cannot read.
                }
            }
            return area > 0 ? area : null;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Recurses into instance geometry. Solids with a volume of 1e-9 cubic feet or less are
    /// skipped, so empty solids add no area.
    /// </summary>
    private static IEnumerable<Solid> Solids(GeometryElement geometry)
    {
        foreach (GeometryObject obj in geometry)
        {
            if (obj is Solid solid && solid.Volume > 1e-9)
            {
                yield return solid;
                continue;
            }
            if (obj is GeometryInstance instance)
            {
                foreach (var s in Solids(instance.GetInstanceGeometry())) { yield return s; }
            }
        }
    }

    /// <summary>
    /// The first insulation element found wins. Lining is considered only when the host has no
    /// insulation, and it also sets IsLining. Thickness is converted from feet to inches.
    /// </summary>
    private void Insulation(Element host, TakeoffItem item)
    {
        try
        {
            foreach (var id in InsulationLiningBase.GetInsulationIds(_doc, host.Id))
            {
                if (_doc.GetElement(id) is InsulationLiningBase i)
                {
                    item.InsulationType = _doc.GetElement(i.GetTypeId())?.Name ?? "Insulation";
                    item.InsulationThicknessIn = i.Thickness * 12;
                    return;
                }
            }
            foreach (var id in InsulationLiningBase.GetLiningIds(_doc, host.Id))
            {
                if (_doc.GetElement(id) is InsulationLiningBase l)
                {
                    item.InsulationType = _doc.GetElement(l.GetTypeId())?.Name ?? "Lining";
                    item.InsulationThicknessIn = l.Thickness * 12;
                    item.IsLining = true;
                    return;
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // An element that can carry no insulation.
        }
    }

    /// <summary>
    /// Weight comes from the instance only. Fittings get length 0, and straights whose length
    /// parameter reads 0 fall back to a "Length" parameter. The size is taken from the first
    /// connector that can be read, and the loop stops there.
    /// </summary>
    private void Fabrication(Element e, TakeoffItem item)
    {
        item.KnownWeightLb = Weight(e);
        var fitting = item.Kind is TakeoffKind.DuctFitting or TakeoffKind.PipeFitting;
        if (fitting) { item.FittingKind = "fabrication fitting"; }
        item.LengthFt = fitting ? 0 : Length(e);
        if (item.LengthFt <= 0 && !fitting)
        {
            var p = e.LookupParameter("Length");
            if (p is not null && p.HasValue && p.StorageType == StorageType.Double)
            {
                item.LengthFt = p.AsDouble();
            }
        }
        if (e is FabricationPart part)
        {
            foreach (var connector in Connectors(part))
            {
                try
                {
                    if (connector.Shape == ConnectorProfileType.Round)
                    {
                        item.Shape = item.Kind is TakeoffKind.Pipe or TakeoffKind.PipeFitting
                            ? DuctShape.Pipe : DuctShape.Round;
                        item.DiameterIn = Math.Round(connector.Radius * 24 * 8) / 8;
                    }
                    else
                    {
                        item.Shape = connector.Shape == ConnectorProfileType.Oval ? DuctShape.Oval : DuctShape.Rectangular;
                        item.WidthIn = connector.Width * 12;
                        item.HeightIn = connector.Height * 12;
                    }
                    break;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    // Nothing to read from a connector we cannot size.
                }
            }
        }
        if (item.Kind is TakeoffKind.Pipe or TakeoffKind.PipeFitting)
        {
            // Collect reads this after Describe returns, so fabrication straights enter the pipe
            // type list under this label. Fabrication fittings have the PipeFitting kind and never
            // enter it.
            item.PipeType = "Fabrication: " + item.TypeName;
        }
    }

    /// <summary>
    /// Only a "Weight" parameter whose data type is mass counts; its value is converted from
    /// internal units to pounds. Any other parameter type, or an API exception during the check,
    /// gives null.
    /// </summary>
    private static double? Weight(Element? e)
    {
        var p = e?.LookupParameter("Weight");
        if (p is null || !p.HasValue || p.StorageType != StorageType.Double) { return null; }
        try
        {
            if (p.Definition.GetDataType() != SpecTypeId.Mass) { return null; }
            return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.PoundsMass);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Marks sheets as read and lists every non-template, non-placeholder sheet sorted by number.
    /// For each model view placed on a sheet, it collects the elements shown there that pass the
    /// category filter and adds that sheet's number to the matching items.
    /// </summary>
    private void ReadSheets(TakeoffInput input, Dictionary<long, TakeoffItem> byId, ElementFilter filter)
    {
        input.SheetsRead = true;
        var sheets = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => !s.IsTemplate && !s.IsPlaceholder)
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var views = new List<(View View, ViewSheet Sheet)>();
        foreach (var sheet in sheets)
        {
            // Every sheet is listed, even one with no model views on it.
            input.Sheets.Add((sheet.SheetNumber, sheet.Name));
            foreach (var viewId in sheet.GetAllPlacedViews())
            {
                if (_doc.GetElement(viewId) is View view && !view.IsTemplate
                    && ModelViews.Contains(view.ViewType))
                {
                    views.Add((view, sheet));
                }
            }
        }

        for (var v = 0; v < views.Count; v++)
        {
            var (view, sheet) = views[v];
            // Reports once per view, so cancelling here stops before the next view is read.
            Step("Reading views on sheets", v, views.Count);
            // A view with temporary hide or isolate turned on is recorded by name only once.
            if (ElementFacts.TemporaryHideIsolate(view) && !input.TemporaryHideIsolateViews.Contains(view.Name))
            {
                input.TemporaryHideIsolateViews.Add(view.Name);
            }
            foreach (var id in new FilteredElementCollector(_doc, view.Id)
                .WherePasses(filter).WhereElementIsNotElementType().ToElementIds())
            {
                // Elements absent from byId, such as those outside the scope or skipped in
                // Collect, are ignored. A sheet number is added to an item only once, even when
                // several views on that sheet show it.
                if (byId.TryGetValue(Ids.Value(id), out var item)
                    && !item.Sheets.Contains(sheet.SheetNumber))
                {
                    item.Sheets.Add(sheet.SheetNumber);
                }
            }
        }
    }
}
