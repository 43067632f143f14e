using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ZalveRix.AutoCad.Commands;
using ZalveRix.Core.Align;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Windows;
using WinApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ZalveRix.AutoCad.PlumbingIso
{
    // The commands' side of the plumbing isometric's fixture symbols: setting up the symbols
    // file, the symbol options the diagram commands build from it, the Fixture types window
    // loop and the read of the drawing's fixture schedule.
    internal static class IsoSymbolsFlow
    {
        // SET UP THE FIXTURE SYMBOLS: the Fixture symbols window on the saved pairs file, and
        // what came back saved into the settings as the file to use.
        public static void SetUp(CommandContext context, SymbolChoice choice)
        {
            SymbolSet? loaded = null;
            if (choice.HasFile)
            {
                // The load's problem text is dropped here. An unreadable file just shows as an
                // empty window.
                loaded = SymbolSet.Load(choice.PairsFile, out _);
            }
            // The window gets the file's path only when the load worked. A missing or unreadable
            // file opens the window empty, with no path beside it.
            FixtureSymbolsWindow window = new FixtureSymbolsWindow(
                context.Owner, loaded, loaded == null ? null : choice.PairsFile, RiserBlocks.ReadTemplate);
            WinApp.ShowModalWindow(context.Owner, window, false);
            // An empty SavedPath means the window closed without saving, so the settings stay as
            // they were.
            if (window.SavedPath.Length == 0)
            {
                return;
            }

            choice.PairsFile = window.SavedPath;
            // Saving a pairs file also turns the firm's blocks on, so the next diagram uses the
            // file just saved.
            choice.FirmBlocks = true;
            UserSettings.SaveIsoSymbols(choice);
            Log.Info("Plumbing Isometric: fixture symbols saved to " + window.SavedPath + "; "
                + window.Set.PairedCount + " types paired");
            context.Say("Plumbing Isometric: the fixture symbols are saved in "
                + System.IO.Path.GetFileName(window.SavedPath) + ".");
        }

        // The symbol options for the diagram commands, off the settings file: with the firm's
        // blocks on, the pairs file, the block boxes of its template drawing and what is wrong
        // with either, and the picks kept with the drawing. For a plan with `ask` set, the
        // Fixture types window comes first; false when it was cancelled.
        public static bool Options(
            CommandContext context,
            DiagramKind kind,
            Func<IsoDiagram> squares,
            IReadOnlyList<IsoFloor> floors,
            double unitsPerFoot,
            bool ask,
            out SymbolOptions symbols)
        {
            // symbols stays null only on the false return; every true return hands back a built
            // set of options.
            symbols = null;
            // Only the waste-and-vent diagram counts as a plan, so only it can open the Fixture
            // types window.
            bool plan = kind == DiagramKind.WasteAndVent;
            SymbolChoice choice = UserSettings.IsoSymbols();
            SymbolOptions built = new SymbolOptions
            {
                FirmBlocks = choice.FirmBlocks,
                PairsFileName = choice.FileName,
            };
            if (choice.FirmBlocks)
            {
                Dictionary<string, RiserPart>? picks;
                string? problem = null;
                // problem stays null when there is no file at all. That null is what lets the
                // set-up message below cover the never-set-up case, while a failed load reports
                // its own text.
                SymbolSet? set = choice.HasFile
                    ? SymbolSet.Load(choice.PairsFile, out problem)
                    : null;
                if (set == null)
                {
                    // The file is gone (or the symbols were never set up).
                    built.TemplateProblem = problem ?? "Set up the fixture symbols, or use the firm's file, or pick a trap at each fixture.";
                }
                else
                {
                    // Set and BlockBoxOf are kept even when the template has a problem.
                    // TemplateProblem is what tells the diagram the blocks cannot be drawn.
                    RiserTemplate template = RiserBlocks.ReadTemplate(set.TemplatePath);
                    built.Set = set;
                    built.BlockBoxOf = template.BoxOf;
                    if (template.Problem.Length > 0)
                    {
                        built.TemplateProblem = RiserSymbolText.TemplateGone(
                            System.IO.Path.GetFileName(set.TemplatePath), template.Problem);
                    }
                }
                // The picks are read even when no set loaded, so picks kept with the drawing still
                // reach the diagram.
                picks = TypeStore.Read(context.Database);
                // The window opens only when the symbols can be used: a loaded set and no template
                // problem. Because && stops at the first false, squares() is built only when the
                // window is really going to open.
                if (plan && ask && built.Set != null && built.TemplateProblem.Length == 0
                    && !AskTypes(context, squares(), picks, floors, unitsPerFoot))
                {
                    return false;
                }

                // On OK, AskTypes refilled this same dictionary in place, so the picks from the
                // window are the ones handed on.
                built.Picks = picks;
            }

            symbols = built;
            return true;
        }

        // One log line with how the drawing's symbols came out: firm fixtures, trap fixtures,
        // tags with no type, cleanouts and VTRs. Nothing when there is no plan.
        public static void LogPlan(IsoDiagram diagram)
        {
            SymbolPlan? plan = RiserSymbols.PlanOf(diagram);
            if (plan == null)
            {
                return;
            }

            Log.Info("Plumbing Isometric: symbols: " + plan.FirmFixtures + " firm, "
                + plan.TrapFixtures + " traps, " + plan.TrapOnly.Count + " tag(s) with no type, "
                + plan.Cleanouts + " cleanouts, " + plan.Vtrs + " VTR");
        }

        // The Fixture types window loop: the drawing's tags with the picks so far, opened again
        // after a schedule read or a zoom to a tag. Cancel leaves the picks as they were; OK
        // copies the picks into the caller's dictionary and keeps them with the drawing.
        static bool AskTypes(
            CommandContext context,
            IsoDiagram diagram,
            Dictionary<string, RiserPart> picks,
            IReadOnlyList<IsoFloor> floors,
            double unitsPerFoot)
        {
            string schedule = string.Empty;        // the report of the last schedule read
            bool typed = false;                    // the window's show-typed switch, kept between passes
            // The window edits an ordinal copy, so Cancel leaves the caller's dictionary
            // untouched. Tags in the copy compare case-sensitively.
            Dictionary<string, RiserPart> working = new Dictionary<string, RiserPart>(picks, System.StringComparer.Ordinal);
            for (int pass = 0; pass < 50; pass++) // a bound on the passes
            {
                List<TagTypeRow> rows = RiserSymbols.TagRows(diagram, working);
                // Only the first pass can skip the window. After a schedule read or a zoom, the
                // window opens again even if every tag now has a type.
                if (pass == 0 && rows.All(r => r.Type != null))
                {
                    return true; // nothing untyped on the first look
                }

                FixtureTypesWindow window = new FixtureTypesWindow(context.Owner, rows, working, schedule, floors.Count == 1, typed);
                WinApp.ShowModalWindow(context.Owner, window, false);
                typed = window.ShowTyped;
                switch (window.Action)
                {
                    case TagTypeAction.Cancel:
                        return false;
                    case TagTypeAction.ReadSchedule:
                        // The report is shown in the next window. It is empty when the selection
                        // was cancelled.
                        schedule = ReadSchedule(context, rows, working);
                        continue; // the grid again, with what the table said now filled in
                    case TagTypeAction.ZoomToTag:
                        TagTypeRow? tag = rows.FirstOrDefault(r => r.Tag == window.ZoomTag);
                        // The tag's plan point is offset by floors[0].Point, so zooming only works
                        // with a single floor. With more floors the list simply opens again.
                        if (tag != null && floors.Count == 1)
                        {
                            FixturePoint fx = tag.First.Fixture;
                            Vec at = tag.First.PlanAt + floors[0].Point;
                            // For example, a fixture 30 units across gives 180. With 12 units to
                            // the foot the minimum is 144, so the view height is 180.
                            IsoCommand.ZoomTo(
                                context.Editor,
                                at,
                                System.Math.Max(
                                    System.Math.Max(fx.Max.X - fx.Min.X, fx.Max.Y - fx.Min.Y) * 6,
                                    unitsPerFoot * 12)); // six times the fixture, and at least 12 foot
                            // The prompt holds the view until Enter. Any answer, including Escape,
                            // goes back to the list.
                            context.Editor.GetString(new PromptStringOptions("\nPress Enter to go back to the list of tags: ") { AllowSpaces = true });
                        }

                        break;
                    default: // OK: the working copy into the caller's dictionary
                        // Clearing and refilling, rather than swapping dictionaries, keeps the
                        // caller's reference valid while making it equal to the working copy.
                        picks.Clear();
                        foreach (KeyValuePair<string, RiserPart> kv in working)
                        {
                            picks[kv.Key] = kv.Value;
                        }

                        TypeStore.Write(context.Document, picks); // remembered per drawing: next time opens with these
                        return true;
                }
            }

            // If all 50 passes run out, the function returns true with the caller's picks as they
            // were before the window.
            return true;
        }

        // The drawing's fixture schedule: the picked tables' cells, and the picked texts put
        // back together into rows, read into types. A type the schedule gives fills a tag with
        // no pick yet, or replaces a pick the user did not save. Returns the window's report.
        static string ReadSchedule(
            CommandContext context,
            IReadOnlyList<TagTypeRow> rows,
            Dictionary<string, RiserPart> working)
        {
            // The DXF start code limits the pick to tables, single-line text and multiline text.
            SelectionFilter all = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "ACAD_TABLE,TEXT,MTEXT"),
            });
            PromptSelectionResult picked = context.Editor.GetSelection(
                new PromptSelectionOptions { MessageForAdding = "\nSelect the plumbing fixture schedule (a table, or its lines and text): " }, all);
            if (picked.Status != PromptStatus.OK)
            {
                return string.Empty; // nothing chosen: nothing changed
            }

            List<IReadOnlyList<string>> tableRows = new List<IReadOnlyList<string>>();
            List<ScheduleWord> words = new List<ScheduleWord>();
            try
            {
                using (OpenCloseTransaction tr = context.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in picked.Value.GetObjectIds())
                    {
                        switch (tr.GetObject(id, OpenMode.ForRead))
                        {
                            case Table table:
                                for (int row = 0; row < table.Rows.Count; row++)
                                {
                                    List<string> cells = new List<string>();
                                    for (int col = 0; col < table.Columns.Count; col++)
                                    {
                                        // A null cell becomes an empty string, so every row keeps
                                        // one entry per column.
                                        cells.Add(table.Cells[row, col].TextString ?? string.Empty);
                                    }

                                    tableRows.Add(cells);
                                }
                                break;
                            case MText m:
                                // MText.Text is the text without its formatting codes, which is
                                // what the schedule reader works on.
                                words.Add(new ScheduleWord(new Vec(m.Location.X, m.Location.Y), m.Text, m.TextHeight));
                                break;
                            case DBText t:
                                words.Add(new ScheduleWord(new Vec(t.Position.X, t.Position.Y), t.TextString, t.Height));
                                break;
                        }
                    }

                    tr.Commit();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception bad)
            {
                Log.Warn("Plumbing Isometric: could not read the fixture schedule: " + bad.Message);
            }

            // The loose texts are put together into rows and added after the table rows. Both
            // kinds go through one read.
            tableRows.AddRange(FixtureSchedule.RowsOf(words));

            // ownRows is the reader's own row count. found and none count only this diagram's
            // tags.
            IReadOnlyDictionary<string, RiserPart> fromDrawing = FixtureSchedule.Read(tableRows, out int ownRows);
            int found = 0, none = 0;
            foreach (TagTypeRow row in rows)
            {
                if (fromDrawing.TryGetValue(row.Tag, out RiserPart part))
                {
                    // A pick the user saved stays; any other pick gives way to the schedule.
                    if (!working.ContainsKey(row.Tag) || row.Source != TypeSource.Picked)
                    {
                        working[row.Tag] = part;
                    }

                    // found counts every tag the schedule names, including one whose saved pick
                    // was kept.
                    found++;
                }
                else
                {
                    none++;
                }
            }

            Log.Info("Plumbing Isometric: read the fixture schedule: " + ownRows + " rows, " + found + " tags typed");
            return RiserSymbolText.ScheduleRead(ownRows, found, none);
        }
    }
}
