// Stand-in for Autodesk Revit's RevitAPI: Autodesk.Revit.DB points, curves, boxes and geometry as plain values.
using System.Collections;

namespace Autodesk.Revit.DB;

public class XYZ(double x, double y, double z)
{
    public XYZ() : this(0, 0, 0) { }
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
    public static XYZ Zero { get; } = new();
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);
    public double DistanceTo(XYZ other) => (this - other).GetLength();
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public XYZ Add(XYZ other) => this + other;
    public XYZ Subtract(XYZ other) => this - other;
    public XYZ Multiply(double k) => this * k;
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
}

public class UV(double u, double v)
{
    public UV() : this(0, 0) { }
    public double U { get; } = u;
    public double V { get; } = v;
}

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
}

public class BoundingBoxUV(double minU, double minV, double maxU, double maxV)
{
    public UV Min { get; set; } = new(minU, minV);
    public UV Max { get; set; } = new(maxU, maxV);
}

public class Outline(XYZ min, XYZ max)
{
    public XYZ MinimumPoint { get; set; } = min;
    public XYZ MaximumPoint { get; set; } = max;
    public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
}

public class Transform
{
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public static Transform Identity => new();
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public Transform Multiply(Transform right) =>
        new() { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };
    public Transform Inverse
    {
        get
        {
            // Rows of the inverse of an orthonormal basis are its columns.
            XYZ x = BasisX, y = BasisY, z = BasisZ;
            var inverse = new Transform { BasisX = new(x.X, y.X, z.X), BasisY = new(x.Y, y.Y, z.Y), BasisZ = new(x.Z, y.Z, z.Z) };
            inverse.Origin = inverse.OfVector(Origin) * -1;
            return inverse;
        }
    }
}

public abstract class GeometryObject;

public abstract class Curve : GeometryObject
{
    public abstract XYZ GetEndPoint(int index);
    public Reference? Reference { get; internal set; }
    public double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
}

public class Line : Curve
{
    private readonly XYZ _start, _end;
    private Line(XYZ start, XYZ end) { _start = start; _end = end; }
    /// <summary>
    /// Accepts equal or very close endpoints. Revit throws when the curve would be too short. For
    /// equal endpoints Length is 0, so Direction divides by zero and gives non-finite components.
    /// </summary>
    public static Line CreateBound(XYZ start, XYZ end) => new(start, end);
    public bool IsBound => true;
    public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
    public XYZ Direction => (_end - _start) * (1 / Length);
}

public class CurveArray : IEnumerable<Curve>
{
    private readonly List<Curve> _curves = [];
    public void Append(Curve curve) => _curves.Add(curve);
    public int Size => _curves.Count;
    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Plane : GeometryObject
{
    public XYZ Normal { get; private init; } = XYZ.BasisZ;
    public XYZ Origin { get; private init; } = XYZ.Zero;
    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new() { Normal = normal, Origin = origin };
}

public class SketchPlane : Element
{
    public Plane Plane { get; private set; } = null!;
    public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane { Plane = plane });
}

public class CurveLoop : List<Curve>;

public class PolyLine(IList<XYZ> coordinates) : GeometryObject
{
    public IList<XYZ> GetCoordinates() => coordinates;
}

public class GeometryElement : List<GeometryObject>;

public class GeometryInstance(GeometryElement geometry) : GeometryObject
{
    public GeometryElement GetInstanceGeometry() => geometry;
}

public class Edge(Curve curve) : GeometryObject
{
    public Curve AsCurve() => curve;
}

public class Solid : GeometryObject
{
    public List<Edge> Edges { get; } = [];
    public double SurfaceArea { get; set; }
    public double Volume { get; set; }
}

public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

public class Options
{
    public View? View { get; set; }
    public ViewDetailLevel DetailLevel { get; set; }
    public bool ComputeReferences { get; set; }
}

public class Reference(Element element)
{
    public ElementId ElementId { get; } = element.Id;
}

public class ReferenceArray : List<Reference>
{
    public void Append(Reference reference) => Add(reference);
}
