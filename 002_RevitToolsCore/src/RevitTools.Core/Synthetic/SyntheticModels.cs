/*
 * Builds the data for three synthetic test models: a diffuser device-count layout, an open-ends
 * duct and pipe layout, and a sheet set. Each factory method creates a new plan and fills its
 * lists in a fixed order. The device-count method then works out its expected counts from that
 * same data through DeviceCountPlan.VisibleIn, so the expectations follow any change to diffusers,
 * crops or hidden lists. Type, view, sheet-name and parameter names carry Prefix, while level
 * names, marks and sheet numbers do not.
 */
namespace RevitTools.Core.Synthetic;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Sheets;

/// <summary>The plans of the synthetic test models, every name carrying <see cref="Prefix"/>.</summary>
public static class SyntheticModels
{
    /// <summary>
    /// Prepended to the names of created objects so they can be told apart from the project's own.
    /// </summary>
    public const string Prefix = "RT ";
    public const string DrawnBy = "Drawn By";
    public const string CheckedBy = "Checked By";

    public static DeviceCountPlan DeviceCount()
    {
        var plan = new DeviceCountPlan();
        plan.Levels.Add(("Level 1", 0.0));
        plan.Levels.Add(("Level 2", 12.0));
        plan.Types.Add((Prefix + "Diffuser A", "SD-1"));
        plan.Types.Add((Prefix + "Diffuser B", "SD-2"));

        // a 5 x 4 grid on Level 1, alternating the two types
        for (var row = 0; row < 4; row++)
        {
            for (var col = 0; col < 5; col++)
            {
                // The mark uses the count before this diffuser is added, so marks run D1 to D24 in
                // insertion order and mark Dn sits at list index n-1.
                var mark = "D" + (plan.Diffusers.Count + 1);
                // Count % 2 is read before the Add, so types alternate 0,1,0,1 over the whole
                // grid. With five columns, each row starts on the other type: D1 is type 0 and D6
                // is type 1. Points run x 5 to 45 and y 5 to 35, one foot above Level 1.
                plan.Diffusers.Add(new PlannedInstance
                {
                    Name = mark, TypeIndex = plan.Diffusers.Count % 2, Level = "Level 1",
                    At = new P3(5 + col * 10, 5 + row * 10, 1.0), Mark = mark,
                });
            }
        }
        // a row of four on Level 2
        for (var col = 0; col < 4; col++)
        {
            // Numbering continues at D21 to D24, all type 0, at z 13, one foot above Level 2 at
            // 12.
            var mark = "D" + (plan.Diffusers.Count + 1);
            plan.Diffusers.Add(new PlannedInstance
            {
                Name = mark, TypeIndex = 0, Level = "Level 2",
                At = new P3(5 + col * 10, 5.0, 13.0), Mark = mark,
            });
        }

        // The full crop takes in all 20 Level 1 points. Contains is inclusive, so the enlarged
        // crop keeps x 5, 15 and 25 and y 5 and 15: six diffusers (D1 to D3 and D6 to D8).
        var full = new Rect2(0, 0, 50, 40);
        var enlarged = new Rect2(0, 0, 30, 20);

        plan.Sheets.Add(("M-101", Prefix + "Level 1 Plan"));
        plan.Sheets.Add(("M-102", Prefix + "Level 1 Plan, one hidden"));
        plan.Sheets.Add(("M-501", Prefix + "Enlarged Plan"));
        plan.Sheets.Add(("M-601", Prefix + "Two Viewports, Same Area"));

        plan.Views.Add(new PlannedView
        {
            Name = Prefix + "M2 Level 1", Level = "Level 1", Crop = full, Sheet = "M-101",
            OnSheet = new P3(1.2, 0.9, 0),
        });
        // Hidden holds list indexes, so index 0 hides D1 and this view shows 19.
        plan.Views.Add(new PlannedView
        {
            Name = Prefix + "M2 Level 1 Hidden", Level = "Level 1", Crop = full, Sheet = "M-102",
            Hidden = new List<int> { 0 }, OnSheet = new P3(1.2, 0.9, 0),
        });
        plan.Views.Add(new PlannedView
        {
            Name = Prefix + "M2 Enlarged", Level = "Level 1", Crop = enlarged, Sheet = "M-501",
            OnSheet = new P3(1.2, 0.9, 0),
        });
        // This view and the next sit on one sheet with the same crop, so they show the same six
        // diffusers.
        plan.Views.Add(new PlannedView
        {
            Name = Prefix + "M2 Enlarged A", Level = "Level 1", Crop = enlarged, Sheet = "M-601",
            OnSheet = new P3(0.7, 0.9, 0),
        });
        plan.Views.Add(new PlannedView
        {
            Name = Prefix + "M2 Enlarged B", Level = "Level 1", Crop = enlarged, Sheet = "M-601",
            OnSheet = new P3(1.9, 0.9, 0),
        });

        // a diffuser shown by two viewports of one sheet counts once on that sheet
        foreach (var sheet in plan.Sheets)
        {
            // Distinct merges diffusers seen through several viewports. M-101 gets 20, M-102 gets
            // 19, M-501 gets 6, and M-601 gets 6, not 12.
            plan.ExpectedPerSheet[sheet.Number] = plan.Views
                .Where(v => v.Sheet == sheet.Number)
                .SelectMany(plan.VisibleIn)
                .Distinct()
                .Count();
        }
        // No view is on Level 2, so the union is the 20 Level 1 diffusers, not 24.
        plan.ExpectedUnique = plan.Views.SelectMany(plan.VisibleIn).Distinct().Count();
        foreach (var level in plan.Levels)
        {
            // Per-level counts ignore views entirely: Level 1 gets 20 and Level 2 gets 4.
            plan.ExpectedPerLevel[level.Level] = plan.Diffusers.Count(d => d.Level == level.Level);
        }
        return plan;
    }

    public static OpenEndsPlan OpenEnds()
    {
        var plan = new OpenEndsPlan();
        plan.Levels.Add(("Level 1", 0.0));
        plan.Levels.Add(("Level 2", 12.0));

        var z = 2.0;
        // A ends and B starts at this exact point, and C also starts here, so all three share one
        // junction.
        var corner = new P3(10, 0, z);
        plan.A = new PlannedPipe { Name = "A", Level = "Level 1", Start = new P3(0, 0, z), End = corner };
        plan.B = new PlannedPipe { Name = "B", Level = "Level 1", Start = corner, End = new P3(20, 0, z) };
        plan.C = new PlannedPipe { Name = "C", Level = "Level 1", Start = corner, End = new P3(10, 10, z) };
        // A 3-foot shift along Y; the plan only records it.
        plan.BranchMove = new P3(0, 3, 0);

        plan.Terminal = new PlannedInstance
        {
            Name = "Terminal on no system", Level = "Level 1", At = new P3(30, 10, z),
        };
        plan.Equipment = new PlannedInstance
        {
            Name = "Equipment, unused electrical connector", Level = "Level 1", At = new P3(40, 10, 0),
        };

        // the near-miss pair on Level 2, a quarter inch apart
        var upperZ = 14.0;
        // A quarter inch in feet is about 0.0208. E starts that far past D's end along X, on the
        // same line.
        plan.NearMissGapFeet = 0.25 / 12.0;
        plan.D = new PlannedPipe
        {
            Name = "D", Level = "Level 2", Start = new P3(0, 20, upperZ), End = new P3(10, 20, upperZ),
        };
        plan.E = new PlannedPipe
        {
            Name = "E", Level = "Level 2", Start = new P3(10 + plan.NearMissGapFeet, 20, upperZ),
            End = new P3(20, 20, upperZ),
        };

        plan.Views.Add((Prefix + "M4 Level 1", "Level 1"));
        plan.Views.Add((Prefix + "M4 Level 2", "Level 2"));
        return plan;
    }

    public static SheetsPlan Sheets()
    {
        // The three parameter names are stored on the plan and reused below when the parameters
        // are declared, so both always match.
        var plan = new SheetsPlan
        {
            SequenceParameter = Prefix + "Sheet Sequence",
            TotalParameter = Prefix + "Sheet Total",
            XofYParameter = Prefix + "Sheet X of Y",
        };
        plan.TitleBlockTypes.Add(Prefix + "Title Block A");
        plan.TitleBlockTypes.Add(Prefix + "Title Block B");

        void AddParameter(string name, ValueKind kind, ParameterBinding binding)
            => plan.Parameters.Add(new PlannedParameter { Name = name, Kind = kind, Binding = binding });

        void AddDiscipline(string prefix, int count, string discipline, int titleBlock)
        {
            for (var i = 1; i <= count; i++)
            {
                // Numbers look like "M-1"; invariant culture keeps the digits the same under any
                // locale.
                var sheet = new PlannedSheet
                {
                    Number = prefix + "-" + i.ToString(CultureInfo.InvariantCulture),
                    Name = Prefix + discipline + " Sheet " + i.ToString(CultureInfo.InvariantCulture),
                    TitleBlock = titleBlock,
                };
                // Every discipline sheet gets these four values. Discipline and Copies match
                // parameters declared in this method; Drawn By and Checked By are not declared
                // here.
                sheet.Values[DrawnBy] = "AB";
                sheet.Values[CheckedBy] = "CD";
                sheet.Values[Prefix + "Discipline"] = discipline;
                sheet.Values[Prefix + "Copies"] = "1";
                plan.Sheets.Add(sheet);
            }
        }

        AddParameter(plan.SequenceParameter, ValueKind.Integer, ParameterBinding.Sheet);
        AddParameter(plan.TotalParameter, ValueKind.Integer, ParameterBinding.Sheet);
        AddParameter(plan.XofYParameter, ValueKind.Text, ParameterBinding.Sheet);
        AddParameter(Prefix + "Discipline", ValueKind.Text, ParameterBinding.Sheet);
        AddParameter(Prefix + "Copies", ValueKind.Integer, ParameterBinding.Sheet);
        AddParameter(Prefix + "Issued", ValueKind.YesNo, ParameterBinding.Sheet);
        AddParameter(Prefix + "Scale Factor", ValueKind.Number, ParameterBinding.Sheet);
        AddParameter(Prefix + "Phase Code", ValueKind.Text, ParameterBinding.TitleBlockInstance);
        AddParameter(Prefix + "Firm Code", ValueKind.Text, ParameterBinding.TitleBlockType);

        // This makes 40 discipline sheets, 42 with C-1 and X-900. Plumbing uses title block index
        // 1 (Title Block B), the others index 0.
        AddDiscipline("M", 12, "Mechanical", 0);
        AddDiscipline("P", 8, "Plumbing", 1);
        AddDiscipline("E", 20, "Electrical", 0);

        // a placeholder sheet, and a working sheet kept out of the sheet list
        plan.Sheets.Add(new PlannedSheet
        {
            Number = "C-1", Name = Prefix + "Civil Site Plan (consultant)", TitleBlock = -1,
        });
        // The sheet above gets TitleBlock -1, which makes it a placeholder. This one has a title
        // block but is kept out of the sheet list.
        plan.Sheets.Add(new PlannedSheet
        {
            Number = "X-900", Name = Prefix + "Working Sheet", TitleBlock = 0, InSheetList = false,
        });

        plan.TitleBlockInstanceValues[Prefix + "Phase Code"] = "DD";
        // One dictionary per title block type, added in the same order as TitleBlockTypes; both
        // carry the same Firm Code.
        plan.TitleBlockTypeValues.Add(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Prefix + "Firm Code"] = "MDA",
        });
        plan.TitleBlockTypeValues.Add(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Prefix + "Firm Code"] = "MDA",
        });
        plan.ProjectValues["Project Name"] = Prefix + "Synthetic Project";
        plan.ProjectValues["Client Name"] = Prefix + "Client";
        return plan;
    }
}

/// <summary>One detail's size on the sheet, in inches.</summary>
public sealed class PlannedDetail
{
    /// <summary>
    /// Sizes are in inches, unlike the feet used by P3.
    /// </summary>
    public double WidthInches { get; set; }
    public double HeightInches { get; set; }
    public string Name { get; set; } = string.Empty;
}
