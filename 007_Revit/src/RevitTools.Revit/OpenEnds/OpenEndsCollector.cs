/*
 * Gathers the document's MEP elements and their connectors into an OpenEndsInput for the report
 * engine, adding the active view's subset of element ids when that scope is chosen and, when
 * near-miss is on, the connector positions of loaded links. The constructor resolves each category
 * name once into a map that the other methods share. Collect asks WantedCategories which
 * categories to read, passes each matching element to Describe, and Describe passes each of its
 * connectors to Read. Manager and DomainOf serve both the document pass and the link pass. A false
 * answer from the progress callback stops the run with OperationCanceledException.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using RevitTools.Core.OpenEnds;
using RevitTools.Revit.Hosting;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace RevitTools.Revit.OpenEnds;

/// <summary>
/// Reads the connectors of every wanted element in the document into the value model.
/// </summary>
internal sealed class OpenEndsCollector
{
    /// <summary>The categories read, with the kind each stands for; a fabrication part's kind is decided by <c>IsAStraight</c>.</summary>
    private static readonly (string Category, EndElementKind Kind)[] Categories =
    [
        ("OST_DuctCurves", EndElementKind.Curve), ("OST_FlexDuctCurves", EndElementKind.Curve), ("OST_PlaceHolderDucts", EndElementKind.Curve),
        ("OST_PipeCurves", EndElementKind.Curve), ("OST_FlexPipeCurves", EndElementKind.Curve), ("OST_PlaceHolderPipes", EndElementKind.Curve),
        ("OST_CableTray", EndElementKind.Curve), ("OST_Conduit", EndElementKind.Curve),
        ("OST_DuctFitting", EndElementKind.Fitting), ("OST_PipeFitting", EndElementKind.Fitting), ("OST_CableTrayFitting", EndElementKind.Fitting), ("OST_ConduitFitting", EndElementKind.Fitting),
        ("OST_DuctAccessory", EndElementKind.Accessory), ("OST_PipeAccessory", EndElementKind.Accessory),
        ("OST_DuctTerminal", EndElementKind.AirTerminal), ("OST_PlumbingFixtures", EndElementKind.PlumbingFixture), ("OST_Sprinklers", EndElementKind.PlumbingFixture),
        ("OST_MechanicalEquipment", EndElementKind.Equipment), ("OST_PlumbingEquipment", EndElementKind.Equipment),
        ("OST_FabricationDuctwork", EndElementKind.Fitting), ("OST_FabricationPipework", EndElementKind.Fitting), ("OST_FabricationContainment", EndElementKind.Fitting),
    ];

    private readonly Document _doc;
    private readonly OpenEndsOptions _options;
    private readonly Func<string, int, int, bool> _progress;
    private readonly Func<double, string> _length;
    /// <summary>
    /// Keyed by the built-in category's numeric value, so Describe can look an element's category
    /// id up directly; a name that TryCategory cannot resolve never enters the map and is never
    /// collected.
    /// </summary>
    private readonly Dictionary<long, (string Category, EndElementKind Kind)> _byCategory = new();

    public OpenEndsCollector(Document doc, OpenEndsOptions options, Func<string, int, int, bool> progress)
    {
        _doc = doc;
        _options = options;
        _progress = progress;
        // Turns the internal lengths that Read takes from connector radius, width and height into
        // size text in the document's format.
        _length = ElementFacts.LengthFormatter(doc);
        foreach (var (category, kind) in Categories)
            if (ElementFacts.TryCategory(category, out var built))
                _byCategory[(long)built] = (category, kind);
    }

    /// <summary>The whole input: this document's elements, the active view's (when that is the scope), and the link points (when near-miss is on).</summary>
    public OpenEndsInput Collect(View? activeView)
    {
        var input = new OpenEndsInput();
        var wanted = WantedCategories();
        // With no wanted category, the input is returned empty before any collector is built.
        if (wanted.Count == 0) return input;

        var filter = new ElementMulticategoryFilter(wanted);
        var elements = new FilteredElementCollector(_doc).WherePasses(filter).WhereElementIsNotElementType().ToElements();
        for (var i = 0; i < elements.Count; i++)
        {
            // Progress is reported at 0, 500, 1000 and so on; 1200 elements report at 0, 500 and
            // 1000 but never at 1200.
            if (i % 500 is 0) Step("Reading connectors", i, elements.Count);
            var item = Describe(elements[i]);
            if (item is not null) input.Elements.Add(item);
        }

        // The active view's subset; a view template is skipped.
        if (_options.Scope is EndScope.ActiveView && activeView is not null && !activeView.IsTemplate)
        {
            // The subset is set to empty before collecting, so a view that Revit refuses to
            // collect in still leaves an empty subset.
            input.ViewElementIds = [];
            // The view's name is recorded before collecting, so it is kept even when collecting
            // throws.
            if (ElementFacts.TemporaryHideIsolate(activeView)) input.TemporaryHideIsolateViews.Add(activeView.Name);
            try
            {
                foreach (var id in new FilteredElementCollector(_doc, activeView.Id).WherePasses(filter).WhereElementIsNotElementType().ToElementIds())
                    input.ViewElementIds.Add(Ids.Value(id));
            }
            catch (ArgumentException)
            {
                // A view Revit refuses to collect in: those elements stay out of the subset.
            }
        }

        // The same category filter is applied inside each link document.
        if (_options.NearMiss) input.LinkPoints = LinkPoints(filter);
        return input;
    }

    private List<BuiltInCategory> WantedCategories()
    {
        var wanted = new List<BuiltInCategory>();
        foreach (var entry in _byCategory)
            if (_options.Kinds.Contains(entry.Value.Kind) || entry.Value.Category.StartsWith("OST_Fabrication", StringComparison.Ordinal))
                wanted.Add((BuiltInCategory)entry.Key);
        return wanted;
    }

    private void Step(string what, int done, int total)
    {
        // Counts are formatted with the invariant culture; the callback's false return ends the
        // whole collection through the exception.
        if (!_progress($"{what} ({done.ToString(System.Globalization.CultureInfo.InvariantCulture)} of {total.ToString(System.Globalization.CultureInfo.InvariantCulture)})", done, total))
            throw new OperationCanceledException();
    }

    /// <summary>The element's connector manager, or null when it has none.</summary>
    private static ConnectorManager? Manager(Element e)
    {
        // Checked in order MEPCurve, FabricationPart, then FamilyInstance; an
        // ApplicationException, a family instance without an MEP model, or any other element type
        // all give null.
        try
        {
            if (e is MEPCurve curve) return curve.ConnectorManager;
            if (e is FabricationPart part) return part.ConnectorManager;
            if (e is FamilyInstance instance) return instance.MEPModel?.ConnectorManager;
        }
        catch (ApplicationException) { }
        return null;
    }

    private EndElement? Describe(Element e)
    {
        // View-specific and uncategorised elements are dropped, and so is any element whose
        // category is not in the map.
        if (e.ViewSpecific || e.Category is null) return null;
        if (!_byCategory.TryGetValue(Ids.Value(e.Category.Id), out var known)) return null;
        var manager = Manager(e);
        if (manager is null) return null; // no connector manager: no ends to report

        var kind = known.Kind;
        var isFabrication = e is FabricationPart;
        if (e is FabricationPart fp)
        {
            // A straight fabrication part counts as a Curve and any other as a Fitting; when
            // IsAStraight throws, Fitting is used.
            try { kind = fp.IsAStraight() ? EndElementKind.Curve : EndElementKind.Fitting; }
            catch (ApplicationException) { kind = EndElementKind.Fitting; }
        }

        var item = new EndElement
        {
            Id = Ids.Value(e.Id),
            UniqueId = e.UniqueId,
            CategoryKey = known.Category,
            CategoryName = e.Category.Name,
            FamilyType = ElementFacts.FamilyType(_doc, e),
            Kind = kind,
            IsFabrication = isFabrication,
            IsPlaceholder = known.Category.StartsWith("OST_PlaceHolder", StringComparison.Ordinal),
            Level = ElementFacts.LevelName(_doc, e),
            Workset = ElementFacts.WorksetName(_doc, e),
            SystemName = ElementFacts.Text(e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)),
            Demolished = Ids.IsValid(e.DemolishedPhaseId),
            SecondaryDesignOption = e.DesignOption is not null && !e.DesignOption.IsPrimary,
        };
        // A group name is set only for a valid group id, and stays null if the group element is
        // not found.
        if (Ids.IsValid(e.GroupId)) item.GroupName = _doc.GetElement(e.GroupId)?.Name;

        foreach (Connector connector in manager.Connectors)
        {
            var end = Read(e, connector);
            if (end is not null) item.Connectors.Add(end);
        }
        return item;
    }

    /// <summary>
    /// Reading Domain can throw, so every caller wraps this in a guard.
    /// </summary>
    private static EndDomain DomainOf(Connector c) => c.Domain switch
    {
        Domain.DomainHvac => EndDomain.Duct,
        Domain.DomainPiping => EndDomain.Pipe,
        Domain.DomainElectrical => EndDomain.Electrical,
        Domain.DomainCableTrayConduit => EndDomain.CableTrayConduit,
        _ => EndDomain.Other
    };

    /// <summary>End, curve and physical connectors count as physical ends.</summary>
    private static bool IsPhysical(ConnectorType type) =>
        type is ConnectorType.End or ConnectorType.Curve or ConnectorType.Physical;

    /// <summary>
    /// Reads one connector. Every property is read in its own guard; a connector whose domain or type cannot be read is dropped.
    /// </summary>
    private EndConnector? Read(Element owner, Connector c)
    {
        EndDomain domain;
        ConnectorType type;
        // Domain and type are read together: failure of either drops the whole connector.
        try { domain = DomainOf(c); type = c.ConnectorType; }
        catch (ApplicationException) { return null; }

        var endConnector = new EndConnector { Id = c.Id, Domain = domain, IsPhysical = IsPhysical(type) };
        // Electrical and Other connectors keep default position, partner count, size and system
        // values.
        if (domain is EndDomain.Electrical or EndDomain.Other) return endConnector; // only the domain and type are read there

        try { var o = c.Origin; endConnector.X = o.X; endConnector.Y = o.Y; endConnector.Z = o.Z; }
        catch (ApplicationException) { endConnector.IsPhysical = false; }

        try
        {
            // Only physical connectors of other elements count as partners; a pipe end whose refs
            // are a fitting's end connector and its piping system counts 1, since the system is
            // skipped.
            if (c.IsConnected)
                foreach (Connector r in c.AllRefs)
                {
                    var refOwner = r.Owner;
                    if (refOwner is null || refOwner.Id == owner.Id) continue;     // the owner itself
                    if (refOwner is MEPSystem) continue;                           // a system, not another element's end
                    if (!IsPhysical(r.ConnectorType)) continue;
                    endConnector.PhysicalPartners++;
                }
        }
        catch (ApplicationException) { endConnector.PhysicalPartners = 1; }

        try { endConnector.Description = c.Description ?? string.Empty; }
        catch (ApplicationException) { endConnector.Description = string.Empty; }

        try
        {
            endConnector.Flow = c.Direction switch
            {
                FlowDirectionType.In => "in",
                FlowDirectionType.Out => "out",
                _ => string.Empty
            };
        }
        catch (ApplicationException) { endConnector.Flow = string.Empty; }

        try
        {
            var shape = c.Shape;
            // An Invalid shape gives empty text; Round sizes use the diameter, so a radius of 0.25
            // gives "Ø" plus the formatted 0.5, rectangular and oval give "width x height", and
            // other shapes keep their name with no size.
            endConnector.Shape = shape == ConnectorProfileType.Invalid ? string.Empty : shape.ToString();
            if (shape == ConnectorProfileType.Round) endConnector.Size = "Ø" + _length(c.Radius * 2);
            else if (shape == ConnectorProfileType.Rectangular || shape == ConnectorProfileType.Oval)
                endConnector.Size = $"{_length(c.Width)} x {_length(c.Height)}";
        }
        catch (ApplicationException) { }

        try
        {
            // The classification comes from the system's type element when that is an
            // MEPSystemType.
            if (c.MEPSystem is { } system)
            {
                endConnector.SystemName = system.Name ?? string.Empty;
                if (_doc.GetElement(system.GetTypeId()) is MEPSystemType systemType)
                    endConnector.SystemClassification = systemType.SystemClassification.ToString();
            }
            // Without a typed system, a duct or a pipe connector still gives its own system type.
            if (endConnector.SystemClassification.Length is 0)
            {
                // The fallback runs only when the classification is still empty, and only for duct
                // and pipe connectors.
                if (domain == EndDomain.Duct) endConnector.SystemClassification = c.DuctSystemType.ToString();
                else if (domain == EndDomain.Pipe) endConnector.SystemClassification = c.PipeSystemType.ToString();
            }
        }
        catch (ApplicationException) { }

        return endConnector;
    }

    /// <summary>
    /// The connector positions of the loaded links, taken through each link's total transform.
    /// </summary>
    private List<LinkPoint> LinkPoints(ElementMulticategoryFilter filter)
    {
        var points = new List<LinkPoint>();
        // GetLinkDocument returns null for a link that is not loaded, so those links add no
        // points.
        foreach (RevitLinkInstance link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            var linkDoc = link.GetLinkDocument();
            if (linkDoc is null) continue;
            // The total transform maps link coordinates into this document's coordinates, where
            // they are compared with the host's connectors.
            var total = link.GetTotalTransform();

            foreach (var e in new FilteredElementCollector(linkDoc).WherePasses(filter).WhereElementIsNotElementType())
            {
                var manager = Manager(e);
                if (manager is null) continue;
                foreach (Connector connector in manager.Connectors)
                {
                    try
                    {
                        var domain = DomainOf(connector);
                        // Only domains that the options check are kept; a failed read on one
                        // connector skips just that connector.
                        if (!_options.Checks(domain)) continue; // the configured domains only
                        var at = total.OfPoint(connector.Origin);
                        points.Add(new LinkPoint { Domain = domain, X = at.X, Y = at.Y, Z = at.Z, LinkName = link.Name });
                    }
                    catch (ApplicationException) { }
                }
            }
        }

        return points;
    }
}
