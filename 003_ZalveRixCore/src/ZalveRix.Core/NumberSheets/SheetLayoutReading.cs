using System.Collections.Generic;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// One layout of one drawing, read off the database: every text's location and rendered
    /// contents. Pure Core, so the planning the tool does with a set of these is testable
    /// without a drawing open.
    /// </summary>
    public sealed class SheetLayoutRead
    {
        public bool LayoutFound { get; set; }
        public string LayoutName { get; set; } = string.Empty;
        public List<TextCandidate> Texts { get; } = new List<TextCandidate>();

        /// <summary>
        /// The addin's own read-side count of title blocks on this layout; null means this check
        /// did not run, so the gate has nothing to say.
        /// </summary>
        public int? BlockCount { get; set; }

        /// <summary>The one reason nothing was read, for the message the tool shows.</summary>
        public string? Problem { get; set; }

        /// <summary>
        /// The title-block insert itself, where this layout has one.
        /// </summary>
        public TitleBlockInsert? TitleBlock { get; set; }
    }

    /// <summary>
    /// The title-block insert a layout places the border through: where, how much enlarged, and
    /// how rotated. Carried from the read side to the write side as raw numbers.
    /// </summary>
    public sealed class TitleBlockInsert
    {
        /// <summary>
        /// The insertion point is in drawing units. ToSheet scales it by Factor together with the
        /// rest.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>This insert's enlargement alone.</summary>
        public double Scale { get; set; } = 1.0;

        /// <summary>The drawing's drawing-units-to-inches factor, for converting inch coordinates.</summary>
        public double Factor { get; set; } = 1.0;
        public double Rotation { get; set; }

        /// <summary>A point given in the block's own drawing units, in sheet inches.</summary>
        public (double X, double Y) ToSheet(double x, double y)
        {
            // Rotation is in radians. The point is rotated, then scaled, then offset by the insert
            // point, then the whole is converted. For example, block point (1, 0) at rotation 0,
            // scale 2, insert (10, 5) and factor 1 gives (12, 5).
            double a = System.Math.Cos(Rotation);
            double b = System.Math.Sin(Rotation);
            double u = X + Scale * (x * a - y * b);
            double v = Y + Scale * (x * b + y * a);
            return (u * Factor, v * Factor);
        }

        /// <summary>Inches each drawing unit inside the block becomes, rotation aside.</summary>
        public double LengthScale => Scale * Factor;
    }
}
