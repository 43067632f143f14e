/*
 * Builds Revit test models inside the open document from the fixed plans in
 * RevitTools.Core.Synthetic, one builder per SyntheticModelKind. Precheck returns a user-facing
 * message naming the first missing prerequisite, and Build dispatches to the matching builder,
 * which creates levels, views, sheets, family instances, MEP systems or style types through shared
 * helpers such as LevelNamed, Plan, Sheet, Instance and UniqueViewName. Most builders dereference
 * with ! or First() exactly what Precheck tested for, so Precheck must pass before Build is
 * called. Most Revit failures are caught and turned into lines in the caller's log list, and
 * LayoutZone and PlacerTitleBlock carry title block facts out of the Layout and View Placer
 * builds. No transaction is opened here, so Build has to run inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using RevitTools.Core.Layout;
using RevitTools.Core.Placement;
using RevitTools.Core.Reports;
using RevitTools.Core.Sheets;
using RevitTools.Core.Styles;
using RevitTools.Core.Synthetic;
using PlannedSheet = RevitTools.Core.Synthetic.PlannedSheet;
using RevitTools.Revit.Hosting;
using RevitTools.Revit.Placement;
using RevitTools.Revit.Styles;

namespace RevitTools.Revit.Developer;

/// <summary>
/// Builds the synthetic test models from the fixed plans in RevitTools.Core.Synthetic, so the acceptance tests'
/// models can be rebuilt on demand.
/// </summary>
internal sealed class SyntheticModelBuilder
{
    /// <summary>
    /// The document every collector, create call and regeneration in this class works on.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Caller-owned list that Note appends to; besides the created elements and the two title block
    /// properties it is the only output, including the expected test results each builder reports.
    /// </summary>
    private readonly List<string> _log;

    /// <summary>The placed Layout model's title block family and type (read through
    /// RevitTools.Revit.Hosting.ElementFacts.FamilyType) and its title-strip keep-out zone; null for every other model.</summary>
    public (string Family, KeepOutZone Zone)? LayoutZone { get; private set; }

    public SyntheticModelBuilder(Document doc, List<string> log)
    {
        _doc = doc;
        _log = log;
    }

    /// <summary>
    /// Returns null when the kind can be built, else the message for the first missing
    /// prerequisite. Each check mirrors a place where the matching builder would otherwise throw.
    /// </summary>
    public string? Precheck(SyntheticModelKind kind)
    {
        // Checked ahead of the switch because Plan dereferences FloorPlanType() with !, so every
        // kind must pass this gate, including kinds whose builder makes no floor plan.
        if (FloorPlanType() is null)
            return "This project has no floor plan view type.";
        switch (kind)
        {
            case SyntheticModelKind.DeviceCount:
                // BuildDeviceCount falls back to PlaceableSymbol(OST_DuctTerminal)! when no
                // terminal ranks as a supply diffuser, so this is the check that keeps that
                // fallback non-null.
                return PlaceableSymbol(BuiltInCategory.OST_DuctTerminal)
                    is not null ? null : "Load a level-based or work-plane-based air terminal family (any diffuser) first, then run again.";
            case SyntheticModelKind.Sheets:
            case SyntheticModelKind.Layout:
                // BuildSheets duplicates types from TitleBlockSymbol()!, and BuildLayout needs a
                // title block instance on its sheets to compute the keep-out zone.
                return TitleBlockSymbol()
                    is not null ? null : "Load a title block family (any sheet size) first, then run again.";
            case SyntheticModelKind.Styles:
            case SyntheticModelKind.StylesTemplate:
                return StylesPrecheck(kind);
            case SyntheticModelKind.ViewPlacer:
                return ViewPlacerPrecheck();
            case SyntheticModelKind.DuctVelocity:
                return DuctVelocityPrecheck();
            case SyntheticModelKind.OutsideAir:
                // Outside air only makes levels, plan views, room separation lines and rooms, so
                // the floor plan type checked above is all it needs.
                return null;
            case SyntheticModelKind.FixtureUnits:
                return FixtureUnitsPrecheck();
            default:
                // Reached for OpenEnds and any unlisted kind; BuildOpenEnds calls First() on both
                // pipe types and piping system types, which throws when either is empty.
                if (!new FilteredElementCollector(_doc).OfClass(typeof(PipeType)).Any())
                    return "This project has no pipe types: start from a template that has them (for example the default Mechanical or Plumbing template).";
                if (!new FilteredElementCollector(_doc).OfClass(typeof(PipingSystemType)).Any())
                    return "This project has no piping system types: start from the default Mechanical or Plumbing template.";
                return null;
        }
    }

    /// <summary>
    /// Does not repeat Precheck; an unlisted kind falls through to the open-ends model, like the
    /// default branch of Precheck.
    /// </summary>
    public void Build(SyntheticModelKind kind)
    {
        switch (kind)
        {
            case SyntheticModelKind.DeviceCount: BuildDeviceCount(); break;
            case SyntheticModelKind.Sheets: BuildSheets(); break;
            case SyntheticModelKind.Styles: BuildStyles(); break;
            case SyntheticModelKind.StylesTemplate: BuildStylesTemplate(); break;
            case SyntheticModelKind.Layout: BuildLayout(); break;
            case SyntheticModelKind.ViewPlacer: BuildViewPlacer(); break;
            case SyntheticModelKind.DuctVelocity: BuildDuctVelocity(); break;
            case SyntheticModelKind.OutsideAir: BuildOutsideAir(); break;
            case SyntheticModelKind.FixtureUnits: BuildFixtureUnits(); break;
            default: BuildOpenEnds(); break;
        }
    }

    private void Note(string line) => _log.Add(line);

    /// <summary>
    /// The first floor plan view type in collector order; no ordering is applied, so in a project
    /// with several the choice is whatever Revit returns first.
    /// </summary>
    private ViewFamilyType? FloorPlanType() => new FilteredElementCollector(_doc)
        .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
        .FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);

    /// <summary>
    /// Only one-level-based or work-plane-based families qualify because Instance places by point
    /// and level. Level-based families sort first, then family and type name, so repeated runs pick
    /// the same symbol; the property pattern also drops symbols with a null Family.
    /// </summary>
    private FamilySymbol? PlaceableSymbol(BuiltInCategory category) => new FilteredElementCollector(_doc)
        .OfCategory(category)
        .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
        .Where(s => s.Family is { FamilyPlacementType: FamilyPlacementType.OneLevelBased or FamilyPlacementType.WorkPlaneBased })
        .OrderBy(s => s.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased ? 0 : 1)
        .ThenBy(s => s.FamilyName).ThenBy(s => s.Name)
        .FirstOrDefault();

    /// <summary>A level-based or work-plane-based air terminal, ranked by how much its family and type name look
    /// like a supply diffuser.</summary>
    private FamilySymbol? SupplyTerminalSymbol() => new FilteredElementCollector(_doc)
        .OfCategory(BuiltInCategory.OST_DuctTerminal)
        .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
        .Where(s => s.Family is { FamilyPlacementType: FamilyPlacementType.OneLevelBased or FamilyPlacementType.WorkPlaneBased })
        .OrderBy(s => RevitTools.Core.Synthetic.MepCheckPlans.SupplyTerminalRank($"{s.FamilyName} {s.Name}"))
        .ThenBy(s => s.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased ? 0 : 1)
        .ThenBy(s => s.FamilyName).ThenBy(s => s.Name)
        .FirstOrDefault();

    /// <summary>
    /// Alphabetically first title block type; used by the prechecks and as the source that
    /// BuildSheets duplicates. Sheets themselves use LargestTitleBlock instead.
    /// </summary>
    private FamilySymbol? TitleBlockSymbol() => new FilteredElementCollector(_doc)
        .OfCategory(BuiltInCategory.OST_TitleBlocks)
        .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
        .OrderBy(s => s.FamilyName).ThenBy(s => s.Name)
        .FirstOrDefault();

    /// <summary>The level with this name, else the level at this elevation, else a new level given this name.</summary>
    private Level LevelNamed(string name, double elevation)
    {
        var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        // A name match wins over an elevation match, and elevations within 0.01 ft count as equal.
        // Example: plan asks for "Level 2" at 10 ft and the project has only "L2" at 10.005 ft, so
        // L2 is returned and keeps its own name.
        var match = levels.FirstOrDefault(l => l.Name == name) ?? levels.FirstOrDefault(l => Math.Abs(l.Elevation - elevation) < 0.01);
        if (match is not null) return match;
        // Level.Create takes the elevation in feet; if Revit rejects the planned name, the level
        // keeps its generated name and the note reports it.
        match = Level.Create(_doc, elevation);
        try { match.Name = name; }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { Note($"Level at {elevation.ToString("0.##", CultureInfo.InvariantCulture)} ft kept its own name {match.Name}."); }
        Note($"Created level {match.Name}.");
        return match;
    }

    /// <summary>The name, or the name with the first free number after it, so no two views share a name.</summary>
    private string UniqueViewName(string name)
    {
        // Re-collected on every call so names given earlier in the same build are seen; ViewSheet
        // is a View, so sheet names count too. The comparison ignores case. Example: "Level 1
        // Plan" taken gives "Level 1 Plan 2", and if that is taken as well, "Level 1 Plan 3".
        var taken = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
        var candidate = name;
        for (int i = 2; taken.Contains(candidate); i++) { candidate = $"{name} {i.ToString(CultureInfo.InvariantCulture)}"; }
        return candidate;
    }

    private ViewPlan Plan(string name, Level level, Rect2? crop)
    {
        // Relies on Precheck having found a floor plan view type.
        var view = ViewPlan.Create(_doc, FloorPlanType()!.Id, level.Id);
        view.Name = UniqueViewName(name);
        // Detaches any template the view type applies so the scale and crop set below stay on the
        // view itself; Revit's refusal is ignored.
        try { view.ViewTemplateId = ElementId.InvalidElementId; } catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        // 1:96 is 1/8 inch to the foot; callers that need another scale override it afterwards.
        view.Scale = 96;
        if (crop is { } r) Crop(view, r);
        return view;
    }

    private static void Crop(View view, Rect2 r)
    {
        // The crop box has its own coordinate system, so the model-space rectangle is mapped
        // through the inverse of its transform; min and max are taken per axis because that
        // mapping can swap corners, and Z is kept from the existing box so view depth is
        // untouched.
        BoundingBoxXYZ box = view.CropBox;
        Transform inverse = box.Transform.Inverse;
        XYZ corner1 = inverse.OfPoint(new XYZ(r.MinX, r.MinY, 0)), corner2 = inverse.OfPoint(new XYZ(r.MaxX, r.MaxY, 0));
        box.Min = new XYZ(Math.Min(corner1.X, corner2.X), Math.Min(corner1.Y, corner2.Y), box.Min.Z);
        box.Max = new XYZ(Math.Max(corner1.X, corner2.X), Math.Max(corner1.Y, corner2.Y), box.Max.Z);
        // The crop is switched on and then the edited box is assigned back, since CropBox returns
        // a copy that does nothing until set.
        view.CropBoxActive = true;
        view.CropBox = box;
    }

    /// <summary>
    /// Sorts by sheet area, largest first, with ordinal family and type names breaking ties. With
    /// no title block types loaded it returns InvalidElementId, and ViewSheet.Create then makes a
    /// sheet with no title block, which the Layout and View Placer builders detect later.
    /// </summary>
    private ElementId LargestTitleBlock() => new FilteredElementCollector(_doc)
        .OfCategory(BuiltInCategory.OST_TitleBlocks)
        .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList()
        .OrderByDescending(SheetArea).ThenBy(s => s.FamilyName, StringComparer.Ordinal).ThenBy(s => s.Name, StringComparer.Ordinal)
        .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;

    /// <summary>The title block's sheet width times height, else the area its family and type name give.</summary>
    private static double SheetArea(FamilySymbol s)
    {
        // SHEET_WIDTH and SHEET_HEIGHT are type values in feet; a missing parameter reads as 0.
        // Example: 3 ft by 2 ft gives 6; if either is 0 the name-based area is used instead.
        double width = s.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
        double height = s.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
        if (width > 0 && height > 0) return width * height;
        return SheetSizeName.Area($"{s.FamilyName} {s.Name}");
    }

    /// <summary>
    /// Creates a sheet with the largest title block, then tries the planned number; when that
    /// number is already taken Revit keeps its generated number and the note names it, and the name
    /// is set either way.
    /// </summary>
    private ViewSheet Sheet(string number, string name)
    {
        // Every test sheet uses the largest title block type loaded.
        ElementId titleBlock = LargestTitleBlock();
        var sheet = ViewSheet.Create(_doc, titleBlock);
        try { sheet.SheetNumber = number; }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { Note($"Sheet number {number} is taken; the new sheet is {sheet.SheetNumber}."); }
        sheet.Name = name;
        return sheet;
    }

    /// <summary>
    /// Same guard as PlaceAt but takes a plan point (its Z ignored) and reports only success;
    /// CanAddViewToSheet is false for example when the view is already on a sheet, which is noted
    /// instead of throwing.
    /// </summary>
    private bool Place(ViewSheet sheet, View view, P3 at)
    {
        if (!Viewport.CanAddViewToSheet(_doc, sheet.Id, view.Id))
        {
            Note($"Could not place {view.Name} on {sheet.SheetNumber}.");
            return false;
        }
        Viewport.Create(_doc, sheet.Id, view.Id, new XYZ(at.X, at.Y, 0));
        return true;
    }

    /// <summary>
    /// Returns the viewport so BuildLayout can pin it; the point is the viewport's center in sheet
    /// feet.
    /// </summary>
    private Viewport? PlaceAt(ViewSheet sheet, View view, XYZ at)
    {
        if (!Viewport.CanAddViewToSheet(_doc, sheet.Id, view.Id))
        {
            Note($"Could not place {view.Name} on {sheet.SheetNumber}.");
            return null;
        }
        return Viewport.Create(_doc, sheet.Id, view.Id, at);
    }

    private FamilyInstance Instance(FamilySymbol symbol, Level level, P3 at, string mark)
    {
        // NewFamilyInstance needs an active symbol, and the regeneration makes the activation take
        // effect before placing.
        if (!symbol.IsActive) { symbol.Activate(); _doc.Regenerate(); }
        FamilyInstance fi = _doc.Create.NewFamilyInstance(new XYZ(at.X, at.Y, at.Z), symbol, level, StructuralType.NonStructural);
        // The planned Z is absolute, so the offset is measured from the host level. Example: Z 19
        // ft on a level at 10 ft gives 9 ft. Only the first writable double among the two offset
        // parameters is set, then the loop stops.
        double offset = at.Z - level.Elevation;
        foreach (BuiltInParameter bip in new[] { BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, BuiltInParameter.INSTANCE_ELEVATION_PARAM })
        {
            Parameter? p = fi.get_Parameter(bip);
            if (p is not null && !p.IsReadOnly && p.StorageType == StorageType.Double) { p.Set(offset); break; }
        }
        // An empty mark leaves the instance unmarked; ?. skips families with no Mark parameter.
        if (mark.Length > 0) fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(mark);
        return fi;
    }

    private FamilySymbol TypeCopy(FamilySymbol source, string name, string typeMark)
    {
        // Reuses an existing type of the same family with this name so a rerun does not fail when
        // Duplicate meets a taken name; otherwise duplicates the source. The type mark is then set
        // on either.
        FamilySymbol type = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(s => s.Family.Id == source.Family.Id && s.Name == name) ?? (FamilySymbol)source.Duplicate(name);
        type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.Set(typeMark);
        if (!type.IsActive) type.Activate();
        return type;
    }

    /// <summary>Tags an element in a view at a point; false, with a note, when Revit cannot tag it (no tag family
    /// loaded for its category).</summary>
    private bool TryTag(View view, Element e, XYZ at)
    {
        try
        {
            // Tags by category with no leader, horizontal, at the given point; without a loaded
            // tag family for the category Revit throws and the catch turns that into a note.
            IndependentTag.Create(_doc, view.Id, new Reference(e), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, at);
            return true;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            Note($"Tag not placed ({ex.Message.Trim()}): load a tag family for {e.Category?.Name ?? "this category"} and tag by hand.");
            return false;
        }
    }

    private static XYZ At(P3 p) => new(p.X, p.Y, p.Z);

    /// <summary>The curve's end connector nearest the point.</summary>
    private static Connector? ConnectorAt(MEPCurve curve, P3 p)
    {
        // Only End connectors count, so a curve without any returns null; callers pass that
        // straight to Revit.
        Connector? nearest = null;
        double best = double.MaxValue;
        foreach (Connector c in curve.ConnectorManager.Connectors)
        {
            if (c.ConnectorType != ConnectorType.End) continue;
            double distance = c.Origin.DistanceTo(At(p));
            if (distance < best) { nearest = c; best = distance; }
        }
        return nearest;
    }

    private static IEnumerable<Connector> Connectors(FamilyInstance fi)
    {
        // Families without an MEPModel or connector manager yield nothing instead of throwing; the
        // enumeration is lazy, so it reads the live connectors each time it is walked.
        var connectorManager = fi.MEPModel?.ConnectorManager;
        if (connectorManager is null) yield break;
        foreach (Connector c in connectorManager.Connectors) yield return c;
    }

    /// <summary>The system type to build a DV1 network on; null when the template has none (the precheck names that).</summary>
    private MechanicalSystemType? SystemTypeFor(MEPSystemClassification classification) => new FilteredElementCollector(_doc)
        .OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>()
        .Where(t => t.SystemClassification == classification)
        .OrderBy(t => t.Name)
        .FirstOrDefault();

    /// <summary>
    /// The three checks match the three things BuildDuctVelocity dereferences: First() over duct
    /// types, SystemTypeFor(SupplyAir)! and First() over the placeable terminals.
    /// </summary>
    private string? DuctVelocityPrecheck()
    {
        if (!new FilteredElementCollector(_doc).OfClass(typeof(DuctType)).Any())
            return "This project has no duct types: start from a template that has them (for example Imperial Multi-discipline or Mechanical).";
        if (SystemTypeFor(MEPSystemClassification.SupplyAir) is null)
            return "This project has no Supply Air duct system type: start from a template that has one.";
        return PlaceableSymbol(BuiltInCategory.OST_DuctTerminal) is null
            ? "Load an air terminal family (any diffuser) first, then run again. DV1 gives the ducts airflow through air terminals."
            : null;
    }

    /// <summary>
    /// For each planned terminal: place it, pick an HVAC connector, put it on its own air system,
    /// draw a stub duct out of the connector and type its flow. Then draws one lone duct between
    /// two points on the supply system, adds a plan view, and logs the planned airflow beside what
    /// Revit computes for every duct.
    /// </summary>
    private void BuildDuctVelocity()
    {
        var plan = MepCheckPlans.DuctVelocity();
        Level level = LevelNamed(plan.Level.Name, plan.Level.Elevation);
        // Alphabetically first duct type, non-null because of the precheck.
        DuctType ductType = new FilteredElementCollector(_doc).OfClass(typeof(DuctType)).Cast<DuctType>().OrderBy(t => t.Name).First();
        var systemType = SystemTypeFor(MEPSystemClassification.SupplyAir)!;
        // Terminal families by name: the supply inlet is the best-ranked of them, the return inlet the first
        // with "Return" in its family or type name.
        var inlets = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_DuctTerminal)
            .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => s.Family is { FamilyPlacementType: FamilyPlacementType.OneLevelBased or FamilyPlacementType.WorkPlaneBased })
            .OrderBy(s => s.FamilyName).ThenBy(s => s.Name)
            .ToList();
        // OrderBy is stable, so equal ranks keep the family and type name order of inlets; First()
        // relies on the precheck's placeable terminal, since both use the same placement filter.
        FamilySymbol supply = inlets.OrderBy(s => MepCheckPlans.SupplyTerminalRank($"{s.FamilyName} {s.Name}")).First();
        // Null when no family or type name contains "return" in any case; planned return terminals
        // are then skipped with a note.
        FamilySymbol? returnInlet = inlets.FirstOrDefault(IsReturn);
        bool IsReturn(FamilySymbol s) => $"{s.FamilyName} {s.Name}".IndexOf("return", StringComparison.OrdinalIgnoreCase) >= 0;

        var ducts = new List<(string Mark, Duct Duct)>();
        var missed = new List<string>();
        foreach (PlannedTerminal t in plan.Terminals)
        {
            // Exact, case-sensitive match against the plan's system text; anything else is treated
            // as supply.
            bool isReturn = string.Equals(t.System, "Return", StringComparison.Ordinal);
            FamilySymbol? symbol = isReturn ? returnInlet : supply;
            if (symbol is null)
            {
                Note($"{t.Mark} not built: no return air terminal family is loaded (a family or type name with \"Return\"). Load one to test the return system.");
                continue;
            }
            try
            {
                FamilyInstance fi = Instance(symbol, level, t.At, t.Mark);
                // Regenerates so the new instance's connectors exist at their placed position
                // before they are read.
                _doc.Regenerate();
                DuctSystemType classification = isReturn ? DuctSystemType.ReturnAir : DuctSystemType.SupplyAir;
                // Prefers an HVAC connector whose system type matches the planned one, else takes
                // any HVAC connector.
                Connector? inlet = Connectors(fi).Where(c => c.Domain == Domain.DomainHvac)
                    .OrderBy(c => c.DuctSystemType == classification ? 0 : 1).FirstOrDefault();
                if (inlet is null)
                {
                    Note($"{t.Mark}: the terminal family {symbol.FamilyName} has no duct connector; no duct drawn.");
                    continue;
                }
                // Any connector not marked ReturnAir, for example an exhaust one, is built as
                // supply.
                DuctSystemType built = inlet.DuctSystemType == DuctSystemType.ReturnAir ? DuctSystemType.ReturnAir : DuctSystemType.SupplyAir;
                var set = new ConnectorSet();
                set.Insert(inlet);
                try
                {
                    // The terminal goes on its own air system before its duct is drawn.
                    _doc.Create.NewMechanicalSystem(null, set, built);
                    _doc.Regenerate();
                }
                catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException)
                {
                    missed.Add(t.Mark);
                    Note($"{t.Mark}: Revit could not make a {(built == DuctSystemType.ReturnAir ? "return" : "supply")} air system for this terminal ({ex.Message.Trim()}), so its duct is on no system.");
                }
                // Read again after the system was made, since the regeneration can change the
                // connector; the earlier one is kept if none is found.
                inlet = Connectors(fi).Where(c => c.Domain == Domain.DomainHvac)
                    .OrderBy(c => c.DuctSystemType == classification ? 0 : 1).FirstOrDefault() ?? inlet;
                // BasisZ of a connector points out of its element. Example: a connector at (10, 5,
                // 9) facing up with a 2 ft stub starts the duct at (10, 5, 11).
                XYZ start = inlet.Origin + inlet.CoordinateSystem.BasisZ * plan.StubFeet;
                // This overload runs the duct from the connector to the point, so the duct joins
                // the terminal and takes its system from it.
                Duct duct = Duct.Create(_doc, ductType.Id, level.Id, inlet, start);
                duct.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(t.Mark);
                Parameter? flow = fi.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                // Converts CFM to Revit's internal cubic feet per second. Example: 600 CFM is
                // stored as 10. A type-level Flow is read-only here, so the family's own value
                // stays.
                if (flow is not null && !flow.IsReadOnly) flow.Set(UnitUtils.ConvertToInternalUnits(t.Cfm, UnitTypeId.CubicFeetPerMinute));
                else Note($"{t.Mark}: the terminal's Flow cannot be typed (a type parameter in {symbol.FamilyName}); its duct keeps the family's flow.");
                if (isReturn && inlet.DuctSystemType != DuctSystemType.ReturnAir)
                    Note($"{t.Mark}: {symbol.FamilyName} has a {inlet.DuctSystemType} connector, so it is on that system, not Return.");
                ducts.Add((t.Mark, duct));
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Note($"{t.Mark} not built ({ex.Message.Trim()})."); }
        }

        try
        {
            // Drawn between two points with the supply system type and connected to nothing; the
            // plan size is in inches, so /12 gives feet. Example: 12 x 8 in sets 1 ft by about
            // 0.667 ft.
            Duct lone = Duct.Create(_doc, systemType.Id, ductType.Id, level.Id, At(plan.LoneDuct.Start), At(plan.LoneDuct.End));
            lone.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(plan.LoneDuct.Mark);
            Parameter? width = lone.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            Parameter? height = lone.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            if (width is not null && !width.IsReadOnly) width.Set(plan.LoneSize.Item1 / 12);
            if (height is not null && !height.IsReadOnly) height.Set(plan.LoneSize.Item2 / 12);
            ducts.Add((plan.LoneDuct.Mark, lone));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Note($"{plan.LoneDuct.Mark} not built ({ex.Message.Trim()})."); }

        // The view is made after all elements; its return value is not needed.
        Plan(plan.View, level, null);
        _doc.Regenerate();
        Note($"DV1 on {level.Name} ({ductType.Name}, terminals {supply.FamilyName}{(returnInlet is null ? "" : $" and {returnInlet.FamilyName}")}). " +
            $"Planned airflow: {string.Join(", ", plan.Terminals.Select(t => $"{t.Mark} {t.System} {t.Cfm.ToString("0", CultureInfo.InvariantCulture)} CFM"))}; {plan.LoneDuct.Mark} drawn alone.");
        // A duct whose system reads "(none)" counts as missed even when system creation did not
        // throw; the lone duct and marks already listed are excluded.
        foreach ((string mark, Duct duct) in ducts.Where(d => d.Mark != plan.LoneDuct.Mark && !missed.Contains(d.Mark)))
            if (Read(duct, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM) == "(none)") missed.Add(mark);
        if (missed.Count > 0)
            Note($"DV1 could not put {string.Join(", ", missed)} on an air system in this template. Duct Velocity lists {(missed.Count == 1 ? "its duct" : "their ducts")} with no system; make the system by hand (select the terminal, then Duct System) to test that part.");
        // Values are Revit's own display strings, for comparison with the planned airflow.
        foreach ((string mark, Duct duct) in ducts)
            Note($"{mark} as Revit has it: size {Read(duct, BuiltInParameter.RBS_CALCULATED_SIZE)}, system {Read(duct, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)}, flow {Read(duct, BuiltInParameter.RBS_DUCT_FLOW_PARAM)}, velocity {Read(duct, BuiltInParameter.RBS_VELOCITY)}, friction {Read(duct, BuiltInParameter.RBS_FRICTION)}.");
    }

    /// <summary>
    /// "(none)" for a missing parameter, one without a value, or blank text; string parameters are
    /// read raw, others through AsValueString in the project's units.
    /// </summary>
    private static string Read(Element e, BuiltInParameter bip)
    {
        Parameter? p = e.get_Parameter(bip);
        if (p is null || !p.HasValue) return "(none)";
        string text = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
        return string.IsNullOrWhiteSpace(text) ? "(none)" : text;
    }

    /// <summary>
    /// Makes the levels and one plan view per level, draws the planned room separation lines per
    /// level, then places each planned room at the center of its cell, or unplaced when it has no
    /// cell, and notes any placed room whose area Revit gives more than 1 sq ft off the plan.
    /// </summary>
    private void BuildOutsideAir()
    {
        var plan = MepCheckPlans.OutsideAir();
        var levels = plan.Levels.ToDictionary(l => l.Name, l => LevelNamed(l.Name, l.Elevation));
        // Keyed by level name, so ToDictionary requires the plan to list each level's view once;
        // the view is later needed to host that level's separation lines.
        var views = plan.Views.ToDictionary(v => v.Level, v => Plan(v.View, levels[v.Level], null));
        // Grouping gives each level one sketch plane at its elevation and one NewRoomBoundaryLines
        // call; the planned points' Z is replaced by the level elevation.
        foreach (var run in plan.Separations.GroupBy(s => s.Level))
        {
            Level level = levels[run.Key];
            var sketch = SketchPlane.Create(_doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation)));
            var lines = new CurveArray();
            foreach ((_, P3 from, P3 to) in run)
                lines.Append(Line.CreateBound(new XYZ(from.X, from.Y, level.Elevation), new XYZ(to.X, to.Y, level.Elevation)));
            _doc.Create.NewRoomBoundaryLines(sketch, lines, views[run.Key]);
        }
        // Regenerates so the separation lines bound regions before rooms are placed in them.
        _doc.Regenerate();
        var made = new List<(PlannedRoom Plan, Room Room)>();
        foreach (PlannedRoom room in plan.Rooms)
        {
            try
            {
                Room created;
                // Placed at the cell's center point; Revit fills the region the separation lines
                // enclose around that point.
                if (room.Cell is { } c) created = _doc.Create.NewRoom(levels[room.Level], new UV((c.MinX + c.MaxX) / 2, (c.MinY + c.MaxY) / 2));
                else
                {
                    // A room with no cell in the plan is made unplaced, in the last phase.
                    Phase? phase = _doc.Phases.Cast<Phase>().LastOrDefault();
                    if (phase is null) { Note($"{room.Number} not made: the project has no phase."); continue; }
                    created = _doc.Create.NewRoom(phase);
                }
                created.Number = room.Number;
                created.Name = room.Name;
                made.Add((room, created));
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Note($"{room.Number} {room.Name} not made ({ex.Message.Trim()})."); }
        }
        _doc.Regenerate();
        Note($"OA1: room separation lines and {made.Count} rooms. Planned: " +
            $"{string.Join(", ", plan.Rooms.Select(r => $"{r.Number} {r.Name}" + (r.Cell is null ? " (not placed)" : $" {r.AreaSf.ToString("0", CultureInfo.InvariantCulture)} sq ft, {r.Level}")))}.");
        // Only placed rooms have an area to compare. Example: planned 200 sq ft and Revit gives
        // 198.6, a gap of 1.4, so a note is written; 199.5 would pass.
        foreach ((PlannedRoom room, Room created) in made.Where(m => m.Plan.Cell is not null))
        {
            double actual = UnitUtils.ConvertFromInternalUnits(created.Area, UnitTypeId.SquareFeet);
            if (Math.Abs(actual - room.AreaSf) > 1)
                Note($"{room.Number}: Revit gives {actual.ToString("0", CultureInfo.InvariantCulture)} sq ft, not {room.AreaSf.ToString("0", CultureInfo.InvariantCulture)} (check the separation lines).");
        }
        Note("Enter your own rates for OFFICE, CONFERENCE, CORRIDOR and BREAK ROOM. STORAGE is meant to match none; OA-901 has no area and is not read.");
    }

    /// <summary>
    /// BuildFixtureUnits dereferences PlaceableSymbol(OST_PlumbingFixtures)! as its copy source, so
    /// this is the only check it needs.
    /// </summary>
    private string? FixtureUnitsPrecheck()
    {
        if (PlaceableSymbol(BuiltInCategory.OST_PlumbingFixtures) is not null) return null;
        return "This project has no plumbing fixture family that can be placed on a level (for example a " +
            "water closet or a floor-mounted sink). Load one, then run again. FU1 copies its type into three named types.";
    }

    /// <summary>
    /// Copies one fixture type into the planned type names, places each planned fixture on its
    /// level, then makes a sanitary and a domestic cold water piping system for each planned system
    /// group over the fixtures in that group.
    /// </summary>
    private void BuildFixtureUnits()
    {
        var plan = MepCheckPlans.FixtureUnits();
        var levels = plan.Levels.ToDictionary(l => l.Name, l => LevelNamed(l.Name, l.Elevation));
        FamilySymbol source = PlaceableSymbol(BuiltInCategory.OST_PlumbingFixtures)!;
        // Same reuse-or-duplicate rule as TypeCopy but without a type mark; each fixture's
        // TypeIndex points into this list in plan order.
        var types = plan.Types.Select(name =>
        {
            FamilySymbol symbol = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family.Id == source.Family.Id && s.Name == name) ?? (FamilySymbol)source.Duplicate(name);
            if (!symbol.IsActive) symbol.Activate();
            return symbol;
        }).ToList();
        _doc.Regenerate();
        var placed = new List<(PlannedFixture Plan, FamilyInstance Instance)>();
        foreach (PlannedFixture f in plan.Fixtures)
        {
            // A failed fixture is noted and skipped, so placed can hold fewer fixtures than the
            // plan.
            try { placed.Add((f, Instance(types[f.TypeIndex], levels[f.Level], f.At, f.Mark))); }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Note($"{f.Mark} not placed ({ex.Message.Trim()})."); }
        }
        _doc.Regenerate();
        Note($"FU1: {placed.Count} fixtures of {source.FamilyName} as types {string.Join(", ", plan.Types)}, " +
            $"on {string.Join(" and ", plan.Levels.Select(l => l.Name))}.");
        foreach ((string group, string sanitary, string cold) in plan.SystemNames)
        {
            // Members are fixtures whose Systems text equals the group name exactly; a group with
            // no placed members ends as a "not made" note in MakePipingSystem.
            var members = placed.Where(p => string.Equals(p.Plan.Systems, group, StringComparison.Ordinal))
                .Select(p => p.Instance).ToList();
            MakePipingSystem(members, PipeSystemType.Sanitary, sanitary);
            MakePipingSystem(members, PipeSystemType.DomesticColdWater, cold);
        }
        foreach (PlannedFixture f in plan.Fixtures.Where(f => f.Systems.Length == 0)) Note($"{f.Mark} is on no system on purpose.");
        foreach ((string name, string level) in plan.Views) Plan(name, levels[level], null);
        Note("Match words for your fixture values: Water Closet, Lavatory, Kitchen Sink (they are in the type names).");
    }

    /// <summary>One piping system of a kind over the unconnected connectors of the given fixtures; a note instead
    /// when none of the fixtures has such a connector.</summary>
    private void MakePipingSystem(List<FamilyInstance> members, PipeSystemType kind, string name)
    {
        // Takes at most one connector per fixture: the first piping connector of this kind that is
        // not yet connected, so a fixture already on a system of this kind is left out.
        var connectors = new ConnectorSet();
        foreach (FamilyInstance fi in members)
        {
            Connector? connector = Connectors(fi).FirstOrDefault(c => c.Domain == Domain.DomainPiping && c.PipeSystemType == kind && !c.IsConnected);
            if (connector is not null) connectors.Insert(connector);
        }
        // Also reached when members is empty, since then no connector is collected.
        if (connectors.IsEmpty) { Note($"{name} not made: the fixture family has no {kind} connector."); return; }
        try
        {
            Autodesk.Revit.DB.Plumbing.PipingSystem system = _doc.Create.NewPipingSystem(null, connectors, kind);
            // A rejected name leaves Revit's own system name, which the note reports.
            try { system.Name = name; } catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            Note($"{system.Name} ({kind}): {connectors.Size} fixtures.");
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Note($"{name} not made ({ex.Message.Trim()})."); }
    }

    /// <summary>
    /// Makes levels, grids and sheets, places the non-legend plan views at their planned scale and
    /// sheet position, then reads the reference sheet's title block to set LayoutZone and places a
    /// copied legend over its title strip. It returns early, leaving LayoutZone null, when that
    /// sheet has no title block.
    /// </summary>
    private void BuildLayout()
    {
        LayoutTestPlan plan = LayoutTestPlan.Create();
        var levels = plan.Levels.ToDictionary(l => l.Item1, l => LevelNamed(l.Item1, l.Item2));
        foreach ((string name, P3 from, P3 to) in plan.Grids)
        {
            // Grid.Create takes the line in model feet; a taken name leaves Revit's generated one,
            // which the note reports.
            Grid grid = Grid.Create(_doc, Line.CreateBound(At(from), At(to)));
            try { grid.Name = name; }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { Note($"Grid {grid.Name} kept its own name ({name} is taken)."); }
        }
        Note($"Created grids {string.Join(" and ", plan.Grids.Select(g => g.Item1))} crossing at ({plan.GridIntersection.X}, {plan.GridIntersection.Y}) ft: " +
            "test 1 checks that point on every aligned sheet.");
        // Keyed by sheet number; each sheet gets the largest loaded title block through Sheet.
        var sheets = plan.Sheets.ToDictionary(s => s.Item1, s => Sheet(s.Item1, s.Item2));
        // Regenerates so the new sheets and their title blocks are ready before viewports go on
        // them.
        _doc.Regenerate();
        foreach (PlannedPlacement placement in plan.Views.Where(v => !v.Legend))
        {
            ViewPlan view = Plan(placement.View, levels[placement.Level], placement.Crop);
            // Overrides the 1:96 that Plan sets, after the crop was applied.
            view.Scale = placement.Scale;
            Viewport? viewport = PlaceAt(sheets[placement.Sheet], view, new XYZ(placement.OnSheet.X, placement.OnSheet.Y, 0));
            if (viewport is not null && placement.Pinned) viewport.Pinned = true;
            if (viewport is not null) Note($"Placed {view.Name} (1:{placement.Scale}{(placement.Pinned ? ", pinned" : "")}) on {placement.Sheet}.");
        }
        // The sheet holding the reference view; Single throws unless the plan places that view
        // exactly once.
        ViewSheet reference = sheets[plan.Views.Single(v => v.View == plan.Reference).Sheet];
        // The collector is scoped to the sheet view, so only title blocks on that sheet are found.
        FamilyInstance? block = new FilteredElementCollector(_doc, reference.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().FirstOrDefault();
        // Bounding box in sheet coordinates, in feet.
        BoundingBoxXYZ? bounds = block?.get_BoundingBox(reference);
        if (block is null || bounds is null)
        { Note("The test sheets have no title block, so no keep-out zone or legend was placed (test 5 needs a title block family)."); return; }
        var border = new Box2(bounds.Min.X, bounds.Min.Y, bounds.Max.X, bounds.Max.Y);
        // Title blocks usually have a point location; the lower left border corner stands in
        // otherwise.
        var insertion = block.Location is LocationPoint lp ? new Vec2(lp.Point.X, lp.Point.Y) : new Vec2(border.MinX, border.MinY);
        LayoutZone = (ElementFacts.FamilyType(_doc, block), plan.TitleStrip(border, insertion));
        PlannedPlacement legendPlacement = plan.Views.Single(v => v.Legend);
        // A legend is copied rather than made, taking the first non-template legend by ordinal
        // name.
        View? legend = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => v.ViewType == ViewType.Legend && !v.IsTemplate)
            .OrderBy(v => v.Name, StringComparer.Ordinal).FirstOrDefault();
        if (legend is null)
        {
            Note($"This template has no legend view to copy, so test 5 needs one by hand: make a legend (View > Legends), place it over the right-hand title strip of {legendPlacement.Sheet}.");
            return;
        }
        View copy = (View)_doc.GetElement(legend.Duplicate(ViewDuplicateOption.WithDetailing));
        copy.Name = UniqueViewName(legendPlacement.View);
        // Viewport center sits LegendInset in from the border's right edge and 0.5 ft above its
        // bottom. Example: MaxX 3.5 with a 0.5 inset gives x = 3.0.
        if (PlaceAt(sheets[legendPlacement.Sheet], copy, new XYZ(border.MaxX - plan.LegendInset, border.MinY + 0.5, 0)) is not null)
            Note($"Placed legend {copy.Name} over the title strip of {legendPlacement.Sheet} (test 5).");
    }

    /// <summary>
    /// Copies one air terminal type into the planned types, places the diffusers with no catch, so
    /// any placement failure aborts the build, then puts cropped plan views on sheets, hides
    /// planned diffusers in some views, tags Level 1 type A diffusers and logs the expected counts.
    /// </summary>
    private void BuildDeviceCount()
    {
        DeviceCountPlan plan = SyntheticModels.DeviceCount();
        var levels = plan.Levels.ToDictionary(l => l.Level, l => LevelNamed(l.Level, l.Z));
        // The best-ranked supply diffuser, else any placeable air terminal.
        FamilySymbol source = SupplyTerminalSymbol() ?? PlaceableSymbol(BuiltInCategory.OST_DuctTerminal)!;
        var types = plan.Types.Select(t => TypeCopy(source, t.Name, t.Mark)).ToList();
        _doc.Regenerate();
        // Because nothing here is caught, placed has exactly one entry per planned diffuser in
        // plan order, which the hide indexes and the tagging loop rely on.
        var placed = plan.Diffusers.Select(d => Instance(types[d.TypeIndex], levels[d.Level], d.At, d.Mark)).ToList();
        // The indexer throws unless the plan's expected counts have keys "Level 1" and "Level 2".
        Note($"Placed {placed.Count} diffusers ({source.FamilyName}, types {string.Join(" and ", types.Select(t => t.Name))}): " +
            $"{plan.ExpectedPerLevel["Level 1"]} on Level 1, {plan.ExpectedPerLevel["Level 2"]} on Level 2, in a plan on no sheet, " +
            "so Diffuser Count leaves them out of the per-sheet count (they count per level).");
        _doc.Regenerate();
        var sheets = plan.Sheets.ToDictionary(s => s.Number, s => Sheet(s.Number, s.Name));
        foreach (PlannedView v in plan.Views)
        {
            ViewPlan view = Plan(v.Name, levels[v.Level], v.Crop);
            if (v.Hidden.Count > 0)
            {
                // Hidden holds indexes into the planned diffuser list, mapped to the placed
                // instances.
                view.HideElements(v.Hidden.Select(i => placed[i].Id).ToList());
                Note($"{view.Name}: {v.Hidden.Count} diffuser hidden in the view (Hide in View, Elements), for acceptance test 2.");
            }
            Place(sheets[v.Sheet], view, v.OnSheet);
        }
        // The type A diffusers on Level 1 are tagged in the first plan view.
        ViewPlan? l1 = new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .FirstOrDefault(v => v.Name == plan.Views[0].Name);
        if (l1 is not null)
        {
            int tagged = 0;
            // Only Level 1 diffusers of type index 0 are tagged, each 2 ft in +Y from its planned
            // point; the loop stops at the first failed tag because a missing tag family makes
            // every later tag fail too.
            for (int i = 0; i < placed.Count; i++)
            {
                if (plan.Diffusers[i].Level != "Level 1" || plan.Diffusers[i].TypeIndex != 0) continue;
                if (!TryTag(l1, placed[i], At(plan.Diffusers[i].At.Plus(0, 2, 0)))) break;
                tagged++;
            }
            Note($"Tagged {tagged} type A diffusers in {l1.Name} (for grouping by tag text).");
        }
        Note($"Expected per sheet: {string.Join(", ", plan.ExpectedPerSheet.Select(p => $"{p.Key} = {p.Value}"))}; " +
            $"unique elements on sheets = {plan.ExpectedUnique}.");
    }

    /// <summary>The shared parameter spec for a planned value kind.</summary>
    private static ForgeTypeId Spec(ValueKind kind) => kind switch
    {
        ValueKind.Integer => SpecTypeId.Int.Integer,
        ValueKind.YesNo => SpecTypeId.Boolean.YesNo,
        ValueKind.Number => SpecTypeId.Number,
        _ => SpecTypeId.String.Text
    };

    /// <summary>
    /// Adds planned shared parameters that are not yet bound in the project. It points the
    /// application at a fresh empty shared parameter file, creates one group with a definition per
    /// parameter, binds each to sheets or title blocks, and restores the previous file name in
    /// finally even when something throws.
    /// </summary>
    private void AddParameters(SheetsPlan plan)
    {
        Autodesk.Revit.ApplicationServices.Application application = _doc.Application;
        var existing = new HashSet<string>(StringComparer.Ordinal);
        // Names of every parameter already bound in the project; matching is by exact ordinal
        // name, so a rerun adds nothing.
        DefinitionBindingMapIterator iterator = _doc.ParameterBindings.ForwardIterator();
        while (iterator.MoveNext())
            if (iterator.Key is not null) existing.Add(iterator.Key.Name);
        List<PlannedParameter> fresh = plan.Parameters.Where(p => !existing.Contains(p.Name)).ToList();
        if (fresh.Count == 0) { Note("The shared parameters are already in the project."); return; }
        // A temporary shared parameter file of its own, so the user's shared parameter file is never written.
        string previous = application.SharedParametersFilename;
        // Eight hex characters of a new GUID keep each run's file name distinct in the temp
        // folder.
        string path = Path.Combine(Path.GetTempPath(), $"RevitTools-synthetic-parameters-{Guid.NewGuid().ToString("N").Substring(0, 8)}.txt");
        // OpenSharedParameterFile needs the file to exist, so an empty one is written first.
        File.WriteAllText(path, string.Empty);
        try
        {
            application.SharedParametersFilename = path;
            DefinitionGroup group = (application.OpenSharedParameterFile()
                ?? throw new InvalidOperationException("Revit could not open the temporary shared parameter file.")).Groups.Create("RT Synthetic Sheets");
            CategorySet sheetCategories = application.Create.NewCategorySet();
            sheetCategories.Insert(Category.GetCategory(_doc, BuiltInCategory.OST_Sheets));
            CategorySet titleBlockCategories = application.Create.NewCategorySet();
            titleBlockCategories.Insert(Category.GetCategory(_doc, BuiltInCategory.OST_TitleBlocks));
            foreach (PlannedParameter p in fresh)
            {
                Definition definition = group.Definitions.Create(new ExternalDefinitionCreationOptions(p.Name, Spec(p.Kind)))!;
                // Title block type binding, title block instance binding, or otherwise an instance
                // binding on sheets.
                Binding binding = p.Binding == ParameterBinding.TitleBlockType ? application.Create.NewTypeBinding(titleBlockCategories)
                    : p.Binding == ParameterBinding.TitleBlockInstance ? application.Create.NewInstanceBinding(titleBlockCategories)
                    : application.Create.NewInstanceBinding(sheetCategories);
                // Insert returns false when Revit does not add the binding, for example when the
                // name is already bound, and the loop carries on.
                if (!_doc.ParameterBindings.Insert(definition, binding)) Note($"Parameter {p.Name} was not added; add it by hand as a project parameter.");
            }
            Note($"Added {fresh.Count} shared parameters as project parameters ({string.Join(", ", fresh.Select(p => p.Name))}), from the temporary file {path}.");
        }
        finally { application.SharedParametersFilename = previous ?? string.Empty; }
    }

    /// <summary>
    /// A missing or read-only parameter is recorded once by name. Values are text parsed per
    /// storage type with the invariant culture, so "1" works for an integer and "0.5" for a double;
    /// other storage types are left unset.
    /// </summary>
    private static void SetText(Element e, Parameter? p, string value, List<string> missing, string name)
    {
        if (p is null || p.IsReadOnly) { if (!missing.Contains(name)) missing.Add(name); return; }
        switch (p.StorageType)
        {
            case StorageType.String: p.Set(value); break;
            case StorageType.Integer: p.Set(int.Parse(value, CultureInfo.InvariantCulture)); break;
            case StorageType.Double: p.Set(double.Parse(value, CultureInfo.InvariantCulture)); break;
        }
    }

    /// <summary>
    /// Adds the shared parameters, duplicates the planned title block types, creates real and
    /// placeholder sheets with their values, then sets title block instance values, title block
    /// type values and project information, and logs what could not be set.
    /// </summary>
    private void BuildSheets()
    {
        SheetsPlan plan = SyntheticModels.Sheets();
        // Has to come first so LookupParameter below finds the new parameters on sheets and title
        // blocks.
        AddParameters(plan);
        _doc.Regenerate();
        FamilySymbol source = TitleBlockSymbol()!;
        var titleBlocks = plan.TitleBlockTypes.Select(name =>
        {
            FamilySymbol symbol = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family.Id == source.Family.Id && s.Name == name) ?? (FamilySymbol)source.Duplicate(name);
            if (!symbol.IsActive) symbol.Activate();
            return symbol;
        }).ToList();
        Note($"Title block types {string.Join(" and ", titleBlocks.Select(t => $"{t.FamilyName}: {t.Name}"))} (duplicated from {source.Name}); P sheets use the second.");
        _doc.Regenerate();
        var missing = new List<string>();
        var created = new List<(PlannedSheet Plan, ViewSheet Sheet)>();
        foreach (PlannedSheet s in plan.Sheets)
        {
            ViewSheet sheet;
            if (s.Placeholder)
            {
                // Placeholder sheets carry no title block, so the title block pass below skips
                // them.
                sheet = ViewSheet.CreatePlaceholder(_doc);
                try { sheet.SheetNumber = s.Number; } catch (Autodesk.Revit.Exceptions.ArgumentException) { Note($"Sheet number {s.Number} is taken; the placeholder is {sheet.SheetNumber}."); }
                sheet.Name = s.Name;
            }
            else
            {
                sheet = ViewSheet.Create(_doc, titleBlocks[s.TitleBlock].Id);
                try { sheet.SheetNumber = s.Number; } catch (Autodesk.Revit.Exceptions.ArgumentException) { Note($"Sheet number {s.Number} is taken; the new sheet is {sheet.SheetNumber}."); }
                sheet.Name = s.Name;
            }
            // SHEET_SCHEDULED is "Appears In Sheet List"; 0 keeps the sheet out of sheet lists.
            if (!s.InSheetList) sheet.get_Parameter(BuiltInParameter.SHEET_SCHEDULED)?.Set(0);
            foreach (KeyValuePair<string, string> v in s.Values)
            {
                // Drawn By and Checked By are read by built-in id, which does not depend on the
                // display language; everything else is looked up by name, which returns the first
                // parameter with that name.
                Parameter? p = v.Key == "Drawn By" ? sheet.get_Parameter(BuiltInParameter.SHEET_DRAWN_BY)
                    : v.Key == "Checked By" ? sheet.get_Parameter(BuiltInParameter.SHEET_CHECKED_BY)
                    : sheet.LookupParameter(v.Key);
                SetText(sheet, p, v.Value, missing, v.Key);
            }
            created.Add((s, sheet));
        }
        // Regenerates before reading each sheet's title block instance.
        _doc.Regenerate();
        foreach ((PlannedSheet s, ViewSheet sheet) in created.Where(m => !m.Plan.Placeholder))
        {
            Element? block = new FilteredElementCollector(_doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance)).FirstElement();
            if (block is null) continue;
            foreach (KeyValuePair<string, string> v in plan.TitleBlockInstanceValues)
                SetText(block, block.LookupParameter(v.Key), v.Value, missing, v.Key);
        }
        // TitleBlockTypeValues is indexed like titleBlocks, so the plan must give value sets for
        // at least as many types.
        for (int i = 0; i < titleBlocks.Count; i++)
            foreach (KeyValuePair<string, string> v in plan.TitleBlockTypeValues[i])
                SetText(titleBlocks[i], titleBlocks[i].LookupParameter(v.Key), v.Value, missing, v.Key);
        ProjectInfo info = _doc.ProjectInformation;
        SetText(info, info.get_Parameter(BuiltInParameter.PROJECT_NAME), plan.ProjectValues["Project Name"], missing, "Project Name");
        SetText(info, info.get_Parameter(BuiltInParameter.CLIENT_NAME), plan.ProjectValues["Client Name"], missing, "Client Name");
        Note($"Sheets: M-1 to M-12 and E-1 to E-20 ({titleBlocks[0].Name}), P-1 to P-8 ({titleBlocks[1].Name}), placeholder C-1, and X-900 " +
            $"left out of the sheet list: {created.Count} in all.");
        Note("Values: Drawn By AB, Checked By CD, RT Discipline per discipline, RT Copies 1 on every sheet; RT Phase Code DD on every title block; " +
            "RT Firm Code MDA on both types (tests/fixtures/g6_fill.xlsx is keyed to these).");
        if (missing.Count > 0) Note($"Not set (parameter missing or read-only): {string.Join(", ", missing)}. Add them by hand if a test needs them.");
        Note("For G2 test 6 and G6 test 5, save this model, enable worksharing, save as central, and open a second local as another Revit user (Options > General > Username).");
    }

    /// <summary>
    /// Draws pipes A, B and C meeting at one point, joins them with a tee, caps B, then disconnects
    /// C from the tee and moves it away, leaving open ends. Adds an unconnected air terminal and
    /// equipment when families exist, then pipes D and E with a near-miss gap on Level 2, and plan
    /// views.
    /// </summary>
    private void BuildOpenEnds()
    {
        OpenEndsPlan plan = SyntheticModels.OpenEnds();
        var levels = plan.Levels.ToDictionary(l => l.Level, l => LevelNamed(l.Level, l.Z));
        PipeType pipeType = new FilteredElementCollector(_doc).OfClass(typeof(PipeType)).Cast<PipeType>().OrderBy(t => t.Name).First();
        var systems = new FilteredElementCollector(_doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().ToList();
        // Domestic cold water when the template has it, else the first piping system type;
        // non-null because of the precheck.
        PipingSystemType system = systems.FirstOrDefault(s => s.SystemClassification == MEPSystemClassification.DomesticColdWater) ?? systems.First();

        Pipe Add(PlannedPipe p) => Pipe.Create(_doc, system.Id, pipeType.Id, levels[p.Level].Id, At(p.Start), At(p.End));
        Pipe a = Add(plan.A), b = Add(plan.B), c = Add(plan.C);
        _doc.Regenerate();
        Note($"Level 1: pipes A, B and C ({pipeType.Name}, {system.Name}) meet at one point.");

        FamilyInstance? tee = null;
        try
        {
            // The connectors nearest A's end, B's start and C's start; the third connector passed
            // to NewTeeFitting is the branch, so C is the branch of the tee.
            tee = _doc.Create.NewTeeFitting(ConnectorAt(a, plan.A.End), ConnectorAt(b, plan.B.Start), ConnectorAt(c, plan.C.Start));
            _doc.Regenerate();
            Note("Tee placed where A, B and C meet.");
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            Note($"Tee not placed ({ex.Message.Trim()}): the pipe type's routing preferences need a tee. Place one by hand, then disconnect C.");
        }

        // A pipe fitting family whose part type is Cap; none found leaves cap null and
        // InvalidElementId is passed to the cap call.
        FamilySymbol? cap = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_PipeFitting).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(s => s.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE)?.AsInteger() == (int)PartType.Cap);
        try
        {
            if (cap is not null && !cap.IsActive) cap.Activate();
            PlumbingUtils.PlaceCapOnOpenEnds(_doc, b.Id, cap?.Id ?? ElementId.InvalidElementId);
            _doc.Regenerate();
            Note($"B capped at its far end{(cap is null ? " (cap from the routing preferences)." : $" ({cap.FamilyName}).")}");
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Note($"Cap not placed ({ex.Message.Trim()}): load a pipe cap and cap B's far end by hand (Cap Open Ends)."); }

        // Skipped when no tee was made, since C then has nothing to disconnect from.
        if (tee is not null)
        {
            Connector? atTee = ConnectorAt(c, plan.C.Start);
            // The matching references are collected first and disconnected after, because
            // disconnecting while walking AllRefs would change the set being walked.
            var links = new List<Connector>();
            if (atTee is not null)
                foreach (Connector r in atTee.AllRefs)
                    if (r.Owner is not null && r.Owner.Id == tee.Id) links.Add(r);
            foreach (Connector r in links) atTee!.DisconnectFrom(r);
            ElementTransformUtils.MoveElement(_doc, c.Id, At(plan.BranchMove));
            _doc.Regenerate();
            // Reports the horizontal length of the move. Example: a move of (3, 4, 0) ft reports 5
            // ft.
            Note($"C disconnected from the tee and moved {ReportContext.FeetInches(Math.Sqrt(plan.BranchMove.X * plan.BranchMove.X + plan.BranchMove.Y * plan.BranchMove.Y))} away: the tee keeps one free branch, C has two open ends.");
        }

        FamilySymbol? terminal = PlaceableSymbol(BuiltInCategory.OST_DuctTerminal);
        if (terminal is not null)
        {
            // Placed with the same mark each run and with no connections.
            Instance(terminal, levels[plan.Terminal.Level], plan.Terminal.At, "OE-T1");
            Note($"Air terminal OE-T1 ({terminal.FamilyName}) placed on no system.");
        }
        else Note("No air terminal family loaded: place any diffuser on Level 1, not connected, by hand.");
        FamilySymbol? equipment = PlaceableSymbol(BuiltInCategory.OST_MechanicalEquipment);
        if (equipment is not null)
        {
            Instance(equipment, levels[plan.Equipment.Level], plan.Equipment.At, "OE-EQ1");
            Note($"Equipment OE-EQ1 ({equipment.FamilyName}) placed with nothing connected; use a family with an electrical connector for the spec's test.");
        }
        else Note("No mechanical equipment family loaded: place a unit with an electrical connector on Level 1 by hand.");

        // D and E are drawn on the same system and type as A to C; their planned ends are
        // NearMissGapFeet apart.
        Add(plan.D);
        Add(plan.E);
        Note($"Level 2: pipes D and E, their ends {ReportContext.FeetInches(plan.NearMissGapFeet)} apart (acceptance test 4).");
        foreach ((string name, string level) in plan.Views) Plan(name, levels[level], null);
        Note($"Plan views: {string.Join(", ", plan.Views.Select(v => v.Name))}.");
    }

    /// <summary>
    /// Every styles kind needs a text type; the template kind stops after that check because it
    /// only builds text types, while the full model also needs a drafting view type and a dimension
    /// type of each planned style to duplicate.
    /// </summary>
    private string? StylesPrecheck(SyntheticModelKind kind)
    {
        if (!new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Any())
            return "This project has no text types: start from the default Mechanical template.";
        if (kind == SyntheticModelKind.StylesTemplate) return null;
        if (!new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().Any(t => t.ViewFamily == ViewFamily.Drafting))
            return "This project has no drafting view type.";
        foreach (string style in StyleModels.Styles().DimensionTypes.Select(d => d.DimensionStyle).Distinct())
            if (DimensionTypeOf(style) is null)
                return $"This project has no {StyleText.DimensionTitle(style).ToLowerInvariant()} dimension type to duplicate: start from the default Mechanical template.";
        return null;
    }

    /// <summary>
    /// Types whose names start with "RT " are left out so types these builders made are not used as
    /// copy sources; the rest are ordered by ordinal name.
    /// </summary>
    private DimensionType? DimensionTypeOf(string style) => StyleReader.Types(_doc).OfType<DimensionType>()
        .Where(d => Style(d) == style && !d.Name.StartsWith("RT ", StringComparison.Ordinal))
        .OrderBy(d => d.Name, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>The dimension type's style as text; empty when Revit cannot read it.</summary>
    private static string Style(DimensionType d)
    {
        try { return d.StyleType.ToString(); } catch (Autodesk.Revit.Exceptions.ApplicationException) { return string.Empty; }
    }

    /// <summary>
    /// A null value means the plan leaves that property alone; a null nullable boxes to null, so it
    /// arrives here as null. Missing or read-only parameters are listed as "what on type name", and
    /// a bool is written as 1 or 0.
    /// </summary>
    private void Set(Element e, BuiltInParameter bip, object value, List<string> missing, string what)
    {
        if (value is null) return;
        Parameter? p = e.get_Parameter(bip);
        if (p is null || p.IsReadOnly) { missing.Add($"{what} on {e.Name}"); return; }
        switch (value)
        {
            case string s: p.Set(s); break;
            case double d: p.Set(d); break;
            case bool b: p.Set(b ? 1 : 0); break;
        }
    }

    /// <summary>
    /// Reuses a type already named t.Name, else duplicates a source type, then applies each planned
    /// property; text and dimension types use different background parameters.
    /// </summary>
    private ElementType MakeStyleType(PlannedStyleType t, List<string> missing)
    {
        ElementType type;
        if (t.Kind == StyleKind.Text)
        {
            var types = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            TextNoteType? existing = types.FirstOrDefault(x => x.Name == t.Name);
            // The source is the first text type not starting with "RT ", by ordinal name.
            type = existing ?? types.Where(x => !x.Name.StartsWith("RT ", StringComparison.Ordinal)).OrderBy(x => x.Name, StringComparer.Ordinal).First().Duplicate(t.Name);
        }
        else
        {
            // An existing dimension type of this name and style, else a copy of the template's first of the style.
            type = StyleReader.Types(_doc)
                .FirstOrDefault(x => x.Name == t.Name && x is DimensionType dt && Style(dt) == t.DimensionStyle)
                ?? DimensionTypeOf(t.DimensionStyle)!.Duplicate(t.Name);
        }
        // Each property goes through Set, which skips values the plan leaves null.
        StyleProperties v = t.Properties;
        Set(type, BuiltInParameter.TEXT_FONT, v.Font, missing, "font");
        Set(type, BuiltInParameter.TEXT_SIZE, v.SizeFeet, missing, "size");
        Set(type, BuiltInParameter.TEXT_WIDTH_SCALE, v.WidthFactor, missing, "width factor");
        Set(type, BuiltInParameter.TEXT_STYLE_BOLD, v.Bold, missing, "bold");
        Set(type, BuiltInParameter.TEXT_STYLE_ITALIC, v.Italic, missing, "italic");
        Set(type, BuiltInParameter.TEXT_STYLE_UNDERLINE, v.Underline, missing, "underline");
        Set(type, t.Kind == StyleKind.Text ? BuiltInParameter.TEXT_BACKGROUND : BuiltInParameter.DIM_BACKGROUND, v.Transparent, missing, "background");
        return type;
    }

    /// <summary>
    /// Makes a cropped Level 1 floor plan on a sheet and a drafting view off any sheet, creates
    /// every planned text and dimension type, fills the plan with text notes, groups notes in the
    /// drafting view, and dimensions pairs of detail lines there with each dimension type.
    /// </summary>
    private void BuildStyles()
    {
        StylesPlan plan = StyleModels.Styles();
        var missing = new List<string>();
        Level level = LevelNamed("Level 1", 0);
        // Crop rectangle from (-5, -5) to (80, 45) ft around the area the text notes below are
        // written in.
        ViewPlan floor = Plan(plan.PlanView, level, new Rect2(-5, -5, 80, 45));
        ViewFamilyType drafting = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.Drafting);
        ViewDrafting work = ViewDrafting.Create(_doc, drafting.Id);
        work.Name = UniqueViewName(plan.DraftingView);
        // 1:48 is 1/4 inch to the foot.
        work.Scale = 48;
        ViewSheet sheet = Sheet(plan.SheetNumber, plan.SheetName);
        _doc.Regenerate();
        // The point is in sheet feet: 1.2 ft across and 0.9 ft up.
        Place(sheet, floor, new P3(1.2, 0.9, 0));
        Note($"Views: floor plan {floor.Name} on sheet {sheet.SheetNumber}, drafting view {work.Name} (on no sheet).");

        var made = new Dictionary<string, ElementType>(StringComparer.Ordinal);
        // Keyed by type name; a name that appears twice keeps the later type.
        foreach (PlannedStyleType t in plan.AllTypes) made[t.Name] = MakeStyleType(t, missing);
        _doc.Regenerate();
        Note($"Types: {plan.TextTypes.Count} text types ({plan.TextTypes.Count(t => t.Standard)} standard) and {plan.DimensionTypes.Count} dimension types " +
            "(linear, angular, spot elevation), each duplicated from the template's first type of its kind.");

        int row = 0;
        foreach (PlannedStyleType t in plan.TextTypes)
        {
            // One row per text type, rows 4 ft apart going down from y = 40 and notes 14 ft apart
            // across. The text drops the first three characters of the type name, so a name such
            // as "RT Notes" gives "Notes note 1".
            for (int k = 0; k < t.Instances; k++)
                TextNote.Create(_doc, floor.Id, new XYZ(2 + k * 14, 40 - row * 4, 0), $"{t.Name[3..]} note {k + 1}", made[t.Name].Id);
            row++;
        }
        Note($"Text notes: {plan.TextTypes.Sum(t => t.Instances)} on {floor.Name}.");
        foreach (PlannedStyleType t in plan.TextTypes.Where(t => t.InGroup > 0))
        {
            var members = new List<ElementId>();
            for (int k = 0; k < t.InGroup; k++)
                members.Add(TextNote.Create(_doc, work.Id, new XYZ(0, -6 - k * 1.5, 0), $"Grouped note {k + 1}", made[t.Name].Id).Id);
            // Regenerates so the new notes can be grouped.
            _doc.Regenerate();
            try
            {
                Group group = _doc.Create.NewGroup(members);
                // A taken group name leaves Revit's own, which the note reports.
                try { group.GroupType.Name = plan.GroupName; }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { Note($"The detail group kept the name {group.GroupType.Name}."); }
                Note($"Detail group {group.GroupType.Name} in {work.Name} with {members.Count} {t.Name} note (acceptance test 3).");
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                Note($"Detail group not made ({ex.Message.Trim()}): group the note \"Grouped note 1\" in {work.Name} by hand.");
            }
        }

        double y = 0;
        int dims = 0;
        foreach (PlannedStyleType t in plan.DimensionTypes.Where(t => t.Instances > 0))
            for (int k = 0; k < t.Instances; k++)
            {
                try
                {
                    DetailCurve c1 = _doc.Create.NewDetailCurve(work, Line.CreateBound(new XYZ(0, y, 0), new XYZ(0, y + 1, 0)));
                    DetailCurve c2 = _doc.Create.NewDetailCurve(work, Line.CreateBound(new XYZ(4, y, 0), new XYZ(4, y + 1, 0)));
                    var refs = new ReferenceArray();
                    refs.Append(c1.GeometryCurve.Reference);
                    refs.Append(c2.GeometryCurve.Reference);
                    // The cast holds because dimension-kind plan types are made from DimensionType
                    // sources.
                    _doc.Create.NewDimension(work, Line.CreateBound(new XYZ(0, y + 0.5, 0), new XYZ(4, y + 0.5, 0)), refs, (DimensionType)made[t.Name]);
                    dims++;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    Note($"A dimension of {t.Name} was not placed ({ex.Message.Trim()}): dimension two detail lines in {work.Name} by hand with that type.");
                }
                // Each dimension sits 2 ft above the last, whether or not it was placed.
                y += 2;
            }
        Note($"Dimensions: {dims} linear dimensions between detail lines in {work.Name}. Angular and spot elevation types have no instances (spot dimensions need model faces).");
        if (missing.Count > 0) Note($"Not set (parameter missing or read-only): {string.Join(", ", missing.Distinct())}.");
        Note($"Expected: Apply changes {plan.ExpectedChanges} instances and skips {plan.ExpectedSkips} (in the group). " +
            $"Standard type {plan.MissingStandard.Name} is missing on purpose: copy it in from the G5 template source project (test 5).");
        Note("For the workshared test, save this model, enable worksharing, save as central, and open a second local as another Revit user.");
    }

    /// <summary>The same plan as the model above, but standard types only and no views: the copy source for test 5.</summary>
    private void BuildStylesTemplate()
    {
        // TemplateTypes[1] is used in the note below, so the plan must list at least two template
        // types.
        var plan = StyleModels.Styles();
        var missing = new List<string>();
        foreach (PlannedStyleType t in plan.TemplateTypes) MakeStyleType(t, missing);
        Note($"Template source: text types {string.Join(" and ", plan.TemplateTypes.Select(t => t.Name))} (" +
            $"{plan.TemplateTypes[1].Name} has width factor 0.8 here, so copying in must skip it and leave the test model's own unchanged).");
        if (missing.Count > 0) Note($"Not set (parameter missing or read-only): {string.Join(", ", missing.Distinct())}.");
        Note("Keep this project open, switch to the G5 test model, and pick this project under Copy standard types in.");
    }

    /// <summary>
    /// First drafting view type in collector order; the View Placer precheck makes the !
    /// dereferences in its builder hold.
    /// </summary>
    private ViewFamilyType? DraftingType() => new FilteredElementCollector(_doc)
        .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
        .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);

    /// <summary>The View Placer model's title block: family and type, border box and insertion point; null for
    /// every other model.</summary>
    public (string Family, Box2 Border, Vec2 Insertion)? PlacerTitleBlock { get; private set; }

    /// <summary>
    /// Title block first, since the placement area comes from the title block; then the drafting
    /// view type that Detail and the empty view need.
    /// </summary>
    private string? ViewPlacerPrecheck()
    {
        if (TitleBlockSymbol() is null) return "Load a title block family (any sheet size) first, then run again.";
        return DraftingType() is null ? "This project has no drafting view type." : null;
    }

    /// <summary>
    /// Makes one sheet and a placeholder, reads the title block to set PlacerTitleBlock and work
    /// out a placement area, places one existing detail in the area's top left corner, then makes
    /// the unplaced drafting views, an empty one, an oversize one, a mechanical equipment schedule
    /// and a copied legend, all on no sheet.
    /// </summary>
    private void BuildViewPlacer()
    {
        var plan = ViewPlacerTestPlan.Create(24);
        ViewSheet sheet = Sheet(plan.Sheet.Item1, plan.Sheet.Item2);
        // A placeholder sheet with no title block; the note says new sheet numbers skip it.
        ViewSheet placeholder = ViewSheet.CreatePlaceholder(_doc);
        try { placeholder.SheetNumber = plan.Placeholder; placeholder.Name = "RT VP Placeholder"; }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { Note($"Sheet number {plan.Placeholder} is taken; the placeholder is {placeholder.SheetNumber}."); }
        _doc.Regenerate();
        FamilyInstance? block = new FilteredElementCollector(_doc, sheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().FirstOrDefault();
        BoundingBoxXYZ? bounds = block?.get_BoundingBox(sheet);
        // A sheet with no title block leaves PlacerTitleBlock null and ends the build here.
        if (block is null || bounds is null)
        { Note($"Sheet {sheet.SheetNumber} has no title block, so nothing more was built (Place Views needs a title block family)."); return; }
        var border = new Box2(bounds.Min.X, bounds.Min.Y, bounds.Max.X, bounds.Max.Y);
        // The title block's insertion point, or the border's lower left corner when it has no point location.
        var insertion = block.Location is LocationPoint lp ? new Vec2(lp.Point.X, lp.Point.Y) : new Vec2(border.MinX, border.MinY);
        // Set only on this path; the property stays null for every other model.
        PlacerTitleBlock = (ElementFacts.FamilyType(_doc, block), border, insertion);
        var area = plan.Area(border, insertion).Moved(insertion);
        var placing = new PlacerTitleBlock();
        placing.Lines.AddRange(PlacerReader.TitleBlockLines(block, sheet));
        // Narrowed to the inside of the title block's drawn lines when PlacerPlanner finds such an
        // area, else the plan's area is kept.
        area = PlacerPlanner.InsideBorder(placing, area) ?? area;
        Note($"Sheet {sheet.SheetNumber} ({PlacerTitleBlock.Value.Family}) and placeholder {placeholder.SheetNumber} " +
            $"(new sheet numbers skip it). Placement area {area.SizeText()}.");
        ViewDrafting existing = Detail(plan.Existing);
        // Sheet size in feet. Example: a 6 x 4 in detail is 0.5 by about 0.333 ft.
        double width = plan.Existing.WidthInches / 12, height = plan.Existing.HeightInches / 12;
        if (Viewport.CanAddViewToSheet(_doc, sheet.Id, existing.Id))
        {
            // The point is the viewport center, so half the width in from the left edge and half
            // the height down from the top puts its corner at the area's top left corner.
            Viewport.Create(_doc, sheet.Id, existing.Id, new XYZ(area.MinX + width / 2, area.MaxY - height / 2, 0));
            Note($"Placed {existing.Name} in the top left corner of the placement area of {sheet.SheetNumber} (Place Views keeps it clear and never moves it).");
        }
        foreach (PlannedDetail d in plan.Details) Detail(d);
        Note($"Drafting views {plan.Details.First().Name} to {plan.Details.Last().Name} (1:12; " +
            $"{string.Join(", ", plan.Details.Select(d => $"{d.WidthInches} x {d.HeightInches}").Distinct())} in on the sheet), on no sheet.");
        // Made at 1:12 with no content.
        ViewDrafting empty = ViewDrafting.Create(_doc, DraftingType()!.Id);
        empty.Name = UniqueViewName(plan.Empty);
        empty.Scale = 12;
        Detail(plan.Oversize);
        Note($"{empty.Name} (empty, refused) and {plan.Oversize.Name} ({plan.Oversize.WidthInches} x {plan.Oversize.HeightInches} in, " +
            "larger than the placement area, refused).");
        // Schedules mechanical equipment; the Mark field is added only when Revit offers it as a
        // schedulable field.
        ViewSchedule schedule = ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_MechanicalEquipment));
        schedule.Name = UniqueViewName(plan.Schedule);
        SchedulableField? f = schedule.Definition.GetSchedulableFields().FirstOrDefault(field => field.ParameterId == new ElementId(BuiltInParameter.ALL_MODEL_MARK));
        if (f is not null) schedule.Definition.AddField(f);
        View? legend = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => v.ViewType == ViewType.Legend && !v.IsTemplate)
            .OrderBy(v => v.Name, StringComparer.Ordinal).FirstOrDefault();
        // Without a legend in the template, the schedule is still kept and the note asks for a
        // legend by hand.
        if (legend is null)
        { Note($"Schedule {schedule.Name} on no sheet. This template has no legend to copy: make one by hand (View > Legends, draw anything in it), named {plan.Legend}, on no sheet."); return; }
        View copy = (View)_doc.GetElement(legend.Duplicate(ViewDuplicateOption.WithDetailing));
        copy.Name = UniqueViewName(plan.Legend);
        Note($"Schedule {schedule.Name} and legend {copy.Name} (a copy of {legend.Name}) on no sheet.");
    }

    /// <summary>A drafting view at 1:12, on no sheet, holding a rectangle of detail lines with one diagonal that
    /// comes out width by height inches on the sheet.</summary>
    private ViewDrafting Detail(PlannedDetail d)
    {
        ViewDrafting view = ViewDrafting.Create(_doc, DraftingType()!.Id);
        view.Name = UniqueViewName(d.Name);
        view.Scale = 12;
        // At 1:12 a line w feet long in the model prints w inches on the sheet, so the inch sizes
        // are used directly as model feet. Example: 6 by 4 gives a 6 ft by 4 ft rectangle that is
        // 6 by 4 in on the sheet.
        double w = d.WidthInches, h = d.HeightInches;
        XYZ[] corners = { new(0, 0, 0), new(w, 0, 0), new(w, h, 0), new(0, h, 0) };
        for (int i = 0; i < 4; i++)
            _doc.Create.NewDetailCurve(view, Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        // The diagonal from the lower left to the upper right corner gives the view content across
        // its whole extent.
        _doc.Create.NewDetailCurve(view, Line.CreateBound(corners[0], corners[2]));
        return view;
    }
}
