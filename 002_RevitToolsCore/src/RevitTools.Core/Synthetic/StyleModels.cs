namespace RevitTools.Core.Synthetic;

using RevitTools.Core.Styles;

/// <summary>One isolated style-cleanup model: a Text group with a same-name pair, a same-properties
/// pair, a missing Standard, non-Standard leftovers and counted Instances - including Instances
/// that sit in a Group. And a Dimension group of separate Dimension types to merge.</summary>
public static class StyleModels
{
    /// <summary>
    /// Takes the size in inches and stores feet: 3/32 in becomes 0.0078125 ft. Italic and Underline
    /// are always false.
    /// </summary>
    static StyleProperties Text(string font, double inches, bool bold = false, bool transparent = false,
        double width = 1.0) => new()
    {
        Font = font, SizeFeet = inches / 12.0, WidthFactor = width,
        Bold = bold, Italic = false, Underline = false, Transparent = transparent,
    };

    /// <summary>
    /// Each non-Standard entry carries the target and rule a cleanup proposal is expected to
    /// produce for it.
    /// </summary>
    public static StylesPlan Styles()
    {
        var p = SyntheticModels.Prefix;
        var plan = new StylesPlan
        {
            PlanView = p + "G5 Level 1",
            DraftingView = p + "G5 Drafting",
            SheetNumber = "G5-101",
            SheetName = p + "Style Cleanup Sheet",
            GroupName = p + "G5 Detail Group",
            StandardFileName = p + "synthetic standard.json",
        };

        /// <param name="instances">number of Text Notes using the type outside any Group</param>
        /// <param name="inGroup">number of Text Notes using it that are inside a Group</param>
        void AddText(string name, StyleProperties props, bool standard, int instances,
            int inGroup = 0, string target = "", ProposalRule rule = ProposalRule.IsStandard)
            => plan.TextTypes.Add(new PlannedStyleType
            {
                Name = p + name, Kind = StyleKind.Text, Properties = props, Standard = standard,
                Instances = instances, InGroup = inGroup,
                ExpectedTarget = target.Length > 0 ? p + target : string.Empty, ExpectedRule = rule,
            });

        // Like AddText, an empty target stays empty and any other target gets the prefix. A
        // Dimension type gets only Arial and a size here and never has Group instances; Inventory
        // fills in the rest.
        void Dim(string name, string style, double inches, bool standard, int instances,
            string target = "", ProposalRule rule = ProposalRule.IsStandard)
            => plan.DimensionTypes.Add(new PlannedStyleType
            {
                Name = p + name, Kind = StyleKind.Dimension, DimensionStyle = style,
                Properties = new StyleProperties { Font = "Arial", SizeFeet = inches / 12.0 },
                Standard = standard, Instances = instances,
                ExpectedTarget = target.Length > 0 ? p + target : string.Empty, ExpectedRule = rule,
            });

        // ---- Text: the Standards --------------------------------------------------------------
        AddText("Arial 3-32", Text("Arial", 3 / 32.0), standard: true, instances: 2);
        // The Standards; every ExpectedTarget below names one of them.
        AddText("Arial 1-8", Text("Arial", 1 / 8.0), standard: true, instances: 2);
        AddText("Arial 3-16 Bold", Text("Arial", 3 / 16.0, bold: true),
            standard: true, instances: 1);

        // ---- Text: non-Standards --------------------------------------------------------------
        // another name, but exactly the properties of its Standard
        AddText("Arial 3-32 2", Text("Arial", 3 / 32.0), standard: false, instances: 3,
            target: "Arial 3-32", rule: ProposalRule.SameProperties);
        // a copy of the Standard's name with one property changed
        AddText("Arial 1-8 copy", Text("Arial", 1 / 8.0, transparent: true), standard: false,
            instances: 2, target: "Arial 1-8", rule: ProposalRule.SameName);
        // nothing names it and its properties match nothing: best guess only
        AddText("Arial Narrow 3-32", Text("Arial Narrow", 3 / 32.0), standard: false, instances: 2,
            target: "Arial 3-32", rule: ProposalRule.Closest);
        // Same size as Arial 1-8 but a different font, so nothing matches it by name or
        // properties.
        AddText("Tahoma 1-8", Text("Tahoma", 1 / 8.0), standard: false, instances: 1,
            target: "Arial 1-8", rule: ProposalRule.Closest);
        // one size off the 3/16 Standard, with one Instance inside a Group
        AddText("Arial 5-32 Bold", Text("Arial", 5 / 32.0, bold: true), standard: false, instances: 2,
            inGroup: 1, target: "Arial 3-16 Bold", rule: ProposalRule.Closest);

        // ---- the missing Standard, and the template that holds it ------------------------------
        plan.MissingStandard = new PlannedStyleType
        {
            Name = p + "Arial 1-4", Kind = StyleKind.Text, Standard = true,
            Properties = StyleModels.Text("Arial", 1 / 4.0),
        };
        // The template holds the missing Standard under the same name and properties.
        plan.TemplateTypes.Add(new PlannedStyleType
        {
            Name = plan.MissingStandard.Name, Kind = StyleKind.Text, Standard = true,
            Properties = plan.MissingStandard.Properties.Clone(),
        });
        // A template type under a project Standard's name but with width 0.8, so the template and
        // the project disagree on what that name means.
        plan.TemplateTypes.Add(new PlannedStyleType
        {
            Name = p + "Arial 3-32", Kind = StyleKind.Text, Standard = true,
            Properties = StyleModels.Text("Arial", 3 / 32.0, width: 0.8),
        });

        // ---- Dimension ------------------------------------------------------------------------
        Dim("Linear 3-32", "Linear", 3 / 32.0, standard: true, instances: 1);
        // Size differs from the Standard, so only Closest applies.
        Dim("Linear Old 1-8", "Linear", 1 / 8.0, standard: false, instances: 2,
            target: "Linear 3-32", rule: ProposalRule.Closest);
        // No Instances: a type with nothing placed that is still expected to get a proposal.
        Dim("Linear 3-32 copy", "Linear", 3 / 32.0, standard: false, instances: 0,
            target: "Linear 3-32", rule: ProposalRule.SameName);
        // One Standard per dimension style, so each non-Standard's target shares its style: Spot
        // Elevation Old targets the Spot Elevation Standard, not Linear 3-32.
        Dim("Angular 3-32", "Angular", 3 / 32.0, standard: true, instances: 0);
        Dim("Spot Elevation 3-32", "SpotElevation", 3 / 32.0, standard: true, instances: 0);
        Dim("Spot Elevation Old", "SpotElevation", 1 / 8.0, standard: false, instances: 0,
            target: "Spot Elevation 3-32", rule: ProposalRule.Closest);

        return plan;
    }

    /// <summary>The project StyleInventory for the cleanup model: real types, placed instances,
    /// and instances that sit inside a Group.</summary>
    public static StyleInventory Inventory(StylesPlan plan)
    {
        // Type ids count up from 1000 and instance ids from 5000 in AllTypes order, so the ids are
        // the same for a given plan.
        var inv = new StyleInventory { ModelName = SyntheticModels.Prefix + "G5 synthetic" };
        long typeId = 1000, instanceId = 5000;
        foreach (var t in plan.AllTypes)
        {
            var type = new StyleType
            {
                Id = typeId++, Name = t.Name, Kind = t.Kind, Properties = t.Properties.Clone(),
                DimensionStyle = t.DimensionStyle,
            };
            // Overwrites the plan's text formatting for Dimension types, so width, bold and the
            // rest are fixed values whatever the plan set.
            if (t.Kind == StyleKind.Dimension)
            {
                // a Dimension type carries its tick mark and units, and plain text formatting
                type.Properties.TickMark = "Diagonal 3/32\"";
                type.Properties.UnitsFormat = "Project default";
                type.Properties.WidthFactor = 1.0;
                type.Properties.Bold = type.Properties.Italic = type.Properties.Underline = false;
                type.Properties.Transparent = false;
            }
            else
            {
                // Text types get an arrowhead; Dimension types get a tick mark instead.
                type.Properties.Arrowhead = "Arrow 30 Degree";
            }
            inv.Types.Add(type);

            // Ungrouped instances first, then grouped ones, so each type's instance ids form one
            // run. Arial 5-32 Bold gives 2 + 1 = 3 instances.
            for (var i = 0; i < t.Instances; i++)
            {
                // Text Notes sit on the plan view, everything else on the drafting view
                var onPlan = t.Kind == StyleKind.Text;
                // View ids 100 and 101 are fixed and must stay paired with the view names and
                // types below.
                var instance = new StyleInstance
                {
                    Id = instanceId++, TypeId = type.Id, Kind = t.Kind,
                    ViewId = onPlan ? 100 : 101,
                    ViewName = onPlan ? plan.PlanView : plan.DraftingView,
                    ViewType = onPlan ? "FloorPlan" : "DraftingView",
                };
                // the plan view is placed on the sheet
                if (onPlan) instance.Sheets.Add(plan.SheetNumber);
                inv.Instances.Add(instance);
            }

            // Grouped instances always sit on the drafting view (101) and get no sheet, even for
            // Text types.
            for (var i = 0; i < t.InGroup; i++)
            {
                // inside a Group, on the drafting view
                inv.Instances.Add(new StyleInstance
                {
                    Id = instanceId++, TypeId = type.Id, Kind = t.Kind,
                    ViewId = 101, ViewName = plan.DraftingView, ViewType = "DraftingView",
                    GroupName = plan.GroupName,
                });
            }
        }
        return inv;
    }

    /// <summary>The StyleInventory of the template the Standards come from: the planned
    /// template types, numbered from 9000.</summary>
    public static StyleInventory TemplateInventory(StylesPlan plan)
    {
        var inv = new StyleInventory { ModelName = SyntheticModels.Prefix + "G5 template source" };
        // Counts up from 9000, away from the project inventory's type and instance ids.
        long id = 9000;
        foreach (var t in plan.TemplateTypes)
        {
            // Types only: the template inventory has no instances.
            inv.Types.Add(new StyleType
            {
                Id = id++, Name = t.Name, Kind = t.Kind, Properties = t.Properties.Clone(),
                DimensionStyle = t.DimensionStyle,
            });
        }
        return inv;
    }
}
