using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.Xlsx;

namespace RevitTools.Core.OpenEnds
{
    /// <summary>
    /// One accepted end: a stable key plus a note and who/when it was taken.
    /// </summary>
    public sealed class AcceptedEntry
    {
        public string Key { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public string By { get; set; } = string.Empty;
        /// <summary>yyyy-MM-dd HH:mm, invariant culture.</summary>
        public string At { get; set; } = string.Empty;
    }

    /// <summary>
    /// Accepted-loose-ends list of one model, persisted as JSON in
    /// AppPaths.Root\OpenEnds\accepted-&lt;modelId&gt;.json. A file that
    /// cannot be read gives an empty list: the damaged file is kept with
    /// ".damaged-&lt;timestamp&gt;" appended and the event goes to the log.
    /// A file of another model id is not used. No file is a normal first
    /// start: nothing is written.
    /// </summary>
    public sealed class AcceptedEnds
    {
        /// <summary>
        /// Keys compare ordinally, so keys differing only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, AcceptedEntry> _entries =
            new Dictionary<string, AcceptedEntry>(StringComparer.Ordinal);

        public AcceptedEnds(string modelId, string modelName)
        {
            ModelId = modelId ?? string.Empty;
            ModelName = modelName ?? string.Empty;
        }

        public string ModelId { get; }
        /// <summary>Model name written into the file.</summary>
        public string ModelName { get; set; }

        /// <summary>Accepted entries, sorted by key; safe to enumerate.</summary>
        public IReadOnlyList<AcceptedEntry> Entries =>
            _entries.Values.OrderBy(e => e.Key, StringComparer.Ordinal).ToList();

        /// <summary>Path of one model's list: accepted-&lt;modelId&gt;.json
        /// in <paramref name="folder"/>, with every character other than a
        /// letter, a digit, '-' or '_' as '_', empty id as "unknown", cut
        /// at 120 characters.</summary>
        public static string PathFor(string folder, string modelId)
        {
            StringBuilder safe = new StringBuilder();
            string id = modelId ?? string.Empty;
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            if (safe.Length == 0) safe.Append("unknown");
            // The cut applies to the cleaned id only. The "accepted-" prefix and ".json" suffix
            // come on top of it.
            if (safe.Length > 120) safe.Length = 120;
            return Path.Combine(folder, "accepted-" + safe + ".json");
        }

        /// <summary>AppPaths.Root&#92;OpenEnds&#92;accepted-&lt;modelId&gt;.json.</summary>
        public static string DefaultPath(string modelId)
        {
            return PathFor(Path.Combine(AppPaths.Root, "OpenEnds"), modelId);
        }

        public AcceptedEntry Find(string key)
        {
            // Dictionary lookups throw on a null key, so null is answered here as "not found".
            return key != null && _entries.TryGetValue(key, out AcceptedEntry e) ? e : null;
        }

        /// <summary>Adds or refreshes the entry; the note is trimmed.</summary>
        public void Accept(string key, string note, string by, DateTime when)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("A key is needed.", nameof(key));
            }
            // A second Accept of the same key replaces the note, the author and the time. At keeps
            // only minute precision.
            _entries[key] = new AcceptedEntry
            {
                Key = key,
                Note = (note ?? string.Empty).Trim(),
                By = by ?? string.Empty,
                At = when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>Removes the key; true when it was there.</summary>
        public bool Unaccept(string key)
        {
            // A null key gives false instead of the dictionary's exception.
            return key != null && _entries.Remove(key);
        }

        // ---- JSON file format ("format" names and flags it) -----------

        public JsonObject ToJson()
        {
            JsonObject o = new JsonObject();
            o.Add("format", "revit-tools-open-ends-accepted-v1");
            o.Add("modelId", ModelId);
            o.Add("modelName", ModelName);
            List<object> list = new List<object>();
            // Entries come out in ordinal key order, so the same list always writes the same file.
            foreach (AcceptedEntry e in Entries)
            {
                JsonObject item = new JsonObject();
                item.Add("key", e.Key);
                item.Add("note", e.Note);
                item.Add("by", e.By);
                item.Add("at", e.At);
                list.Add(item);
            }
            o.Add("accepted", list);
            return o;
        }

        /// <summary>From a parsed file. Entries whose key is empty are
        /// skipped; missing fields read as empty. The model id of the file
        /// is checked by <c>Load</c>, not here.</summary>
        public static AcceptedEnds FromJson(JsonObject o, string modelId, string modelName)
        {
            AcceptedEnds ends = new AcceptedEnds(modelId, modelName);
            List<object> list = o?.Get("accepted") as List<object>;
            if (list != null)
            {
                foreach (JsonObject item in list.OfType<JsonObject>())
                {
                    string key = item.Get("key") as string;
                    if (key == null || key.Length == 0) continue;
                    ends._entries[key] = new AcceptedEntry
                    {
                        Key = key,
                        Note = item.Get("note") as string ?? string.Empty,
                        By = item.Get("by") as string ?? string.Empty,
                        At = item.Get("at") as string ?? string.Empty
                    };
                }
            }
            return ends;
        }

        // ---- File I/O --------------------------------------------------

        /// <summary>
        /// Empty model-specific list when the file is missing, belongs to
        /// another model id, or cannot be read. A file that is not a JSON
        /// object or cannot be read is kept at the same path with
        /// ".damaged-&lt;timestamp&gt;" appended, and the event goes to the log.
        /// </summary>
        public static AcceptedEnds Load(string path, string modelId, string modelName)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return new AcceptedEnds(modelId, modelName);
                }
                object parsed = MiniJson.Parse(Encoding.UTF8.GetString(SafeFiles.ReadShared(path)));
                if (!(parsed is JsonObject o)) throw new FormatException("not a JSON object");
                string savedId = o.Get("modelId") as string;
                // A missing or empty modelId in the file counts as a match, so such a file is read
                // for any model.
                if (savedId != null && savedId.Length > 0
                    && !string.Equals(savedId, modelId, StringComparison.Ordinal))
                {
                    // Another model's saved file does not answer for this
                    // one; never borrow the choices written for another.
                    Log.Warn("Accepted list " + path + " belongs to another model id; not used.");
                    // This file is not copied as damaged. It stays untouched for its own model.
                    return new AcceptedEnds(modelId, modelName);
                }
                return FromJson(o, modelId, modelName);
            }
            catch (Exception e) when (e is FormatException || e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn("Accepted list could not be read (" + e.Message + "); starting empty: " + path);
                // The copy is made before the empty list is returned, because the next Save to
                // this path would replace the unreadable content.
                KeepDamagedCopy(path);
                return new AcceptedEnds(modelId, modelName);
            }
        }

        /// <summary>The list beside the damaged one, so the work the file
        /// held is not gone for good. Best effort: a copy that will not
        /// save is logged and the reset goes on.</summary>
        private static void KeepDamagedCopy(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                string copy = path + ".damaged-"
                    + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                // The name only changes once per second. A copy that already exists under the same
                // name is left as it is, so nothing is overwritten.
                if (!File.Exists(copy)) File.Copy(path, copy);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn("Could not keep a copy of the damaged accepted list: " + e.Message);
            }
        }

        /// <summary>
        /// Indented JSON file through the safe-write contract (atomic
        /// replace). Throws on failure; the UI tells the user.
        /// </summary>
        public void Save(string path)
        {
            // new UTF8Encoding(false) writes no byte-order mark, and the file ends with a line
            // feed.
            byte[] bytes = new UTF8Encoding(false).GetBytes(MiniJson.Indented(ToJson()) + "\n");
            SafeFiles.WriteAtomic(path, s => s.Write(bytes, 0, bytes.Length));
        }
    }
}
