namespace ZalveRix.Core.RoomExposure
{
    /// <summary>A drawing unit and how many of it make a foot.</summary>
    public sealed class DrawingUnit
    {
        internal DrawingUnit(string code, string name, double unitsPerFoot)
        {
            Code = code;
            Name = name;
            UnitsPerFoot = unitsPerFoot;
        }

        public string Code { get; }
        public string Name { get; }
        public double UnitsPerFoot { get; }

        /// <summary>
        /// Name must be non-empty, or Name[0] throws. "feet" gives "Feet".
        /// </summary>
        public string Title => char.ToUpperInvariant(Name[0]) + Name.Substring(1);

        public override string ToString() => Title;
    }

    /// <summary>The unit being worked in, where it came from, and the drawing's own unit.</summary>
    public sealed class UnitsInUse
    {
        internal UnitsInUse(DrawingUnit unit, UnitSource source, DrawingUnit drawing)
        {
            Unit = unit;
            Source = source;
            Drawing = drawing;
        }

        public DrawingUnit Unit { get; }
        public UnitSource Source { get; }
        public DrawingUnit Drawing { get; }

        /// <summary>
        /// This is the scale of the working unit, not of the drawing's own unit.
        /// </summary>
        public double UnitsPerFoot => Unit.UnitsPerFoot;
    }
}
