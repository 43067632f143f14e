// Stand-in for Autodesk Revit's RevitAPI: Autodesk.Revit.DB collectors, filters and transactions over the document's element list.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>
/// Iterating or calling ToElements with no filter applied works here and gives every element. Revit
/// throws when a collector has no filter.
/// </summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _items;
    public FilteredElementCollector(Document document) => _items = document.Elements.ToList();
    public FilteredElementCollector(Document document, ElementId viewId)
    {
        // A view holds what it owns; a model view also shows every model element it does not hide.
        var view = document.GetElement(viewId) as View;
        bool modelView = view is not (null or ViewSheet or ViewDrafting or ViewSchedule) && view.ViewType != ViewType.Legend;
        _items = document.Elements.Where(e => e.OwnerViewId == viewId || (modelView && e.OwnerViewId == ElementId.InvalidElementId
            && e is not (ElementType or View) && !view!.HiddenElementIds.Contains(e.Id))).ToList();
    }
    public FilteredElementCollector(Document document, ICollection<ElementId> ids) =>
        _items = document.Elements.Where(e => ids.Contains(e.Id)).ToList();
    private FilteredElementCollector Where(Func<Element, bool> keep) { _items = _items.Where(keep).ToList(); return this; }
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
    public IList<Element> ToElements() => _items.ToList();
    public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
    public Element? FirstElement() => _items.FirstOrDefault();
    public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class ElementFilter
{
    public abstract bool PassesFilter(Element element);
}

public class ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : ElementFilter
{
    public override bool PassesFilter(Element element) => element.Category is { } c && categories.Contains(c.BuiltInCategory);
}

public class ElementIdSetFilter(ICollection<ElementId> ids) : ElementFilter
{
    public override bool PassesFilter(Element element) => ids.Contains(element.Id);
}

public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

public class Transaction(Document document, string name) : IDisposable
{
    private FailureHandlingOptions _options = new();
    public Document Document { get; } = document;
    public string Name { get; } = name;
    public bool IsValidObject { get; private set; } = true;
    private TransactionStatus Status { get; set; } = TransactionStatus.Uninitialized;
    public TransactionStatus GetStatus() => Status;
    public TransactionStatus Start() => Status = TransactionStatus.Started;
    /// <summary>
    /// Commit runs even if Start was never called, and it can return Committed. Revit throws for a
    /// transaction that has not been started.
    /// </summary>
    public TransactionStatus Commit()
    {
        // Failures posted while the transaction was open go to its preprocessor, which may ask for a rollback.
        var messages = Document.PostedFailures.Select(m => new FailureMessageAccessor(m)).ToList();
        Document.PostedFailures.Clear();
        var accessor = new FailuresAccessor(messages);
        if (messages.Count > 0 && _options.Preprocessor?.PreprocessFailures(accessor) == FailureProcessingResult.ProceedWithRollBack)
            return RollBack();
        return Status = accessor.Messages.Any(m => m.GetSeverity() == FailureSeverity.Error) ? TransactionStatus.RolledBack : TransactionStatus.Committed;
    }
    public TransactionStatus RollBack() => Status = TransactionStatus.RolledBack;
    public bool HasStarted() => Status == TransactionStatus.Started;
    public FailureHandlingOptions GetFailureHandlingOptions() => _options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;
    public void Dispose()
    {
        if (Status == TransactionStatus.Started) RollBack();
        IsValidObject = false;
    }
}

public class TransactionGroup(Document document, string name) : IDisposable
{
    public Document Document { get; } = document;
    public string Name { get; } = name;
    private TransactionStatus Status { get; set; } = TransactionStatus.Uninitialized;
    public TransactionStatus Start() => Status = TransactionStatus.Started;
    public TransactionStatus Assimilate() => Status = TransactionStatus.Committed;
    public TransactionStatus RollBack() => Status = TransactionStatus.RolledBack;
    public bool HasStarted() => Status == TransactionStatus.Started;
    public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
}

public class FailureHandlingOptions
{
    internal IFailuresPreprocessor? Preprocessor { get; private set; }
    internal bool ClearAfterRollback { get; private set; }
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
    /// <summary>
    /// Neither Commit nor RollBack in this stub reads the stored flag, so it changes nothing. In
    /// Revit it clears failures after a rollback.
    /// </summary>
    public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public class FailureDefinitionId(Guid guid) : IEquatable<FailureDefinitionId>
{
    public Guid Guid { get; } = guid;
    public bool Equals(FailureDefinitionId? other) => other?.Guid == Guid;
    public override bool Equals(object? obj) => Equals(obj as FailureDefinitionId);
    public override int GetHashCode() => Guid.GetHashCode();
}

public class FailureDefinition
{
    private static readonly Dictionary<FailureDefinitionId, FailureDefinition> Registered = [];
    public FailureDefinitionId Id { get; private init; } = null!;
    public FailureSeverity Severity { get; private init; }
    public string MessageText { get; private init; } = string.Empty;
    public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString) =>
        Registered[id] = new FailureDefinition { Id = id, Severity = severity, MessageText = messageString };
    internal static FailureDefinition? Find(FailureDefinitionId id) => Registered.GetValueOrDefault(id);
}

public class FailureMessage(FailureDefinitionId id)
{
    public FailureDefinitionId FailureDefinitionId { get; } = id;
}

public class FailureMessageAccessor(FailureMessage message)
{
    public FailureSeverity GetSeverity() => FailureDefinition.Find(message.FailureDefinitionId)?.Severity ?? FailureSeverity.None;
    public string GetDescriptionText() => FailureDefinition.Find(message.FailureDefinitionId)?.MessageText ?? string.Empty;
}

public class FailuresAccessor(List<FailureMessageAccessor> messages)
{
    private FailureHandlingOptions _options = new();
    internal List<FailureMessageAccessor> Messages { get; } = messages;
    public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
    public void DeleteWarning(FailureMessageAccessor message) => Messages.Remove(message);
    public FailureHandlingOptions GetFailureHandlingOptions() => _options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;
}
