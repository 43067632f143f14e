/*
 * Gathers read tags and counts the null readings apart as not counted. Only the tag list and that
 * count are stored; each total, count, type list and per-type breakdown is worked out afresh from
 * the list on every read, so it reflects every Add so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.CfmSum
{
    public sealed class CfmTotals
    {
        private readonly List<CfmTag> _tags = new List<CfmTag>();

        public void Add(CfmTag tag)
        {
            // A null tag is counted in NotCounted instead of being stored, so Tags never holds
            // null.
            if (tag == null)
                NotCounted++;
            else
                _tags.Add(tag);
        }

        public IReadOnlyList<CfmTag> Tags => _tags;

        public int NotCounted { get; private set; }

        /// <summary>
        /// Only tags of the given unit are summed, e.g. CFM tags of 1,200 and 800 beside a 50 GPM
        /// tag give Total(Cfm) = 2000.
        /// </summary>
        public long Total(FlowUnit unit) => _tags.Where(t => t.Unit == unit).Sum(t => t.Value);

        public int Count(FlowUnit unit) => _tags.Count(t => t.Unit == unit);

        /// <summary>The type letters found, in ordinal order.</summary>
        public IReadOnlyList<string> Types => _tags
            .Where(t => t.Letter != null)
            .Select(t => t.Letter)
            .Distinct()
            .OrderBy(l => l, StringComparer.Ordinal)
            .ToList();

        /// <summary>
        /// These untyped tags are left out of Types and ByType.
        /// </summary>
        public int WithoutType => _tags.Count(t => t.Letter == null);

        /// <summary>Total and tag count for each type letter and unit.</summary>
        public IReadOnlyList<(string Type, FlowUnit Unit, long Total, int Count)> ByType => _tags
            .Where(t => t.Letter != null)
            .GroupBy(t => (t.Letter, t.Unit))
            .OrderBy(g => g.Key.Letter, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Unit)
            .Select(g => (g.Key.Letter, g.Key.Unit, g.Sum(t => t.Value), g.Count()))
            .ToList();
    }
}
