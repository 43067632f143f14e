using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Json;

namespace RevitTools.Core.Takeoff
{
    /// <summary>
    /// The takeoff's remembered choices, and the only place those choices live as a file.
    ///
    /// The dialog's controls die with the window, so without this every takeoff started over from
    /// the first-run choices. Only what determines the reading is remembered - scope, grouping and
    /// counting - never the weighing: the weight rules have one home of their own.
    ///
    /// A settings file that cannot be read costs the user nothing but the dialog that forgets them
    /// again.
    /// </summary>
    public sealed class TakeoffSettings
    {
        /// <summary>
        /// These initial values are the first-run answers that FromJson falls back to for any
        /// absent or unreadable key.
        /// </summary>
        public TakeoffScopeChoice Scope { get; set; } = TakeoffScopeChoice.WholeModel;
        public List<TakeoffGroup> Groups { get; set; }
            = new List<TakeoffGroup> { TakeoffGroup.System, TakeoffGroup.Size, TakeoffGroup.None };
        /// <summary>
        /// A fresh copy per instance, so editing one settings object never changes the engine's
        /// list.
        /// </summary>
        public List<TakeoffKind> CountKinds { get; set; } = TakeoffEngine.CountKinds.ToList();
        public CountBy CountBy { get; set; }
        public bool CountBySize { get; set; }

        /// <summary>
        /// The version of the count kinds list, written beside CountKinds. A settings file that
        /// predates Plumbing fixtures snapshotted the kinds that existed then and must not forbid it.
        /// </summary>
        private const int CountKindsVersion = 2;
        /// <summary>The folder the last export dialog was shown in; empty when there was none.</summary>
        public string LastExportFolder { get; set; } = string.Empty;

        public JsonObject ToJson()
        {
            JsonObject json = new JsonObject();
            json.Add("scope", Scope.ToString());
            json.Add("groups", Groups.Select(g => (object)g.ToString()).ToList());
            json.Add("countKinds", CountKinds.Select(k => (object)k.ToString()).ToList());
            // Written as a string. FromJson checks only that this key holds a string, not its
            // value.
            json.Add("countKindsVersion", CountKindsVersion.ToString(CultureInfo.InvariantCulture));
            json.Add("countBy", CountBy.ToString());
            json.Add("countBySize", CountBySize);
            json.Add("lastExportFolder", LastExportFolder);

            return json;
        }

        /// <summary>
        /// Everything in it is optional: an absent or unrecognized key keeps that field's default,
        /// which is the same answer a first run gets, so a half-written file cannot strand the
        /// dialog between two remembered choices.
        /// </summary>
        public static TakeoffSettings FromJson(JsonObject o)
        {
            TakeoffSettings s = new TakeoffSettings();
            if (o == null) return s;

            if (Parse<TakeoffScopeChoice>(o.Get("scope")) is TakeoffScopeChoice stored)
                s.Scope = stored;

            if (o.Get("groups") is List<object> groups)
            {
                // Unreadable names are dropped before Take(3), so they never use up a slot.
                List<TakeoffGroup> parsed = groups.Select(Parse<TakeoffGroup>).Where(v => v.HasValue)
                    .Select(v => v.Value).Take(3).ToList();

                // A list that is empty, unreadable or leads with no grouping keeps the first-run
                // grouping.
                if (parsed.Count > 0 && parsed[0] != TakeoffGroup.None) s.Groups = parsed;
            }

            if (o.Get("countKinds") is List<object> kinds)
            {
                // Unknown kinds and kinds that are not counted are dropped, and duplicates
                // removed. Unlike groups, a list that ends up empty stays empty: nothing is
                // counted.
                s.CountKinds = kinds.Select(Parse<TakeoffKind>)
                    .Where(k => k != null && TakeoffEngine.CountKinds.Contains(k.Value))
                    .Select(k => k.Value).Distinct().ToList();

                // A file without a version that listed every kind but Plumbing fixtures is the same
                // person's answer from before that kind existed, so it gets that kind back.
                List<TakeoffKind> shipped = TakeoffEngine.CountKinds.Where(k => k != TakeoffKind.PlumbingFixture).ToList();

                // This applies only without the version key, and only for an exact match of every
                // other kind.
                if (!(o.Get("countKindsVersion") is string) && s.CountKinds.Count == shipped.Count
                    && shipped.All(s.CountKinds.Contains))
                    s.CountKinds = TakeoffEngine.CountKinds.ToList();
            }

            if (Parse<CountBy>(o.Get("countBy")) is CountBy countBy)
                s.CountBy = countBy;
            if (o.Get("countBySize") is bool bySize)
                s.CountBySize = bySize;
            // A missing or non-string value keeps the empty default.
            s.LastExportFolder = o.Get("lastExportFolder") as string ?? s.LastExportFolder;

            return s;
        }

        private static T? Parse<T>(object value) where T : struct
        {
            // IsDefined matters here: Enum.TryParse accepts a numeric string like "7" even when no
            // member has that value. Names are matched with case.
            return value is string s && Enum.TryParse(s, out T v) && Enum.IsDefined(typeof(T), v) ? v : (T?)null;
        }
    }
}
