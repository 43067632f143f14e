/*
 * Builds every line of text the room exposure tool shows: fixed prompts and messages, plus
 * formatters that turn setup flags, the north angle, per-direction lengths and room log entries
 * into words. The log table is built in matched steps. Headers names the columns, Cells and
 * TotalCells fill one row each in the same order for a given ExposureUnits, and CopyTable joins
 * them with tabs after passing each cell through Show. Cells hold decimal where one decimal place
 * should print and double where a whole number should, and Show picks the format by that type.
 * Numbers are formatted with the invariant culture throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// Every line of prose the tool shows, kept separate from the AutoCAD command
    /// objects so the exact wording can be checked without a running drawing.
    /// </summary>
    public static class ExposureText
    {
        public const string ToolName = "Area and Exterior Exposure";

        public const string QuickCheckNotice =
            "Quick check only. Not a load calculation. Check every area and length before you rely on it.";

        // ---------------------------------------------------------------
        // Command-line prompts
        // ---------------------------------------------------------------

        public const string PickRoom = "\nArea and Exterior Exposure: click inside a room [Corners/Setup/Log] <Done>: ";
        /// <summary>
        /// Prompts start with a newline so each opens on a fresh command line; plain messages such
        /// as CloseNeedsThree do not.
        /// </summary>
        public const string FirstCorner = "\nClick the room's first corner: ";
        // The first corner of the building belongs to the traced outline, not to a room.
        public const string FirstOutlineCorner = "\nClick the first outside corner of the building: ";
        public const string NextCorner = "\nNext corner, or Enter to finish: ";
        // After the third there is a way out besides one more click: Close joins the last corner back to the first.
        public const string NextCornerOrClose = "\nNext corner or [Close] <Close>: ";
        public const string CloseNeedsThree = "Click at least 3 corners before Close.";
        public const string Leaks = "The walls around that spot are not closed (a gap at a door?). "
            + "Click the room's corners instead, then Enter.";
        public const string OutsideBuilding = "That spot is outside the building outline. Click inside a "
            + "room, or change the outline with Setup.";
        public const string TooFewCorners = "A room needs at least 3 corners. Nothing was added.";
        public const string SetupNeeded = "Set north, the wall height, the building outline and the wall layers first. "
            + "They are saved in this drawing.";
        public const string ScheduleSetupTitle = "Wall layers for Room Schedule";
        public const string ScheduleSetupDescription = "Room Schedule needs the drawing units and the wall layers. "
            + "Kept in the drawing when you save it. Area and Exterior Exposure uses the same ones.";
        public const string ScheduleSetupSave = "Save";

        public static string SetupMissing(bool north, bool wallHeight, bool outline, bool wallLayers)
        {
            // Each false flag adds its phrase, always in the order north, height, outline, layers.
            var missing = new List<string>();
            if (!north) missing.Add("north");
            if (!wallHeight) missing.Add("the wall height");
            if (!outline) missing.Add("the building outline");
            if (!wallLayers) missing.Add("the wall layers");
            // Nothing missing gives null rather than an empty sentence.
            if (missing.Count == 0) return null;

            // Commas between items and "and" before the last, with no comma before "and". With
            // north and the outline missing this gives "Set north and the building outline
            // first."; with three missing, "Set north, the wall height and the wall layers first."
            string list = missing.Count == 1
                ? missing[0]
                : string.Join(", ", missing.Take(missing.Count - 1)) + " and " + missing[missing.Count - 1];
            return "Set " + list + " first.";
        }

        /// <summary>
        /// Room Schedule only needs the wall layers, so when that is all that is
        /// missing it says that instead of listing north, the height and the outline.
        /// </summary>
        public static string SetupMissing(bool north, bool wallHeight, bool outline, bool wallLayers,
                                          bool roomScheduleOnly)
        {
            // Outside Room Schedule this is the four-flag message; inside it, north, height and
            // outline are ignored and only the wall layers can be missing.
            if (!roomScheduleOnly) return SetupMissing(north, wallHeight, outline, wallLayers);
            return wallLayers ? null : "Tick the wall layers first.";
        }
        public const string ScheduleSetupNeeded = "Tick the wall layers first. They are saved in this drawing.";

        /// <summary>What to say when no room in the log has been picked.</summary>
        public static string RoomLogPickFirst(int rooms)
        {
            // An empty log and an unselected row need different advice, so the room count picks
            // the sentence.
            return rooms == 0
                ? "No rooms in the log yet. Click rooms in the drawing first."
                : "Click a room in the table first.";
        }
        public const string ScheduleSetupSaveNote = "Save the drawing afterwards to keep this setup.";

        // The layers the walls are on.
        public const string WallLayersHint = "Only lines on these layers count as walls. Grid lines, ducts, pipes and "
            + "furniture are left out. Layers with WALL in the name are ticked to start.";
        public const string NoWallLayers = "Click a wall in the drawing to tell the tool which layer the walls are on.";
        public const string PickWall = "\nClick a wall (in the drawing or in an xref) to add its layer: ";
        public static string WallLayerAdded(string layer) { return "Wall layer added: " + layer + "."; }

        public const string WallLayersNew = "Area and Exterior Exposure now uses only the wall layers you tick. "
            + "Check the wall layers in the setup, then Save and start.";

        public const string SetupDescription = "Once per drawing. Kept in the drawing when you save it, "
            + "so anyone who opens it gets the same setup.";
        public const string SetupSaveNote = "Save the drawing afterwards to keep this setup. You can change "
            + "it later with Setup on the panel.";
        public const string SetupSaved = "Setup kept in this drawing. Save the drawing to keep it.";

        public const string NorthHint = "Click the tail of the drawing's north arrow, then its tip.";
        public const string WallHeightHint = "Type it in feet, for example 10 or 9.5. 10'-6\" also works. "
            + "Floor to ceiling or floor to floor, as your load program wants it. Used for the SF of exposure.";
        public const string OutlineHint = "The outside face of the exterior walls. A room wall along this outline counts as exterior.";
        public const string BadWallHeight = "Type the wall height in feet, for example 10 or 9.5. 10'-6\" also works.";

        public const string NorthTail = "\nClick the tail of the north arrow: ";
        public const string NorthTip = "\nClick the tip of the north arrow: ";
        public const string PickOutline = "\nPick the closed polyline around the outside of the building: ";
        public const string NotClosedPolyline = "That is not a closed polyline. Pick another, or use Click the corners.";

        /// <summary>
        /// The count picks singular or plural; 2 gives "Closed 2 door gaps." Yes is the default
        /// shown in angle brackets.
        /// </summary>
        public static string UseGapRoom(int gaps)
        {
            return "\nClosed " + gaps.ToString(CultureInfo.InvariantCulture) + (gaps == 1 ? " door gap" : " door gaps")
                + ". Use this room? [Corners] <Yes>: ";
        }

        public const string PanelNote = "Only the setup and room log are saved in the drawing.";

        public const string SpaceCheck = "Spaces can be drawn to the wall centerline or as gross areas. "
            + "Check one against the walls before you rely on it.";

        /// <summary>
        /// How a room's outline was found, shown wherever a room is described.
        /// </summary>
        public static string SourceNote(RoomSource source)
        {
            // Any source other than Space reads as traced.
            return source == RoomSource.Space ? "From the architect's space" : "Traced from the walls";
        }

        // ---------------------------------------------------------------
        // Formatted answers
        // ---------------------------------------------------------------

        public static string NorthSet(double northAngle)
        {
            // A positive result reads as left of up and a negative one as right; under 0.05° it
            // reads as straight up. For example, 12.34 gives "Set: 12.3° left of up".
            double left = ExposureGeometry.NorthDegreesLeftOfUp(northAngle);
            if (System.Math.Abs(left) < 0.05) return "Set: straight up";
            return "Set: " + System.Math.Abs(left).ToString("0.#", CultureInfo.InvariantCulture) + "° "
                + (left > 0 ? "left" : "right") + " of up";
        }

        public static string RoomNote(double wallHeightFt, double northAngle)
        {
            // Substring(5) drops the "Set: " prefix that both NorthSet branches begin with, so
            // this reads "North: straight up". A height of 10.5 shows as 10'-6" (10.5 ft).
            return "Wall height " + FeetInches.WithFeet(wallHeightFt) + ". North: "
                + NorthSet(northAngle).Substring(5) + ". Areas to the inside face of the walls.";
        }

        public static string NoExposure(double[] lf)
        {
            // lf is read by index 0 to 7 in the order of ExposureGeometry.Directions. A length
            // under 0.05 counts as no exposure, the same cut-off below which Lf would print 0.0.
            // All eight under it gives "No exterior walls."; none under it gives an empty string.
            var none = Enumerable.Range(0, 8).Where(d => lf[d] < 0.05).Select(d => ExposureGeometry.Directions[d]).ToList();
            if (none.Count == 0) return string.Empty;
            if (none.Count == 8) return "No exterior walls.";
            return "No exposure: " + string.Join(", ", none);
        }

        public static string ShortExposure(double[] lf)
        {
            // Each direction at or above the cut-off shows its name and length to one decimal. A
            // single "LF" goes at the end, so 12.34 and 5 on two directions read as those two
            // names with 12.3 and 5.0, then LF.
            var any = Enumerable.Range(0, 8).Where(d => lf[d] >= 0.05)
                .Select(d => ExposureGeometry.Directions[d] + " " + Lf(lf[d])).ToList();
            return any.Count == 0 ? "none" : string.Join(", ", any) + " LF";
        }

        public static string Suggestion(string name, string suggestion, string distance)
        {
            // The distance arrives already formatted and is placed as given.
            return name + ": no room tag inside the room. Nearest tag just outside: "
                + suggestion + " (" + distance + " past the wall).";
        }

        public static string Said(RoomLogEntry row)
        {
            // The door-gap note depends only on whether any gap was closed, not on how many.
            return row.Name + ": " + Area(row.AreaSf) + " SF. Exposure: "
                + ShortExposure(row.Lf) + (row.GapsClosed > 0 ? " (door gap closed)" : string.Empty) + ".";
        }

        /// <summary>
        /// Whole square feet, with floating-point error taken out first so a value
        /// that should sit exactly on a half always rounds the same way.
        /// </summary>
        public static double Whole(double v)
        {
            // The inner round to 6 places clears binary error first. 12.4999999999 becomes 12.5
            // and then 13, where it would otherwise give 12. AwayFromZero makes 2.5 give 3 rather
            // than the banker's 2.
            return System.Math.Round(System.Math.Round(v, 6), MidpointRounding.AwayFromZero);
        }

        public static double Tenth(double v)
        {
            // The same two-step rounding to one decimal: 0.25 gives 0.3 and 0.05 gives 0.1.
            return System.Math.Round(System.Math.Round(v, 6), 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Always one decimal place, so 5 shows as "5.0".
        /// </summary>
        public static string Lf(double v) { return Tenth(v).ToString("0.0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Whole square feet with thousands separators: 1234.5 shows as "1,235".
        /// </summary>
        public static string Area(double v) { return Whole(v).ToString("#,##0", CultureInfo.InvariantCulture); }

        // ---------------------------------------------------------------
        // The room log table.
        // ---------------------------------------------------------------

        public static IReadOnlyList<string> Headers(ExposureUnits units)
        {
            // For each direction an LF column comes before its SF column. Sf units drop the LF
            // columns, Lf units drop the SF columns, and any other value keeps both, giving 13 or
            // 21 columns. Cells and TotalCells must add cells in exactly this order.
            var headers = new List<string> { "Room", "Area SF" };
            foreach (string d in ExposureGeometry.Directions)
            {
                if (units != ExposureUnits.Sf) headers.Add(d + " LF");
                if (units != ExposureUnits.Lf) headers.Add(d + " SF");
            }
            headers.Add("Wall ht (ft)");
            headers.Add("Source");
            headers.Add("Checked");
            return headers;
        }

        /// <summary>
        /// One row as cells. Directions with no exposure get an empty cell rather
        /// than a 0.0.
        /// </summary>
        public static IReadOnlyList<object> Cells(RoomLogEntry e, ExposureUnits units)
        {
            // Area goes in as a double from Whole, so Show prints it with no decimals.
            var cells = new List<object> { e.Name, Whole(e.AreaSf) };
            for (int d = 0; d < 8; d++)
            {
                // LF is a decimal so Show prints it to one decimal place; SF is a double so it
                // prints whole. Both cells stay blank when the length is under the 0.05 cut-off.
                if (units != ExposureUnits.Sf) cells.Add(e.Lf[d] >= 0.05 ? (object)(decimal)Tenth(e.Lf[d]) : string.Empty);
                if (units != ExposureUnits.Lf) cells.Add(e.Lf[d] >= 0.05 ? (object)Whole(e.Sf(d)) : string.Empty);
            }
            // Wall height goes in as a decimal rounded to two places.
            cells.Add((decimal)System.Math.Round((decimal)e.WallHeightFt, 2));
            cells.Add(SourceNote(e.Source));
            // Date with a 12-hour clock and AM/PM marker, in invariant form.
            cells.Add(e.Checked.ToString("yyyy-MM-dd h:mm tt", CultureInfo.InvariantCulture));
            return cells;
        }

        public static IReadOnlyList<object> TotalCells(RoomLog log, ExposureUnits units)
        {
            // The label counts the rooms in the whole log and uses "room" only for exactly one.
            // The area total adds the already-rounded whole areas, so it equals the sum of the
            // shown column.
            var cells = new List<object>
            {
                "Total (" + log.Entries.Count.ToString(CultureInfo.InvariantCulture)
                    + (log.Entries.Count == 1 ? " room)" : " rooms)"),
                log.Entries.Sum(e => Whole(e.AreaSf))
            };
            for (int d = 0; d < 8; d++)
            {
                // Only rooms at or above the cut-off in this direction are summed. If none are,
                // the cell is blank rather than 0.
                var on = log.Entries.Where(e => e.Lf[d] >= 0.05).ToList();
                // Summing the Tenth values as decimals keeps the total equal to the sum of the
                // figures shown in the rows.
                if (units != ExposureUnits.Sf) cells.Add(on.Count > 0 ? (object)on.Sum(e => (decimal)Tenth(e.Lf[d])) : string.Empty);
                if (units != ExposureUnits.Lf) cells.Add(on.Count > 0 ? (object)on.Sum(e => Whole(e.Sf(d))) : string.Empty);
            }
            // Three blanks keep the total row the same width as Headers.
            cells.Add(string.Empty); // wall height
            cells.Add(string.Empty); // source
            cells.Add(string.Empty); // checked
            return cells;
        }

        /// <summary>
        /// The table as tab-separated text, one line per room plus the total, for
        /// the Copy table button. Tabs rather than commas: Excel and Sheets both
        /// paste them into separate cells, and names can hold a comma.
        /// </summary>
        /// <param name="rows">Copy one room rather than the whole table.</param>
        public static string CopyTable(RoomLog log, ExposureUnits units, IEnumerable<RoomLogEntry> rows = null)
        {
            // Lines end in CRLF and the header line always comes first.
            var sb = new StringBuilder();
            sb.Append(string.Join("\t", Headers(units))).Append("\r\n");
            // When rows is given, only those entries are written.
            foreach (RoomLogEntry e in (rows ?? log.Entries).ToList())
            {
                sb.Append(string.Join("\t", Cells(e, units).Select(Show))).Append("\r\n");
            }

            // The total row covers the whole log, so it is added only when the whole table is
            // copied.
            if (rows == null)
            {
                sb.Append(string.Join("\t", TotalCells(log, units).Select(Show))).Append("\r\n");
            }
            return sb.ToString();
        }

        public static string Show(object cell)
        {
            // The format follows the cell's type as set by Cells and TotalCells: decimal prints to
            // one decimal place and double to none. Anything else goes through invariant
            // conversion, with null giving an empty string.
            if (cell is decimal dd) return dd.ToString("0.0", CultureInfo.InvariantCulture);
            if (cell is double d) return d.ToString("0", CultureInfo.InvariantCulture);
            return System.Convert.ToString(cell, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
