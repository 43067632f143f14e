/*
 * Runs the plumbing riser diagram command and the command that redraws such a diagram in place.
 * Run reads the saved setup and units once, then loops: it shows the setup window, saves what the
 * window returns and acts on the chosen action. A pick changes the shared setup and reopens the
 * window, while drawing, opening another drawing, updating or cancelling ends the command. Drawing
 * goes from DrawArea or DrawFloors to Build, which reads every floor through ReadFloor and
 * ReadOther, then to the dragged PlaceOutline, then to DrawNew and Draw, which writes the
 * entities, a Group and the diagram's source in one transaction. Update finds that Group and
 * rebuilds from the stored source. It compares the result with the stored snapshot and, when the
 * user confirms, Replace draws the new diagram where the old one sits and erases the old one in
 * the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ZalveRix.AutoCad.AreaExposure;
using ZalveRix.AutoCad.Commands;
using ZalveRix.AutoCad.Hosting;
using ZalveRix.AutoCad.NumberSheets;
using ZalveRix.Core;
using ZalveRix.Core.Align;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CoreException = Autodesk.AutoCAD.Runtime.Exception;
using Group = Autodesk.AutoCAD.DatabaseServices.Group;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace ZalveRix.AutoCad.PlumbingIso;

/// <summary>
/// Draws a plumbing riser diagram into the drawing. Reading and building are in Core; this brackets the transaction, builds the entities and contains any AutoCAD failure.
/// </summary>
public static class IsoCommand
{
    /// <summary>The command the user ran.</summary>
    public static void Run(CommandContext context)
    {
        Database db = context.Database;
        // The same setup object is read once and carried through every pass of the loop below;
        // picks change it in place and it is written back after each window closes.
        IsoSetup setup = IsoStore.Read(db);
        SharedFloors.Apply(setup);
        // Both unit readings are taken before the loop; units is read again only when the window
        // reports a changed units code.
        int insunits = ExposureStore.Insunits(db);
        UnitsInUse units = ExposureStore.Units(db);
        string drawing = CurrentPath(context.Document);
        Log.Info("Plumbing Isometric: started; " + DrawingUnits.LogLine(insunits, units));

        // The form, then what the user picked there; picking needs the real drawing and so belongs to the command. Bounded so the command always ends.
        for (int pass = 0; pass < 50; pass++)
        {
            // Layer names and the symbol choice are read again on each pass, so a layer or symbol
            // set up during the previous pass is offered the next time the window opens.
            List<string> layerList = ExposureShapes.LayerNames(db);
            SymbolChoice chosenSymbols = UserSettings.IsoSymbols();
            var window = new PlumbingIsoWindow(context.Owner, setup, layerList, IsoShapes.CountMepPipes(db), drawing, chosenSymbols, insunits, ExposureStore.ReadSetup(db).Units);
            AcApp.ShowModalWindow(context.Owner, window);

            // When the window changed the drawing's units, they are read again so that the
            // floor-area pick and the drawing below use the new units per foot.
            if (ExposureStore.SaveUnits(context.Document, window.UnitsCode))
            {
                units = ExposureStore.Units(db);
                context.Say("Plumbing Isometric: " + DrawingUnits.Line(units) + ".");
            }

            // The setup is written before the action is looked at, so edits made in the window are
            // kept even when the user then cancels.
            IsoStore.Write(context.Document, setup);
            SharedFloors.Remember(setup);
            UserSettings.SaveIsoSymbols(window.Symbols);

            // Actions that end in break send the loop back to the window. Cancel, AddFloorOther
            // and UpdateDiagram return, and the two drawing actions return only when something was
            // drawn, so an Esc during a pick or drag reopens the window.
            switch (window.Action)
            {
                case IsoAction.Cancel:
                    return;

                case IsoAction.SetUpSymbols:
                    IsoSymbolsFlow.SetUp(context, window.Symbols);
                    break;

                case IsoAction.PickPipeLayer:
                    string layer = PickPipeLayer(context);
                    if (layer != null)
                    {
                        // ToList makes a new list, and a kind with no layers yet starts from an
                        // empty one; SetLayers then stores the extended list for that kind.
                        List<string> names = (setup.LayersFor(setup.Kind) ?? new List<string>()).ToList();
                        names.Add(layer);
                        setup.SetLayers(setup.Kind, names);
                        IsoStore.Write(context.Document, setup);
                        context.Say($"Plumbing Isometric: added the layer {layer}.");
                    }
                    break;

                case IsoAction.PickFloorArea:
                    // Units per foot is passed so that the text search near the picked area, used
                    // to guess the floor's name, works at the drawing's scale.
                    PickFloorArea(context, setup, window.FloorIndex, units.UnitsPerFoot);
                    IsoStore.Write(context.Document, setup);
                    SharedFloors.Remember(setup);
                    break;

                case IsoAction.PickFloorPoint:
                    PickFloorPoint(context, setup, window.FloorIndex);
                    IsoStore.Write(context.Document, setup);
                    SharedFloors.Remember(setup);
                    break;

                case IsoAction.AddFloorOther:
                    // The command ends here; the other drawing is made active so the user can run
                    // the command again there.
                    OpenOther(context, window.OtherDrawingPath);
                    return;

                case IsoAction.UpdateDiagram:
                    Update(context);
                    return;

                case IsoAction.Build:
                    // Build draws from a copy of the saved floors, so nothing the drawing path
                    // does to the list changes the setup's own list.
                    if (DrawFloors(context, setup, setup.Floors.ToList(), units)) { return; }
                    break;

                default:
                    // Every other action draws one area picked in the active drawing; failing
                    // that, the window opens again.
                    if (DrawArea(context, setup, units)) { return; }
                    break;
            }
        }
    }

    /// <summary>Picks one diagram Plumbing Isometric drew and changes only what its source no longer matches.</summary>
    public static void Update(CommandContext context)
    {
        // Any entity may be clicked; FindDiagram turns it into the Group and the source stored
        // with that diagram, or null when it belongs to none.
        PromptEntityResult pick = context.Editor.GetEntity(new PromptEntityOptions("\nClick a diagram Plumbing Isometric drew: "));
        if (pick.Status != PromptStatus.OK)
        {
            return;
        }

        (ObjectId Id, IsoSource Source)? found = IsoStore.FindDiagram(context.Database, pick.ObjectId);
        if (found == null)
        {
            context.Say("That is not a diagram Plumbing Isometric drew, or it was drawn before Update existed. Nothing was changed. Draw it again with SWISO.");
            return;
        }

        ObjectId groupId = found.Value.Id;
        IsoSource old = found.Value.Source;
        // The units per foot saved with the diagram are used when positive, so a diagram redraws
        // at the scale it was drawn at; otherwise the drawing's current units are used.
        double upf = old.UnitsPerFoot > 0 ? old.UnitsPerFoot : ExposureStore.Units(context.Database).UnitsPerFoot;
        LabelStyle style = UserSettings.IsoLabelStyle();
        // The plot scale comes from the stored source but the label style is the user's current
        // one, so a changed font or printed height shows up in the redrawn labels.
        double textH = IsoLabels.DrawingHeight(style.PrintedHeightIn, IsoLabels.Scale(old.PlotScale), upf);
        // With askTypes false the symbol options are still asked for, but with false passed as
        // their save argument; only a null askTypes skips that step.
        IsoDiagram built = Build(context, old.Kind, old.Layers, old.RiserLengthFt, textH, old.Floors, old.FloorSpacingFt, upf, out string? problem, askTypes: false);
        if (built == null)
        {
            context.Say("Plumbing Isometric: " + problem);
            // Build can return null without a reason, for instance when the symbol step is
            // declined, so a fixed message stands in for the missing one.
            ResultNotice.Show(context.Owner, problem ??
                "That is not a diagram Plumbing Isometric drew, or it was drawn before Update existed. Nothing was changed. Draw it again with SWISO.", null, NoticeKind.Warning);
            return;
        }

        // What the drawing shows, next to what a fresh drawing of the same drawings would be.
        IsoDiff diff = IsoDiff.Compare(old.Snapshot, IsoSnapshot.Of(built, upf));
        var window = new PlumbingIsoUpdateWindow(context.Owner, old, diff);
        AcApp.ShowModalWindow(context.Owner, window);
        if (!window.Confirmed)
        {
            return;
        }

        // Nothing in the drawing has changed up to this point; declining the update window leaves
        // the drawing as it was.
        Replace(context.Document, groupId, old, built, style, upf);
        Log.Info($"Plumbing Isometric: updated a diagram; {diff.Same} same, {diff.Changed} changed, {diff.New} new, {diff.Gone} gone");
        context.Say("Plumbing Isometric: the diagram is updated. One Undo puts the old one back.");
    }

    /// <summary>Draws one diagram from values already made.</summary>
    internal static void DrawNew(Document doc, IsoSetup setup, IReadOnlyList<IsoFloor> floors, double unitsPerFoot, IsoDiagram diagram, LabelStyle style, Vec at)
    {
        // The diagram is moved to the picked corner first; the source records that corner so that
        // a later Update can draw it in the same place.
        IsoBuilder.Place(diagram, at);
        IsoSource source = IsoSource.From(setup, floors, unitsPerFoot);
        source.Corner = at;
        Draw(doc, diagram, style, source, ObjectId.Null);
    }

    /// <summary>Draws a diagram again from its source, in the place the old one occupied, and erases the old one. This is one transaction; one Undo puts the old diagram back.</summary>
    internal static void Replace(Document doc, ObjectId groupId, IsoSource source, IsoDiagram diagram, LabelStyle style, double upf)
    {
        // Where the old diagram now sits, when it was moved since it was drawn.
        Vec shift = IsoStore.ExtentsMin(doc.Database, groupId) is Vec now
            ? now - source.DrawnExtentsMin
            : new Vec(0, 0);
        // For example, a diagram drawn with its extents starting at (10,10) and now found at
        // (25,10) shifts by (15,0), so the new one lands where the old one was moved to. When the
        // extents cannot be found, the shift is zero and the stored corner is used.
        Vec corner = source.Corner + shift;
        IsoBuilder.Place(diagram, corner);
        // A new source is made from the old one with the current units per foot. DrawnExtentsMin
        // and Snapshot are left for Draw to fill from what it actually draws.
        var kept = new IsoSource
        {
            Kind = source.Kind,
            RiserLengthFt = source.RiserLengthFt,
            PlotScale = source.PlotScale,
            FloorSpacingFt = source.FloorSpacingFt,
            UnitsPerFoot = upf,
            Corner = corner
        };
        kept.Layers.AddRange(source.Layers);
        // The floors are cloned so the new source does not share floor objects with the one read
        // from the old group.
        foreach (IsoFloor f in source.Floors) { kept.Floors.Add(f.Clone()); }
        Draw(doc, diagram, style, kept, replace: groupId);
    }

    // Picks an area, reads it, drags an outline of the built diagram to its place, then draws it, with its source kept in the Group it draws, so Update can open it and change only what its source no longer matches.
    private static bool DrawArea(CommandContext context, IsoSetup setup, UnitsInUse units)
    {
        (Vec Min, Vec Max)? picked = PickArea(context, "\nPlumbing Isometric: first corner of the area to draw: ");
        // Esc at either corner returns false, which sends Run back to the setup window.
        if (picked is not (Vec min, Vec max))
        {
            return false;
        }

        // The single floor lies in the active drawing, and its reference point is the origin, so
        // shifting by its negative leaves every read coordinate where it is.
        var floor = new IsoFloor
        {
            DrawingPath = CurrentPath(context.Document),
            HasArea = true,
            AreaMin = min,
            AreaMax = max,
            HasPoint = true,
            Point = new Vec(0, 0)
        };

        return DrawFloors(context, setup, new List<IsoFloor> { floor }, units);
    }

    // One or more floors; each named floor uses its saved area in its own drawing and the active drawing needs one picked.
    private static bool DrawFloors(CommandContext context, IsoSetup setup, List<IsoFloor> floors, UnitsInUse units)
    {
        Editor ed = context.Editor;
        double upf = units.UnitsPerFoot;

        // Checked before reading the drawing, so no transaction was open for the question and none is waiting while it is asked.
        IsoFloor believable = floors.FirstOrDefault(f => f.HasArea && DrawingUnits.AreaDoubt(f.AreaMin, f.AreaMax, units) != null);
        if (believable != null && !UnitsCheck.AreaIsBelievable(context, "Plumbing Isometric", believable.AreaMin, believable.AreaMax, units))
        {
            return false;
        }

        LabelStyle style = UserSettings.IsoLabelStyle();
        PlotScale plot = IsoLabels.Scale(setup.PlotScale);
        double textH = IsoLabels.DrawingHeight(style.PrintedHeightIn, plot, upf);
        Log.Info("Plumbing Isometric: text " + style.Font + " "
            + IsoLabels.FormatHeight(style.PrintedHeightIn) + " in printed at " + plot.Name
            + " = " + textH.ToString("0.###", CultureInfo.InvariantCulture) + " drawing units; "
            + floors.Count + " floor(s)");

        // EVERY floor is read and built before anything is dragged or drawn; a floor that cannot be read stops the whole diagram rather than walking off without it.
        List<string> layers = setup.LayersFor(setup.Kind) ?? new List<string>();
        // askTypes true means the symbol options are asked for and saved before the diagram is
        // built with them.
        IsoDiagram diagram = Build(context, setup.Kind, layers, setup.RiserLengthFt, textH, floors,
            setup.FloorSpacingFt, upf, out string? problem, askTypes: true);
        if (diagram == null)
        {
            if (problem != null) { context.Say(problem); }
            return false;
        }

        // Esc during the drag returns false with nothing drawn, and Run reopens the window.
        Vec? at = PlaceOutline.Ask(ed, diagram);
        if (at is not Vec placeAt)
        {
            return false;
        }

        // The drawing is changed only once, here.
        DrawNew(context.Document, setup, floors, upf, diagram, style, placeAt);
        Log.Info($"Plumbing Isometric: drew {diagram.PipeCount} pipes, {diagram.FixtureCount} fixtures, {diagram.Unlabeled.Count} with no size, {diagram.Untagged.Count} with no tag, {diagram.GuessedTags.Count} with a guessed tag, {diagram.StackCount} stacks, {diagram.JoinedStackCount} joined through floors");

        // Zoom height is a third of the diagram's height, but at least four feet. For example, a
        // diagram 120 units tall at 12 units per foot gives 40, so 48 is used.
        double viewHeight = Math.Max((diagram.Max.Y - diagram.Min.Y) / 3.0, 4 * upf);
        Vec? zoomedTo = null;
        // The marker lives until this method returns, so a mark shown from the report stays while
        // the report is reopened.
        using var marker = new PlaceMarker();

        // The report's buttons zoom to a problem and mark it; the report opens again knowing where it zoomed.
        ReportFlow.Run(
            () =>
            {
                // Each opening of the report is told where the last zoom went, or null before the
                // first one.
                var report = new PlumbingIsoReportWindow(context.Owner, setup.Kind, diagram, zoomedTo);
                AcApp.ShowModalWindow(context.Owner, report);
                return report;
            },
            report =>
            {
                Vec? at = null;
                if (report.Action == IsoReportAction.ZoomToPipe && diagram.Unlabeled.Count > 0)
                {
                    // The first unsized pipe that carries a tag is preferred; without one, the
                    // first unsized pipe is used.
                    at = (diagram.Unlabeled.FirstOrDefault(u => u.Tagged) ?? diagram.Unlabeled[0]).DiagramAt;
                }
                else if (report.Action == IsoReportAction.ZoomToFixture && diagram.Untagged.Count + diagram.GuessedTags.Count > 0)
                {
                    // Fixtures with no tag come before fixtures with a guessed tag.
                    at = (diagram.Untagged.Count > 0 ? diagram.Untagged[0] : diagram.GuessedTags[0]).DiagramAt;
                }
                else if (report.Action == IsoReportAction.ZoomToSymbol)
                {
                    at = report.ZoomAt;
                }

                // An action with nothing to zoom to returns false, and no zoom or mark is made.
                if (at is not Vec pr)
                {
                    return false;
                }

                ZoomTo(ed, pr, viewHeight);
                marker.Show(pr, viewHeight);
                zoomedTo = pr;
                return true;
            });

        return true;
    }

    /// <summary>Reads every floor and builds it, or returns null with the reason.</summary>
    /// <remarks>With no askTypes the symbols are not asked for.</remarks>
    internal static IsoDiagram Build(CommandContext context, DiagramKind kind, IReadOnlyList<string> layers,
        double riserFt, double textH, IReadOnlyList<IsoFloor> floors, double spacingFt, double unitsPerFoot,
        out string? problem, bool? askTypes = null)
    {
        problem = null;
        var inputs = new List<FloorInput>();
        // Floor names go into the diagram only when there is more than one floor; a single floor
        // is built with an empty name.
        bool named = floors.Count > 1;

        foreach (IsoFloor f in floors)
        {
            // The first floor that cannot be read stops the build, and its reason is passed out
            // through problem.
            IsoInput read = ReadFloor(context, kind, layers, f, unitsPerFoot, out problem);
            if (read == null)
            {
                return null;
            }
            read.RiserLengthFt = riserFt;
            read.TextHeight = textH;
            Log.Info("Plumbing Isometric: " + (f.Name.Length > 0 ? f.Name : "the floor") + ": read " + read.Pipes.Count + " pipe pieces, " + read.Fixtures.Count + " fixtures, " + read.Texts.Count + " texts, " + read.Circles.Count + " circles");

            inputs.Add(new FloorInput(named ? f.Name : string.Empty, read));
        }

        // A diagram is refused only when every floor read no pipe pieces; some floors may be empty
        // as long as one has pipes.
        if (inputs.All(i => i.Input.Pipes.Count == 0))
        {
            problem = IsoText.NoPipes(kind);
            return null;
        }

        SymbolOptions options = null;
        // Options gets a way to build the diagram with no symbol options, so it can build one only
        // when it needs it. When Options declines, null is returned with problem still null,
        // because each successful ReadFloor left it null.
        if (askTypes is bool save && !IsoSymbolsFlow.Options(context, kind,
            () => MultiFloor.Build(inputs, spacingFt, null), floors, unitsPerFoot, save, out options))
        {
            return null;
        }

        IsoDiagram diagram = MultiFloor.Build(inputs, spacingFt, options);
        IsoSymbolsFlow.LogPlan(diagram);
        return diagram;
    }

    private static IsoInput ReadFloor(CommandContext context, DiagramKind kind, IReadOnlyList<string> layers,
        IsoFloor f, double unitsPerFoot, out string? problem)
    {
        problem = null;
        string file;
        // The active drawing is read straight from the command's database, with no other drawing
        // opened.
        if (f.IsIn(CurrentPath(context.Document)))
        {
            IsoInput read = IsoShapes.Read(context.Database, kind, layers, f.AreaMin, f.AreaMax, unitsPerFoot, false, true);
            // Shifting by the negative reference point puts that point at the origin. For example,
            // with a point at (100,50), a pipe end at (130,70) becomes (30,20), so floors read
            // from different drawings line up.
            return read.Shifted(new Vec(-f.Point.X, -f.Point.Y));
        }
        file = System.IO.Path.GetFileName(f.DrawingPath);
        // A drawing already open in the editor is read from its own database rather than from the
        // file.
        Document open = OpenDrawings.Find(f.DrawingPath);
        if (open != null)
        {
            return ReadOther(open.Database, kind, layers, f, unitsPerFoot, file, out problem);
        }
        if (!System.IO.File.Exists(f.DrawingPath))
        {
            // When the path has no file name part, the whole path is shown instead.
            problem = IsoText.MissingDrawing(file.Length > 0 ? file : f.DrawingPath);
            return null;
        }
        try
        {
            // The file is read into a database with no document, which the using statement
            // disposes of on every path.
            using var db = new Database(false, true);
            db.ReadDwgFile(f.DrawingPath, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
            // CloseInput(true) reads the whole file in and releases it before the shapes are read.
            db.CloseInput(true);
            return ReadOther(db, kind, layers, f, unitsPerFoot, file, out problem);
        }
        catch (Exception ex) when (ex is CoreException || ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            Log.Warn("Plumbing Isometric: could not read " + f.DrawingPath + ": " + ex.Message);
            problem = IsoText.UnreadableDrawing(file, ex.Message);
            return null;
        }
    }

    // A drawing Plumbing Isometric can read the picked area of; a drawing drawn in other units cannot.
    private static IsoInput ReadOther(Database db, DiagramKind kind, IReadOnlyList<string> layers, IsoFloor f, double unitsPerFoot, string file, out string? problem)
    {
        problem = null;
        double otherUpf = ExposureStore.Units(db).UnitsPerFoot;
        // The tolerance grows with the units. For example, 12 against 12.0000000001 passes, while
        // 12 against 1, inches against feet, is refused as mixed units, since the areas and
        // lengths would not match.
        if (Math.Abs(otherUpf - unitsPerFoot) > 1e-9 * Math.Max(1.0, unitsPerFoot))
        {
            problem = IsoText.MixedUnits(file);
            return null;
        }
        return IsoShapes.Read(db, kind, layers, f.AreaMin, f.AreaMax, unitsPerFoot, true, true)
            .Shifted(new Vec(-f.Point.X, -f.Point.Y));
    }

    private static (Vec Min, Vec Max)? PickArea(CommandContext context, string firstPrompt)
    {
        Editor ed = context.Editor;
        // The editor returns points in the current UCS, so both corners are turned into world
        // coordinates before use.
        Matrix3d toWorld = ed.CurrentUserCoordinateSystem;
        PromptPointResult first = ed.GetPoint(new PromptPointOptions(firstPrompt));
        if (first.Status != PromptStatus.OK)
        {
            return null;
        }

        PromptPointResult second = ed.GetCorner(new PromptCornerOptions("\nOther corner: ", first.Value));
        if (second.Status != PromptStatus.OK)
        {
            return null;
        }

        Point3d a = first.Value.TransformBy(toWorld);
        Point3d b = second.Value.TransformBy(toWorld);
        // The corners are sorted into min and max, so either order of clicking works. For example,
        // (10,5) and (2,8) give min (2,5) and max (10,8).
        return (new Vec(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
            new Vec(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
    }

    private static void PickFloorArea(CommandContext context, IsoSetup setup, int index, double unitsPerFoot)
    {
        // An index outside the floor list leaves the setup unchanged.
        if (index < 0 || index >= setup.Floors.Count)
        {
            return;
        }

        IsoFloor f = setup.Floors[index];
        (Vec Min, Vec Max)? picked = PickArea(context, IsoText.FloorAreaPrompt(f.Name));
        if (picked == null)
        {
            return;
        }

        f.HasArea = true;
        f.AreaMin = picked.Value.Min;
        f.AreaMax = picked.Value.Max;
        // The name is guessed from the texts near the area only while the user has not typed one.
        // The last argument counts from the end of the list: index 0 of three floors passes 3.
        if (!f.NameEdited)
        {
            List<string> texts = IsoShapes.TextsNear(context.Database, f.AreaMin, f.AreaMax, unitsPerFoot, false);
            f.Name = LevelNames.Guess(texts, IsoShapes.TitleAttributes(context.Database), f.DrawingPath, setup.Floors.Count - index);
        }
        context.Say("Plumbing Isometric: " + f.Name + ": area picked.");
    }

    private static void PickFloorPoint(CommandContext context, IsoSetup setup, int index)
    {
        if (index < 0 || index >= setup.Floors.Count)
        {
            return;
        }

        IsoFloor f = setup.Floors[index];
        Editor ed = context.Editor;
        PromptPointResult got = ed.GetPoint(new PromptPointOptions(IsoText.FloorPointPrompt(f.Name)));
        if (got.Status != PromptStatus.OK)
        {
            return;
        }

        // The reference point is stored in world coordinates, to match the picked areas.
        Point3d p = got.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        f.HasPoint = true;
        f.Point = new Vec(p.X, p.Y);
        context.Say("Plumbing Isometric: " + f.Name + ": reference point picked.");
    }

    private static void OpenOther(CommandContext context, string path)
    {
        string file = System.IO.Path.GetFileName(path);
        try
        {
            // A drawing already open is reused; otherwise it is opened read-only.
            Document d = OpenDrawings.Find(path) ?? AcApp.DocumentManager.Open(path, true);
            OpenDrawings.MakeActive(d, "to pick a floor for Plumbing Isometric");
            context.Say(IsoText.OpenedOther(file));
        }
        catch (Exception ex) when (ex is CoreException || ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            Log.Warn("Plumbing Isometric: could not open " + path + ": " + ex.Message);
            context.Say("Plumbing Isometric: " + IsoText.UnreadableDrawing(file, ex.Message) + " Open it yourself and run SWISO there.");
        }
    }

    private static string CurrentPath(Document doc)
    {
        string name = doc?.Name ?? string.Empty;
        // A drawing that has never been saved has a name with no root, and so gets an empty path.
        return System.IO.Path.IsPathRooted(name) ? name : string.Empty;
    }

    // The layer of the pipe clicked or, when that is layer 0, the layer of whatever it is in; layer 0 of a block is the layer of each insertion.
    private static string PickPipeLayer(CommandContext context)
    {
        PromptNestedEntityResult got = context.Editor.GetNestedEntity(new PromptNestedEntityOptions("\nClick a pipe to add its layer: "));
        if (got.Status != PromptStatus.OK)
        {
            return null;
        }

        using OpenCloseTransaction tr = context.Database.TransactionManager.StartOpenCloseTransaction();
        // Layer stays null when the picked object is not an entity, and then no layer is returned.
        string layer = null;
        if (tr.GetObject(got.ObjectId, OpenMode.ForRead) is Entity e)
        {
            layer = e.Layer;
        }
        // Containers are walked in the order GetContainers gives them; the walk stops at the first
        // layer other than 0.
        foreach (ObjectId containerId in got.GetContainers())
        {
            if (layer == null || layer.Trim() != "0")
            {
                break;
            }
            if (tr.GetObject(containerId, OpenMode.ForRead) is Entity container)
            {
                layer = container.Layer;
            }
        }
        // The transaction only read, and committing it ends it with nothing changed.
        tr.Commit();
        string name = WallLayers.BaseName(layer);
        // An empty base name becomes null, so Run adds no layer.
        return name.Length > 0 ? name : null;
    }

    private static void Draw(Document doc, IsoDiagram d, LabelStyle style, IsoSource source, ObjectId replace)
    {
        Database db = doc.Database;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // When replacing, the old group's entities and the group itself are erased inside this
            // same transaction, so one Undo brings them back together with the removal of the new
            // diagram.
            if (!replace.IsNull
                && tr.GetObject(replace, OpenMode.ForWrite) is Group oldGroup)
            {
                foreach (ObjectId id in oldGroup.GetAllEntityIds())
                {
                    // Members already erased are skipped, since opening them for write would fail.
                    if (!id.IsErased && tr.GetObject(id, OpenMode.ForWrite) is Entity old)
                    {
                        old.Erase();
                    }
                }
                oldGroup.Erase();
            }

            ObjectId layerId = EnsureLayer(tr, db);
            ObjectId textStyle = EnsureTextStyle(tr, db, style.Font);
            // Each line type is looked up or loaded once per drawing pass and then reused from
            // this cache; an empty name means the line keeps its layer's line type.
            var linetypes = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var ids = new ObjectIdCollection();

            // The line work sits on the P-ISOM layer.
            Func<string, ObjectId> linetypeOf = name =>
            {
                if (name.Length == 0)
                {
                    return ObjectId.Null;
                }
                if (!linetypes.TryGetValue(name, out ObjectId lt))
                {
                    linetypes[name] = lt = EnsureLinetype(tr, db, name);
                }
                return lt;
            };

            Func<Entity, ObjectId> add = e =>
            {
                // Every new entity takes the drawing's defaults, goes on the P-ISOM layer, is
                // added to the current space and is listed in ids, which later becomes the group.
                e.SetDatabaseDefaults(db);
                e.LayerId = layerId;
                ObjectId id = space.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                ids.Add(id);
                return id;
            };

            foreach (IsoLine line in d.Lines)
            {
                ObjectId lt = linetypeOf(line.Linetype);

                // Each piece is its own line.
                foreach ((Vec A, Vec B) in line.Pieces())
                {
                    // Properties set after add still take effect, because the entity stays open in
                    // the transaction until it commits.
                    var l = new Line(new Point3d(A.X, A.Y, 0), new Point3d(B.X, B.Y, 0));
                    add(l);
                    // Set the line type from the drawn one; a failed load leaves the layer's, so the geometry is never lost.
                    if (!lt.IsNull) { l.LinetypeId = lt; }
                }
            }

            // An empty size tag is a blank MText as wide as its room, with a dotted highlight on a layer that is never plotted.
            ObjectId noPlotLayer = ObjectId.Null;
            ObjectId dotted = ObjectId.Null;
            foreach (IsoTextItem t in d.Texts)
            {
                bool emptySize = t.Kind == IsoTextKind.EmptySize;
                bool underline = t.Kind == IsoTextKind.Fixture && style.UnderlineFixtures;
                var mt = new MText();
                mt.Location = new Point3d(t.At.X, t.At.Y, 0);
                mt.Attachment = AttachmentPoint.BottomLeft;
                mt.TextHeight = t.Height;
                mt.Rotation = t.Angle;
                // A width of zero leaves ordinary labels unwrapped; an empty size tag gets the
                // width of its room so it can be clicked and filled in.
                mt.Width = emptySize ? IsoClashes.TextWidth(t.Room, t.Height) : 0;
                // The contents of an empty tag are a single non-breaking space in MText codes, so
                // the object is not empty.
                mt.Contents = emptySize ? "\\~" : IsoLabels.MTextContents(t.Text, underline);
                add(mt);
                if (!textStyle.IsNull)
                {
                    mt.TextStyleId = textStyle;
                }

                if (emptySize)
                {
                    // The no-plot layer and the dotted line type are set up only when the first
                    // empty size tag appears.
                    if (noPlotLayer.IsNull)
                    {
                        noPlotLayer = EnsureNoPlotLayer(tr, db);
                        dotted = EnsureLinetype(tr, db, "DOT");
                    }
                    Vec[] box = IsoLabels.EmptySizeHighlight(t);
                    var highlight = new Polyline();
                    for (int i = 0; i < box.Length; i++)
                    {
                        highlight.AddVertexAt(i, new Point2d(box[i].X, box[i].Y), 0, 0, 0);
                    }
                    highlight.Closed = true;
                    add(highlight);
                    highlight.LayerId = noPlotLayer;
                    if (!dotted.IsNull)
                    {
                        highlight.LinetypeId = dotted;
                    }
                    // Line type scale follows the text height against the drawing's LTSCALE. For
                    // example, height 6 with LTSCALE 12 gives 0.5; an LTSCALE of zero or less
                    // counts as 1, and the result never falls below 1e-6.
                    highlight.LinetypeScale = Math.Max(t.Height / (db.Ltscale > 0 ? db.Ltscale : 1.0), 1e-6);
                }
            }

            // Only marks with no symbol are drawn in this loop.
            foreach (IsoMark m in d.Marks)
            {
                // A mark with no symbol is drawn as a closed square.
                if (m.Symbol == null)
                {
                    // The square is centred on the mark, with sides as long as its size. For
                    // example, size 4 at (10,10) spans (8,8) to (12,12).
                    var diamond = new Polyline();
                    double r = m.Size / 2.0;
                    diamond.AddVertexAt(0, new Point2d(m.Center.X - r, m.Center.Y - r), 0, 0, 0);
                    diamond.AddVertexAt(1, new Point2d(m.Center.X + r, m.Center.Y - r), 0, 0, 0);
                    diamond.AddVertexAt(2, new Point2d(m.Center.X + r, m.Center.Y + r), 0, 0, 0);
                    diamond.AddVertexAt(3, new Point2d(m.Center.X - r, m.Center.Y + r), 0, 0, 0);
                    diamond.Closed = true;
                    add(diamond);
                }
            }

            // RiserBlocks is given the same add, so whatever it appends through it also lands on
            // P-ISOM and in the group.
            RiserBlocks.Draw(tr, db, d, add);

            DBDictionary groups = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
            // The group is selectable, and the name "*" in SetAt makes it an anonymous group, so
            // many diagrams can coexist without clashing names.
            var group = new Group("Plumbing Isometric", true);
            groups.SetAt("*", group);
            tr.AddNewlyCreatedDBObject(group, true);
            group.Append(ids);

            // The drawing as it stands now becomes its own standard of comparison: the Update command measures later by how far this has moved.
            IsoSource kept = source;
            // The stored extents start where the drawn entities actually start, or at the
            // diagram's own minimum when those extents cannot be measured; Replace measures any
            // later move from this point.
            kept.DrawnExtentsMin = IsoStore.ExtentsMin(tr, ids) is Vec ext ? ext : d.Min;
            kept.Snapshot = IsoSnapshot.Of(d, source.UnitsPerFoot);
            IsoStore.WriteSource(tr, group, kept);
            tr.Commit();
        }
    }

    // The text style every label of the isometric uses, set to the chosen font.
    private static ObjectId EnsureTextStyle(Transaction tr, Database db, string font)
    {
        try
        {
            TextStyleTable table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            var descriptor = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(
                string.IsNullOrWhiteSpace(font) ? "Arial" : font, false, false, 0, 0);

            // An existing style has its font changed only when the typeface differs, ignoring
            // case, so an unchanged style is not opened for write.
            if (table.Has(StyleName))
            {
                ObjectId existing = table[StyleName];
                var styleRecord = (TextStyleTableRecord)tr.GetObject(existing, OpenMode.ForRead);
                if (!string.Equals(styleRecord.Font.TypeFace, descriptor.TypeFace, StringComparison.OrdinalIgnoreCase))
                {
                    styleRecord.UpgradeOpen();
                    // The file name is cleared so the style takes its font from the descriptor.
                    styleRecord.FileName = string.Empty;
                    styleRecord.Font = descriptor;
                }
                return existing;
            }

            table.UpgradeOpen();
            // A text size of zero leaves the style without a fixed height, so each MText keeps the
            // height set on it.
            var record = new TextStyleTableRecord { Name = StyleName, TextSize = 0, Font = descriptor };
            ObjectId id = table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return id;
        }
        catch (CoreException ex)
        {
            Log.Warn("Plumbing Isometric: the text style could not be made: " + ex.Message);
            return ObjectId.Null;
        }
    }

    private static ObjectId EnsureLayer(Transaction tr, Database db)
    {
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (table.Has(LayerName))
        {
            ObjectId id = table[LayerName];
            var record = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // An existing layer is thawed, turned on and unlocked, so the new diagram is visible
            // and editable; its other settings are left alone.
            if (record.IsFrozen || record.IsOff || record.IsLocked)
            {
                record.UpgradeOpen();
                record.IsFrozen = false;
                record.IsOff = false;
                record.IsLocked = false;
            }
            return id;
        }

        table.UpgradeOpen();
        var added = new LayerTableRecord { Name = LayerName, Description = "Plumbing isometric riser diagrams (Setwise)" };
        ObjectId newId = table.Add(added);
        tr.AddNewlyCreatedDBObject(added, true);
        return newId;
    }

    // The layer of the highlight around an empty size tag; it is never plotted.
    private static ObjectId EnsureNoPlotLayer(Transaction tr, Database db)
    {
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (table.Has(NoPlotLayerName))
        {
            ObjectId id = table[NoPlotLayerName];
            var record = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Besides being made visible and editable, an existing no-plot layer is forced back to
            // not plotting.
            if (record.IsFrozen || record.IsOff || record.IsLocked || record.IsPlottable)
            {
                record.UpgradeOpen();
                record.IsFrozen = false;
                record.IsOff = false;
                record.IsLocked = false;
                record.IsPlottable = false;
            }
            return id;
        }

        table.UpgradeOpen();
        var added = new LayerTableRecord
        {
            Name = NoPlotLayerName,
            Description = "Highlights around empty size tags to fill in, never printed (Setwise)",
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1),
            IsPlottable = false
        };
        ObjectId newId = table.Add(added);
        tr.AddNewlyCreatedDBObject(added, true);
        return newId;
    }

    // The named line type, loaded into the drawing the first time it is used; an un-loadable one is logged and the entity keeps the layer's.
    private static ObjectId EnsureLinetype(Transaction tr, Database db, string name)
    {
        try
        {
            var table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (!table.Has(name))
            {
                // A missing line type is loaded from the standard line type file; the table is
                // read again afterwards to see whether the load produced it.
                db.LoadLineTypeFile(name, "acad.lin");
            }
            table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            return table.Has(name) ? table[name] : ObjectId.Null;
        }
        catch (Exception ex) when (ex is CoreException || ex is System.IO.IOException || ex is InvalidOperationException)
        {
            Log.Warn("Plumbing Isometric: the " + name + " line type could not be loaded; drawn solid: " + ex.Message);
            return ObjectId.Null;
        }
    }

    internal static void ZoomTo(Editor ed, Vec center, double height)
    {
        try
        {
            using (ViewTableRecord view = ed.GetCurrentView())
            {
                // The new view keeps the current view's shape; a view with no height uses an
                // aspect of 1.5.
                double aspect = view.Height > 0 ? view.Width / view.Height : 1.5;
                double minH = Math.Max(height, 1e-6);
                // The point is carried into the view's own plane: projected along the view
                // direction, moved by the negative target and turned by the view twist, so it can
                // be set as the view centre.
                Matrix3d ucsToView = Matrix3d.WorldToPlane(view.ViewDirection)
                    * Matrix3d.Displacement(view.Target.GetAsVector().Negate())
                    * Matrix3d.Rotation(view.ViewTwist, view.ViewDirection, view.Target);
                Point3d p = new Point3d(center.X, center.Y, 0).TransformBy(ucsToView);
                view.CenterPoint = new Point2d(p.X, p.Y);
                view.Height = minH;
                // Width is the height times the aspect, so the chosen height fits and the view's
                // shape is kept.
                view.Width = minH * aspect;
                ed.SetCurrentView(view);
            }
        }
        catch (CoreException ex)
        {
            Log.Warn("Plumbing Isometric: could not zoom: " + ex.Message);
        }
    }

    /// <summary>
    /// These names are looked up and created by the Ensure methods above; renaming one makes later
    /// diagrams use a new style or layer.
    /// </summary>
    private const string StyleName = "Setwise Iso";
    private const string LayerName = "P-ISOM";
    private const string NoPlotLayerName = "P-ISOM-NPLT";

    // The outline of the built diagram, dragged to where its lower left corner goes.
    private sealed class PlaceOutline : DrawJig
    {
        /// <summary>
        /// The diagram whose outline is dragged; it is only read here, and its placement happens
        /// later in DrawNew.
        /// </summary>
        private readonly IsoDiagram _diagram;
        /// <summary>
        /// The corner being dragged; it starts at the origin until the first point arrives.
        /// </summary>
        private Point3d _at;

        private PlaceOutline(IsoDiagram diagram) => _diagram = diagram;

        /// <summary>Asks where the drawing goes; null when the user pressed Esc.</summary>
        public static Vec? Ask(Editor ed, IsoDiagram diagram)
        {
            // When dragging fails, the user is asked for a plain point instead, so the command can
            // still go on.
            try
            {
                var jig = new PlaceOutline(diagram);
                if (ed.Drag(jig).Status != PromptStatus.OK)
                {
                    return null;
                }
                return new Vec(jig._at.X, jig._at.Y);
            }
            catch (CoreException ex)
            {
                Log.Warn("Plumbing Isometric: the outline could not be dragged: " + ex.Message);
                PromptPointResult got = ed.GetPoint(new PromptPointOptions("\nClick where the diagram's lower left corner goes: "));
                if (got.Status != PromptStatus.OK)
                {
                    return null;
                }
                // The fallback point comes in the current UCS and is turned into world coordinates
                // to match the dragged result.
                Point3d p = got.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                return new Vec(p.X, p.Y);
            }
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            PromptPointResult got = prompts.AcquirePoint(new JigPromptPointOptions("\nClick where the diagram's lower left corner goes: "));
            if (got.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }
            // A move under 1e-9 reports NoChange, so the outline is not redrawn for the same
            // point.
            if (got.Value.DistanceTo(_at) < 1e-9)
            {
                return SamplerStatus.NoChange;
            }
            _at = got.Value;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            Vec[] outline = IsoBuilder.PlacedOutline(_diagram, new Vec(_at.X, _at.Y));
            for (int i = 0; i < outline.Length; i++)
            {
                Vec a = outline[i];
                // The index wraps around to close the outline. For example, four corners give four
                // segments, the last joining corner 4 back to corner 1.
                Vec b = outline[(i + 1) % outline.Length];
                draw.Geometry.WorldLine(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0));
            }
            return true;
        }
    }
}
