/*
 * Builds a room schedule from the drawing and draws it as a table. Run loops on a modal window
 * that edits one ScheduleDraft. Each button hands back an action, and Run carries it out and
 * reopens the window until Cancel, Update or a placed table ends the loop. Find reads wall, door,
 * text and space shapes in a read transaction and passes them to ScheduleFinder together with the
 * draft's Decisions, so a fix is applied by recording a decision and finding that floor again.
 * Draw erases any table it replaces and writes lines, MText and a group in one transaction,
 * storing a ScheduleSource on the group. Update reads that source back, recounts the same floor
 * rectangles and redraws at the stored corner, shifted by however far the group has since moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ZalveRix.AutoCad.AreaExposure;
using ZalveRix.AutoCad.Commands;
using ZalveRix.AutoCad.Hosting;
using ZalveRix.AutoCad.PlumbingIso;
using ZalveRix.Core;
using ZalveRix.Core.Align;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Core.RoomSchedule;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ZalveRix.AutoCad.RoomSchedule
{
    // Room Schedule: draws the rooms found on the picked floors as a table of lines and MText in the current space,
    // grouped so it erases and moves as one. After the table is placed, a report stays open to look at or fix rooms.
    // Update recounts a table that was placed and shows what the recount changed before it redraws.
    public static class ScheduleCommand
    {
        // Collects the floors, the sizing units and the wall layers, opens the window, and follows what it asked.
        public static void Run(CommandContext context)
        {
            var db = context.Database;
            var insunits = ExposureStore.Insunits(db);
            var setup = ExposureStore.ReadSetup(db);
            // INSUNITS and the setup's chosen units resolve together into one reading, and both
            // the units per foot and the metric choice come from that reading.
            var read = DrawingUnits.Resolve(insunits, setup.Units);
            // A drawing with no stored plot scale starts at quarter inch to the foot.
            var draft = new ScheduleDraft
            {
                UnitsPerFoot = read.UnitsPerFoot,
                Metric = ScheduleTable.IsMetric(read.Unit),
                PlotScale = ScheduleStore.ReadPlotScale(db) ?? "1/4\" = 1'-0\"",
            };
            Log.Info("Room Schedule: started; INSUNITS " + insunits + ", read as " + read.Unit.Name
                + (draft.Metric ? " (m2)" : " (SF)"));
            // The window opens at most 200 times. If the limit is reached, Run returns without
            // placing anything. Each action that does not return breaks out of the switch, and the
            // window reopens on the draft as it now stands.
            for (var guard = 0; guard < 200; guard++)
            {
                // The wall layers are read again on every round, because OpenSetup can change the
                // setup. The window is told whether any wall layers exist.
                var layers = WallLayersOf(setup);
                var window = new RoomScheduleWindow(context.Owner, draft, layers.Count > 0, context.Document.Name);
                Application.ShowModalWindow(context.Owner, window, false);
                // The plot scale is written after every close of the window, Cancel included,
                // because this happens before the switch.
                ScheduleStore.WritePlotScale(context.Document, draft.PlotScale);
                // A RoomIndex outside the draft's rooms gives null, and then ZoomTo, SplitLine and
                // ClickCorners do nothing.
                var room = window.RoomIndex >= 0 && window.RoomIndex < draft.Rooms.Count
                    ? draft.Rooms[window.RoomIndex] : null;
                switch (window.Action)
                {
                    case ScheduleAction.Cancel:
                        return;
                    case ScheduleAction.OpenSetup:
                        ExposureCommand.RunSetup(context, setup, insunits, true);
                        // The setup is read again because the setup command may have written a new
                        // one, and the units are resolved again from it.
                        setup = ExposureStore.ReadSetup(db);
                        read = DrawingUnits.Resolve(insunits, setup.Units);
                        // The new reading is logged only when UseUnits returns true.
                        if (draft.UseUnits(read))
                        {
                            Log.Info("Room Schedule: " + DrawingUnits.LogLine(insunits, read)
                                + (draft.Metric ? " (m2)" : " (SF)"));
                        }
                        // The wall layers may have changed, so every floor is found again before the window opens.
                        for (var i = 0; i < draft.Floors.Count; i++)
                        {
                            Refind(context, draft, setup, i);
                        }
                        break;
                    case ScheduleAction.SelectFloor:
                        SelectFloor(context, draft, setup);
                        break;
                    case ScheduleAction.ZoomTo:
                        if (room != null)
                        {
                            Zoom(context, room, draft.UnitsPerFoot);
                        }
                        break;
                    case ScheduleAction.SplitLine:
                        if (room != null)
                        {
                            Split(context, draft, setup, room);
                        }
                        break;
                    case ScheduleAction.ClickCorners:
                        if (room != null)
                        {
                            ClickCorners(context, draft, setup, room);
                        }
                        break;
                    case ScheduleAction.Refind:
                        // Keeping the suggestions finds every floor again with the decisions as they stand.
                        for (var i = 0; i < draft.Floors.Count; i++)
                        {
                            Refind(context, draft, setup, i);
                        }
                        break;
                    case ScheduleAction.UpdateSchedule:
                        // Update asks for its own table and runs to the end, so the window does
                        // not reopen afterwards.
                        Update(context);
                        return;
                    case ScheduleAction.PlaceTable:
                        // Place returns false when the corner pick is cancelled, and then the
                        // window reopens.
                        if (Place(context, draft, setup))
                        {
                            return;
                        }
                        break;
                }
            }
        }

        // Recounts the table that was placed and asks before anything changes. The floors come back from what the table
        // stored when it was drawn, and the comparison is between that table and what the recount would draw.
        public static void Update(CommandContext context)
        {
            var picked = context.Editor.GetEntity(new PromptEntityOptions(
                "Room Schedule: click a line or text of the schedule to update:"));
            // Any prompt status other than OK, such as a cancel, ends the update without a
            // message.
            if (picked.Status != PromptStatus.OK)
            {
                return;
            }
            // FindSchedule gives the group id and the source stored on it, or null when the picked
            // entity is not part of a stored schedule.
            var found = ScheduleStore.FindSchedule(context.Database, picked.ObjectId);
            if (found == null)
            {
                context.Say("Room Schedule: That is not a room schedule Setwise placed. Click a line or text of the table.");
                return;
            }
            (var groupId, var source) = found.Value;
            var setup = ExposureStore.ReadSetup(context.Database);
            if (WallLayersOf(setup).Count == 0)
            {
                context.Say("Room Schedule: This drawing has no wall layers set up yet. Room Schedule uses the same wall layers"
                    + " as Area and Exterior Exposure. Run SWAREA and set them in its setup.");
                return;
            }
            // The draft is rebuilt from the stored units, metric choice, plot scale and decisions
            // rather than from the drawing's current settings, so the recount is sized the way the
            // table was drawn.
            var draft = new ScheduleDraft
            {
                UnitsPerFoot = source.UnitsPerFoot, Metric = source.Metric, PlotScale = source.PlotScale,
                Decisions = source.Decisions,
            };
            foreach (var floor in source.Floors)
            {
                // Each floor is copied as its name and rectangle only, and its rooms are found
                // fresh from the model.
                var same = new ScheduleFloor(floor.Name, floor.Min, floor.Max);
                draft.Add(same, Find(context, same, setup, draft.UnitsPerFoot, draft.Decisions));
            }
            var rows = draft.Rows();
            // The snapshot stored when the table was drawn is compared with a snapshot of the rows
            // the recount would draw.
            var diff = ScheduleDiff.Compare(source.Snapshot, ScheduleSnapshot.Of(rows));
            var asking = new RoomScheduleUpdateWindow(context.Owner, source, diff, draft.Metric);
            Application.ShowModalWindow(context.Owner, asking, false);
            if (!asking.Confirmed)
            {
                return;
            }
            // The old table comes off in the same transaction, so one Undo puts everything back.
            var extents = IsoStore.ExtentsMin(context.Database, groupId);
            // The offset is how far the group's lower-left extent has moved since drawing. For
            // example, stored (10,20) and now (110,70) give (100,50), so a stored corner of (0,30)
            // redraws at (100,80). Without extents the offset is zero.
            var offset = extents.HasValue ? extents.Value - source.DrawnExtentsMin : new Vec(0, 0);
            // The stored font and printed height are used, not the current user settings, so the
            // redrawn text matches the old table.
            var style = new LabelStyle { Font = source.Font, PrintedHeightIn = source.PrintedHeightIn };
            Draw(context.Document, draft, rows, style, source.Corner + offset, groupId);
            // Rooms that still need a decision are drawn anyway, and only a message points to
            // them.
            if (draft.Rooms.Any(r => r.NeedsDecision))
            {
                context.Say("Room Schedule: some rooms need a decision (a shared outline or a new door gap);"
                    + " run SWROOMS to decide, then Update again.");
            }
            Log.Info("Room Schedule: updated a schedule; " + diff.Same + " same, " + diff.Changes.Count + " changes");
            context.Say("Room Schedule: the schedule is updated. One Undo puts the old one back.");
        }

        private static IReadOnlyList<string> WallLayersOf(ExposureSetup setup)
        {
            // A setup with no wall layer list gives an empty list, so callers can count it without
            // a null check.
            return (IReadOnlyList<string>)setup.WallLayers ?? Array.Empty<string>();
        }

        // Picks a rectangle around a whole level, names the level from the texts nearby and finds every room in it.
        private static void SelectFloor(CommandContext context, ScheduleDraft draft, ExposureSetup setup)
        {
            // PickArea gives null when either corner is cancelled, and then no floor is added.
            var area = PickArea(context);
            if (area == null)
            {
                return;
            }
            var db = context.Database;
            // The document name is passed to the level guess only when it is a rooted path;
            // otherwise an empty string goes instead.
            var doc = System.IO.Path.IsPathRooted(context.Document.Name ?? string.Empty) ? context.Document.Name : string.Empty;
            // The guess gets the texts inside the rectangle, the title attributes, the path, and
            // one more than the number of floors already picked.
            var levels = LevelNames.Guess(IsoShapes.TextsNear(db, area.Value.Min, area.Value.Max, draft.UnitsPerFoot, false), IsoShapes.TitleAttributes(db), doc, draft.Floors.Count + 1);
            var floor = new ScheduleFloor(levels, area.Value.Min, area.Value.Max);
            var found = Find(context, floor, setup, draft.UnitsPerFoot, draft.Decisions);
            draft.Add(floor, found);
            // The count reported is the number of tags over all rooms found, not the number of
            // rooms.
            context.Say("Room Schedule: " + ScheduleText.FloorLine(floor.Name, found.Sum(r => r.Tags.Count)) + ".");
        }

        // Looks the floor's lines and texts over again, for instance after a split or a click fixed a room.
        private static void Refind(CommandContext context, ScheduleDraft draft, ExposureSetup setup, int index)
        {
            // An out-of-range index does nothing. This matters because FloorOf gives -1 when no
            // floor carries the room's level name.
            if (index < 0 || index >= draft.Floors.Count)
            {
                return;
            }
            draft.Replace(index, Find(context, draft.Floors[index], setup, draft.UnitsPerFoot, draft.Decisions));
        }

        private static int FloorOf(ScheduleDraft draft, ScheduleRoom room)
        {
            // Floors are matched by name, so with two floors of the same name the first one wins.
            return draft.Floors.FindIndex(f => f.Name == room.Level);
        }

        // The finding itself: rebuild one floor from the model, spaces included, and let Core do the rest.
        internal static List<ScheduleRoom> Find(CommandContext context, ScheduleFloor floor,
            ExposureSetup setup, double unitsPerFoot, ScheduleDecisions decisions)
        {
            var db = context.Database;
            // Walls and doors are read from a box three feet larger on every side. At 12 units per
            // foot that is 36 units, which catches walls lying on the picked edge. Texts and
            // spaces are read only inside the picked rectangle.
            var margin = 3 * unitsPerFoot;
            var min = new Vec(floor.Min.X - margin, floor.Min.Y - margin);
            var max = new Vec(floor.Max.X + margin, floor.Max.Y + margin);
            var stats = new ShapeStats();
            List<(Vec, Vec)> walls;
            List<(Vec, Vec)> doors;
            List<TagText> texts;
            List<SpaceOutline> spaces;
            // An open-close transaction is used only for reading and is committed once all four
            // lists are filled.
            using (var reading = db.TransactionManager.StartOpenCloseTransaction())
            {
                var layers = WallLayersOf(setup);
                walls = ExposureShapes.Walls(reading, db, min, max, layers, stats);
                doors = ExposureShapes.Doors(reading, db, min, max, layers, stats);
                texts = ExposureShapes.Texts(reading, db, floor.Min, floor.Max, stats);
                spaces = ExposureShapes.Spaces(reading, db, floor.Min, floor.Max, unitsPerFoot, stats);
                reading.Commit();
            }
            // With an outline of three or more points, the limit is its area plus 2 percent: 2000
            // square units give 2040. With no outline there is no limit.
            var outsideLimit = setup.Outline.Count >= 3
                ? ExposureGeometry.Area(setup.Outline) * 1.02 : double.MaxValue;
            // For a point, the lookup gives the outline of the architect's space found there, or
            // null when there is none.
            var shapes = new ScheduleFloorShapes(floor, walls, doors, texts,
                p => ArchitectSpaces.At(spaces, p, unitsPerFoot)?.Outline);
            var rooms = ScheduleFinder.Find(shapes, unitsPerFoot, outsideLimit, decisions);
            // Each room status is logged with its count, and statuses with no rooms are left out.
            Log.Info("Room Schedule: " + floor.Name + ": " + walls.Count + " wall pieces, " + doors.Count + " door pieces, "
                + texts.Count + " texts, " + spaces.Count + " architect's spaces; "
                + string.Join(", ", Enum.GetValues(typeof(RoomStatus)).Cast<RoomStatus>()
                    .Select(s => (Status: s, Count: rooms.Count(r => r.Status == s)))
                    .Where(x => x.Count > 0)
                    .Select(x => x.Count + " " + x.Status)));
            return rooms;
        }

        // The user's window around a whole floor, in world coordinates.
        private static (Vec Min, Vec Max)? PickArea(CommandContext context)
        {
            var editor = context.Editor;
            // GetPoint and GetCorner answer in the UCS, so both points are moved into world
            // coordinates with the current UCS matrix.
            var workingFromUcs = editor.CurrentUserCoordinateSystem;
            var first = editor.GetPoint(new PromptPointOptions("Room Schedule: first corner of the window around the whole floor:"));
            if (first.Status != PromptStatus.OK)
            {
                return null;
            }
            var second = editor.GetCorner(new PromptCornerOptions("Room Schedule: other corner:", first.Value));
            if (second.Status != PromptStatus.OK)
            {
                return null;
            }
            var start = first.Value.TransformBy(workingFromUcs);
            var end = second.Value.TransformBy(workingFromUcs);
            // Taking the min and max of the two corners makes the rectangle the same whichever
            // corner was clicked first. Z is dropped.
            return (new Vec(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y)),
                new Vec(Math.Max(start.X, end.X), Math.Max(start.Y, end.Y)));
        }

        // Frames a room with space around it to work in, and gives back the height it zoomed to.
        private static double Zoom(CommandContext context, ScheduleRoom room, double unitsPerFoot)
        {
            // The span is twice the larger side of the outline. A 10 by 15 foot room at 12 units
            // per foot gives 360. With no outline the span is 40 feet.
            var span = room.Outline != null && room.Outline.Count > 0
                ? Math.Max(room.Outline.Max(p => p.Y) - room.Outline.Min(p => p.Y),
                    room.Outline.Max(p => p.X) - room.Outline.Min(p => p.X)) * 2 : 40 * unitsPerFoot;
            var center = room.Outline != null && room.Outline.Count > 0 ? ExposureGeometry.Centroid(room.Outline) : room.At;
            // The height never drops below 20 feet, so a small room still shows its surroundings.
            var height = Math.Max(span, 20 * unitsPerFoot);
            IsoCommand.ZoomTo(context.Editor, center, height);
            return height;
        }

        // Draws a split line through a too-big outline, between the tags, then finds the floor again to apply it.
        private static void Split(CommandContext context, ScheduleDraft draft, ExposureSetup setup, ScheduleRoom room)
        {
            // The view is framed on the room first, so the user can see where to draw the line.
            Zoom(context, room, draft.UnitsPerFoot);
            var editor = context.Editor;
            var workingFromUcs = editor.CurrentUserCoordinateSystem;
            var first = editor.GetPoint(new PromptPointOptions("Room Schedule: first point of the line that splits the area:"));
            if (first.Status != PromptStatus.OK)
            {
                return;
            }
            // The second prompt rubber-bands from the first point.
            var second = editor.GetPoint(new PromptPointOptions("Room Schedule: second point:") { UseBasePoint = true, BasePoint = first.Value });
            if (second.Status != PromptStatus.OK)
            {
                return;
            }
            var a = first.Value.TransformBy(workingFromUcs);
            var b = second.Value.TransformBy(workingFromUcs);
            // Split lines are kept per SharedKey. The new line is added to a copy of the lines
            // already stored for that outline.
            var key = room.SharedKey;
            var lines = draft.Decisions.SplitLines.TryGetValue(key, out var existing)
                ? existing.ToList() : new List<(Vec A, Vec B)>();
            lines.Add((new Vec(a.X, a.Y), new Vec(b.X, b.Y)));
            draft.Decisions.SplitLines[key] = lines;
            // Any join recorded for the outline is dropped, so the split is what the next find
            // applies.
            draft.Decisions.Joined.Remove(key);
            Refind(context, draft, setup, FloorOf(draft, room));
            bool stillBig = draft.Rooms.Any(r => r.Status == RoomStatus.Shared && r.SharedKey == key);
            // A room that is still shared after tags-minus-one lines means the last line did not
            // separate the tags. For example, 2 tags with 1 line gives 2 <= 2, and the line is
            // undone. With 3 tags and 1 line the test fails, and the user is asked for another
            // line.
            if (stillBig && room.Tags.Count <= lines.Count + 1)
            {
                // The chosen line did not pass between two tags. Undo it rather than build a bad split, and ask again.
                lines.RemoveAt(lines.Count - 1);
                // When the undone line was the only one, the key is removed entirely, so no empty
                // split entry is left behind.
                if (lines.Count == 0) { draft.Decisions.SplitLines.Remove(key); }
                Refind(context, draft, setup, FloorOf(draft, room));
                context.Say("Room Schedule: That line does not put each tag in its own part. Click a line across the area, between the tags.");
            }
            else if (stillBig)
            {
                context.Say("Room Schedule: " + room.Tags.Count + " tags share this outline: click Decide again for the next split line.");
            }
        }

        // Traces a room's own outline. Also the way to fix an outline that does not close on its own.
        private static void ClickCorners(CommandContext context, ScheduleDraft draft, ExposureSetup setup, ScheduleRoom room)
        {
            Zoom(context, room, draft.UnitsPerFoot);
            // A cancelled trace gives null and changes nothing. Otherwise the trace replaces any
            // earlier one stored for the room's Key.
            var clicked = ExposureCommand.ClickCorners(context);
            if (clicked == null)
            {
                return;
            }
            draft.Decisions.Corners[room.Key] = clicked;
            Refind(context, draft, setup, FloorOf(draft, room));
        }

        // Asks for the table's corner and draws it, then keeps a report open to look at or fix rooms, redrawing after each fix.
        private static bool Place(CommandContext context, ScheduleDraft draft, ExposureSetup setup)
        {
            var editor = context.Editor;
            var spot = editor.GetPoint(new PromptPointOptions("Room Schedule: click the upper left corner of the table:"));
            if (spot.Status != PromptStatus.OK)
            {
                return false;
            }
            // The clicked corner is moved from the UCS to world coordinates before it is used.
            var pick = spot.Value.TransformBy(editor.CurrentUserCoordinateSystem);
            var corner = new Vec(pick.X, pick.Y);
            // The style comes from the user settings at the time of placing. Later updates reuse
            // the font and height stored with the table.
            var style = UserSettings.IsoLabelStyle(null);
            // A null id means there is no old table to erase.
            var groupId = Draw(context.Document, draft, draft.Rows(), style, corner, ObjectId.Null);
            // The marker is disposed in the finally block, so it is cleared however the report
            // flow ends.
            var marker = new PlaceMarker();
            try
            {
                // The first delegate opens the report and hands it back. The second acts on the
                // report, returning false on Done or when no valid room was picked, and true after
                // a zoom or a fix.
                ReportFlow.Run(
                    delegate
                    {
                        // The level count is the number of distinct levels among the room rows.
                        int levels = draft.Rows().Where(r => r.Kind == ScheduleRowKind.Room)
                            .Select(r => r.Level).Distinct().Count();
                        var count = ScheduleText.Placed(draft.Ticked, levels);
                        var report = new RoomScheduleReportWindow(context.Owner, draft, count);
                        Application.ShowModalWindow(context.Owner, report, false);
                        return report;
                    },
                    report =>
                    {
                        var room = report.RoomIndex >= 0 && report.RoomIndex < draft.Rooms.Count ? draft.Rooms[report.RoomIndex] : null;
                        if (report.Action == ScheduleReportAction.Done || room == null)
                        {
                            return false;
                        }
                        if (report.Action == ScheduleReportAction.ZoomTo)
                        {
                            double height = Zoom(context, room, draft.UnitsPerFoot);
                            // The marker is placed at the outline's centroid, or at the room's
                            // point when there is no outline, and is sized to the zoom height.
                            marker.Show(room.Outline != null && room.Outline.Count > 0 ? ExposureGeometry.Centroid(room.Outline) : room.At, height);
                            return true;
                        }
                        // The marker is removed before the user traces corners.
                        marker.Dispose();
                        // The table may have been moved since it was drawn, so it is redrawn where it sits now.
                        ClickCorners(context, draft, setup, room);
                        // The group's first entity is used to find the stored source, and the
                        // offset is worked out the same way as in Update.
                        var stored = ScheduleStore.FindSchedule(context.Database, FirstEntity(context.Database, groupId));
                        var extents = stored.HasValue ? IsoStore.ExtentsMin(context.Database, groupId) : null;
                        var offset = extents.HasValue ? extents.Value - stored.Value.Item2.DrawnExtentsMin
                            : new Vec(0, 0);
                        groupId = Draw(context.Document, draft, draft.Rows(), style, corner + offset, groupId);
                        // The corner follows the table, because the next redraw measures its
                        // offset against the extents stored by this draw.
                        corner = corner + offset;
                        return true;
                    });
            }
            finally
            {
                marker?.Dispose();
            }
            // Place returns true once the report flow ends, and Run then returns.
            return true;
        }

        // The first entity of a group, or a null id when there is none.
        private static ObjectId FirstEntity(Database db, ObjectId groupId)
        {
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var group = tr.GetObject(groupId, OpenMode.ForRead) as Group;
                // An object that is not a Group gives a null id, and so does an empty group,
                // through FirstOrDefault.
                var id = group == null ? ObjectId.Null : group.GetAllEntityIds().FirstOrDefault();
                tr.Commit();
                return id;
            }
        }

        // Draws the table as lines and MText in the current space, grouped, and stores what it was made from on the group.
        // A table being replaced is erased in the same transaction, and the new one takes the layer of its first entity.
        internal static ObjectId Draw(Document doc, ScheduleDraft draft, IReadOnlyList<ScheduleRow> rows, LabelStyle style,
            Vec corner, ObjectId replace)
        {
            var db = doc.Database;
            // The drawing text height comes from the printed height in inches, the plot scale and
            // the units per foot.
            var textHeight = IsoLabels.DrawingHeight(style.PrintedHeightIn, IsoLabels.Scale(draft.PlotScale), draft.UnitsPerFoot);
            var layout = TableLayout.Build(rows, draft.Metric, textHeight);
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // New entities go on the current layer unless an old table supplies a layer.
                var layerId = db.Clayer;
                // Already erased members are skipped, and the layer is taken from the first member
                // still alive.
                if (!replace.IsNull && tr.GetObject(replace, OpenMode.ForWrite) is Group old)
                {
                    var first = true;
                    foreach (var id in old.GetAllEntityIds())
                    {
                        if (id.IsErased)
                        {
                            continue;
                        }
                        if (tr.GetObject(id, OpenMode.ForWrite) is Entity entity)
                        {
                            if (first)
                            {
                                layerId = entity.LayerId;
                                first = false;
                            }
                            entity.Erase();
                        }
                    }
                    old.Erase();
                }
                var textStyleId = EnsureTextStyle(tr, db, style.Font);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var ids = new ObjectIdCollection();

                void AddEntity(Entity entity)
                {
                    // Database defaults are applied before the layer is set, so they do not
                    // overwrite it. Each new id is collected for the group.
                    entity.SetDatabaseDefaults(db);
                    entity.LayerId = layerId;
                    ids.Add(space.AppendEntity(entity));
                    tr.AddNewlyCreatedDBObject(entity, true);
                }

                // Layout coordinates are relative to the table's upper-left corner and are shifted
                // by that corner.
                foreach (var (from, to) in layout.Lines)
                {
                    AddEntity(new Line(new Point3d(corner.X + from.X, corner.Y + from.Y, 0),
                        new Point3d(corner.X + to.X, corner.Y + to.Y, 0)));
                }
                foreach (var text in layout.Texts)
                {
                    var contents = IsoLabels.MTextContents(text.Text, false);
                    // Left and Right cells map to middle-left and middle-right attachment, and any
                    // other alignment is centred. Width 0 keeps each text on one line.
                    var mtext = new MText
                    {
                        Location = new Point3d(corner.X + text.At.X, corner.Y + text.At.Y, 0),
                        Attachment = text.Align == CellAlign.Left ? AttachmentPoint.MiddleLeft
                            : text.Align == CellAlign.Right ? AttachmentPoint.MiddleRight : AttachmentPoint.MiddleCenter,
                        TextHeight = text.Height,
                        Width = 0,
                        Contents = text.Bold ? "{\\f" + MTextFont(style.Font) + "|b1|i0;" + contents + "}" : contents,
                    };
                    AddEntity(mtext);
                    // The text style is set after AddEntity has applied the database defaults. A
                    // null id leaves each MText on the default style.
                    if (!textStyleId.IsNull)
                    {
                        mtext.TextStyleId = textStyleId;
                    }
                }
                var groups = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                var group = new Group("Room Schedule", true);
                // Setting a group under the key "*" gives it an anonymous name, so repeated tables
                // do not clash.
                var groupId = groups.SetAt("*", group);
                tr.AddNewlyCreatedDBObject(group, true);
                group.Append(ids);
                // The source holds everything Update needs to recount and redraw the table the
                // same way.
                var source = new ScheduleSource
                {
                    Drawn = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Decisions = draft.Decisions,
                    PlotScale = draft.PlotScale,
                    Font = style.Font,
                    PrintedHeightIn = style.PrintedHeightIn,
                    Metric = draft.Metric,
                    UnitsPerFoot = draft.UnitsPerFoot,
                    Corner = corner,
                    Snapshot = ScheduleSnapshot.Of(rows),
                };
                draft.Decisions.Take(draft.Rooms);
                // Floors are stored as name and rectangle only. Their rooms are always found again
                // from the model.
                foreach (var floor in draft.Floors)
                {
                    source.Floors.Add(new ScheduleFloor(floor.Name, floor.Min, floor.Max));
                }
                var extents = IsoStore.ExtentsMin(tr, ids);
                // With no extents, the lower-left is taken as the corner moved down by the layout
                // height.
                source.DrawnExtentsMin = extents.HasValue ? extents.Value : new Vec(corner.X, corner.Y - layout.Height);
                // The source is written on the group in the same transaction, so one Undo removes
                // both the table and its record.
                ScheduleStore.WriteSource(tr, group, source);
                tr.Commit();
                Log.Info("Room Schedule: drew " + rows.Count(r => r.Kind == ScheduleRowKind.Room) + " rows, "
                    + layout.Lines.Count + " lines, " + layout.Texts.Count + " MText; text "
                    + textHeight.ToString("0.###", CultureInfo.InvariantCulture) + " drawing units");
                return groupId;
            }
        }

        // The font name as MText formatting codes take it, without the characters that end or split a code.
        private static string MTextFont(string font)
        {
            // An empty or blank font becomes Arial, and "My;Font|X" becomes "MyFontX".
            return (string.IsNullOrWhiteSpace(font) ? "Arial" : font).Replace(";", string.Empty).Replace("|", string.Empty);
        }

        // The schedule's own text style, made or set to the font; a null id when it cannot be made.
        private static ObjectId EnsureTextStyle(Transaction tr, Database db, string font)
        {
            try
            {
                var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                var wanted = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(
                    string.IsNullOrWhiteSpace(font) ? "Arial" : font, false, false, 0, 0);
                // An existing style is changed only when its typeface differs, ignoring case. Its
                // font file name is cleared so the typeface takes over.
                if (styles.Has("Setwise Schedule"))
                {
                    var id = styles["Setwise Schedule"];
                    var existing = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (!string.Equals(existing.Font.TypeFace, wanted.TypeFace, StringComparison.OrdinalIgnoreCase))
                    {
                        existing.UpgradeOpen();
                        existing.FileName = string.Empty;
                        existing.Font = wanted;
                    }
                    return id;
                }
                styles.UpgradeOpen();
                // A text size of 0 leaves the height to each MText.
                var record = new TextStyleTableRecord { Name = "Setwise Schedule", TextSize = 0, Font = wanted };
                var added = styles.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
                return added;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // On an AutoCAD error the warning is logged and a null id is returned, so the
                // table is still drawn on the default style.
                Log.Warn("Room Schedule: the text style could not be made: " + ex.Message);
                return ObjectId.Null;
            }
        }
    }
}
