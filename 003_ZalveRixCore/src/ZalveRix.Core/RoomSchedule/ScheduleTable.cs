using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.RoomSchedule
{
    /// <summary>
    /// The table itself: which rows it has and what goes in each cell.
    ///
    /// It lives apart from the drawing so that the same rows come out of both
    /// the drawn table and the Excel one.
    ///
    /// Every ticked room gets a row. A room with no area prints the words
    /// NOT CLOSED, never a blank.
    /// </summary>
    public static class ScheduleTable
    {
        /// <summary>The heading above the column titles.</summary>
        public const string Title = "ROOM SCHEDULE";

        /// <summary>Printed for a room with nothing underneath it.</summary>
        public const string NotClosed = "NOT CLOSED";

        /// <summary>International foot, to the millimetre (1959). Exact.</summary>
        public const double SquareMetersPerSquareFoot = 0.09290304;

        /// <summary>
        /// Millimetres, centimetres and metres are metric. Any other unit is
        /// scheduled in square feet.
        /// </summary>
        public static bool IsMetric(DrawingUnit unit) =>
            unit != null && (unit.Code == "mm" || unit.Code == "cm" || unit.Code == "m");

        /// <summary>
        /// Cells and Build rely on this order, with the area column fourth.
        /// </summary>
        public static IReadOnlyList<string> Headers(bool metric) =>
            new[] { "LEVEL", "NUMBER", "NAME", metric ? "AREA (m2)" : "AREA (SF)" };

        /// <summary>
        /// The number that is printed, and the number that is totalled - the same
        /// one for both.
        ///
        /// A rounded total is not the rounded sum of the rounded rows. Totalling
        /// what the rows say keeps every total equal to what a reader adds up,
        /// to the last digit.
        ///
        /// Whole square feet for a foot drawing; tenths of a square metre for a
        /// metric one.
        /// </summary>
        public static long Shown(double area, double unitsPerFoot, bool metric)
        {
            // Drawing units squared become square feet.
            double square = area / (unitsPerFoot * unitsPerFoot);
            // This rounds half up. The 1e-9 lifts a value that float error left just under .5. At
            // 12 units per foot, 14,472 gives 100.5 SF, which shows 101. A metric 100 SF gives
            // 92.90304 tenths, which shows 93, read as 9.3 m2.
            return (long)Math.Floor((metric ? square * SquareMetersPerSquareFoot * 10.0 : square) + 0.5 + 1e-9);
        }

        /// <summary>
        /// One decimal, for a metric drawing only.
        /// A foot drawing reads whole square feet, which is how the industry
        /// quotes a room.
        /// </summary>
        public static string Text(long shown, bool metric)
        {
            // Metric values are held in tenths. The invariant culture keeps the comma grouping and
            // the point decimal the same on every machine.
            return metric
                ? (shown / 10.0).ToString("#,##0.0", CultureInfo.InvariantCulture)
                : shown.ToString("#,##0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every row the table prints, for the levels it is being drawn from.
        ///
        /// Ticked rooms only, and never one that still shares its outline with
        /// another.
        /// </summary>
        public static List<ScheduleRow> Rows(
            IEnumerable<ScheduleRoom> rooms, IReadOnlyList<string> levels,
            double unitsPerFoot, bool metric)
        {
            // Neither rooms nor levels may be null. Rooms with a shared outline stay out until
            // they are decided.
            var ticked = rooms.Where(r => r.Ticked && r.Status != RoomStatus.Shared).ToList();

            // The levels come in the order given, then any other level a ticked
            // room names.
            var order = levels.ToList();
            // Extra levels are added in the order their first ticked room appears.
            foreach (string level in ticked.Select(r => r.Level).Distinct())
                if (!order.Contains(level))
                    order.Add(level);

            // A level with nothing ticked drops out, total and all.
            var present = order.Where(l => ticked.Any(r => r.Level == l)).ToList();

            var rows = new List<ScheduleRow>();
            long grand = 0;
            foreach (string level in present)
            {
                long total = 0;
                // Ties on number fall back to the name, in any case.
                foreach (var room in ticked.Where(r => r.Level == level)
                                           .OrderBy(r => r.Number, NaturalOrder.Instance)
                                           .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var row = new ScheduleRow
                    {
                        Kind = ScheduleRowKind.Room,
                        Level = level,
                        Number = room.Number,
                        Name = room.Name,
                    };
                    // A room without an area adds nothing to the total, and it has no AreaShown,
                    // so it stays text everywhere.
                    if (room.HasArea)
                    {
                        long n = Shown(room.Area, unitsPerFoot, metric);
                        row.AreaShown = n;
                        row.AreaText = Text(n, metric);
                        // The rounded shown value is summed, not the raw area.
                        total += n;
                    }
                    else row.AreaText = NotClosed;
                    rows.Add(row);
                }
                // With one level, its total would repeat the grand total, so only the grand total
                // prints.
                if (present.Count > 1)
                    rows.Add(new ScheduleRow
                    {
                        Kind = ScheduleRowKind.LevelTotal, Level = level,
                        TotalLabel = level + " TOTAL", AreaShown = total,
                        AreaText = Text(total, metric),
                    });
                grand += total;
            }
            // The grand total is always last, even with no rows, in which case it is 0.
            rows.Add(new ScheduleRow
            {
                Kind = ScheduleRowKind.GrandTotal, TotalLabel = "GRAND TOTAL",
                AreaShown = grand, AreaText = Text(grand, metric),
            });
            return rows;
        }

        /// <summary>The four cells a row prints, in the order Headers names them.</summary>
        public static IReadOnlyList<object> Cells(ScheduleRow row, bool metric)
        {
            // The Excel sheet gets a real number wherever there is one, in tenths divided back for
            // metric. NOT CLOSED stays as text.
            object area = row.AreaShown is long v ? (object)(metric ? v / 10.0 : v) : row.AreaText;
            return row.Kind == ScheduleRowKind.Room
                ? new object[] { row.Level, row.Number, row.Name, area }
                : new object[] { row.TotalLabel, string.Empty, string.Empty, area };
        }

        /// <summary>
        /// The same rows as a .xlsx - one table, in feet or in metres.
        ///
        /// The area is written as a number, not as text, wherever the row has one.
        /// </summary>
        public static void WriteExcel(string path, IReadOnlyList<ScheduleRow> rows, bool metric) =>
            SimpleXlsx.Write(path, "Room Schedule", Headers(metric),
                rows.Select(r => Cells(r, metric)).ToList());
    }
}
