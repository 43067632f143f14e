// Stand-in for AutoCAD's AcDbMgd: the Autodesk.AutoCAD.Geometry points, vectors and matrices, with their real arithmetic.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1, out var r) ? new Point3d(r[0], r[1], r[2]) : this;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    [Serializable]
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d GetNormal() => this / Length;
        public Vector3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 0, out var r) ? new Vector3d(r[0], r[1], r[2]) : this;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public static Vector3d operator -(Vector3d a) => a.Negate();
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    }

    [Serializable]
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    [Serializable]
    public struct Scale3d
    {
        public Scale3d(double s) : this(s, s, s) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    // A 4x4 transform, row-major, acting on column vectors as AutoCAD's does.
    [Serializable]
    public struct Matrix3d
    {
        private readonly double[] _m;
        private Matrix3d(double[] m) { _m = m; }
        private double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public static Matrix3d Identity => new Matrix3d(null);

        public static Matrix3d Displacement(Vector3d v)
            => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1
            });
            Vector3d p = center.GetAsVector();
            return Displacement(p) * r * Displacement(p.Negate());
        }

        // World to the plane through the origin with this normal, its axes by AutoCAD's arbitrary axis rule.
        public static Matrix3d WorldToPlane(Vector3d normal)
        {
            Vector3d z = normal.GetNormal();
            Vector3d x = Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64
                ? new Vector3d(0, 1, 0).CrossProduct(z).GetNormal()
                : Vector3d.ZAxis.CrossProduct(z).GetNormal();
            Vector3d y = z.CrossProduct(x);
            return new Matrix3d(new double[] { x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1 });
        }

        internal static Matrix3d Scaling(double x, double y, double z)
            => new Matrix3d(new double[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });

        public Matrix3d Inverse()
        {
            double[] a = (double[])M.Clone(), inv = Identity.M;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (a[p * 4 + c] == 0) throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "the matrix is singular");
                for (int k = 0; k < 4; k++)
                {
                    (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                    (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]);
                }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r * 4 + c];
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.M, y = b.M, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        internal bool Apply(double x, double y, double z, double w, out double[] r)
        {
            double[] m = M;
            r = new double[3];
            for (int i = 0; i < 3; i++) r[i] = m[i * 4] * x + m[i * 4 + 1] * y + m[i * 4 + 2] * z + m[i * 4 + 3] * w;
            return true;
        }
    }

    [Serializable] public class Point2dCollection : List<Point2d> { public Point2dCollection() { } public Point2dCollection(Point2d[] points) : base(points) { } }
    [Serializable] public class Point3dCollection : List<Point3d> { }
    [Serializable] public class DoubleCollection : List<double> { public DoubleCollection() { } public DoubleCollection(double[] values) : base(values) { } }
    [Serializable] public class IntegerCollection : List<int> { }
}
