using System;
using System.Globalization;

namespace RevitTools.Core.Layout
{
    /// <summary>
    /// A point or vector in sheet space, in feet. Used wherever the layout engine reasons
    /// about coordinates, so it can do so without a reference to the Revit API.
    /// </summary>
    public readonly struct Vec2 : IEquatable<Vec2>
    {
        /// <summary>
        /// Components are stored as given; the struct does no unit conversion and no rounding.
        /// </summary>
        public Vec2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public static Vec2 Zero => new Vec2(0, 0);

        /// <summary>Euclidean length.</summary>
        public double Length => Math.Sqrt(X * X + Y * Y);

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        /// <summary>
        /// Only `vector * scalar` is defined, so `2 * v` does not compile; write `v * 2`.
        /// </summary>
        public static Vec2 operator *(Vec2 a, double s) => new Vec2(a.X * s, a.Y * s);

        public double DistanceTo(Vec2 other) => (other - this).Length;

        /// <summary>
        /// Exact bitwise-value comparison with no tolerance, so two points that differ only by
        /// rounding are unequal; Exact() round-trips precisely so reloaded points still compare
        /// equal.
        /// </summary>
        public bool Equals(Vec2 other) => X.Equals(other.X) && Y.Equals(other.Y);
        public override bool Equals(object obj) => obj is Vec2 v && Equals(v);
        /// <summary>
        /// `*` binds before `^`, so this is (hash(X) * 397) ^ hash(Y); unchecked lets the multiply
        /// wrap instead of throwing.
        /// </summary>
        public override int GetHashCode() => unchecked(X.GetHashCode() * 397 ^ Y.GetHashCode());

        /// <summary>
        /// The point in the exact round-trip form a saved plan stores: full double precision,
        /// no rounding, so a plan compares equal after a reload.
        /// </summary>
        public string Exact() => LayoutUnits.Exact(X) + "," + LayoutUnits.Exact(Y);

        /// <summary>A diagnostic form in inches; not used for persistence.</summary>
        public override string ToString() => "(" + LayoutUnits.Inches(X) + ", " + LayoutUnits.Inches(Y) + ")";
    }

    /// <summary>
    /// An affine transform between two coordinate frames in sheet space: a 2x2 linear part
    /// and a translation. A transform with a negative determinant carries its own
    /// reflection, so no separate mirror flag is kept.
    /// </summary>
    public readonly struct Affine2
    {
        /// <summary>
        /// Maps (x, y) to (M11*x + M12*y + Tx, M21*x + M22*y + Ty): the first row gives the output
        /// X.
        /// </summary>
        public Affine2(double m11, double m12, double m21, double m22, double tx, double ty)
        {
            M11 = m11;
            M12 = m12;
            M21 = m21;
            M22 = m22;
            Tx = tx;
            Ty = ty;
        }

        public double M11 { get; }
        public double M12 { get; }
        public double M21 { get; }
        public double M22 { get; }
        public double Tx { get; }
        public double Ty { get; }

        public static Affine2 Identity => new Affine2(1, 0, 0, 1, 0, 0);

        public static Affine2 Translation(Vec2 d) => new Affine2(1, 0, 0, 1, d.X, d.Y);

        /// <summary>
        /// Scales about the origin only; to scale about another point, compose with translations
        /// through Then.
        /// </summary>
        public static Affine2 Scaling(double s) => new Affine2(s, 0, 0, s, 0, 0);

        /// <summary>Counter-clockwise about the origin.</summary>
        public static Affine2 Rotation(double degrees)
        {
            // Cos and Sin of exact right angles are not exact: Rotation(90) gives M11 of about
            // 6.1e-17, not 0, so compare results with SameLinearPart rather than Equals.
            double radians = degrees * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            // Column one is the image of (1, 0), namely (cos, sin), which turns counter-clockwise
            // with y up; RotationDegrees reads this column back.
            return new Affine2(cos, -sin, sin, cos, 0, 0);
        }

        public Vec2 OfPoint(Vec2 p) =>
            new Vec2(M11 * p.X + M12 * p.Y + Tx, M21 * p.X + M22 * p.Y + Ty);

        /// <summary>
        /// Directions and offsets skip the translation, so moving a frame never changes a vector's
        /// length or direction.
        /// </summary>
        public Vec2 OfVector(Vec2 v) =>
            new Vec2(M11 * v.X + M12 * v.Y, M21 * v.X + M22 * v.Y);

        /// <summary>Apply this transform first, then <paramref name="next"/>.</summary>
        public Affine2 Then(Affine2 next) => new Affine2(
            next.M11 * M11 + next.M12 * M21,
            next.M11 * M12 + next.M12 * M22,
            next.M21 * M11 + next.M22 * M21,
            next.M21 * M12 + next.M22 * M22,
            next.M11 * Tx + next.M12 * Ty + next.Tx,
            next.M21 * Tx + next.M22 * Ty + next.Ty);

        /// <summary>The same transform followed by a move of <paramref name="d"/>.</summary>
        public Affine2 Moved(Vec2 d) => new Affine2(M11, M12, M21, M22, Tx + d.X, Ty + d.Y);

        /// <summary>The determinant of the linear part: 1 for a move, >1 outward, &lt;1 inward,
        /// negative for a mirrored box.</summary>
        public double Determinant => M11 * M22 - M12 * M21;

        /// <summary>sqrt(|Det|): the uniform scale a similarity has. Meaningless for a shear.</summary>
        public double Scale => Math.Sqrt(Math.Abs(Determinant));

        /// <summary>The rotation of a rigid transform, or a similarity: the atan2 of the first
        /// column.</summary>
        public double RotationDegrees => Math.Atan2(M21, M11) * 180.0 / Math.PI;

        /// <summary>Whether the transform can be inverted at all: a determinant that is not
        /// practically zero.</summary>
        public bool IsInvertible => Math.Abs(Determinant) > 1e-15;

        /// <summary>The inverse map, by Cramer's rule on the 2x2 block. Throws when the
        /// transform cannot be inverted.</summary>
        public Affine2 Inverse()
        {
            double det = Determinant;
            // Same absolute threshold as IsInvertible; keep the two in step. In linear terms a
            // uniform scale below about 3.2e-8 (sqrt of 1e-15) counts as singular.
            if (Math.Abs(det) <= 1e-15)
            {
                throw new InvalidOperationException("The transform cannot be inverted.");
            }

            // The 2x2 inverse [d -b; -c a] / det. For Scaling(2) every diagonal entry becomes 0.5.
            double m11 = M22 / det;
            double m12 = -M12 / det;
            double m21 = -M21 / det;
            double m22 = M11 / det;
            // The inverse translation is the old one run through the inverted block and negated.
            // For Translation(3, 4) this gives (-3, -4).
            return new Affine2(
                m11,
                m12,
                m21,
                m22,
                -(m11 * Tx + m12 * Ty),
                -(m21 * Tx + m22 * Ty));
        }

        /// <summary>Whether the linear part (rotation, scale and reflection) matches within a
        /// tolerance relative to the larger of the two scales.</summary>
        public bool SameLinearPart(Affine2 other, double relativeTolerance = 1e-6)
        {
            // The bound scales with the larger transform, so with Scale 2 and the default
            // tolerance each entry may differ by up to 2e-6. Translation is never compared.
            double reach = Math.Max(Scale, other.Scale);
            // Two singular transforms never match, because no relative bound can be formed from a
            // zero scale.
            if (reach <= 0)
            {
                return false;
            }

            double bound = reach * relativeTolerance;
            return Math.Abs(M11 - other.M11) <= bound
                && Math.Abs(M12 - other.M12) <= bound
                && Math.Abs(M21 - other.M21) <= bound
                && Math.Abs(M22 - other.M22) <= bound;
        }
    }

    /// <summary>An axis-aligned box in sheet space, in feet. Always constructed
    /// min-before-max, so every accessor may assume the ordering.</summary>
    public readonly struct Box2
    {
        /// <summary>
        /// Corners may come in either order; new Box2(5, 0, 1, 3) gives MinX 1 and MaxX 5.
        /// default(Box2) is a zero-size box at the origin, not an empty box.
        /// </summary>
        public Box2(double x1, double y1, double x2, double y2)
        {
            MinX = Math.Min(x1, x2);
            MinY = Math.Min(y1, y2);
            MaxX = Math.Max(x1, x2);
            MaxY = Math.Max(y1, y2);
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;
        public Vec2 Center => new Vec2((MinX + MaxX) / 2.0, (MinY + MaxY) / 2.0);

        public Vec2 Anchor(BoxAnchor anchor)
        {
            switch (anchor)
            {
                // Y points up, so Top means MaxY.
                case BoxAnchor.TopLeft: return new Vec2(MinX, MaxY);
                case BoxAnchor.TopRight: return new Vec2(MaxX, MaxY);
                case BoxAnchor.BottomLeft: return new Vec2(MinX, MinY);
                case BoxAnchor.BottomRight: return new Vec2(MaxX, MinY);
                // Center, and any enum value not listed here, including an undefined cast number,
                // falls back to the center.
                default: return Center;
            }
        }

        public Box2 Moved(Vec2 d) => new Box2(MinX + d.X, MinY + d.Y, MaxX + d.X, MaxY + d.Y);

        /// <summary>
        /// No box is neutral for Union; starting from default(Box2) pulls the origin into the
        /// result.
        /// </summary>
        public Box2 Union(Box2 other) => new Box2(
            Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
            Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));

        /// <summary>The intersection, or null when the boxes share no area - touching edges
        /// count as no overlap because the caller asks about open overlap, not contact.</summary>
        public Box2? Overlap(Box2 other, double tolerance = LayoutUnits.Tolerance)
        {
            double minX = Math.Max(MinX, other.MinX);
            double minY = Math.Max(MinY, other.MinY);
            double maxX = Math.Min(MaxX, other.MaxX);
            double maxY = Math.Min(MaxY, other.MaxY);
            // A shared strip no wider than the tolerance counts as no overlap, so touching edges,
            // which give a width of 0, return null.
            if (maxX - minX <= tolerance || maxY - minY <= tolerance)
            {
                return null;
            }
            return new Box2(minX, minY, maxX, maxY);
        }

        /// <summary>True when <paramref name="inner"/> lies within this box, edges included.</summary>
        public bool Contains(Box2 inner, double tolerance = LayoutUnits.Tolerance) =>
            inner.MinX >= MinX - tolerance && inner.MinY >= MinY - tolerance
            && inner.MaxX <= MaxX + tolerance && inner.MaxY <= MaxY + tolerance;

        /// <summary>The axis-aligned bounds of the transformed corners.</summary>
        public Box2 Through(Affine2 t)
        {
            // All four corners are needed, because a rotation or mirror can send any corner to an
            // extreme. A 1 x 1 box turned 45 degrees comes back about 1.414 wide.
            Vec2 a = t.OfPoint(new Vec2(MinX, MinY));
            Vec2 b = t.OfPoint(new Vec2(MaxX, MinY));
            Vec2 c = t.OfPoint(new Vec2(MinX, MaxY));
            Vec2 d = t.OfPoint(new Vec2(MaxX, MaxY));
            return new Box2(
                Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)),
                Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)),
                Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)),
                Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)));
        }

        /// <summary>
        /// Field order is MinX, MinY, MaxX, MaxY; readers of the stored text depend on it.
        /// </summary>
        public string Exact() => LayoutUnits.Exact(MinX) + "," + LayoutUnits.Exact(MinY) + "," +
            LayoutUnits.Exact(MaxX) + "," + LayoutUnits.Exact(MaxY);

        public string SizeText() =>
            LayoutUnits.Inches(Width) + " x " + LayoutUnits.Inches(Height) + " in";
    }

    /// <summary>A line segment in sheet space, in feet.</summary>
    public readonly struct Segment2
    {
        public Segment2(Vec2 a, Vec2 b)
        {
            A = a;
            B = b;
        }

        public Segment2(double x1, double y1, double x2, double y2)
            : this(new Vec2(x1, y1), new Vec2(x2, y2))
        {
        }

        public Vec2 A { get; }
        public Vec2 B { get; }

        public double Length => Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));

        public Segment2 Moved(Vec2 d) => new Segment2(A + d, B + d);

        /// <summary>
        /// The Box2 constructor reorders the ends, so a segment drawn right to left still gives
        /// ordered bounds.
        /// </summary>
        public Box2 Bounds => new Box2(A.X, A.Y, B.X, B.Y);

        /// <summary>True when a part of the segment longer than <paramref name="tolerance"/>
        /// lies inside <paramref name="box"/> shrunk by <paramref name="inset"/> on every
        /// side. Edges merely touching are not a crossing. Liang-Barsky clipping against
        /// the inset window.</summary>
        public bool CrossesInside(Box2 box, double inset, double tolerance = LayoutUnits.Tolerance)
        {
            double x1 = box.MinX + inset;
            double y1 = box.MinY + inset;
            double x2 = box.MaxX - inset;
            double y2 = box.MaxY - inset;
            // An inset of half the width or height or more leaves no window; a 1 ft wide box with
            // a 0.5 ft inset never reports a crossing.
            if (x2 <= x1 || y2 <= y1)
            {
                return false;
            }

            double dx = B.X - A.X;
            double dy = B.Y - A.Y;
            // Points are A + t*(B - A); t0 and t1 narrow the part of [0, 1] that stays inside the
            // window.
            double t0 = 0.0, t1 = 1.0;
            // The local function captures t0 and t1, so each call narrows the same interval. p is
            // the direction component toward a boundary and q is the distance to it; p < 0 enters
            // the window and p > 0 leaves it.
            bool Clip(double p, double q)
            {
                // The segment runs parallel to this boundary: it survives only if it is on the
                // inside (q >= 0). 1e-12 is an absolute limit in feet.
                if (Math.Abs(p) < 1e-12)
                {
                    return q >= 0.0;
                }
                double t = q / p;
                if (p < 0.0)
                {
                    if (t > t1) { return false; }
                    if (t > t0) { t0 = t; }
                }
                else
                {
                    if (t < t0) { return false; }
                    if (t < t1) { t1 = t; }
                }
                return true;
            }

            // Left, right, bottom and top edges in turn; the first edge that rejects stops the
            // rest.
            if (!Clip(-dx, A.X - x1) || !Clip(dx, x2 - A.X) || !Clip(-dy, A.Y - y1) || !Clip(dy, y2 - A.Y))
            {
                return false;
            }
            // This is the inside length in feet. A 2 ft segment clipped to t from 0.25 to 0.75 has
            // 1 ft inside. A zero-length segment gives 0, so it never crosses.
            return (t1 - t0) * Length > tolerance;
        }

        public string Exact() => LayoutUnits.Exact(A.X) + "," + LayoutUnits.Exact(A.Y) + "," +
            LayoutUnits.Exact(B.X) + "," + LayoutUnits.Exact(B.Y);
    }

    /// <summary>Sheet coordinates are Revit internal units: feet. The plan stores feet to
    /// round-trip exactly; inches are what the user reads and types.</summary>
    public static class LayoutUnits
    {
        /// <summary>A thousandth of an inch, in feet: the default tolerance wherever two
        /// boxes' extents are compared.</summary>
        public const double Tolerance = 8.333333333333333e-05;

        public static string Inches(double feet)
        {
            // Diagnostic text rounded to three decimals of an inch: 2 ft gives "24.000". It is
            // never parsed back.
            return (feet * 12.0).ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>Inches without the padding, for messages: "24" rather than "24.000".</summary>
        public static string InchesShort(double feet) =>
            (feet * 12.0).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// The exact round-trip form for stored plan geometry: plain decimal feet in the
        /// "R" format with the invariant culture.
        /// </summary>
        public static string Exact(double feet) =>
            feet.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses an exact stored number - the inverse of <see cref="Exact"/>. Invariant
        /// culture and Float on purpose: the stored text is never a user's inches, and a
        /// comma-decimal locale must not misread "3.81". Fails on anything but a finite
        /// double.
        /// </summary>
        public static bool TryExact(string text, out double feet)
        {
            // Null reads as empty and fails. Float is needed because the "R" format can emit
            // exponents such as "8.333333333333333E-05".
            return double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out feet)
                && !double.IsNaN(feet) && !double.IsInfinity(feet);
        }

        /// <summary>
        /// Parses inches as the user reads and types them. Accepts decimals ("24.5"), a
        /// leading minus, a trailing quote or "in", a fraction ("1/2") and a whole inch
        /// with a fraction ("2 1/2"). Invariant culture is tried after the given one so a
        /// comma-decimal locale still accepts "." pasted text.
        /// </summary>
        public static bool TryInches(string text, CultureInfo culture, out double feet)
        {
            // feet is 0 on every failing path.
            feet = 0.0;
            // The quote is removed before "in", so both `24"` and `24 in` read as 24.
            string value = (text ?? string.Empty).Trim().TrimEnd('"').Trim();
            if (value.EndsWith("in", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(0, value.Length - 2).Trim();
            }

            if (value.Length == 0)
            {
                return false;
            }

            // One leading minus applies to the whole value: "-2 1/2" gives -2.5 inches.
            bool negative = value.StartsWith("-", StringComparison.Ordinal);
            if (negative)
            {
                value = value.Substring(1).Trim();
            }

            double inches;
            // Only spaces separate the whole part from the fraction; a tab does not.
            string[] pieces = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double fraction, whole;
            // The whole part takes Integer style, so "2.5 1/2" fails this branch and, with two
            // pieces, the whole parse.
            if (pieces.Length == 2
                && TryFraction(pieces[1], out fraction)
                && double.TryParse(pieces[0], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out whole))
            {
                inches = whole + fraction;
            }
            else if (pieces.Length == 1 && TryFraction(pieces[0], out fraction))
            {
                inches = fraction;
            }
            else if (pieces.Length == 1
                && (double.TryParse(pieces[0], NumberStyles.Float, culture, out inches)
                    || double.TryParse(pieces[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out inches)))
            {
            }
            else
            {
                return false;
            }

            // Float parsing accepts the NaN and infinity symbols, so they are refused here.
            if (double.IsNaN(inches) || double.IsInfinity(inches))
            {
                return false;
            }
            // "2 1/2" gives 2.5 inches, which is 0.2083 ft.
            feet = (negative ? -inches : inches) / 12.0;
            return true;
        }

        /// <summary>A common-fraction piece - "1/2", "3/16" - of a whole inch. Integer
        /// digits only, a non-zero denominator, and nothing else: "1/0" is not half an
        /// inch, it is an error.</summary>
        private static bool TryFraction(string s, out double value)
        {
            value = 0.0;
            int slash = s.IndexOf('/');
            // -1 means no slash and 0 means no numerator; both are refused.
            if (slash <= 0)
            {
                return false;
            }

            int numerator, denominator;
            // NumberStyles.None allows no sign, space or decimal point, so "1.5/2" fails, and
            // "1/2/3" fails on its denominator. Improper fractions such as "3/2" (1.5) are
            // accepted.
            if (!int.TryParse(s.Substring(0, slash), NumberStyles.None,
                    CultureInfo.InvariantCulture, out numerator)
                || !int.TryParse(s.Substring(slash + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out denominator)
                || denominator == 0)
            {
                return false;
            }

            // The cast comes before the division; integer division would turn "1/2" into 0.
            value = (double)numerator / denominator;
            return true;
        }
    }
}
