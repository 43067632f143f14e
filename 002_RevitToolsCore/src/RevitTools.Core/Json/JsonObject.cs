using System.Collections;
using System.Collections.Generic;

namespace RevitTools.Core.Json
{
    /// <summary>
    /// A JSON object: its members in the order they were added (the order files and
    /// signed licence text keep). Values are string, bool, long (int accepted), double,
    /// null, JsonObject or List&lt;object&gt;.
    /// </summary>
    public sealed class JsonObject : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _pairs = new List<KeyValuePair<string, object>>();

        /// <summary>The members in their original order.</summary>
        public IEnumerable<KeyValuePair<string, object>> Pairs => _pairs;

        /// <summary>Adds a member; a key added again takes the new value in its first place.</summary>
        public void Add(string key, object value)
        {
            int i = IndexOf(key);
            if (i < 0) _pairs.Add(new KeyValuePair<string, object>(key, value));
            else _pairs[i] = new KeyValuePair<string, object>(key, value);
        }

        /// <summary>The member's value, or null when there is no such member.</summary>
        public object Get(string key)
        {
            int i = IndexOf(key);
            return i < 0 ? null : _pairs[i].Value;
        }

        public bool Contains(string key) => IndexOf(key) >= 0;

        private int IndexOf(string key) => _pairs.FindIndex(p => string.Equals(p.Key, key, System.StringComparison.Ordinal));

        IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator() => _pairs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _pairs.GetEnumerator();
    }
}
