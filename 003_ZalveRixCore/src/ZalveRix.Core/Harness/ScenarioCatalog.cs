/*
 * Holds the end to end scenarios as one fixed, ordered list of twelve, built once when the type is
 * first used. For hands that list to a caller choosing what to run, whatever host is named. Get
 * finds a single scenario in the same list by its id and throws when no entry matches, so each id
 * can be used by both without a second list to keep in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.Harness
{
    /// <summary>
    /// The end to end scenarios, in the order they run.
    /// </summary>
    public static class ScenarioCatalog
    {
        /// <summary>The scenarios for a host; every host runs the AutoCAD ones.</summary>
        public static IReadOnlyList<Scenario> For(string host)
        {
            // The host argument is not read, so any value, null included, gets the same list
            // instance, in the same order.
            return AutoCad;
        }

        /// <summary>
        /// Lookup is by exact, case-sensitive match on Id: "SA03" finds the Number Sheets scenario,
        /// while "sa03", a null or an unknown id throws an ArgumentException naming the parameter
        /// "id".
        /// </summary>
        public static Scenario Get(string id)
        {
            // FirstOrDefault returns the first match. The ids SA01 to SA12 are all different, so
            // at most one entry can match.
            return AutoCad.FirstOrDefault(s => s.Id == id)
                ?? throw new ArgumentException("No scenario " + id, "id");
        }

        /// <summary>
        /// The array order is the run order. SA01 checks the add-in load and SA12 checks the close
        /// without saving, so a new scenario belongs between them, with an id not already in use so
        /// that Get still finds one entry.
        /// </summary>
        public static IReadOnlyList<Scenario> AutoCad { get; } = new Scenario[]
        {
            new Scenario("SA01", "Add-in", "Add-in loaded in the Core Console",
                "Setwise for AutoCAD loads in accoreconsole with the expected version, only the self-test drawing is open and it was saved into the run folder first."),
            new Scenario("SA02", "Ribbon and commands", "Every tool has its command",
                "Every tool in the command list has a command method of the same name in a registered command class, with no name used twice, and the list of tools Settings can hide matches it."),
            new Scenario("SA03", "Number Sheets", "Number a set of three drawings, then Undo last run",
                "Three drawings made for the run get the numbers 1, 2 and 3 at the picked spot, each is backed up first, and Undo last run puts all three back as they were."),
            new Scenario("SA04", "Batch Page Setup", "One page setup on two layouts and a second drawing, then Undo last run",
                "The layouts of the open drawing and of a second, closed drawing all take the chosen page setup, the closed drawing is backed up first, and Undo last run puts the closed drawing back."),
            new Scenario("SA05", "Align", "Line up a line, a text and a block",
                "Each object slides straight across to the reference line and nothing moves along it: the line and the block's edge land on the reference."),
            new Scenario("SA06", "Area and Exterior Exposure", "Setup, one room, the room log",
                "The setup is stored in the drawing and read back the same, the room around a point in a drawn plan is found from the wall layer with the right area, and the room log is kept in the drawing."),
            new Scenario("SA07", "Room Schedule", "Place a schedule from a drawn plan with tags",
                "The tagged rooms are found with their numbers, names and areas, the table is placed as one group of lines and MText, and the total is the sum of the rooms."),
            new Scenario("SA08", "Plumbing Isometric", "Draw a toilet room's waste piping, then Update",
                "The diagram is one group on layer P-ISOM whose text is all MText, and after the plan changes Update replaces the group with a new one in the same place."),
            new Scenario("SA09", "Double-Line Duct", "A main with a branch and a crossing",
                "With an answer for the crossing, the single lines become double lines on the ducts' own layers and the single lines that were drawn are erased."),
            new Scenario("SA10", "Make the Sheet Set", "Two sheets from a template, then Undo last run",
                "Two drawings are made from a generated template with the title block's number and title filled and the background attached by a relative path, and Undo last run deletes both."),
            new Scenario("SA11", "Settings", "Hidden ribbon tools are kept",
                "Two tools hidden in Settings are read back as hidden, and showing all again reads back as none hidden."),
            new Scenario("SA12", "Desk drive rule 2", "Close without saving",
                "The run wrote nothing outside its run folder and the drawing it worked in is discarded without saving."),
        };
    }
}
