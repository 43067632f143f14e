// Stand-in for AutoCAD's AcDbMgd: the entities (lines, arcs, polylines, texts, blocks, leaders …) with their geometry as plain data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight { ByLayer = -1, LineWeight070 = 70 }
    public enum AttachmentPoint { TopLeft = 1, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7 }
    public enum TextHorizontalMode { TextLeft = 0 }
    public enum TextVerticalMode { TextBase = 0 }
    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2 }
    public enum MoveType { MoveContentAndDoglegPoints = 2 }
    public enum HatchPatternType { PreDefined = 1 }
    public enum HatchLoopTypes { Polyline = 2 }
    public enum SegmentType { Line = 0, Arc = 1, Empty = 4 }

    [Serializable]
    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public ObjectId LayerId { get => Record(Db?.LayerTableId, Layer); set => Layer = ((SymbolTableRecord)value.Obj).Name; }
        public ObjectId LinetypeId { get => Record(Db?.LinetypeTableId, Linetype); set => Linetype = ((SymbolTableRecord)value.Obj).Name; }
        public double LinetypeScale { get; set; } = 1;
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public string Linetype { get; set; } = "ByLayer";
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; }
        public bool Visible { get; set; } = true;

        private static ObjectId Record(ObjectId? table, string name)
            => table is ObjectId t && !t.IsNull && ((SymbolTable)t.Obj).Has(name) ? ((SymbolTable)t.Obj)[name] : ObjectId.Null;

        // The drawing's current layer (and, for text, its current style).
        public void SetDatabaseDefaults(Database db)
        {
            if (!db.Clayer.IsNull) Layer = ((SymbolTableRecord)db.Clayer.Obj).Name;
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            Linetype = "ByLayer";
            if (this is DBText text) text.TextStyleId = db.Textstyle;
            if (this is MText mtext) mtext.TextStyleId = db.Textstyle;
        }

        /// <summary>
        /// Does nothing here; in AutoCAD it flags the entity's graphics for regeneration.
        /// </summary>
        public void RecordGraphicsModified(bool setModified) { }

        // The box around the points the entity is drawn through; none gives eInvalidExtents as AutoCAD does.
        public Extents3d GeometricExtents => Extents3d.Of(Points());
        /// <summary>
        /// Table, Dimension and MLeader don't override this and yield no points, so their
        /// GeometricExtents throws eInvalidExtents, where AutoCAD gives their extents.
        /// </summary>
        internal virtual IEnumerable<Point3d> Points() => Enumerable.Empty<Point3d>();

        public void TransformBy(Matrix3d transform)
        {
            Db?.TransactionManager.Top?.Keep(this);
            Transform(transform);
        }

        /// <summary>
        /// Types without an override (Xline, Ray, Table, Dimension, MLeader, Hatch) throw
        /// eNotApplicable from TransformBy and GetTransformedCopy, though AutoCAD transforms them.
        /// </summary>
        internal virtual void Transform(Matrix3d m) => throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " cannot be transformed here");

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = (Entity)Copy();
            copy.Transform(transform);
            return copy;
        }

        public void Explode(DBObjectCollection entitySet)
        {
            foreach (Entity piece in ExplodePieces()) entitySet.Add(piece);
        }

        /// <summary>
        /// Only Polyline and BlockReference override this; every other type throws eNotApplicable,
        /// where AutoCAD explodes a wider set of entity types.
        /// </summary>
        internal virtual IEnumerable<Entity> ExplodePieces() => throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " does not explode");

        internal static double Scale(Matrix3d m) => new Vector3d(1, 0, 0).TransformBy(m).Length;
        internal static double Angle(Matrix3d m, double angle) { var v = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0).TransformBy(m); return Math.Atan2(v.Y, v.X); }
    }

    [Serializable]
    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
        public virtual bool Closed { get; set; }
        public virtual double StartParam => 0;
        public virtual double EndParam => 1;
        public virtual Point3d GetPointAtParameter(double value) => throw new Runtime.Exception(ErrorStatus.NotApplicable);
    }

    [Serializable]
    public sealed class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        internal override IEnumerable<Point3d> Points() => new[] { StartPoint, EndPoint };
        internal override void Transform(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
    }

    [Serializable]
    public sealed class Circle : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override double EndParam => 2 * Math.PI;
        public override Point3d GetPointAtParameter(double value) => Round.At(Center, Radius, value);
        internal override IEnumerable<Point3d> Points() => Round.Points(Center, Radius, 0, 2 * Math.PI);
        internal override void Transform(Matrix3d m) { Radius *= Scale(m); Center = Center.TransformBy(m); }
    }

    // An arc's parameter is its angle, counterclockwise from StartAngle.
    [Serializable]
    public sealed class Arc : Curve
    {
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        /// <summary>
        /// Always the Z axis here; AutoCAD returns the arc's own normal, which can point any way.
        /// </summary>
        public Vector3d Normal => Vector3d.ZAxis;
        public double TotalAngle => EndParam - StartParam;
        public override double StartParam => StartAngle;
        public override double EndParam => EndAngle < StartAngle ? EndAngle + 2 * Math.PI : EndAngle;
        public override Point3d StartPoint { get => Round.At(Center, Radius, StartAngle); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public override Point3d EndPoint { get => Round.At(Center, Radius, EndAngle); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public override Point3d GetPointAtParameter(double value) => Round.At(Center, Radius, value);
        internal override IEnumerable<Point3d> Points() => Round.Points(Center, Radius, StartParam, EndParam);
        internal override void Transform(Matrix3d m)
        {
            StartAngle = Angle(m, StartAngle); EndAngle = Angle(m, EndAngle); Radius *= Scale(m); Center = Center.TransformBy(m);
        }
    }

    internal static class Round
    {
        internal static Point3d At(Point3d c, double r, double angle) => new Point3d(c.X + r * Math.Cos(angle), c.Y + r * Math.Sin(angle), c.Z);

        // The ends and every quadrant point between them.
        internal static IEnumerable<Point3d> Points(Point3d c, double r, double from, double to)
        {
            yield return At(c, r, from);
            for (int q = (int)Math.Ceiling(from / (Math.PI / 2)); q * Math.PI / 2 < to; q++) yield return At(c, r, q * Math.PI / 2);
            yield return At(c, r, to);
        }
    }

    [Serializable]
    public sealed class Polyline : Curve
    {
        private List<(Point2d Point, double Bulge)> _vertices = new List<(Point2d, double)>();
        public int NumberOfVertices => _vertices.Count;
        public double Elevation { get; set; }
        public double ConstantWidth { get; set; }
        public Vector3d Normal => Vector3d.ZAxis;
        public override Point3d StartPoint { get => GetPoint3dAt(0); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public override Point3d EndPoint { get => GetPoint3dAt(_vertices.Count - 1); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        /// <summary>
        /// startWidth and endWidth are dropped, so vertex widths are not kept, unlike AutoCAD.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => _vertices.Insert(index, (pt, bulge));
        public Point3d GetPoint3dAt(int value) => new Point3d(_vertices[value].Point.X, _vertices[value].Point.Y, Elevation);
        public double GetBulgeAt(int index) => _vertices[index].Bulge;
        public override double EndParam => NumberOfVertices - (Closed ? 0 : 1);

        // Parameter i + f is the fraction f along segment i, by its length on a line and its angle on an arc.
        public override Point3d GetPointAtParameter(double value)
        {
            int i = Math.Max(0, Math.Min((int)value, (int)EndParam - 1));
            double f = value - i;
            Entity piece = ExplodePieces().ElementAt(i);
            if (piece is Arc arc) return arc.GetPointAtParameter(_vertices[i].Bulge > 0 ? arc.StartParam + f * arc.TotalAngle : arc.EndParam - f * arc.TotalAngle);
            var line = (Line)piece;
            return line.StartPoint + (line.EndPoint - line.StartPoint) * f;
        }
        public SegmentType GetSegmentType(int index)
            => index >= _vertices.Count - (Closed ? 0 : 1) ? SegmentType.Empty : _vertices[index].Bulge != 0 ? SegmentType.Arc : SegmentType.Line;
        internal override void CopyLists() => _vertices = new List<(Point2d, double)>(_vertices);
        internal override IEnumerable<Point3d> Points() => Enumerable.Range(0, NumberOfVertices).Select(GetPoint3dAt);
        internal override void Transform(Matrix3d m)
        {
            for (int i = 0; i < _vertices.Count; i++)
            {
                Point3d p = GetPoint3dAt(i).TransformBy(m);
                _vertices[i] = (new Point2d(p.X, p.Y), _vertices[i].Bulge);
            }
        }
        internal override IEnumerable<Entity> ExplodePieces()
        {
            for (int i = 0; i + 1 < _vertices.Count || Closed && i < _vertices.Count; i++)
            {
                Point3d a = GetPoint3dAt(i), b = GetPoint3dAt((i + 1) % _vertices.Count);
                double bulge = _vertices[i].Bulge;
                if (bulge == 0) { yield return new Line(a, b) { Layer = Layer }; continue; }
                double dx = b.X - a.X, dy = b.Y - a.Y, k = (1 - bulge * bulge) / (4 * bulge);
                var c = new Point3d((a.X + b.X) / 2 - dy * k, (a.Y + b.Y) / 2 + dx * k, a.Z);
                double radius = c.DistanceTo(a), sa = Math.Atan2(a.Y - c.Y, a.X - c.X), ea = Math.Atan2(b.Y - c.Y, b.X - c.X);
                yield return bulge > 0 ? new Arc(c, radius, sa, ea) { Layer = Layer } : new Arc(c, radius, ea, sa) { Layer = Layer };
            }
        }
    }

    [Serializable]
    public sealed class Xline : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; }
    }

    [Serializable]
    public sealed class Ray : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; }
    }

    [Serializable]
    public sealed class Leader : Curve
    {
        private List<Point3d> _vertices = new List<Point3d>();
        public int NumVertices => _vertices.Count;
        public bool HasArrowHead { get; set; } = true;
        public double Dimscale { get; set; } = 1;
        public double Dimasz { get; set; } = 0.18;
        public Point3d VertexAt(int index) => _vertices[index];
        public bool AppendVertex(Point3d vertex) { _vertices.Add(vertex); return true; }
        internal override void CopyLists() => _vertices = new List<Point3d>(_vertices);
        internal override IEnumerable<Point3d> Points() => _vertices;
        internal override void Transform(Matrix3d m) => _vertices = _vertices.Select(p => p.TransformBy(m)).ToList();
    }

    // Text has no font here: its box is its height tall and a height wide per character, times the width factor.
    [Serializable]
    public class DBText : Entity
    {
        public string TextString { get; set; } = string.Empty;
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 0.2;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        private double Width => TextString.Length * Height * WidthFactor;
        internal override IEnumerable<Point3d> Points() => Box(Position, Rotation, Width, Height);

        // Places Position from AlignmentPoint by the box rule above (left, center, right / base, bottom, middle, top).
        public void AdjustAlignment(Database alignToDatabase)
        {
            int h = (int)HorizontalMode, v = (int)VerticalMode;
            if (h == 0 && v == 0) return;
            double dx = h == 1 || h == 4 ? Width / 2 : h == 2 ? Width : 0, dy = h == 4 || v == 2 ? Height / 2 : v == 3 ? Height : 0;
            Vector3d x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0), y = new Vector3d(-x.Y, x.X, 0);
            Position = AlignmentPoint - x * dx - y * dy;
        }
        internal static Point3d[] Box(Point3d at, double rotation, double width, double height)
        {
            Vector3d x = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0), y = new Vector3d(-x.Y, x.X, 0);
            return new[] { at, at + x * width, at + y * height, at + x * width + y * height };
        }
        internal override void Transform(Matrix3d m)
        {
            Height *= Scale(m); Rotation = Angle(m, Rotation);
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
        }
    }

    [Serializable]
    public sealed class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        public bool IsMTextAttributeDefinition => MTextAttributeDefinition != null;
        public MText MTextAttributeDefinition { get; set; }
    }

    [Serializable]
    public sealed class AttributeReference : DBText
    {
        public string Tag { get; set; } = string.Empty;
        public bool Invisible { get; set; }
        public bool IsMTextAttribute => MTextAttribute != null;
        public MText MTextAttribute { get; set; }
        public void UpdateMTextAttribute() => MTextAttribute.Contents = TextString;

        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            Tag = attributeDefinition.Tag; TextString = attributeDefinition.TextString; Invisible = attributeDefinition.Invisible;
            Layer = attributeDefinition.Layer; TextStyleId = attributeDefinition.TextStyleId; WidthFactor = attributeDefinition.WidthFactor;
            Height = attributeDefinition.Height; Rotation = attributeDefinition.Rotation;
            Position = attributeDefinition.Position; AlignmentPoint = attributeDefinition.AlignmentPoint;
            MTextAttribute = (MText)attributeDefinition.MTextAttributeDefinition?.Copy();
            Transform(blockTransform);
        }
    }

    [Serializable]
    public sealed class MText : Entity
    {
        public string Contents { get; set; } = string.Empty;
        // The contents without their format codes (\P is a new line; {…} and \X…; codes are dropped).
        public string Text => System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(Contents.Replace("\\P", "\n"), @"\\[A-Za-z][^;\\{}]*;", ""), @"[{}]", "");
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 0.2;
        public double Rotation { get; set; }
        public double Width { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
        private string[] Lines => Text.Split('\n');
        public double ActualWidth => Lines.Max(l => l.Length) * TextHeight;
        public double ActualHeight => Lines.Length * TextHeight * 5 / 3;

        // The box by the text rule, hung from Location by its attachment (top left … bottom right).
        public Point3dCollection GetBoundingPoints()
        {
            int a = (int)Attachment - 1;
            double w = Width > 0 ? Width : ActualWidth, h = ActualHeight;
            Point3d[] box = DBText.Box(Location, Rotation, w, h);
            Vector3d shift = (box[0] - box[1]) * (a % 3 / 2.0) + (box[0] - box[2]) * (1 - a / 3 / 2.0);
            var points = new Point3dCollection();
            points.AddRange(new[] { box[2], box[3], box[0], box[1] }.Select(p => p + shift));
            return points;
        }

        internal override IEnumerable<Point3d> Points() => GetBoundingPoints();
        internal override void Transform(Matrix3d m)
        {
            double s = Scale(m);
            TextHeight *= s; Width *= s; Rotation = Angle(m, Rotation); Location = Location.TransformBy(m);
        }
    }

    public sealed class AttributeCollection : IEnumerable
    {
        private readonly List<ObjectId> _ids;
        private readonly BlockReference _owner;
        internal AttributeCollection(List<ObjectId> ids, BlockReference owner) { _ids = ids; _owner = owner; }
        public int Count => _ids.Count(id => !id.IsErased);
        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            ObjectId id = attributeToAdd.Db == null ? _owner.Db.Add(attributeToAdd, _owner.ObjectId) : attributeToAdd.ObjectId;
            _ids.Add(id);
            return id;
        }
        public IEnumerator GetEnumerator() => _ids.Where(id => !id.IsErased).GetEnumerator();
    }

    [Serializable]
    public sealed class BlockReference : Entity
    {
        private List<ObjectId> _attributes = new List<ObjectId>();
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public bool IsDynamicBlock => !DynamicBlockTableRecord.IsNull && DynamicBlockTableRecord != BlockTableRecord;
        public ObjectId DynamicBlockTableRecord { get; set; }
        public string Name => ((BlockTableRecord)BlockTableRecord.Obj).Name;
        public AttributeCollection AttributeCollection => new AttributeCollection(_attributes, this);

        public Matrix3d BlockTransform
        {
            get
            {
                Point3d origin = ((BlockTableRecord)BlockTableRecord.Obj).Origin;
                return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z) * Matrix3d.Displacement(origin.GetAsVector().Negate());
            }
        }

        internal override IEnumerable<Point3d> Points()
        {
            Matrix3d m = BlockTransform;
            var inner = new List<Point3d>();
            foreach (ObjectId id in (BlockTableRecord)BlockTableRecord.Obj)
                try { inner.AddRange(((Entity)id.Obj).GeometricExtents.Corners().Select(p => p.TransformBy(m))); }
                catch (Runtime.Exception) { }
            return inner;
        }

        internal override void Transform(Matrix3d m)
        {
            double s = Scale(m);
            Rotation = Angle(m, Rotation);
            ScaleFactors = new Scale3d(ScaleFactors.X * s, ScaleFactors.Y * s, ScaleFactors.Z * s);
            Position = Position.TransformBy(m);
            foreach (ObjectId id in _attributes) ((Entity)id.Obj).Transform(m);
        }

        internal override IEnumerable<Entity> ExplodePieces()
        {
            Matrix3d m = BlockTransform;
            foreach (ObjectId id in (BlockTableRecord)BlockTableRecord.Obj)
                if (!(id.Obj is AttributeDefinition)) yield return ((Entity)id.Obj).GetTransformedCopy(m);
        }

        internal override void CopyLists() => _attributes = new List<ObjectId>();
    }

    // A table's cells as plain text, row by row.
    [Serializable]
    public sealed class Table : Entity
    {
        private string[][] _cells = new string[0][];
        public void SetSize(int rows, int columns) { _cells = Enumerable.Range(0, rows).Select(r => new string[columns]).ToArray(); }
        public RowCollection Rows => new RowCollection(_cells.Length);
        public ColumnCollection Columns => new ColumnCollection(_cells.Length == 0 ? 0 : _cells[0].Length);
        public CellRange Cells => new CellRange(_cells);
        internal override void CopyLists() => _cells = _cells.Select(r => (string[])r.Clone()).ToArray();
    }

    public sealed class RowCollection { internal RowCollection(int count) { Count = count; } public int Count { get; } }
    public sealed class ColumnCollection { internal ColumnCollection(int count) { Count = count; } public int Count { get; } }

    public sealed class CellRange
    {
        private readonly string[][] _cells;
        internal CellRange(string[][] cells) { _cells = cells; }
        public Cell this[int row, int column] => new Cell(_cells, row, column);
    }

    public sealed class Cell
    {
        private readonly string[][] _cells; private readonly int _row, _column;
        internal Cell(string[][] cells, int row, int column) { _cells = cells; _row = row; _column = column; }
        public string TextString { get => _cells[_row][_column] ?? string.Empty; set => _cells[_row][_column] = value; }
    }

    [Serializable]
    public class Dimension : Entity
    {
        public Point3d TextPosition { get; set; }
        public double Dimtxt { get; set; } = 0.18;
        public double Dimscale { get; set; } = 1;
    }

    [Serializable]
    public sealed class MLeader : Entity
    {
        public ContentType ContentType { get; set; }
        public MText MText { get; set; }
        public ObjectId BlockContentId { get; set; }
        public Point3d BlockPosition { get; set; }
        public List<Point3d[]> LeaderLines { get; private set; } = new List<Point3d[]>();
        private Dictionary<ObjectId, AttributeReference> _attributes = new Dictionary<ObjectId, AttributeReference>();
        public ArrayList GetLeaderIndexes() => new ArrayList(Enumerable.Range(0, LeaderLines.Count).ToList());
        public ArrayList GetLeaderLineIndexes(int leaderIndex) => new ArrayList { leaderIndex };
        public Point3d GetFirstVertex(int leaderLineIndex) => LeaderLines[leaderLineIndex][0];
        public void SetBlockAttribute(ObjectId attdefId, AttributeReference att) => _attributes[attdefId] = att;
        public AttributeReference GetBlockAttribute(ObjectId attdefId) => _attributes.TryGetValue(attdefId, out AttributeReference a) ? a : null;
        internal override void CopyLists() { LeaderLines = new List<Point3d[]>(LeaderLines); _attributes = new Dictionary<ObjectId, AttributeReference>(_attributes); }
        /// <summary>
        /// Moves only the MText; leader lines, the block position and moveType are ignored, while
        /// AutoCAD moves the content along with the dogleg points.
        /// </summary>
        public void MoveMLeader(Vector3d vector, MoveType moveType) { if (MText != null) MText.Location += vector; }
    }

    [Serializable]
    public sealed class Hatch : Entity
    {
        private List<Point2dCollection> _loops = new List<Point2dCollection>();
        public string PatternName { get; private set; } = string.Empty;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        /// <summary>
        /// Empty here, so no pattern lines are computed; AutoCAD builds the hatch's pattern
        /// geometry.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        public HatchPatternType PatternType { get; private set; }
        public void SetHatchPattern(HatchPatternType patternType, string patternName) { PatternType = patternType; PatternName = patternName; }
        /// <summary>
        /// loopType and bulges are ignored, so an arc edge of a loop is kept only as its end
        /// vertices.
        /// </summary>
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges) => _loops.Add(vertices);
        internal override void CopyLists() => _loops = new List<Point2dCollection>(_loops);
        /// <summary>
        /// Points sit at Z 0 rather than at Elevation.
        /// </summary>
        internal override IEnumerable<Point3d> Points() => _loops.SelectMany(l => l).Select(p => new Point3d(p.X, p.Y, 0));
    }

    [Serializable]
    public sealed class Solid : Entity
    {
        private Point3d[] _corners;
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) : this(pointer1, pointer2, pointer3, pointer3) { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { _corners = new[] { pointer1, pointer2, pointer3, pointer4 }; }
        internal override IEnumerable<Point3d> Points() => _corners;
        internal override void Transform(Matrix3d m) => _corners = _corners.Select(p => p.TransformBy(m)).ToArray();
    }

    public sealed class FullSubentityPath
    {
        private readonly ObjectId[] _ids;
        public FullSubentityPath(ObjectId[] objectIds) { _ids = objectIds; }
        public ObjectId[] GetObjectIds() => _ids;
    }
}
