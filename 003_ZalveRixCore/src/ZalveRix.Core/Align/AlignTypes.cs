using System;
using System.Globalization;

namespace ZalveRix.Core.Align
{
    /// <summary>A 2D point or direction in drawing units.</summary>
    public readonly struct Vec : IEquatable<Vec>
    {
        public Vec(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }

        public double Length => Math.Sqrt(X * X + Y * Y);

        /// <summary>Unit vector; the zero vector is returned unchanged.</summary>
        public Vec Unit => Length <= 0 ? this : new Vec(X / Length, Y / Length);

        /// <summary>This vector turned ninety degrees anticlockwise.</summary>
        public Vec Perp => new Vec(-Y, X);

        public double Dot(Vec o) => X * o.X + Y * o.Y;
        /// <summary>
        /// The z part of the 3D cross product. It is positive when o lies anticlockwise of this
        /// vector and zero when the two are parallel, e.g. (1,0) cross (0,1) = 1.
        /// </summary>
        public double Cross(Vec o) => X * o.Y - Y * o.X;

        public static Vec operator +(Vec a, Vec b) => new Vec(a.X + b.X, a.Y + b.Y);
        public static Vec operator -(Vec a, Vec b) => new Vec(a.X - b.X, a.Y - b.Y);
        public static Vec operator *(Vec a, double k) => new Vec(a.X * k, a.Y * k);

        /// <summary>
        /// Exact comparison with no tolerance, so 0.1+0.2 and 0.3 differ. double.Equals also makes
        /// NaN equal NaN.
        /// </summary>
        public bool Equals(Vec other) => X.Equals(other.X) && Y.Equals(other.Y);
        public override bool Equals(object obj) => obj is Vec v && Equals(v);
        /// <summary>
        /// unchecked lets the multiply wrap in a checked context instead of throwing. The 397
        /// factor makes (1,2) and (2,1) usually hash apart.
        /// </summary>
        public override int GetHashCode() => unchecked(X.GetHashCode() * 397 ^ Y.GetHashCode());
        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark, so the comma between X and Y stays
        /// unambiguous. Up to six decimals with trailing zeros dropped, e.g. (1.5, 2) gives
        /// "1.5,2".
        /// </summary>
        public override string ToString() => X.ToString("0.######", CultureInfo.InvariantCulture)
            + "," + Y.ToString("0.######", CultureInfo.InvariantCulture);
    }

    /// <summary>One move's anchor on the object being moved.</summary>
    public sealed class AlignPart
    {
        public AlignPart(string label, AlignPartKind kind, Vec point, Vec? direction)
        {
            Label = label;
            Kind = kind;
            Point = point;
            // A zero direction stays zero, because Unit returns it unchanged.
            Direction = direction?.Unit;
        }

        /// <summary>The plain words for the move button, e.g. "Run 3" or "Wall 12 end 1".</summary>
        public string Label { get; }

        public AlignPartKind Kind { get; }

        /// <summary>The anchor, already carried through any frame between it and the drawing.</summary>
        public Vec Point { get; }

        /// <summary>The direction of the part, carried the same way; null for a point.</summary>
        public Vec? Direction { get; }
    }

    /// <summary>The target the parts are moved onto.</summary>
    public sealed class AlignReference
    {
        /// <summary>
        /// Private, so instances come only from Line and AtPoint.
        /// </summary>
        private AlignReference(Vec point, Vec? direction)
        {
            Point = point;
            Direction = direction?.Unit;
        }

        public Vec Point { get; }
        public Vec? Direction { get; }

        /// <summary>A line: a point on the target and the direction it carries.</summary>
        public static AlignReference Line(Vec point, Vec direction)
        {
            // Unit leaves a zero vector as it is, so without this check a line could carry no
            // direction.
            if (direction.Length <= 0)
                throw new ArgumentException("A reference line needs a direction.", nameof(direction));
            return new AlignReference(point, direction);
        }

        /// <summary>A point: the target position, with no direction of its own.</summary>
        public static AlignReference AtPoint(Vec point) => new AlignReference(point, null);
    }

    /// <summary>The outcome of one alignment, so a caller can say why nothing moved.</summary>
    public sealed class AlignResult
    {
        /// <summary>
        /// Internal, so results are built only inside this assembly.
        /// </summary>
        internal AlignResult(AlignOutcome outcome, Vec move, AlignPart part)
        {
            Outcome = outcome;
            Move = move;
            Part = part;
        }

        public AlignOutcome Outcome { get; }

        /// <summary>How far to move, in the drawing frame, carrying the part onto its target.</summary>
        public Vec Move { get; }

        /// <summary>The part the move moves.</summary>
        public AlignPart Part { get; }
    }
}
