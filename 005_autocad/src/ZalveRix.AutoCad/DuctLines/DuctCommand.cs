using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using ZalveRix.AutoCad.AreaExposure;
using ZalveRix.AutoCad.Commands;
#if OPENING_ANNOTATION // no OpeningAnnotation namespace exists in the project, and nothing here uses one
using ZalveRix.AutoCad.OpeningAnnotation;
#endif
using ZalveRix.AutoCad.PlumbingIso;
using ZalveRix.AutoCad.Ribbon;
using ZalveRix.Core;
using ZalveRix.Core.Align;
using ZalveRix.Core.DuctLines;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;
using DuctApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
#if OPENING_ANNOTATION // as above
using ZalveRix.Core.OpeningAnnotation;
#endif
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Windows;

namespace ZalveRix.AutoCad.DuctLines
{
    /// <summary>
    /// Double-Line Duct: the drawn single-line duct becomes two parallel lines,
    /// with fittings, notes, sizes, rises and drops and flex between.
    /// </summary>
    public static class DuctCommand
    {
        public static void Run(CommandContext context)
        {
            var db = context.Database;
            DuctSetup setup = DuctStore.Read(db);
            int upf = ExposureStore.Insunits(db);
            UnitsInUse units = ExposureStore.Units(db);
            Log.Info("Double-Line Duct: started; " + DrawingUnits.LogLine(upf, units));

            for (int loop = 0; loop < 50; loop++)
            {
                var win = new DuctWindow(context.Owner, setup,
                    ExposureShapes.LayerNames(db), DuctShapes.CountMepDucts(db),
                    UserSettings.DuctFittings(), upf, ExposureStore.ReadSetup(db).Units);
                DuctApp.ShowModalWindow(context.Owner, win);

                if (ExposureStore.SaveUnits(context.Document, win.UnitsCode))
                {
                    units = ExposureStore.Units(db);
                    context.Say("Double-Line Duct: " + DrawingUnits.Line(units) + ".");
                }
                DuctStore.Write(context.Document, setup);

                switch (win.Action)
                {
                    case DuctAction.Cancel:
                        return;
                    case DuctAction.AddLayer:
                        string extra = PickDuctLayer(context);
                        if (extra != null)
                        {
                            setup.Add(extra);
                            DuctStore.Write(context.Document, setup);
                            context.Say("Double-Line Duct: added the layer " + extra + ".");
                        }
                        break;
                    case DuctAction.Settings:
                        var settings = new SettingsWindow(context.Owner,
                            SetwiseRibbon.Tools());
                        DuctApp.ShowModalWindow(context.Owner, settings);
                        if (settings.Saved) SetwiseRibbon.ApplyHiddenTools();
                        break;
                    default:
                        if (Convert(context, setup, units)) return;
                        break;
                }
            }
        }

        /// <summary>The plan, the rises and drops, the crossings, the draw, the
        /// report. Returns true when it drew, false to go back to the sheet.</summary>
        private static bool Convert(CommandContext context,
            DuctSetup setup, UnitsInUse units)
        {
            var ed = context.Editor;
            double upf = units.UnitsPerFoot;
            (Vec, Vec)? area = PickArea(context);
            if (area == null) return false;
            if (!UnitsCheck.AreaIsBelievable(context, "Double-Line Duct",
                area.Value.Item1, area.Value.Item2, units)) return false;
            var read = DuctShapes.Read(context.Database, setup.Layers ?? new List<string>(),
                area.Value.Item1, area.Value.Item2, upf);
            var input = read.Input;
            input.View = area.Value;
            Log.Info("Double-Line Duct: read " + input.Segments.Count + " pieces, "
                + input.Texts.Count + " texts, " + read.Sources.Count + " objects");
            if (input.Segments.Count == 0)
            {
                context.Say("Double-Line Duct: No single-line duct on the ticked layers " +
                    "in that window. Tick the duct layers, or select again.");
                ResultNotice.Show(context.Owner,
                    "No single-line duct on the ticked layers in that window. Tick the duct" +
                    " layers, or select again.");
                return false;
            }

            input.Fittings = UserSettings.DuctFittings();
            input.NoFlex = setup.NoFlex;
            input.PlotScale = IsoStore.Read(context.Database).PlotScale;
            DuctPlan plan = DuctBuilder.Analyze(input);

            // runs with no size: the engineer gives one, the plan is analysed
            // again so fittings and flex re-tier with the new size
            if (plan.UnsizedRuns.Count > 0)
            {
                var typed = new Dictionary<int, string>();
                for (int pass = 0; ; pass++)
                {
                    var sizes = new DuctSizesWindow(context.Owner, plan.UnsizedRuns, upf, typed);
                    DuctApp.ShowModalWindow(context.Owner, sizes);
                    if (sizes.Action == DuctSizesAction.Cancel || pass > 100) return false;
                    if (sizes.Action == DuctSizesAction.Zoom)
                    {
                        var run = plan.UnsizedRuns.FirstOrDefault(r => r.Index == sizes.ZoomIndex);
                        if (run != null) ZoomTo(context.Editor, run.Mid,
                            Math.Max(run.Length * 1.3, 15 * upf));
                        continue;
                    }
                    if (sizes.Action == DuctSizesAction.ApplyToLayer)
                    {
                        foreach (var pair in sizes.Sizes) input.TypedSizes[pair.Key] = pair.Value;
                        break;
                    }
                    break;
                }
                plan = DuctBuilder.Analyze(input);
            }
            if (plan.Sizes.Count == 0)
            {
                context.Say("Double-Line Duct: no duct has a size, so nothing was drawn.");
                return false;
            }

            var rises = DuctRisesDrops.Find(input, plan);
            int showRise = -1;
            for (int pass = 0; ; pass++)
            {
                var win = new DuctRisesWindow(context.Owner, rises, showRise, plan.Crossings.Count);
                DuctApp.ShowModalWindow(context.Owner, win);
                if (win.Action == DuctRisesAction.Cancel || pass > 200) return false;
                if (win.Action == DuctRisesAction.ZoomTo)
                {
                    showRise = win.ZoomIndex;
                    if (showRise >= 0 && showRise < rises.Count)
                        ZoomTo(context.Editor, rises[showRise].At, 15 * upf);
                    continue;
                }
                if (win.Action == DuctRisesAction.ClickSpot)
                {
                    ClickRisesDrops(context.Editor, input, plan, rises);
                    showRise = -1;
                    continue;
                }
                break;
            }
            // the list as the engineer left it replaces the one read from the notes
            input.RisesDrops.Clear();
            input.RisesDrops.AddRange(rises);

            if (plan.Crossings.Count > 0)
            {
                using var hi = new Highlight();
                int showCrossing = -1;
                for (int pass = 0; ; pass++)
                {
                    var win = new DuctCrossingsWindow(context.Owner,
                        plan.Crossings, input.CrossingAnswers, showCrossing);
                    DuctApp.ShowModalWindow(context.Owner, win);
                    if (win.Action == DuctCrossingsAction.Cancel || pass > 200) return false;
                    if (win.Action == DuctCrossingsAction.Draw) break;
                    showCrossing = win.ZoomIndex;
                    if (showCrossing >= 0 && showCrossing < plan.Crossings.Count)
                    {
                        var at = plan.Crossings[showCrossing];
                        hi.Show(new[] { (at.EdgeA, at.SizeA), (at.EdgeB, at.SizeB) }, upf);
                        ZoomTo(context.Editor, at.At, Math.Max(
                            Math.Max(at.SizeA.WidthUnits(upf), at.SizeB.WidthUnits(upf)) * 10,
                            12 * upf));
                    }
                }
            }

            var result = DuctBuilder.Draw(input);
            if (result.Refused)
            {
                context.Say("Double-Line Duct: " + result.RefusedReason);
                return false;
            }
            var drawn = Draw(context.Document, result, read, new List<ObjectId>());
            context.Say("Double-Line Duct: " + DuctText.LabelsLine(
                result.Labels.Count(l => l.Inside),
                result.Labels.Count(l => !l.Inside), input.PlotScale));
            Log.Info("Double-Line Duct: size text at " + input.PlotScale + ", "
                + result.LabelHeight.ToString("0.###", CultureInfo.InvariantCulture) + " units tall: "
                + result.Labels.Count(l => l.Inside) + " inside, "
                + result.Labels.Count(l => !l.Inside) + " beside");
            Log.Info("Double-Line Duct: drew " + result.DrawnPieces + " pieces ("
                + result.Lines.Count + " lines, " + (result.Arcs.Count + result.Vanes.Count)
                + " arcs), erased " + result.DrawnSources.Count + " objects, "
                + result.Plan.Skipped.Count + " runs skipped, "
                + result.Plan.Crossings.Count + " crossings, "
                + result.Problems.Count + " to check");
            Log.Info("Double-Line Duct: " + result.Connected.Count + " outlets connected ("
                + result.Connected.Count(c => c.Flex) + " with flex), "
                + result.Dampers.Count + " dampers, " + result.NotReached.Count
                + " not reached, " + result.ShortEnds.Count + " lines short, "
                + result.OpenEnds.Count + " open ends"
                + (input.NoFlex ? ", no flex in this drawing" : ""));
            Log.Info("Double-Line Duct: " + input.RisesDrops.Count + " rises and drops ("
                + input.RisesDrops.Count(x => !x.Clicked) + " from notes), "
                + result.RisesDropsDrawn.Count + " drawn");

            using var marker = new ZalveRix.AutoCad.Hosting.PlaceMarker();
            var items = DuctReport.OutletLines(input, result);
            ReportFlow.Run(() =>
            {
                items = DuctReport.OutletLines(input, result);
                var report = new DuctReportWindow(context.Owner, result, input.CrossingAnswers,
                    read.MepRead, read.NestedRead && result.KeptSingleLines > 0, items);
                DuctApp.ShowModalWindow(context.Owner, report);
                return report;
            }, report =>
            {
                if (report.Action == DuctReportAction.Zoom)
                {
                    if (report.ZoomIndex >= 0 && report.ZoomIndex < items.Count)
                    {
                        DuctReportItem item = items[report.ZoomIndex];
                        Vec? at = report.ZoomStep >= 0 && report.ZoomStep < item.Steps.Count
                            ? item.Steps[report.ZoomStep].At : item.ZoomAt;
                        if (at.HasValue)
                        {
                            ZoomTo(ed, at.Value, item.ZoomSize);
                            marker.Show(at.Value, item.ZoomSize);
                        }
                    }
                    return true;
                }
                if (report.Action == DuctReportAction.SwapRiseDrop)
                {
                    if (report.SwapRiseDropIndex < 0
                        || report.SwapRiseDropIndex >= input.RisesDrops.Count) return false;
                    var x = input.RisesDrops[report.SwapRiseDropIndex];
                    x.Rise = !x.Rise;
                    result = DuctBuilder.Draw(input);
                    if (result.Refused) return false;
                    drawn = Draw(context.Document, result, read, drawn);
                    Log.Info("Double-Line Duct: swapped a rise or drop and drew again");
                    return true;
                }
                if (report.Action != DuctReportAction.SwapCrossing
                    || report.SwapIndex < 0 || report.SwapIndex >= result.Plan.Crossings.Count)
                    return false;
                string key = result.Plan.Crossings[report.SwapIndex].Key;
                input.CrossingAnswers[key] = input.CrossingAnswers.TryGetValue(key, out string prev)
                    && prev == "A" ? "B" : "A";
                result = DuctBuilder.Draw(input);
                if (result.Refused) return false;
                drawn = Draw(context.Document, result, read, drawn);
                Log.Info("Double-Line Duct: swapped a crossing and drew again");
                return true;
            });
            return true;
        }

        /// <summary>Draws the output on the Double-Line Duct layers and, once
        /// the work is in place, removes the single lines it replaced (and last
        /// run's drawing, when the dialog drew again).</summary>
        internal static List<ObjectId> Draw(Document doc, DuctResult r, DuctRead read,
            List<ObjectId> previous)
        {
            var db = doc.Database;
            var made = new List<ObjectId>();
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in previous)
                    if (!id.IsErased && tr.GetObject(id, OpenMode.ForWrite) is Entity old)
                        old.Erase();
                int locked = 0;
                var eraseBlocks = new HashSet<ObjectId>();
                foreach (int gi in r.DrawnSources)
                {
                    if (gi < 0 || gi >= read.Sources.Count) continue;
                    var id = read.Sources[gi];
                    if (id.IsErased) continue;
                    try
                    {
                        if (tr.GetObject(id, OpenMode.ForWrite) is Entity e) e.Erase();
                        if (read.SourceBlocks.TryGetValue(gi, out var ids))
                            eraseBlocks.UnionWith(ids);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { locked++; }
                }
                if (locked > 0)
                    r.Problems.Add(locked + " single line" + (locked == 1 ? " is" : "s are")
                        + " on a locked layer and " + (locked == 1 ? "was" : "were")
                        + " kept: unlock the layer and erase " + (locked == 1 ? "it" : "them")
                        + " by hand");
                var layers = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                ObjectId LayerId(string name)
                {
                    if (!layers.TryGetValue(name, out var id))
                        layers[name] = id = EnsureLayer(tr, db, name);
                    return id;
                }
                void Add(Entity e, string layer)
                {
                    e.SetDatabaseDefaults(db);
                    e.LayerId = LayerId(layer);
                    made.Add(space.AppendEntity(e));
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                void SetSourceDefaults(Entity e, DuctTextSource src)
                {
                    e.SetDatabaseDefaults(db);
                    if (!src.LayerId.IsNull) e.LayerId = src.LayerId;
                    if (src.Color != null) e.Color = src.Color;
                    made.Add(space.AppendEntity(e));
                    tr.AddNewlyCreatedDBObject(e, true);
                }

                foreach (var ln in r.Lines)
                    Add(new Line(new Point3d(ln.A.X, ln.A.Y, 0),
                        new Point3d(ln.B.X, ln.B.Y, 0)), ln.Layer);
                foreach (var a in r.Arcs.Concat(r.Vanes))
                    Add(new Arc(new Point3d(a.Center.X, a.Center.Y, 0),
                        a.Radius, a.Start, a.End), a.Layer);
                foreach (var p in r.Polylines)
                {
                    var pl = new Polyline();
                    for (int i = 0; i < p.Points.Count; i++)
                        pl.AddVertexAt(i, new Point2d(p.Points[i].X, p.Points[i].Y), 0, 0, 0);
                    Add(pl, p.Layer);
                }
                // damper: the blade across the duct and a round handle
                foreach (var d in r.Dampers)
                {
                    Add(new Line(new Point3d(d.A.X, d.A.Y, 0),
                        new Point3d(d.B.X, d.B.Y, 0)), d.Layer);
                    var handle = new Polyline();
                    double half = d.HandleRadius / 2;
                    handle.AddVertexAt(0, new Point2d(d.Handle.X - half, d.Handle.Y),
                        1, d.HandleRadius, d.HandleRadius);
                    handle.AddVertexAt(1, new Point2d(d.Handle.X + half, d.Handle.Y),
                        1, d.HandleRadius, d.HandleRadius);
                    handle.Closed = true;
                    Add(handle, d.Layer);
                }
                foreach (var f in r.Fills)
                    Add(new Solid(new Point3d(f.A.X, f.A.Y, 0),
                        new Point3d(f.B.X, f.B.Y, 0), new Point3d(f.C.X, f.C.Y, 0)), f.Layer);

                int textLocked = 0;
                var held = eraseBlocks;
                foreach (int gi in r.DroppedTexts)
                {
                    if (gi < 0 || gi >= read.TextSources.Count) continue;
                    var src = read.TextSources[gi];
                    if (src == null) continue;
                    if (!src.Block.IsNull) held.Add(src.Block);
                    if (src.Id.IsErased) continue;
                    try
                    { if (tr.GetObject(src.Id, OpenMode.ForWrite) is Entity e) e.Erase(); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { textLocked++; }
                }
                var copyOf = r.Labels.Where(l => !l.Typed
                        && l.TextIndex < read.TextSources.Count)
                    .Select(l => read.TextSources[l.TextIndex])
                    .FirstOrDefault(s => s != null);
                // the style most of the notes used, so every label is drawn the one way
                ObjectId noteStyle = r.Labels.Where(l => !l.Typed
                        && l.TextIndex < read.TextSources.Count)
                    .Select(l => read.TextSources[l.TextIndex])
                    .Where(s => s != null && !s.StyleId.IsNull)
                    .GroupBy(s => s.StyleId).OrderByDescending(g => g.Count())
                    .Select(g => g.Key).FirstOrDefault();
                foreach (var t in r.Labels)
                {
                    DuctTextSource src;
                    if (t.Typed)
                        src = copyOf ?? new DuctTextSource(ObjectId.Null, LayerId(t.Layer),
                            ObjectId.Null, null, ObjectId.Null);
                    else { if (t.TextIndex >= read.TextSources.Count) continue;
                        src = read.TextSources[t.TextIndex]; if (src == null) continue; }
                    if (!t.Typed && !src.Block.IsNull) held.Add(src.Block);
                    if (!t.Typed && !src.Id.IsErased)
                    {
                        try { if (tr.GetObject(src.Id, OpenMode.ForWrite) is Entity e) e.Erase(); }
                        catch (Autodesk.AutoCAD.Runtime.Exception) { textLocked++; continue; }
                    }
                    var mt = new MText {
                        Location = new Point3d(t.At.X, t.At.Y, 0),
                        Attachment = AttachmentPoint.MiddleCenter,
                        TextHeight = t.Height, Rotation = t.Angle, Width = 0,
                        Contents = IsoLabels.MTextContents(t.Text, false)
                    };
                    SetSourceDefaults(mt, src);
                    if (!noteStyle.IsNull) mt.TextStyleId = noteStyle;
                    else if (!src.StyleId.IsNull) mt.TextStyleId = src.StyleId;
                    mt.TextHeight = t.Height;
                    if (!t.Inside)
                    {
                        var leader = new Leader();
                        leader.AppendVertex(new Point3d(t.LeaderTip.X, t.LeaderTip.Y, 0));
                        leader.AppendVertex(new Point3d(t.LeaderEnd.X, t.LeaderEnd.Y, 0));
                        SetSourceDefaults(leader, src);
                        leader.HasArrowHead = true;
                        leader.Dimscale = 1;
                        leader.Dimasz = t.Height * 0.5;
                    }
                }
                foreach (var id in held)
                    try
                    {
                        if (id.IsErased
                            || tr.GetObject(id, OpenMode.ForWrite) is not BlockReference host)
                            continue;
                        var def = (BlockTableRecord)tr.GetObject(host.BlockTableRecord, OpenMode.ForRead);
                        bool allErased = true;
                        foreach (ObjectId s in def) if (!s.IsErased) { allErased = false; break; }
                        if (allErased && host.AttributeCollection.Count == 0) host.Erase();
                        else host.RecordGraphicsModified(true);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                if (textLocked > 0)
                    r.Problems.Add(textLocked + " size text" + (textLocked == 1 ? " is" : "s are")
                        + " on a locked layer and " + (textLocked == 1 ? "was" : "were")
                        + " left where " + (textLocked == 1 ? "it is" : "they are"));
                tr.Commit();
            }
            return made;
        }

        private static ObjectId EnsureLayer(Transaction tr, Database db, string name)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            string want = string.IsNullOrWhiteSpace(name) ? "0" : name;
            if (table.Has(want)) return table[want];
            try
            {
                table.UpgradeOpen();
                var rec = new LayerTableRecord { Name = want };
                var id = table.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                return id;
            }
            catch (Exception e) when (e is Autodesk.AutoCAD.Runtime.Exception
                || e is ArgumentException)
            {
                Log.Warn("Double-Line Duct: could not make the layer " + want + ": " + e.Message);
                return db.Clayer;
            }
        }

        /// <summary>
        /// Puts a rise or drop on a duct run by clicking a point on it. The
        /// click must land on a run that is drawn, and the engineer says
        /// whether that run rises or drops.
        /// </summary>
        private static void ClickRisesDrops(Editor ed, DuctInput input, DuctPlan plan,
            List<DuctRiseDrop> rises)
        {
            var ucs = ed.CurrentUserCoordinateSystem;
            for (int loop = 0; loop < 500; loop++)
            {
                var options = new PromptPointOptions(
                    "\nClick the spot on a run where the duct rises or drops [Done]: ", "Done")
                { AllowNone = true };
                var res = ed.GetPoint(options);
                if (res.Status != PromptStatus.OK) return;
                var w = res.Value.TransformBy(ucs);
                var hit = DuctRisesDrops.Snap(input, plan, new Vec(w.X, w.Y), false);
                if (hit == null)
                {
                    ed.WriteMessage("\nThat spot is not on a duct run that is drawn. Click on a single line.");
                    continue;
                }
                var key = new PromptKeywordOptions("\nRise or Drop? [Rise/Drop] <Drop>: ", "Rise Drop")
                { AllowNone = true };
                key.Keywords.Default = "Drop";
                var rd = ed.GetKeywords(key);
                if (rd.Status != PromptStatus.OK && rd.Status != PromptStatus.None) return;
                hit.Rise = rd.Status == PromptStatus.OK && rd.StringResult == "Rise";
                rises.Add(hit);
            }
        }

        /// <summary>The corners of the window the duct is read from, in sheet
        /// units.</summary>
        private static (Vec, Vec)? PickArea(CommandContext context)
        {
            var ed = context.Editor;
            var ucs = ed.CurrentUserCoordinateSystem;
            var opts = new PromptPointOptions("\nSelect the duct: first corner of the window: ");
            var res = ed.GetPoint(opts);
            if (res.Status != PromptStatus.OK) return null;
            var optC = new PromptCornerOptions("\nOther corner: ", res.Value);
            var resC = ed.GetCorner(optC);
            if (resC.Status != PromptStatus.OK) return null;
            var c1 = res.Value.TransformBy(ucs);
            var c2 = resC.Value.TransformBy(ucs);
            return (new Vec(Math.Min(c1.X, c2.X), Math.Min(c1.Y, c2.Y)),
                new Vec(Math.Max(c1.X, c2.X), Math.Max(c1.Y, c2.Y)));
        }

        /// <summary>One click on a single-line duct: its layer, for the sheet to
        /// name. When the clicked part is on layer 0, the layer of the block
        /// that holds it.</summary>
        private static string PickDuctLayer(CommandContext context)
        {
            var ed = context.Editor;
            var pne = new PromptNestedEntityOptions(
                "\nClick a single-line duct to add its layer: ");
            var res = ed.GetNestedEntity(pne);
            if (res.Status != PromptStatus.OK) return null;
            var tm = context.Database.TransactionManager;
            using var tr = tm.StartOpenCloseTransaction();
            string layer = null;
            if (tr.GetObject(res.ObjectId, OpenMode.ForRead) is Entity e) layer = e.Layer;
            foreach (ObjectId box in res.GetContainers())
            {
                if (layer == null || layer.Trim() != "0") break;
                if (tr.GetObject(box, OpenMode.ForRead) is Entity be) layer = be.Layer;
            }
            tr.Commit();
            string ans = WallLayers.BaseName(layer);
            return ans.Length > 0 ? ans : null;
        }

        /// <summary>Centres the view on a point of the drawing, the given
        /// height tall.</summary>
        private static void ZoomTo(Autodesk.AutoCAD.EditorInput.Editor ed, Vec center, double height)
        {
            try
            {
                using var view = ed.GetCurrentView();
                double aspect = view.Height > 0 ? view.Width / view.Height : 1.5;
                double h = Math.Max(height, 1e-6);
                var wcsToDcs = Matrix3d.WorldToPlane(view.ViewDirection)
                    * Matrix3d.Displacement(view.Target.GetAsVector().Negate())
                    * Matrix3d.Rotation(view.ViewTwist, view.ViewDirection, view.Target);
                var dc = new Point3d(center.X, center.Y, 0).TransformBy(wcsToDcs);
                view.CenterPoint = new Point2d(dc.X, dc.Y);
                view.Height = h;
                view.Width = h * aspect;
                ed.SetCurrentView(view);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log.Warn("Double-Line Duct: could not zoom: " + ex.Message);
            }
        }

        /// <summary>The chosen crossing's two ducts outlined in coral, as
        /// transient polylines.</summary>
        private sealed class Highlight : IDisposable
        {
            private readonly List<Drawable> _shown = new List<Drawable>();
            private static readonly Color Coral = Color.FromRgb(255, 107, 74);

            public void Show(IEnumerable<(DuctEdge Edge, DuctSize Size)> ducts, double upf)
            {
                Clear();
                foreach (var duct in ducts)
                {
                    var e = duct.Edge;
                    var s = duct.Size;
                    var a = e.A.At;
                    var b = e.B.At;
                    var d = (b - a).Unit;
                    var p = d.Perp * (s.WidthUnits(upf) / 2);
                    var pl = new Polyline();
                    var pts = new[] { a + p, b + p, b - p, a - p };
                    for (int i = 0; i < 4; i++)
                        pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                    pl.Closed = true;
                    pl.Color = Coral;
                    pl.ConstantWidth = Math.Max(s.WidthUnits(upf) / 12, upf / 24);
                    TransientManager.CurrentTransientManager.AddTransient(pl,
                        TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                    _shown.Add(pl);
                }
            }

            private void Clear()
            {
                foreach (var d in _shown)
                {
                    try
                    {
                        TransientManager.CurrentTransientManager.EraseTransient(
                            d, new IntegerCollection());
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                    d.Dispose();
                }
                _shown.Clear();
            }

            public void Dispose() => Clear();
        }
    }
}
