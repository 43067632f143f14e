/*
 * Records model state as two ordinal string maps and compares two such records. One map takes an
 * element key to its kind, the other takes "key | what" to a value read off that element.
 * SnapshotDiff finds missing and added elements by key alone, and changed values over the union of
 * value keys; each list is sorted ordinally so the output is stable from run to run. Describe
 * joins the three lists into one line, cut off after a given count. SelfTestCheck and HumanStep
 * hold a check's identity and expectation, and a manual step with its reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.SelfTest
{
    /// <summary>
    /// One moment of the model: the ids a check created or changed, and the
    /// values it read off them. <see cref="SnapshotDiff"/> compares two of them.
    /// </summary>
    public sealed class ModelSnapshot
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Element key to kind; recording the same key again keeps only the last kind.
        /// </summary>
        private readonly Dictionary<string, string> _elements = new Dictionary<string, string>(StringComparer.Ordinal);

        public IReadOnlyDictionary<string, string> Elements { get { return _elements; } }
        public IReadOnlyDictionary<string, string> Values { get { return _values; } }

        public void Element(string kind, string key)
        {
            // A null key or kind is stored as empty, so null and "" land on the same entry.
            _elements[key ?? string.Empty] = kind ?? string.Empty;
        }

        public void Value(string key, string what, string value)
        {
            // The two parts form one composite key, e.g. Value("W1", "Height", "3000") stores "W1
            // | Height" -> "3000".
            _values[(key ?? string.Empty) + " | " + (what ?? string.Empty)] = value ?? string.Empty;
        }

        /// <summary>
        /// Tallies how many elements carry each kind. For example, {a: Wall, b: Wall, c: Door}
        /// gives Door 1, Wall 2, in ordinal key order.
        /// </summary>
        public SortedDictionary<string, int> Counts()
        {
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (string kind in _elements.Values)
            {
                int n;
                counts[kind] = counts.TryGetValue(kind, out n) ? n + 1 : 1;
            }
            return counts;
        }

        public string CountText()
        {
            // For the example above this gives "Door 1, Wall 2". An empty snapshot gives an empty
            // string.
            return string.Join(", ", Counts().Select(c => c.Key + " " + c.Value));
        }
    }

    /// <summary>How one model differs from an earlier one.</summary>
    public static class SnapshotDiff
    {
        public static List<string> Missing(ModelSnapshot before, ModelSnapshot after)
        {
            // Entries read "kind key" and are sorted on that whole string, so they come out
            // grouped by kind.
            return before.Elements.Where(e => !after.Elements.ContainsKey(e.Key)).Select(e => e.Value + " " + e.Key).OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        public static List<string> Added(ModelSnapshot before, ModelSnapshot after)
        {
            return after.Elements.Where(e => !before.Elements.ContainsKey(e.Key)).Select(e => e.Value + " " + e.Key).OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        public static List<string> Changed(ModelSnapshot before, ModelSnapshot after)
        {
            List<string> differences = new List<string>();
            // The union covers values that exist on only one side; such a value is then shown as
            // "(none)" on the side that lacks it.
            foreach (string key in before.Values.Keys.Union(after.Values.Keys).OrderBy(k => k, StringComparer.Ordinal))
            {
                string was;
                bool hadIt = before.Values.TryGetValue(key, out was);
                string is_;
                bool hasIt = after.Values.TryGetValue(key, out is_);
                // Reported when the key is absent on either side or the text differs, e.g. "W1 |
                // Height: 3000 -> 3200". Show turns an empty value into "(blank)", which keeps it
                // apart from an absent "(none)".
                if (!(hadIt && hasIt) || !string.Equals(was, is_, StringComparison.Ordinal)) differences.Add(key + ": " + (hadIt ? Show(was) : "(none)") + " -> " + (hasIt ? Show(is_) : "(none)"));
            }
            return differences;
        }

        public static bool Same(ModelSnapshot before, ModelSnapshot after)
        {
            // Missing and Added compare keys only, so an element whose kind changed under the same
            // key still counts as the same.
            return Missing(before, after).Count == 0 && Added(before, after).Count == 0 && Changed(before, after).Count == 0;
        }

        /// <summary>One line: how far two snapshots differ.</summary>
        public static string Describe(ModelSnapshot before, ModelSnapshot after, int max = 12)
        {
            // Differences are listed in a fixed order: missing, then added, then changed.
            List<string> all = Missing(before, after).Select(m => "missing: " + m)
                .Concat(Added(before, after).Select(a => "added: " + a))
                .Concat(Changed(before, after).Select(c => "changed: " + c)).ToList();
            if (all.Count == 0) return "identical";
            List<string> shown = all.Take(max).ToList();
            // With 15 differences and max 12, the line holds 12 entries plus "and 3 more".
            if (all.Count > max) shown.Add("and " + (all.Count - max) + " more");
            return string.Join("; ", shown);
        }

        private static string Show(string s)
        {
            return s.Length == 0 ? "(blank)" : s;
        }
    }

    public sealed class SelfTestCheck
    {
        public SelfTestCheck(string id, string model, string title, string expect)
        {
            Id = id;
            Model = model;
            Title = title;
            Expect = expect;
        }

        /// <summary>The check number, e.g. "1.3".</summary>
        public string Id { get; }

        /// <summary>Which test model the check runs on.</summary>
        public string Model { get; }

        public string Title { get; }

        /// <summary>What success looks like, in one line.</summary>
        public string Expect { get; }

        /// <summary>The section number: the part of the id before the first dot.</summary>
        public int Section { get { return int.Parse(Id.Split('.')[0], System.Globalization.CultureInfo.InvariantCulture); } }
    }

    /// <summary>A step a person has to carry out, and why.</summary>
    public sealed class HumanStep
    {
        public HumanStep(string steps, string reason)
        {
            Steps = steps;
            Reason = reason;
        }

        public string Steps { get; }
        public string Reason { get; }
    }
}
