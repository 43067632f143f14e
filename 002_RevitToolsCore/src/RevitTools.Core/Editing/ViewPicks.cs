using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Editing
{
    /// <summary>One view offered for selection: its id, its key, the name it
    /// shows, and the label a picked entry may also be matched against.</summary>
    public sealed class ViewPickOption
    {
        public ViewPickOption(long id, string key, string name, string label)
        {
            Id = id;
            Key = key ?? string.Empty;
            Name = name ?? string.Empty;
            Label = label ?? string.Empty;
        }

        public long Id { get; }
        public string Key { get; }
        public string Name { get; }
        public string Label { get; }
    }

    /// <summary>The views a pick-list's stored entries stand for, the entries
    /// that match more than one view, and those that match none.</summary>
    public sealed class ViewPickResult
    {
        public List<long> Ids { get; } = new List<long>();
        public List<string> Ambiguous { get; } = new List<string>();
        public List<string> Missing { get; } = new List<string>();
    }

    /// <summary>
    /// Turns the settings dialog's stored view picks back into views. An entry
    /// matches a view's key first, then its name or label, and a name counts
    /// only where one view carries it.
    /// </summary>
    public static class ViewPicks
    {
        /// <summary>The text a view is offered under: its kind written in front
        /// of its name. Where there is no kind, the name stands alone.</summary>
        public static string Label(string kind, string name)
        {
            string k = kind ?? string.Empty;
            // With a kind, a null name leaves "kind: ". Label("Floor Plan", "Level 1") gives
            // "Floor Plan: Level 1".
            return k.Length == 0 ? (name ?? string.Empty) : k + ": " + name;
        }

        /// <summary>Resolves the stored entries against the views the model has
        /// today: the ids they name, the entries two views share, and the
        /// entries nothing stands for.</summary>
        public static ViewPickResult Resolve(
            IEnumerable<ViewPickOption> views, IEnumerable<string> picked)
        {
            // Views must not be null. A null picked list is read as no entries.
            if (views == null) throw new ArgumentNullException("views");
            List<ViewPickOption> all = views.ToList();
            var result = new ViewPickResult();
            var wanted = new HashSet<long>();
            // Where two views share a key, the first one stands for it.
            Dictionary<string, ViewPickOption> byKey = all
                .Where(v => v.Key.Length > 0)
                .GroupBy(v => v.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Null and empty entries are dropped, and repeats count once, so no entry lands in
            // Ambiguous or Missing twice.
            foreach (string entry in (picked ?? Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.Ordinal))
            {
                ViewPickOption id;
                // A key match wins outright. The names are not consulted, even where another
                // view's name equals the entry.
                if (byKey.TryGetValue(entry, out id)) { wanted.Add(id.Id); continue; }
                // A view matching by both name and label is listed once. Two views, one matched by
                // name and one by label, make the entry ambiguous.
                List<ViewPickOption> named = all
                    .Where(v => string.Equals(v.Name, entry, StringComparison.Ordinal)
                        || string.Equals(v.Label, entry, StringComparison.Ordinal))
                    .ToList();
                // An ambiguous entry picks no view rather than guessing one.
                if (named.Count == 1) wanted.Add(named[0].Id);
                else if (named.Count > 1) result.Ambiguous.Add(entry);
                else result.Missing.Add(entry);
            }
            // Ids come out in the order of views, not of the entries, and two options sharing an
            // id yield it once.
            result.Ids.AddRange(all.Where(v => wanted.Contains(v.Id)).Select(v => v.Id).Distinct());
            return result;
        }

        /// <summary>Whether a view in the model is one the stored entries stand
        /// for.</summary>
        public static bool IsPicked(
            ViewPickOption option,
            IReadOnlyCollection<ViewPickOption> all,
            IEnumerable<string> picked)
        {
            // Each call resolves every entry against all views anew.
            return Resolve(all, picked).Ids.Contains(option.Id);
        }
    }
}
