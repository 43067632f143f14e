using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ZalveRix.Core.Align;
using ZalveRix.Core.DuctLines;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.AutoCad.DuctLines;

// <summary>
// Reads duct centerlines from the current space as a plain plan. Layouts, unresolved
// external references and entities on frozen or off layers are skipped; blocks are walked
// into. Lines, polylines and arcs on the picked layers are read as duct paths; straight
// pieces on other layers are kept as other lines. Duct objects are exploded and their
// centerline read. Texts are read in the window widened by a margin.
// </summary>
internal static partial class DuctShapes
{
    /// <summary>
    /// Blocks nested this deep are skipped along with their contents.
    /// </summary>
    private const int MaxDepth = 9;
    private const int MaxPieces = 20000;
    /// <summary>
    /// Compared in drawing units, e.g. under 24 units each way at 12 units per foot.
    /// </summary>
    private const double SymbolFt = 2.0;    // blocks smaller than this contribute only their texts

    private static Vec V(Point3d p) => new(p.X, p.Y);

    // Counts the duct-class entities directly in the current space.
    public static int CountMepDucts(Database db)
    {
        var count = 0;
        try
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
                if (DuctLayers.IsDuctClass(id.ObjectClass?.Name)) count++;
            tr.Commit();
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { /* unreadable space: nothing to count */ }
        return count;
    }

    public static DuctRead Read(
        Database db, IReadOnlyList<string> layers, Vec min, Vec max, double unitsPerFoot)
    {
        var read = new DuctRead();
        read.Input.UnitsPerFoot = unitsPerFoot;

        // Texts get a margin of three feet around the window.
        var m = 3.0 * unitsPerFoot;
        var reader = new Reader(read, new HashSet<string>(WallLayers.Clean(layers),
            StringComparer.OrdinalIgnoreCase), min, max, new Vec(min.X - m, min.Y - m),
            new Vec(max.X + m, max.Y + m), unitsPerFoot, db.CurrentSpaceId);
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            // The root is the space, identity, depth 0 — by nature not an occurrence.
            reader.Walk(tr, space, Matrix3d.Identity, 0, null, false, ObjectId.Null);
            tr.Commit();
        }

        // A text read from inside a block is tied to the sources read from that block;
        // where there are none, its source is dropped.
        for (var i = 0; i < read.TextSources.Count; i++)
        {
            var held = read.TextSources[i];
            if (held is null || held.Block.IsNull) continue;
            var owners = new HashSet<int>(read.SourceBlocks
                .Where(kv => kv.Value.Contains(held.Block)).Select(kv => kv.Key));
            if (owners.Count > 0) read.Input.BlockTexts[i] = owners;
            else read.TextSources[i] = null;
        }

        return read;
    }

    private static bool Inside(Vec p, Vec min, Vec max)
        => p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y;

    // The centre of the entity's extents, or the fallback where they cannot be read.
    private static Point3d Middle(Entity e, Point3d fallback)
    {
        try
        {
            var ext = e.GeometricExtents;
            return new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2.0,
                (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0, 0.0);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return fallback; }
    }

    private static bool Hidden(Transaction tr, Entity e)
    {
        // An entity with no layer is never treated as hidden.
        if (e.LayerId.IsNull) return false;
        return tr.GetObject(e.LayerId, OpenMode.ForRead) is LayerTableRecord layer
               && (layer.IsOff || layer.IsFrozen);
    }

    private static string SafeKind(Entity e)
    {
        // A class that cannot be read yields an empty kind.
        try { return e.GetRXClass().Name; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return string.Empty; }
    }

    private sealed partial class Reader
    {
        private readonly DuctRead _read;
        private readonly HashSet<string> _picked;
        private readonly Vec _min, _max, _textMin, _textMax;
        private readonly double _upf;
        private readonly ObjectId _spaceId;
        private int _pieces;
        private int _others;
        private const int MaxOthers = MaxPieces;

        public Reader(DuctRead read, HashSet<string> picked, Vec min, Vec max, Vec textMin,
            Vec textMax, double upf, ObjectId spaceId)
        { _spaceId = spaceId; (_read, _picked, _min, _max, _textMin, _textMax, _upf) =
            (read, picked, min, max, textMin, textMax, upf); }

        private bool IsDuct(string layer) => _picked.Contains(WallLayers.BaseName(layer));
        private readonly Dictionary<ObjectId, int> _sourceOf = new();

        private readonly Dictionary<ObjectId, bool> _allCopiesIn = new();

        public void Walk(Transaction tr, BlockTableRecord space, Matrix3d m, int depth,
            string? parentLayer, bool textsOnly,
            ObjectId onceUsed)     // parent frame only: the insert used by one occurrence
        {
            foreach (ObjectId id in space)
            {
                // The cap is checked only before each entity, so one long polyline or path can
                // carry the piece count past MaxPieces.
                if (_pieces >= MaxPieces) return;
                Entity e;
                // Objects that are not entities, or cannot be opened, are skipped.
                try { if (tr.GetObject(id, OpenMode.ForRead) is not Entity t) continue; e = t; }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                // Only the entity's own layer is checked for off or frozen.
                if (!e.Visible || Hidden(tr, e)) continue;
                try { Visit(tr, e, id, m, depth, parentLayer, textsOnly, onceUsed); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { /* one entity is not the run */ }
            }
        }

        private void Visit(Transaction tr, Entity e, ObjectId id, Matrix3d m, int depth,
            string? parentLayer, bool textsOnly, ObjectId onceUsed)
        {
            // The effective layer is passed down as the parent layer of the block's contents.
            var layer = WallLayers.Effective(e.Layer, parentLayer);

            if (e is BlockReference block)
            {
                if (tr.GetObject(block.BlockTableRecord, OpenMode.ForRead)
                    is not BlockTableRecord def || def.IsLayout) return;
                if (def.IsFromExternalReference && !def.IsResolved) return;
                if (depth >= MaxDepth) return;
                // External references are never treated as small and are not recorded by AddBlock.
                var small = !def.IsFromExternalReference && IsSmall(block, m);
                if (!def.IsFromExternalReference)
                    AddBlock(tr, block, def, m, layer);
                // A top-level, named, non-dynamic block used once, or whose copies all
                // qualify, marks its contents as belonging to this one occurrence.
                var once = depth == 0 && !def.IsFromExternalReference && !def.IsAnonymous
                           && !block.IsDynamicBlock
                           && (UsedOnce(def) || AllCopiesIn(tr, def))
                    ? block.ObjectId : ObjectId.Null;
                // The outer transform is applied after the block's own, and texts-only mode passes
                // down to every deeper level.
                Walk(tr, def, m * block.BlockTransform, depth + 1, layer, textsOnly || small,
                    once);
                return;
            }

            if (e is DBText text)
            {
                // The text's place is the centre of its extents, or its insertion point where
                // those cannot be read.
                AddText(text.TextString, Middle(e, text.Position).TransformBy(m),
                    Angle(text.Rotation, text.Normal, m), text.Height * Scale(m), double.NaN,
                    TextSource(depth, onceUsed, id, e.LayerId, text.TextStyleId,
                        e.Color), depth == 0);
                return;
            }

            // An MText's actual height falls back to its text height where it reads zero.
            if (e is MText mtext)
            {
                AddText(mtext.Text, Middle(e, mtext.Location).TransformBy(m),
                    Angle(mtext.Rotation, mtext.Normal, m),
                    SafeSize(() => mtext.ActualHeight, mtext.TextHeight) * Scale(m),
                    SafeSize(() => mtext.ActualWidth, double.NaN) * Scale(m),
                    TextSource(depth, onceUsed, id, e.LayerId, mtext.TextStyleId, e.Color),
                    depth == 0);
                return;
            }

            // Inside a small block only texts are read.
            if (textsOnly) return;
            // Pieces at top level, or directly inside a once-used block, carry their own
            // source; deeper ones carry none.
            var wholly = depth == 0 || (depth == 1 && !onceUsed.IsNull) ? -2 : -1;

            if (e is Line line)
            {
                if (IsDuct(layer))
                    AddPath([V(line.StartPoint), V(line.EndPoint)], m, layer, id, wholly, onceUsed);
                else AddOther(V(line.StartPoint), V(line.EndPoint), m, layer);
            }
            else if (e is Polyline pl)
            {
                var n = pl.NumberOfVertices;
                if (!IsDuct(layer))
                {
                    // A closed polyline has n edges, an open one n - 1; the last closed edge wraps
                    // back to vertex 0.
                    var verts = pl.Closed ? n : n - 1;
                    for (var i = 0; i < verts; i++)
                        if (Math.Abs(pl.GetBulgeAt(i)) < 1e-9)
                            AddOther(V(pl.GetPoint3dAt(i)), V(pl.GetPoint3dAt((i + 1) % n)), m, layer);
                    return;
                }
                // With a downward normal the bulge turns the other way in plan, so its sign is
                // flipped.
                var sign = pl.Normal.Z < 0 ? -1 : 1;
                var verts2 = pl.Closed ? n : n - 1;
                var path = new List<Vec>();
                for (var i = 0; i < verts2; i++)
                {
                    var arc = DuctCenterlines.BulgeToCorner(
                        V(pl.GetPoint3dAt(i)), V(pl.GetPoint3dAt((i + 1) % n)),
                        pl.GetBulgeAt(i) * sign);
                    // The first point of every later edge repeats the end of the previous edge and
                    // is dropped.
                    if (path.Count > 0) arc.RemoveAt(0);
                    path.AddRange(arc);
                }
                AddPath(path, m, layer, id, wholly, onceUsed);
            }
            else if (e is Arc arc)
            {
                if (!IsDuct(layer)) return;
                var total = arc.TotalAngle;
                List<Vec> local;
                // Arcs of 150 degrees or more are sampled as 8 chords; smaller arcs become a bulge
                // of tan(angle / 4), e.g. 0.414 for 90 degrees.
                if (total >= Math.PI * 150.0 / 180.0)
                {
                    local = [];
                    for (var i = 0; i <= 8; i++)
                        local.Add(V(arc.GetPointAtParameter(arc.StartParam
                                       + (arc.EndParam - arc.StartParam) * i / 8.0)));
                }
                else
                    local = DuctCenterlines.BulgeToCorner(V(arc.StartPoint), V(arc.EndPoint),
                        Math.Tan(total / 4.0) * (arc.Normal.Z < 0 ? -1 : 1));
                AddPath(local, m, layer, id, wholly, onceUsed);
            }
            else if (DuctLayers.IsDuctClass(SafeKind(e)))
            {
                // A duct object on a picked or duct-looking layer is exploded and its
                // centerline read.
                if (IsDuct(layer) || DuctLayers.LooksLikeDuct(layer)) AddMepDuct(e, m, layer);
            }
        }

        // Explodes a duct object, reads the centerline of its lines and polyline edges and
        // disposes the exploded pieces afterwards.
        private void AddMepDuct(Entity e, Matrix3d m, string layer)
        {
            var products = new DBObjectCollection();
            try
            {
                e.Explode(products);
                var pipes = new List<(Vec A, Vec B)>();
                foreach (DBObject product in products)
                {
                    if (product is Line dl)
                        pipes.Add((V(dl.StartPoint.TransformBy(m)), V(dl.EndPoint.TransformBy(m))));
                    else if (product is Polyline pl)
                        for (var i = 0; i + 1 < pl.NumberOfVertices; i++)
                            pipes.Add((V(pl.GetPoint3dAt(i).TransformBy(m)),
                                V(pl.GetPoint3dAt(i + 1).TransformBy(m))));
                }
                // An exploded duct adds one segment with source -1, and only when its centerline
                // touches the window.
                if (MepPipes.Centerline(pipes) is {} seg && Keep(seg.Item1, seg.Item2))
                {
                    ++_pieces;
                    _read.MepRead = true;
                    _read.Input.Segments.Add(new DuctSegment(seg.Item1, seg.Item2, layer, -1, true));
                }
            }
            catch (System.Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception
                or InvalidOperationException or NotSupportedException or NotImplementedException
                or ArgumentException)
            { /* a piece that will not explode is skipped, the whole read kept */ }
            finally
            {
                // The exploded pieces were never added to the drawing.
                foreach (var product in products)
                    ((Autodesk.AutoCAD.Runtime.DisposableWrapper)(DBObject)product).Dispose();
                ((Autodesk.AutoCAD.Runtime.DisposableWrapper)products).Dispose();
            }
        }

        /// <summary>
        /// A piece crossing the window with both ends and its midpoint outside is dropped.
        /// </summary>
        private bool Keep(Vec a, Vec b)
            => Inside(a, _min, _max) || Inside(b, _min, _max)
               || Inside((a + b) * 0.5, _min, _max);

        private void AddPath(List<Vec> local, Matrix3d m, string layer,
            ObjectId id, int source, ObjectId onceUsed)
        {
            // Path points are taken at z 0 before the block transform is applied.
            var path = local.Select(p => V(new Point3d(p.X, p.Y, 0).TransformBy(m))).ToList();
            var keep = false;
            // A path is kept whole when any one of its pieces touches the window; pieces lying
            // outside it are still added.
            for (var i = 0; i + 1 < path.Count && !keep; i++) keep = Keep(path[i], path[i + 1]);
            if (!keep) return;
            var source0 = -1;
            // -2 asks for a source index, which is the entity's position in Sources; -1 leaves the
            // pieces with source -1.
            if (source == -2)
            {
                // An entity inside a once-used block keeps one source across reads, and
                // the source records the block it was read from.
                if (!onceUsed.IsNull && _sourceOf.TryGetValue(id, out var o))
                    source0 = o;
                else
                {
                    source0 = _read.Sources.Count;
                    _read.Sources.Add(id);
                    if (!onceUsed.IsNull) _sourceOf[id] = source0;
                }
                if (!onceUsed.IsNull)
                {
                    if (!_read.SourceBlocks.TryGetValue(source0, out var blocks))
                        _read.SourceBlocks[source0] = blocks = [];
                    if (!blocks.Contains(onceUsed)) blocks.Add(onceUsed);
                    // This is added once per read through a block, so a source can appear here
                    // more than once.
                    _read.Input.BlockSources.Add(source0);
                    _read.NestedRead = true;
                }
            }
            else _read.NestedRead = true;
            for (var i = 0; i + 1 < path.Count; i++)
            {
                ++_pieces;
                _read.Input.Segments.Add(new DuctSegment(path[i], path[i + 1], layer, source0, false));
            }
        }

        private static DuctTextSource? TextSource(
            int depth, ObjectId onceUsed, ObjectId id,
            ObjectId layerId, ObjectId styleId, Autodesk.AutoCAD.Colors.Color color)
            => depth == 0 ? new DuctTextSource(id, layerId, styleId, color, ObjectId.Null)
               : depth == 1 && !onceUsed.IsNull
                ? new DuctTextSource(id, layerId, styleId, color, onceUsed) : null;

        private void AddText(string? text, Point3d at, double angle, double height,
            double width, DuctTextSource? source, bool movable)
        {
            // An empty text adds to neither list, which keeps the two lists aligned.
            if (string.IsNullOrWhiteSpace(text)) return;
            var at0 = V(at);
            if (!Inside(at0, _textMin, _textMax)) return;
            _read.Input.Texts.Add(new DuctPlanText(
                at0, RoomTags.Clean(text), angle, height, width, movable));
            _read.TextSources.Add(source);
        }

        // The length of the transformed unit x vector, 1 where it cannot be read.
        private static double Scale(Matrix3d m)
        {
            try
            {
                var v = new Vector3d(1, 0, 0).TransformBy(m);
                // Only the x axis is measured, so with non-uniform block scaling text sizes follow
                // the x scale; a block scaled 2 in x doubles them.
                return v.Length > 0 ? v.Length : 1.0;
            }
            catch (System.Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception or ArgumentException) { return 1.0; }
        }

        // The getter's value where positive, else the fallback.
        private static double SafeSize(Func<double> get, double fallback)
        {
            try { var v = get(); return v > 0 ? v : fallback; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return fallback; }
        }

        private static double Angle(double rotation, Vector3d normal, Matrix3d m)
        {
            try
            {
                var v = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0);
                // A downward normal mirrors the direction in x before the block transform is
                // applied.
                if (normal.Z < 0) v = new Vector3d(-v.X, v.Y, 0);
                var t = v.TransformBy(m);
                // A direction that collapses to zero has no angle and yields NaN.
                return Math.Abs(t.X) + Math.Abs(t.Y) < 1e-12 ? double.NaN : Math.Atan2(t.Y, t.X);
            }
            catch (System.Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception or ArgumentException) { return double.NaN; }
        }

        // A straight piece on a layer that was not picked, kept where it touches the
        // window, up to a cap.
        private void AddOther(Vec a, Vec b, Matrix3d m, string layer)
        {
            // Other lines have their own cap, so they never use up the duct piece budget.
            if (_others >= MaxOthers) return;
            var p = V(new Point3d(a.X, a.Y, 0).TransformBy(m));
            var q = V(new Point3d(b.X, b.Y, 0).TransformBy(m));
            if (!Keep(p, q)) return;
            ++_others;
            _read.Input.OtherLines.Add((p, q, layer));
        }

        // The definition is taken by exactly one block reference in the drawing.
        private static bool UsedOnce(BlockTableRecord def)
        {
            try
            {
                using var ids = def.GetBlockReferenceIds(true, true);
                return ids.Count == 1;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
        }

        private bool IsSmall(BlockReference block, Matrix3d m)
        {
            try
            {
                Extents3d ext = block.GeometricExtents;
                var a = V(ext.MinPoint.TransformBy(m));
                var b = V(ext.MaxPoint.TransformBy(m));
                // Both width and height must be under the limit; a long, thin block is not small.
                return Math.Abs(b.X - a.X) < SymbolFt * _upf && Math.Abs(b.Y - a.Y) < SymbolFt * _upf;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
        }
    }
}
