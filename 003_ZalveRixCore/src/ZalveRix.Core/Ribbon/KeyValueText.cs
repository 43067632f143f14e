namespace ZalveRix.Core.Ribbon
{
    using System;
    using System.Collections.Generic;

    /// <summary>Settings held as words by key ("isoFont", "isoSymbols", ...), as the settings page keeps them.</summary>
    public sealed class KeyValueText
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The words saved under the key, or null when there are none.</summary>
        public string Get(string key)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : null;
        }

        public void Set(string key, string value) { _values[key] = value; }

        /// <summary>Every key with its words, for writing them back to the settings file.</summary>
        public IEnumerable<KeyValuePair<string, string>> Pairs { get { return _values; } }
    }
}
