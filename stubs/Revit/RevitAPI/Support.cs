// Stand-in for Autodesk Revit's RevitAPI: Autodesk.Revit.DB shared parameters, bindings and small option types.
namespace Autodesk.Revit.DB;

public class ReloadLatestOptions;
public class ElementSet : List<Element>;

public class ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
{
    public string Name { get; } = name;
    public ForgeTypeId Type { get; } = dataType;
}

public class Definitions : List<Definition>
{
    /// <summary>
    /// Definitions live only in this list, while Revit also writes each new one to the shared
    /// parameter file.
    /// </summary>
    public Definition? Create(ExternalDefinitionCreationOptions options)
    {
        var definition = new ExternalDefinition(options.Name, options.Type);
        Add(definition);
        return definition;
    }
}

public class DefinitionGroup(string name)
{
    public string Name { get; } = name;
    public Definitions Definitions { get; } = [];
}

public class DefinitionGroups : List<DefinitionGroup>
{
    public DefinitionGroup Create(string name)
    {
        var group = new DefinitionGroup(name);
        Add(group);
        return group;
    }
}

public class DefinitionFile
{
    public DefinitionGroups Groups { get; } = [];
}

public abstract class Binding;

public abstract class ElementBinding(CategorySet categories) : Binding
{
    public CategorySet Categories { get; } = categories;
}

public class InstanceBinding(CategorySet categories) : ElementBinding(categories);
public class TypeBinding(CategorySet categories) : ElementBinding(categories);

public class BindingMap
{
    private readonly List<(Definition Key, Binding Value)> _bindings = [];
    public bool Insert(Definition key, Binding item)
    {
        if (_bindings.Any(b => b.Key.Name == key.Name)) return false;
        _bindings.Add((key, item));
        return true;
    }
    public DefinitionBindingMapIterator ForwardIterator() => new(_bindings.Select(b => b.Key).ToList());
}

public class DefinitionBindingMapIterator(List<Definition> keys)
{
    private int _at = -1;
    public bool MoveNext() => ++_at < keys.Count;
    public Definition? Key => _at >= 0 && _at < keys.Count ? keys[_at] : null;
}
