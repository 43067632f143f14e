/*
 * Builds one of ten invented acceptance-test models in a new Revit project, but only when the
 * developer unlock is on and the document is neither workshared nor saved. Run checks the gate,
 * then walks up to three levels of task dialogs to pick a SyntheticModelKind. Build asks
 * SyntheticModelBuilder for a precheck message and then builds inside a single transaction run
 * through BulkEdit. After a successful commit, the Styles, Layout and ViewPlacer kinds also write
 * a standard file or a settings section from what the builder exposes. A log list and a warnings
 * list pass through every step and fill the closing dialog and the log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.Layout;
using RevitTools.Core.Placement;
using RevitTools.Core.Popups;
using RevitTools.Core.Styles;
using RevitTools.Core.Synthetic;
using RevitTools.Revit.Developer;
using RevitTools.Revit.Worksharing;

namespace RevitTools.Revit.Commands;

/// <summary>
/// Developer-only: build a small standard model for an acceptance test, in the current
/// new, non-workshared, unsaved project, from code - so the test data is identical on
/// every machine and invented (never a copy of a client model). Refuses anywhere a
/// save could reach the project.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class SyntheticModelCommand : CommandBase
{
    protected override string Name => "Create synthetic test model";
    protected override bool Modifies => true;

    /// <summary>The developer gate: off without the hidden unlock.</summary>
    public static bool Enabled()
    {
        // Any failure while reading or parsing the developer section counts as off, so a damaged
        // settings file leaves the command disabled and only logs the error.
        try
        {
            DeveloperSettings settings = DeveloperSettings.FromJson(
                SettingsFile.Default.ReadSection("developer"));
            // The result depends on both the SyntheticTestModels setting and AppPaths.Root, and
            // DeveloperUnlock decides it from those two values.
            return DeveloperUnlock.IsOn(settings.SyntheticTestModels, AppPaths.Root);
        }
        catch (Exception ex)
        {
            Log.Error("Developer settings", ex);
            return false;
        }
    }

    protected override Result Run(UIApplication app, UIDocument uidoc)
    {
        Document doc = uidoc.Document;
        // The gate is checked before anything touches the document, so a disabled run returns
        // Cancelled with no change.
        if (!Enabled())
        {
            ThemedTaskDialog.Tell("Developer commands are off",
                "They are for building test models only.");
            return Result.Cancelled;
        }

        // An empty PathName means the document has never been saved. A workshared document is
        // refused even while unsaved, so the model is only built in a project that has no file or
        // central model yet.
        if (doc.IsWorkshared || !string.IsNullOrEmpty(doc.PathName))
        {
            ThemedTaskDialog.Tell("Start a new project first",
                "Create synthetic test model works only in a new, unsaved, non-workshared project, " +
                "so it can never change a real model.\n\nStart a new project (File > New > Project, " +
                "the default Mechanical template), then run it again.");
            return Result.Cancelled;
        }

        // kind is assigned on every path that reaches Build. Every other branch returns Cancelled,
        // which C#'s definite-assignment rule needs for the later use.
        SyntheticModelKind kind;
        // Cancel is the default button, so dismissing this dialog or any sub-dialog below picks
        // nothing and ends in Cancelled.
        var pick = new ThemedTaskDialog("Setwise: Synthetic test model")
        {
            MainInstruction = "Which acceptance-test model?",
            MainContent = "The model is built in this new project from code, with invented values only. " +
                          "One Ctrl+Z removes it.",
            CommonButtons = TaskDialogCommonButtons.Cancel,
            DefaultButton = TaskDialogResult.Cancel
        };
        pick.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "M2 Diffuser Count",
            "20 diffusers of two types on Level 1 and 4 on Level 2; sheets M-101, M-102 " +
            "(one hidden), M-501 (enlarged), M-601 (two viewports, same area).");
        pick.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "M4 Open Ends",
            "A pipe run with a tee, a free tee branch and a cap, a terminal on no system, " +
            "equipment; on Level 2 two pipe ends 1/4\" apart.");
        pick.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Edit tools (G2 Sheets, G5 Style Cleanup, G4 Sheet Layout, VP1 Place Views)...",
            "The models for Sheets, Style Cleanup, Sheet Layout and Place Views.");
        pick.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "MEP checks (DV1 Duct Velocity, OA1 Outside Air, FU1 Fixture Units)...",
            "The models for Duct Velocity and Friction, Outside Air Check and Fixture Unit Totals (desk drive 2026-11-24, F3).");
        // Links 1 and 2 pick a model directly, while links 3 and 4 open a second dialog. Link 4 is
        // tested before link 3, which has no effect because the results are exclusive.
        TaskDialogResult chosen = pick.Show();
        if (chosen == TaskDialogResult.CommandLink1)
        {
            kind = SyntheticModelKind.DeviceCount;
        }
        else if (chosen == TaskDialogResult.CommandLink2)
        {
            kind = SyntheticModelKind.OpenEnds;
        }
        else if (chosen == TaskDialogResult.CommandLink4)
        {
            // This is the second level for the three MEP check models. Any answer other than its
            // three links, including Cancel, leaves the command without changes.
            var mep = new ThemedTaskDialog("Setwise: Synthetic test model")
            {
                MainInstruction = "Which MEP check model?",
                MainContent = "Built in this new project from code, with invented values only. One Ctrl+Z removes it.",
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            mep.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "DV1 Duct Velocity",
                "Air terminals at 400, 1,200 and 0 CFM on supply and 800 CFM on return, " +
                "each with a short duct from its connector, and one 12 x 8 duct on no system. " +
                "The log lists what Revit gives each duct.");
            mep.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "OA1 Outside Air",
                "Six named rooms of 300 sq ft on Level 1 (OFFICE twice, CONFERENCE, CORRIDOR, " +
                "BREAK ROOM, STORAGE), one OFFICE on Level 2, and one room not placed. Bounded " +
                "by room separation lines.");
            mep.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "FU1 Fixture Units",
                "Eight fixtures of three types (Water Closet, Lavatory, Kitchen Sink) on two " +
                "levels, on a sanitary and a cold water system per level, one on no system. " +
                "Needs a plumbing fixture family loaded.");
            TaskDialogResult mepChosen = mep.Show();
            if (mepChosen == TaskDialogResult.CommandLink1)
            {
                kind = SyntheticModelKind.DuctVelocity;
            }
            else if (mepChosen == TaskDialogResult.CommandLink2)
            {
                kind = SyntheticModelKind.OutsideAir;
            }
            else if (mepChosen == TaskDialogResult.CommandLink3)
            {
                kind = SyntheticModelKind.FixtureUnits;
            }
            else
            {
                return Result.Cancelled;
            }
        }
        else if (chosen == TaskDialogResult.CommandLink3)
        {
            // This is the second level for the edit-tool models. Its link 4 opens a third level
            // instead of naming a model.
            var picker = new ThemedTaskDialog("Setwise: Synthetic test model")
            {
                MainInstruction = "Which edit-tool model?",
                MainContent = "Built in this new project from code, with invented values only. " +
                              "One Ctrl+Z removes it.",
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            picker.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "G2 Sheets",
                "40 sheets (M-1 to M-12, P-1 to P-8, E-1 to E-20), a placeholder, a sheet out of " +
                "the sheet list, two title block types, shared parameters on sheets, title blocks " +
                "and the type, and values for tests/fixtures/g6_fill.xlsx.");
            picker.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "G5 Style Cleanup",
                "8 text types (3 standard) and 6 dimension types (3 standard), notes on a plan " +
                "placed on sheet G5-101 and in a drafting view, one note in a detail group, linear " +
                "dimensions. Writes the test standard file.");
            picker.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "G5 template source (a second new project)",
                "The standard types to copy in: one missing from the G5 model, one whose name " +
                "exists there with other properties.");
            picker.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "G4 Sheet Layout or VP1 Place Views...",
                "The Sheet Layout model (G4) or the Place Views model (VP1).");
            TaskDialogResult picked = picker.Show();
            if (picked == TaskDialogResult.CommandLink1)
            {
                kind = SyntheticModelKind.Sheets;
            }
            else if (picked == TaskDialogResult.CommandLink2)
            {
                kind = SyntheticModelKind.Styles;
            }
            else if (picked == TaskDialogResult.CommandLink3)
            {
                kind = SyntheticModelKind.StylesTemplate;
            }
            else if (picked == TaskDialogResult.CommandLink4)
            {
                // This is the third level, which chooses between the G4 Sheet Layout and the VP1
                // Place Views models. Both also write settings after the build, through
                // WriteKeepOut and WritePlacer.
                var sub = new ThemedTaskDialog("Setwise: Synthetic test model")
                {
                    MainInstruction = "Which model?",
                    MainContent = "Built in this new project from code, with invented values only. " +
                                  "One Ctrl+Z removes it.",
                    CommonButtons = TaskDialogCommonButtons.Cancel,
                    DefaultButton = TaskDialogResult.Cancel
                };
                sub.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "G4 Sheet Layout",
                    "Two grids, three 1:96 floor plans with different crops on sheets G4-101 to " +
                    "G4-103 placed out of line, a 1:48 enlarged plan (G4-104), a pinned plan " +
                    "(G4-105), and a legend over the title strip of G4-101. Writes the title strip " +
                    "keep-out zone to your settings.");
                sub.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "VP1 Place Views",
                    "Sheet VP-101 with a drafting view in the top left corner, a placeholder VP-103, " +
                    "12 drafting details of four sizes, an empty and an oversize drafting view, a " +
                    "legend copy and a schedule, all on no sheet. Writes the placement area and the " +
                    "new-sheet rule (VP- from 102) to your settings.");
                TaskDialogResult inner = sub.Show();
                if (inner == TaskDialogResult.CommandLink1)
                {
                    kind = SyntheticModelKind.Layout;
                }
                else if (inner == TaskDialogResult.CommandLink2)
                {
                    kind = SyntheticModelKind.ViewPlacer;
                }
                else return Result.Cancelled;
            }
            else return Result.Cancelled;
        }
        else return Result.Cancelled;

        // The builder appends its progress lines to log, and BulkEdit collects its messages in
        // warnings. Both lists are read after Build returns.
        var log = new List<string>();
        var warnings = new List<string>();
        // A non-null return is the precheck's refusal message, and in that case no transaction was
        // started. The ok flag matters only when the return is null.
        string? required = Build(doc, kind, log, warnings, out bool ok);
        if (required != null)
        {
            ThemedTaskDialog.Tell("Nothing was created", required, PopupKind.Error);
            return Result.Cancelled;
        }

        // Each log line becomes a "- " bullet in the main content. Only the first 30 warnings go
        // into the expanded section, so a long failure list stays readable.
        new ThemedTaskDialog("Setwise: Synthetic test model")
        {
            MainInstruction = ok ? "Synthetic test model built" : "Nothing was created",
            Kind = ok ? PopupKind.Good : PopupKind.Error,
            MainContent = string.Join("\n", log.Select(l => "- " + l)),
            ExpandedContent = warnings.Count == 0 ? string.Empty
                : string.Join("\n", warnings.Take(30))
        }.Show();
        // A rolled-back build reports Cancelled, just like a refusal.
        return ok ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>Build inside one transaction.</summary>
    internal static string? Build(Document doc, SyntheticModelKind kind, List<string> log,
        List<string> warnings, out bool ok)
    {
        // ok starts false, so an early return from the precheck reports that nothing was built.
        ok = false;
        // The builder shares the caller's log list. Its precheck runs before any transaction, so a
        // refusal leaves the document untouched.
        var builder = new SyntheticModelBuilder(doc, log);
        string? required = builder.Precheck(kind);
        if (required != null) return required;

        // BulkEdit receives a factory for the transaction and the warnings list. The lambda throws
        // when Revit does not commit, and the message joins the warnings gathered so far, so the
        // failure reaches BulkEdit as an exception.
        ok = BulkEdit.Run(doc, "Setwise: synthetic test model", start =>
        {
            Transaction t = start("Build synthetic test model");
            t.Start();
            builder.Build(kind);
            if (t.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException("Revit did not accept the model: " +
                    string.Join("; ", warnings));
            }
        }, warnings, false);

        // The standard file and the settings sections are written only after a successful commit
        // and outside the transaction. A rolled-back model writes nothing, and undoing the model
        // does not remove these files.
        if (ok && kind == SyntheticModelKind.Styles)
        {
            WriteStandard(log);
        }

        if (ok && kind == SyntheticModelKind.Layout)
        {
            WriteKeepOut(builder, log);
        }

        if (ok && kind == SyntheticModelKind.ViewPlacer)
        {
            WritePlacer(builder, log);
        }

        // The log entry is written whether or not the build succeeded. The method still returns
        // null on a rollback, so callers learn the outcome only from ok.
        Log.Info("Synthetic test model " + kind + ": " + (ok ? "built" : "rolled back") + ". " +
                 string.Join(" | ", log.Concat(warnings)));
        return null;
    }

    private static void WriteKeepOut(SyntheticModelBuilder builder, List<string> log)
    {
        // The pattern does not match when the builder recorded no zone. In that case nothing is
        // written and nothing is logged.
        if (builder.LayoutZone is not var (sheet, zone))
        {
            return;
        }

        // Only I/O and access errors are caught and turned into a log line. Any other exception
        // propagates to the caller.
        try
        {
            var settings = SettingsFile.Default;
            // The existing viewportAlign section is read first, and the zone for this sheet is set
            // on it before it is written back.
            ViewportAlignSettings layoutSettings = ViewportAlignSettings.FromJson(settings.ReadSection("viewportAlign"));
            layoutSettings.SetZone(sheet, zone);
            settings.WriteSection("viewportAlign", layoutSettings.ToJson());
            log.Add("Keep-out zone \"" + zone.Name + "\" saved in your settings for " +
                    sheet + " (" + zone.Box.SizeText() + ").");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            log.Add("The keep-out zone was not saved (" + ex.Message + ").");
        }
    }

    private static void WritePlacer(SyntheticModelBuilder builder, List<string> log)
    {
        // The deconstruction fails when the builder recorded no title block, and then no settings
        // are written.
        if (builder.PlacerTitleBlock is not var (sheet, titleRect, position))
        {
            return;
        }

        try
        {
            var settings = SettingsFile.Default;
            ViewPlacerTestPlan plan = ViewPlacerTestPlan.Create(24);
            // The new placer settings are derived from the plan, the sheet's title block rectangle
            // and position, and the current viewPlacer section.
            ViewPlacerSettings placer = plan.Settings(sheet, titleRect, position,
                ViewPlacerSettings.FromJson(settings.ReadSection("viewPlacer")));
            settings.WriteSection("viewPlacer", placer.ToJson());
            // The logged area and the new-sheet rule come from the same plan that produced the
            // saved settings.
            log.Add("Place Views settings saved: placement area " + plan.Area(titleRect, position).SizeText() +
                    " for " + sheet + ", new sheets " + plan.Rule.Prefix + plan.Rule.Start +
                    " on, named \"" + plan.Rule.Name + "\".");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            log.Add("The Place Views settings were not saved (" + ex.Message + ").");
        }
    }

    private static void WriteStandard(List<string> log)
    {
        StylesPlan plan = StyleModels.Styles();
        // The path is built before the try block, so the catch block can still report a failure to
        // create the folder or save the file.
        string file = System.IO.Path.Combine(StyleStandard.DefaultFolder, plan.StandardFileName);
        try
        {
            // Directory.CreateDirectory does nothing when the folder already exists, so repeated
            // runs simply overwrite the file.
            System.IO.Directory.CreateDirectory(StyleStandard.DefaultFolder);
            plan.Standard().Save(file);
            log.Add("Test standard file written: " + file + " (open it in Style Cleanup).");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            log.Add("The test standard file was not written (" + ex.Message +
                    "); build one in Style Cleanup from the RT standard types instead.");
        }
    }
}
