/*
 * Holds the Open Ends window's OpenEndsOptions and the last export folder, and turns them into a
 * JsonObject and back. The key names in ToJson and FromJson must match. FromJson starts from a new
 * instance's defaults and overwrites a value only when its stored type and range are acceptable. A
 * missing, mistyped or out-of-range entry therefore keeps its default instead of failing the load.
 * Describe turns the options into label and value pairs for the report header and the audit log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Json;
using RevitTools.Core.Reports;

namespace RevitTools.Core.OpenEnds
{
    /// <summary>
    /// The saved values of the Open Ends window, and reading and writing them.
    /// </summary>
    /// <remarks>
    /// Host-neutral, so the stored shape is tested without Revit. The host owns where it goes.
    /// </remarks>
    public sealed class OpenEndsSettings
    {
        public OpenEndsOptions Options { get; set; } = new OpenEndsOptions();

        /// <summary>
        /// Where the report was last saved, so Export offers it next time. Empty until then.
        /// </summary>
        public string LastExportFolder { get; set; } = string.Empty;

        /// <summary>
        /// Booleans are written as JSON booleans, enums by name, and lists of names as lists of
        /// strings.
        /// </summary>
        public JsonObject ToJson()
        {
            JsonObject o = new JsonObject();
            o.Add("duct", Options.Duct);
            o.Add("pipe", Options.Pipe);
            o.Add("cableTrayConduit", Options.CableTrayConduit);
            o.Add("fabrication", Options.Fabrication);
            // Sorted, so the file does not change between saves of the same choices.
            o.Add("kinds", Options.Kinds.OrderBy(k => k).Select(k => (object)k.ToString()).ToList());
            o.Add("scope", Options.Scope.ToString());
            o.Add("levels", Options.Levels.Select(l => (object)l).ToList());
            o.Add("worksets", Options.Worksets.Select(l => (object)l).ToList());
            o.Add("nearMiss", Options.NearMiss);
            // The tolerance is written as a string with the round-trip "R" format in the invariant
            // culture. FromJson parses it back with the same culture, so the value survives a
            // locale that uses a decimal comma.
            o.Add("toleranceFeet", Options.ToleranceFeet.ToString("R", CultureInfo.InvariantCulture));
            o.Add("includeDemolished", Options.IncludeDemolished);
            o.Add("includeSecondaryDesignOptions", Options.IncludeSecondaryDesignOptions);
            o.Add("lastExportFolder", LastExportFolder);
            return o;
        }

        public static OpenEndsSettings FromJson(JsonObject o)
        {
            OpenEndsSettings s = new OpenEndsSettings();
            // With no object at all, the defaults are returned.
            if (o == null) { return s; }

            OpenEndsOptions x = s.Options;
            if (o.Get("duct") is bool duct) { x.Duct = duct; }
            if (o.Get("pipe") is bool pipe) { x.Pipe = pipe; }
            if (o.Get("cableTrayConduit") is bool tray) { x.CableTrayConduit = tray; }
            if (o.Get("fabrication") is bool fab) { x.Fabrication = fab; }

            // A file written by another version, or edited by hand, could name a kind this
            // one has not got. Anything unrecognised is dropped rather than failing the load.
            if (o.Get("kinds") is List<object> kinds)
            {
                // When "kinds" is present, it replaces the default set entirely, so an empty
                // stored list loads as no kinds.
                x.Kinds = new HashSet<EndElementKind>();
                foreach (string name in kinds.OfType<string>())
                {
                    // Enum.TryParse also accepts a numeric string, such as "99", so IsDefined is
                    // needed to reject numbers that name no member. Names are matched with their
                    // case.
                    if (Enum.TryParse(name, out EndElementKind k) && Enum.IsDefined(typeof(EndElementKind), k))
                    {
                        x.Kinds.Add(k);
                    }
                }
            }

            // The same two checks apply here. If either fails, the default scope stays.
            if (o.Get("scope") is string scope && Enum.TryParse(scope, out EndScope e)
                && Enum.IsDefined(typeof(EndScope), e))
            {
                x.Scope = e;
            }

            if (o.Get("levels") is List<object> levels)
            {
                // Entries that are not strings are dropped, and duplicates are removed by exact
                // ordinal comparison.
                x.Levels = levels.OfType<string>().Distinct(StringComparer.Ordinal).ToList();
            }

            if (o.Get("worksets") is List<object> worksets)
            {
                x.Worksets = worksets.OfType<string>().Distinct(StringComparer.Ordinal).ToList();
            }

            if (o.Get("nearMiss") is bool near) { x.NearMiss = near; }

            // A tolerance is kept only when it parses and lies within the bounds below, inclusive.
            // For example, "0.5" is taken, while "0" and "250" leave the default.
            if (o.Get("toleranceFeet") is string tol
                && double.TryParse(tol, NumberStyles.Float, CultureInfo.InvariantCulture, out double feet)
                && feet >= 0.00390625 && feet <= 100.0)
            {
                x.ToleranceFeet = feet;
            }

            if (o.Get("includeDemolished") is bool demo) { x.IncludeDemolished = demo; }
            if (o.Get("includeSecondaryDesignOptions") is bool sec) { x.IncludeSecondaryDesignOptions = sec; }

            // A missing or non-string value keeps the empty default.
            s.LastExportFolder = o.Get("lastExportFolder") as string ?? s.LastExportFolder;
            return s;
        }

        /// <summary>
        /// The options as one line per choice, for the report and the audit log.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Describe(Func<double, string> formatLength = null)
        {
            // Lengths are formatted with ReportContext.FeetInches unless the caller passes its own
            // formatter, for example one in project units.
            Func<double, string> format = formatLength ?? ReportContext.FeetInches;
            OpenEndsOptions o = Options;

            List<string> domains = new List<string>();
            if (o.Duct) { domains.Add("Duct"); }
            if (o.Pipe) { domains.Add("Pipe"); }
            if (o.CableTrayConduit) { domains.Add("Cable tray and conduit"); }
            // With every domain off, the line reads "(none)". Fabrication is reported on its own
            // line below.
            yield return Pair("Domains", domains.Count == 0 ? "(none)" : string.Join(", ", domains));

            yield return Pair("Fabrication parts", OnOff(o.Fabrication));
            // Kinds are listed in enum order, the same order ToJson writes them. An empty set
            // gives an empty value.
            yield return Pair("Element kinds", string.Join(", ",
                o.Kinds.OrderBy(k => k).Select(OpenEndsEngine.Title)));
            // Any scope other than ActiveView and LevelsAndWorksets reads "Whole model". An empty
            // level or workset list reads "all". For example, levels L1 and L2 with no worksets
            // give "Levels: L1, L2; worksets: all".
            switch (o.Scope)
            {
                case EndScope.ActiveView:
                    yield return Pair("Scope", "Visible in this view");
                    break;
                case EndScope.LevelsAndWorksets:
                    yield return Pair("Scope", "Levels: "
                        + (o.Levels.Count == 0 ? "all" : string.Join(", ", o.Levels))
                        + "; worksets: "
                        + (o.Worksets.Count == 0 ? "all" : string.Join(", ", o.Worksets)));
                    break;
                default:
                    yield return Pair("Scope", "Whole model");
                    break;
            }
            // The tolerance is shown only when near miss is on.
            yield return Pair("Near miss", o.NearMiss
                ? "On, tolerance " + format(o.ToleranceFeet)
                : "Off");
            yield return Pair("Include demolished elements", OnOff(o.IncludeDemolished));
            yield return Pair("Include secondary design options", OnOff(o.IncludeSecondaryDesignOptions));
        }

        internal static string OnOff(bool b) => b ? "On" : "Off";

        private static KeyValuePair<string, string> Pair(string k, string v) => new KeyValuePair<string, string>(k, v);
    }
}
