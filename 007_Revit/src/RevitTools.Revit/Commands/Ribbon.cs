/*
 * Builds the Setwise ribbon tab from a fixed catalogue of command entries, and shows or hides its
 * tool buttons. Build creates the tab and creates each panel the first time an entry names it. It
 * then adds a push button for each eligible entry and records tool buttons and their panels in two
 * static dictionaries. ApplyHiddenTools acts only on what those dictionaries hold, so it must run
 * after Build, which calls it at its end. Tools derives the list of tools that can be hidden from
 * the same catalogue.
 */
using Autodesk.Revit.UI;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Ribbon;
using RevitTools.Ui.Windows;

namespace RevitTools.Revit.Commands;

/// <summary>The ribbon tab, one panel and one push button per command.</summary>
public static class Ribbon
{
    /// <summary>
    /// The tab name goes both to CreateRibbonTab and to every CreateRibbonPanel call, so all panels
    /// land on this one tab.
    /// </summary>
    public const string Tab = "Setwise";

    /// <summary>Everything that can go on the ribbon. A command is listed here and wired up in <see cref="Build"/>,
    /// never the other way round.</summary>
    public static readonly IReadOnlyList<CommandEntry> Catalog = new CommandEntry[]
    {
        new(
            Panel: "MEP QC",
            Id: "RT_DiffuserCount", Text: "Diffuser\nCount",
            Command: typeof(DiffuserCountCommand),
            Icon: IconKind.DiffuserCount,
            Tip: "Diffuser Count: counts air terminals and adds up the airflow Revit holds for them, by supply, return, outside air and exhaust and by system, in the selection, the view or the whole model. Check the numbers before you rely on them. A report: the model is not changed."),
        new(
            Panel: "MEP QC",
            Id: "RT_Takeoff", Text: "Takeoff",
            Command: typeof(TakeoffCommand),
            Icon: IconKind.Takeoff,
            Tip: "Takeoff: length, surface area and estimated weight of duct and pipe by system, size or level, and counts of fittings, air terminals and equipment by model, level or sheet. Weights are estimates from your weight rules. A report: the model is not changed."),
        new(
            Panel: "MEP QC",
            Id: "RT_DuctCheck", Text: "Duct\nVelocity",
            Command: typeof(DuctCheckCommand),
            Icon: IconKind.DuctCheck,
            Tip: "Duct Velocity and Friction: lists the ducts whose velocity or friction, as Revit holds them, is over limits you set, in the selection, the view or the whole model. Check each one in the model before you rely on the list. A report: the model is not changed."),
        new(
            Panel: "MEP QC",
            Id: "RT_OutsideAir", Text: "Outside Air\nCheck",
            Command: typeof(OutsideAirCommand),
            Icon: IconKind.OutsideAir,
            Tip: "Outside Air Check: the outdoor air each room needs, from space type rates you enter and approve, as a quick check. Check every number and the rates behind it before you rely on it. A report: the model is not changed."),
        new(
            Panel: "MEP QC",
            Id: "RT_FixtureUnits", Text: "Fixture Unit\nTotals",
            Command: typeof(FixtureUnitsCommand),
            Icon: IconKind.FixtureUnits,
            Tip: "Fixture Unit Totals: drainage and water supply fixture units and the gallons per minute from your demand curve, by level, sanitary system or cold water system, from fixture values you enter and approve, as a quick check. Check every number and the values behind it before you rely on it. A report: the model is not changed."),
        new(
            Panel: "MEP QC",
            Id: "RT_OpenEnds", Text: "Open\nEnds",
            Command: typeof(OpenEndsCommand),
            Icon: IconKind.OpenEnds,
            Tip: "Open Ends: a model-wide list of duct and pipe ends that connect to nothing and terminals on no system, with zoom-to and an Accepted sign-off. A report: the model is not changed."),
        new(
            Panel: "Sheets",
            Id: "RT_SheetCreator", Text: "Sheets",
            Command: typeof(SheetCreatorCommand),
            Icon: IconKind.SheetCreator,
            Tip: "Sheets: create sheets from a pasted list or Excel, bulk rename and renumber, Sheet X of Y and a drawing index. Every change is previewed and confirmed, runs as one undo step and skips sheets owned by others. Never deletes a sheet."),
        new(
            Panel: "Sheets",
            Id: "RT_ViewportAlign", Text: "Sheet\nLayout",
            Command: typeof(SheetLayoutCommand),
            Icon: IconKind.ViewportAlign,
            Tip: "Sheet Layout: keeps standard items (notes, graphic scales, logos) in the same place on every sheet, walks you through text and views that overlap or sit too close, and lines views up across sheets. Moves are previewed and confirmed, one undo step, skip what others own. The overlap check moves nothing. Never adds or deletes anything."),
        new(
            Panel: "Sheets",
            Id: "RT_ViewPlacer", Text: "Place\nViews",
            Command: typeof(PlaceViewsCommand),
            Icon: IconKind.ViewPlacer,
            Tip: "Place Views: pick the views, pick a sheet (the tool recommends one only when it is sure), check where they go in a preview where you can drag views and they snap to the margins and to each other, then place them. Previewed and confirmed, one undo step, skips what others own. Never moves anything already on a sheet; never deletes anything."),
        new(
            Panel: "Standards",
            Id: "RT_StyleCleanup", Text: "Style\nCleanup",
            Command: typeof(StyleCleanupCommand),
            Icon: IconKind.StyleCleanup,
            Tip: "Style Cleanup: finds text and dimension types that are not the office standard and maps their notes and dimensions to the standard types, from a per-office standard file. Previewed and confirmed, one undo step, skips what others own. Never deletes a type: purge unused ones with Revit's Purge Unused."),
        new(
            Panel: "Setwise",
            Id: "RT_Settings", Text: "Files and\nLogs",
            Command: typeof(SettingsCommand),
            Icon: IconKind.Settings,
            Tip: "Where Setwise keeps its settings, records and logs, and what it sends over the network.",
            Tool: false),
        new(
            Panel: "Developer",
            Id: "RT_SyntheticModel", Text: "Synthetic\nTest Model",
            Command: typeof(SyntheticModelCommand),
            Icon: IconKind.Developer,
            Tip: "Developer only: builds an acceptance-test model (M1, M2, M4, QC1, G2 and G6, G5, G4, VP1, DV1, OA1 or FU1) from code in a new, unsaved project.",
            Tool: false, Developer: true),
        new(
            Panel: "Setwise",
            Id: "RT_About", Text: "About /\nLicense",
            Command: typeof(AboutCommand),
            Icon: IconKind.About,
            Tip: "Shows the Setwise version, your license status and whether an update is available, and opens the help and log folders. Enter your license key here.",
            Tool: false)
    };

    // The tools on the ribbon and the panels they sit on, kept so ApplyHiddenTools can show and hide them.
    private static readonly Dictionary<string, RibbonPanel> Panels = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by entry Id and filled only for entries with Tool set, so the Settings, About and
    /// developer buttons are never hidden by ApplyHiddenTools.
    /// </summary>
    private static readonly Dictionary<string, RibbonItem> Items = new(StringComparer.Ordinal);

    /// <summary>Builds the tab, its panels, and one button per command that can run in this build.</summary>
    public static void Build(UIControlledApplication app)
    {
        try
        {
            // The tab may already exist from an earlier session of the same Revit, or from another copy of Setwise
            // loaded alongside this one. Creating a tab that is already there is not an error worth showing.
            app.CreateRibbonTab(Tab);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
        }

        // Maps panel names to the panels created in this call, so the six entries naming "MEP QC"
        // share one panel.
        var panels = new Dictionary<string, RibbonPanel>(StringComparer.Ordinal);
        // Read once before the loop; developer entries get a button only when this is true.
        var developerMode = SyntheticModelCommand.Enabled();
        // Entries are skipped when not Available or when they have no command type; the rest are
        // visited in catalogue order, which is the order their buttons are added to each panel.
        foreach (var entry in Catalog.Where(c => c.Available && c.Command != null && (!c.Developer || developerMode)))
        {
            // Each entry has its own try, so a failure on one button is logged and the remaining
            // buttons are still built.
            try
            {
                if (!panels.TryGetValue(entry.Panel, out var panel))
                {
                    panels[entry.Panel] = panel = app.CreateRibbonPanel(Tab, entry.Panel);
                }

                // Tool and developer entries get ProjectAvailability and the rest get
                // AlwaysAvailable; for example Takeoff gets ProjectAvailability, while About gets
                // AlwaysAvailable.
                var locked = entry.Tool || entry.Developer;
                // The button runs the command class, named by its full type name, from the
                // assembly at AddinInfo.AssemblyPath, and the entry Id becomes the button's
                // internal name.
                PushButtonData data = new(entry.Id, entry.Text, AddinInfo.AssemblyPath, entry.Command.FullName)
                {
                    ToolTip = entry.Tip,
                    AvailabilityClassName = locked ? typeof(ProjectAvailability).FullName : typeof(AlwaysAvailable).FullName
                };
                // AddItem returns the created item, which is kept for the icons and for later show
                // and hide.
                var button = panel.AddItem(data);
                // Entries without an icon keep a button with no images set here.
                if (entry.Icon != null)
                {
                    HostTheme.SetIcons(button, entry.Icon.Value);
                }

                if (entry.Tool)
                {
                    Items[entry.Id] = button;
                    // Panels records only panels holding at least one tool; the Setwise and
                    // Developer panels hold only entries with Tool false, so ApplyHiddenTools
                    // never hides them.
                    Panels[entry.Panel] = panel;
                }
            }
            catch (Exception ex)
            {
                // The entry Id in the message identifies which button failed.
                Log.Error($"Ribbon button {entry.Id}", ex);
            }
        }

        // Runs after every button is recorded, so the saved choices apply to the ribbon as soon as
        // it appears.
        ApplyHiddenTools();
    }

    /// <summary>
    /// Every tool on the ribbon, with the panel it sits on: the buttons you can show or hide.
    /// </summary>
    /// <remarks>Built from the catalogue, so the same rule decides them everywhere.</remarks>
    public static IReadOnlyList<RibbonToolEntry> Tools() =>
        Catalog.Where(c => c.Available && c.Tool && c.Command != null)
               .Select(c => new RibbonToolEntry(c.Id, c.Panel, RibbonToolEntry.OneLine(c.Text))).ToList();

    /// <summary>Applies your ribbon choices: every button you left off the ribbon is hidden, and an empty panel goes with it.</summary>
    /// <remarks>
    /// A hidden button is not gone for good: turning its tool back on puts its button back. Called when the ribbon
    /// is built.
    /// </remarks>
    public static void ApplyHiddenTools()
    {
        try
        {
            // The same tool list goes to Load and to PanelShown, so both judge against one set of
            // tools that can be hidden.
            var tools = Tools();
            var hidden = RevitTools.Core.Ribbon.RibbonChoice.Load(tools);
            foreach (var pair in Items)
            {
                // Every recorded button is set on each call, so a tool turned back on becomes
                // visible again instead of staying hidden.
                pair.Value.Visible = !hidden.Contains(pair.Key);
            }

            foreach (var pair in Panels)
            {
                // Each recorded panel's visibility is decided by its name from the tool list and
                // the hidden set, after the buttons themselves are set.
                pair.Value.Visible = RevitTools.Core.Ribbon.RibbonChoice.PanelShown(tools, pair.Key, hidden);
            }
        }
        catch (Exception ex)
        {
            // A failure part way through is logged and leaves whatever visibility was already set.
            Log.Error("Ribbon buttons", ex);
        }
    }
}
