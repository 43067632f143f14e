using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Sheets
{
    /// <summary>What the wizard asks for: a name, the fields, and how the rows are sorted.</summary>
    public sealed partial class DrawingIndexSpec
    {
        public string Name { get; set; } = "Drawing Index";
        public List<string> Fields { get; set; } = new List<string>();
        /// <summary>The one sort field, or empty for the set's own order.</summary>
        public string SortField { get; set; } = string.Empty;
        public bool Descending { get; set; }

        /// <summary>What is wrong with the spec on its own, or null. [available] is the set's field list.</summary>
        public string Problem(IReadOnlyCollection<string> available)
        {
            // Clean runs first, so a name of only spaces gets the "type a name" message rather
            // than a character message.
            if (SheetNaming.Clean(Name).Length == 0) return "Type a name for the drawing index schedule.";
            var character = SheetNaming.CharacterProblem(Name.Trim(), "schedule name");
            if (character != null) return character + ".";
            if (Fields.Count == 0) return "Pick at least one field.";
            var unknown = Fields.Where(f => !available.Contains(f)).ToList();
            if (unknown.Count > 0) return "These fields are not available in a sheet list: " + string.Join(", ", unknown) + ".";
            // Ordinal, so two fields that differ only in case count as two different fields.
            if (Fields.Distinct(StringComparer.Ordinal).Count() != Fields.Count) return "A field is picked twice.";
            // An empty SortField skips this check and means the set's own order.
            if (SortField.Length > 0 && !Fields.Contains(SortField)) return "The sort field must be one of the picked fields.";
            return null;
        }

        /// <summary>What distinguishes one spec from another; the wizard's preview is kept against it.</summary>
        public string Key()
        {
            return Name.Trim() + "\u0001" + string.Join("\u0002", Fields) + "\u0001" + SortField + "\u0001" + Descending;
        }

        /// <summary>A hash of the spec together with [existingId] and [preview], which are what exists already.</summary>
        public string Fingerprint(string existingId, IEnumerable<string> preview)
        {
            // A null existingId or preview hashes the same as an empty one.
            return SheetPlan.Hash(Key() + "\n" + (existingId ?? string.Empty) + "\n" + string.Join("\n", preview ?? Enumerable.Empty<string>()));
        }

        /// <summary>
        /// What updating would change, given the schedule's present fields and
        /// sorting. Empty when updating would change nothing.
        /// </summary>
        public List<string> Diff(IReadOnlyList<string> currentFields, IReadOnlyList<SortLevel> currentSort)
        {
            // Diff is only the Changes of Update, so the two can never disagree.
            return Update(currentFields, currentSort).Changes;
        }
    }

    /// <summary>
    /// One level of a schedule's sorting.
    /// </summary>
    public sealed class SortLevel
    {
        public string Field { get; set; } = string.Empty;
        public bool Descending { get; set; }
        public bool Grouped { get; set; }
        /// <summary>Where in the schedule's own order this came from; -1 when it is ours.</summary>
        public int Source { get; set; } = -1;

        public string Text()
        {
            // For example "Sheet Number (descending, grouped)".
            return Field + " (" + (Descending ? "descending" : "ascending") + (Grouped ? ", grouped" : string.Empty) + ")";
        }
        internal SortLevel Copy()
        {
            // A field-by-field copy; Source comes along, so a copy still points at the same level.
            return new SortLevel { Field = Field, Descending = Descending, Grouped = Grouped, Source = Source };
        }
    }

    /// <summary>
    /// The outcome of an update: what changes, what stays, and the sorting to apply.
    /// </summary>
    public sealed class DrawingIndexUpdate
    {
        public List<string> Changes { get; } = new List<string>();
        public List<string> Kept { get; } = new List<string>();
        public List<SortLevel> Sort { get; } = new List<SortLevel>();
        public bool SortChanged { get; set; }
    }
}
