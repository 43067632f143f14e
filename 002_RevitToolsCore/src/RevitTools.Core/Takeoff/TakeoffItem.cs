using System.Collections.Generic;
using System.Linq;

namespace RevitTools.Core.Takeoff
{
    /// <summary>
    /// One takeoff line: one modeled piece of mechanical work.
    ///
    /// A plain bag of facts, on purpose. It has to survive the trip out to a worker thread or a file
    /// and be assembled by a unit test that never starts Revit, so nothing in it names an Autodesk
    /// type.
    ///
    /// Two rules fix the shape of it. Figures are stored as they were read - inches, feet, square
    /// feet - and every weight is worked out when it is needed, never frozen here; so changing a
    /// gauge table or a fitting rule cannot leave stale answers behind. And a blank value means "not
    /// applicable" and reads as nothing, never as 0, so a pieces-only trade is never reported as
    /// weighing nothing.
    /// </summary>
    public sealed class TakeoffItem
    {
        /// <summary>
        /// The element table sorts on this last, so pieces that tie on kind and system still come
        /// out in one fixed order.
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// The report orders its element table by this enum's numeric value, so reordering
        /// TakeoffKind reorders that table.
        /// </summary>
        public TakeoffKind Kind { get; set; }

        public string CategoryName { get; set; } = string.Empty;
        /// <summary>
        /// The Type column uses this for duct-side pieces, and for pipe only when PipeType is
        /// blank.
        /// </summary>
        public string TypeName { get; set; } = string.Empty;

        /// <summary>
        /// The model's own abbreviation for the system this piece is modeled on; blank when it is on
        /// none. Weight rules match on this, not on the full name, because it is the short,
        /// stable, project-chosen designator.
        /// </summary>
        public string SystemAbbreviation { get; set; } = string.Empty;
        /// <summary>
        /// System() prefers this and falls back to the classification only when this is blank.
        /// </summary>
        public string SystemType { get; set; } = string.Empty;
        public string SystemClassification { get; set; } = string.Empty;

        /// <summary>
        /// The system's own name - the one its designer gave it, like "L-105" or "F & S (B)" - which
        /// is what every drawing and spec call it. Empty on a piece with no system.
        /// </summary>
        public string SystemName { get; set; } = string.Empty;

        public string Level { get; set; } = string.Empty;

        public DuctShape Shape { get; set; }
        /// <summary>
        /// Read only for rectangular and oval duct. Round duct and the round trades are sized by
        /// DiameterIn instead.
        /// </summary>
        public double WidthIn { get; set; }
        public double HeightIn { get; set; }
        public double DiameterIn { get; set; }
        public double OutsideDiameterIn { get; set; }

        /// <summary>
        /// Zero reads as "no length": the element table leaves the cell blank rather than printing
        /// 0.
        /// </summary>
        public double LengthFt { get; set; }

        /// <summary>
        /// Weight rules look a pipe table up by this name, ignoring case.
        /// </summary>
        public string PipeType { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;

        /// <summary>The insulation the model gives this run; blank when it gives none.</summary>
        public string InsulationType { get; set; } = string.Empty;
        /// <summary>Thicker of the run's and the insulation's, in inches.</summary>
        public double InsulationThicknessIn { get; set; }
        /// <summary>True for a corrosion strip on pipe - it counts in the length, not in the sheet.</summary>
        public bool IsLining { get; set; }

        public string FittingKind { get; set; } = string.Empty;
        /// <summary>
        /// An angle of half a degree or less counts as not given, and the fitting label drops it.
        /// </summary>
        public double AngleDeg { get; set; }

        /// <summary>
        /// Fitting surface area, when the model says it outright - null for a family that keeps none.
        /// </summary>
        public double? FittingSurfaceSf { get; set; }

        /// <summary>
        /// Weight the model states by itself; null when the model carries no such value.
        /// </summary>
        public double? KnownWeightLb { get; set; }

        /// <summary>The sheets the piece is shown on.</summary>
        public List<string> Sheets { get; set; } = new List<string>();

        /// <summary>
        /// True for the kinds the utility measures; false for counts and equipment, which are counted
        /// and weighed by Revit.
        /// </summary>
        public bool Measured => Kind == TakeoffKind.Duct || Kind == TakeoffKind.DuctFitting
            || Kind == TakeoffKind.FlexDuct || Kind == TakeoffKind.Pipe || Kind == TakeoffKind.PipeFitting;

        /// <summary>
        /// True for ductwork and ductwork fittings, which are worked in sheet metal; false for the
        /// round trades, whose pounds come from the pipe table. Flex duct is ductwork.
        /// </summary>
        public bool IsDuctSide => Kind == TakeoffKind.Duct || Kind == TakeoffKind.DuctFitting
            || Kind == TakeoffKind.FlexDuct;
    }

    /// <summary>
    /// Everything one takeoff begins from, and nothing it produces.
    ///
    /// Built outside the worker: the unit-conversion services need Autodesk's memory heaps in effect
    /// on whichever thread uses them, and that thread is a pool thread, where the heaps are not
    /// installed. So the caller reads the model and the units where its own mode allows it, hands
    /// the engine plain figures, and keeps the worker agnostic to Revit entirely.
    /// </summary>
    public sealed class TakeoffInput
    {
        /// <summary>
        /// Holds every kind. Only the measured kinds reach the element table.
        /// </summary>
        public List<TakeoffItem> Items { get; set; } = new List<TakeoffItem>();

        /// <summary>Every sheet in the model, number and name, whether or not a tag is on it.</summary>
        public List<(string Number, string Name)> Sheets { get; set; }
            = new List<(string Number, string Name)>();

        /// <summary>The levels the model runs on, lowest first, for the group picker.</summary>
        public List<string> Levels { get; set; } = new List<string>();

        /// <summary>
        /// Views the user left hid-or-isolated, named only so the caller can say which ones the
        /// weigh path had to batch past. Measuring does not depend on them any more.
        /// </summary>
        public List<string> TemporaryHideIsolateViews { get; set; } = new List<string>();

        public string ScopeText { get; set; } = string.Empty;

        /// <summary>
        /// Pipe types the weigh table must cover: those the scope itself names through their own
        /// system, whether or not a run of that type is painted on any sheet.
        /// </summary>
        public List<(string Name, string Material)> PipeTypes { get; set; }
            = new List<(string Name, string Material)>();

        /// <summary>
        /// True once the sheets list above is the model read in full, false while it is only what
        /// the painted tags pointed at. The distinction is kept out of the breakdowns themselves:
        /// their values are the numbers a report prints, and a report must not differ by mode.
        /// </summary>
        public bool SheetsRead { get; set; }
    }

    /// <summary>
    /// Readings shown where Revit carries no value for a piece - the same convention on screen, in
    /// the workbook and in the report, so all three read alike.
    /// </summary>
    public static class TakeoffText
    {
        /// <summary>
        /// The line a run lands on when it is on no system at all. One source, like the rest of
        /// these: the system list, the report grouping and the per-system tally must agree on it,
        /// or the three disagree about where the same run went.
        /// </summary>
        public const string Unassigned = "Unassigned (no system)";

        /// <summary>A size in inches, written as a whole number and an eighth-inch fraction.</summary>
        public static string Nominal(double inches)
        {
            // The tiny nudge keeps a size read a hair under a whole inch, like 2.9999995, from
            // flooring to 2 and leaving a fraction of nearly 1.
            double whole = global::System.Math.Floor(inches + 1e-6);
            // This can land a hair below zero after the nudge, which is why every test below uses
            // Math.Abs.
            double frac = inches - whole;

            string fraction;
            // Each eighth matches within 0.01 in. So 1.5 gives "1-1/2 in", 0.75 gives "3/4 in" and
            // 2 gives "2 in".
            if (global::System.Math.Abs(frac) < 0.01)
            {
                fraction = string.Empty;
            }
            else if (global::System.Math.Abs(frac - 0.125) < 0.01)
            {
                fraction = "1/8";
            }
            else if (global::System.Math.Abs(frac - 0.25) < 0.01)
            {
                fraction = "1/4";
            }
            else if (global::System.Math.Abs(frac - 0.375) < 0.01)
            {
                fraction = "3/8";
            }
            else if (global::System.Math.Abs(frac - 0.5) < 0.01)
            {
                fraction = "1/2";
            }
            else if (global::System.Math.Abs(frac - 0.625) < 0.01)
            {
                fraction = "5/8";
            }
            else if (global::System.Math.Abs(frac - 0.75) < 0.01)
            {
                fraction = "3/4";
            }
            else if (global::System.Math.Abs(frac - 0.875) < 0.01)
            {
                fraction = "7/8";
            }
            else
            {
                // A size that is not within 0.01 of an eighth prints as a decimal to two places,
                // e.g. 1.3 gives "1.3 in".
                return inches.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture) + " in";
            }

            // Whole is floored once, from the same read as the fraction above.
            if (whole < 1.0)
            {
                // Below one inch there is no leading whole number, so 0.5 reads "1/2 in". Zero
                // would give a bare " in"; Size only calls this with a diameter above zero.
                return fraction + " in";
            }

            // 3.25 reads "3-1/4 in", and 3 reads "3 in".
            return whole.ToString("0", global::System.Globalization.CultureInfo.InvariantCulture)
                + (fraction.Length > 0 ? "-" + fraction : string.Empty) + " in";
        }

        /// <summary>
        /// A piece's size, as the schedule prints it.
        /// </summary>
        public static string Size(TakeoffItem i)
        {
            if (i.IsDuctSide)
            {
                switch (i.Shape)
                {
                    case DuctShape.Rectangular:
                        return Dim(i.WidthIn) + " x " + Dim(i.HeightIn);
                    case DuctShape.Oval:
                        return Dim(i.WidthIn) + " x " + Dim(i.HeightIn) + " oval";
                    case DuctShape.Round:
                        return Dim(i.DiameterIn) + " in round";
                    default:
                        // A shape other than the three gives an empty size rather than a guess.
                        return string.Empty;
                }
            }

            // The round trades print a nominal fraction. No diameter gives a blank size.
            return i.DiameterIn > 0 ? Nominal(i.DiameterIn) : string.Empty;
        }

        public static string Dim(double inches)
        {
            // Rounds to the nearest half inch: 11.8 gives "12" and 11.7 gives "11.5". Math.Round
            // sends midpoints to the even value, so 11.25 gives "11" and 11.75 gives "12".
            return (global::System.Math.Round(inches * 2) / 2).ToString("0.#", global::System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The model's own name for a system: prefer the system type, fall back to the
        /// classification, and lead with the abbreviation when there is one.
        /// </summary>
        public static string System(TakeoffItem i)
        {
            string kind = i.SystemType.Length > 0 ? i.SystemType : i.SystemClassification;
            // SystemName is not consulted. A piece with neither kind nor abbreviation lands on the
            // shared Unassigned line.
            if (kind.Length == 0 && i.SystemAbbreviation.Length == 0)
            {
                return Unassigned;
            }

            if (i.SystemAbbreviation.Length == 0)
            {
                return kind;
            }

            // "MD  Mechanical", but just "MD" when the kind is empty or repeats the abbreviation.
            return kind.Length == 0 || string.Equals(kind, i.SystemAbbreviation, global::System.StringComparison.OrdinalIgnoreCase)
                ? i.SystemAbbreviation
                : i.SystemAbbreviation + "  " + kind;
        }

        /// <summary>
        /// Every distinct system a line belongs to, in the order the lines name them. A run carried
        /// on more than one system must be listed under each of them rather than once under a system
        /// it may not belong to.
        /// </summary>
        public static string SystemNames(string text)
        {
            // Null reads as empty. Blanks are dropped and repeats are compared ignoring case, so
            // "L-105, l-105 ,, F" gives "L-105, F".
            return string.Join(", ", (text ?? string.Empty).Split(',')
                .Select(n => n.Trim()).Where(n => n.Length > 0)
                .Distinct(global::System.StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>The name a count column and a section heading share.</summary>
        public static string KindName(TakeoffKind kind)
        {
            switch (kind)
            {
                case TakeoffKind.Duct: return "Duct";
                case TakeoffKind.DuctFitting: return "Duct fittings";
                case TakeoffKind.FlexDuct: return "Flex duct";
                case TakeoffKind.Pipe: return "Pipe";
                case TakeoffKind.PipeFitting: return "Pipe fittings";
                case TakeoffKind.DuctAccessory: return "Duct accessories";
                case TakeoffKind.PipeAccessory: return "Pipe accessories";
                case TakeoffKind.AirTerminal: return "Air terminals";
                case TakeoffKind.Equipment: return "Mechanical equipment";
                case TakeoffKind.PlumbingFixture: return "Plumbing fixtures";
                // A kind with no wording here still gets a heading: its enum name.
                default: return kind.ToString();
            }
        }

        /// <summary>
        /// A fitting's own label: "Elbow, 90 degree" when the model gave the angle, falling back to
        /// the kind alone.
        /// </summary>
        public static string Fitting(TakeoffItem i)
        {
            // Only the first letter is raised; the rest is kept as the model spelled it. A blank
            // kind reads "Other".
            string kind = i.FittingKind.Length > 0
                ? char.ToUpperInvariant(i.FittingKind[0]) + i.FittingKind.Substring(1)
                : "Other";

            // The angle is rounded for the label, so 89.6 gives "Elbow, 90 degree".
            return string.Equals(i.FittingKind, "elbow", global::System.StringComparison.OrdinalIgnoreCase) && i.AngleDeg > 0.5
                ? "Elbow, " + global::System.Math.Round(i.AngleDeg).ToString("0", global::System.Globalization.CultureInfo.InvariantCulture) + " degree"
                : kind;
        }

        // Round feet for display only. Never feed these back into weight.

        public static string Feet(double v) =>
            v.ToString("#,0", global::System.Globalization.CultureInfo.InvariantCulture) + " ft";

        /// <summary>
        /// One decimal for a single piece, where whole feet would print a 0.4 ft piece as "0 ft".
        /// </summary>
        public static string PieceFeet(double v) =>
            v.ToString("#,0.0", global::System.Globalization.CultureInfo.InvariantCulture) + " ft";

        public static string Sf(double v) =>
            v.ToString("#,0", global::System.Globalization.CultureInfo.InvariantCulture) + " sf";

        /// <summary>
        /// Invariant culture, so the thousands separator is always a comma: 12345.6 gives "12,346
        /// lb".
        /// </summary>
        public static string Lb(double v) =>
            v.ToString("#,0", global::System.Globalization.CultureInfo.InvariantCulture) + " lb";
    }
}
