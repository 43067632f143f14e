/*
 * Holds the Place Views settings kept between runs and converts them to and from a JsonObject.
 * ViewPlacerSettings owns a NewSheetRule for forming new sheet numbers and names, and a
 * case-insensitive map from title block name to placement area. ToJson writes every field, with
 * the gap and the boxes as exact text from LayoutUnits. FromJson starts from defaults and takes
 * each stored value only when it has the expected type and lies in range, so a missing or bad
 * entry keeps its default instead of failing the load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Json;
using RevitTools.Core.Layout;

namespace RevitTools.Core.Placement
{
    /// <summary>The rule a new sheet’s number is made from.</summary>
    public sealed class NewSheetRule
    {
        /// <summary>
        /// With the defaults, new sheets are numbered D-101, D-102 and so on, each named DETAILS.
        /// </summary>
        public string Prefix { get; set; } = "D-";
        public int Start { get; set; } = 101;
        public int Step { get; set; } = 1;

        /// <summary>How many digits to pad the number to; 0 leaves it alone.</summary>
        public int Pad { get; set; }

        public string Suffix { get; set; } = string.Empty;
        public string Name { get; set; } = "DETAILS";

        /// <summary>The first number the rule would use, before any skipping.</summary>
        public string FirstNumber =>
            (Prefix ?? string.Empty) + Start.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(0, Pad), '0') + (Suffix ?? string.Empty);

        /// <summary>
        /// With the defaults this reads: Numbers D-&lt;n&gt; from 101, step 1, numbers in use
        /// skipped; named "DETAILS". The digits clause appears only when Pad is above zero.
        /// </summary>
        public string Describe() =>
            "Numbers " + Prefix + "<n>" + Suffix + " from " + Start.ToString(CultureInfo.InvariantCulture) +
            ", step " + Step.ToString(CultureInfo.InvariantCulture) +
            (Pad > 0 ? ", " + Pad.ToString(CultureInfo.InvariantCulture) + " digits" : string.Empty) +
            ", numbers in use skipped; named \"" + Name + "\"";

        /// <summary>
        /// Copies all six fields into a new rule, so later edits to the copy leave this instance
        /// unchanged.
        /// </summary>
        public NewSheetRule Clone() => new NewSheetRule
        {
            Prefix = Prefix, Start = Start, Step = Step, Pad = Pad, Suffix = Suffix, Name = Name,
        };
    }

    /// <summary>
    /// Everything Place Views remembers between runs.
    /// </summary>
    public sealed class ViewPlacerSettings
    {
        public const string Section = "viewPlacer";

        /// <summary>
        /// The gap is in box units; FromJson accepts only stored values from 0 to MaxGap and
        /// otherwise keeps DefaultGap.
        /// </summary>
        public double Gap { get; set; } = DefaultGap;
        public const double DefaultGap = 1.0 / 48.0;
        public const double DefaultMargin = 1.0 / 24.0;

        /// <summary>The largest gap a stored setting may hold.</summary>
        public const double MaxGap = 0.5;
        public PlacerOrder Order { get; set; } = PlacerOrder.ByNumber;
        public bool CreateSheets { get; set; } = true;
        public bool LegendsOnEverySheet { get; set; }
        /// <summary>
        /// Each settings object gets a fresh rule, and FromJson edits that rule in place rather
        /// than replacing it.
        /// </summary>
        public NewSheetRule NewSheets { get; set; } = new NewSheetRule();

        /// <summary>The viewport type to use.</summary>
        public string ViewportType { get; set; } = string.Empty;
        public string TitleBlockType { get; set; } = string.Empty;

        /// <summary>Each title block name <see langword="-&gt;"/> its placement area.</summary>
        public Dictionary<string, Box2> Areas { get; } =
            new Dictionary<string, Box2>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The folder used by the last export.</summary>
        public string LastExportFolder { get; set; } = string.Empty;

        /// <summary>The stored area for a title block, or <see langword="null"/>.</summary>
        public Box2? Area(string titleBlockType) =>
            string.IsNullOrEmpty(titleBlockType) || !Areas.TryGetValue(titleBlockType, out Box2 a) ? (Box2?)null
            : a;

        /// <summary>
        /// Integers are written as long because FromJson checks for long. Areas are sorted by name,
        /// ignoring case, so the output does not depend on dictionary order.
        /// </summary>
        public JsonObject ToJson()
        {
            var o = new JsonObject();
            // Written as exact text and parsed back with LayoutUnits.TryExact.
            o.Add("gap", LayoutUnits.Exact(Gap));
            o.Add("order", Order.ToString());
            o.Add("legendsOnEverySheet", LegendsOnEverySheet);
            o.Add("createSheets", CreateSheets);
            var numbering = new JsonObject();
            numbering.Add("prefix", NewSheets.Prefix);
            numbering.Add("start", (long)NewSheets.Start);
            numbering.Add("step", (long)NewSheets.Step);
            numbering.Add("pad", (long)NewSheets.Pad);
            numbering.Add("suffix", NewSheets.Suffix);
            numbering.Add("name", NewSheets.Name);
            o.Add("newSheets", numbering);
            o.Add("viewportType", ViewportType);
            o.Add("titleBlockType", TitleBlockType);
            o.Add("lastExportFolder", LastExportFolder);

            var areas = new List<object>();
            foreach (KeyValuePair<string, Box2> pair in Areas.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                var entry = new JsonObject();
                entry.Add("titleBlockType", pair.Key);
                // This text is read back by TryBox, which expects four comma-separated exact
                // values.
                entry.Add("box", pair.Value.Exact());
                areas.Add(entry);
            }
            o.Add("placementAreas", areas);
            return o;
        }

        /// <summary>
        /// A null object returns the defaults unchanged.
        /// </summary>
        public static ViewPlacerSettings FromJson(JsonObject o)
        {
            var s = new ViewPlacerSettings();
            if (o is null) return s;

            // A gap that fails to parse or falls outside 0 to MaxGap keeps the default: 0.25 is
            // taken and 0.6 is not.
            if (LayoutUnits.TryExact(o.Get("gap") as string, out double gap) && gap >= 0 && gap <= MaxGap)
            {
                s.Gap = gap;
            }
            // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers with no
            // named value; names are matched with case.
            if (Enum.TryParse(o.Get("order") as string, false, out PlacerOrder order)
                && Enum.IsDefined(typeof(PlacerOrder), order))
            {
                s.Order = order;
            }
            // Only real booleans are taken; the string "true" is ignored.
            if (o.Get("legendsOnEverySheet") is bool legends) s.LegendsOnEverySheet = legends;
            if (o.Get("createSheets") is bool create) s.CreateSheets = create;

            if (o.Get("newSheets") is JsonObject numbering)
            {
                // Fields missing from the stored numbering keep the rule's current defaults.
                NewSheetRule rule = s.NewSheets;
                rule.Prefix = numbering.Get("prefix") as string ?? rule.Prefix;
                // Start must lie from 0 to 1,000,000, step from 1 to 1000 and pad from 0 to 9, so
                // each value fits the int cast.
                if (numbering.Get("start") is long start && start >= 0 && start <= 1_000_000) rule.Start = (int)start;
                if (numbering.Get("step") is long step && step >= 1 && step <= 1000) rule.Step = (int)step;
                if (numbering.Get("pad") is long pad && pad >= 0 && pad <= 9) rule.Pad = (int)pad;
                rule.Suffix = numbering.Get("suffix") as string ?? rule.Suffix;
                rule.Name = numbering.Get("name") as string ?? rule.Name;
            }

            // A missing or non-string value becomes an empty string.
            s.ViewportType = o.Get("viewportType") as string ?? string.Empty;
            s.TitleBlockType = o.Get("titleBlockType") as string ?? string.Empty;
            s.LastExportFolder = o.Get("lastExportFolder") as string ?? string.Empty;

            // Entries that are not objects, have no name, or hold a box TryBox rejects are
            // skipped; when a name repeats, ignoring case, the last entry wins.
            if (o.Get("placementAreas") is List<object> areas)
            {
                foreach (JsonObject entry in areas.OfType<JsonObject>())
                {
                    string tname = entry.Get("titleBlockType") as string ?? string.Empty;
                    if (tname.Length > 0 && TryBox(entry.Get("box") as string, out Box2 box))
                    {
                        s.Areas[tname] = box;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Needs exactly four comma-separated exact values, passed to Box2 in order. A parse
        /// failure leaves b at default. A box with zero or negative width or height returns false.
        /// </summary>
        private static bool TryBox(string text, out Box2 b)
        {
            b = default;
            string[] parts = (text ?? string.Empty).Split(',');
            if (parts.Length != 4) return false;
            var values = new double[4];
            for (int i = 0; i < 4; i++)
            {
                if (!LayoutUnits.TryExact(parts[i], out values[i])) return false;
            }
            b = new Box2(values[0], values[1], values[2], values[3]);
            return b.Width > 0 && b.Height > 0;
        }
    }
}
