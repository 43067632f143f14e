/*
 * Holds the demand curve as rows of typed text and checks, exchanges and fingerprints them.
 * Validate clears each row's problems and refills them from parsing and the ordering rules. Gpm
 * reads only rows that report IsOk and have a WSFU, and draws straight lines between them from an
 * implied origin at zero. ReadRows turns pasted Excel or CSV text into new rows. ToJson and
 * FromJson keep only the texts, and Fingerprint feeds FixtureValues' approval check, so an edited
 * cell undoes an approval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Json;
using RevitTools.Core.OutsideAir;

namespace RevitTools.Core.Fixtures
{
    /// <summary>The flushometer demand curve: WSFU against the gpm a flush
    /// tank or flush valve needs at that demand.</summary>
    public sealed class CurveTable
    {
        /// <summary>
        /// Column order here is the order ToCsv writes the cells and the order ReadRows expects
        /// them.
        /// </summary>
        public static readonly string[] Headings =
            { "WSFU", "GPM flush tank", "GPM flush valve" };

        public List<CurveRow> Rows { get; } = new List<CurveRow>();

        public static string FormCsv()
        {
            // Each heading is wrapped in double quotes and the line ends in CRLF, so the result is
            // a one-line blank form.
            return string.Join(",", System.Linq.Enumerable.Select(Headings,
                h => "\"" + h + "\"")) + "\r\n";
        }

        public string ToCsv()
        {
            // Each row's three texts go out as typed, quoted, one CRLF-ended line per row, under
            // the heading line.
            string body = string.Concat(System.Linq.Enumerable.Select(Rows,
                r => "\"" + r.WsfuText
                    + "\",\"" + r.TankText
                    + "\",\"" + r.ValveText
                    + "\"\r\n"));
            return FormCsv() + body;
        }

        /// <summary>WSFU must rise down the table, and GPM must not fall.</summary>
        public void Validate()
        {
            double? lastWsfu = null, lastTank = null, lastValve = null;
            foreach (CurveRow r in Rows)
            {
                r.Problems.Clear();
                // Every cell is parsed only for its complaint: a non-null why becomes a problem
                // prefixed with the column name.
                foreach (var c in new[] { (r.WsfuText, "WSFU"), (r.TankText, "GPM flush tank"),
                    (r.ValveText, "GPM flush valve") })
                {
                    string why;
                    OutsideAir.RateTable.ParseNumber(c.Item1, out why);
                    if (why != null) r.Problems.Add(c.Item2 + " " + why);
                }
                // A row that breaks the order does not move the baseline, so later rows are still
                // compared with the last good one: WSFU 10, 5, 20 flags only the 5, and 20 is
                // checked against 10. Rows with no WSFU are passed over without resetting it.
                if (r.Wsfu.HasValue && lastWsfu.HasValue)
                {
                    if (r.Wsfu.Value <= lastWsfu.Value)
                        r.Problems.Add("WSFU must be larger than the row above");
                    else lastWsfu = r.Wsfu;
                }
                else if (r.Wsfu.HasValue) lastWsfu = r.Wsfu;
                // GPM may stay level between rows (equal is allowed) but may not drop; the same
                // baseline rule as WSFU applies.
                if (r.Tank.HasValue && lastTank.HasValue)
                {
                    if (r.Tank.Value < lastTank.Value)
                        r.Problems.Add("GPM flush tank falls: check it");
                    else lastTank = r.Tank;
                }
                else if (r.Tank.HasValue) lastTank = r.Tank;
                if (r.Valve.HasValue && lastValve.HasValue)
                {
                    if (r.Valve.Value < lastValve.Value)
                        r.Problems.Add("GPM flush valve falls: check it");
                    else lastValve = r.Valve;
                }
                else if (r.Valve.HasValue) lastValve = r.Valve;
            }
        }

        public bool AllOk
        {
            // At least two rows are needed, so a single-row curve is never all right however good
            // its values are.
            get { return Rows.Count >= 2 && System.Linq.Enumerable.All(Rows, r => r.IsOk); }
        }

        public double MaxWsfu
        {
            get
            {
                // With no row carrying a WSFU this gives 0 rather than throwing on an empty
                // sequence.
                return System.Linq.Enumerable.DefaultIfEmpty(Rows
                    .Where(r => r.Wsfu.HasValue).Select(r => r.Wsfu.Value), 0).Max();
            }
        }

        /// <summary>GPM at a demand. Between two rows it rides the straight
        /// line between them: a curve, not a staircase. Null beyond the
        /// table or where a row has no figure to ride.</summary>
        public double? Gpm(double wsfu, bool valve)
        {
            // Only rows that report IsOk and hold both a WSFU and a figure in the chosen column
            // count, sorted by WSFU.
            var points = Rows.Where(r => r.IsOk && r.Wsfu.HasValue)
                .Select(r => new { Wsfu = r.Wsfu.Value,
                    Gpm = valve ? r.Valve : r.Tank })
                .Where(p => p.Gpm.HasValue)
                .OrderBy(p => p.Wsfu).Select(p => (p.Wsfu, p.Gpm.Value)).ToList();
            // A negative demand, or no usable points, gives null; zero demand gives 0 before any
            // row is consulted.
            if (points.Count == 0 || wsfu < 0) return null;
            if (wsfu <= 0) return 0;
            // Anything above the last point, beyond a 1e-9 allowance, is off the table and gives
            // null.
            if (wsfu > points[points.Count - 1].Item1 + 1e-9) return null;
            (double w, double g) below = (0, 0);
            foreach (var p in points)
            {
                if (wsfu <= p.Item1 + 1e-9)
                {
                    // The segment runs from the previous point, starting at (0, 0). With points
                    // (10, 20) and (20, 30): demand 5 gives 0 + 20 × 5 / 10 = 10, demand 15 gives
                    // 20 + 10 × 5 / 10 = 25. A zero-width span returns that point's GPM.
                    double span = p.Item1 - below.Item1;
                    return span <= 0 ? p.Item2
                        : below.Item2 + (p.Item2 - below.Item2) * (wsfu - below.Item1) / span;
                }
                below = p;
            }
            return null;
        }

        public string Fingerprint()
        {
            var sb = new System.Text.StringBuilder();
            foreach (CurveRow row in Rows)
            {
                // A cell with a value contributes RateTable.Exact of it, otherwise its trimmed
                // text; cells are split by '|' and rows by a newline before hashing.
                sb.Append(row.Wsfu.HasValue ? RateTable.Exact(row.Wsfu.Value) : row.WsfuText.Trim()).Append('|');
                sb.Append(row.Tank.HasValue ? RateTable.Exact(row.Tank.Value) : row.TankText.Trim()).Append('|');
                sb.Append(row.Valve.HasValue ? RateTable.Exact(row.Valve.Value) : row.ValveText.Trim()).Append('\n');
            }
            return FixtureTable.Hash(sb.ToString());
        }

        public static FixtureTable.ReadResult ReadRows(string text, List<CurveRow> into)
        {
            var result = new FixtureTable.ReadResult();
            List<string> lines = RateTable.SplitLines(text ?? string.Empty);
            if (lines.Count == 0)
            {
                result.Problem = "There was nothing to read. Copy the rows in Excel and paste again.";
                return result;
            }

            // One tab anywhere makes every line split on tabs, trimmed; otherwise each line goes
            // through RateTable.SplitCsv.
            bool tab = System.Linq.Enumerable.Any(lines, l => l.IndexOf('\t') >= 0);
            var rows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(lines,
                l => tab
                    ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(l.Split('\t'), c => c.Trim()))
                    : RateTable.SplitCsv(l)));
            // Refused only when every line has fewer than two cells.
            if (System.Linq.Enumerable.All(rows, r => r.Count < 2))
            {
                result.Problem = "The text has one column. Copy the WSFU and GPM columns from Excel.";
                return result;
            }
            // The first row is treated as headings when its first two cells are non-empty and
            // neither parses as a number.
            if (System.Linq.Enumerable.All(System.Linq.Enumerable.Take(rows[0], 2),
                c => c.Length > 0 && !RateTable.ParseNumber(c, out _).HasValue))
            {
                rows.RemoveAt(0);
                result.Notes.Add("The first row looked like column headings, so it was skipped.");
            }
            foreach (List<string> cells in rows)
            {
                // Blank rows are dropped; a short row gets empty text for its missing cells.
                if (System.Linq.Enumerable.All(cells, c => c.Length == 0)) continue;
                into.Add(new CurveRow
                {
                    WsfuText = Cell(0), TankText = Cell(1), ValveText = Cell(2)
                });
                string Cell(int i) { return i < cells.Count ? cells[i] : string.Empty; }
            }
            // Rows are appended to the caller's list, and this problem is set only if that list is
            // still empty afterwards.
            if (into.Count == 0) result.Problem = "There were no rows below the headings.";
            return result;
        }

        public JsonObject ToJson()
        {
            var o = new JsonObject();
            var list = new List<object>();
            foreach (CurveRow r in Rows)
            {
                // Only the typed texts are stored; values are re-derived from them after loading.
                var row = new JsonObject();
                row.Add("wsfu", r.WsfuText); row.Add("tank", r.TankText); row.Add("valve", r.ValveText);
                list.Add(row);
            }
            o.Add("curve", list);
            return o;
        }

        public static CurveTable FromJson(JsonObject o)
        {
            var t = new CurveTable();
            // A null object or a missing "curve" entry gives an empty table; entries that are not
            // objects are skipped, and missing keys become empty texts.
            var list = o?.Get("curve") as List<object>;
            if (list != null)
                foreach (JsonObject row in System.Linq.Enumerable.OfType<JsonObject>(list))
                    t.Rows.Add(new CurveRow
                    {
                        WsfuText = row.Get("wsfu") as string ?? string.Empty,
                        TankText = row.Get("tank") as string ?? string.Empty,
                        ValveText = row.Get("valve") as string ?? string.Empty
                    });
            return t;
        }
    }
}
