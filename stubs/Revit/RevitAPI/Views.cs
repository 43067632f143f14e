// Stand-in for Autodesk Revit's RevitAPI: Autodesk.Revit.DB views, sheets, viewports, schedules, levels and annotation as plain data.
namespace Autodesk.Revit.DB;

public class View : Element
{
    public ViewType ViewType { get; set; }
    public bool IsTemplate { get; set; }
    public int Scale { get; set; } = 1;
    public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
    public ElementId ViewPositionId { get; set; } = ElementId.InvalidElementId;
    public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;
    public BoundingBoxXYZ CropBox { get; set; } = new();
    public bool CropBoxActive { get; set; }
    public BoundingBoxUV Outline { get; set; } = new(0, 0, 0, 0);
    public bool TemporaryHideIsolateActive { get; set; }
    public List<ElementId> HiddenElementIds { get; } = [];
    public List<TransformWithBoundary> ModelToProjectionTransforms { get; } = [];
    public void HideElements(ICollection<ElementId> ids) => HiddenElementIds.AddRange(ids);
    public bool IsTemporaryHideIsolateActive() => TemporaryHideIsolateActive;
    public ElementId GetPrimaryViewId() => PrimaryViewId;
    public ICollection<ElementId> GetDependentViewIds() => Document.Elements.OfType<View>().Where(v => v.PrimaryViewId == Id).Select(v => v.Id).ToList();
    public IList<TransformWithBoundary> GetModelToProjectionTransforms() => ModelToProjectionTransforms;
    /// <summary>
    /// The option is ignored, so AsDependent does not make the copy depend on this view as it does
    /// in Revit.
    /// </summary>
    public ElementId Duplicate(ViewDuplicateOption option) => Document.Add((View)Copy()).Id;
}

public class TransformWithBoundary(Transform modelToProjection)
{
    public Transform GetModelToProjectionTransform() => modelToProjection;
}

public class ViewPlan : View
{
    public Level? GenLevel => Document.GetElement(LevelId) as Level;
    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId) =>
        document.Add(new ViewPlan { ViewType = ViewType.FloorPlan, TypeId = viewFamilyTypeId, LevelId = levelId });
}

public class ViewDrafting : View
{
    public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId) =>
        document.Add(new ViewDrafting { ViewType = ViewType.DraftingView, TypeId = viewFamilyTypeId });
}

public class ViewSheet : View
{
    public string SheetNumber { get; set; } = string.Empty;
    public bool IsPlaceholder { get; set; }
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId) =>
        document.Add(new ViewSheet { ViewType = ViewType.DrawingSheet, Category = Category.GetCategory(document, BuiltInCategory.OST_Sheets) }).WithTitleBlock(titleBlockTypeId);
    public static ViewSheet CreatePlaceholder(Document document) =>
        document.Add(new ViewSheet { ViewType = ViewType.DrawingSheet, IsPlaceholder = true, Category = Category.GetCategory(document, BuiltInCategory.OST_Sheets) });
    public void ConvertToRealSheet(ElementId titleBlockTypeId) { IsPlaceholder = false; WithTitleBlock(titleBlockTypeId); }
    private ViewSheet WithTitleBlock(ElementId typeId)
    {
        if (Document.GetElement(typeId) is FamilySymbol symbol)
            Document.Add(new FamilyInstance { TypeId = typeId, Category = symbol.Category, OwnerViewId = Id, Location = new LocationPoint(XYZ.Zero) });
        return this;
    }
    public ISet<ElementId> GetAllPlacedViews() =>
        Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId).ToHashSet();
}

public class ViewFamilyType : ElementType
{
    public ViewFamily ViewFamily { get; set; }
}

public class Viewport : Element
{
    public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
    public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    public ViewportRotation Rotation { get; set; }
    public Outline BoxOutline { get; set; } = new(XYZ.Zero, XYZ.Zero);
    public Outline LabelOutline { get; set; } = new(XYZ.Zero, XYZ.Zero);
    public Transform ProjectionToSheet { get; set; } = Transform.Identity;
    public XYZ GetBoxCenter() => (BoxOutline.MinimumPoint + BoxOutline.MaximumPoint) * 0.5;
    public void SetBoxCenter(XYZ center)
    {
        XYZ delta = center - GetBoxCenter();
        BoxOutline = new(BoxOutline.MinimumPoint + delta, BoxOutline.MaximumPoint + delta);
        ProjectionToSheet = new Transform { Origin = ProjectionToSheet.Origin + delta, BasisX = ProjectionToSheet.BasisX, BasisY = ProjectionToSheet.BasisY, BasisZ = ProjectionToSheet.BasisZ };
    }
    public Outline GetBoxOutline() => BoxOutline;
    public Outline GetLabelOutline() => LabelOutline;
    public Transform GetProjectionToSheetTransform() => ProjectionToSheet;
    public XYZ GetPositionAtViewAnchor(ViewAnchor anchor)
    {
        XYZ min = BoxOutline.MinimumPoint, max = BoxOutline.MaximumPoint;
        return anchor switch
        {
            ViewAnchor.TopLeft => new XYZ(min.X, max.Y, 0),
            ViewAnchor.TopRight => new XYZ(max.X, max.Y, 0),
            ViewAnchor.BottomLeft => new XYZ(min.X, min.Y, 0),
            ViewAnchor.BottomRight => new XYZ(max.X, min.Y, 0),
            ViewAnchor.Center => GetBoxCenter(),
            _ => ProjectionToSheet.OfPoint(XYZ.Zero)
        };
    }
    /// <summary>
    /// Refuses only a view already on some sheet and lets schedules and templates through, while
    /// Revit refuses those and lets a legend go on many sheets.
    /// </summary>
    public static bool CanAddViewToSheet(Document document, ElementId sheetId, ElementId viewId) =>
        document.GetElement(sheetId) is ViewSheet && document.GetElement(viewId) is View
        && !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId);
    /// <summary>
    /// No check is made, and the box starts as a zero-size outline at the point, while Revit
    /// centres a box sized to the view there and throws for a view it cannot place.
    /// </summary>
    public static Viewport Create(Document document, ElementId sheetId, ElementId viewId, XYZ point) =>
        document.Add(new Viewport { SheetId = sheetId, ViewId = viewId, OwnerViewId = sheetId, BoxOutline = new(point, point), ProjectionToSheet = new Transform { Origin = point } });
}

public class ViewPosition : Element
{
    public XYZ Position { get; private init; } = XYZ.Zero;
    public ViewAnchor Anchor { get; private init; }
    public static ViewPosition Create(Document document, string name, XYZ position, ViewAnchor anchor) =>
        document.Add(new ViewPosition { Name = name, Position = position, Anchor = anchor });
}

public class ViewSchedule : View
{
    public ScheduleDefinition Definition { get; } = new();
    public TableData TableData { get; } = new();
    public ElementId TitleTextTypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId HeaderTextTypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId BodyTextTypeId { get; set; } = ElementId.InvalidElementId;
    public bool IsTitleblockRevisionSchedule { get; set; }
    public bool IsInternalKeynoteSchedule { get; set; }
    public TableData GetTableData() => TableData;
    public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => CreateSchedule(document, categoryId, []);
    /// <summary>
    /// Fields come from parameters of elements already in the category, so an empty category offers
    /// none, while Revit offers the category's fields either way.
    /// </summary>
    private static ViewSchedule CreateSchedule(Document document, ElementId categoryId, IEnumerable<SchedulableField> builtIn)
    {
        var schedule = document.Add(new ViewSchedule { ViewType = ViewType.Schedule });
        schedule.Definition.CategoryId = categoryId;
        schedule.Definition.SchedulableFields.AddRange(builtIn.Concat(document.Elements.Where(e => e.Category?.Id == categoryId).SelectMany(e => e.Parameters)
            .Select(p => new SchedulableField(p.Id, p.Definition.Name))).DistinctBy(f => f.GetName(document)));
        return schedule;
    }
    // Every sheet list offers Sheet Number and Sheet Name, then what the sheets carry.
    public static ViewSchedule CreateSheetList(Document document) => CreateSchedule(document, new ElementId(BuiltInCategory.OST_Sheets),
        new[] { BuiltInParameter.SHEET_NUMBER, BuiltInParameter.SHEET_NAME }.Select(p => new SchedulableField(new ElementId(p), LabelUtils.GetLabelFor(p))));
}

public class TableData
{
    public Dictionary<SectionType, TableSectionData> Sections { get; } = [];
    public TableSectionData GetSectionData(SectionType section) => Sections.TryGetValue(section, out var data) ? data : Sections[section] = new();
}

/// <summary>
/// Rows and columns stay as set, empty by default so LastRowNumber is -1, while Revit fills them
/// from the schedule.
/// </summary>
public class TableSectionData
{
    public List<double> ColumnWidths { get; } = [];
    public List<double> RowHeights { get; } = [];
    public int FirstColumnNumber => 0;
    public int LastColumnNumber => ColumnWidths.Count - 1;
    public int FirstRowNumber => 0;
    public int LastRowNumber => RowHeights.Count - 1;
    public double GetColumnWidth(int column) => ColumnWidths[column];
    public double GetRowHeight(int row) => RowHeights[row];
}

public class ScheduleSheetInstance : Element
{
    public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
    public XYZ Point { get; set; } = XYZ.Zero;
    public ViewportRotation Rotation { get; set; }
    public bool IsTitleblockRevisionSchedule { get; set; }
    public static ScheduleSheetInstance Create(Document document, ElementId sheetId, ElementId scheduleId, XYZ origin) =>
        document.Add(new ScheduleSheetInstance { ScheduleId = scheduleId, OwnerViewId = sheetId, Point = origin });
}

public record ScheduleFieldId(int IntegerValue);

public class ScheduleDefinition
{
    private int _nextField;
    private readonly List<ScheduleField> _fields = [];
    private readonly List<ScheduleSortGroupField> _sortGroup = [];
    public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
    public List<SchedulableField> SchedulableFields { get; } = [];
    public IList<SchedulableField> GetSchedulableFields() => SchedulableFields;
    public ScheduleField AddField(SchedulableField field)
    {
        var added = new ScheduleField(new ScheduleFieldId(_nextField++), field);
        _fields.Add(added);
        return added;
    }
    public int GetFieldCount() => _fields.Count;
    public ScheduleField GetField(ScheduleFieldId id) => _fields.First(f => f.FieldId == id);
    public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();
    public void SetFieldOrder(IList<ScheduleFieldId> order) { var sorted = order.Select(GetField).ToList(); _fields.Clear(); _fields.AddRange(sorted); }
    public void RemoveField(ScheduleFieldId id) => _fields.RemoveAll(f => f.FieldId == id);
    public int GetSortGroupFieldCount() => _sortGroup.Count;
    public ScheduleSortGroupField GetSortGroupField(int index) => _sortGroup[index];
    public void AddSortGroupField(ScheduleSortGroupField field) => _sortGroup.Add(field);
    public void ClearSortGroupFields() => _sortGroup.Clear();
}

public class SchedulableField(ElementId parameterId, string name)
{
    public ElementId ParameterId { get; } = parameterId;
    public string GetName(Document document) => name;
}

public class ScheduleField(ScheduleFieldId id, SchedulableField field)
{
    public ScheduleFieldId FieldId { get; } = id;
    public ElementId ParameterId { get; } = field.ParameterId;
    public string GetName() => field.GetName(null!);
}

public class ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder)
{
    public ScheduleFieldId FieldId { get; set; } = fieldId;
    public ScheduleSortOrder SortOrder { get; set; } = sortOrder;
    public bool ShowHeader { get; set; }
    public bool ShowFooter { get; set; }
    public bool ShowBlankLine { get; set; }
}

public class Level : Element
{
    public double Elevation { get; set; }
    public static Level Create(Document document, double elevation) => document.Add(new Level { Elevation = elevation });
}

public class Grid : Element
{
    public Curve Curve { get; private set; } = null!;
    public static Grid Create(Document document, Line line) => document.Add(new Grid { Curve = line });
}

public class Phase : Element;
public class ProjectInfo : Element;
public class GroupType : ElementType;

public class Group : Element
{
    public GroupType GroupType => (GroupType)Document.GetElement(TypeId)!;
}

public class TextNoteType : ElementType;

public class TextNote : Element
{
    public string Text { get; set; } = string.Empty;
    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
        document.Add(new TextNote { OwnerViewId = viewId, Location = new LocationPoint(position), Text = text, TypeId = typeId });
}

public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Diameter, LinearFixed, AlignmentStationLabel }

public class DimensionType : ElementType
{
    public DimensionStyleType StyleType { get; set; }
    public FormatOptions UnitsFormatOptions { get; set; } = new();
    public FormatOptions GetUnitsFormatOptions() => UnitsFormatOptions;
}

public class SpotDimensionType : DimensionType;

public class Dimension : Element
{
    public bool IsLocked { get; set; }
}

public class SpotDimension : Dimension;

public class IndependentTag : Element
{
    public bool IsMaterialTag { get; set; }
    /// <summary>
    /// The reference, leader and orientation are ignored, so the tag is tied to no element, while
    /// Revit tags the referenced one.
    /// </summary>
    public static IndependentTag Create(Document document, ElementId ownerViewId, Reference reference, bool addLeader, TagMode mode, TagOrientation orientation, XYZ point) =>
        document.Add(new IndependentTag { OwnerViewId = ownerViewId, Location = new LocationPoint(point), IsMaterialTag = mode == TagMode.TM_ADDBY_MATERIAL });
}

public class CurveElement : Element
{
    public Curve GeometryCurve { get; set; } = null!;
}

public class DetailCurve : CurveElement;

public class FilledRegion : Element
{
    public List<CurveLoop> Boundaries { get; } = [];
    public IList<CurveLoop> GetBoundaries() => Boundaries;
}

public class ImageInstance : Element;

public class RevitLinkInstance : Element
{
    public Document? LinkDocument { get; set; }
    public Transform TotalTransform { get; set; } = Transform.Identity;
    public Document? GetLinkDocument() => LinkDocument;
    public Transform GetTotalTransform() => TotalTransform;
}
