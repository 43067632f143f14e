using System.Linq;
using RevitTools.Core.Marks;

namespace RevitTools.Core.Styles
{
    // Before/After mapping of the inventory's types, in data only: the row shapes the change
    // works from, with no document or UI.

    /// <summary>One mapping choice handed to the change: a type and the standard type it becomes.</summary>
    public sealed class MappingChoice
    {
        public long FromTypeId { get; set; }
        // The standard type the type becomes; empty when it is left alone.
        public string TargetName { get; set; }
        public ProposalRule Rule { get; set; }
        /// <summary>
        /// Null, empty and whitespace-only names all mean the type is left alone.
        /// </summary>
        public bool LeaveAsIs => string.IsNullOrWhiteSpace(TargetName);
    }

    /// <summary>One row of the mapping: a type and the standard type it would become.</summary>
    public sealed class StyleMappingRow
    {
        public long FromTypeId { get; set; }
        public string FromName { get; set; } = string.Empty;
        public string KindText { get; set; } = string.Empty;
        public int Instances { get; set; }
        // Which standard type it would become; null when there is none.
        public long? TargetTypeId { get; set; }
        public string TargetName { get; set; } = string.Empty;
        // Why this was proposed.
        public ProposalRule Rule { get; set; }
        public bool BecomesUnused { get; set; }    // every instance will change, so it will no longer be used
        public int Changes { get; set; }           // what the change pass would change
        public int Skipped { get; set; }           // changes it would skip
        public int Refused { get; set; }
        public string Problem { get; set; } = string.Empty;
        /// <summary>
        /// The checks go in order of priority: a problem outranks a target, so a refused row reads
        /// "Refused" even with a TargetName set.
        /// </summary>
        public string Status
        {
            get
            {
                if (Problem.Length > 0) return "Refused";
                if (TargetName.Length == 0) return "Leave as is";
                // A mapped row that changes nothing is split into two cases: a type with no
                // instances, and one whose instances all are skipped or refused.
                if (Changes <= 0) return Instances == 0 ? "Map (no instances)" : "Map (nothing can change)";
                return "Map";
            }
        }
        // The views the type is in, and what still uses it after the change.
        public int Views { get; set; }
        public string StillUsedBy { get; set; } = string.Empty;
    }

    /// <summary>One instance's planned change, for the change list.</summary>
    public sealed class StyleChangeRow
    {
        public long InstanceId { get; set; }
        public long FromTypeId { get; set; }
        public long? ToTypeId { get; set; }
        public string What { get; set; } = string.Empty;
        public string FromName { get; set; } = string.Empty;
        public string ToName { get; set; } = string.Empty;
        public long ViewId { get; set; }
        public string ViewName { get; set; } = string.Empty;
        public string ViewKind { get; set; } = string.Empty;
        public string Sheets { get; set; } = string.Empty;
        public StyleChangeStatus Status { get; set; }
        // One line: the skip's reason, or a changed type's remaining difference.
        public string Reason { get; set; } = string.Empty;
        public string Owner { get; set; } = string.Empty;
    }

    /// <summary>One view in the view list: a view to open to find the listed rows.</summary>
    public sealed class StyleViewRow
    {
        /// <summary>
        /// The counts are for the rows found in this one view.
        /// </summary>
        public long ViewId { get; set; }
        public string ViewName { get; set; } = string.Empty;
        public string ViewKind { get; set; } = string.Empty;
        public string Sheets { get; set; } = string.Empty;
        public int Changes { get; set; }
        public int Skipped { get; set; }
        public int Refused { get; set; }
    }
}
