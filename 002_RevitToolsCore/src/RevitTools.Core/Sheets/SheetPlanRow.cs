using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Editing;

namespace RevitTools.Core.Sheets
{
    /// <summary>
    /// One change to a sheet parameter, already parsed the way Revit will store it.
    /// </summary>
    public sealed class ParameterChange
    {
        public string Parameter { get; set; } = string.Empty;
        public string OldValue { get; set; } = string.Empty;
        public string NewValue { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty ParsedValue, so it is not null unless a caller sets it to null.
        /// </summary>
        public ParsedValue Value { get; set; } = new ParsedValue();

        public bool IsNumbering { get; set; }
    }

    /// <summary>
    /// One row of the evaluated plan: what Revit will do for that sheet line.
    /// </summary>
    public sealed class SheetPlanRow
    {
        public int Line { get; set; }
        public long? SheetId { get; set; }

        /// <summary>The matched title block type's id.</summary>
        public long? TitleBlockId { get; set; }
        public string OldNumber { get; set; } = string.Empty;
        public string NewNumber { get; set; } = string.Empty;
        public string OldName { get; set; } = string.Empty;
        public string NewName { get; set; } = string.Empty;
        public string TitleBlock { get; set; } = string.Empty;
        public SheetAction Action { get; set; }

        /// <summary>Why the row is skipped or in error.</summary>
        public string Reason { get; set; } = string.Empty;

        /// <summary>Who owns the sheet.</summary>
        public string Owner { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public bool InSet { get; set; }
        public List<ParameterChange> Parameters { get; } = new List<ParameterChange>();

        public string XOfY { get; set; } = string.Empty;

        public string OldXOfY { get; set; } = string.Empty;

        /// <summary>
        /// Example: "Checked: (blank) -&gt; X; Revision: A -&gt; B". OldValue and NewValue must not
        /// be null, because Show reads their Length.
        /// </summary>
        public string ParametersText
        {
            get
            {
                return string.Join("; ", Parameters.Select(p => p.Parameter + ": " + Show(p.OldValue) + " -> " + Show(p.NewValue)));
            }
        }

        /// <summary>An empty value shown as "(blank)", which is what it means.</summary>
        private static string Show(string v)
        {
            return v.Length == 0 ? "(blank)" : v;
        }

        /// <summary>
        /// Whether the row changes the project at all: not when it is unchanged, skipped or
        /// in error.
        /// </summary>
        public bool Changes
        {
            // Every other action counts as a change, so a new SheetAction value is treated as
            // changing the project unless it is added here.
            get { return Action != SheetAction.Unchanged && Action != SheetAction.Skipped && Action != SheetAction.Error; }
        }

        /// <summary>The row's status as one word, shared with every description in the plan.</summary>
        public string Status
        {
            get { return SheetPlan.Title(Action); }
        }
    }

    /// <summary>One step of a renumbering: a sheet moving from one number to another.</summary>
    public sealed class RenumberStep
    {
        public long SheetId { get; set; }
        public string From { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;

        /// <summary>True when the number is only passed through rather than the sheet's
        /// final one.</summary>
        public bool Temporary { get; set; }
    }
}
