using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Editing;

namespace RevitTools.Core.Sheets
{
    /// <summary>One sheet in the project.</summary>
    public sealed class ExistingSheet
    {
        public long Id { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        /// <summary>Whether the sheet appears in a Sheet List schedule.</summary>
        public bool AppearsInSheetList { get; set; } = true;
        public bool IsPlaceholder { get; set; }
        public string TitleBlock { get; set; } = string.Empty;

        /// <summary>Whether the sheet may be changed, and who owns it when it may not.</summary>
        public EditDecision Decision { get; set; }
        public string Owner { get; set; } = string.Empty;

        /// <summary>Why a row would not run; none when it will.</summary>
        public string SkipReason
        {
            // This is null only for EditDecision.Edit. Every other decision gets a reason.
            get { return Decision == EditDecision.Edit ? null : OwnershipRules.Reason(Decision, Owner); }
        }

        /// <summary>Every parameter's value as shown in the project.</summary>
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        public string Value(string parameter)
        {
            string v;
            // A null name looks up the empty key. A missing parameter reads as an empty string,
            // never null.
            return Values.TryGetValue(parameter ?? string.Empty, out v) ? v : string.Empty;
        }
    }

    /// <summary>A title block type loaded in the project, with how many sheets use it.</summary>
    public sealed class TitleBlockType
    {
        /// <summary>The symbol element's id.</summary>
        public long Id { get; set; }
        public string Family { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;

        /// <summary>"Family: Type", or the type alone when there is no family name.</summary>
        public string Display => Family.Length == 0 ? Type : Family + ": " + Type;

        /// <summary>What lists and dialogs show, made safe for display by <see cref="ActionText"/>.</summary>
        public string Shown => ActionText.Shown(Display);

        public int UseCount { get; set; }
    }

    /// <summary>The project's sheets and title blocks plus the parameters sheets carry.</summary>
    public sealed class SheetModel
    {
        public List<ExistingSheet> Sheets { get; } = new List<ExistingSheet>();
        public List<TitleBlockType> TitleBlocks { get; } = new List<TitleBlockType>();

        /// <summary>The sheet parameter list.</summary>
        public List<ParameterInfo> SheetParameters { get; } = new List<ParameterInfo>();

        /// <summary>The title block to suggest for a new sheet: the remembered one if still
        /// loaded, else the project's most used, else the first.</summary>
        public TitleBlockType DefaultTitleBlock(string remembered)
        {
            if (TitleBlocks.Count == 0)
            {
                // With no title blocks loaded there is nothing to suggest.
                return null;
            }
            var name = (remembered ?? string.Empty).Trim();
            if (name.Length > 0)
            {
                // The remembered name must equal Display exactly, case included.
                var hit = TitleBlocks.FirstOrDefault(t => string.Equals(t.Display, name, StringComparison.Ordinal));
                if (hit != null)
                {
                    return hit;
                }
            }
            // The comparison is strict, so a tie keeps the earlier type. When every UseCount is 0,
            // the first type is returned.
            var best = TitleBlocks[0];
            foreach (var t in TitleBlocks)
            {
                if (t.UseCount > best.UseCount)
                {
                    best = t;
                }
            }
            return best;
        }

        public ParameterInfo Parameter(string name)
        {
            var n = (name ?? string.Empty).Trim();
            var exact = SheetParameters.FirstOrDefault(p => string.Equals(p.Name, n, StringComparison.Ordinal));
            if (exact != null)
            {
                return exact;
            }
            // The case-insensitive match is used only when it is unique. Two parameters differing
            // only in case return null rather than a guess.
            var loose = SheetParameters.Where(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)).ToList();
            return loose.Count == 1 ? loose[0] : null;
        }

        /// <summary>
        /// The sheet with this number, preferring a match that differs at most in case and
        /// falling back to one that reads alike (dashes, invisible characters, spaces).
        /// </summary>
        public ExistingSheet ByNumber(string number)
        {
            // The cleaned number is tried with NumberComparer across all sheets first. The
            // look-alike comparer, given the raw number, runs only when that finds nothing.
            return Sheets.FirstOrDefault(s => SheetNaming.NumberComparer.Equals(s.Number, SheetNaming.Clean(number)))
                   ?? Sheets.FirstOrDefault(s => SheetNaming.LookAlikeComparer.Equals(s.Number, number));
        }
    }
}
