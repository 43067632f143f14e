/*
 * Compares each duct's velocity and friction, as Revit reports them, against two limits the user
 * sets. Run sets aside ducts with no usable data and counts how many exceed each limit. It keeps
 * only the flagged ducts as rows and sorts them. Summary, Notes and TableText format that result
 * for the panel, the clipboard and the export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RevitTools.Core.Marks;

namespace RevitTools.Core.DuctCheck
{
    public static class DuctCheckEngine
    {
        public const string QuickCheckNotice =
            "Quick check only. Duct sizing must still be run for design. " +
            "Check every number, and the limits behind it, before you rely on it.";

        public const string ToolName = "Duct Velocity and Friction";
        public const string NoSystem = "No system";

        public static DuctResult Run(DuctInput input, DuctLimits limits)
        {
            // DuctCount counts every item read. Checked plus Skipped always adds up to it.
            var result = new DuctResult { ScopeText = input.ScopeText, Limits = limits, DuctCount = input.Items.Count };

            foreach (var item in input.Items)
            {
                // A missing or zero value is skipped: Revit holds nothing real to check there.
                if (!(item.Cfm > 0) || item.VelocityFpm == null || item.FrictionInWg == null)
                {
                    // A null or NaN airflow also fails the > 0 test, so such a duct is skipped as
                    // well.
                    result.Skipped++;
                    result.SkippedItems.Add(item);
                    continue;
                }

                result.Checked++;
                // Both comparisons are strict. At a limit of 1500, a duct at exactly 1500 FPM is
                // not flagged, while one at 1500.4 is.
                var fast = item.VelocityFpm.Value > limits.MaxVelocityFpm;
                var high = item.FrictionInWg.Value > limits.MaxFrictionInWg;
                if (fast) result.OverVelocity++;
                if (high) result.OverFriction++;
                // A duct is added as a row only when it breaks at least one limit. Checked ducts
                // within both limits appear only in the counts.
                if (fast || high)
                    result.Rows.Add(new DuctRow { Item = item, OverVelocity = fast, OverFriction = high });
            }

            // Ducts with a blank system go last, and the rest follow NaturalComparer on the system
            // name. Within a system the fastest duct comes first, and Id breaks any tie so the
            // order stays the same from run to run.
            var ordered = result.Rows
                .OrderBy(r => string.IsNullOrWhiteSpace(r.Item.System) ? 1 : 0)
                .ThenBy(r => r.Item.System, new NaturalComparer())
                .ThenByDescending(r => r.Item.VelocityFpm)
                .ThenBy(r => r.Item.Id)
                .ToList();
            // Rows has no setter, so the sorted copy is written back into the same list.
            result.Rows.Clear();
            result.Rows.AddRange(ordered);

            return result;
        }

        /// <summary>What a flagged duct is over: velocity, friction, or both.</summary>
        public static string Over(DuctRow row)
        {
            if (row.OverVelocity && row.OverFriction) return "Velocity and friction";
            // Run never adds a row without a flag, so reaching this line with no velocity flag
            // means friction only.
            return row.OverVelocity ? "Velocity" : "Friction";
        }

        /// <summary>The system on a duct, or the words "No system" (Revit's own empty name).</summary>
        public static string SystemText(DuctItem item) =>
            string.IsNullOrWhiteSpace(item.System) ? NoSystem : item.System.Trim();

        /// <summary>
        /// Null shows as "-". A value is rounded half away from zero and grouped by the current
        /// culture.
        /// </summary>
        public static string FpmText(double? fpm) =>
            fpm == null ? "-" : Math.Round(fpm.Value, MidpointRounding.AwayFromZero).ToString("#,0", CultureInfo.CurrentCulture);

        public static string FrictionText(double? friction) =>
            friction == null ? "-" : friction.Value.ToString("0.000", CultureInfo.CurrentCulture);

        /// <summary>
        /// The velocity limit is shown rounded, like any FPM value. The friction limit shows up to
        /// three decimals with trailing zeros dropped, so 0.1 reads "0.1".
        /// </summary>
        public static string Summary(DuctResult r) =>
            r.ScopeText + ": " + r.DuctCount.ToString("#,0", CultureInfo.CurrentCulture)
            + (r.DuctCount == 1 ? " duct" : " ducts") + " read, " + r.Checked.ToString("#,0", CultureInfo.CurrentCulture)
            + " checked. " + r.OverVelocity.ToString("#,0", CultureInfo.CurrentCulture) + " over "
            + FpmText(r.Limits.MaxVelocityFpm) + " FPM, " + r.OverFriction.ToString("#,0", CultureInfo.CurrentCulture)
            + " over " + r.Limits.MaxFrictionInWg.ToString("0.###", CultureInfo.CurrentCulture) + " in. w.c. per 100 ft.";

        /// <summary>Notes for an unresolved state, paired with the live result panel and the export.</summary>
        public static List<string> Notes(DuctResult r)
        {
            var notes = new List<string>();
            if (r.Skipped > 0)
            {
                // Name the first few it skipped (system + size + id), so they are easy to find in the
                // model.
                var sample = r.SkippedItems.Take(5)
                    .Select(d => SystemText(d) + (string.IsNullOrWhiteSpace(d.Size) ? string.Empty : " " + d.Size.Trim()) + " (id "
                                 + d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")")
                    .ToList();
                // With 8 skipped ducts, five are named and " and 3 more" follows.
                var list = sample.Count == 0 ? string.Empty
                    : " They are " + string.Join(", ", sample)
                      + (r.SkippedItems.Count > sample.Count ? " and " + (r.SkippedItems.Count - sample.Count).ToString("#,0", CultureInfo.CurrentCulture) + " more" : string.Empty) + ".";
                notes.Add(r.Skipped.ToString("#,0", CultureInfo.CurrentCulture) + (r.Skipped == 1 ? " duct was" : " ducts were")
                          + " not checked: Revit holds no airflow, velocity or friction for " + (r.Skipped == 1 ? "it" : "them")
                          + " (usually a duct on no system, or one with no airflow yet)." + list);
            }
            return notes;
        }

        /// <summary>Tab separated text for the clipboard and the export file.</summary>
        public static string TableText(DuctResult r)
        {
            var sb = new StringBuilder();
            // Only flagged rows are written. Numbers use the invariant culture, and friction
            // always has three decimals, so 0.1 is written as 0.100.
            sb.Append("System\tSize\tCFM\tFPM\tFriction (in. w.c. per 100 ft)\tOver\n");
            foreach (var row in r.Rows)
            {
                var item = row.Item;
                sb.Append(Clean(SystemText(item))).Append('\t')
                  .Append(Clean(item.Size)).Append('\t')
                  .Append(item.Cfm == null ? string.Empty : Math.Round(item.Cfm.Value, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(item.VelocityFpm == null ? string.Empty : Math.Round(item.VelocityFpm.Value, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(item.FrictionInWg == null ? string.Empty : item.FrictionInWg.Value.ToString("0.000", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(Over(row))
                  .Append('\n');
            }
            // The notice closes the export after the last row.
            sb.Append(QuickCheckNotice).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// A null value becomes empty. Tabs and line breaks become spaces so a value cannot break
        /// the table.
        /// </summary>
        private static string Clean(string text) => (text ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }
}
