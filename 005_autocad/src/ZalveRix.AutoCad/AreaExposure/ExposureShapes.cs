using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.AutoCad.AreaExposure
{
    /// <summary>
    /// Reads the plan for the room tools: the layers, wall and door pieces, the architect's space
    /// outlines and the texts in a window of the current space. Blocks and resolved xrefs are walked
    /// into with their transform (an object on layer 0 takes its block's layer); objects on layers that
    /// are off or frozen are skipped; an object the reader does not know, on a wall layer or of a space
    /// class, is broken down (exploded in memory) and its pieces read.
    /// </summary>
    internal static class ExposureShapes
    {
        /// <summary>
        /// Depth 0 is the current space. Blocks nested deeper than 9 levels are skipped without
        /// being counted as failures.
        /// </summary>
        private const int MaxDepth = 9;
        /// <summary>
        /// Points added between the ends of a curve: 9 chords for each arc or bulge, 32 for a
        /// circle.
        /// </summary>
        private const int ArcPieces = 8;

        private static Vec V(Point3d p) => new Vec(p.X, p.Y);

        /// <summary>Every layer of the drawing by its base name, each once, in name order.</summary>
        public static List<string> LayerNames(Database db)
        {
            List<string> names = new List<string>();
            using (OpenCloseTransaction transaction = db.TransactionManager.StartOpenCloseTransaction())
            {
                LayerTable table = (LayerTable)transaction.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                    if (transaction.GetObject(id, OpenMode.ForRead) is LayerTableRecord layer) names.Add(layer.Name);
                transaction.Commit();
            }
            return WallLayers.Clean(names);
        }

        /// <summary>The corners of a closed polyline (bulges as short chords); null for anything else.</summary>
        public static List<Vec> ClosedOutline(Entity entity)
        {
            if (!(entity is Polyline polyline) || polyline.NumberOfVertices < 3) return null;
            int n = polyline.NumberOfVertices;
            // An open polyline whose last vertex sits on the first (within 1e-9) counts as closed
            // too.
            bool ends = (polyline.GetPoint3dAt(0) - polyline.GetPoint3dAt(n - 1)).Length < 1e-9;
            if (!polyline.Closed && !ends) return null;
            List<Vec> outline = new List<Vec>();
            // Only the start of each piece is kept, so a repeated last vertex is not added twice,
            // and bulges add their chord points.
            foreach ((Vec a, Vec b) in Pieces(polyline, Matrix3d.Identity)) outline.Add(a);
            return outline;
        }

        /// <summary>The wall pieces in the window: everything drawn on the ticked layers.</summary>
        public static List<(Vec, Vec)> Walls(Transaction tr, Database db, Vec min, Vec max, IReadOnlyList<string> layers, ShapeStats stats)
        {
            List<(Vec, Vec)> walls = new List<(Vec, Vec)>();
            Walk(tr, db, stats, (e, m, layer, block) =>
            {
                if (!WallLayers.IsWall(layers, layer)) return;
                // A piece counts if its bounding box overlaps the window, so a wall crossing the
                // window with both ends outside is kept.
                walls.AddRange(Pieces(e, m, stats).Where(p => Touches(p.Item1, p.Item2, min, max)));
            });
            return walls;
        }

        /// <summary>The door leaves and swings in the window: what is drawn on a door layer or in a door block, off the wall layers.</summary>
        public static List<(Vec, Vec)> Doors(Transaction tr, Database db, Vec min, Vec max, IReadOnlyList<string> layers, ShapeStats stats)
        {
            List<(Vec, Vec)> doors = new List<(Vec, Vec)>();
            Walk(tr, db, stats, (e, m, layer, block) =>
            {
                // Wall layers come first, so a door block's lines on a wall layer are read as
                // wall.
                if (WallLayers.IsWall(layers, layer) || !(IsDoor(layer) || IsDoor(block))) return;
                // Circles, texts and other objects in a door are ignored.
                if (e is Line || e is Arc || e is Polyline)
                    doors.AddRange(Pieces(e, m, stats).Where(p => Touches(p.Item1, p.Item2, min, max)));
            });
            return doors;
        }

        /// <summary>The architect's spaces within reach of a point (the largest space fits in a square 150 feet across).</summary>
        public static List<SpaceOutline> Spaces(Transaction tr, Database db, Vec at, double unitsPerFoot, ShapeStats stats)
        {
            // Reaches 150 feet each way, so the square is 300 feet across. At 12 units per foot
            // that is 1800 units each side of the point.
            double reach = 150d * unitsPerFoot;
            return Spaces(tr, db, new Vec(at.X - reach, at.Y - reach), new Vec(at.X + reach, at.Y + reach), unitsPerFoot, stats);
        }

        /// <summary>
        /// The architect's spaces that touch the window: closed polylines on an area or space layer, and
        /// space objects broken down to their largest closed outline.
        /// </summary>
        public static List<SpaceOutline> Spaces(Transaction tr, Database db, Vec min, Vec max, double unitsPerFoot, ShapeStats stats)
        {
            List<SpaceOutline> spaces = new List<SpaceOutline>();
            Walk(tr, db, stats, (e, m, layer, block) =>
            {
                IReadOnlyList<Vec> outline = null;
                // Outlines are mapped out of their blocks by m, so every space is in current-space
                // coordinates.
                if (e is Polyline && ArchitectSpaces.IsSpaceLayer(layer))
                    outline = ClosedOutline(e)?.Select(p => V(new Point3d(p.X, p.Y, 0d).TransformBy(m))).ToList();
                else if (ArchitectSpaces.IsSpaceClass(ClassName(e)))
                    outline = ArchitectSpaces.Largest(Broken(e, stats).Select(ClosedOutline).Where(o => o != null)
                        .Select(o => (IReadOnlyList<Vec>)o.Select(p => V(new Point3d(p.X, p.Y, 0d).TransformBy(m))).ToList()).ToList());
                // A space counts only when one of its corners lies in the window.
                if (outline != null && outline.Count >= 3 && outline.Any(p => Inside(p, min, max)))
                    spaces.Add(new SpaceOutline(outline, null, layer));
            });
            return spaces;
        }

        /// <summary>The texts whose place is in the window: texts, multiline texts and block attributes.</summary>
        public static List<TagText> Texts(Transaction tr, Database db, Vec min, Vec max, ShapeStats stats)
        {
            List<TagText> texts = new List<TagText>();
            void Add(string text, Point3d at, Matrix3d m)
            {
                Vec p = V(at.TransformBy(m));
                if (!string.IsNullOrWhiteSpace(text) && Inside(p, min, max)) texts.Add(new TagText(text, p));
            }
            Walk(tr, db, stats, (e, m, layer, block) =>
            {
                // A non-constant attribute definition is only a placeholder, and its value comes
                // through the reference callback below. A constant one is read as drawn.
                if (e is DBText text && !(e is AttributeDefinition definition && !definition.Constant)) Add(text.TextString, text.Position, m);
                else if (e is MText mtext) Add(mtext.Text, mtext.Location, m);
            }, (reference, m) =>
            {
                // Attribute references belong to the reference, not its definition. Their
                // positions are already in the reference's own space, so m is applied and not the
                // block transform.
                foreach (ObjectId id in reference.AttributeCollection)
                    if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference attribute && !attribute.Invisible)
                        Add(attribute.TextString, attribute.Position, m);
            });
            return texts;
        }

        /// <summary>The points strictly between a and b along the arc of this bulge, n of them, evenly spaced.</summary>
        public static IEnumerable<Vec> ArcPoints(Vec a, Vec b, double bulge, int n)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            Vec center = new Vec((a.X + b.X) / 2d - dy * (1d - bulge * bulge) / (4d * bulge), (a.Y + b.Y) / 2d + dx * (1d - bulge * bulge) / (4d * bulge));
            double radius = (a - center).Length, start = Math.Atan2(a.Y - center.Y, a.X - center.X), sweep = 4d * Math.Atan(bulge);
            for (int i = 1; i <= n; i++)
            {
                // Dividing by n+1 leaves out both ends. n=8 gives 9 equal steps.
                double angle = start + sweep * i / (n + 1);
                yield return new Vec(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
            }
        }

        // Calls visit for every object of the current space and of the blocks in it, with its transform,
        // its layer and the name of the block it is in; block references also go to reference.
        private static void Walk(Transaction tr, Database db, ShapeStats stats, Action<Entity, Matrix3d, string, string> visit,
            Action<BlockReference, Matrix3d> reference = null)
        {
            // The current space is model space or the active layout, whichever is current.
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            Walk(tr, space, Matrix3d.Identity, 0, null, string.Empty, stats, visit, reference);
        }

        private static void Walk(Transaction tr, BlockTableRecord space, Matrix3d m, int depth, string parentLayer, string blockName,
            ShapeStats stats, Action<Entity, Matrix3d, string, string> visit, Action<BlockReference, Matrix3d> reference)
        {
            foreach (ObjectId id in space)
            {
                try
                {
                    // This is checked before blocks too, so a block on a frozen layer hides
                    // everything in it.
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e) || !e.Visible || Hidden(tr, e)) continue;
                    string layer = WallLayers.Effective(e.Layer, parentLayer);
                    if (e is BlockReference block)
                    {
                        // Layout blocks and unresolved xrefs are not walked.
                        if (!(tr.GetObject(block.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord def) || def.IsLayout) continue;
                        if ((def.IsFromExternalReference && !def.IsResolved) || depth >= MaxDepth) continue;
                        // The reference callback runs before the block's contents.
                        reference?.Invoke(block, m);
                        // The parent transform goes outside the block's own, so points map out
                        // through every level of nesting.
                        Walk(tr, def, m * block.BlockTransform, depth + 1, layer, def.Name, stats, visit, reference);
                        continue;
                    }
                    visit(e, m, layer, blockName);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // An object that fails is counted and skipped, and the walk goes on.
                    stats.Failures++;
                }
            }
        }

        // The straight pieces of a line, an arc, a circle or a polyline (curves as chords), transformed;
        // anything else is broken down and its pieces read.
        private static List<(Vec, Vec)> Pieces(Entity e, Matrix3d m, ShapeStats stats = null)
        {
            List<(Vec, Vec)> pieces = new List<(Vec, Vec)>();
            void Run(IEnumerable<Vec> points)
            {
                List<Vec> at = points.Select(p => V(new Point3d(p.X, p.Y, 0d).TransformBy(m))).ToList();
                for (int i = 0; i + 1 < at.Count; i++) pieces.Add((at[i], at[i + 1]));
            }
            switch (e)
            {
                case Line line:
                    Run(new[] { V(line.StartPoint), V(line.EndPoint) });
                    break;
                case Arc arc:
                    // An arc's bulge is tan(angle/4), e.g. about 0.414 for 90 degrees. A downward
                    // normal draws the arc mirrored in plan, so the sign flips.
                    Run(new[] { V(arc.StartPoint) }.Concat(ArcPoints(V(arc.StartPoint), V(arc.EndPoint), Math.Tan(arc.TotalAngle / 4d) * (arc.Normal.Z < 0 ? -1 : 1), ArcPieces)).Concat(new[] { V(arc.EndPoint) }));
                    break;
                case Circle circle:
                    // 33 points from 0 to a full turn: the last repeats the first, closing the
                    // ring with 32 chords.
                    Run(Enumerable.Range(0, 4 * ArcPieces + 1).Select(i => new Vec(circle.Center.X + circle.Radius * Math.Cos(i * Math.PI / (2 * ArcPieces)), circle.Center.Y + circle.Radius * Math.Sin(i * Math.PI / (2 * ArcPieces)))));
                    break;
                case Polyline polyline:
                    int n = polyline.NumberOfVertices, segments = polyline.Closed ? n : n - 1;
                    for (int i = 0; i < segments; i++)
                    {
                        Vec a = V(polyline.GetPoint3dAt(i)), b = V(polyline.GetPoint3dAt((i + 1) % n));
                        // Polyline bulges follow the polyline's normal, so a downward normal flips
                        // them for the plan.
                        double bulge = polyline.GetBulgeAt(i) * (polyline.Normal.Z < 0 ? -1 : 1);
                        Run(new[] { a }.Concat(Math.Abs(bulge) > 1e-9 ? ArcPoints(a, b, bulge, ArcPieces) : Enumerable.Empty<Vec>()).Concat(new[] { b }));
                    }
                    break;
                case DBText _:
                case MText _:
                case Dimension _:
                case Hatch _:
                    // These give no pieces and are never broken down.
                    break;
                default:
                    // Without stats nothing is broken down. The pieces of a broken object are read
                    // without stats, so breaking goes only one level deep.
                    if (stats != null)
                        foreach (Entity piece in Broken(e, stats)) pieces.AddRange(Pieces(piece, m));
                    break;
            }
            return pieces;
        }

        // The object exploded in memory: its pieces, counted by class; nothing when it will not explode.
        private static List<Entity> Broken(Entity e, ShapeStats stats)
        {
            List<Entity> pieces = new List<Entity>();
            DBObjectCollection products = new DBObjectCollection();
            try
            {
                e.Explode(products);
                pieces.AddRange(products.OfType<Entity>());
                // Counted only when the explode succeeded.
                stats.Broke(ClassName(e));
            }
            catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception || ex is InvalidOperationException || ex is NotSupportedException || ex is NotImplementedException)
            {
                stats.Failures++;
            }
            return pieces;
        }

        private static string ClassName(Entity e)
        {
            try { return e.GetRXClass().Name; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return string.Empty; }
        }

        /// <summary>
        /// DOOR anywhere in the base name, in any case, e.g. A-DOOR-FRAM.
        /// </summary>
        private static bool IsDoor(string name) => WallLayers.BaseName(name).IndexOf("DOOR", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// An object with no layer id is treated as shown.
        /// </summary>
        private static bool Hidden(Transaction tr, Entity e) =>
            !e.LayerId.IsNull && tr.GetObject(e.LayerId, OpenMode.ForRead) is LayerTableRecord layer && (layer.IsOff || layer.IsFrozen);

        /// <summary>
        /// The edges of the window count as inside.
        /// </summary>
        private static bool Inside(Vec p, Vec min, Vec max) => p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y;

        /// <summary>
        /// A bounding-box overlap, not a true crossing: a slanted piece passing just outside a
        /// corner still touches.
        /// </summary>
        private static bool Touches(Vec a, Vec b, Vec min, Vec max) =>
            Math.Max(a.X, b.X) >= min.X && Math.Min(a.X, b.X) <= max.X && Math.Max(a.Y, b.Y) >= min.Y && Math.Min(a.Y, b.Y) <= max.Y;
    }

    /// <summary>What one read of the plan met: the objects broken down, by class, and those that could not be read.</summary>
    internal sealed class ShapeStats
    {
        /// <summary>
        /// Ordinal sorting gives the summary a fixed order from run to run.
        /// </summary>
        private readonly SortedDictionary<string, int> _broken = new SortedDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Objects that could not be read or broken down.</summary>
        public int Failures { get; set; }

        public void Broke(string className) => _broken[className] = _broken.TryGetValue(className, out int n) ? n + 1 : 1;

        /// <summary>"3 AecDbWall, 1 AecDbDoor", or "nothing".</summary>
        public string BrokenSummary() =>
            _broken.Count == 0 ? "nothing" : string.Join(", ", _broken.Select(kv => kv.Value + " " + kv.Key));

        /// <summary>One log line for a read: what it was for, the pieces found and whether a room closed.</summary>
        public string Line(string what, int walls, int doors, bool found, string extra) =>
            "Area and Exterior Exposure " + what + ": " + walls + " wall pieces, " + doors + " door pieces, broken down "
            + BrokenSummary() + ", " + Failures + " failed; " + (found ? "a room closed" : "no closed room")
            + (string.IsNullOrEmpty(extra) ? string.Empty : "; " + extra);
    }
}
