/*
 * Runs an interactive align command in AutoCAD. The user first picks a reference: an entity, a
 * piece nested inside a block, or a typed point. The user then picks objects one at a time, and
 * each is shifted in the drawing's XY plane so it lines up with that reference. While the user
 * picks, a PointMonitor handler reads the object under the cursor, solves the alignment and draws
 * coral transient lines showing the matched part and where the outline would land. Each move runs
 * in its own transaction and is pushed on a stack so Undo can reverse it, and the Preview must be
 * cleared in the finally blocks or its lines stay on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using ZalveRix.AutoCad.Commands;
using ZalveRix.Core.Align;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.AutoCad.Align
{
    /// <summary>
    /// <c>SWALIGN</c> lines things up.
    ///
    /// Pick a line, edge or point. Then pick the things to move. Each one is
    /// moved so that it lines up with the reference, and you are shown where
    /// it will land before you click.
    /// </summary>
    public static class AlignCommand
    {
        /// <summary>
        /// The reference is picked before the hover handler is attached, because Hover needs it.
        /// The handler is detached in the inner finally before the outer finally clears the
        /// preview, so no hover can draw again after ClearAll has run.
        /// </summary>
        public static void Run(CommandContext context)
        {
            Editor ed = context.Editor;
            // The UCS X axis is computed once and passed everywhere, so the reference, the hover
            // preview and every move measure directions against the same axis.
            Vec axisX = AxisX(ed);
            var preview = new Preview();
            try
            {
                AlignReference reference = PickReference(context, axisX);
                if (reference == null) return;

                preview.ShowReference(reference);

                // Completed moves for this run only, last in first out, so each Undo reverses the
                // most recent move still on the stack.
                var moves = new Stack<Done>();
                // The delegate is kept in a variable so the same instance can be removed from
                // PointMonitor in the finally block.
                PointMonitorEventHandler hover = (s, e) => Hover(context, reference, axisX, preview, e);
                ed.PointMonitor += hover;
                try
                {
                    while (true)
                    {
                        // Enter, Done and Escape all end the loop, because anything that is
                        // neither the Undo keyword nor an OK pick reaches the break.
                        var options =
                            new PromptEntityOptions("\nAlign: click what to move [Undo/Done] <Done>: ") { AllowNone = true };
                        // The keywords are already written into the prompt text, so they are not
                        // appended a second time.
                        options.AppendKeywordsToMessage = false;
                        options.Keywords.Add("Undo");
                        options.Keywords.Add("Done");
                        options.Keywords.Default = "Done";

                        PromptEntityResult pick = ed.GetEntity(options);
                        // The hover marks are cleared after every prompt returns, so a stale
                        // landing outline is not left showing while an object moves or a move is
                        // undone.
                        preview.ClearHover();

                        if (pick.Status == PromptStatus.Keyword && pick.StringResult == "Undo")
                        {
                            UndoLast(context, moves);
                            continue;
                        }
                        if (pick.Status != PromptStatus.OK) break;

                        // The pick point is turned from UCS into world coordinates, matching the
                        // axis and the reference.
                        Vec click = AlignShapes.V(pick.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem));
                        Done done = MoveOne(context, pick.ObjectId, reference, click, axisX);
                        // A null result means the object was refused or nothing moved, so only
                        // real moves can be undone.
                        if (done != null) moves.Push(done);
                    }
                }
                finally
                {
                    ed.PointMonitor -= hover;
                }
            }
            finally
            {
                preview.ClearAll();
            }
        }

        /// <summary>
        /// Loops until it has a usable reference. It returns null when the pick is cancelled, or
        /// when the point prompt after the Point keyword is cancelled, rather than prompting again.
        /// </summary>
        private static AlignReference PickReference(CommandContext context, Vec axisX)
        {
            Editor ed = context.Editor;
            for (;;)
            {
                var options = new PromptNestedEntityOptions(
                    "\nAlign: pick the line, edge or point to line up to [Point]: ") { AllowNone = false };
                options.AppendKeywordsToMessage = false;
                options.Keywords.Add("Point");

                PromptNestedEntityResult pick = ed.GetNestedEntity(options);

                if (pick.Status == PromptStatus.Keyword)
                {
                    PromptPointResult point = ed.GetPoint(
                        new PromptPointOptions("\nAlign: pick the point to line up to: "));
                    if (point.Status != PromptStatus.OK) return null;
                    return AlignReference.AtPoint(AlignShapes.V(
                        point.Value.TransformBy(ed.CurrentUserCoordinateSystem)));
                }
                if (pick.Status != PromptStatus.OK) return null;

                Vec click = AlignShapes.V(pick.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem));
                AlignReference reference = ReadReference(context, pick, click, axisX);
                if (reference != null) return reference;

                // Reached only when ReadReference finds nothing to line up to, and the loop then
                // prompts again.
                context.Say("Pick a line, a polyline segment, the edge of text or a block, or type P for a point.");
            }
        }

        /// <summary>
        /// Opens the entity read-only. A non-empty container list means the pick was inside a
        /// block, so the geometry is read from a copy moved by the pick's transform.
        /// </summary>
        private static AlignReference ReadReference(CommandContext context, PromptNestedEntityResult result,
            Vec click, Vec axisX)
        {
            using (OpenCloseTransaction tr = context.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var entity = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
                if (entity == null) return null;

                // A nested entity is in its block's coordinates. Bring it into
                // the drawing first, else fall back to the outermost block.
                ObjectId[] nesting = result.GetContainers();
                AlignReference reference;
                if (nesting.Length == 0)
                {
                    reference = AlignShapes.Reference(tr, entity, click, axisX);
                }
                else
                {
                    // The transformed copy is not in the database, and it is disposed as soon as
                    // the reference has been read from it.
                    using (Entity world = entity.GetTransformedCopy(result.Transform))
                        reference = AlignShapes.Reference(tr, world, click, axisX);

                    if (reference == null)
                    {
                        var block = tr.GetObject(nesting[nesting.Length - 1], OpenMode.ForRead) as BlockReference;
                        if (block != null) reference = AlignShapes.Reference(tr, block, click, axisX);
                    }
                }
                // Committing here only ends the read; nothing was opened for write.
                tr.Commit();
                return reference;
            }
        }

        /// <summary>Align one thing.</summary>
        internal static Done MoveOne(CommandContext context, ObjectId id, AlignReference reference,
            Vec click, Vec axisX)
        {
            // The move and label are copied out so this read transaction is closed before Apply
            // opens its own locked write transaction.
            Vec move;
            string what;
            using (OpenCloseTransaction tr = context.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity == null) return null;

                // Locked-layer and xref objects are refused with a message before any geometry is
                // read.
                string refusal = Refusal(tr, entity);
                if (refusal != null) { context.Say(refusal); return null; }

                AlignShape shape = AlignShapes.Read(tr, entity, reference, click, axisX);
                if (shape.Problem != null) { context.Say(shape.Problem); return null; }

                AlignResult result = AlignGeometry.Solve(reference, shape.Parts, click, axisX);
                // The three outcomes listed here report why and stop. Any other outcome falls
                // through, and the move is applied.
                switch (result.Outcome)
                {
                    case AlignOutcome.NotParallel:
                        context.Say("Not parallel to the reference. Pick another.");
                        return null;
                    case AlignOutcome.AlreadyLinedUp:
                        context.Say("Already lined up.");
                        return null;
                    case AlignOutcome.NothingToLineUp:
                        context.Say("Align cannot line this up. Pick text, a block, a line, a polyline or a circle.");
                        return null;
                }
                move = result.Move;
                what = shape.What;
                tr.Commit();
            }

            Apply(context, id, move);
            // The message gives the length in the drawing's units, or plain digits if conversion
            // fails, together with a direction word.
            string direction = AlignGeometry.DirectionWord(move, axisX);
            context.Say(AlignText.Moved(what, Distance(move.Length), direction));
            return new Done { Id = id, Move = move, What = what };
        }

        /// <summary>
        /// Records the entity, the exact vector applied and its label, so Undo can apply the
        /// opposite vector and name what was put back.
        /// </summary>
        internal sealed class Done
        {
            public ObjectId Id;
            public Vec Move;
            public string What = string.Empty;
        }

        private static void UndoLast(CommandContext context, Stack<Done> moves)
        {
            if (moves.Count == 0)
            {
                context.Say("Nothing to undo yet.");
                return;
            }
            Done done = moves.Pop();
            // If the entity has since been erased, the entry is dropped without moving anything or
            // saying anything.
            if (done.Id.IsErased) return;
            // The reverse vector goes through the same Apply branch. For example, a move of (3,
            // -2) is undone by (-3, 2), and for a dimension only its text goes back.
            Apply(context, done.Id, done.Move * -1);
            context.Say(AlignText.PutBack(done.What));
        }

        /// <summary>
        /// Why this cannot be moved, or null: it is on a locked layer or
        /// inside an xref.
        /// </summary>
        private static string Refusal(Transaction tr, Entity entity)
        {
            // A locked layer refuses the object, whatever kind it is.
            var layer = tr.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord;
            if (layer != null && layer.IsLocked) return "On a locked layer. Unlock it first.";

            var block = entity as BlockReference;
            if (block != null)
            {
                var def = tr.GetObject(block.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                // A definition that is dependent counts as well as one that is itself an external
                // reference.
                if (def != null && (def.IsFromExternalReference || def.IsDependent))
                    return "Inside an xref. Open the xref to move it.";
            }
            return null;
        }

        /// <summary>
        /// Only X and Y of the vector are used. A dimension has only its text position shifted, and
        /// its measured points stay put. An MLeader with MText content moves its content and dogleg
        /// points. Everything else is displaced whole. The document is locked for the write, and
        /// the screen is refreshed after the commit.
        /// </summary>
        private static void Apply(CommandContext context, ObjectId id, Vec move)
        {
            var moveGc = new Vector3d(move.X, move.Y, 0);
            using (context.Document.LockDocument())
            using (Transaction tr = context.Database.TransactionManager.StartTransaction())
            {
                var entity = (Entity)tr.GetObject(id, OpenMode.ForWrite);

                if (entity is Dimension dimension)
                {
                    dimension.TextPosition = dimension.TextPosition + moveGc;
                }
                else if (entity is MLeader leader && leader.ContentType == ContentType.MTextContent)
                {
                    leader.MoveMLeader(moveGc, MoveType.MoveContentAndDoglegPoints);
                }
                else
                {
                    entity.TransformBy(Matrix3d.Displacement(moveGc));
                }
                tr.Commit();
            }
            context.Editor.UpdateScreen();
        }

        /// <summary>
        /// Runs on each cursor movement during the object prompt. It redraws the hover marks from
        /// scratch, and it catches only the three listed exception kinds, which it logs, while any
        /// other exception propagates.
        /// </summary>
        private static void Hover(CommandContext context, AlignReference reference, Vec axisX,
            Preview preview, PointMonitorEventArgs e)
        {
            try
            {
                preview.ClearHover();
                FullSubentityPath[] picked = e.Context.GetPickedEntities();
                if (picked == null || picked.Length == 0) return;

                // Only the first picked path and the first id in it are read.
                ObjectId[] ids = picked[0].GetObjectIds();
                if (ids.Length == 0) return;
                Vec click = AlignShapes.V(e.Context.ComputedPoint);

                using (OpenCloseTransaction tr = context.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var entity = tr.GetObject(ids[0], OpenMode.ForRead) as Entity;
                    if (entity == null || Refusal(tr, entity) != null) return;

                    AlignShape shape = AlignShapes.Read(tr, entity, reference, click, axisX);
                    if (shape.Problem != null) return;

                    AlignResult result = AlignGeometry.Solve(reference, shape.Parts, click, axisX);
                    // The matched part is drawn even when the outcome is not a move, for example
                    // when it is not parallel. The landing outline is drawn only for a move.
                    if (result.Part != null) preview.ShowPart(result.Part, shape.Outline);
                    if (result.Outcome == AlignOutcome.Move)
                        preview.ShowLanding(shape.Outline, shape.Closed, result.Move);
                    tr.Commit();
                }
            }
            catch (System.Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception
                                       || ex is InvalidOperationException
                                       || ex is ArgumentException)
            {
                Log.Warn("Align preview: " + ex.Message);
            }
        }

        /// <summary>
        /// The colour used for every transient line this command draws.
        /// </summary>
        private static readonly Color Coral = Color.FromRgb(255, 107, 74);

        /// <summary>
        /// Holds two sets of transient lines. The reference marks stay for the whole command, while
        /// the hover marks are replaced on every cursor move.
        /// </summary>
        private sealed class Preview
        {
            private readonly List<Drawable> _reference = new List<Drawable>();
            private readonly List<Drawable> _hover = new List<Drawable>();

            /// <summary>
            /// Mark sizes are scaled from VIEWSIZE so they keep a similar size on screen at any
            /// zoom. The value falls back to 100 when it is not positive or cannot be read.
            /// </summary>
            private static double ViewSize()
            {
                try
                {
                    double v = Convert.ToDouble(
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE"),
                        System.Globalization.CultureInfo.InvariantCulture);
                    return v > 0 ? v : 100;
                }
                catch (System.Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception
                                           || ex is FormatException || ex is InvalidCastException) { return 100; }
            }

            /// <summary>
            /// A null Direction means a point reference. A line reference becomes a dashed line
            /// running three view sizes either way. For example, with a view of 120 it runs 360
            /// each side, with dash sizes 2 and 1.
            /// </summary>
            public void ShowReference(AlignReference reference)
            {
                double view = ViewSize();
                Vec along = reference.Direction ?? new Vec(1, 0);
                if (reference.Direction != null)
                {
                    foreach (var dash in AlignGeometry.Dashes(
                        reference.Point - along * (view * 3), reference.Point + along * (view * 3),
                        view / 60, view / 120))
                        Add(_reference, dash.A, dash.B);
                }
                else
                {
                    // A point reference becomes a small plus sign whose arms reach view/80 each
                    // way.
                    double reach = view / 80;
                    Add(_reference, reference.Point - new Vec(reach, 0), reference.Point + new Vec(reach, 0));
                    Add(_reference, reference.Point - new Vec(0, reach), reference.Point + new Vec(0, reach));
                }
            }

            /// <summary>
            /// For a directional part, every outline vertex is projected onto the part's line, and
            /// the line is drawn from the smallest to the largest projection. For example, with the
            /// part point at (0,0), along (1,0) and vertex x values from -2 to 5, it draws from
            /// (-2,0) to (5,0). Otherwise an X is drawn.
            /// </summary>
            public void ShowPart(AlignPart part, IReadOnlyList<Vec> outline)
            {
                if (part.Direction != null && outline.Count > 0)
                {
                    Vec along = part.Direction.Value;
                    var measured = outline.Select(p => (p - part.Point).Dot(along)).ToList();
                    Add(_hover, part.Point + along * measured.Min(), part.Point + along * measured.Max());
                    return;
                }
                double mark = ViewSize() / 120;
                Add(_hover, part.Point - new Vec(mark, mark), part.Point + new Vec(mark, mark));
                Add(_hover, part.Point - new Vec(mark, -mark), part.Point + new Vec(mark, -mark));
            }

            /// <summary>
            /// Draws the outline shifted by the move as dashes. A closed outline also gets the
            /// segment from the last vertex back to the first through the modulo, so four vertices
            /// give four segments closed or three open, and an empty outline draws nothing.
            /// </summary>
            public void ShowLanding(IReadOnlyList<Vec> outline, bool closed, Vec move)
            {
                double view = ViewSize();
                int last = closed ? outline.Count : outline.Count - 1;
                for (int i = 0; i < last; i++)
                    foreach (var dash in AlignGeometry.Dashes(outline[i] + move, outline[(i + 1) % outline.Count] + move,
                        view / 150, view / 250))
                        Add(_hover, dash.A, dash.B);
            }

            /// <summary>
            /// Each line is shown as a topmost transient and kept in the list, so it can be erased
            /// and disposed later.
            /// </summary>
            private static void Add(List<Drawable> list, Vec a, Vec b)
            {
                var line = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0)) { Color = Coral };
                TransientManager.CurrentTransientManager.AddTransient(
                    line, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                list.Add(line);
            }

            public void ClearHover() => Clear(_hover);
            public void ClearAll()
            {
                Clear(_hover);
                Clear(_reference);
            }

            /// <summary>
            /// A failed erase is ignored so the line is still disposed and the list is still
            /// emptied.
            /// </summary>
            private static void Clear(List<Drawable> list)
            {
                foreach (Drawable d in list)
                {
                    try { TransientManager.CurrentTransientManager.EraseTransient(d, new IntegerCollection()); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                    d.Dispose();
                }
                list.Clear();
            }
        }

        /// <summary>
        /// Gives the UCS X direction projected into world XY as a unit vector. If the projection
        /// has no length, as when UCS X points along world Z, it falls back to world X.
        /// </summary>
        private static Vec AxisX(Editor ed)
        {
            Vec x = AlignShapes.V(Vector3d.XAxis.TransformBy(ed.CurrentUserCoordinateSystem));
            return x.Length > 1e-9 ? x.Unit : new Vec(1, 0);
        }

        /// <summary>
        /// Formats with the drawing's current units. On failure it falls back to invariant digits
        /// with up to four decimals, so 1.23456 gives "1.2346" and 2.5 gives "2.5".
        /// </summary>
        private static string Distance(double value)
        {
            try { return Converter.DistanceToString(value); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// What AlignShapes.Read gives back: the parts for Solve, the outline vertices and closed flag
    /// for the preview, and the label for messages. A non-null Problem is a refusal message, and
    /// the list fields default to empty arrays rather than null.
    /// </summary>
    internal sealed class AlignShape
    {
        public IReadOnlyList<AlignPart> Parts = Array.Empty<AlignPart>();
        public IReadOnlyList<Vec> Outline = Array.Empty<Vec>();
        public bool Closed;
        public string What = "object";
        public string Problem;
    }
}
