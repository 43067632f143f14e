/*
 * Counts air terminals by the kind of air they carry and by system, using only the names,
 * classification and airflow that Revit reports for each one. Run sorts every item into an air
 * kind with KindOf. It adds the item to one of the four fixed totals or to Other, and groups it
 * into a row keyed by system name and kind. Summary, Notes and TableText only read the finished
 * DiffuserResult, and they share its counts of terminals with no airflow and terminals on no
 * system.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Diffusers
{
    public static class DiffuserEngine
    {
        public const string QuickCheckNotice =
            "Quick check only. Air balance must still be run for design. " +
            "Check every number, and the airflows behind it, before you rely on it.";

        public const string NoSystem = "No system";
        public const string ToolName = "Diffuser Count";

        /// <summary>
        /// This is the wording used in notes and in the total lines. Any kind not listed here reads
        /// as "Other".
        /// </summary>
        public static string Label(AirKind kind)
        {
            switch (kind)
            {
                case AirKind.Supply: return "Supply";
                case AirKind.Return: return "Return";
                case AirKind.Outside: return "Outside air";
                case AirKind.Exhaust: return "Exhaust";
                default: return "Other";
            }
        }

        /// <summary>
        /// These are the short codes used in the Air column of the exported table.
        /// </summary>
        public static string Code(AirKind kind)
        {
            switch (kind)
            {
                case AirKind.Supply: return "SA";
                case AirKind.Return: return "RA";
                case AirKind.Outside: return "OA";
                case AirKind.Exhaust: return "EA";
                default: return "Other";
            }
        }

        /// <summary>Which air a terminal carries: outside air by its system's name or abbreviation, otherwise
        /// by the classification Revit gives it.</summary>
        public static AirKind KindOf(DiffuserItem item)
        {
            // The outside air test comes before the classification, so an outside air system wins
            // even when Revit classifies its terminals as supply.
            if (SaysOutsideAir(item.SystemName) || SaysOutsideAir(item.SystemAbbreviation)) return AirKind.Outside;
            var text = item.Classification ?? string.Empty;
            // The tests are substring matches run in this order. A classification that holds both
            // "Supply" and "Return" is therefore taken as Supply.
            if (text.IndexOf("Supply", StringComparison.OrdinalIgnoreCase) >= 0) return AirKind.Supply;
            if (text.IndexOf("Return", StringComparison.OrdinalIgnoreCase) >= 0) return AirKind.Return;
            if (text.IndexOf("Exhaust", StringComparison.OrdinalIgnoreCase) >= 0) return AirKind.Exhaust;
            return AirKind.Other;
        }

        /// <summary>Whether a system name is the air taken in from outside. OA and OSA are the two ways an
        /// abbreviation is written. Kept to whole words: a name that merely contains "oa" is something else.</summary>
        public static bool SaysOutsideAir(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var value = text.Trim();
            if (value.IndexOf("outside air", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("outdoor air", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // An abbreviation like "OA" or "OSA", written before a space or a dash or by itself.
            var letters = new StringBuilder();
            // Only the leading run of letters is collected. "OA-1" and "OSA 2" give OA and OSA and
            // match, while "OAK" gives OAK and does not.
            foreach (var c in value)
            {
                if (!char.IsLetter(c)) break;
                letters.Append(c);
            }
            var prefix = letters.ToString();
            return string.Equals(prefix, "OA", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefix, "OSA", StringComparison.OrdinalIgnoreCase);
        }

        public static DiffuserResult Run(DiffuserInput input)
        {
            // The four named totals are created before the loop, so Total always finds one for
            // them. Other is kept in its own field.
            var result = new DiffuserResult { ScopeText = input.ScopeText, TerminalCount = input.Items.Count };
            foreach (var kind in new[] { AirKind.Supply, AirKind.Return, AirKind.Outside, AirKind.Exhaust })
                result.Totals.Add(new AirTotal { Kind = kind });

            // The key joins the trimmed name and the kind, so one system name with two air kinds
            // yields two rows. The dictionary compares names case-sensitively.
            var systems = new Dictionary<(string, AirKind), SystemRow>();
            foreach (var item in input.Items)
            {
                var kind = KindOf(item);
                var system = (item.SystemName ?? string.Empty).Trim();
                // Blank or whitespace names go into one shared "No system" row per air kind, and
                // the NoSystem count grows for each such terminal.
                if (system.Length == 0) { system = NoSystem; result.NoSystem++; }

                var total = result.Total(kind);
                total.Terminals++;
                // Negative values are treated like missing ones. With the values 200, null and -5,
                // the total CFM is 200 and two terminals are counted without flow.
                var cfm = item.Cfm.HasValue && item.Cfm.Value > 0 ? item.Cfm.Value : 0;
                // A missing or zero value is counted, not added as if it were air. "Blank" is not "zero".
                if (item.Cfm.HasValue && item.Cfm.Value > 0) total.Cfm += item.Cfm.Value;
                else result.WithoutFlow++;

                SystemRow row;
                if (!systems.TryGetValue((system, kind), out row))
                    systems[(system, kind)] = row = new SystemRow { System = system, Kind = kind };
                row.Terminals++;
                row.Cfm += cfm;
                if (!(item.Cfm.HasValue && item.Cfm.Value > 0)) row.WithoutFlow++;
                row.ElementIds.Add(item.Id);
            }

            var order = new[] { AirKind.Supply, AirKind.Return, AirKind.Outside, AirKind.Exhaust, AirKind.Other };
            // Rows are ordered by kind in the sequence above. Within a kind, the "No system" row
            // goes last and the rest follow NaturalComparer on the system name.
            result.Systems.AddRange(systems.Values
                .OrderBy(r => Array.IndexOf(order, r.Kind))
                .ThenBy(r => r.System == NoSystem ? 1 : 0)
                .ThenBy(r => r.System, new NaturalComparer()));
            return result;
        }

        /// <summary>The system's name, or the words "No system".</summary>
        public static string SystemText(string system) =>
            string.IsNullOrWhiteSpace(system) ? NoSystem : system.Trim();

        /// <summary>The note on a system's line: how many of its terminals hold no airflow.</summary>
        public static string SystemNote(SystemRow row) =>
            row.WithoutFlow > 0
                ? row.WithoutFlow + (row.WithoutFlow == 1 ? " has no airflow value" : " have no airflow value")
                : string.Empty;

        /// <summary>
        /// Halves round away from zero, so 1234.5 becomes 1235. Digit grouping follows the current
        /// culture, for example "1,235".
        /// </summary>
        public static string CfmText(double cfm) => Math.Round(cfm, MidpointRounding.AwayFromZero).ToString("#,0", CultureInfo.CurrentCulture);

        /// <summary>
        /// Only rows are counted here, so a system name that carries two air kinds counts once for
        /// each kind.
        /// </summary>
        public static string Summary(DiffuserResult r) =>
            r.ScopeText + ": " + r.TerminalCount.ToString("#,0", CultureInfo.CurrentCulture)
            + (r.TerminalCount == 1 ? " air terminal" : " air terminals") + " on "
            + r.Systems.Count(s => s.System != NoSystem).ToString(CultureInfo.CurrentCulture)
            + (r.Systems.Count(s => s.System != NoSystem) == 1 ? " system." : " systems.");

        /// <summary>Notes for an unresolved state, paired with the live result panel, the report and the
        /// export.</summary>
        public static List<string> Notes(DiffuserResult r)
        {
            var notes = new List<string>();
            // One sentence covers every terminal that Run counted with a missing or non-positive
            // airflow.
            if (r.WithoutFlow > 0)
            {
                notes.Add(r.WithoutFlow.ToString("#,0", CultureInfo.CurrentCulture)
                          + (r.WithoutFlow == 1 ? " terminal has" : " terminals have")
                          + " no airflow value in the model. " + (r.WithoutFlow == 1 ? "It is" : "They are")
                          + " counted as " + (r.WithoutFlow == 1 ? "a terminal and adds" : "terminals and add")
                          + " no CFM.");
            }
            if (r.NoSystem > 0)
            {
                // This finds the air kinds that the terminals without a system were sorted into,
                // with how many terminals each kind holds.
                var kinds = r.Systems.Where(x => x.System == NoSystem).GroupBy(x => x.Kind)
                    .Select(g => new { Kind = g.Key, Count = g.Sum(x => x.Terminals) })
                    .Where(g => g.Count > 0).ToList();
                // Say which air it was counted as, so whoever receives the report can check it still agrees
                // with the drawing. The tool never attaches terminals to a system of its own.
                var kindText = kinds.Count == 1 ? Label(kinds[0].Kind)
                    : string.Join(" and ", kinds.Select(g => Label(g.Kind) + " (" + g.Count.ToString("#,0", CultureInfo.CurrentCulture) + ")"));
                // With one kind only its label is used, for example "Return". With several, each
                // label carries its count, for example "Supply (3) and Return (1)".
                bool single = r.NoSystem == 1;
                notes.Add(r.NoSystem.ToString("#,0", CultureInfo.CurrentCulture)
                          + (single ? " terminal is" : " terminals are") + " on no system. "
                          + (single ? "It is" : "They are") + " listed under \"No system\""
                          + (kinds.Count > 0 ? ", counted by the air kind " + (single ? "its" : "their") + " family's connector is set to " + kindText + "." : "."));
            }
            // Other holds every terminal whose kind fell through KindOf, whether or not it is on a
            // system.
            if (r.Other.Terminals > 0)
            {
                notes.Add(r.Other.Terminals.ToString("#,0", CultureInfo.CurrentCulture)
                          + (r.Other.Terminals == 1 ? " terminal is" : " terminals are") + " on other air or no system,"
                          + " so they are in none of the four totals.");
            }
            return notes;
        }

        /// <summary>Tab separated text for the clipboard and the export file.</summary>
        public static string TableText(DiffuserResult r)
        {
            var sb = new StringBuilder();
            // The header and every line end in a bare \n, and numbers use the invariant culture
            // with no grouping, so the text parses the same on any machine.
            sb.Append("System\tAir\tTerminals\tCFM\n");
            foreach (var s in r.Systems)
                sb.Append(Clean(s.System)).Append('\t').Append(Code(s.Kind)).Append('\t')
                  .Append(s.Terminals.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(Math.Round(s.Cfm, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)).Append('\n');
            // The four named totals are always written, even at zero. The Other total is written
            // only when it holds terminals. A label is lowercased, for example "Total outside
            // air".
            foreach (var t in r.Totals.Concat(new[] { r.Other }).Where(t => t.Terminals > 0 || t.Kind != AirKind.Other))
                sb.Append("Total ").Append(Label(t.Kind).ToLowerInvariant()).Append('\t').Append(Code(t.Kind)).Append('\t')
                  .Append(t.Terminals.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(Math.Round(t.Cfm, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)).Append('\n');
            // The notice ends every export, after the totals.
            sb.Append(QuickCheckNotice).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Tabs and line breaks inside a name would split a row or a column, so each one becomes a
        /// space.
        /// </summary>
        private static string Clean(string text) => text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }
}
