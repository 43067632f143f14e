/*
 * Keeps the per-model state of the sheet index in a JSON file: the schedules it created, when the
 * index last ran, a fingerprint of the sheets it saw, and the options of that run. Load reads what
 * Save writes. It falls back to a fresh empty record when the file is missing, unparsable or
 * belongs to another model. NeedsReminder checks the stored fingerprint against a fresh
 * SheetIndexPlanner fingerprint taken under the stored options. Those options round-trip through
 * SheetsSettings' JSON, so they use the same keys as the settings section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.OpenEnds;
using RevitTools.Core.Xlsx;

namespace RevitTools.Core.Sheets
{
    /// <summary>Everything the sheets component remembers for one model.</summary>
    public sealed class IndexRecord
    {
        public IndexRecord(string modelId)
        {
            ModelId = modelId ?? string.Empty;
        }

        public string ModelId { get; }
        public List<string> CreatedSchedules { get; } = new List<string>();
        /// <summary>Null until the index was first run on this model.</summary>
        public DateTime? IndexUpdated { get; set; }
        /// <summary>Fingerprint of the sheets the last index run saw.</summary>
        public string Fingerprint { get; set; } = string.Empty;
        /// <summary>The options of the last Sheet X of Y run.</summary>
        public SheetIndexOptions Options { get; set; } = new SheetIndexOptions();

        /// <summary>"Last updated ..." for the header of the part.</summary>
        public string LastUpdatedText
        {
            get
            {
                if (!IndexUpdated.HasValue) return "Sheet X of Y has not been run on this model yet.";
                return "Index last updated " + IndexUpdated.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
        }

        public static string DefaultPath(string modelId)
        {
            // Reuses the accepted-ends naming scheme under the Sheets folder and swaps the
            // "accepted-" prefix for "index-".
            return AcceptedEnds.PathFor(System.IO.Path.Combine(AppPaths.Root, "Sheets"), modelId).Replace("accepted-", "index-");
        }

        /// <summary>True when the sheets changed since the last index run.</summary>
        public bool NeedsReminder(SheetModel model)
        {
            // Never asks for a reminder before the first run, because a null IndexUpdated returns
            // false.
            return IndexUpdated.HasValue && !string.Equals(Fingerprint, SheetIndexPlanner.SetFingerprint(model, Options), StringComparison.Ordinal);
        }

        public JsonObject ToJson()
        {
            JsonObject o = new JsonObject();
            o.Add("format", "revit-tools-sheet-index-v1");
            o.Add("modelId", ModelId);
            o.Add("createdSchedules", CreatedSchedules.Select<string, object>(x => x).ToList());
            // The timestamp is written to the second with no zone, in the exact format Load
            // parses. The empty string used before a first run fails that parse, so IndexUpdated
            // stays null.
            o.Add("indexUpdated", IndexUpdated.HasValue ? IndexUpdated.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : string.Empty);
            o.Add("fingerprint", Fingerprint);
            // Wrapping the options in SheetsSettings writes the whole settings object. Load keeps
            // only its Index part.
            SheetsSettings options = new SheetsSettings { Index = Options };
            o.Add("options", options.ToJson());
            return o;
        }

        public static IndexRecord Load(string path, string modelId)
        {
            IndexRecord record = new IndexRecord(modelId);
            try
            {
                if (!File.Exists(path)) return record;
                JsonObject o = MiniJson.Parse(Encoding.UTF8.GetString(SafeFiles.ReadShared(path))) as JsonObject;
                if (o == null) return record;
                string stored = o.Get("modelId") as string;
                // A record stored for a different model is ignored. A missing or empty stored id
                // is accepted as this model's.
                if (stored != null && stored.Length > 0 && !string.Equals(stored, modelId, StringComparison.Ordinal)) return record;
                List<object> names = o.Get("createdSchedules") as List<object>;
                // Blank and duplicate schedule names are dropped.
                if (names != null) record.CreatedSchedules.AddRange(names.OfType<string>().Where(x => x.Length > 0).Distinct(StringComparer.Ordinal));
                string stamp = o.Get("indexUpdated") as string;
                DateTime parsed;
                if (stamp != null && DateTime.TryParseExact(stamp, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) record.IndexUpdated = parsed;
                record.Fingerprint = o.Get("fingerprint") as string ?? string.Empty;
                // When "options" is absent, FromJson receives null and returns default options.
                record.Options = SheetsSettings.FromJson(o.Get("options") as JsonObject).Index;
            }
            catch (Exception ex) when (ex is FormatException || ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only format, IO and access errors are swallowed; the record keeps whatever
                // fields were filled before the failure. Other exceptions propagate.
                Log.Warn("Sheet index record could not be read (" + ex.Message + "): " + path);
            }
            return record;
        }

        public void Save(string path)
        {
            // UTF-8 without a byte-order mark plus a trailing newline, written atomically so a
            // failed write does not leave a half file.
            byte[] bytes = new UTF8Encoding(false).GetBytes(MiniJson.Indented(ToJson()) + "\n");
            SafeFiles.WriteAtomic(path, s => s.Write(bytes, 0, bytes.Length));
        }
    }

}
