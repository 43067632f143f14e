/*
 * The ribbon's button list: CommandEntry holds one button's panel, command name, label, icon,
 * tooltip and whether it is offered. CommandCatalog.All lists the entries in tab order.
 * RibbonTools keeps the available ones and turns each into a RibbonToolEntry, passing the label
 * through RibbonToolEntry.OneLine.
 */
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Ribbon;
using ZalveRix.Ui.Windows;

namespace ZalveRix.AutoCad.Commands
{
    /// <summary>One button on the ribbon.</summary>
    public sealed class CommandEntry
    {
        /// <summary>
        /// Stores the values as given, with no checks; icon may be null for a button without one.
        /// </summary>
        public CommandEntry(string panel, string command, string text, IconKind? icon, string tip, bool available)
        {
            Panel = panel;
            Command = command;
            Text = text;
            Icon = icon;
            Tip = tip;
            // When false, RibbonTools leaves the entry out; the entry still stays in All.
            Available = available;
        }

        public string Panel { get; }
        /// <summary>
        /// The AutoCAD command the button runs, such as ADDC; each tooltip in All ends with the
        /// same name in parentheses.
        /// </summary>
        public string Command { get; }
        /// <summary>
        /// The button label; the "\n" in values such as "Add\nCFM" marks where it splits over two
        /// lines.
        /// </summary>
        public string Text { get; }
        public IconKind? Icon { get; }
        /// <summary>
        /// Shown as the button's tooltip.
        /// </summary>
        public string Tip { get; }
        public bool Available { get; }
    }

    /// <summary>
    /// Every button the ribbon offers, in the order of the tab.
    /// </summary>
    public static class CommandCatalog
    {
        /// <summary>
        /// Array order is tab order, and equal Panel strings group the buttons: the first four
        /// entries are "Sheets" and the last seven are "Tools", so a new button goes beside the
        /// others of its panel. Every entry here is set available: true, so all 11 reach the
        /// ribbon.
        /// </summary>
        public static readonly IReadOnlyList<CommandEntry> All = new[]
        {
            new CommandEntry("Sheets", "SWNUMBERSHEETS", "Number\nSheets", IconKind.NumberSheets,
                "Fill in the sheet number (and the total) on every drawing of a set, one DWG per sheet, with a backup first and an Undo last run (SWNUMBERSHEETS).",
                available: true),
            new CommandEntry("Sheets", "SWNUMBERSHEETSUNDO", "Undo Number\nSheets", IconKind.UndoNumberSheets,
                "Undo last run of Number Sheets: put its drawings back from the backup, from any drawing. Drawings open in AutoCAD are skipped and named (SWNUMBERSHEETSUNDO).",
                available: true),
            new CommandEntry("Sheets", "SWPAGESETUP", "Batch Page\nSetup", IconKind.BatchPageSetup,
                "Give many layouts the same page setup at once: the layouts of this drawing and of other drawings you add, with a backup of each closed drawing first and an Undo last run (SWPAGESETUP).",
                available: true),
            new CommandEntry("Sheets", "SWSHEETSET", "Make the\nSheet Set", IconKind.SheetSet,
                "Make one drawing per sheet from your template: the layout tab named by the sheet number, the title block filled and the background attached. Files that exist are skipped unless you choose to replace them (backup first), and Undo last run deletes the new files (SWSHEETSET).",
                available: true),
            new CommandEntry("Tools", "SWALIGN", "Align", IconKind.Align,
                "Line up objects with a line, edge or point you pick, like Revit's Align. Click each object to move; the part nearest the click lines up and nothing is turned. U puts the last one back; Enter ends (SWALIGN, short name AA).",
                available: true),
            new CommandEntry("Tools", "SWAREA", "Area and\nExposure", IconKind.AreaExposure,
                "Click inside rooms to see each room's area and its exterior wall length (LF) and area (SF) by direction, N to NW. Stays on until Esc. Every room goes into a room log kept in the drawing, with Copy and Export to Excel. A quick check: check every number. The drawing is not changed (SWAREA).",
                available: true),
            new CommandEntry("Tools", "SWROOMS", "Room\nSchedule", IconKind.RoomSchedule,
                "List every tagged room on the floors you select with its net area, sorted by number and grouped by level, with totals. Place it as a table in the drawing or export it to Excel; Update shows what changed first. The plan is not changed (SWROOMS).",
                available: true),
            new CommandEntry("Tools", "SWISO", "Plumbing\nIsometric", IconKind.PlumbingIso,
                "Draw a schematic isometric riser of the waste and vent, or domestic water, piping you select: sizes and fixture names copied from the plan, on its own layer P-ISOM. The plan is not changed (SWISO).",
                available: true),
            new CommandEntry("Tools", "SWDUCT", "Double-Line\nDuct", IconKind.DoubleLineDuct,
                "Turn the single-line duct you select into double-line duct at its size, with elbows, branches, transitions, size labels, volume dampers, runs to diffusers and grilles and rise and drop symbols, as set in Settings, on the duct's own layer. Where two ducts cross you say which is below. The single lines are erased; one Undo brings them back (SWDUCT).",
                available: true),
            new CommandEntry("Tools", "ADDC", "Add\nCFM", IconKind.AddCfm,
                "Select CFM and GPM tags and see their totals, what was added and a log, with a switch to keep a running total. A quick check: check every number. Nothing in the drawing is changed (ADDC).",
                available: true),
            new CommandEntry("Tools", "EXDWG", "Open Drawing\nFolder", IconKind.OpenDrawingFolder,
                "Open the folder of this drawing in Windows Explorer, with the drawing selected (EXDWG).",
                available: true),
        };

        /// <summary>The available buttons as ribbon tool entries: command, panel and one-line label.</summary>
        public static IReadOnlyList<RibbonToolEntry> RibbonTools()
        {
            // Where keeps the order of All, and each call builds a new list; for example, setting
            // one entry to available: false would leave 10 tools with that one skipped and the
            // rest in their places.
            return All
                .Where(c => c.Available)
                .Select(c => new RibbonToolEntry(c.Command, c.Panel, RibbonToolEntry.OneLine(c.Text)))
                .ToList();
        }

    }
}
