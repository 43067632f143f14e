/*
 * Holds the settings of the sheets part and converts them to and from the JSON object stored under
 * the "sheets" section. FromJson starts from defaults and takes each key only when its type
 * matches. Enum names must parse to a defined member, and an index format is kept only when it
 * contains both {0} and {1}. DescribeIndex renders SheetIndexOptions as label and value pairs for
 * the preview and the report. IndexRecord reuses this JSON for its stored options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Json;

namespace RevitTools.Core.Sheets
{
    /// <summary>The settings the sheets part stores on its own section.</summary>
    public sealed class SheetsSettings
    {
        public const string Section = "sheets";
        public const string NoTitleBlock = "(no title block)";

        public string DefaultTitleBlock { get; set; } = string.Empty;
        public bool ConvertPlaceholders { get; set; } = true;
        public SheetIndexOptions Index { get; set; } = new SheetIndexOptions();
        public List<string> IndexFields { get; set; } = new List<string> { "Sheet Number", "Sheet Name" };
        public string IndexSort { get; set; } = "Sheet Number";
        public string IndexName { get; set; } = "Drawing Index";
        /// <summary>
        /// Defaults to the enum's zero value until a stored name is read.
        /// </summary>
        public CollisionRule Collision { get; set; }
        public bool RemindBeforePrint { get; set; }
        public string LastExportFolder { get; set; } = string.Empty;
        public string LastImportFolder { get; set; } = string.Empty;
        public List<string> PasteColumns { get; set; } = new List<string>();

        public JsonObject ToJson()
        {
            JsonObject o = new JsonObject();
            // Enums are written by name, which FromJson parses back.
            o.Add("collision", Collision.ToString());
            o.Add("defaultTitleBlock", DefaultTitleBlock);
            o.Add("convertPlaceholders", ConvertPlaceholders);
            o.Add("indexSequenceParameter", Index.SequenceParameter);
            o.Add("indexTotalParameter", Index.TotalParameter);
            o.Add("indexOrder", Index.Order.ToString());
            o.Add("indexOrderParameter", Index.OrderParameter);
            o.Add("indexPerDiscipline", Index.PerDiscipline);
            o.Add("indexIncludePlaceholders", Index.IncludePlaceholders);
            o.Add("indexFormat", Index.Format);
            o.Add("indexFields", IndexFields.Select<string, object>(f => f).ToList());
            o.Add("indexSort", IndexSort);
            o.Add("indexName", IndexName);
            o.Add("remindBeforePrint", RemindBeforePrint);
            o.Add("lastExportFolder", LastExportFolder);
            o.Add("lastImportFolder", LastImportFolder);
            o.Add("pasteColumns", PasteColumns.Select<string, object>(c => c).ToList());
            return o;
        }

        public static SheetsSettings FromJson(JsonObject o)
        {
            SheetsSettings s = new SheetsSettings();
            if (o == null) return s;
            string collision = o.Get("collision") as string;
            CollisionRule c;
            // Enum.TryParse also accepts numeric text such as "7"; IsDefined rejects it unless 7
            // is a declared member. A rejected value keeps the default.
            if (collision != null && Enum.TryParse(collision, out c) && Enum.IsDefined(typeof(CollisionRule), c)) s.Collision = c;
            // A missing or non-string value keeps the default title block.
            s.DefaultTitleBlock = o.Get("defaultTitleBlock") as string ?? s.DefaultTitleBlock;
            object placeholders = o.Get("convertPlaceholders");
            if (placeholders is bool) s.ConvertPlaceholders = (bool)placeholders;
            // Unlike the title block, missing parameter names reset to empty rather than keeping
            // the SheetIndexOptions defaults.
            s.Index.SequenceParameter = o.Get("indexSequenceParameter") as string ?? string.Empty;
            s.Index.TotalParameter = o.Get("indexTotalParameter") as string ?? string.Empty;
            string indexOrder = o.Get("indexOrder") as string;
            IndexOrder order;
            if (indexOrder != null && Enum.TryParse(indexOrder, out order) && Enum.IsDefined(typeof(IndexOrder), order)) s.Index.Order = order;
            s.Index.OrderParameter = o.Get("indexOrderParameter") as string ?? string.Empty;
            object perDiscipline = o.Get("indexPerDiscipline");
            if (perDiscipline is bool) s.Index.PerDiscipline = (bool)perDiscipline;
            object includePlaceholders = o.Get("indexIncludePlaceholders");
            if (includePlaceholders is bool) s.Index.IncludePlaceholders = (bool)includePlaceholders;
            string indexFormat = o.Get("indexFormat") as string;
            // "{0} of {1}" is accepted, while "{0}" alone is rejected and the default format
            // stays.
            if (indexFormat != null && indexFormat.Contains("{0}") && indexFormat.Contains("{1}")) s.Index.Format = indexFormat;
            List<object> fields = o.Get("indexFields") as List<object>;
            // A stored list replaces the defaults after blanks and duplicates are removed, so a
            // stored empty list leaves no index fields.
            if (fields != null) s.IndexFields = fields.OfType<string>().Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            s.IndexSort = o.Get("indexSort") as string ?? s.IndexSort;
            s.IndexName = o.Get("indexName") as string ?? s.IndexName;
            object remind = o.Get("remindBeforePrint");
            if (remind is bool) s.RemindBeforePrint = (bool)remind;
            s.LastExportFolder = o.Get("lastExportFolder") as string ?? string.Empty;
            s.LastImportFolder = o.Get("lastImportFolder") as string ?? string.Empty;
            List<object> pasteColumns = o.Get("pasteColumns") as List<object>;
            // Keeps at most the first 64 string entries; blanks and duplicates are kept.
            if (pasteColumns != null) s.PasteColumns = pasteColumns.OfType<string>().Take(64).ToList();
            return s;
        }

        /// <summary>The "what the index would mean" block the preview and the report show.</summary>
        public static IEnumerable<KeyValuePair<string, string>> DescribeIndex(SheetIndexOptions o)
        {
            yield return Pair("X parameter", o.SequenceParameter);
            // Without a Y parameter the whole format string is shown, since it is written into the
            // X parameter.
            yield return Pair("Y parameter", o.TotalParameter.Length == 0 ? "(none: \"" + o.Format + "\" written into the X parameter)" : o.TotalParameter);
            // Any order other than Natural is described as the order parameter first, then the
            // sheet number.
            yield return Pair("Order", o.Order == IndexOrder.Natural ? "Natural sort of sheet number" : "By " + o.OrderParameter + ", then sheet number");
            yield return Pair("Per discipline", o.PerDiscipline ? "On (leading letters of the number)" : "Off");
            yield return Pair("Placeholder sheets", o.IncludePlaceholders ? "Counted" : "Not counted");
            yield return Pair("Counted sheets", "Only sheets that appear in the sheet list");
        }

        private static KeyValuePair<string, string> Pair(string k, string v)
        {
            return new KeyValuePair<string, string>(k, v);
        }
    }
}
