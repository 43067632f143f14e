using ObveFen.Logic;

namespace ObveFen.Tests;

/// <summary>A registry of fixture keys: each path holds its values; subkeys come from the paths below it.</summary>
sealed class FixtureRegistry : IRegistryView
{
    private readonly Dictionary<string, Dictionary<string, string>> _keys = new(StringComparer.OrdinalIgnoreCase);

    public FixtureRegistry Set(string path, string name, string value)
    {
        if (!_keys.TryGetValue(path, out var values)) _keys[path] = values = new(StringComparer.OrdinalIgnoreCase);
        values[name] = value;
        return this;
    }

    /// <summary>
    /// A subkey exists only if some path was Set at or below it: with keys "U\{A}" and "U\{A}\B",
    /// SubKeyNames("U") gives "{A}" once.
    /// </summary>
    public IReadOnlyList<string> SubKeyNames(string path) =>
        _keys.Keys.Where(k => k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
            .Select(k => k.Substring(path.Length + 1).Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public string GetString(string path, string name) =>
        _keys.TryGetValue(path, out var values) && values.TryGetValue(name, out var value) ? value : null;
}

sealed class FixtureFiles : IFileSystem
{
    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);

    public FixtureFiles(params string[] paths) => _paths.UnionWith(paths);

    /// <summary>
    /// Paths match only as whole strings, ignoring case; forward and back slashes are not treated
    /// alike.
    /// </summary>
    public bool FileExists(string path) => _paths.Contains(path);
}
