using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Styles
{
    // Decides, from what the inventory holds, which types are wanted and which are not: matches a
    // file's standard by name and by properties, and proposes a standard type for every one that
    // isn't. Pure: no document, no UI.

    /// <summary>
    /// For each type in the inventory, and each standard type the model is missing, where each
    /// belongs and what it would become; no marks and no model change.
    /// </summary>
    public sealed class StyleAnalysis
    {
        public List<StyleAnalysisRow> Rows { get; } = new List<StyleAnalysisRow>();
        // Standard types the model has none of yet; the targets a matched type can become, so the
        // table is complete.
        public List<StandardType> MissingStandardTypes { get; } = new List<StandardType>();
        // Things that need stating: the standard's own notes and checks, the inventory's notes, and
        // standard types with identical properties.
        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// The first row for that type id, or null when the inventory has no such type.
        /// </summary>
        public StyleAnalysisRow Row(long typeId) =>
            Rows.FirstOrDefault(r => r.Type.Id == typeId);

        /// <summary>
        /// With no kind given, rows of every kind are counted.
        /// </summary>
        public int Count(StyleStatus s, StyleKind? kind = null) =>
            Rows.Count(r => r.Status == s && (kind == null || r.Type.Kind == kind.Value));

        /// <summary>The sentence the summary line shows.</summary>
        public string Summary()
        {
            // One kind's share of the summary, such as "1 text type (1 standard, 0 non-standard, 0
            // unused)": the plural "s" goes only where the count is not 1.
            string Part(StyleKind k, string what)
            {
                int n = Rows.Count(r => r.Type.Kind == k);
                return n + " " + what + (n == 1 ? "" : "s") + " (" + Count(StyleStatus.Standard, k) + " standard, " +
                    Count(StyleStatus.NonStandard, k) + " non-standard, " + Count(StyleStatus.Unused, k) + " unused)";
            }
            string s = Part(StyleKind.Text, "text type") + ", " + Part(StyleKind.Dimension, "dimension type");
            if (MissingStandardTypes.Count > 0)
                s += "; " + MissingStandardTypes.Count + " standard type" +
                     (MissingStandardTypes.Count == 1 ? " is" : "s are") + " missing from the model";
            return s + ".";
        }

        // Analyze merges three things carrying the same type: the inventory (what the model has),
        // the standard (the file), and the matcher (which proposes what a type would become).
        public static StyleAnalysis Analyze(StyleInventory inventory, StyleStandard standard)
        {
            if (inventory == null) throw new ArgumentNullException(nameof(inventory));
            if (standard == null) throw new ArgumentNullException(nameof(standard));
            var a = new StyleAnalysis();
            // An empty note means nothing to state, so it is added only when it has text.
            string disabled = standard.NotInStandardNote();
            if (disabled.Length > 0) a.Notes.Add(disabled);
            a.Notes.AddRange(inventory.Notes);
            a.Notes.AddRange(standard.Validate());
            // Two standard types with the same properties: a matching property set is not a
            // definitive match, and a match by properties picks the first by name.
            foreach (var dup in standard.Types.Where(t => standard.NotInStandard(t.FamilyKey).Count == 0)
                                              .GroupBy(t => StyleFingerprint.Of(t.FamilyKey, t.Kind, t.Properties))
                                              .Where(g => g.Count() > 1))
                a.Notes.Add(
                    "The standard types " + string.Join(" and ", dup.Select(t => "\"" + t.Name + "\"")) +
                    " have identical properties; matches by properties pick the first by name.");
            // Instances are grouped by type id once, so each type below looks up its own instead
            // of scanning them all.
            var used = inventory.Instances.GroupBy(i => i.TypeId).ToDictionary(g => g.Key, g => g.ToList());
            // Rows come by kind, then by the dimension style's place in the list, then by name
            // ignoring case.
            foreach (var t in inventory.Types.OrderBy(t => t.Kind).ThenBy(t => Order(t.DimensionStyle))
                                             .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            {
                // A type nobody uses gets an empty list, so its counts are zero and it can be
                // Unused.
                var instances = used.TryGetValue(t.Id, out var l) ? l : new List<StyleInstance>();
                var row = new StyleAnalysisRow { Type = t, Instances = instances.Count };
                // An instance with view id 0 counts as an instance but not toward the views.
                var viewIds = instances.Where(i => i.ViewId != 0).Select(i => i.ViewId).Distinct().ToList();
                row.Views = viewIds.Count;
                // Sheets are de-duplicated case-sensitively, then put in natural order.
                row.Sheets.AddRange(instances.SelectMany(i => i.Sheets).Distinct(StringComparer.Ordinal)
                                             .OrderBy(x => x, Marks.NaturalComparer.Instance));
                row.InLegends = instances.Count(i => i.ViewType == "Legend");
                row.InGroups = instances.Count(i => i.GroupName.Length > 0);
                row.WhereUsed = WhereUsed(row, instances, t);
                // A name match alone makes the type Standard; properties that drifted are listed
                // as differences, not a change of status.
                var kin = standard.Find(t.FamilyKey, t.Name);
                if (kin != null)
                {
                    row.Status = StyleStatus.Standard;
                    row.DiffersFromStandard.AddRange(
                        StyleFingerprint.Differences(t.Kind, kin.Properties, t.Properties, inventory.Metric));
                }
                else
                {
                    // Only a type with no instances and no other uses is Unused; any use at all
                    // makes it NonStandard.
                    row.Status = instances.Count == 0 && t.OtherUses.Count == 0
                        ? StyleStatus.Unused : StyleStatus.NonStandard;
                }
                // Every row gets a proposal; a standard type's proposal points at itself.
                row.Proposal = StyleMatcher.Propose(t, standard, inventory.Metric);
                a.Rows.Add(row);
            }
            // Standard types with blank names are skipped, and a model type counts only with the
            // same family key and the exact name ignoring case, so a "Copy" variant does not fill
            // the gap.
            foreach (var st in standard.Types.Where(s => s.Name.Trim().Length > 0))
                if (!inventory.Types.Any(t =>
                        t.FamilyKey == st.FamilyKey && string.Equals(t.Name, st.Name, StringComparison.OrdinalIgnoreCase)))
                    a.MissingStandardTypes.Add(st);
            return a;
        }

        // Dimension types in the order DimensionStyles lists them; any other style last.
        private static int Order(string dimensionStyle)
        {
            // The loop does not stop at a hit, so a style listed twice takes its last place.
            int i = -1;
            for (int k = 0; k < StyleText.DimensionStyles.Count; k++)
                if (StyleText.DimensionStyles[k] == dimensionStyle) i = k;
            // An unlisted style gets 99, after every listed one as long as the list is shorter
            // than that.
            return i >= 0 ? i : 99;
        }

        // The use counts differ in kind, so the phrase says which it is: views and the sheets
        // they are on, legends, groups and the type's other uses.
        private static string WhereUsed(StyleAnalysisRow row, List<StyleInstance> instances, StyleType t)
        {
            var parts = new List<string>();
            if (row.Views > 0)
            {
                // Distinct views that are on at least one sheet, while row.Sheets counts the
                // sheets themselves: "3 views (2 on sheets A1, A2)".
                int onSheets = instances.Where(i => i.Sheets.Count > 0 && i.ViewId != 0).Select(i => i.ViewId).Distinct().Count();
                var v = row.Views + " view" + (row.Views == 1 ? "" : "s");
                // At most six sheet numbers are written; with 8 sheets the last two read ", +2".
                if (row.Sheets.Count > 0)
                    v += " (" + onSheets + " on sheet" + (row.Sheets.Count == 1 ? " " : "s ") + string.Join(", ", row.Sheets.Take(6)) +
                         (row.Sheets.Count > 6 ? ", +" + (row.Sheets.Count - 6) : "") + ")";
                parts.Add(v);
            }
                // Distinct legend views, whereas InLegends counts instances: three notes in one
                // legend read "1 legend".
                var legends = instances.Where(i => i.ViewType == "Legend").Select(i => i.ViewId).Distinct().Count();
                if (legends > 0) parts.Add(legends + " legend" + (legends == 1 ? "" : "s"));
            // One entry per group name, in ordinal order, each with its own instance count.
            foreach (var g in instances.Where(i => i.GroupName.Length > 0).GroupBy(i => i.GroupName, StringComparer.Ordinal)
                                       .OrderBy(g => g.Key, StringComparer.Ordinal))
                parts.Add(g.Count() + " in group \"" + g.Key + "\"");
            string s = string.Join(", ", parts);
            // The "; " joins other uses to the phrase only when the phrase already holds
            // something.
            if (t.OtherUses.Count > 0) s += (s.Length > 0 ? "; " : "") + string.Join("; ", t.OtherUses);
            return s.Length > 0 ? s : "Not used";
        }
    }
}
