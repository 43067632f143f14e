using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RevitTools.Core.Styles
{
    // ----------------------------------------------- the computed plan

    public sealed class StylePlan
    {
        public List<StyleMappingRow> Mappings { get; } = new List<StyleMappingRow>();
        public List<StyleChangeRow> Changes { get; } = new List<StyleChangeRow>();
        public List<StyleViewRow> Views { get; } = new List<StyleViewRow>();
        public List<string> Notes { get; } = new List<string>();

        public int Count(StyleChangeStatus s) { return Changes.Count(c => c.Status == s); }
        public int ChangeCount { get { return Count(StyleChangeStatus.Change); } }

        public bool CanApply { get { return ChangeCount > 0; } }

        /// <summary>Mapped source types that end with no instances.</summary>
        public List<string> LeftUnused
        {
            get
            {
                // Changes > 0 leaves out mappings whose source had no instances. Those also
                // satisfy BecomesUnused, because 0 == 0.
                return Mappings.Where(m => m.BecomesUnused && m.Changes > 0)
                    .Select(m => m.FromName).ToList();
            }
        }

        public string Summary()
        {
            string N(int n) { return n.ToString("#,0", CultureInfo.InvariantCulture); }

            int text = Changes.Count(c => c.Status == StyleChangeStatus.Change && c.What == "Text note");
            // Any change whose What is not exactly "Text note" is counted as a dimension.
            int dims = Changes.Count(c => c.Status == StyleChangeStatus.Change && c.What != "Text note");
            int views = Changes.Where(c => c.Status == StyleChangeStatus.Change).Select(c => c.ViewId).Distinct().Count();
            string s = N(text) + " text note" + (text == 1 ? "" : "s") + " and " + N(dims) + " dimension" +
                (dims == 1 ? "" : "s") + " change type in " + N(views) + " view" + (views == 1 ? "" : "s") +
                " (" + Mappings.Count(m => m.Changes > 0) + " of " + Mappings.Count(m => m.TargetName.Length > 0) +
                " mappings)";
            int skipped = Count(StyleChangeStatus.Skipped);
            int refused = Count(StyleChangeStatus.Refused);
            if (skipped > 0) s += "; " + N(skipped) + " skipped";
            // A mapping with a problem shows the refused part even when it has no instances, for
            // example "; 0 refused".
            if (refused > 0 || Mappings.Any(m => m.Problem.Length > 0)) s += "; " + N(refused) + " refused";
            if (LeftUnused.Count > 0)
                s += "; " + LeftUnused.Count + " type" + (LeftUnused.Count == 1 ? " is" : "s are") +
                    " left with no instances (not deleted)";
            return s + ".";
        }

        public string ConfirmText()
        {
            string N(int p) { return p.ToString("#,0", CultureInfo.InvariantCulture); }

            var changed = Changes.Where(c => c.Status == StyleChangeStatus.Change).ToList();
            int text = changed.Count(c => c.What == "Text note"), dims = changed.Count - text;
            int views = changed.Select(c => c.ViewId).Distinct().Count();
            var parts = new List<string>
            {
                "Change the type of " + N(text) + " text note" + (text == 1 ? "" : "s") + " and " +
                N(dims) + " dimension" + (dims == 1 ? "" : "s") + " in " + N(views) + " view" +
                (views == 1 ? "" : "s") + "."
            };

            var skipped = Changes.Where(c => c.Status == StyleChangeStatus.Skipped).ToList();
            // Owner is non-empty only for owned-by-other skips, set in Plan. The ordinal sort
            // keeps the text, and so the confirmation, stable.
            foreach (var g in skipped.Where(c => c.Owner.Length > 0).GroupBy(c => c.Owner, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal))
                parts.Add("Skip " + N(g.Count()) + " owned by " + g.Key + ".");
            // This matches the "In group" reason text written in Plan. Rewording either side moves
            // those skips into the "other" count.
            int grouped = skipped.Count(c => c.Owner.Length == 0 && c.Reason.StartsWith("In group", StringComparison.Ordinal));
            if (grouped > 0) parts.Add("Skip " + N(grouped) + " in groups.");
            int other = skipped.Count(c => c.Owner.Length == 0 && !c.Reason.StartsWith("In group", StringComparison.Ordinal));
            if (other > 0) parts.Add("Skip " + N(other) + " (see the preview for why).");
            int refusedN = Count(StyleChangeStatus.Refused);
            if (refusedN > 0) parts.Add("Refuse " + N(refusedN) + ".");

            int left = LeftUnused.Count;
            parts.Add("No type is deleted, renamed or edited" +
                (left > 0 ? ": " + left + " type" + (left == 1 ? " is" : "s are") +
                    " left with no instances (remove them later with Revit's Purge Unused if you want)." : "."));
            parts.Add("Continue?");
            return string.Join(" ", parts);
        }

        /// <summary>
        /// A fingerprint of the whole plan: chosen mappings and the exact list of changes and
        /// skips. Apply re-checks it so a plan previewed one way is never applied another.
        /// </summary>
        public string Fingerprint()
        {
            // Order, status, owner and reason all feed the hash. A re-plan where only ownership or
            // a reason's wording changed therefore gives a different fingerprint. Plan's fixed
            // ordering keeps an unchanged plan's fingerprint the same.
            var sb = new StringBuilder();
            foreach (var m in Mappings)
                sb.Append(m.FromTypeId).Append('>').Append(m.TargetName).Append('#')
                    .Append(m.TargetTypeId).Append('|').Append(m.Problem).Append('\n');
            foreach (var c in Changes)
                sb.Append(c.InstanceId).Append('|').Append(c.FromTypeId).Append('>').Append(c.ToTypeId)
                    .Append('|').Append(c.Status).Append('|').Append(c.Owner).Append('|').Append(c.Reason).Append('\n');
            return StylePlanner.Hash(sb.ToString());
        }
    }

    public static class StylePlanner
    {
        /// <summary>The automatic mapping for every used source type, so the dialog opens on a full plan.</summary>
        public static Dictionary<long, MappingChoice> DefaultChoices(StyleAnalysis analysis)
        {
            var choices = new Dictionary<long, MappingChoice>();
            // Unused types get no choice. TargetName is null when the proposal has no target, and
            // Plan reads that as "no change".
            foreach (var r in analysis.Rows.Where(r => r.Status != StyleStatus.Unused))
                choices[r.Type.Id] = new MappingChoice
                {
                    FromTypeId = r.Type.Id,
                    TargetName = r.Proposal.Target?.Name,
                    Rule = r.Proposal.Rule,
                };
            return choices;
        }

        /// <summary>
        /// Builds the full plan: every chosen mapping with its problem, every instance with the
        /// decision already taken, and the per-view rollup. Pure over the snapshot; `revitCheck`
        /// (apply-time only) may refuse an instance the snapshot deems fine.
        /// </summary>
        public static StylePlan Plan(StyleInventory inventory, StyleStandard standard,
            IEnumerable<MappingChoice> choices, Func<StyleInstance, long, string> revitCheck = null)
        {
            if (inventory == null) throw new ArgumentNullException("inventory");
            if (standard == null) throw new ArgumentNullException("standard");

            var plan = new StylePlan();
            // Instances are sorted by id so the change list, and with it the fingerprint, comes
            // out in the same order every time.
            var byType = inventory.Instances.GroupBy(i => i.TypeId)
                .ToDictionary(g => g.Key, g => g.OrderBy(i => i.Id).ToList());
            // Type ids must be unique: ToDictionary throws on a repeat.
            var types = inventory.Types.ToDictionary(t => t.Id);

            // Choices naming a type not in the inventory are dropped. The rest are ordered by
            // kind, then by name ignoring case.
            var orderedChoices = (choices ?? Enumerable.Empty<MappingChoice>())
                .Where(c => types.ContainsKey(c.FromTypeId))
                .OrderBy(c => types[c.FromTypeId].Kind).ThenBy(c => types[c.FromTypeId].Name,
                    StringComparer.OrdinalIgnoreCase);

            foreach (var choice in orderedChoices)
            {
                var from = types[choice.FromTypeId];
                // A type with no instances still gets a mapping row, with zero counts.
                var instances = byType.TryGetValue(from.Id, out var i) ? i : new List<StyleInstance>();
                var row = new StyleMappingRow
                {
                    FromTypeId = from.Id, FromName = from.Name, KindText = from.KindText,
                    Rule = choice.Rule, Instances = instances.Count,
                    TargetName = (choice.TargetName ?? string.Empty).Trim(),
                };
                if (from.OtherUses.Count > 0) row.StillUsedBy = string.Join("; ", from.OtherUses);

                // A standard type with no target is left out entirely. With a target it gets a
                // problem, and every one of its instances is refused.
                if (standard.Find(from.FamilyKey, from.Name) != null)
                {
                    // A standard type is a destination, never a source: it can only arrive by
                    // being named as another type's target below.
                    if (row.TargetName.Length == 0) continue;
                    row.Problem = "\"" + from.Name + "\" is a standard type; standard types are never mapped.";
                }
                else if (row.TargetName.Length == 0)
                {
                    // This row counts toward neither side of Summary's "X of Y mappings".
                    plan.Mappings.Add(row);
                    continue;  // no target chosen: nothing changes
                }

                StyleType destination = null;
                if (row.Problem.Length == 0)
                {
                    var std = standard.Find(from.FamilyKey, row.TargetName);
                    if (std == null)
                    {
                        // This searches every standard type, any kind, ignoring case, only to
                        // explain the failure. A name found under another kind gives the "maps
                        // only to" message.
                        var elsewhere = standard.Types.FirstOrDefault(t =>
                            string.Equals(t.Name, row.TargetName, StringComparison.OrdinalIgnoreCase));
                        row.Problem = elsewhere != null
                            ? "\"" + row.TargetName + "\" is a " + StyleText.KindTitle(elsewhere.Kind, elsewhere.DimensionStyle).ToLowerInvariant() +
                                " type: a " + from.KindText.ToLowerInvariant() + " type maps only to a " + from.KindText.ToLowerInvariant() + " type."
                            : "\"" + row.TargetName + "\" is not a standard type.";
                    }
                    else
                    {
                        // The destination must already be in the model, with the same family key
                        // and a name matching the standard type's name ignoring case.
                        destination = inventory.Types.FirstOrDefault(t =>
                            t.FamilyKey == from.FamilyKey &&
                            string.Equals(t.Name, std.Name, StringComparison.OrdinalIgnoreCase));
                        if (destination == null)
                            row.Problem = "The standard type \"" + std.Name + "\" is not in this model: use Copy standard types in first.";
                        else if (destination.Id == from.Id)
                            row.Problem = "A type cannot map to itself.";
                        else
                            row.TargetTypeId = destination.Id;
                    }
                }

                // Precedence is mapping problem, then ownership, then group, then the Revit check,
                // then change. A mapping with a problem refuses even instances owned by others.
                foreach (var inst in instances)
                {
                    var change = new StyleChangeRow
                    {
                        InstanceId = inst.Id, What = inst.What,
                        FromTypeId = from.Id, FromName = from.Name,
                        ToTypeId = destination?.Id, ToName = destination?.Name ?? row.TargetName,
                        ViewId = inst.ViewId, ViewName = inst.ViewName,
                        ViewKind = StyleText.ViewKind(inst.ViewType), Sheets = inst.SheetsText,
                    };
                    if (row.Problem.Length > 0)
                    {
                        change.Status = StyleChangeStatus.Refused;
                        change.Reason = row.Problem;
                    }
                    else if (inst.Decision != RevitTools.Core.Editing.EditDecision.Edit)
                    {
                        change.Status = StyleChangeStatus.Skipped;
                        change.Reason = RevitTools.Core.Editing.OwnershipRules.Reason(inst.Decision, inst.Owner);
                        if (inst.Decision == RevitTools.Core.Editing.EditDecision.SkipOwnedByOther)
                            change.Owner = inst.Owner.Length > 0 ? inst.Owner : "another user";
                    }
                    else if (inst.GroupName.Length > 0)
                    {
                        change.Status = StyleChangeStatus.Skipped;
                        change.Reason = "In group \"" + inst.GroupName + "\": edit the group";
                    }
                    else
                    {
                        // destination is set here: an empty Problem with a target means it
                        // resolved to a model type other than the source.
                        var refused = revitCheck != null ? revitCheck(inst, destination.Id) : null;
                        if (!string.IsNullOrEmpty(refused))
                        {
                            change.Status = StyleChangeStatus.Refused;
                            change.Reason = refused;
                        }
                        else
                        {
                            change.Status = StyleChangeStatus.Change;
                            // A locked dimension still changes. The reason text only notes it.
                            if (inst.Locked)
                                change.Reason = "Locked dimension: the type changes, the constraint stays";
                        }
                    }
                    plan.Changes.Add(change);
                }
                // The counts are taken over the whole plan by source type id, after this type's
                // changes are added.
                row.Changes = plan.Changes.Count(c => c.FromTypeId == from.Id && c.Status == StyleChangeStatus.Change);
                row.Skipped = plan.Changes.Count(c => c.FromTypeId == from.Id && c.Status == StyleChangeStatus.Skipped);
                row.Refused = plan.Changes.Count(c => c.FromTypeId == from.Id && c.Status == StyleChangeStatus.Refused);
                row.Views = plan.Changes.Where(c => c.FromTypeId == from.Id && c.Status == StyleChangeStatus.Change)
                    .Select(c => c.ViewId).Distinct().Count();
                // BecomesUnused needs every instance to change and no other uses. A type with no
                // instances meets this with 0 == 0.
                row.BecomesUnused = row.Problem.Length == 0 && row.Changes == row.Instances && from.OtherUses.Count == 0;
                // Every instance moved, yet other uses keep the type alive, so it is worth a note.
                if (row.Problem.Length == 0 && row.Changes == row.Instances && row.Changes > 0 && from.OtherUses.Count > 0)
                    plan.Notes.Add("\"" + from.Name + "\" keeps being used by " + row.StillUsedBy +
                        " (never changed by this tool), so Purge Unused will not remove it.");
                plan.Mappings.Add(row);
            }

            // Views are keyed by id, so two views with the same name stay separate rows. Name,
            // kind and sheets come from the view's first change.
            foreach (var g in plan.Changes.GroupBy(c => c.ViewId)
                .OrderBy(g => g.First().ViewName, StringComparer.OrdinalIgnoreCase))
            {
                var first = g.First();
                plan.Views.Add(new StyleViewRow
                {
                    ViewId = g.Key, ViewName = first.ViewName, ViewKind = first.ViewKind, Sheets = first.Sheets,
                    Changes = g.Count(c => c.Status == StyleChangeStatus.Change),
                    Skipped = g.Count(c => c.Status == StyleChangeStatus.Skipped),
                    Refused = g.Count(c => c.Status == StyleChangeStatus.Refused),
                });
            }
            return plan;
        }

        internal static string Hash(string text)
        {
            // This takes the first 12 bytes of SHA-256 as 24 lower-case hex characters. Any change
            // in the text changes the result.
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text))
                    .Take(12).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }
    }

    // ----------------------------------------------------------- copy in

    /// <summary>One row of "Copy standard types in".</summary>
    public sealed class CopyInRow
    {
        public string Name { get; set; } = string.Empty;
        public string KindText { get; set; } = string.Empty;
        public CopyInAction Action { get; set; }
        public string Reason { get; set; } = string.Empty;
        public long? SourceTypeId { get; set; }
        public long? ExistingTypeId { get; set; }
        public string ActionText
        {
            get
            {
                switch (Action)
                {
                    case CopyInAction.Copy: return "Copy in";
                    // Every action other than Copy and SkipExists reads as "Not in the source".
                    case CopyInAction.SkipExists: return "Skipped: name exists";
                    default: return "Not in the source";
                }
            }
        }
    }

    public sealed class CopyInPlan
    {
        public string Source { get; set; } = string.Empty;
        public List<CopyInRow> Rows { get; } = new List<CopyInRow>();

        public int CopyCount { get { return Rows.Count(r => r.Action == CopyInAction.Copy); } }

        public string ConfirmText()
        {
            int skip = Rows.Count(r => r.Action == CopyInAction.SkipExists);
            int missing = Rows.Count(r => r.Action == CopyInAction.NotInSource);
            string t = "Copy " + CopyCount + " standard type" + (CopyCount == 1 ? "" : "s") + " in from \"" + Source +
                "\" (new types only; types they use, such as arrowheads, come along when missing).";
            if (skip > 0) t += " Skip " + skip + ": a type of that name exists here and is kept exactly as it is.";
            if (missing > 0) t += " " + missing + " not found in \"" + Source + "\".";
            return t + " Continue?";
        }

        public string Fingerprint()
        {
            // The source title and every row's kind, name, action and ids feed the hash, in row
            // order.
            return StylePlanner.Hash(Source + "\n" + string.Join("\n", Rows.Select(r =>
                r.KindText + "|" + r.Name + "|" + r.Action + "|" + r.SourceTypeId + "|" + r.ExistingTypeId)));
        }
    }

    public static class CopyInPlanner
    {
        /// <summary>
        /// Plans the copy: only *new* library types here, with the source's type if it has
        /// one. A name that already exists (any exact name, any source) is skipped and its
        /// existing type kept unchanged; nothing is ever overwritten.
        /// </summary>
        public static CopyInPlan Plan(StyleStandard standard, StyleInventory target, StyleInventory source,
            string sourceTitle, ICollection<string> only = null)
        {
            var plan = new CopyInPlan { Source = sourceTitle ?? string.Empty };
            // Standard types with blank names are never planned. Rows are ordered by kind,
            // dimension style, then name ignoring case.
            foreach (var s in standard.Types.Where(t => t.Name.Trim().Length > 0)
                .OrderBy(t => t.Kind).ThenBy(t => t.DimensionStyle, StringComparer.Ordinal)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The only list is matched through Key, so case and surrounding spaces in names do
                // not matter.
                if (only != null && !only.Contains(Key(s.FamilyKey, s.Name))) continue;
                var row = new CopyInRow { Name = s.Name, KindText = StyleText.KindTitle(s.Kind, s.DimensionStyle) };
                // Names are compared ignoring case, so a model type differing only in case counts
                // as existing and is kept.
                var existing = target.Types.FirstOrDefault(t =>
                    t.FamilyKey == s.FamilyKey && string.Equals(t.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                var source2 = source.Types.FirstOrDefault(t =>
                    t.FamilyKey == s.FamilyKey && string.Equals(t.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                row.SourceTypeId = source2?.Id;
                if (existing != null)
                {
                    row.Action = CopyInAction.SkipExists;
                    row.ExistingTypeId = existing.Id;
                    // This compares the source with the model's existing type. "standard" in the
                    // wording is replaced with "source" for that reason.
                    var diffs = source2 == null ? new List<string>()
                        : StyleFingerprint.Differences(s.Kind, source2.Properties, existing.Properties, target.Metric);
                    row.Reason = "A type named \"" + existing.Name + "\" exists in this model: kept as it is, never overwritten" +
                        (diffs.Count > 0 ? " (it differs from \"" + plan.Source + "\": " + string.Join(", ", diffs).Replace("standard", "source") + ")" : "") + ".";
                    // An existing type the source lacks is listed only when the caller asked for
                    // it by name.
                    if (source2 == null && only == null) continue;
                }
                else if (source2 == null)
                {
                    row.Action = CopyInAction.NotInSource;
                    row.Reason = "\"" + plan.Source + "\" has no " + row.KindText.ToLowerInvariant() + " type named \"" + s.Name + "\".";
                }
                else
                {
                    row.Action = CopyInAction.Copy;
                    var diffs = StyleFingerprint.Differences(s.Kind, s.Properties, source2.Properties, source.Metric);
                    row.Reason = diffs.Count == 0
                        ? "Matches the standard."
                        : "Copied as \"" + plan.Source + "\" has it; it differs from the standard file: " + string.Join(", ", diffs) + ".";
                }
                plan.Rows.Add(row);
            }
            return plan;
        }

        /// <summary>
        /// Example: ("F", " Arial ") gives "F|ARIAL".
        /// </summary>
        public static string Key(string familyKey, string name) { return familyKey + "|" + (name ?? string.Empty).Trim().ToUpperInvariant(); }
    }

    /// <summary>The result of applying a plan.</summary>
    public sealed class StyleApplyOutcome
    {
        public bool Applied { get; set; }
        public List<string> Messages { get; } = new List<string>();
        public List<string> NowUnused { get; } = new List<string>();
        public List<string> Created { get; } = new List<string>();
        public int Verified { get; set; }
        public int TypesBefore { get; set; }
        public int TypesAfter { get; set; }
    }
}
