using System.Collections.Generic;

namespace RevitTools.Core.Styles
{
    /// <summary>
    /// One type in the document, where it is used, and what the standard says about it.
    /// </summary>
    public sealed class StyleAnalysisRow
    {
        /// <summary>The type with its own properties.</summary>
        public StyleType Type { get; set; } = new StyleType();
        /// <summary>The type's standing against the standard.</summary>
        public StyleStatus Status { get; set; }
        /// <summary>How many texts and dimensions carry it.</summary>
        public int Instances { get; set; }
        /// <summary>How many views use it through their view properties.</summary>
        public int Views { get; set; }
        /// <summary>How many of its uses are in legends.</summary>
        public int InLegends { get; set; }
        /// <summary>How many of its uses are in groups.</summary>
        public int InGroups { get; set; }
        /// <summary>The standing, in words.</summary>
        public string StatusText
        {
            // Derived from Status each time; there is no setter.
            get { return StatusTitle(Status); }
        }
        /// <summary>The sheets the type appears on.</summary>
        public List<string> Sheets { get; } = new List<string>();
        /// <summary>A one-line reading of where it is used.</summary>
        public string WhereUsed { get; set; } = string.Empty;
        /// <summary>The properties that differ from the standard type, in words.</summary>
        public List<string> DiffersFromStandard { get; } = new List<string>();
        /// <summary>What to map it to, with the reason: only for non-standard types.</summary>
        public StyleProposal Proposal { get; set; } = new StyleProposal();

        /// <summary>A standing in words.</summary>
        public static string StatusTitle(StyleStatus s)
        {
            // Any status other than NonStandard or Standard, Unused included, reads "Unused".
            switch (s)
            {
                case StyleStatus.NonStandard:
                    return "Non-standard";
                case StyleStatus.Standard:
                    return "Standard";
            }
            return "Unused";
        }
    }
}
