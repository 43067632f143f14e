using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZalveRix.Core.Align;
using Ent = Autodesk.AutoCAD.DatabaseServices.Entity;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace ZalveRix.AutoCad.PlumbingIso
{
    /// <summary>
    /// Pulls the primitives the isometric generator needs out of a plan drawing: lines and polyline
    /// runs, arcs and circles on layers the user singled out, every text string, and the keynote
    /// markers.  Block references are looked inside, dynamic blocks resolve to their visible
    /// definition, and nested blocks accumulate their transform.
    /// </summary>
    internal static class IsoShapes
    {
        /// <summary>
        /// Deepest block nesting the geometry walk follows; each level multiplies in one more
        /// BlockTransform. The sheet-wide text search stops at depth 4 instead.
        /// </summary>
        private const int MaxDepth = 9;
        /// <summary>
        /// Caps kept pipe pieces in the reader and gathered texts in the sheet text search. The
        /// check runs before each entity, so the attributes of the last block can push a text list
        /// a few entries past it.
        /// </summary>
        private const int MaxPieces = 20000;

        private static Vec V(Point3d p) => new Vec(p.X, p.Y);

        /// <summary>
        /// How many pipe-like objects the drawing holds at all — whatever their layer.  This is what
        /// tells "the layer holds no pipes" apart from "this drawing isn't Civil 3D/MEP at all".
        /// </summary>
        public static int CountMepPipes(Database db)
        {
            var count = 0;
            try
            {
                using var tr = db.TransactionManager.StartOpenCloseTransaction();
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                // Only entities lying directly in the current space are counted, and block
                // contents are not entered. On an AutoCAD error, the count reached so far is
                // returned.
                foreach (ObjectId id in space)
                    if (Core.PlumbingIso.MepPipes.IsPipeClass(id.ObjectClass?.Name)) count++;
                tr.Commit();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            return count;
        }

        /// <summary>
        /// The drawing in <paramref name="min"/>..<paramref name="max"/> (model units), shaped for the
        /// isometric generator.  <paramref name="unitsPerFoot"/> converts feet into this drawing's units.
        /// </summary>
        public static Core.PlumbingIso.IsoInput Read(Database db, Core.PlumbingIso.DiagramKind kind,
            IReadOnlyList<string> layers, Vec min, Vec max, double unitsPerFoot, bool modelSpace = false,
            bool keynotes = true)
        {
            var input = new Core.PlumbingIso.IsoInput { Kind = kind, UnitsPerFoot = unitsPerFoot };
            // Picked names are cleaned and compared case-insensitively against each entity's base
            // layer name.
            var picked = new HashSet<string>(Core.RoomExposure.WallLayers.Clean(layers), StringComparer.OrdinalIgnoreCase);
            // Texts and tag blocks deserve a little runway past the drawn extents: a label hangs
            // a hair outside the geometry.
            var slack = 3 * unitsPerFoot;
            var textMin = new Vec(min.X - slack, min.Y - slack);
            var textMax = new Vec(max.X + slack, max.Y + slack);
            var reader = new Reader(input, kind, picked, min, max, textMin, textMax);
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Without modelSpace the current space is read, which may be a paper layout.
                var space = modelSpace ? SymbolUtilityServices.GetBlockModelSpaceId(db) : db.CurrentSpaceId;
                var layout = (BlockTableRecord)tr.GetObject(space, OpenMode.ForRead);
                reader.Walk(tr, layout, Matrix3d.Identity, 0, null);
                tr.Commit();
            }

            if (keynotes)
            {
                // Marker detection reads the plain linework gathered by the walk, so it must run
                // after Walk has finished.
                Core.PlumbingIso.Keynotes.FindMarkers(input, reader.Lines);
                // SheetTexts opens its own transaction after the walk's has closed, and it reads
                // every layout, not only the window.
                input.Keynotes = Core.PlumbingIso.KeynoteList.Read(SheetTexts(db));
            }

            return input;
        }

        /// <summary>
        /// Every text anywhere on the sheet — model space and every paper-space layout — shaped for the
        /// keynote searches.  Positions are drawing coordinates; where the sheet reads them is up to the
        /// caller.  Nested block definitions are entered too: a standard often wraps its keynote text in
        /// a block.
        /// </summary>
        public static List<Core.PlumbingIso.SheetText> SheetTexts(Database db)
        {
            var list = new List<Core.PlumbingIso.SheetText>();
            try
            {
                using var tr = db.TransactionManager.StartOpenCloseTransaction();
                var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry item in layouts)
                {
                    var layout = tr.GetObject(item.Value, OpenMode.ForRead) as Layout;
                    if (layout == null) continue;
                    var space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    // Model space texts get an empty space name, and paper texts carry their
                    // layout name.
                    CollectTexts(tr, space, Matrix3d.Identity, 0, layout.ModelType ? string.Empty : layout.LayoutName, list);
                }
                tr.Commit();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            // An AutoCAD error while reading layouts ends the search, and texts gathered so far
            // are still returned.
            return list;
        }

        private static void CollectTexts(Transaction tr, BlockTableRecord space, Matrix3d m, int depth, string spaceName,
            List<Core.PlumbingIso.SheetText> list)
        {
            foreach (ObjectId id in space)
            {
                if (list.Count >= MaxPieces) return;
                try
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Ent e) || !e.Visible || Hidden(tr, e)) continue;
                    var scale = Scale(m);
                    switch (e)
                    {
                        // AttributeDefinition is a kind of DBText. A non-constant one is skipped,
                        // and a constant one is read as ordinary text.
                        case DBText t when !string.IsNullOrWhiteSpace(t.TextString) && !(t is AttributeDefinition ad && !ad.Constant):
                            // The insertion point is where the baseline starts — left-aligned text can
                            // start to the RIGHT of the keynote it labels, so nearness must be measured
                            // from the lower left of the glyphs themselves.
                            list.Add(new Core.PlumbingIso.SheetText(LowerLeft(e, t.Position, m), t.TextString, t.Height * scale, spaceName));
                            break;
                        case MText t when !string.IsNullOrWhiteSpace(t.Text):
                            list.Add(new Core.PlumbingIso.SheetText(LowerLeft(e, t.Location, m), t.Text, t.TextHeight * scale, spaceName));
                            break;
                        case BlockReference r:
                            // Text collection follows nesting only four levels deep.
                            if (depth >= 4) break;
                            // Layout blocks and unresolved external references are not entered.
                            if (!(tr.GetObject(r.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord bd) || bd.IsLayout) break;
                            if (bd.IsFromExternalReference && !bd.IsResolved) break;
                            // Attribute references live in the coordinate space of the reference
                            // that owns them, not in the block definition, so their points are
                            // mapped by m alone. The definition's own contents below get m times
                            // the block transform.
                            foreach (ObjectId attId in r.AttributeCollection)
                                if (tr.GetObject(attId, OpenMode.ForRead) is AttributeReference att &&
                                    !att.Invisible && !string.IsNullOrWhiteSpace(att.TextString))
                                    list.Add(new Core.PlumbingIso.SheetText(LowerLeft(att, att.Position, m), att.TextString, att.Height * scale, spaceName));
                            CollectTexts(tr, bd, m * r.BlockTransform, depth + 1, spaceName, list);
                            break;
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
        }

        private static Vec LowerLeft(Ent e, Point3d fallback, Matrix3d m)
        {
            try
            {
                var ex = e.GeometricExtents;
                // The extents minimum is taken in the entity's own space, and Z is dropped before
                // mapping. When extents fail, the insertion point is used.
                return V(new Point3d(ex.MinPoint.X, ex.MinPoint.Y, 0).TransformBy(m));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return V(fallback.TransformBy(m)); }
        }

        /// <summary>Text near a rectangle (model units) — the Scan view's neighbourhood readout.</summary>
        public static List<string> TextsNear(Database db, Vec min, Vec max, double unitsPerFoot,
            bool modelSpace = false)
        {
            // A little room around the rectangle: labels often sit just outside the outline.
            var pad = 0.5 * (max.X - min.X);
            var pad2 = 0.5 * (max.Y - min.Y);
            // Waste with no picked layers means no layer yields a system, so no pipes, circles or
            // zones are kept. Only the texts are used.
            return Read(db, Core.PlumbingIso.DiagramKind.Waste, System.Array.Empty<string>(),
                    new Vec(min.X - pad, min.Y - pad2), new Vec(max.X + pad, max.Y + pad2), unitsPerFoot, modelSpace,
                    keynotes: false)
                .Texts.OrderBy(t => Gap(t.At))
                .Select(t => t.Text)
                .ToList();

            double Gap(Vec p)
            {
                var dx = Math.Max(0, Math.Max(min.X - p.X, p.X - max.X));
                var dy = Math.Max(0, Math.Max(min.Y - p.Y, p.Y - max.Y));
                // This is the distance to the nearest point of the rectangle. With min (0,0) and
                // max (10,4), the point (13,8) gives dx 3, dy 4 and a gap of 5.
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }

        /// <summary>The title sheet's own block attributes, for the drawing title and scale lines.</summary>
        public static List<KeyValuePair<string, string>> TitleAttributes(Database db)
        {
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                using var tr = db.TransactionManager.StartOpenCloseTransaction();
                var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry item in layouts)
                {
                    // Model space is skipped. Only top-level block references on paper layouts are
                    // read, and nested blocks are not entered.
                    if (!(tr.GetObject(item.Value, OpenMode.ForRead) is Layout layout) || layout.ModelType) continue;
                    var space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    foreach (ObjectId id in space)
                    {
                        // The 200 cap is checked per block reference, so one block's attributes
                        // can carry the list past 200. Break leaves only this layout's loop, and
                        // the next layout stops at its first entity.
                        if (list.Count >= 200) break;
                        if (!(tr.GetObject(id, OpenMode.ForRead) is BlockReference r)) continue;
                        foreach (ObjectId attId in r.AttributeCollection)
                            if (tr.GetObject(attId, OpenMode.ForRead) is AttributeReference a &&
                                !a.Invisible && !string.IsNullOrWhiteSpace(a.TextString))
                                list.Add(new KeyValuePair<string, string>(a.Tag, a.TextString));
                    }
                }
                tr.Commit();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            return list;
        }

        /// <summary>
        /// Edges count as inside.
        /// </summary>
        private static bool Inside(Vec p, Vec min, Vec max) =>
            p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y;

        /// <summary>
        /// This is the length of the mapped X axis, so a block inserted at scale 48 gives 48. A
        /// block with unequal X and Y scales contributes its X scale only.
        /// </summary>
        private static double Scale(Matrix3d m) => new Vector3d(1, 0, 0).TransformBy(m).Length;

        /// <summary>
        /// The lower-left corner of a text entity's GLYPHS — where a keynote search must measure from,
        /// since a baseline can start well right of the text and pull in the wrong keynote.
        /// </summary>
        private static Vec? Corner(Ent e, Matrix3d m)
        {
            try
            {
                var ex = e.GeometricExtents;
                return V(new Point3d(ex.MinPoint.X, ex.MinPoint.Y, 0).TransformBy(m));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        }

        /// <summary>
        /// Where the text's GLYPHS are — the centre of its own extents, not its insertion point.
        /// Left-aligned text starts AT its insertion point, so a label placed by its insertion point
        /// alone sits off the thing it names.
        /// </summary>
        private static Point3d Middle(Ent e, Point3d fallback)
        {
            try
            {
                var ex = e.GeometricExtents;
                return new Point3d((ex.MinPoint.X + ex.MaxPoint.X) / 2,
                    (ex.MinPoint.Y + ex.MaxPoint.Y) / 2, 0);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return fallback; }
        }

        private static bool Hidden(Transaction tr, Ent e)
        {
            // An entity with no layer counts as shown. Only the entity's own layer is checked, not
            // the inserting block's.
            if (e.LayerId.IsNull) return false;
            return tr.GetObject(e.LayerId, OpenMode.ForRead) is LayerTableRecord layer
                   && (layer.IsOff || layer.IsFrozen);
        }

        private static string SafeKind(Ent e)
        {
            try { return e.GetRXClass().Name; } catch (Autodesk.AutoCAD.Runtime.Exception) { return string.Empty; }
        }

        private sealed class Reader
        {
            private readonly Core.PlumbingIso.IsoInput _input;
            private readonly Core.PlumbingIso.DiagramKind _kind;
            private readonly HashSet<string> _picked;
            private readonly Vec _min, _max, _textMin, _textMax;
            /// <summary>
            /// Counts kept pipe pieces only. Texts and plain lines are not counted here.
            /// </summary>
            private int _pieces;
            public List<Core.PlumbingIso.PlanLine> Lines { get; } = new List<Core.PlumbingIso.PlanLine>();

            public Reader(Core.PlumbingIso.IsoInput input, Core.PlumbingIso.DiagramKind kind, HashSet<string> picked,
                Vec min, Vec max, Vec textMin, Vec textMax)
            {
                _input = input;
                _kind = kind;
                _picked = picked;
                _min = min;
                _max = max;
                _textMin = textMin;
                _textMax = textMax;
            }

            /// <summary>
            /// The picked test uses the base layer name, while the system is chosen from the full
            /// layer name.
            /// </summary>
            private Core.PlumbingIso.PipeSystem? SystemOf(string layer) =>
                _picked.Contains(Core.RoomExposure.WallLayers.BaseName(layer))
                    ? Core.PlumbingIso.PipeLayers.SystemFor(_kind, layer)
                    : (Core.PlumbingIso.PipeSystem?)null;

            public void Walk(Transaction tr, BlockTableRecord space, Matrix3d m, int depth, string parentLayer,
                bool textsOnly = false)
            {
                foreach (ObjectId id in space)
                {
                    // The cap is checked before each entity at every nesting level, so once it is
                    // hit the walk stops everywhere.
                    if (_pieces >= MaxPieces) return;
                    Ent e;
                    try { e = tr.GetObject(id, OpenMode.ForRead) as Ent; }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                    // A layer that is off or frozen hides everything under the entity, including a
                    // whole block's contents.
                    if (e == null || !e.Visible || Hidden(tr, e)) continue;
                    // Only AutoCAD exceptions are absorbed here; others escape Walk and Read.
                    try { Visit(tr, e, m, depth, parentLayer, textsOnly); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { /* one strange entity */ }
                }
            }

            private void Visit(Transaction tr, Ent e, Matrix3d m, int depth, string parentLayer,
                bool textsOnly)
            {
                // Every later layer test uses a layer worked out from both the entity's layer and
                // that of the block holding it, which is null at the top level.
                var layer = Core.RoomExposure.WallLayers.Effective(e.Layer, parentLayer);
                // In texts-only mode nothing but blocks and texts gets further. Blocks still go on
                // to the role check, because their attributes and contents may carry text.
                if (textsOnly && !(e is BlockReference) && !(e is DBText) && !(e is MText)) return;
                // An attribute DEFINITION hands back its construction value — a harmless placeholder —
                // while the finished plan carries the value on each instance.  Only a constant
                // definition already IS the written value; for the rest, the INSTANCE attributes
                // must win.
                if (e is AttributeDefinition attDef && !attDef.Constant) return;
                switch (e)
                {
                    case BlockReference block:
                        if (!(tr.GetObject(block.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord def)) break;
                        if (def.IsLayout) break;
                        if (def.IsFromExternalReference && !def.IsResolved) break;
                        var name = BlockName(tr, block, def);
                        var attributes = Attributes(tr, block, false);
                        var raw = RawLabel(attributes);
                        var (lo, hi, haveExtents) = Extents(block, m);
                        // A block with no extents passes -1 for both width and height.
                        var role = Core.PlumbingIso.IsoReading.RoleOf(name, layer, raw,
                            haveExtents ? hi.X - lo.X : -1, haveExtents ? hi.Y - lo.Y : -1,
                            _input.UnitsPerFoot, def.IsFromExternalReference);
                        // Under texts-only, only part, contents and tag blocks are read. Blocks
                        // with other roles are dropped without being entered.
                        if (textsOnly && role != Core.PlumbingIso.BlockRole.Part &&
                            role != Core.PlumbingIso.BlockRole.Contents && role != Core.PlumbingIso.BlockRole.Tag)
                            return;
                        // Callout, keynote, fixture, cleanout and symbol blocks are never walked
                        // into. Only tag, part and the remaining roles are entered.
                        switch (role)
                        {
                            case Core.PlumbingIso.BlockRole.Callout:
                                break;
                            case Core.PlumbingIso.BlockRole.Keynote:
                                // A keynote marker is not a fixture; only its number matters.
                                AddKeynoteBlock(tr, block, def, lo, hi, null);
                                break;
                            case Core.PlumbingIso.BlockRole.Fixture:
                                AddFixture(block, name, Core.PlumbingIso.FixtureTags.AttributeTag(attributes), lo, hi,
                                    m, _input.Fixtures, layer);
                                break;
                            case Core.PlumbingIso.BlockRole.Cleanout:
                                // A cleanout is labelled by its raw tag attribute, not the fixture tag.
                                AddFixture(block, name, raw, lo, hi, m, _input.Cleanouts, layer);
                                break;
                            case Core.PlumbingIso.BlockRole.Tag:
                                AddTagAttributes(tr, block, lo, hi, layer, null);
                                if (depth < MaxDepth) Walk(tr, def, m * block.BlockTransform, depth + 1, layer, textsOnly: true);
                                break;
                            case Core.PlumbingIso.BlockRole.Part:
                                // On a picked layer the block marks a zone of its system and is kept as
                                // a part; otherwise its attributes are read as a tag.
                                if (!textsOnly && SystemOf(layer) is var hwSystem && hwSystem != null &&
                                    (Inside(lo, _textMin, _textMax) || Inside(hi, _textMin, _textMax)))
                                {
                                    _input.Symbols.Add(new Core.PlumbingIso.SymbolZone(lo, hi, hwSystem.Value));
                                    _input.Parts.Add(new Core.PlumbingIso.PlanPart(V(block.Position.TransformBy(m)), lo, hi,
                                        name, layer, Core.PlumbingIso.FixtureTags.AttributeTag(attributes) ?? string.Empty));
                                }

                                // A part on a picked layer does not have its attributes turned
                                // into a tag text.
                                if (SystemOf(layer) == null) AddTagAttributes(tr, block, lo, hi, layer, null);
                                if (depth < MaxDepth) Walk(tr, def, m * block.BlockTransform, depth + 1, layer, textsOnly: true);
                                break;
                            case Core.PlumbingIso.BlockRole.Symbol:
                                // A fixture drawn as a block counts as one for the pass — WITHOUT
                                // its innards, which would read the SIDE of a toilet as pipes.
                                var bp = block.Position;
                                var at = V(bp.TransformBy(m));
                                // Returning here ends this entity, just as break would.
                                if (textsOnly || !Inside(at, _textMin, _textMax)) return;
                                _input.Parts.Add(new Core.PlumbingIso.PlanPart(at, lo, hi, name, layer,
                                    Core.PlumbingIso.FixtureTags.AttributeTag(attributes) ?? string.Empty));
                                // A small symbol on a picked layer also marks a zone of its system.
                                if (haveExtents && hi.X - lo.X < 2 * _input.UnitsPerFoot &&
                                    hi.Y - lo.Y < 2 * _input.UnitsPerFoot &&
                                    SystemOf(layer) is var tagSystem && tagSystem != null)
                                    _input.Symbols.Add(new Core.PlumbingIso.SymbolZone(lo, hi, tagSystem.Value));
                                break;

                            default:
                                // Contents and any other role are entered with the current
                                // texts-only setting. Their linework, pipes and texts are read as
                                // if drawn in place.
                                if (depth < MaxDepth) Walk(tr, def, m * block.BlockTransform, depth + 1, layer, textsOnly);
                                break;
                        }

                        break;

                    // Texts are placed at the centre of their glyphs, not at their insertion point.
                    case DBText t:
                        // Middle and Corner measure extents in the entity's own space, and the
                        // result is then mapped by m. Height scales by the block's X scale.
                        AddText(t.TextString, Middle(e, t.Position).TransformBy(m), layer, height: t.Height * Scale(m), corner: Corner(e, m));
                        break;
                    case MText t:
                        AddText(t.Text, Middle(e, t.Location).TransformBy(m), layer, height: t.TextHeight * Scale(m), corner: Corner(e, m));
                        break;

                    case Leader ldr:
                        // Its first vertex is the pointer and the other end is the hook the text sits on.
                        if (ldr.NumVertices >= 2)
                        {
                            var a = V(ldr.VertexAt(0).TransformBy(m));
                            var b = V(ldr.VertexAt(ldr.NumVertices - 1).TransformBy(m));
                            if (Inside(a, _textMin, _textMax) || Inside(b, _textMin, _textMax))
                                _input.Leaders.Add(new Core.PlumbingIso.PlanLeader(a, b));
                        }

                        break;

                    case MLeader ml:
                        AddMLeader(tr, ml, m, layer);
                        break;

                    case Circle circle:
                        if (SystemOf(layer) is var cs && cs != null)
                        {
                            var c = V(circle.Center.TransformBy(m));
                            // Circles on a picked layer are tested by their centre against the
                            // pipe window. Other circles are tested against the text window and
                            // kept as plain line pieces.
                            if (Inside(c, _min, _max))
                                _input.Circles.Add(new Core.PlumbingIso.PlanCircle(c, circle.Radius * Scale(m), cs.Value));
                        }
                        else if (!textsOnly)
                        {
                            var c = V(circle.Center.TransformBy(m));
                            if (Inside(c, _textMin, _textMax))
                                foreach (var piece in Core.PlumbingIso.PlanLine.Circle(c, circle.Radius * Scale(m), layer))
                                    AddLine(piece.A, piece.B, layer);
                        }

                        break;

                    case Line line:
                        if (SystemOf(layer) is var ls && ls != null)
                            AddPiece(V(line.StartPoint.TransformBy(m)), V(line.EndPoint.TransformBy(m)), ls.Value, layer, null);
                        else if (!textsOnly)
                            AddLine(V(line.StartPoint.TransformBy(m)), V(line.EndPoint.TransformBy(m)), layer);
                        break;

                    case Polyline pl:
                        if (SystemOf(layer) == null && !textsOnly)
                        {
                            // Plain linework: every segment, straight from vertex to vertex.
                            int n = pl.NumberOfVertices, segs = pl.Closed ? n : n - 1;
                            for (int i = 0; i < segs; i++)
                                AddLine(V(pl.GetPoint3dAt(i).TransformBy(m)),
                                    V(pl.GetPoint3dAt((i + 1) % n).TransformBy(m)), layer);
                        }

                        if (SystemOf(layer) is var ps && ps != null)
                        {
                            // Segment by segment, with bulged segments broken into chords.
                            int n = pl.NumberOfVertices, segs = pl.Closed ? n : n - 1;
                            for (int i = 0; i < segs; i++)
                            {
                                // Only the vertex XY is kept. Z is replaced by the polyline's
                                // elevation before the point is mapped through m.
                                var a = new Vec(pl.GetPoint3dAt(i).X, pl.GetPoint3dAt(i).Y);
                                var b = new Vec(pl.GetPoint3dAt((i + 1) % n).X, pl.GetPoint3dAt((i + 1) % n).Y);
                                var bulge = pl.GetBulgeAt(i);
                                var run = new List<Vec> { a };
                                // A bulge of 1e-9 or less is treated as straight.
                                if (Math.Abs(bulge) > 1e-9)
                                    run.AddRange(AreaExposure.ExposureShapes.ArcPoints(a, b, bulge, 6));
                                run.Add(b);
                                var points = run.Select(p => V(new Point3d(p.X, p.Y, pl.Elevation).TransformBy(m))).ToList();
                                for (var k = 0; k + 1 < points.Count; k++)
                                    AddPiece(points[k], points[k + 1], ps.Value, layer, null);
                            }
                        }

                        break;

                    case Arc arc:
                        if (SystemOf(layer) is var as2 && as2 != null)
                        {
                            // Chop the sweep into short chords — a long chord rides INSIDE the true
                            // arc, so the drawn line would stop short of the pipe it represents.
                            var sweep = arc.EndAngle - arc.StartAngle;
                            // Angles run counter-clockwise from start to end, so an end below the
                            // start wraps past zero. Start 350° and end 10° give -340° + 360° =
                            // 20°. A zero sweep becomes a full circle.
                            if (sweep <= 0) sweep += 2 * Math.PI;
                            Point3d? prev = null;
                            // Nine points make eight chords. A 90° arc gives chords of 11.25°
                            // each.
                            for (var i = 0; i <= 8; i++)
                            {
                                var ang = arc.StartAngle + sweep * i / 8;
                                var p = arc.Center + new Vector3d(arc.Radius * Math.Cos(ang), arc.Radius * Math.Sin(ang), 0);
                                var cur = p.TransformBy(m);
                                if (prev != null)
                                    AddPiece(V(prev.Value), V(cur), as2.Value, layer, null);
                                prev = cur;
                            }
                        }

                        break;

                    default:
                        if (Core.PlumbingIso.MepPipes.IsPipeClass(SafeKind(e))) AddMepPipe(e, m, layer);
                        break;
                }
            }

            /// <summary>
            /// A pipe object drawn by the Civil/MEP tools.  It is accepted on a picked layer, or on a
            /// layer whose own system belongs to this diagram.  The object is exploded into lines and
            /// polylines, and the centreline is derived from those
            /// (<see cref="Core.PlumbingIso.MepPipes.Centerline"/>).
            /// </summary>
            private void AddMepPipe(Ent e, Matrix3d m, string layer)
            {
                Core.PlumbingIso.PipeSystem system;
                // A picked layer wins. Otherwise the layer's own classification is used, but only
                // when that system belongs to this diagram kind. With neither, the pipe is
                // skipped.
                if (SystemOf(layer) is var picked && picked != null) system = picked.Value;
                else if (Core.PlumbingIso.PipeLayers.Classify(layer) is var intrinsic &&
                         intrinsic != null && Core.PlumbingIso.PipeLayers.Belongs(_kind, intrinsic.Value))
                    system = intrinsic.Value;
                else return;

                var lines = new DBObjectCollection();
                try
                {
                    // Exploded pieces are in the entity's own space, so each point is mapped
                    // through m.
                    e.Explode(lines);
                    var segs = new List<(Vec, Vec)>();
                    foreach (DBObject p in lines)
                    {
                        if (p is Line ln)
                        {
                            segs.Add((V(ln.StartPoint.TransformBy(m)), V(ln.EndPoint.TransformBy(m))));
                            continue;
                        }

                        if (!(p is Polyline pl)) continue;
                        // Only consecutive vertices are joined. There is no closing segment, and
                        // bulges are ignored.
                        for (var i = 0; i + 1 < pl.NumberOfVertices; i++)
                            segs.Add((V(pl.GetPoint3dAt(i).TransformBy(m)), V(pl.GetPoint3dAt(i + 1).TransformBy(m))));
                    }

                    var axis = Core.PlumbingIso.MepPipes.Centerline(segs);
                    if (axis != null) AddPiece(axis.Value.Item1, axis.Value.Item2, system, layer, null);
                }
                catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception || ex is InvalidOperationException
                                                                                    || ex is NotSupportedException
                                                                                    || ex is NotImplementedException
                                                                                    || ex is ArgumentException)
                { /* the run cannot be broken down — skip it rather than guess */ }
                finally
                {
                    // The exploded objects are new and not in the database, so they are disposed
                    // here whether or not a centreline was found.
                    foreach (DBObject o in lines) o.Dispose();
                    lines.Dispose();
                }
            }

            private void AddPiece(Vec a, Vec b, Core.PlumbingIso.PipeSystem system, string layer, string size)
            {
                // A piece is kept when either end or its midpoint lies inside the pipe window,
                // edges included. A run that crosses the window with all three of those points
                // outside it is not kept. Only kept pieces count toward MaxPieces.
                if (!Inside(a, _min, _max) && !Inside(b, _min, _max) && !Inside((a + b) * 0.5, _min, _max)) return;
                _pieces++;
                _input.Pipes.Add(new Core.PlumbingIso.PipeSegment(a, b, system, layer, size));
            }

            private void AddText(string text, Point3d at, string layer, Vec? pointer = null,
                double height = 0, Vec? corner = null)
            {
                // Blank text is dropped, and the position must lie in the text window.
                if (string.IsNullOrWhiteSpace(text)) return;
                var p = V(at);
                if (!Inside(p, _textMin, _textMax)) return;
                // Formatting codes such as "{\P}" or "{\H0.875x;}" are cleaned out, so later word
                // matching sees plain text.
                _input.Texts.Add(new Core.PlumbingIso.PlanText(p, Core.RoomExposure.RoomTags.Clean(text), layer, pointer,
                    height, corner));
            }

            private void AddLine(Vec a, Vec b, string layer)
            {
                // Plain linework stops at 40000 segments, a cap separate from MaxPieces. A line is
                // kept when either end lies in the text window.
                if (Lines.Count >= 40000) return;
                if (!Inside(a, _textMin, _textMax) && !Inside(b, _textMin, _textMax)) return;
                Lines.Add(new Core.PlumbingIso.PlanLine(a, b, layer));
            }

            /// <summary>
            /// A keynote marker: one symbol carrying a numeric value, either in a visible attribute or
            /// in a text of its definition.  Recorded at the centre of its extents.
            /// </summary>
            private void AddKeynoteBlock(Transaction tr, BlockReference block, BlockTableRecord def, Vec lo, Vec hi,
                Vec? pointer, string number = null)
            {
                // Numbers are looked up in this order: an explicit number, then the instance's
                // visible attributes, then texts and constant attribute definitions inside the
                // definition. The first that reads as a number wins. With a null block, the
                // instance step is skipped.
                if (number == null && block != null)
                    number = Attributes(tr, block, true).Select(a => a.Value)
                        .FirstOrDefault(Core.PlumbingIso.Keynotes.IsNumber);
                if (number == null)
                    foreach (ObjectId id in def)
                    {
                        var entity = tr.GetObject(id, OpenMode.ForRead);
                        var text = entity is DBText dbText ? dbText.TextString
                            : entity is MText mText ? mText.Text
                            : entity is AttributeDefinition constDef && constDef.Constant ? constDef.TextString
                            : null;
                        if (Core.PlumbingIso.Keynotes.IsNumber(text)) { number = text; break; }
                    }

                if (number == null) return;
                // The marker is recorded at the box centre, with half the larger side as its size.
                // lo (0,0) and hi (2,1) give centre (1,0.5) and size 1.
                var c = (lo + hi) * 0.5;
                if (!Inside(c, _textMin, _textMax)) return;
                _input.Markers.Add(new Core.PlumbingIso.KeynoteMarker(c, number,
                    Math.Max(hi.X - lo.X, hi.Y - lo.Y) * 0.5, pointer));
            }
            private void AddFixture(BlockReference block, string name, string label, Vec lo, Vec hi, Matrix3d m,
                List<Core.PlumbingIso.FixturePoint> into, string layer)
            {
                // Fixtures are placed at the insertion point, not the extents centre. A missing
                // label becomes an empty string.
                var at = V(block.Position.TransformBy(m));
                if (!Inside(at, _textMin, _textMax)) return;
                into.Add(new Core.PlumbingIso.FixturePoint(at, label ?? string.Empty, lo, hi, name, layer));
            }

            /// <summary>
            /// A tag group — a bubble block plus its attributes: the tag is written straight from the
            /// visible attributes, at the centre of the block's extents.
            /// </summary>
            private void AddTagAttributes(Transaction tr, BlockReference block, Vec lo, Vec hi, string layer, Vec? pointer)
            {
                // Only visible attributes make the tag, and no tag means nothing is added.
                var row = Core.PlumbingIso.FixtureTags.AttributeTag(Attributes(tr, block, true));
                if (row == null) return;
                var c = (lo + hi) * 0.5;
                if (!Inside(c, _textMin, _textMax)) return;
                // Tag texts carry height 0 and no corner.
                _input.Texts.Add(new Core.PlumbingIso.PlanText(c, row, layer, pointer, 0, null));
            }

            /// <summary>
            /// A MULTILEADER with its content read out.  A block content names its block in
            /// <c>BlockContentId</c>; its attributes give the keynote number or the tag.  An MTEXT
            /// content is an ordinary text and goes through as one.
            /// </summary>
            private void AddMLeader(Transaction tr, MLeader leader, Matrix3d m, string layer)
            {
                Vec? pointer = null;
                try
                {
                    // The pointer is the first vertex of the first leader line found. When reading
                    // fails it stays null, and the content is still read.
                    foreach (int l in leader.GetLeaderIndexes())
                    {
                        foreach (int line in leader.GetLeaderLineIndexes(l))
                        {
                            var v = leader.GetFirstVertex(line);
                            pointer = V(v.TransformBy(m));
                            break;
                        }

                        if (pointer != null) break;
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }

                if (leader.ContentType == ContentType.MTextContent)
                {
                    using var text = leader.MText;
                    // Multileader text is taken only when it reads as a tag.
                    if (text == null || !Core.PlumbingIso.FixtureTags.IsTag(text.Text)) return;
                    AddText(text.Text, text.Location.TransformBy(m), layer, pointer);
                    return;
                }

                if (leader.ContentType != ContentType.BlockContent || leader.BlockContentId.IsNull) return;
                if (!(tr.GetObject(leader.BlockContentId, OpenMode.ForRead) is BlockTableRecord content)) return;

                var attributes = new List<KeyValuePair<string, string>>();
                // A multileader bubble is commonly a CONSTANT attribute block ("KEYNOTE" + number),
                // and a constant has no per-instance copy.  The definition then already holds the
                // value, so read it off the definition itself.
                var keynoteBlock = Core.PlumbingIso.Keynotes.IsKeynoteBlockName(content.Name);
                foreach (ObjectId aid in content)
                {
                    // Invisible attribute definitions contribute nothing, constant or not.
                    if (!(tr.GetObject(aid, OpenMode.ForRead) is AttributeDefinition def) || def.Invisible) continue;
                    if (def.Constant)
                        attributes.Add(new KeyValuePair<string, string>(def.Tag ?? string.Empty, def.TextString ?? string.Empty));
                    else
                        using (var inst = leader.GetBlockAttribute(aid))
                            attributes.Add(new KeyValuePair<string, string>(def.Tag ?? string.Empty, inst?.TextString ?? string.Empty));
                }

                if (keynoteBlock)
                {
                    var block = leader.BlockPosition;
                    var c = V(block.TransformBy(m));
                    // A multileader block has no extents here, so a one-foot square around its
                    // position is assumed. With unitsPerFoot 12, the box spans 12 units and the
                    // marker size is 6.
                    var half = 0.5 * _input.UnitsPerFoot;
                    AddKeynoteBlock(tr, null, content, c - new Vec(half, half), c + new Vec(half, half),
                        pointer, attributes.Select(a => a.Value).FirstOrDefault(Core.PlumbingIso.Keynotes.IsNumber));
                    return;
                }

                var tag = Core.PlumbingIso.FixtureTags.AttributeTag(attributes);
                if (tag != null)
                {
                    var block = leader.BlockPosition;
                    AddText(tag, block.TransformBy(m), layer, pointer);
                }
            }

            /// <summary>
            /// The trimmed value of the first attribute whose tag reads like a tag, mark, name, id or
            /// number; null when there is none.
            /// </summary>
            private static string RawLabel(List<KeyValuePair<string, string>> attributes)
            {
                foreach (var a in attributes)
                {
                    // Tags are compared upper-cased and by substring, so PART_NO matches and so
                    // does NOTE. The first matching attribute wins, in attribute order.
                    var tag = a.Key.ToUpperInvariant();
                    if (tag.Contains("TAG") || tag.Contains("MARK") || tag.Contains("NAME") || tag == "ID" ||
                        tag.Contains("NUMBER") || tag.Contains("NO"))
                        return a.Value.Trim();
                }

                return null;
            }

            /// <summary>
            /// The non-blank attribute values of a block instance, optionally only the visible ones.
            /// </summary>
            private static List<KeyValuePair<string, string>> Attributes(Transaction tr, BlockReference block, bool visibleOnly)
            {
                var list = new List<KeyValuePair<string, string>>();
                // Blank values are always dropped, and a null tag becomes an empty key.
                foreach (ObjectId id in block.AttributeCollection)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is AttributeReference att)) continue;
                    if (string.IsNullOrWhiteSpace(att.TextString)) continue;
                    if (visibleOnly && att.Invisible) continue;
                    list.Add(new KeyValuePair<string, string>(att.Tag ?? string.Empty, att.TextString));
                }

                return list;
            }

            /// <summary>
            /// World-space (model units) axis-aligned extents of a block instance: the corners of its
            /// extents are transformed individually and re-bounded.  Returns false when the block
            /// reports no geometry.
            /// </summary>
            private static (Vec lo, Vec hi, bool ok) Extents(BlockReference block, Matrix3d m)
            {
                var at = V(block.Position.TransformBy(m));
                try
                {
                    var ex = block.GeometricExtents;
                    // All four corners are mapped and re-bounded, so a rotated block still gets an
                    // axis-aligned box. A 2 by 1 block turned 90° yields 1 by 2.
                    var corners = new[]
                    {
                        new Point3d(ex.MinPoint.X, ex.MinPoint.Y, 0),
                        new Point3d(ex.MaxPoint.X, ex.MinPoint.Y, 0),
                        new Point3d(ex.MinPoint.X, ex.MaxPoint.Y, 0),
                        new Point3d(ex.MaxPoint.X, ex.MaxPoint.Y, 0),
                    }.Select(c => V(c.TransformBy(m))).ToList();
                    return (new Vec(corners.Min(c => c.X), corners.Min(c => c.Y)),
                            new Vec(corners.Max(c => c.X), corners.Max(c => c.Y)), true);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { return (at, at, false); }
            }

            private static string BlockName(Transaction tr, BlockReference block, BlockTableRecord def)
            {
                try
                {
                    // A dynamic block reference points at an anonymous definition, and the dynamic
                    // block record carries the name the user knows. Any failure falls back to the
                    // definition's own name.
                    if (block.IsDynamicBlock)
                        if (tr.GetObject(block.DynamicBlockTableRecord, OpenMode.ForRead) is BlockTableRecord visible)
                            return Core.RoomExposure.WallLayers.BaseName(visible.Name);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }

                return Core.RoomExposure.WallLayers.BaseName(def.Name);
            }
        }
    }
}
