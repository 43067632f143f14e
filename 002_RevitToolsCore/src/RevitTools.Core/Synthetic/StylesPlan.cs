using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Styles;

namespace RevitTools.Core.Synthetic
{
    /// <summary>
    /// The Standardise styling test model's specification.
    ///
    /// <para>Every type, placement and value here was written on purpose, so that the
    /// command's result can be compared with the arithmetic on this plan alone.</para>
    ///
    /// <para>Pure: no Revit type appears here (developer-command pattern).</para>
    /// </summary>
    public sealed class StylesPlan
    {
        /// <summary>
        /// TemplateTypes are left out, so they count in neither the expected changes, the skips nor
        /// the standard.
        /// </summary>
        public IEnumerable<PlannedStyleType> AllTypes => TextTypes.Concat(DimensionTypes);

        /// <summary>Changed: the instances of every type outside the standard.</summary>
        public int ExpectedChanges => AllTypes.Where(t => !t.Standard).Sum(t => t.Instances);

        /// <summary>Skipped: the in-group instances of every type outside the standard.</summary>
        public int ExpectedSkips => AllTypes.Where(t => !t.Standard).Sum(t => t.InGroup);

        /// <summary>The office standard: every standard type, plus the missing one.</summary>
        public StyleStandard Standard()
        {
            var standard = new StyleStandard { Office = "RT Synthetic office standard",
                                  Description = "Made by the Setwise developer command for the G5 acceptance tests. Invented values only." };

            // MissingStandard is added on top of the flagged types. It must not also sit in
            // TextTypes or DimensionTypes with Standard set, or the standard lists it twice.
            foreach (var type in AllTypes.Where(t => t.Standard).Concat(new[] { MissingStandard })) {
                standard.Types.Add(new StandardType {
                        Kind = type.Kind, DimensionStyle = type.DimensionStyle, Name = type.Name, Properties = type.Properties.Clone()
                });
            }

            return standard;
        }

        public List<PlannedStyleType> TextTypes { get; } = new List<PlannedStyleType>();

        public List<PlannedStyleType> DimensionTypes { get; } = new List<PlannedStyleType>();

        public List<PlannedStyleType> TemplateTypes { get; } = new List<PlannedStyleType>();

        /// <summary>The one standard type no instance is set to.</summary>
        public PlannedStyleType MissingStandard { get; set; } = new PlannedStyleType();

        public string PlanView { get; set; } = string.Empty;

        public string DraftingView { get; set; } = string.Empty;

        public string SheetNumber { get; set; } = string.Empty;

        public string SheetName { get; set; } = string.Empty;

        public string GroupName { get; set; } = string.Empty;

        public string StandardFileName { get; set; } = string.Empty;
    }

    /// <summary>One placed type: what it is, its current properties, and how many instances it has.</summary>
    public sealed class PlannedStyleType
    {
        public string Name { get; set; } = string.Empty;

        public StyleKind Kind { get; set; }

        public string DimensionStyle { get; set; } = string.Empty;

        public StyleProperties Properties { get; set; } = new StyleProperties();

        /// <summary>Whether the office standard holds this type.</summary>
        public bool Standard { get; set; }

        public int Instances { get; set; }

        /// <summary>How many of the instances are in the group.</summary>
        public int InGroup { get; set; }

        /// <summary>The rule the plan expects.</summary>
        public ProposalRule ExpectedRule { get; set; }

        /// <summary>The type name the plan expects as the target.</summary>
        public string ExpectedTarget { get; set; } = string.Empty;
    }
}
