/*
 * Runs an interactive room survey in an AutoCAD drawing. It makes sure a complete setup is stored,
 * then repeatedly asks for a click inside a room. Each click is resolved to an outline in a fixed
 * order: a closed polyline at the click, then an architect's space, then a trace of the walls,
 * then corners clicked by hand. The room's area and exterior exposure are computed and logged. The
 * log and setup live in the drawing through ExposureStore, and a modeless panel mirrors the log.
 * The panel drives the same prompt loop by typing keywords into the command line. Temporary
 * on-screen marks and a timer-driven hover shading give feedback and are never written to the
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using ZalveRix.AutoCad.Commands;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Windows;
using Ada = Autodesk.AutoCAD.DatabaseServices;
using Adtk = Autodesk.AutoCAD.Runtime;
using Colour = Autodesk.AutoCAD.Colors.Color;
using GInt = Autodesk.AutoCAD.Geometry;

namespace ZalveRix.AutoCad.AreaExposure
{
    // The Area and Exterior Exposure command: click the drawing one room at a time, read off its area and how much wall faces the outside, keep the list.
    public static class ExposureCommand
    {
        /// <summary>
        /// Colour of room outlines, clicked-corner preview lines and exterior walls.
        /// </summary>
        private static readonly Colour Coral = Colour.FromRgb(255, 107, 74);
        /// <summary>
        /// Colour of unconfirmed gaps that may be doors.
        /// </summary>
        private static readonly Colour Gold = Colour.FromRgb(242, 195, 91);
        /// <summary>
        /// Colour of the hover shading and its outline.
        /// </summary>
        private static readonly Colour Teal = Colour.FromRgb(31, 122, 108);
        // How opaque the shaded room is, out of 255, so the drawing still shows through it.
        private const byte FillAlpha = 51;

        /// <summary>
        /// Owns the whole session: panel, log, setup and marks are created here and passed down.
        /// The loop ends on Done, on the panel's TurnOff, or on any prompt status other than OK or
        /// Keyword.
        /// </summary>
        public static void Run(CommandContext context)
        {
            Ada.Database database = context.Database;
            // The drawing's INSUNITS value, read once and reused whenever the units are resolved
            // again after a setup change.
            int insunits = ExposureStore.Insunits(database);
            ExposureSetup setup = ExposureStore.ReadSetup(database);
            if (!setup.IsComplete)
            {
                // A setup with north, wall height and a 3+ point outline but no wall layers gets
                // this explanation before the setup window opens.
                if (setup.WallLayers == null && setup.NorthAngle != null && setup.WallHeightFt != null && setup.Outline.Count >= 3) context.Say("Area and Exterior Exposure now uses only the wall layers you tick. Check the wall layers in the setup, then Save and start.");
                // When the setup window is cancelled the command ends, so the loop below never
                // starts with an incomplete setup.
                if (!RunSetup(context, setup, insunits)) return;
            }
            // UnitsPerFoot converts feet to drawing units; for example, a drawing in inches gives
            // 12, which later scales search reaches, margins and tolerances.
            UnitsInUse units = DrawingUnits.Resolve(insunits, setup.Units);
            double upf = units.UnitsPerFoot;
            Log.Info(DrawingUnits.LogLine(insunits, units) + "; system variable INSUNITS " + CommandContext.IntVariable("INSUNITS").ToString(CultureInfo.InvariantCulture) + ", MEASUREMENT " + CommandContext.IntVariable("MEASUREMENT").ToString(CultureInfo.InvariantCulture));
            context.Say(DrawingUnits.Line(units) + ".");
            // A non-null doubt is a warning about the outline's size under these units, shown but
            // not blocking.
            string doubt = DrawingUnits.OutlineDoubt(setup.Outline, units);
            if (doubt != null) context.Say(doubt);
            RoomLog log = ExposureStore.ReadLog(database);
            // Shared by the room prompts, Record and the log window; each branch clears it before
            // drawing anything new so old marks don't linger.
            Marks marks = new Marks();
            ExposurePanel panel = new ExposurePanel(context.Owner);
            // Written by the panel handler and read by the loop when the hidden Panel keyword
            // arrives, because a typed keyword cannot carry which button was pressed.
            ExposurePanelAction pending = ExposurePanelAction.None;
            // A panel button types its prompt keyword into the command line, so the waiting prompt carries it out.
            panel.Requested += (s, action) =>
            {
                string keyword = ExposurePrompt.KeywordFor(action);
                // Only actions mapped to the Panel keyword need the pending slot; other keywords
                // name the action themselves.
                if (keyword == "Panel") pending = action;
                Log.Info("Area and Exterior Exposure panel: " + action + (keyword == null ? ", nothing to send" : ", sending " + keyword));
                FocusDrawing();
                // With no keyword there is nothing to type, but the drawing still got the focus
                // back above.
                if (keyword == null) return;
                // The typed string answers whichever prompt is waiting; a platform failure is only
                // logged so a button press cannot end the command.
                try { context.Document.SendStringToExecute(ExposurePrompt.Typed(keyword), false, false, false); }
                catch (Adtk.Exception e) { Log.Warn("Area and Exterior Exposure panel: " + e.Message); }
            };
            // The panel is filled before it is shown, so it opens with the current log and setup.
            panel.Fill(log, setup, units);
            // Modeless, so the drawing stays usable while the panel is open.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(context.Owner, panel, false);
            FocusDrawing();
            try
            {
                // One room per click: a closed polyline at the click first, then an architect's space, then the walls that enclose it.
                for (; ; )
                {
                    // AllowNone plus the Done default makes Enter end the command. The keyword
                    // list is written into the message itself, which is why appending is turned
                    // off.
                    Autodesk.AutoCAD.EditorInput.PromptPointOptions options = new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\nArea and Exterior Exposure: click inside a room [Corners/Setup/Log] <Done>: ") { AllowNone = true };
                    options.AppendKeywordsToMessage = false;
                    options.Keywords.Add("Corners");
                    options.Keywords.Add("Setup");
                    options.Keywords.Add("Log");
                    options.Keywords.Add("Done");
                    // Panel is added as not visible but enabled, so it is accepted when typed by
                    // the panel yet stays out of the keyword list the user sees.
                    options.Keywords.Add("Panel", "Panel", "Panel", false, true);
                    options.Keywords.Default = "Done";
                    Autodesk.AutoCAD.EditorInput.PromptPointResult r;
                    // The hover shading traces the room under a resting cursor, so it watches only while Area and Exterior Exposure waits for a room.
                    Hover hover = new Hover(context, setup, upf);
                    hover.Start();
                    try { r = RoomClick(context, options); }
                    finally { hover.Stop(); }
                    if (r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword)
                    {
                        string word = r.StringResult;
                        if (word == "Panel")
                        {
                            // The pending action is consumed and reset, so a second Panel keyword
                            // without a new button press does nothing.
                            ExposurePanelAction action = pending;
                            pending = ExposurePanelAction.None;
                            Log.Info("Area and Exterior Exposure prompt: panel button " + action);
                            if (action == ExposurePanelAction.TurnOff) return;
                            // Suggestion and rename act on the first entry of the log and do
                            // nothing on an empty log.
                            if (action == ExposurePanelAction.UseSuggestion && log.Entries.Count > 0)
                            {
                                RoomLog.UseSuggestion(log.Entries[0]);
                                Save(context, log, panel, setup, units);
                                continue;
                            }
                            if (action == ExposurePanelAction.Rename && log.Entries.Count > 0)
                            {
                                // A rejected rename leaves the log unsaved and the prompt simply
                                // repeats.
                                if (!RoomLog.Rename(log.Entries[0], panel.PendingName)) continue;
                                Save(context, log, panel, setup, units);
                                continue;
                            }
                        }
                        if (word == "Done") return;
                        if (word == "Setup")
                        {
                            marks.Clear();
                            Log.Info("Area and Exterior Exposure prompt: Setup, opening the setup window");
                            // The setup runs on a working copy, kept only when the setup window saves it - so its geometry prompts can be cancelled without changing the setup already in use.
                            ExposureSetup editing = setup.Copy();
                            bool changed = RunSetup(context, editing, insunits);
                            Log.Info("Area and Exterior Exposure prompt: the setup window closed, " + (changed ? "saved" : "not saved"));
                            if (changed)
                            {
                                setup = editing;
                                UnitsInUse fresh = DrawingUnits.Resolve(insunits, setup.Units);
                                // Rooms are recomputed only when the scale actually changes;
                                // switching between units with the same units per foot leaves
                                // stored rooms untouched.
                                bool remake = fresh.UnitsPerFoot != units.UnitsPerFoot;
                                if (remake)
                                {
                                    // Every stored room is recalculated against the new outline,
                                    // north angle and scale before the units are replaced.
                                    log.Recompute(setup.Outline, setup.NorthAngle.Value, fresh.UnitsPerFoot);
                                    Log.Info(DrawingUnits.LogLine(insunits, fresh));
                                    context.Say(DrawingUnits.Changed(fresh.Unit, log.Entries.Count));
                                }
                                units = fresh;
                                upf = units.UnitsPerFoot;
                                string outlineDoubt = DrawingUnits.OutlineDoubt(setup.Outline, units);
                                if (outlineDoubt != null) context.Say(outlineDoubt);
                                // The log is written back only when rooms were recomputed and
                                // exist; otherwise the panel is just refreshed with the new setup.
                                if (remake && log.Entries.Count > 0) Save(context, log, panel, setup, units); else panel.Fill(log, setup, units);
                            }
                            else panel.Fill(log, setup, units);
                            FocusDrawing();
                            continue;
                        }
                        if (word == "Log")
                        {
                            marks.Clear();
                            Log.Info("Area and Exterior Exposure prompt: Log, opening the room log");
                            // The window receives the marks so it can highlight a logged room in
                            // the drawing through them.
                            RoomLogWindow window = new RoomLogWindow(context.Owner, log, marks, Path.GetFileName(context.Document.Name));
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(context.Owner, window, false);
                            Log.Info("Area and Exterior Exposure prompt: the room log closed" + (window.Changed ? ", changed" : string.Empty));
                            // Only a changed log is written back to the drawing.
                            if (window.Changed) Save(context, log, panel, setup, units);
                            FocusDrawing();
                            continue;
                        }
                        if (word == "Corners")
                        {
                            marks.Clear();
                            // Corners drawn from the keyword skip the outline check and room
                            // search, and are recorded with zero gaps as a traced room.
                            List<Vec> drawn = Corners(context, null);
                            if (drawn != null) Record(context, setup, log, panel, marks, drawn, 0, units);
                        }
                        continue;
                    }
                    // Cancel or any other status ends the command; the finally below tidies up.
                    if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                    marks.Clear();
                    // The picked point is in the current UCS; it is moved to world coordinates and
                    // flattened to X and Y, matching the outline and wall geometry.
                    Vec click = V(r.Value.TransformBy(context.Editor.CurrentUserCoordinateSystem));
                    // A click counts as inside when it is in the outline or within half a foot of
                    // its edges. For example, with 12 units per foot a point 5 units outside an
                    // edge is accepted and one 7 units out is refused.
                    if (!ExposureGeometry.Contains(setup.Outline, click) && ExposureGeometry.DistanceToEdges(setup.Outline, click) > upf * 0.5)
                    {
                        context.Say("That spot is outside the building outline. Click inside a room, or change the outline with Setup.");
                        continue;
                    }
                    List<Vec> outline = FindRoom(context, setup, click, upf, marks, out int gaps, out RoomSource source, out string spaceName);
                    // A null outline means the search was cancelled or fell short of three
                    // corners; nothing is recorded and the prompt repeats.
                    if (outline != null) Record(context, setup, log, panel, marks, outline, gaps, units, source, spaceName);
                }
            }
            finally
            {
                // Runs on every exit, including exceptions, so no transient marks remain and the
                // panel is closed by the command rather than left open.
                marks.Clear();
                panel.CloseFromCommand();
            }
        }

        // While the room click waits, the object snap is held off so the click lands where it is made; it is put back when the prompt ends.
        private static Autodesk.AutoCAD.EditorInput.PromptPointResult RoomClick(CommandContext context, Autodesk.AutoCAD.EditorInput.PromptPointOptions options)
        {
            // The original OSMODE is kept so the restore can be worked out from it, the held value
            // and whatever OSMODE has become meanwhile.
            int read = CommandContext.IntVariable("OSMODE");
            int held = ObjectSnapPause.Paused(read);
            // Setting is tried only when the current mode would snap; paused is true only if the
            // set succeeded, so a failed hold is never restored.
            bool paused = ObjectSnapPause.WouldSnap(read) && SetOsmode(held);
            try { return context.Editor.GetPoint(options); }
            finally
            {
                if (paused)
                {
                    // A null restore value leaves OSMODE as it now is.
                    int? restored = ObjectSnapPause.Restore(read, held, CommandContext.IntVariable("OSMODE"));
                    if (restored.HasValue) SetOsmode(restored.Value);
                }
            }
        }

        /// <summary>
        /// Returns whether the write worked, so callers can tell whether a change is in effect;
        /// failures are logged and never thrown.
        /// </summary>
        private static bool SetOsmode(int value)
        {
            // OSMODE is a short system variable, so the value is narrowed before it is set.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("OSMODE", (short)value); return true; }
            catch (Exception e) when (e is Adtk.Exception || e is System.InvalidCastException || e is System.ArgumentException || e is System.OverflowException)
            {
                // Bit 16384 is the AutoCAD OSMODE bit that suspends running snaps, so its presence
                // tells whether this call was holding snaps off or putting them back.
                Log.Warn("Area and Exterior Exposure: object snap could not be " + ((value & 16384) != 0 ? "held off for the room click" : "put back") + ": " + e.Message);
                return false;
            }
        }

        // The drawing gets the focus back after a panel button, so the next click or keystroke goes to the drawing rather than the panel.
        private static void FocusDrawing()
        {
            // Any failure, including a load error from the internal API, is only logged, so losing
            // focus never stops the command.
            try { FocusDrawingView(); }
            catch (Exception e) when (e is Adtk.Exception || e is System.InvalidOperationException || e is System.MissingMethodException || e is System.TypeLoadException || e is System.ComponentModel.Win32Exception)
            {
                Log.Warn("Area and Exterior Exposure: the drawing could not be given the focus: " + e.Message);
            }
        }

        // Kept in its own method so that a missing internal API fails as a load error that FocusDrawing can catch.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FocusDrawingView() => Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();

        /// <summary>
        /// Mutates draft in place and writes it to the drawing only on Save; it returns true only
        /// then. Each geometry button closes the window, runs its prompt, stores any result in
        /// draft and reopens the window, so earlier picks survive. After 50 rounds it gives up and
        /// returns false without saving.
        /// </summary>
        internal static bool RunSetup(CommandContext context, ExposureSetup draft, int insunits, bool roomScheduleOnly = false)
        {
            // The setup window's geometry buttons prompt in the drawing, so the window closes while they ask and opens again afterwards.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                // A fresh window is built on every round so it shows draft's latest values and the
                // drawing's current layer names.
                ExposureSetupWindow window = new ExposureSetupWindow(context.Owner, draft, Path.GetFileName(context.Document.Name), ExposureShapes.LayerNames(context.Database), insunits, roomScheduleOnly);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(context.Owner, window, false);
                switch (window.Action)
                {
                    case ExposureSetupAction.Cancel: return false;
                    case ExposureSetupAction.Save:
                        ExposureStore.WriteSetup(context.Document, draft);
                        context.Say("Setup kept in this drawing. Save the drawing to keep it.");
                        return true;
                    case ExposureSetupAction.PickNorth:
                        // A cancelled or zero-length arrow leaves the north angle as it was and
                        // just reopens the window.
                        double? north = North(context);
                        if (north == null) continue;
                        draft.NorthAngle = north;
                        continue;
                    case ExposureSetupAction.PickOutline:
                        List<Vec> traced = PickOutline(context);
                        if (traced == null) continue;
                        draft.Outline = traced;
                        continue;
                    case ExposureSetupAction.ClickOutline:
                        List<Vec> drawn = Corners(context, null, outline: true);
                        if (drawn == null) continue;
                        draft.Outline = drawn;
                        continue;
                    case ExposureSetupAction.PickWallLayer:
                        string layer = PickWallLayer(context);
                        if (layer != null)
                        {
                            // The picked layer is added to the existing list, or to an empty one
                            // when none was set, and the whole list goes through WallLayers.Clean.
                            draft.WallLayers = WallLayers.Clean((draft.WallLayers ?? new List<string>()).Concat(new[] { layer }));
                            context.Say(ExposureText.WallLayerAdded(layer));
                        }
                        continue;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the arrow's direction in radians, measured in world X and Y. For example, a tail
        /// at (0,0) and a tip at (0,10) give Atan2(10, 0) = π/2. Null means cancelled or a
        /// zero-length arrow.
        /// </summary>
        private static double? North(CommandContext context)
        {
            Autodesk.AutoCAD.EditorInput.Editor editor = context.Editor;
            Autodesk.AutoCAD.EditorInput.PromptPointResult tail = editor.GetPoint(new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\nClick the tail of the north arrow: "));
            if (tail.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
            // The base point draws a rubber band from the tail while the tip is picked.
            Autodesk.AutoCAD.EditorInput.PromptPointResult tip = editor.GetPoint(new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\nClick the tip of the north arrow: ") { UseBasePoint = true, BasePoint = tail.Value });
            if (tip.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
            Autodesk.AutoCAD.Geometry.Matrix3d ucs = editor.CurrentUserCoordinateSystem;
            // Both points are moved from the UCS to world coordinates before subtracting, so the
            // angle matches the world geometry it is later used with.
            Vec arrow = V(tip.Value.TransformBy(ucs)) - V(tail.Value.TransformBy(ucs));
            return arrow.Length < 1e-9 ? (double?)null : Math.Atan2(arrow.Y, arrow.X);
        }

        // A wall may sit inside a block or an xref: a wall on layer 0 takes the layer of the reference that holds it.
        private static string PickWallLayer(CommandContext context)
        {
            Autodesk.AutoCAD.EditorInput.PromptNestedEntityResult picked = context.Editor.GetNestedEntity(new Autodesk.AutoCAD.EditorInput.PromptNestedEntityOptions("\nClick a wall (in the drawing or in an xref) to add its layer: "));
            if (picked.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
            using (Ada.OpenCloseTransaction transaction = context.Database.TransactionManager.StartOpenCloseTransaction())
            {
                string inner = null;
                // A picked object that is not an entity leaves inner null, and the loop below then
                // stops at once.
                if (transaction.GetObject(picked.ObjectId, Ada.OpenMode.ForRead) is Ada.Entity entity) inner = entity.Layer;
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId block in picked.GetContainers())
                {
                    // Containers are climbed in the order returned only while the layer is "0", so
                    // the first non-zero layer found wins.
                    if (inner == null || inner.Trim() != "0") break;
                    if (transaction.GetObject(block, Ada.OpenMode.ForRead) is Ada.Entity carrier) inner = carrier.Layer;
                }
                transaction.Commit();
                // A blank result means nothing was picked in practice; it is returned as null and
                // the caller ignores it.
                string name = WallLayers.BaseName(inner);
                return name.Length == 0 ? null : name;
            }
        }

        // The drawing's own closed polyline around the outside of the building.
        private static List<Vec> PickOutline(CommandContext context)
        {
            // Repeats until a closed outline with at least three points is picked or the prompt is
            // cancelled, which returns null.
            for (;;)
            {
                Autodesk.AutoCAD.EditorInput.PromptEntityOptions options = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions("\nPick the closed polyline around the outside of the building: ");
                Autodesk.AutoCAD.EditorInput.PromptEntityResult picked = context.Editor.GetEntity(options);
                if (picked.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
                List<Vec> outline;
                using (Ada.OpenCloseTransaction transaction = context.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    Ada.Entity entity = transaction.GetObject(picked.ObjectId, Ada.OpenMode.ForRead) as Ada.Entity;
                    // ClosedOutline gives null for entities it cannot read as closed, which
                    // triggers the message below.
                    outline = entity != null ? ExposureShapes.ClosedOutline(entity) : null;
                    transaction.Commit();
                }
                if (outline != null && outline.Count >= 3) return outline;
                context.Say("That is not a closed polyline. Pick another, or use Click the corners.");
            }
        }

        // A room drawn by clicking its corners one at a time, ending with Enter or Close; nothing is kept when it is cancelled.
        internal static List<Vec> ClickCorners(CommandContext context) => Corners(context, null);

        /// <summary>
        /// Points come back in world coordinates. The outline flag only changes the first prompt's
        /// wording. A cancel at any prompt returns null, and fewer than three corners also returns
        /// null after a message.
        /// </summary>
        private static List<Vec> Corners(CommandContext context, Marks marks, bool outline = false)
        {
            Autodesk.AutoCAD.EditorInput.Editor editor = context.Editor;
            Autodesk.AutoCAD.Geometry.Matrix3d ucs = editor.CurrentUserCoordinateSystem;
            Autodesk.AutoCAD.EditorInput.PromptPointResult first = editor.GetPoint(new Autodesk.AutoCAD.EditorInput.PromptPointOptions(outline ? "\nClick the first outside corner of the building: " : "\nClick the room's first corner: "));
            if (first.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
            List<Vec> corners = new List<Vec> { V(first.Value.TransformBy(ucs)) };
            // Kept as the raw UCS point because the next prompt's base point is given in UCS.
            GInt.Point3d last = first.Value;
            // A local set of preview lines, cleared in finally on every exit, so the clicked edges
            // vanish once the room is returned or abandoned.
            Marks drawn = new Marks();
            try
            {
                for (; ; )
                {
                    // Close is offered from the second corner on but becomes the Enter default
                    // only from the third. With two corners, Enter finishes and the count check
                    // below rejects it.
                    bool drawnClose = corners.Count >= 2;
                    Autodesk.AutoCAD.EditorInput.PromptPointOptions options = new Autodesk.AutoCAD.EditorInput.PromptPointOptions(corners.Count >= 3 ? "\nNext corner or [Close] <Close>: " : "\nNext corner, or Enter to finish: ") { UseBasePoint = true, BasePoint = last, AllowNone = true };
                    if (drawnClose)
                    {
                        options.Keywords.Add("Close");
                        if (corners.Count >= 3) options.Keywords.Default = "Close";
                        options.AppendKeywordsToMessage = false;
                    }
                    Autodesk.AutoCAD.EditorInput.PromptPointResult next = editor.GetPoint(options);
                    if (next.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword && next.StringResult == "Close")
                    {
                        if (corners.Count >= 3) break;
                        context.Say("Click at least 3 corners before Close.");
                        continue;
                    }
                    // Enter with no point ends the loop; what happens next depends on the corner
                    // count.
                    if (next.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None) break;
                    if (next.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
                    Vec flat = V(next.Value.TransformBy(ucs));
                    // Each new corner draws a preview edge from the previous corner.
                    drawn.Line(corners[corners.Count - 1], flat, Coral);
                    corners.Add(flat);
                    last = next.Value;
                }
            }
            finally { drawn.Clear(); }
            if (corners.Count < 3)
            {
                context.Say("A room needs at least 3 corners. Nothing was added.");
                return null;
            }
            return corners;
        }

        /// <summary>
        /// Returns a world-coordinate outline or null. The source and space name are set only when
        /// an architect's space is used, and gaps counts door-like openings the user accepted.
        /// </summary>
        private static List<Vec> FindRoom(CommandContext context, ExposureSetup setup, Vec click, double unitsPerFoot, Marks marks, out int gaps, out RoomSource source, out string spaceName)
        {
            gaps = 0;
            source = RoomSource.Traced;
            spaceName = null;
            Autodesk.AutoCAD.EditorInput.Editor editor = context.Editor;
            // Polylines at 98% of the outline's area or more are skipped, so the building outline
            // itself is not taken for a room.
            List<Vec> polyline = PolylineAt(context, click, ExposureGeometry.Area(setup.Outline) * 0.98);
            if (polyline != null) return polyline;
            SpaceOutline space = SpaceAt(context, click, unitsPerFoot, "click");
            if (space != null)
            {
                source = RoomSource.Space;
                spaceName = space.Name;
                return space.Outline.ToList();
            }
            TraceResult trace = TraceAt(context, setup, click, unitsPerFoot, "click");
            // A trace with no unconfirmed gaps is accepted without asking.
            if (trace.Outline != null && trace.Unconfirmed.Count == 0) return trace.Outline.ToList();
            if (trace.Outline != null)
            {
                // The walls close only across gaps that may be doors: show the room and its gaps, and ask.
                marks.Outline(trace.Outline, Coral, true);
                foreach ((Vec start, Vec end) in trace.Unconfirmed) marks.Line(start, end, Gold);
                Autodesk.AutoCAD.EditorInput.PromptPointOptions options = new Autodesk.AutoCAD.EditorInput.PromptPointOptions(ExposureText.UseGapRoom(trace.Unconfirmed.Count)) { AllowNone = true };
                options.AppendKeywordsToMessage = false;
                options.Keywords.Add("Yes");
                options.Keywords.Add("Corners");
                options.Keywords.Default = "Yes";
                Autodesk.AutoCAD.EditorInput.PromptPointResult answer = editor.GetPoint(options);
                marks.Clear();
                // Enter, a clicked point or Yes all accept the gapped room; Corners switches to
                // drawing by hand; a cancel returns null.
                if (answer.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None || answer.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK || (answer.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword && answer.StringResult == "Yes"))
                {
                    gaps = trace.Unconfirmed.Count;
                    return trace.Outline.ToList();
                }
                if (answer.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword && answer.StringResult == "Corners") return Corners(context, marks);
                return null;
            }
            // When tracing found no room at all, the user goes straight to clicking corners.
            context.Say("The walls around that spot are not closed (a gap at a door?). Click the room's corners instead, then Enter.");
            return Corners(context, marks);
        }

        /// <summary>
        /// Reads walls and doors within a window around the point, then lets RoomFinder close a
        /// room. Rooms larger than 102% of the outline's area are refused. Also used by the hover
        /// shading.
        /// </summary>
        internal static TraceResult TraceAt(CommandContext context, ExposureSetup setup, Vec point, double unitsPerFoot, string what)
        {
            double largest = ExposureGeometry.Area(setup.Outline) * 1.02;
            using (Ada.OpenCloseTransaction transaction = context.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // The search window is the point's square of 100 feet each way, cut to the
                // outline's bounding box grown by 3 feet. For example, with 12 units per foot the
                // reach is 1200 units and the margin 36.
                double reach = 100d * unitsPerFoot;
                Vec low = new Vec(setup.Outline.Min(p => p.X), setup.Outline.Min(p => p.Y));
                Vec high = new Vec(setup.Outline.Max(p => p.X), setup.Outline.Max(p => p.Y));
                Vec from = new Vec(Math.Max(low.X - unitsPerFoot * 3d, point.X - reach), Math.Max(low.Y - unitsPerFoot * 3d, point.Y - reach));
                Vec to = new Vec(Math.Min(high.X + unitsPerFoot * 3d, point.X + reach), Math.Min(high.Y + unitsPerFoot * 3d, point.Y + reach));
                // Null wall layers become an empty list rather than a null argument.
                List<string> layers = setup.WallLayers ?? new List<string>();
                ShapeStats stats = new ShapeStats();
                List<(Vec, Vec)> walls = ExposureShapes.Walls(transaction, context.Database, from, to, layers, stats);
                List<(Vec, Vec)> doors = ExposureShapes.Doors(transaction, context.Database, from, to, layers, stats);
                // Geometry is copied out before the commit, and the room search runs after the
                // transaction ends.
                transaction.Commit();
                TraceResult result = RoomFinder.Find(walls, point, unitsPerFoot, largest, doors);
                Log.Info(stats.Line(what, walls.Count, doors.Count, result.Outline != null, null) + "; source found from the walls (planar faces)");
                return result;
            }
        }

        /// <summary>
        /// Returns the architect's space chosen by ArchitectSpaces.At, or null. A line is logged
        /// only when a space was found or spaces were present.
        /// </summary>
        private static SpaceOutline SpaceAt(CommandContext context, Vec point, double unitsPerFoot, string what)
        {
            using (Ada.OpenCloseTransaction transaction = context.Database.TransactionManager.StartOpenCloseTransaction())
            {
                ShapeStats stats = new ShapeStats();
                List<SpaceOutline> spaces = ExposureShapes.Spaces(transaction, context.Database, point, unitsPerFoot, stats);
                transaction.Commit();
                SpaceOutline found = ArchitectSpaces.At(spaces, point, unitsPerFoot);
                if (found != null || spaces.Count > 0)
                {
                    Log.Info("Area and Exterior Exposure " + what + ": " + spaces.Count.ToString(CultureInfo.InvariantCulture) + " architect's spaces here; " + (found == null ? "none within 10 to 20,000 SF, traced from the walls" : "source architect's space on " + found.Layer + ", " + ExposureText.Area(ExposureGeometry.Area(found.Outline) / (unitsPerFoot * unitsPerFoot)) + " SF" + (found.Name != null ? ", named " + found.Name : string.Empty)));
                }
                return found;
            }
        }

        // A closed polyline drawn around the room, with an edge within a small reach of the click.
        private static List<Vec> PolylineAt(CommandContext context, Vec click, double largest)
        {
            // The reach scales with the zoom. For example, a VIEWSIZE of 300 gives 2 units, so a
            // click near a drawn edge finds its polyline at any zoom.
            double reach = ViewSize() / 150d;
            // The window is given in UCS points for the selection call, so the world-space square
            // around the click is moved back into the UCS.
            Autodesk.AutoCAD.Geometry.Matrix3d toUcs = context.Editor.CurrentUserCoordinateSystem.Inverse();
            GInt.Point3d corner1 = new GInt.Point3d(click.X - reach, click.Y - reach, 0d).TransformBy(toUcs);
            GInt.Point3d corner2 = new GInt.Point3d(click.X + reach, click.Y + reach, 0d).TransformBy(toUcs);
            // DXF group 0 is the entity type, so only lightweight and old-style polylines are
            // selected.
            Autodesk.AutoCAD.EditorInput.SelectionFilter filter = new Autodesk.AutoCAD.EditorInput.SelectionFilter(new[] { new Ada.TypedValue(0, "LWPOLYLINE,POLYLINE") });
            Autodesk.AutoCAD.EditorInput.PromptSelectionResult selected = context.Editor.SelectCrossingWindow(corner1, corner2, filter);
            if (selected.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || selected.Value == null) return null;
            List<Vec> best = null;
            double bestArea = 0d;
            using (Ada.OpenCloseTransaction transaction = context.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (Ada.ObjectId id in selected.Value.GetObjectIds())
                {
                    if (transaction.GetObject(id, Ada.OpenMode.ForRead) is Ada.Entity entity)
                    {
                        List<Vec> outline = ExposureShapes.ClosedOutline(entity);
                        // A polyline counts only if it is closed with three or more points, has an
                        // edge within the reach of the click, and contains the click.
                        if (outline != null && outline.Count >= 3 && ExposureGeometry.DistanceToEdges(outline, click) <= reach && ExposureGeometry.Contains(outline, click))
                        {
                            double area = ExposureGeometry.Area(outline);
                            // The smallest qualifying area wins, so a room polyline inside a
                            // larger zone polyline is preferred; none qualifying returns null.
                            if (area < largest && (best == null || area < bestArea))
                            {
                                best = outline;
                                bestArea = area;
                            }
                        }
                    }
                }
                transaction.Commit();
            }
            return best;
        }

        /// <summary>
        /// Computes, names, logs and saves a room, then leaves its outline and exterior walls
        /// marked. The .Value calls require the setup's north angle and wall height to be set.
        /// </summary>
        private static void Record(CommandContext context, ExposureSetup setup, RoomLog log, ExposurePanel panel, Marks marks, List<Vec> outline, int gaps, UnitsInUse units, RoomSource source = RoomSource.Traced, string spaceName = null)
        {
            double upf = units.UnitsPerFoot;
            RoomResult result = ExposureGeometry.Compute(outline, setup.Outline, setup.NorthAngle.Value, setup.WallHeightFt.Value, upf);
            RoomNaming naming;
            if (!string.IsNullOrEmpty(spaceName))
            {
                // An architect's space name is taken as is, with no suggestion and a zero
                // suggestion distance.
                naming = new RoomNaming(spaceName, null, 0d);
                Log.Info("Area and Exterior Exposure room name: from the architect's space, " + spaceName);
            }
            else
            {
                using (Ada.OpenCloseTransaction transaction = context.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // Text is gathered from the room's bounding box grown by 4 feet on each side,
                    // so tags just outside the walls can still name the room.
                    double margin = 4d * upf;
                    Vec low = new Vec(result.Outline.Min(p => p.X) - margin, result.Outline.Min(p => p.Y) - margin);
                    Vec high = new Vec(result.Outline.Max(p => p.X) + margin, result.Outline.Max(p => p.Y) + margin);
                    ShapeStats stats = new ShapeStats();
                    List<TagText> texts = ExposureShapes.Texts(transaction, context.Database, low, high, stats);
                    naming = RoomTags.Name(result.Outline, texts, upf);
                    transaction.Commit();
                    Log.Info("Area and Exterior Exposure room name: " + texts.Count.ToString(CultureInfo.InvariantCulture) + " texts near the room, broken down " + stats.BrokenSummary() + ", " + stats.Failures.ToString(CultureInfo.InvariantCulture) + " failed; named " + (naming.Inside ?? (naming.Suggestion != null ? "(suggestion " + naming.Suggestion + ")" : "(none)")));
                }
            }
            RoomLogEntry entry = log.Record(result, naming, gaps, DateTime.Now, source);
            // The suggestion distance is converted from drawing units to feet for the panel. For
            // example, 48 units at 12 units per foot gives 4 feet.
            panel.SuggestionFeet = naming.SuggestionDistance / upf;
            // The save comes before the message and marks so the panel already lists the new room
            // when it is announced.
            Save(context, log, panel, setup, units);
            context.Say(ExposureText.Said(entry));
            string doubt = DrawingUnits.RoomDoubt(entry.AreaSf, units);
            if (doubt != null) context.Say(doubt);
            // The marks stay until the next click or keyword clears them.
            marks.Outline(result.Outline, Coral, true);
            foreach ((Vec start, Vec end) in result.Exterior) marks.Line(start, end, Coral, true);
        }

        private static void Save(CommandContext context, RoomLog log, ExposurePanel panel, ExposureSetup setup, UnitsInUse units)
        {
            // A failed write is reported but not rethrown, and the panel is refreshed anyway, so
            // it shows the in-memory log even when the drawing could not keep it.
            try { ExposureStore.WriteLog(context.Document, log); }
            catch (Adtk.Exception e)
            {
                Log.Error("Area and Exterior Exposure: the room log could not be kept in the drawing", e);
                context.Say("The room log could not be kept in this drawing: " + e.Message);
            }
            panel.Fill(log, setup, units);
        }

        /// <summary>
        /// Drops Z; every plan calculation here works in X and Y only.
        /// </summary>
        private static Vec V(GInt.Point3d p) => new Vec(p.X, p.Y);

        /// <summary>
        /// The current view height in drawing units. It falls back to 100 when VIEWSIZE is not
        /// positive, cannot be converted, or cannot be read.
        /// </summary>
        private static double ViewSize()
        {
            try
            {
                double size = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE"), CultureInfo.InvariantCulture);
                return size > 0d ? size : 100d;
            }
            catch (Exception e) when (e is Adtk.Exception || e is FormatException || e is InvalidCastException)
            {
                return 100d;
            }
        }

        // Shades the room under the cursor once it rests there.
        private sealed class Hover
        {
            private readonly CommandContext _context;
            private readonly ExposureSetup _setup;
            private readonly double _unitsPerFoot;
            private bool _on;
            private readonly RoomHover _state = new RoomHover();
            private readonly Marks _shade = new Marks();
            /// <summary>
            /// Ticks every 50 ms on the UI dispatcher; RoomHover decides from the recorded moves
            /// when a rest is long enough to trace.
            /// </summary>
            private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50d) };

            public Hover(CommandContext context, ExposureSetup setup, double unitsPerFoot)
            {
                _context = context;
                _setup = setup;
                _unitsPerFoot = unitsPerFoot;
                // The timer is wired once here; Start and Stop only switch it on and off.
                _timer.Tick += (s, e) => Tick();
            }

            public void Start()
            {
                _on = true;
                // Start and Stop must be paired: Start hooks the cursor monitor and Stop unhooks
                // it, or the handler would stay attached to the editor.
                _context.Editor.PointMonitor += Moved;
                _timer.Start();
            }

            public void Stop()
            {
                _on = false;
                _timer.Stop();
                // A failed unhook is ignored, because Stop runs in a finally and must still reset
                // and clear.
                try { _context.Editor.PointMonitor -= Moved; }
                catch (Adtk.Exception) { }
                _state.Reset();
                Clear();
            }

            private void Moved(object sender, Autodesk.AutoCAD.EditorInput.PointMonitorEventArgs e)
            {
                // The flag guards against monitor events arriving after Stop.
                if (!_on) return;
                try
                {
                    GInt.Point3d point = e.Context.ComputedPoint;
                    // A move that RoomHover reports as Clear wipes the old shading at once instead
                    // of waiting for the next trace.
                    if (_state.Moved(new Vec(point.X, point.Y), DateTime.UtcNow) == HoverMove.Clear) Clear();
                }
                catch (Exception ex) when (ex is Adtk.Exception || ex is InvalidOperationException)
                {
                    Log.Warn("Area and Exterior Exposure shading: " + ex.Message);
                }
            }

            private void Tick()
            {
                Vec point = default;
                // Returns early unless the cursor has rested long enough; point then holds where
                // to trace.
                if (!_on || !_state.ShouldTrace(DateTime.UtcNow, out point)) return;
                try
                {
                    // The same outside-the-building test as the room click, so no shading appears
                    // off the building; RoomHover is told nothing was found.
                    if (!ExposureGeometry.Contains(_setup.Outline, point) && ExposureGeometry.DistanceToEdges(_setup.Outline, point) > _unitsPerFoot * 0.5)
                    {
                        _state.Traced(null);
                        return;
                    }
                    SpaceOutline space = SpaceAt(_context, point, _unitsPerFoot, "hover");
                    // An architect's space is wrapped as a trace result with no gaps, so both
                    // sources share the drawing code below.
                    TraceResult trace = space != null ? new TraceResult(space.Outline, Array.Empty<(Vec, Vec)>(), null) : TraceAt(_context, _setup, point, _unitsPerFoot, "hover");
                    // Checked again after the database reads, so a result is not drawn once Stop
                    // has run.
                    if (!_on) return;
                    _state.Traced(trace.Outline);
                    if (trace.Outline == null) return;
                    Clear();
                    _shade.Fill(trace.Outline, Teal, FillAlpha);
                    _shade.Outline(trace.Outline, Teal, true);
                    // Gaps still to be confirmed are shown in gold on top of the shading, just as
                    // the room click shows them.
                    foreach ((Vec start, Vec end) in trace.Unconfirmed) _shade.Line(start, end, Gold);
                    _context.Editor.UpdateScreen();
                }
                catch (Exception e) when (e is Adtk.Exception || e is InvalidOperationException || e is ArgumentException)
                {
                    Log.Warn("Area and Exterior Exposure shading: " + e.Message);
                    // A failed trace is reported to RoomHover as nothing found and the shading is
                    // removed.
                    _state.Traced(null);
                    Clear();
                }
            }

            private void Clear()
            {
                // Screen refresh failures are ignored; the marks are already erased.
                _shade.Clear();
                try { _context.Editor.UpdateScreen(); }
                catch (Adtk.Exception) { }
            }
        }

        // Temporary on-screen lines and fills, never written to the drawing.
        private sealed class Marks : IRoomHighlighter
        {
            /// <summary>
            /// Owns every drawable it shows; Clear erases and disposes each one.
            /// </summary>
            private readonly List<Autodesk.AutoCAD.GraphicsInterface.Drawable> _items = new List<Autodesk.AutoCAD.GraphicsInterface.Drawable>();

            public void Fill(IReadOnlyList<Vec> pts, Colour color, byte alpha)
            {
                // Fewer than three points cannot enclose an area, so nothing is drawn.
                if (pts.Count < 3) return;
                Ada.Hatch hatch = null;
                try
                {
                    hatch = new Ada.Hatch { Normal = GInt.Vector3d.ZAxis, Elevation = 0d };
                    hatch.SetHatchPattern(Ada.HatchPatternType.PreDefined, "SOLID");
                    hatch.Color = color;
                    hatch.Transparency = new Autodesk.AutoCAD.Colors.Transparency(alpha);
                    // The loop is closed by repeating the first point, and the all-zero bulge list
                    // makes every edge straight.
                    GInt.Point2dCollection loop = new GInt.Point2dCollection(pts.Select(p => new GInt.Point2d(p.X, p.Y)).Concat(new[] { new GInt.Point2d(pts[0].X, pts[0].Y) }).ToArray());
                    hatch.AppendLoop(Ada.HatchLoopTypes.Polyline, loop, new GInt.DoubleCollection(new double[loop.Count]));
                    hatch.EvaluateHatch(true);
                    // The fill goes in the short-term mode while lines use the topmost mode, so
                    // outlines and gaps draw above the shading.
                    Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager.AddTransient(hatch, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm, 128, new GInt.IntegerCollection());
                    _items.Add(hatch);
                    // Ownership has passed to _items, so the finally below disposes the hatch only
                    // when something failed before this point.
                    hatch = null;
                }
                catch (Adtk.Exception e)
                {
                    Log.Warn("Area and Exterior Exposure: the shading fill could not be drawn: " + e.Message);
                }
                finally { hatch?.Dispose(); }
            }

            public void Line(Vec a, Vec b, Colour color, bool thick = false)
            {
                Ada.Line line = new Ada.Line(new GInt.Point3d(a.X, a.Y, 0d), new GInt.Point3d(b.X, b.Y, 0d)) { Color = color };
                // A thick line uses the 0.70 mm lineweight.
                if (thick) line.LineWeight = Ada.LineWeight.LineWeight070;
                Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager.AddTransient(line, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128, new GInt.IntegerCollection());
                _items.Add(line);
            }

            public void Outline(IReadOnlyList<Vec> pts, Colour color, bool dashed)
            {
                // Dash sizes come from the view size, so dashes look the same at any zoom. For
                // example, a VIEWSIZE of 240 gives lengths of 2 and 1.
                double size = ViewSize();
                for (int i = 0; i < pts.Count; i++)
                {
                    Vec from = pts[i];
                    // The modulo joins the last point back to the first, so the outline is always
                    // drawn closed.
                    Vec to = pts[(i + 1) % pts.Count];
                    if (!dashed) Line(from, to, color);
                    else
                    {
                        foreach ((Vec start, Vec end) in AlignGeometry.Dashes(from, to, size / 120d, size / 240d)) Line(start, end, color);
                    }
                }
            }

            /// <summary>
            /// Shows one logged room as a solid outline, replacing whatever marks were showing; it
            /// refreshes the active document's screen.
            /// </summary>
            public void Highlight(RoomLogEntry room)
            {
                Clear();
                if (room.Outline.Count >= 3) Outline(room.Outline, Coral, false);
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.UpdateScreen(); }
                catch (Adtk.Exception) { }
            }

            public void Clear()
            {
                foreach (Autodesk.AutoCAD.GraphicsInterface.Drawable item in _items)
                {
                    // An erase failure is ignored so that every item is still disposed and the
                    // list emptied.
                    try { Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager.EraseTransient(item, new GInt.IntegerCollection()); }
                    catch (Adtk.Exception) { }
                    item.Dispose();
                }
                _items.Clear();
            }
        }
    }
}
