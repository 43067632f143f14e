/*
 * Runs the sheet set dialog in a loop and turns its buttons into picks made in the template
 * drawing. Each pass shows the dialog modally with the shared job and the saved memory. Close ends
 * the command and drops the job. Any other action first makes sure the template is the current
 * drawing, then asks for either an attribute and what it holds, or a paper-space point for the
 * number or title. Each pick is written into the job and saved to disk before the dialog is shown
 * again, so the next pass sees it.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ZalveRix.AutoCad.NumberSheets;
using ZalveRix.AutoCad.SheetSet;
using ZalveRix.Core.SheetSet;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;
using ZalveRix.Ui.Windows;

namespace ZalveRix.AutoCad.Commands
{
    /// <summary>
    /// Make the Sheet Set (SWSHEETSET). Shows the sheet set dialog for a title block template.
    /// <para>
    /// The dialog can send the command back to pick something in the template — a field, where the
    /// number goes, where the title goes — and then it is shown again. Each pick is remembered with
    /// the template. The template is opened and made active first if it is not the current drawing.
    /// </para>
    /// </summary>
    public static class SheetSetCommands
    {
        /// <summary>
        /// The job is static so it outlasts one run of the command: after the template had to be
        /// opened, the next run starts from the same job. Only Close sets it back to null.
        /// </summary>
        static SheetSetJob job;

        public static void MakeSheetSet(CommandContext context)
        {
            job = job ?? new SheetSetJob();
            SheetSetMemory memory = SheetSetMemory.Load(AppPaths.SheetSetMemory);
            ISheetSetHost host = new SheetSetHost();

            // The loop is capped at 50 passes. After the fiftieth pick the command ends without
            // showing the dialog again.
            for (int pass = 0; pass < 50; pass++)
            {
                SheetSetWindow dialog = new SheetSetWindow(context.Owner, host, job, memory);
                Application.ShowModalWindow(context.Owner, dialog, false);

                if (dialog.Action == SheetSetAction.Close)
                {
                    job = null;
                    return;
                }

                // The job is kept when the command stops here, so running it again in the template
                // continues the same job.
                if (!TemplateIsCurrent(context, job.Template))
                    return;

                // The memory is read from disk again after each dialog, so the pick starts from
                // the saved state and not from the copy loaded before the dialog.
                memory = SheetSetMemory.Load(AppPaths.SheetSetMemory);

                // Any action other than Close and PickField is a spot pick. PickNumberSpot picks
                // the number spot and every other action picks the title spot.
                if (dialog.Action == SheetSetAction.PickField)
                    PickField(context, job, memory);
                else
                    PickSpot(context, job, memory, dialog.Action == SheetSetAction.PickNumberSpot);
            }
        }

        // A template you pick by hand can be any drawing. If it is not the current one it is opened
        // and made active, and the command stops there.
        static bool TemplateIsCurrent(CommandContext context, string template)
        {
            // When the template is already the current drawing, nothing is opened and the pick
            // goes ahead.
            if (OpenDrawings.Same(context.Document.Name, template)) return true;

            Document open = OpenDrawings.Find(template);

            try
            {
                if (open == null)
                {
                    // The second argument of DocumentManager.Open opens the drawing read only.
                    open = Application.DocumentManager.Open(template, true);
                    OpenDrawings.Opened(template);
                }

                OpenDrawings.MakeActive(open, "Make the Sheet Set pick");
            }
            catch (System.Exception x) when (x is Autodesk.AutoCAD.Runtime.Exception || x is InvalidOperationException)
            {
                Log.Warn("Make the Sheet Set could not open the template " + template + ": " + x.Message);
                context.Say("Make the Sheet Set: the template could not be opened (" + x.Message + ").");
                return false;
            }

            try
            {
                // The message goes to the template's own command line. If that fails it goes
                // through the context instead. Both ways return false, so no pick is made in this
                // run.
                open.Editor.WriteMessage("\nThe template is now open, read only. Run Make the Sheet Set again (SWSHEETSET) here and click the same button to pick in it.");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                context.Say("The template is now open, read only. Run Make the Sheet Set again (SWSHEETSET) here and click the same button to pick in it.");
            }
            return false;
        }

        // Number and title go in one field each: choosing one for a field clears it from any other.
        static void PickField(CommandContext context, SheetSetJob job, SheetSetMemory memory)
        {
            Editor editor = context.Editor;

            // AllowNone lets Enter end the prompt. Any status but OK returns with nothing changed,
            // and the dialog is shown again.
            PromptNestedEntityOptions nested = new PromptNestedEntityOptions("\nClick a field (attribute) of the title block in the template: ")
            {
                AllowNone = true,
            };
            // A nested pick is used so an attribute inside a block insert can be clicked directly.
            PromptNestedEntityResult got = editor.GetNestedEntity(nested);
            if (got.Status != PromptStatus.OK) return;

            string tag;

            using (OpenCloseTransaction tx = context.Database.TransactionManager.StartOpenCloseTransaction())
            {
                DBObject entity = tx.GetObject(got.ObjectId, OpenMode.ForRead);

                // An attribute reference or an attribute definition gives its tag. Anything else
                // gives an empty tag, which is refused below.
                if (entity is AttributeReference reference) tag = reference.Tag;
                else tag = (entity as AttributeDefinition)?.Tag ?? string.Empty;
            }

            if (tag.Length == 0)
            {
                context.Say("That is not a field of a block. Click the text of a title block field (an attribute).");
                return;
            }

            // Tags match without regard to case, so "sheet_no" finds the field "SHEET_NO".
            FieldMatch match = job.Fields.FirstOrDefault(f => string.Equals(f.Tag, tag, StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                context.Say("The field " + tag + " is not in the block " + (job.Read?.BlockName ?? string.Empty) + " the sheets are filled from.");
                return;
            }

            PromptKeywordOptions asked = new PromptKeywordOptions(
                "\nWhat goes in " + tag + "? [Number/Title/Project/Date/Leave]", "Number Title Project Date Leave")
            {
                AllowNone = false,
            };
            // The default keyword is the field's current choice, or Title when the field is set to
            // Leave. For example, a field holding Number offers Number.
            asked.Keywords.Default = match.Field == TitleField.Leave ? "Title" : match.Field.ToString();

            PromptResult result = editor.GetKeywords(asked);
            if (result.Status != PromptStatus.OK) return;

            // The keyword is parsed by name into TitleField. A keyword with no matching member
            // ends the pick with nothing changed.
            if (!Enum.TryParse(result.StringResult, out TitleField chosen)) return;

            // Project, Date and Leave may sit on several fields. For example, if SHEET_NO holds
            // Number and Number is then given to DWG_NO, SHEET_NO becomes Leave.
            if (chosen == TitleField.Number || chosen == TitleField.Title)
            {
                foreach (FieldMatch other in job.Fields.Where(f => !ReferenceEquals(f, match) && f.Field == chosen))
                {
                    other.Field = TitleField.Leave;
                    other.Guessed = false;
                }
            }

            match.Field = chosen;
            match.Guessed = false;

            // The whole field list is stored under the template and written to disk at once.
            memory.SetFields(job.Template, job.Fields);
            memory.Save(AppPaths.SheetSetMemory);

            context.Say(tag + " gets " + FieldMatcher.Words(chosen).ToLowerInvariant() + ". Remembered with this template.");
        }

        static void PickSpot(CommandContext context, SheetSetJob job, SheetSetMemory memory, bool number)
        {
            // With no layout known from the job, the current layout is left as it is.
            string required = job.Read?.Layout ?? string.Empty;
            string active;

            try { active = LayoutManager.Current.CurrentLayout; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { active = string.Empty; }

            if (required.Length > 0 && !string.Equals(active, required, StringComparison.OrdinalIgnoreCase))
            {
                try { LayoutManager.Current.CurrentLayout = required; }
                catch (Autodesk.AutoCAD.Runtime.Exception x)
                {
                    context.Say("Make the Sheet Set: switch to the layout tab " + required + " first (" + x.Message + ").");
                    return;
                }
            }

            // The text goes on the paper, not in a viewport: the pick is made in paper space.
            if (CommandContext.IntVariable("CVPORT") != 1)
            {
                context.Say("Make the Sheet Set: switched to paper space for the pick (the text goes on the paper, not in a viewport).");

                // If the switch fails, the command returns without another message; the one above
                // has already been shown.
                try { context.Editor.SwitchToPaperSpace(); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { return; }
            }

            PromptPointOptions options = new PromptPointOptions(
                number ? "\nClick where the sheet number goes on the template's layout: " : "\nClick where the sheet title goes on the template's layout: ")
            {
                AllowNone = true,
            };

            PromptPointResult got = context.Editor.GetPoint(options);
            if (got.Status != PromptStatus.OK) return;

            // GetPoint returns UCS coordinates, and the current UCS matrix turns them into world
            // coordinates. For example, with the UCS origin at 10,5, a click at 2,3 is stored as
            // 12,8. Only X and Y are kept.
            Point3d spot = got.Value.TransformBy(context.Editor.CurrentUserCoordinateSystem);
            // Spots come from the job, else from the memory for this template, else new. Setting
            // the number spot therefore keeps a title spot picked earlier.
            TextSpots spots = job.Spots ?? memory.SpotsFor(job.Template) ?? new TextSpots();

            if (number)
            {
                spots.NumberX = spot.X;
                spots.NumberY = spot.Y;
                spots.HasNumber = true;
            }
            else
            {
                spots.TitleX = spot.X;
                spots.TitleY = spot.Y;
                spots.HasTitle = true;
            }

            job.Spots = spots;
            memory.SetSpots(job.Template, spots);
            memory.Save(AppPaths.SheetSetMemory);

            context.Say((number ? "The sheet number" : "The sheet title") + " goes at " + Format(spot) + ". Remembered with this template.");
        }

        /// <summary>
        /// The culture is invariant and the format allows up to three decimals, so 12.34567 and 8
        /// give "12.346,8".
        /// </summary>
        static string Format(Point3d p) => p.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + p.Y.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
