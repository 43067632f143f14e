using System;
using System.Collections.Generic;

namespace ZalveRix.Core.CfmSum
{
    /// <summary>
    /// What the add command found, already sorted into what counts and what was
    /// left out. NotCounted holds only the text; the keys of left-out things are
    /// kept apart so a re-run can skip them.
    /// </summary>
    public sealed class CfmSelection
    {
        public List<CfmItem> Counted { get; } = new List<CfmItem>();
        public List<string> NotCounted { get; } = new List<string>();
        /// <summary>
        /// Keyed by position in NotCounted, so keys stay aligned only while that list grows through
        /// AddNotCounted alone.
        /// </summary>
        readonly Dictionary<int, string> _notCountedKeys = new Dictionary<int, string>();

        /// <summary>Records one left-out thing with the object it came from, so a re-run can skip it.</summary>
        public void AddNotCounted(string source, string key)
        {
            // Stored before the Add, so the index is the one this source is about to take. A null
            // or empty key stores nothing, and NotCountedKey then gives null.
            if (!string.IsNullOrEmpty(key)) _notCountedKeys[NotCounted.Count] = key;
            NotCounted.Add(source ?? string.Empty);
        }

        internal string NotCountedKey(int index)
        {
            string key;
            return _notCountedKeys.TryGetValue(index, out key) ? key : null;
        }
    }

    /// <summary>
    /// One counted tag with the text it was read from and, when there is one, a key
    /// naming where it came from.
    /// </summary>
    public sealed class CfmItem
    {
        public CfmItem(CfmTag tag, string source, string key = null)
        {
            Tag = tag ?? throw new ArgumentNullException("tag");
            Source = source ?? string.Empty;
            Key = string.IsNullOrEmpty(key) ? null : key;
        }

        /// <summary>Stable identity within one document, null when there was nothing to name it by.</summary>
        public string Key { get; }
        public CfmTag Tag { get; }
        public string Source { get; }
    }
}
