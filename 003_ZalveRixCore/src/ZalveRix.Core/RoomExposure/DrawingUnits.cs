using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;
using ZalveRix.Core.Licensing;

namespace ZalveRix.Core.RoomExposure
{
    // The drawing unit in use for Area and Exterior Exposure, chosen once
    // rather than per drawing. A picked code decides; otherwise the drawing's
    // own INSUNITS does; a drawing that says nothing is read as inches.
    public static class DrawingUnits
    {
        // What the readout says while the drawing units are not set.
        public const string NotSetLine = "Drawing units not set: read as inches";

        // The sizes a building, a room and a drawn area are expected to fall
        // between. A wrong unit is 12, 25.4, 30.48 or 304.8 times off, which
        // lands well outside these bands.
        public const double SmallBuildingFt = 20.0;
        public const double LargeBuildingFt = 1000.0;
        public const double LargeRoomSf = 20000.0;
        public const double SmallRoomSf = 4.0;

        // The same rules for the Area Measure tool.
        public const double SmallAreaFt = 3.0;
        public const double LargeAreaFt = 2000.0;

        // What the area check's buttons say, and which is which.
        public const string AreaDoubtHeading = "Check the drawing units first";
        public const string AreaDoubtBack = "Go back";
        public const string AreaDoubtGoOn = "Draw anyway";

        // What the drawing itself says, by INSUNITS. Feet map to 21 as well as 2,
        // so a drawing in US Survey feet is read as feet.
        public static DrawingUnit FromInsunits(int insunits)
        {
            switch (insunits)
            {
                case 1:
                    return Inches;
                case 2:
                    return Feet;
                case 4:
                    return Millimeters;
                case 5:
                    return Centimeters;
                case 6:
                    return Meters;
                case 21:
                    return Feet;
                default:
                    // Unset, unitless, or a unit not in this list.
                    return null;
            }
        }

        public static DrawingUnit ByCode(string code)
        {
            // Null reads as empty, which matches no code. Trimmed and case-blind, so " FT " finds
            // Feet.
            return All.FirstOrDefault(u =>
                string.Equals(u.Code, (code ?? string.Empty).Trim(),
                    StringComparison.OrdinalIgnoreCase));
        }

        // What the tool reads for one drawing. A recognised picked code
        // decides; otherwise what the drawing says; otherwise inches.
        public static UnitsInUse Resolve(int insunits, string pickedCode)
        {
            var fromDrawing = FromInsunits(insunits);
            var picked = ByCode(pickedCode);
            // A recognised picked code wins even when it matches the drawing. The drawing's own
            // unit is still passed on so the hint can name it.
            if (picked != null)
            {
                return new UnitsInUse(picked, UnitSource.Picked, fromDrawing);
            }
            if (fromDrawing != null)
            {
                return new UnitsInUse(fromDrawing, UnitSource.Drawing, fromDrawing);
            }
            return new UnitsInUse(Inches, UnitSource.NotSet, null);
        }

        // What to store as the per-drawing choice. Empty when the chosen unit is
        // what the drawing says anyway, so the common case stays free of noise
        // and a drawing without a unit can still say, later, what it is in.
        public static string CodeToKeep(int insunits, DrawingUnit chosen)
        {
            var fromDrawing = FromInsunits(insunits);
            // Both sides are the shared static instances, so == compares the same objects. With
            // INSUNITS 21 and Feet chosen nothing is stored.
            return fromDrawing != null && fromDrawing == chosen ? null : chosen.Code;
        }

        // One readout, never a paragraph: Setup is a small dialog on a laptop
        // and gets opened again on every situation change.
        public static string Line(UnitsInUse units)
        {
            switch (units.Source)
            {
                case UnitSource.Picked:
                    return $"Drawing units: {units.Unit.Name} (picked in Setup)";
                case UnitSource.NotSet:
                    return NotSetLine;
                default:
                    return $"Drawing units: {units.Unit.Name}";
            }
        }

        // The sentence that tells the estimator both halves the first time they
        // see it: what the drawing says, and what the tool is reading it as.
        public static string SetupHint(UnitsInUse units)
        {
            switch (units.Source)
            {
                case UnitSource.Picked:
                    return units.Drawing != null
                        ? $"The drawing says {units.Drawing.Name}. You picked {units.Unit.Name}."
                        : $"The drawing has no units set. You picked {units.Unit.Name}.";
                case UnitSource.NotSet:
                    return "Drawing units not set: read as inches. Pick the unit the plan is drawn in.";
                default:
                    return $"The drawing says {units.Unit.Name}. Change it if the plan is drawn in another unit.";
            }
        }

        // The line the run log starts with, so a run that produced no table is
        // still checkable after the fact.
        public static string LogLine(int insunits, UnitsInUse units)
        {
            return "Area and Exterior Exposure units: INSUNITS " +
                   insunits.ToString(CultureInfo.InvariantCulture) + " (" +
                   (units.Drawing?.Name ?? "not set") + "); reading the drawing in " +
                   units.Unit.Name + ", " + units.UnitsPerFoot.ToString("0.####", CultureInfo.InvariantCulture) +
                   " drawing units per foot (" + (units.Source == UnitSource.Picked
                       ? "picked in Setup"
                       : units.Source == UnitSource.Drawing ? "from the drawing" : "not set, read as inches") + ")";
        }

        // The width and depth an outline covers, in feet. Shared by the sanity
        // checks here and by the size text, so the number on screen is the
        // number the check reads.
        public static (double WidthFt, double DepthFt) SizeFt(IReadOnlyList<Vec> outline, double unitsPerFoot)
        {
            // An empty or null outline, or a non-positive scale, gives zero by zero rather than
            // dividing by zero.
            if (outline == null || outline.Count == 0 || unitsPerFoot <= 0) return (0, 0);
            return ((outline.Max(p => p.X) - outline.Min(p => p.X)) / unitsPerFoot,
                (outline.Max(p => p.Y) - outline.Min(p => p.Y)) / unitsPerFoot);
        }

        // One estimator-facing size: a tenth under ten feet, whole feet above that.
        public static string SizeText(IReadOnlyList<Vec> outline, double unitsPerFoot)
        {
            var (width, depth) = SizeFt(outline, unitsPerFoot);
            return Feet1(width) + " ft x " + Feet1(depth) + " ft";
        }

        private static string Feet1(double feet)
        {
            // The 10 ft test is made on the unrounded value.
            return feet >= 10.0
                ? ExposureText.Whole(feet).ToString("#,##0", CultureInfo.InvariantCulture)
                : ExposureText.Tenth(feet).ToString("0.#", CultureInfo.InvariantCulture);
        }

        // The building outline. Null when the outline has fewer than three
        // corners or its size is plausible for a building.
        public static string OutlineDoubt(IReadOnlyList<Vec> outline, UnitsInUse units)
        {
            if (outline == null || outline.Count < 3) return null;
            var (width, depth) = SizeFt(outline, units.UnitsPerFoot);
            var widest = Math.Max(width, depth);
            // Both bounds are inclusive and only the larger side counts. A plan drawn in feet but
            // read as inches shows a 40 ft side as about 3.3 ft, and is flagged.
            return widest >= SmallBuildingFt && widest <= LargeBuildingFt
                ? null
                : "The building outline comes out at " + SizeText(outline, units.UnitsPerFoot) +
                  " with the drawing read in " + units.Unit.Name + ". If that is not the building's size, set Drawing units in Setup.";
        }

        // One room, from its floor area in SF.
        public static string RoomDoubt(double areaSf, UnitsInUse units)
        {
            // A 120 SF room drawn in feet but read as inches comes out at 120 / 144, about 0.83
            // SF, and is flagged.
            return areaSf >= SmallRoomSf && areaSf <= LargeRoomSf
                ? null
                : ExposureText.Area(areaSf) + " SF is " + (areaSf > LargeRoomSf ? "very large" : "very small") +
                  " for one room. The drawing is read in " + units.Unit.Name + ". If that is wrong, set Drawing units in Setup.";
        }

        // One area, as the Area Measure tool takes it: the two corners of the
        // window the user drew, in drawing units. Null when the area is the
        // right order of magnitude; otherwise the size and the unit it is
        // being read in.
        public static string AreaDoubt(Vec min, Vec max, UnitsInUse units)
        {
            if (units == null) throw new ArgumentNullException(nameof(units));
            // SizeFt takes max and min per axis, so the two corners may be given in either order.
            var corners = new[] { min, max };
            var (width, depth) = SizeFt(corners, units.UnitsPerFoot);
            var widest = Math.Max(width, depth);
            return widest >= SmallAreaFt && widest <= LargeAreaFt
                ? null
                : "The area you selected is " + SizeText(corners, units.UnitsPerFoot) +
                  " with the drawing read in " + units.Unit.Name + ". That is very " + (widest < SmallAreaFt ? "small" : "large") +
                  " for part of a building, so the drawing is probably in another unit. Go back and set Drawing units at the top of the window.";
        }

        // A run log line, so the log says when the numbers after this point
        // were read in a different unit from the ones before.
        public static string Changed(DrawingUnit unit, int rooms)
        {
            return "Drawing units changed to " + unit.Name + "." +
                (rooms == 0 ? string.Empty : " The " +
                    (rooms == 1 ? "room" : rooms.ToString(CultureInfo.InvariantCulture) + " rooms") + " in the room log " + (rooms == 1 ? "was" : "were") + " worked out again.");
        }

        // Drawing units per foot: one foot is 12 inches, exactly.
        public static readonly DrawingUnit Inches = new DrawingUnit("in", "inches", 12.0);
        public static readonly DrawingUnit Feet = new DrawingUnit("ft", "feet", 1.0);
        /// <summary>
        /// 304.8 millimeters per foot; centimeters below are 30.48.
        /// </summary>
        public static readonly DrawingUnit Millimeters = new DrawingUnit("mm", "millimeters", 25.4 * 12.0);

        public static readonly DrawingUnit Centimeters = new DrawingUnit("cm", "centimeters", 2.54 * 12.0);
        /// <summary>
        /// A meter drawing has fewer than one unit per foot.
        /// </summary>
        public static readonly DrawingUnit Meters = new DrawingUnit("m", "meters", 0.3048);

        // The order the Setup menu lists them.
        public static readonly IReadOnlyList<DrawingUnit> All = new[] { Inches, Feet, Millimeters, Centimeters, Meters };
    }

    // One room's exterior exposure.
    public sealed class RoomResult
    {
        public RoomResult(IReadOnlyList<Vec> outline, double areaSf,
            double[] lf, double wallHeightFt, IReadOnlyList<(Vec A, Vec B)> exterior)
        {
            Outline = outline;
            AreaSf = areaSf;
            Lf = lf;
            WallHeightFt = wallHeightFt;
            Exterior = exterior;
        }

        // The room corners, counter-clockwise.
        public IReadOnlyList<Vec> Outline { get; }

        // The interior area of the room, in SF.
        public double AreaSf { get; }

        // LF of exterior wall per direction, in Directions order.
        public double[] Lf { get; }

        public double WallHeightFt { get; }

        // Gross wall area per direction: LF times height.
        public double Sf(int direction) => Lf[direction] * WallHeightFt;

        // The pieces of the exterior wall, one per merged run along an edge,
        // for the overlay to draw.
        public IReadOnlyList<(Vec A, Vec B)> Exterior { get; }
    }

    // Geometry for room exposure. Inputs are in the drawing's own units and
    // are divided by drawing units per foot before any of them is returned
    // as feet.
    public static class ExposureGeometry
    {
        // How far outside a room edge an outline wall can sit and still be
        // this room's exterior.
        public const double ExteriorReachFt = 2.0;

        // The direction order used for LF per direction.
        public static readonly string[] Directions = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        public static readonly string[] DirectionNames = { "North", "Northeast", "East", "Southeast", "South", "Southwest", "West", "Northwest" };
        // Shoelace area; positive for counter-clockwise.
        public static double SignedArea(IReadOnlyList<Vec> p)
        {
            // Square (0,0),(1,0),(1,1),(0,1) gives twice = 2, area 1.
            double twice = 0;
            for (int i = 0; i < p.Count; i++)
            {
                int j = (i + 1) % p.Count;
                twice += p[i].X * p[j].Y - p[j].X * p[i].Y;
            }
            return twice / 2.0;
        }

        public static double Area(IReadOnlyList<Vec> p) => Math.Abs(SignedArea(p));

        public static IReadOnlyList<Vec> Ccw(IReadOnlyList<Vec> p) =>
            SignedArea(p) < 0 ? p.Reverse().ToList() : p.ToList();

        public static Vec Centroid(IReadOnlyList<Vec> p)
        {
            double a = SignedArea(p);
            // A zero-area polygon would divide by zero below, so the plain average of the corners
            // is used instead.
            if (Math.Abs(a) < 1e-12)
            {
                return new Vec(p.Average(v => v.X), p.Average(v => v.Y));
            }

            double cx = 0, cy = 0;
            for (int i = 0; i < p.Count; i++)
            {
                int j = (i + 1) % p.Count;
                double cross = p[i].X * p[j].Y - p[j].X * p[i].Y;
                cx += (p[i].X + p[j].X) * cross;
                cy += (p[i].Y + p[j].Y) * cross;
            }

            return new Vec(cx / (6.0 * a), cy / (6.0 * a));
        }

        // Is the point inside the polygon (ray casting)?
        public static bool Contains(IReadOnlyList<Vec> p, Vec q)
        {
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            {
                // An edge counts only when it crosses the horizontal line through q. That also
                // keeps its Y difference non-zero for the division.
                if (p[i].Y > q.Y != p[j].Y > q.Y &&
                    q.X < (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        public static double DistanceToEdges(IReadOnlyList<Vec> p, Vec q)
        {
            double best = double.MaxValue;
            for (int i = 0; i < p.Count; i++)
            {
                best = Math.Min(best, AlignGeometry.SegmentDistance(p[i],
                    p[(i + 1) % p.Count], q));
            }

            return best;
        }

        // Which of the 8 compass direction an outward normal faces, given
        // which way north runs on the drawing.
        public static int Facing(Vec outward, double northAngle)
        {
            // Anticlockwise is positive here, matching AutoCAD's angle units.
            double degrees = (northAngle - Math.Atan2(outward.Y, outward.X)) * 180.0 / Math.PI;
            degrees %= 360.0;
            if (degrees < 0)
            {
                degrees += 360.0;
            }

            // Each sector is 45 degrees centred on its direction, so adding 22.5 puts N at 337.5
            // to 22.5. The % 8 folds 337.5 to 360 back to N. With north at pi/2 (up) and outward
            // (1,0), degrees is 90 and the index is 2, E.
            return (int)Math.Floor((degrees + 22.5) / 45.0) % 8;
        }

        // North on this drawing, as an angle a person can picture from a
        // compass: degrees to the left of straight up, so 0 is a plan with
        // north at the top, 45 is north up and to the left, -30 is north up
        // and to the right. Kept in (-180, 180].
        public static double NorthDegreesLeftOfUp(double northAngle)
        {
            // C# % keeps the sign, so the result is folded into (-180, 180] by hand. A northAngle
            // of pi/2 gives 0 and 3pi/4 gives 45.
            double degrees = (northAngle - Math.PI / 2.0) * 180.0 / Math.PI;
            degrees %= 360.0;
            if (degrees > 180.0) degrees -= 360.0;
            if (degrees <= -180.0) degrees += 360.0;

            return degrees;
        }

        public static RoomResult Compute(IReadOnlyList<Vec> room, IReadOnlyList<Vec> building,
            double northAngle, double wallHeightFt, double unitsPerFoot)
        {
            if (room.Count < 3)
            {
                throw new ArgumentException("A room needs at least 3 corners.", nameof(room));
            }

            if (unitsPerFoot <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(unitsPerFoot));
            }

            // Cleaning drops repeated and straight-line corners within a ten-thousandth of a foot
            // (0.0012 in an inch drawing). Ccw must come after it so the outward normal below
            // faces out.
            var poly = Ccw(Clean(room, unitsPerFoot * 0.0001));
            var lf = new double[8];
            var exterior = new List<(Vec A, Vec B)>();
            // Measured from the room wall, not from an invented off set.
            var reach = ExteriorReachFt * unitsPerFoot;
            // With fewer than three outline corners nothing is exterior. Every LF is then zero and
            // no wall pieces are drawn.
            var outline = building.Count >= 3 ? Ccw(building) : Array.Empty<Vec>();

            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var edge = poly[(i + 1) % poly.Count] - a;
                var length = edge.Length;
                if (length < 1e-9)
                {
                    continue;
                }

                var unit = edge.Unit;
                // The right-hand normal of an edge. Only because poly is counter-clockwise, with
                // the room on the left of each edge, does this point out of the room. For an edge
                // along +X it is (0,-1).
                var outward = new Vec(unit.Y, -unit.X);
                var runs = new List<(double From, double To)>();

                // An outline edge counts when it runs parallel to the room
                // edge and starts from just inside to within reach outside
                // it. Along the edge only the overlapping length is kept.
                for (int n = 0; n < outline.Count; n++)
                {
                    var start = outline[n];
                    var end = outline[(n + 1) % outline.Count];
                    var other = end - start;
                    if (other.Length < 1e-9 || !Parallel(unit, other))
                    {
                        continue;
                    }

                    var depart = (start - a).Dot(outward);
                    // Only the start corner's offset is checked. Parallel keeps the end within
                    // half a degree of the same line. In an inch drawing the band runs from 0.12
                    // inside to 24 outside the room edge.
                    if (depart < -unitsPerFoot * 0.01 || depart > reach)
                    {
                        continue;
                    }

                    var s0 = (start - a).Dot(unit);
                    var s1 = (end - a).Dot(unit);
                    // Clamped to the room edge, so an outline wall longer than the room adds only
                    // the length they share.
                    var from = Math.Max(0, Math.Min(s0, s1));
                    var to = Math.Min(length, Math.Max(s0, s1));
                    if (to - from > 1e-9)
                    {
                        runs.Add((from, to));
                    }
                }

                // Overlapping outline edges would otherwise count the same stretch of wall twice.
                foreach (var (from, to) in Merge(runs))
                {
                    var feet = (to - from) / unitsPerFoot;
                    lf[Facing(outward, northAngle)] += feet;
                    exterior.Add((a + unit * from, a + unit * to));
                }
            }

            // Area is in drawing units squared, so it is divided by unitsPerFoot twice: a 120 x
            // 144 inch room is 17280 / 144 = 120 SF.
            return new RoomResult(poly, Area(poly) / (unitsPerFoot * unitsPerFoot),
                lf, wallHeightFt, exterior);
        }

        // Two edges are readable as one wall line within about half a degree.
        public static bool Parallel(Vec a, Vec b) => Math.Abs(a.Unit.Cross(b.Unit)) <= Math.Sin(0.5 * Math.PI / 180.0);

        private static IEnumerable<(double From, double To)> Merge(List<(double From, double To)> pieces)
        {
            if (pieces.Count == 0)
            {
                yield break;
            }

            // Sorts the caller's list in place. Merging in one pass needs the pieces ordered by
            // start.
            pieces.Sort((x, y) => x.From.CompareTo(y.From));
            var current = pieces[0];
            for (int i = 1; i < pieces.Count; i++)
            {
                // Pieces that touch, within 1e-9, join into one run.
                if (pieces[i].From <= current.To + 1e-9)
                {
                    current = (current.From, Math.Max(current.To, pieces[i].To));
                }
                else
                {
                    yield return current;
                    current = pieces[i];
                }
            }

            yield return current;
        }

        public static IReadOnlyList<Vec> Clean(IReadOnlyList<Vec> p, double tol)
        {
            var list = p.ToList();
            for (bool changed = true; changed && list.Count >= 3;)
            {
                changed = false;
                for (int i = 0; i < list.Count && list.Count >= 3; i++)
                {
                    var prev = list[(i - 1 + list.Count) % list.Count];
                    var cur = list[i];
                    var next = list[(i + 1) % list.Count];
                    // Restarts the scan after every removal so indices stay valid. Stops once
                    // fewer than three corners remain.
                    if ((cur - next).Length <= tol)
                    {
                        list.RemoveAt(i);
                        changed = true;
                        break;
                    }

                    // A corner on a straight line between its neighbours is
                    // no corner at all: drop it.
                    var u1 = cur - prev;
                    var u2 = next - cur;
                    // The cross product is |u1||u2| times the sine of the turn, so this compares
                    // roughly how far the corner sits off the line. A corner that doubles straight
                    // back also has a zero cross product and is dropped.
                    if (Math.Abs(u1.Cross(u2)) <= tol * Math.Max(u1.Length, u2.Length))
                    {
                        list.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }

            return list;
        }
    }

    public sealed class ExposureSetup
    {
        public double? NorthAngle
        {
            get; set;
        }

        public double? WallHeightFt
        {
            get; set;
        }

        // The building outline, in drawing units.
        public List<Vec> Outline { get; set; } = new List<Vec>();

        // The layers the estimator picked as exterior walls. Null means the
        // step was never run on this drawing; empty means it was run and
        // found nothing.
        public List<string> WallLayers
        {
            get; set;
        }

        // The unit code picked for the drawing (see DrawingUnits). A code that
        // is not in the list this build reads does not survive the load.
        public string Units
        {
            get; set;
        }

        /// <summary>
        /// North can be any angle once set. Height must be above zero, the outline needs three
        /// corners, and at least one wall layer must be picked.
        /// </summary>
        public bool IsComplete => NorthAngle.HasValue &&
                                  WallHeightFt.HasValue &&
                                  WallHeightFt.Value > 0 &&
                                  Outline.Count >= 3 &&
                                  WallLayers != null && WallLayers.Count > 0;

        // The room schedule only needs the wall layers.
        public bool IsReadyForRoomSchedule => WallLayers != null && WallLayers.Count > 0;

        // A setup is complete enough for the job that started it: the walls
        // for the room schedule, the full setup for everything else.
        public bool IsReadyFor(bool roomScheduleOnly)
        {
            return roomScheduleOnly ? IsReadyForRoomSchedule : IsComplete;
        }

        public ExposureSetup Copy()
        {
            return new ExposureSetup
            {
                NorthAngle = NorthAngle,
                WallHeightFt = WallHeightFt,
                // The outline is copied, not shared.
                Outline = Outline.ToList(),
                WallLayers = WallLayers?.ToList(),
                Units = Units
            };
        }

        public string ToJson()
        {
            var json = new JsonObject();
            json.Add("version", 1L);
            // Numbers are stored as round-trip strings. An unset value is written as null.
            json.Add("north", NorthAngle.HasValue ? Num(NorthAngle.Value) : null);
            json.Add("wallHeightFt", WallHeightFt.HasValue ? Num(WallHeightFt.Value) : null);
            json.Add("outline", Points(Outline));
            // Omitted when null, so never run and run-but-empty stay apart after a reload.
            if (WallLayers != null)
            {
                json.Add("wallLayers", WallLayers.Select(n => (object)n).ToList());
            }
            // Only a code this build recognises is written.
            var unit = DrawingUnits.ByCode(Units);
            if (unit != null)
            {
                json.Add("units", unit.Code);
            }
            return LicenseJson.Canonical(json);
        }

        public static ExposureSetup FromJson(string json)
        {
            var setup = new ExposureSetup();
            if (string.IsNullOrWhiteSpace(json))
            {
                return setup;
            }

            try
            {
                var root = LicenseJson.Parse(json) as JsonObject;
                if (root == null)
                {
                    return setup;
                }

                setup.NorthAngle = ReadNum(root.Get("north"));
                setup.WallHeightFt = ReadNum(root.Get("wallHeightFt"));
                setup.Outline = ReadPoints(root.Get("outline") as string);
                // A missing wallLayers entry leaves WallLayers null, meaning the step was never
                // run.
                if (root.Get("wallLayers") is List<object> layers)
                {
                    setup.WallLayers = ZalveRix.Core.RoomExposure.WallLayers.Clean(layers.OfType<string>());
                }
                setup.Units = DrawingUnits.ByCode(root.Get("units") as string)?.Code;
            }
            catch (FormatException)
            {
                // A bad value anywhere discards everything read so far rather than keeping a
                // half-loaded setup.
                return new ExposureSetup();
            }

            return setup;
        }

        internal static string Num(double v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static double? ReadNum(object v)
        {
            // Only string values are read. NaN and infinities are refused, so they cannot reach
            // the geometry.
            if (!(v is string text) ||
                !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
                double.IsNaN(value) || double.IsInfinity(value))
            {
                return null;
            }

            return value;
        }

        internal static string Points(IEnumerable<Vec> pts)
        {
            return string.Join(";", pts.Select(p => Num(p.X) + "," + Num(p.Y)));
        }

        internal static List<Vec> ReadPoints(string text)
        {
            var points = new List<Vec>();
            if (string.IsNullOrEmpty(text))
            {
                return points;
            }

            foreach (var pair in text.Split(';'))
            {
                var parts = pair.Split(',');
                // Pairs that do not split into exactly two numbers are skipped, so "1,2;3,4" gives
                // two points. A damaged outline can drop below three corners this way.
                if (parts.Length != 2)
                {
                    continue;
                }

                var x = ReadNum(parts[0]);
                var y = ReadNum(parts[1]);
                if (x.HasValue && y.HasValue)
                {
                    points.Add(new Vec(x.Value, y.Value));
                }
            }

            return points;
        }
    }

    // One row of the room log: one row per named room the estimator has
    // confirmed.
    public sealed class RoomLogEntry
    {
        public string Name { get; set; } = string.Empty;

        public RoomNameSource NameSource { get; set; }
        public string Suggestion { get; set; }
        /// <summary>
        /// Eight entries, one per direction in Directions order, to match RoomResult.Lf.
        /// </summary>
        public double[] Lf { get; set; } = new double[ExposureGeometry.Directions.Length];
        public double AreaSf { get; set; }
        public List<Vec> Outline { get; set; } = new List<Vec>();
        public double WallHeightFt { get; set; }
        public DateTime Checked { get; set; }
        public int GapsClosed { get; set; }

        public RoomSource Source { get; set; }

        public double Sf(int direction) => Lf[direction] * WallHeightFt;
    }
}
