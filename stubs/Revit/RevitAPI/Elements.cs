// Stand-in for Autodesk Revit's RevitAPI: Autodesk.Revit.DB documents, elements, parameters and categories as plain data.
namespace Autodesk.Revit.DB;

public class ElementId(long value) : IEquatable<ElementId>, IComparable<ElementId>
{
    public ElementId(BuiltInParameter parameter) : this((long)parameter) { }
    public ElementId(BuiltInCategory category) : this((long)category) { }
    public static ElementId InvalidElementId { get; } = new(-1);
    public long Value { get; } = value;
    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId? other) => Value.CompareTo(other?.Value ?? long.MinValue);
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

public class Element
{
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; } = null!;
    public virtual string Name { get; set; } = string.Empty;
    /// <summary>
    /// Built from the creation GUID, a dash and the decimal id, so element 12 gives
    /// "&lt;guid&gt;-12". Revit's unique ids end in the id in hexadecimal, so these strings never
    /// match real ones.
    /// </summary>
    public string UniqueId => $"{Document?.CreationGUID}-{Id}";
    public Category? Category { get; set; }
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
    public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
    public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
    public WorksetId WorksetId { get; set; } = new(0);
    public DesignOption? DesignOption { get; set; }
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    public bool Pinned { get; set; }
    public bool IsValidObject => Document is not null && Document.Elements.Contains(this);
    public Location? Location { get; set; }
    public List<Parameter> Parameters { get; private set; } = [];
    public BoundingBoxXYZ? BoundingBox { get; set; }
    public GeometryElement? Geometry { get; set; }
    public string CheckoutOwner { get; set; } = string.Empty;
    public ModelUpdatesStatus UpdatesStatus { get; set; }
    public ElementId GetTypeId() => TypeId;
    public Parameter? get_Parameter(BuiltInParameter parameter) => Parameters.FirstOrDefault(p => p.Id.Value == (long)parameter);
    public Parameter? LookupParameter(string name) => Parameters.FirstOrDefault(p => p.Definition.Name == name);
    /// <summary>
    /// Ignores the view and gives the same box for every view. Revit can give a view-specific box.
    /// </summary>
    public BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBox;
    /// <summary>
    /// Ignores the options and gives an empty list when no geometry is set. Revit gives null for an
    /// element without geometry.
    /// </summary>
    public GeometryElement get_Geometry(Options options) => Geometry ?? [];
    public bool IsValidType(ElementId typeId) => Document.GetElement(typeId) is ElementType t && t.GetType() == Document.GetElement(TypeId)?.GetType();
    public ElementId ChangeTypeId(ElementId typeId) { TypeId = typeId; return Id; }
    public static ICollection<ElementId> ChangeTypeId(Document document, ICollection<ElementId> ids, ElementId typeId)
    {
        foreach (ElementId id in ids) document.GetElement(id)?.ChangeTypeId(typeId);
        return ids;
    }
    internal Element Copy()
    {
        var copy = (Element)MemberwiseClone();
        copy.Parameters = Parameters.Select(p => p.Copy()).ToList();
        return copy;
    }
}

public class ElementType : Element
{
    public string FamilyName { get; set; } = string.Empty;
    /// <summary>
    /// Does not check whether the name is already taken. Revit throws when a type of that name
    /// already exists.
    /// </summary>
    public ElementType Duplicate(string name)
    {
        var copy = (ElementType)Copy();
        copy.Name = name;
        return Document.Add(copy);
    }
    public ICollection<ElementId> GetSimilarTypes() => Document.Elements
        .Where(e => e.GetType() == GetType() && e.Category?.BuiltInCategory == Category?.BuiltInCategory).Select(e => e.Id).ToList();
}

public class DesignOption : Element
{
    public bool IsPrimary { get; set; }
}

public class Category
{
    public ElementId Id => new(BuiltInCategory);
    public string Name { get; set; } = string.Empty;
    public BuiltInCategory BuiltInCategory { get; set; }
    public CategoryType CategoryType { get; set; }
    public static Category GetCategory(Document document, BuiltInCategory category)
    {
        Category? found = document.Categories.FirstOrDefault(c => c.BuiltInCategory == category);
        if (found is null) document.Categories.Add(found = new Category { Name = category.ToString(), BuiltInCategory = category });
        return found;
    }
}

public class CategorySet : List<Category>
{
    /// <summary>
    /// Always returns true and adds duplicates. Revit gives false for a category already in the
    /// set.
    /// </summary>
    public bool Insert(Category category) { Add(category); return true; }
}

public abstract class Definition(string name, ForgeTypeId dataType)
{
    public string Name { get; } = name;
    public ForgeTypeId GetDataType() => dataType;
}

public class InternalDefinition(string name, BuiltInParameter parameter, ForgeTypeId dataType) : Definition(name, dataType)
{
    public BuiltInParameter BuiltInParameter { get; } = parameter;
}

public class ExternalDefinition(string name, ForgeTypeId dataType) : Definition(name, dataType)
{
    public Guid GUID { get; } = Guid.NewGuid();
}

public class Parameter(Definition definition, StorageType storageType, object? value = null)
{
    private object? _value = value;
    public Definition Definition { get; } = definition;
    public ElementId Id { get; } = definition is InternalDefinition i ? new ElementId(i.BuiltInParameter) : ElementId.InvalidElementId;
    public StorageType StorageType { get; } = storageType;
    public bool IsReadOnly { get; set; }
    public bool UserModifiable { get; set; } = true;
    public bool IsShared => Definition is ExternalDefinition;
    public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? throw new Exceptions.InvalidOperationException("Not a shared parameter.");
    public bool HasValue => _value is not null;
    public string AsString() => _value as string ?? null!;
    public double AsDouble() => _value is double d ? d : 0;
    public int AsInteger() => _value is int i ? i : 0;
    public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
    /// <summary>
    /// Gives the raw value in invariant culture, so 2.5 gives "2.5". Revit formats the value by the
    /// document's units.
    /// </summary>
    public string AsValueString() => _value is null ? null! : Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture)!;
    public bool Set(string value) => Store(value);
    public bool Set(double value) => Store(value);
    public bool Set(int value) => Store(value);
    public bool Set(ElementId value) => Store(value);
    /// <summary>
    /// Stores any value regardless of StorageType and needs no open transaction, unlike Revit.
    /// </summary>
    private bool Store(object value)
    {
        if (IsReadOnly) return false;
        _value = value;
        return true;
    }
    internal Parameter Copy() => (Parameter)MemberwiseClone();
}

public abstract class Location;

public class LocationPoint(XYZ point) : Location
{
    public XYZ Point { get; set; } = point;
}

public class LocationCurve(Curve curve) : Location
{
    public Curve Curve { get; set; } = curve;
}

public class WorksetId(int value) : IEquatable<WorksetId>
{
    public int IntegerValue { get; } = value;
    public bool Equals(WorksetId? other) => other?.IntegerValue == IntegerValue;
    public override bool Equals(object? obj) => Equals(obj as WorksetId);
    public override int GetHashCode() => IntegerValue;
}

public class Workset(WorksetId id, string name, WorksetKind kind = WorksetKind.UserWorkset)
{
    public WorksetId Id { get; } = id;
    public string Name { get; } = name;
    public WorksetKind Kind { get; } = kind;
}

public class WorksetTable(Document document)
{
    public Workset? GetWorkset(WorksetId id) => document.Worksets.FirstOrDefault(w => w.Id.Equals(id));
}

public class FilteredWorksetCollector(Document document)
{
    private IEnumerable<Workset> _worksets = document.Worksets;
    public FilteredWorksetCollector OfKind(WorksetKind kind) { _worksets = _worksets.Where(w => w.Kind == kind); return this; }
    public IList<Workset> ToWorksets() => _worksets.ToList();
}

public class ModelPath(string path)
{
    public string Path { get; } = path;
}

public class Document
{
    private long _nextId = 1;
    public List<Element> Elements { get; } = [];
    public List<Category> Categories { get; } = [];
    public List<Workset> Worksets { get; } = [];
    public Dictionary<ElementTypeGroup, ElementId> DefaultTypeIds { get; } = [];
    public List<FailureMessage> PostedFailures { get; } = [];
    public T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(_nextId++);
        element.Document = this;
        Elements.Add(element);
        return element;
    }
    public Element? GetElement(ElementId id) => Elements.FirstOrDefault(e => e.Id == id);
    public Element? GetElement(string uniqueId) => Elements.FirstOrDefault(e => e.UniqueId == uniqueId);
    public string Title { get; set; } = string.Empty;
    public string PathName { get; set; } = string.Empty;
    public Guid CreationGUID { get; set; } = Guid.NewGuid();
    public Guid WorksharingCentralGUID { get; set; }
    public ModelPath? CentralModelPath { get; set; }
    public bool IsWorkshared { get; set; }
    public bool IsDetached { get; set; }
    public bool IsLinked { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsReadOnlyFile { get; set; }
    public bool IsModifiable { get; set; }
    public bool IsFamilyDocument { get; set; }
    public bool IsValidObject { get; set; } = true;
    public DisplayUnit DisplayUnitSystem { get; set; }
    public Units Units { get; set; } = new();
    public ApplicationServices.Application Application { get; set; } = null!;
    public Creation.Document Create => new(this);
    public BindingMap ParameterBindings { get; } = new();
    public IList<Phase> Phases => Elements.OfType<Phase>().ToList();
    public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().First();
    public Units GetUnits() => Units;
    public WorksetTable GetWorksetTable() => new(this);
    public ModelPath GetWorksharingCentralModelPath() => CentralModelPath ?? throw new Exceptions.InvalidOperationException("Not a workshared model.");
    public ElementId GetDefaultElementTypeId(ElementTypeGroup group) => DefaultTypeIds.TryGetValue(group, out ElementId? id) ? id : ElementId.InvalidElementId;
    public Document EditFamily(Family family) => family.FamilyDocument ?? throw new Exceptions.ArgumentException("The family cannot be edited.");
    public void PostFailure(FailureMessage message) => PostedFailures.Add(message);
    /// <summary>
    /// Both bodies are empty, so nothing is reloaded or regenerated, unlike Revit.
    /// </summary>
    public void ReloadLatest(ReloadLatestOptions options) { }
    public void Regenerate() { }
    /// <summary>
    /// Ignores saveModified and saves nothing. Revit saves a modified document when it is true.
    /// </summary>
    public bool Close(bool saveModified) { IsValidObject = false; return true; }
}
