using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitTools.Core.Editing
{
    /// <summary>One proposed change to one element, with the values involved
    /// and why it cannot be made.</summary>
    public sealed class PlannedChange
    {
        /// <summary>
        /// The strings default to empty so ConfirmText can read Owner.Length. A null Owner would
        /// throw there.
        /// </summary>
        public long ElementId { get; set; }
        public string Target { get; set; } = string.Empty;
        public string OldValue { get; set; } = string.Empty;
        public string NewValue { get; set; } = string.Empty;
        public PlanStatus Status { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string Owner { get; set; } = string.Empty;
    }

    /// <summary>A whole run, fixed: what it would do, not what the document holds
    /// now. It records the settings and document version it was drawn from, so a
    /// plan that settings or the document have overtaken can be told apart.</summary>
    public sealed class EditPlan
    {
        public EditPlan(string settingsFingerprint, long documentVersion)
        {
            // A null fingerprint is kept as empty, so IsCurrent with null never matches it.
            SettingsFingerprint = settingsFingerprint ?? string.Empty;
            DocumentVersion = documentVersion;
        }

        public string SettingsFingerprint { get; }
        public long DocumentVersion { get; }

        public List<PlannedChange> Changes { get; } = new List<PlannedChange>();

        public int ChangeCount
        {
            // Only Change entries count. Skipped and refused entries sit in Changes but not in
            // this total.
            get { return Changes.Count(c => c.Status == PlanStatus.Change); }
        }

        public bool IsCurrent(string settingsFingerprint, long documentVersion)
        {
            // Both parts must match exactly. Any settings edit or new document version makes the
            // plan stale.
            return string.Equals(SettingsFingerprint, settingsFingerprint, StringComparison.Ordinal)
                && DocumentVersion == documentVersion;
        }

        /// <summary>
        /// What to say before acting on this plan: the changes first, then skips
        /// grouped by owner, the other skips, the refusals, and the question last.
        /// </summary>
        public string ConfirmText(string verb, string singular, string plural)
        {
            // Counts use invariant grouping, so 1234 reads "1,234" in every culture.
            string N(int n) { return n.ToString("#,0", CultureInfo.InvariantCulture); }
            int changes = ChangeCount;
            // The changes line is always there, even at zero. "0" takes the plural.
            var lines = new List<string>
            {
                verb + " " + N(changes) + " " + (changes == 1 ? singular : plural) + "."
            };
            // Grouping and sorting are ordinal, so "ann" and "Ann" are separate lines, and upper
            // case sorts first.
            foreach (IGrouping<string, PlannedChange> group in Changes
                .Where(c => c.Status == PlanStatus.Skipped && c.Owner.Length > 0)
                .GroupBy(c => c.Owner, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("Skip " + N(group.Count()) + " owned by " + group.Key + ".");
            }
            // Skips without an owner share one line. For example: "Set 3 doors. Skip 2 owned by X.
            // Skip 1 (see the preview for why). Refuse 1. Continue?"
            int skipped = Changes.Count(c => c.Status == PlanStatus.Skipped && c.Owner.Length == 0);
            if (skipped > 0) lines.Add("Skip " + N(skipped) + " (see the preview for why).");
            int refused = Changes.Count(c => c.Status == PlanStatus.Refused);
            if (refused > 0) lines.Add("Refuse " + N(refused) + ".");
            lines.Add("Continue?");
            return string.Join(" ", lines);
        }
    }
}
