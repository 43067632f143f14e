/*
 * Runs a pick that spans two commands and is handed between them through the static _pending
 * session. Start decides how the sample sheet is reached, opening it read-only when needed, and
 * stores the session. It then queues SWNUMBERSHEETSPICK in the sample drawing, where RunPick
 * checks the session, picks a layout, and prompts for a nested object. The described text and its
 * look are then applied to the session. GoBack stores the session again and queues SWNUMBERSHEETS
 * in the drawing the window came from, and the window takes it with TakePending. Finish then
 * closes a drawing the tool opened, reports the outcome and, after a successful pick, saves the
 * set and remembers the picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ZalveRix.AutoCad.Commands;
using ZalveRix.AutoCad.Logic;
using ZalveRix.Core.NumberSheets;
using ZalveRix.Ui.Diagnostics;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ZalveRix.AutoCad.NumberSheets
{
    /// <summary>
    /// The pick behind <c>SWNUMBERSHEETSPICK</c>.
    ///
    /// The window sends <c>SWNUMBERSHEETSPICK</c> to the sample sheet and ends; this class
    /// finds the sample (opening it if it was not), picks the X or the Y text from its model
    /// space or a layout, writes the picked text and where it is into the set, saves the set,
    /// and restarts the window.
    /// </summary>
    internal static class SamplePickFlow
    {
        /// <summary>The pick waiting in the sample sheet, if any.</summary>
        private static SamplePickSession _pending;

        /// <summary>
        /// Makes the drawing the command was started from active again when that is needed,
        /// and returns a context for it; the given context when no switch was needed or the
        /// drawing could not be made active.
        /// </summary>
        internal static CommandContext SwitchBack(CommandContext context)
        {
            // StartedFrom.Document is the drawing the window's command began in; with no recorded
            // origin, or when the current drawing needs no switch, the caller's context is kept
            // unchanged.
            var origin = StartedFrom.Document;
            if (origin == null || !StartedFrom.NeedsSwitchBack(context.Document))
                return context;
            // When activation fails the caller keeps working on the drawing it already has instead
            // of a context for an inactive drawing.
            if (!OpenDrawings.MakeActive(origin, "after the pick"))
                return context;
            return new CommandContext(origin);
        }

        /// <summary>
        /// Hands the waiting session over once: _pending is cleared, so a second call returns null
        /// and a later RunPick finds nothing waiting.
        /// </summary>
        internal static SamplePickSession TakePending()
        {
            var session = _pending;
            _pending = null;
            return session;
        }

        /// <summary>
        /// Callers treat a null result as the drawing not being open in AutoCAD.
        /// </summary>
        internal static Document FindOpen(string path) => OpenDrawings.Find(path);

        /// <summary>
        /// The sample sheet a pick is waiting for, or null.
        /// </summary>
        internal static string InUse => _pending?.SampleFile;

        /// <summary>
        /// Puts a pick under way. Returns the refusal, or null when a command was sent.
        /// </summary>
        internal static string Start(CommandContext context, NumberSet set, string sampleFile, bool forY)
        {
            // The letter is used only for messages, log lines and the planner's facts.
            var letter = forY ? "Y" : "X";
            // Only one pick can wait at a time; a stale session is dropped with a warning instead
            // of blocking the new pick.
            if (_pending != null)
            {
                Log.Warn($"Number Sheets: a pick for {_pending.SampleFile} was still pending when a new pick for {sampleFile} started.");
                _pending = null;
            }

            // Whether this drawing is actually closed later depends on toolOpened, which records
            // whether the tool opened it.
            var documentToClose = FindOpen(sampleFile);
            // ByTool is keyed by the canonical path, so the same file written in another form
            // still matches.
            var toolOpened = OpenDrawings.ByTool.Contains(OpenDrawings.Canonical(sampleFile));
            // A ByTool entry without an open drawing is stale; removing it keeps the tool from
            // trying to close a drawing that is gone.
            if (documentToClose == null && toolOpened)
            {
                // The user closed it themselves since the tool opened it.
                OpenDrawings.ByTool.Remove(OpenDrawings.Canonical(sampleFile));
                Log.Info($"Number Sheets: {sampleFile} was on the list of drawings it opened but is not open any more; forgotten.");
            }
            Log.Info(
                $"Number Sheets pick {letter} on {sampleFile}: " +
                (documentToClose == null ? "not open" :
                 toolOpened ? "open, opened earlier by the tool (it closes it afterwards)"
                            : "already open (the user's, it stays open)") + ".");

            // The facts describe the sample for SampleOpenPlanner, which decides whether to
            // refuse, open read-only or use the drawing as it is.
            var exists = File.Exists(sampleFile);
            var facts = new SampleFacts
            {
                File = sampleFile,
                Which = letter,
                Exists = exists,
                OpenInAutoCad = documentToClose != null,
            };
            // The read-only and lock checks are made only for a file on disk that is not open
            // here; for an open drawing both flags keep their defaults.
            if (exists && documentToClose == null)
            {
                try
                {
                    facts.FileReadOnly = (File.GetAttributes(sampleFile) & FileAttributes.ReadOnly) != 0;
                    // The presence of either AutoCAD lock file (.dwl or .dwl2) next to the drawing
                    // counts as the file being locked by someone else.
                    facts.LockedByOther = File.Exists(Path.ChangeExtension(sampleFile, ".dwl"))
                        || File.Exists(Path.ChangeExtension(sampleFile, ".dwl2"));
                }
                catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A failed attribute read is only logged; the flags stay false and planning
                    // goes on.
                    Log.Warn($"Number Sheets could not read the attributes of {sampleFile}: {ex.Message}");
                }
            }

            var candidate = SampleOpenPlanner.Plan(facts);
            // A refusal is returned to the window as its text, and nothing is queued or opened.
            if (candidate.Kind == SampleOpenKind.Refuse)
            {
                Log.Info($"Number Sheets skipped the pick on {sampleFile}: {candidate.Refusal}");
                return candidate.Refusal;
            }

            // The full path is stored so later path comparisons work on an absolute path, and the
            // current drawing's name is kept as a fallback place to return to.
            var session = new SamplePickSession(set, Path.GetFullPath(sampleFile), forY,
                context.Document.Name);
            var openDocument = documentToClose;
            // An already open drawing that the tool opened in an earlier pick is marked so Finish
            // closes it again.
            if (openDocument != null && toolOpened)
            {
                // Opened by the tool earlier, so the tool closes it again.
                session.OpenedByTool = true;
            }

            // Only the OpenReadOnly plan opens the file; any other non-refusing plan uses the
            // drawing found above.
            if (candidate.Kind == SampleOpenKind.OpenReadOnly)
            {
                try
                {
                    if (candidate.Note != null)
                        context.Say($"Number Sheets: {candidate.Note}");
                    // The second argument opens the drawing read-only, so the pick reads it
                    // without taking it for writing.
                    openDocument = Application.DocumentManager.Open(sampleFile, true);
                    // OpenedByTool is set only when Open returned a document, so failure paths
                    // close only what the tool opened.
                    session.OpenedByTool = openDocument != null;
                }
                catch (System.Exception ex) when (ex is AcadException or IOException
                    or UnauthorizedAccessException or InvalidOperationException)
                {
                    Log.Warn($"Number Sheets could not open {sampleFile}: {ex.Message}");
                    openDocument = null;
                }
                // Looked up again after the attempt because the drawing can be open even though
                // the call threw or returned null.
                var openedNow = FindOpen(sampleFile);
                if (openDocument == null && openedNow != null)
                {
                    // The open call failed, but the drawing is open anyway: close it.
                    Log.Warn($"Number Sheets: {sampleFile} is open although the open call failed; closing it.");
                    // Recorded as opened by the tool before it is closed, as a successful open is
                    // recorded below.
                    OpenDrawings.Opened(sampleFile);
                    Close(openedNow);
                }
                // Returns the open failure as the refusal text; no session has been stored yet, so
                // nothing is left pending.
                if (openDocument == null)
                    return SamplePickText.OpenFailed(sampleFile, letter);
                // Recording it as opened by the tool lets Finish, which checks ByTool, close it
                // after the pick.
                OpenDrawings.Opened(sampleFile);
            }

            // Stored before the command is queued, because the queued SWNUMBERSHEETSPICK reads
            // _pending when it runs in the sample drawing.
            _pending = session;
            try
            {
                // The first flag activates the sample drawing so the command runs there; the
                // command is not echoed.
                openDocument.SendStringToExecute(CommandText.RibbonMacro("SWNUMBERSHEETSPICK"),
                    true, false, false);
            }
            catch (System.Exception ex) when (ex is AcadException or InvalidOperationException)
            {
                Log.Warn($"Number Sheets could not start the pick in {sampleFile}: {ex.Message}");
                // The session is cleared so no orphan pick waits, and only a drawing the tool
                // opened is closed again.
                _pending = null;
                if (session.OpenedByTool)
                    Close(openDocument);
                return SamplePickText.CouldNotStart(sampleFile, letter);
            }
            Log.Info($"Number Sheets queued the pick {letter} in {sampleFile} (opened by the tool: {session.OpenedByTool}).");
            // Null tells the caller the pick command was queued.
            return null;
        }

        /// <summary>
        /// Closes a drawing the pick is done with, and says whether it closed.
        /// </summary>
        internal static bool Close(Document doc) => OpenDrawings.Close(doc, "pick finished");

        /// <summary>
        /// Takes a pick's outcome and puts it where the set lives, and closes the sample when
        /// the tool opened it. <paramref name="refuse"/> records a refusal.
        /// </summary>
        internal static void Finish(CommandContext context, SamplePickSession session,
            Action<string> refuse)
        {
            // The log line adds the session's message in parentheses only when there is one.
            Log.Info($"Number Sheets pick {session.Which} on {session.SampleFile} ended: {session.End}" + (session.Message != null ? $" ({session.Message})" : "") + ".");
            // A drawing still listed as tool-opened is closed even when the session does not ask
            // for it, so one opened in an earlier pick is not left behind.
            if (session.ShouldCloseSample || OpenDrawings.ByTool.Contains(OpenDrawings.Canonical(session.SampleFile)))
            {
                var document = FindOpen(session.SampleFile);
                // No open document means the user already closed it, so the ByTool entry is
                // dropped.
                if (document == null)
                {
                    // Already gone: forget it.
                    OpenDrawings.ByTool.Remove(OpenDrawings.Canonical(session.SampleFile));
                    Log.Info($"Number Sheets: {session.SampleFile} was already closed.");
                }
                else
                {
                    // The drawing the command was started from, or one that is still active,
                    // is left open.
                    if (StartedFrom.IsStartedFrom(document) || OpenDrawings.IsActive(document))
                        Log.Warn($"Number Sheets: {session.SampleFile} is the drawing the command was started from or could not be left, so it was not closed.");
                    else if (!Close(document))
                        context.Say($"Number Sheets: close {Path.GetFileName(session.SampleFile)} yourself, without saving. The tool opened it only to read it.");
                }
            }
            else
                Log.Info($"Number Sheets: {session.SampleFile} was already open before the pick, so it stays open.");

            // Only a successful pick changes and saves the set; other ends only report.
            switch (session.End)
            {
                case SamplePickEnd.Picked:
                    context.Say("Number Sheets: " + session.Message);
                    // The flag is cleared before the set is saved and before the picks are
                    // remembered in the last-picks file.
                    session.Set.FromLastPicks = false;
                    SaveSet(session.Set);
                    session.Set.RememberPicks(NumberSheetsHost.LastPicksFile);
                    break;
                case SamplePickEnd.Cancelled:
                    context.Say("Number Sheets: nothing was picked.");
                    break;
                case SamplePickEnd.None:
                    context.Say("Number Sheets: the pick did not run.");
                    break;
                // Any other end, such as Failed, goes to the refusal callback with the session's
                // message or a default hint about clicking text.
                default:
                    refuse(session.Message ?? "That is not a text object. Click the text that holds the number.");
                    break;
            }
        }

        /// <summary>
        /// Writes the set as JSON to its own file only when the set has a path; I/O and access
        /// failures are logged and not thrown, so Finish still remembers the picks.
        /// </summary>
        private static void SaveSet(NumberSet set)
        {
            try
            {
                string path = set.SetFilePath;
                if (path != null)
                    File.WriteAllText(path, set.ToJson());
            }
            catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Log.Warn($"The Number Sheets set was not saved: {ex.Message}"); }
        }

        // --- SWNUMBERSHEETSPICK: picks the X or the Y text, then goes back -----------

        /// <summary>
        /// Runs the pick in the active drawing. A pick that stops on an unexpected problem is
        /// logged and reported on the command line.
        /// </summary>
        internal static void RunPick()
        {
            // Declared outside the try so the catch can still report on the drawing.
            Document document = null;
            try
            {
                document = Application.DocumentManager.MdiActiveDocument;
                if (document != null) RunPick(document);
            }
            catch (System.Exception ex)
            {
                Log.Error("Number Sheets pick", ex);
                // Reporting is itself guarded, because an exception escaping the command would end
                // it with AutoCAD's own error.
                try
                {
                    document?.Editor.WriteMessage(
                        "\nNumber Sheets: the pick stopped because of an unexpected problem. " +
                        "Details were written to " + Log.CurrentFile);
                }
                catch (System.Exception) { }
            }
        }

        private static void RunPick(Document doc)
        {
            // A session that already ran is treated as nothing waiting, so repeating the command
            // cannot apply a pick twice.
            var session = _pending;
            if (session == null || session.Ran)
            {
                Log.Info($"Number Sheets pick command ran in {doc.Name} with nothing waiting.");
                doc.Editor.WriteMessage("\nNumber Sheets: nothing is waiting for a pick. Start with Number Sheets and use Pick X on a sample sheet.");
                return;
            }
            // A pick run in the wrong drawing fails the session and still goes back, so the window
            // comes up with the failure.
            if (!session.IsSample(doc.Name))
            {
                Log.Warn($"Number Sheets pick for {session.SampleFile} ran in {doc.Name} instead; ending the pick.");
                doc.Editor.WriteMessage("\n" + SamplePickText.WrongDrawing(session.SampleFile));
                session.Finish(SamplePickEnd.Failed, SamplePickText.WrongDrawing(session.SampleFile));
                GoBack(doc, session);
                return;
            }

            // Stays null when Pick threw or there is no tab to restore, and then the tab is left
            // as it is.
            string layoutBefore = null;
            try
            {
                // Pick returns the layout tab to restore, or null.
                layoutBefore = Pick(doc, session);
            }
            catch (System.Exception ex) when (ex is AcadException or InvalidOperationException
                or InvalidCastException)
            {
                Log.Error("Number Sheets pick", ex);
                session.Finish(SamplePickEnd.Failed, "The pick stopped because of an unexpected problem: " + ex.Message);
            }
            finally
            {
                // Whatever happened, put the layout tab back before the window comes back up.
                if (layoutBefore != null)
                    PutTabBack(layoutBefore);
                // GoBack runs in finally so the window is queued again even when Pick throws an
                // exception not caught here, which then reaches the outer RunPick.
                GoBack(doc, session);
            }
        }

        /// <summary>
        /// Returns the tab to put back afterwards, or null when none applies or the pick ended
        /// before switching.
        /// </summary>
        private static string Pick(Document doc, SamplePickSession session)
        {
            var ed = doc.Editor;
            // A sample that is not one of the set's files, in model space, is picked in its
            // title block.
            if (!session.Set.Files.Any(f => SamePaths.Same(f, session.SampleFile)) && CommandContext.IntVariable("TILEMODE") == 1)
            {
                PickInTitleBlock(doc, session);
                return null;
            }

            // Every entry of the layout dictionary is passed to the chooser, model space included.
            var layouts = ReadLayouts(doc.Database);
            var current = LayoutManager.Current.CurrentLayout;
            // The layout recorded with the X pick guides the choice for both X and Y picks.
            var recorded = session.Set.X.IsSet ? session.Set.X.Layout : null;

            // The current layout is offered only when a paper space layout is shown (TILEMODE 0).
            var choice = SampleLayoutChooser.Choose(session.SampleFile, layouts, recorded,
                CommandContext.IntVariable("TILEMODE") == 0 ? current : null, session.KeepsCurrentLayout);
            // A null name means no layout could be chosen; the chooser's problem becomes the
            // failure message.
            if (choice.Name == null)
            {
                session.Finish(SamplePickEnd.Failed, choice.Problem);
                return null;
            }
            // The tab the drawing was left on, so it can be put back afterwards.
            var returnTo = SampleLayoutChooser.RestoreTo(session.OpenedByTool, current, choice.Name);
            // The tab is set when another layout was chosen, or when model space is shown even
            // though the chosen name already matches.
            if (!string.Equals(current, choice.Name, StringComparison.OrdinalIgnoreCase)
                || CommandContext.IntVariable("TILEMODE") != 0)
            {
                LayoutManager.Current.CurrentLayout = choice.Name;
            }
            // CVPORT 1 is the paper space viewport; when a model viewport is active the editor is
            // moved to paper space so the click reaches the layout's own objects.
            if (CommandContext.IntVariable("CVPORT") != 1)
                ed.SwitchToPaperSpace();

            ed.WriteMessage("\n" + SamplePickText.Starting(session.SampleFile, choice.Name, session.ForY));
            // A nested pick lets the user click text inside a block reference; an empty response
            // is not accepted.
            var options = new PromptNestedEntityOptions(SamplePickText.Prompt(session.ForY)) { AllowNone = false };
            var result = ed.GetNestedEntity(options);
            // Every non-OK status counts as cancelled, and the tab to restore is still returned.
            if (result.Status != PromptStatus.OK)
            {
                session.Finish(SamplePickEnd.Cancelled, null);
                return returnTo;
            }

            PickedObject picked = new() { Layout = choice.Name, File = session.SampleFile };
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var containers = result.GetContainers();
                // For a pick inside a block only the block and xref flags are recorded; Text and
                // Look stay unset for SheetTextPicker.Build.
                if (containers.Length != 0)
                {
                    picked.InsideBlock = true;
                    foreach (var containerId in containers)
                        if (tr.GetObject(containerId, OpenMode.ForRead) is BlockReference reference
                            && tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead)
                                is BlockTableRecord { IsFromExternalReference: true })
                            picked.InsideXref = true;
                }
                else
                {
                    // The layout gives the paper factor that scales heights read from the picked
                    // entity.
                    var layoutSpace = (Layout)tr.GetObject(
                        LayoutManager.Current.GetLayoutId(choice.Name), OpenMode.ForRead);
                    var layerTable = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    var entity = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
                    double blockScale = SideDatabaseAccess.PaperFactor(layoutSpace);
                    // A picked object that is not an entity leaves both Text and Look unset.
                    picked.Text = entity == null ? null : SideDatabaseAccessPublic.Describe(entity, tr, layerTable, blockScale);
                    if (entity != null)
                        picked.Look = ReadLook(entity, tr, blockScale, session.SampleFile);
                }
            }

            // The built result is applied to the session, which Finish later reads.
            session.Apply(SheetTextPicker.Build(session.ForY, picked, session.Set.X));
            return returnTo;
        }

        /// <summary>
        /// The pick in model space, in the title block. Text inside a block is mapped through
        /// the block's transform into model space.
        /// </summary>
        private static void PickInTitleBlock(Document doc, SamplePickSession session)
        {
            var ed = doc.Editor;
            ed.WriteMessage("\nNumber Sheets: " + Path.GetFileName(session.SampleFile) + ", Model space (the title block). Click the " + session.Which + " text.");
            var options = new PromptNestedEntityOptions(SamplePickText.Prompt(session.ForY)) { AllowNone = false };
            var result = ed.GetNestedEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                session.Finish(SamplePickEnd.Cancelled, null);
                return;
            }

            // The layout is recorded as Model and flagged as a title-block pick.
            PickedObject picked = new() { Layout = "Model", File = session.SampleFile, InTitleBlock = true };
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var containers = result.GetContainers();
                // Unlike the layout path, text inside a block is still described here and mapped
                // into model space.
                picked.InsideBlock = containers.Length != 0;
                foreach (var containerId in containers)
                    if (tr.GetObject(containerId, OpenMode.ForRead) is BlockReference reference
                        && tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead)
                            is BlockTableRecord { IsFromExternalReference: true })
                        picked.InsideXref = true;

                var layerTable = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                var entity = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
                if (entity != null)
                {
                    // An attribute reference already sits where it is drawn; other text inside
                    // a block is mapped out of the block's coordinates.
                    bool nested = containers.Length != 0 && entity is not AttributeReference;
                    // The scale is the length of the transformed X axis, so a block inserted at
                    // scale 2 gives 2, and 1 is used when nothing is mapped.
                    double scale = nested
                        ? Vector3d.XAxis.TransformBy(result.Transform).Length
                        : 1;
                    // Described with factor 1 because the block's transform and scale are applied
                    // below.
                    var text = SideDatabaseAccessPublic.Describe(entity, tr, layerTable, 1.0);
                    if (text != null && nested)
                    {
                        // For example, a point (10,5) in a block inserted at (100,200) with scale
                        // 2 and no rotation maps to (120,210), and a height of 2.5 becomes 5.
                        var point = new Point3d(text.X, text.Y, 0).TransformBy(result.Transform);
                        text.X = point.X;
                        text.Y = point.Y;
                        text.Height *= scale;
                    }
                    picked.Text = text;
                    // The same scale goes to ReadLook, so the look's height matches the mapped
                    // text.
                    picked.Look = ReadLook(entity, tr, scale, session.SampleFile);
                }
            }
            session.Apply(SheetTextPicker.Build(session.ForY, picked, session.Set.X));
        }

        /// <summary>
        /// The look of the picked text: its contents, height, alignment, style, layer and
        /// colour. Null when the entity is not text. <paramref name="factor"/> scales the
        /// height and the box width read from the entity.
        /// </summary>
        private static PickedLook ReadLook(Entity entity, Transaction tr, double factor, string file)
        {
            // Starts with no text found; only DBText and MText set IsText.
            PickedLook look = new() { File = file };
            double height = 0;
            double widthFactor = 1;
            var styleId = ObjectId.Null;
            if (entity is DBText text)
            {
                look.IsText = true;
                look.Contents = text.TextString;
                height = text.Height;
                widthFactor = text.WidthFactor;
                styleId = text.TextStyleId;
                // The horizontal and vertical modes are stored as their integer values.
                look.HAlign = (int)text.HorizontalMode;
                look.VAlign = (int)text.VerticalMode;
            }
            else if (entity is MText mtext)
            {
                look.IsText = true;
                look.MultiLine = true;
                look.Contents = mtext.Contents;
                height = mtext.TextHeight;
                styleId = mtext.TextStyleId;
                look.Attachment = (int)mtext.Attachment;
                look.BoxWidth = mtext.Width * factor;
            }
            // Any entity other than single-line or multiline text yields no look.
            if (!look.IsText) return null;

            // For example, a height of 2.5 read with factor 2 is stored as 5.
            look.Height = height * factor;
            look.WidthFactor = widthFactor;
            look.Layer = entity.Layer;
            // The ACI index is kept when the colour is by ACI; any other colour method is stored
            // as 256.
            look.Color = entity.Color.IsByAci ? entity.ColorIndex : 256;
            if (tr.GetObject(entity.LayerId, OpenMode.ForRead) is LayerTableRecord layer)
                look.LayerColor = layer.Color.IsByAci ? layer.Color.ColorIndex : 7;
            // Style details are read only when the text names a style record.
            if (!styleId.IsNull
                && tr.GetObject(styleId, OpenMode.ForRead) is TextStyleTableRecord style)
            {
                look.Style = style.Name;
                // Missing font names are stored as empty strings rather than null.
                look.FontFile = style.FileName ?? string.Empty;
                look.BigFontFile = style.BigFontFileName ?? string.Empty;
                look.TypeFace = style.Font.TypeFace ?? string.Empty;
            }
            return look;
        }

        /// <summary>
        /// Reads the name, model flag and tab order of each layout in its own open-close
        /// transaction.
        /// </summary>
        private static List<LayoutInfo> ReadLayouts(Database db)
        {
            var layouts = new List<LayoutInfo>();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var dictionary = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in dictionary)
                {
                    var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    layouts.Add(new LayoutInfo
                    {
                        Name = layout.LayoutName,
                        IsModel = layout.ModelType,
                        TabOrder = layout.TabOrder,
                    });
                }
            }
            return layouts;
        }

        // --- back -------------------------------------------------------------

        private static void PutTabBack(string name)
        {
            // A failure to restore the tab is only logged, so returning to the window still
            // happens.
            try { LayoutManager.Current.CurrentLayout = name; }
            catch (System.Exception ex) when (ex is AcadException or InvalidOperationException)
            { Log.Warn($"Number Sheets could not put the layout tab back to {name}: {ex.Message}"); }
        }

        /// <summary>
        /// Sends the window's command to the drawing the command was started from, or, when
        /// that is gone, to the drawing the pick was started in or this one. The session is
        /// left pending for the window to take.
        /// </summary>
        private static void GoBack(Document here, SamplePickSession session)
        {
            try
            {
                // The origin drawing is used only while it is still open.
                var origin = StartedFrom.Document;
                var back = origin != null && OpenDrawings.IsStillOpen(origin) ? origin : null;
                // When the origin is missing or closed, the drawing the pick was started from is
                // tried, then this drawing.
                back ??= FindOpen(session.ReturnDocument) ?? here;
                // Stored again so the queued SWNUMBERSHEETS can take the session with TakePending.
                _pending = session;
                back.SendStringToExecute(CommandText.RibbonMacro("SWNUMBERSHEETS"), true, false, false);
            }
            catch (System.Exception ex) when (ex is AcadException or InvalidOperationException)
            {
                Log.Error("Number Sheets could not return to the window", ex);
                // When the window cannot be queued, the user is told to type the command, and a
                // sample the tool opened is named as the one it closes.
                here.Editor.WriteMessage(
                    "\nNumber Sheets: type SWNUMBERSHEETS to go on. " +
                    (session.OpenedByTool
                        ? $"It then closes {Path.GetFileName(session.SampleFile)} again."
                        : string.Empty));
            }
        }

        /// <summary>The drawing the window's command was started from.</summary>
        internal static readonly CommandStart<Document> StartedFrom = new();
    }
}
