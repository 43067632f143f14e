using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RevitTools.Core.Json;
using RevitTools.Core.Xlsx;

namespace RevitTools.Core.OutsideAir
{
    /// <summary>
    /// The space-type rate table of the outside-air tool:
    /// space type, cfm per person (Rp), cfm per sq ft (Ra), people per
    /// 1,000 sq ft, and the words to match room names with.
    /// </summary>
    public sealed class RateTable
    {
        public List<RateRow> Rows { get; } = new List<RateRow>();

        public static readonly string[] Headings =
            new string[] { "Space type", "Rp (cfm per person)", "Ra (cfm per sq ft)",
                           "People per 1,000 sq ft", "Match room names with" };

        /// <summary>Rp above this gets a warning (not a problem).</summary>
        public const double HighRp = 25.0;
        /// <summary>Ra above this gets a warning (not a problem).</summary>
        public const double HighRa = 2.0;
        /// <summary>People above this gets a warning (not a problem).</summary>
        public const double HighPeople = 200.0;

        /// <summary>
        /// Recheck every row. A missing name or a duplicate name is a
        /// problem; an Rp, Ra or people value that is not a usable number
        /// is a problem too; a value above the warning limit is a
        /// warning, not a problem.
        /// </summary>
        public void Validate()
        {
            // Names are compared trimmed and case-insensitively, so "Office" and " office "
            // collide. The first of them stays clean; each later one gets "Duplicate name".
            Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (RateRow row in Rows)
            {
                // Results are rebuilt from scratch, so a fixed value loses its old problem. AllOk
                // reflects only the last run.
                row.Problems.Clear();
                row.Warnings.Clear();

                string name = (row.Name ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    row.Problems[RateColumn.Name] = "Type a name";
                }
                else if (seen.ContainsKey(name))
                {
                    row.Problems[RateColumn.Name] = "Duplicate name";
                }
                else
                {
                    seen[name] = 1;
                }

                // A name problem and number problems are stored under different columns, so one
                // row can carry several at once.
                Check(row, RateColumn.Rp, row.RpText, "Rp", HighRp);
                Check(row, RateColumn.Ra, row.RaText, "Ra", HighRa);
                Check(row, RateColumn.People, row.PeopleText, "People per 1,000 sq ft", HighPeople);
            }
        }

        /// <summary>
        /// Records a problem when the text is not a usable number, or a
        /// warning when the number is above <paramref name="high"/>.
        /// </summary>
        private static void Check(RateRow row, RateColumn column, string text, string label, double high)
        {
            string problem;
            double? value = ParseNumber(text, out problem);
            if (problem != null)
            {
                row.Problems[column] = label + " " + problem;
                return;
            }
            // The limit itself passes. For example, Rp 25 gives no warning, but 25.1 does.
            if (value > high)
            {
                row.Warnings.Add(label + " " + Format(value.Value) + " is high: check it");
            }
        }

        /// <summary>
        /// True when every row is correct (as recorded by the last
        /// <see cref="Validate"/>). An empty table is not OK.
        /// </summary>
        public bool AllOk
        {
            get { return Rows.Count > 0 && Rows.All(r => r.IsOk); }
        }

        /// <summary>
        /// If <paramref name="t"/> holds the letter O or l (or I) in place
        /// of a digit (for example "O.O6"), name each such letter and the
        /// digit it was meant to be. Returns ": it has a letter O. Use the
        /// number 0, as in 0.06" or an empty string when there is no
        /// letter, or when the text would still not be a number with the
        /// letters replaced.
        /// </summary>
        private static string LetterHint(string t)
        {
            List<(string name, string digit)> found = new List<(string, string)>();
            StringBuilder fixedText = new StringBuilder();
            foreach (char c in t)
            {
                char digit;
                switch (c)
                {
                    case 'O':
                    case 'o':
                        digit = '0';
                        break;
                    case 'l':
                    case 'I':
                        digit = '1';
                        break;
                    default:
                        digit = c;
                        break;
                }
                if (digit != c)
                {
                    string name = c == 'o' ? "O" : c.ToString();
                    if (!found.Any(x => x.name == name))
                    {
                        found.Add((name, digit.ToString()));
                    }
                }
                fixedText.Append(digit);
            }
            double ignored;
            // A hint is given only if the text parses once swapped. "O.O6" becomes 0.06 and gets a
            // hint; "abc" gives no hint.
            if (found.Count == 0 || !double.TryParse(fixedText.ToString(),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out ignored))
            {
                return string.Empty;
            }
            // "Ol" names both letters and gives "Use the numbers 0 and 1, as in 01".
            List<string> digits = found.Select(x => x.digit).Distinct().ToList();
            return ": it has " + string.Join(" and ", found.Select(x => "a letter " + x.name))
                + ". Use the number" + (digits.Count == 1 ? " " : "s ")
                + string.Join(" and ", digits) + ", as in " + fixedText;
        }

        /// <summary>
        /// Reads one typed number. Null with <paramref name="problem"/> set
        /// for anything that is not an ordinary non-negative number in the
        /// invariant (dot decimal) format. Any comma is reported, because
        /// it may be meant as a decimal comma.
        /// </summary>
        public static double? ParseNumber(string text, out string problem)
        {
            problem = null;
            // The text must be trimmed here, because NumberStyles.AllowDecimalPoint allows no
            // surrounding spaces.
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                problem = "is blank";
                return null;
            }
            // Commas are caught before parsing, because "0,06" is most likely a decimal comma and
            // not a thousands separator.
            if (t.IndexOf(',') >= 0)
            {
                problem = "has a comma: use a dot for the decimal point, for example 0.06";
                return null;
            }
            // This gives a clearer message than the generic one. Without AllowLeadingSign, "-1"
            // would fail the parse anyway.
            if (t.StartsWith("-", StringComparison.Ordinal))
            {
                problem = "cannot be negative";
                return null;
            }
            double v;
            // Only the decimal point is allowed, so "+1", "1e3" and "1 000" fail. Only finite
            // values get through.
            if (!double.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v)
                || double.IsNaN(v) || double.IsInfinity(v))
            {
                problem = "is not a number" + LetterHint(t);
                return null;
            }
            return v;
        }

        /// <summary>Invariant text for display: rates carry three decimals at most.</summary>
        public static string Format(double value)
        {
            // For example, 0.06 shows as "0.06", 1.23456 as "1.235" and 2.0 as "2".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>Round-trip invariant text, for the fingerprint.</summary>
        internal static string Exact(double value)
        {
            // "R" keeps every digit, so two rates that Format shows the same still give different
            // fingerprints.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A fingerprint of the rows: name, Rp, Ra, people and the
        /// match words of each one, in order, as hex SHA-256 (invariant
        /// culture, values round-tripped exactly), so a change to any
        /// rate or match word can be noticed.
        /// </summary>
        public string Fingerprint()
        {
            StringBuilder sb = new StringBuilder();
            foreach (RateRow r in Rows)
            {
                // Names and match words are lowercased, so a change of case alone leaves the
                // fingerprint as it was. Row order does count. A rate with no parsed value
                // contributes its raw text.
                sb.Append((r.Name ?? string.Empty).Trim().ToLowerInvariant()).Append('|')
                  .Append(r.Rp.HasValue ? Exact(r.Rp.Value) : r.RpText.Trim()).Append('|')
                  .Append(r.Ra.HasValue ? Exact(r.Ra.Value) : r.RaText.Trim()).Append('|')
                  .Append(r.PeoplePer1000.HasValue ? Exact(r.PeoplePer1000.Value) : r.PeopleText.Trim()).Append('|')
                  .Append(string.Join(",", r.MatchWords.Select(w => w.ToLowerInvariant()))).Append('\n');
            }
            using (SHA256 sha = SHA256.Create())
            {
                // The result is 64 lowercase hex characters.
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))
                    .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        // ---- Readers: text, sheet, CSV, JSON --------------------------

        /// <summary>Rows read from text, or a problem when nothing usable.</summary>
        public sealed class ReadResult
        {
            public List<RateRow> Rows { get; } = new List<RateRow>();
            public List<string> Notes { get; } = new List<string>();
            public string Problem { get; set; }
        }

        /// <summary>
        /// Reads rows from pasted text. Tabs win when any line has one
        /// (that is how Excel hands over a copied range, empty cells
        /// included); otherwise commas separate, with double quotes
        /// around a cell that holds one. A first row that looks like
        /// headings is skipped and mentioned. The reader only reads: it
        /// changes nothing anywhere.
        /// </summary>
        public static ReadResult ReadText(string text)
        {
            ReadResult result = new ReadResult();
            List<string> lines = SplitLines(text ?? string.Empty);
            if (lines.Count == 0)
            {
                result.Problem = "There was nothing to read. Copy the rows in Excel and paste again.";
                return result;
            }

            // A single tab anywhere switches every line to tab splitting. A comma-only line in the
            // same paste then reads as one cell.
            bool tab = lines.Any(l => l.IndexOf('\t') >= 0);
            // Splitting on tabs keeps empty cells, so a blank Rp still leaves Ra in the third
            // position.
            List<List<string>> rows = lines.Select(l => tab
                ? l.Split('\t').Select(c => c.Trim()).ToList()
                : SplitCsv(l)).ToList();

            if (rows.All(r => r.Count < 2))
            {
                result.Problem = "The text has one column. Copy at least the space type and the "
                    + "rates from Excel (the columns arrive separated by tabs), or use the form.";
                return result;
            }

            if (LooksLikeHeading(rows[0]))
            {
                rows.RemoveAt(0);
                result.Notes.Add("The first row looked like column headings, so it was skipped.");
            }

            bool tooWide = false;
            foreach (List<string> cells in rows)
            {
                // Rows of nothing but empty cells, such as "\t\t", are dropped without a note.
                if (cells.All(c => c.Length == 0)) continue;
                if (cells.Count > 5) tooWide = true;
                result.Rows.Add(new RateRow
                {
                    Name = Cell(0),
                    RpText = Cell(1), RaText = Cell(2), PeopleText = Cell(3),
                    Match = Cell(4)
                });
                string Cell(int i) { return i < cells.Count ? cells[i] : string.Empty; }
            }
            if (tooWide)
            {
                result.Notes.Add("Some rows had more than 5 columns. Only the first 5 "
                    + "were read: space type, Rp, Ra, people per 1,000 sq ft, match words.");
            }
            // This also catches a paste that held only a heading row.
            if (result.Rows.Count == 0)
            {
                result.Problem = "There was nothing to read. Copy the rows in Excel and paste again.";
            }
            return result;
        }

        /// <summary>
        /// Rows from an .xlsx sheet: one row per sheet row, the first
        /// five columns as Name, Rp, Ra, people and match words.
        /// </summary>
        public static ReadResult ReadSheet(XlsxSheet sheet)
        {
            return ReadText(SheetText(sheet, 5));
        }

        /// <summary>
        /// The used part of the sheet as paste text: the first
        /// <paramref name="columns"/> cells of every non-empty row, cells
        /// separated by tabs, rows by line feeds. Tabs, carriage returns
        /// and line feeds inside a cell become spaces.
        /// </summary>
        public static string SheetText(XlsxSheet sheet, int columns)
        {
            if (sheet == null) throw new ArgumentNullException("sheet");
            StringBuilder sb = new StringBuilder();
            for (int r = 1; r <= sheet.MaxRow; r++)
            {
                List<string> cells = new List<string>();
                for (int c = 1; c <= columns; c++)
                {
                    // A tab or line break inside a cell would split the cell or the row when
                    // ReadText reads the text back.
                    cells.Add(sheet.Text(r, c)
                        .Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim());
                }
                // Rows and columns are 1-based. Only the first columns are read, so the "more than
                // 5 columns" note never comes from a sheet.
                if (cells.All(x => x.Length == 0)) continue;
                sb.Append(string.Join("\t", cells)).Append('\n');
            }
            return sb.ToString();
        }

        private static bool LooksLikeHeading(List<string> cells)
        {
            // Real values parse as numbers; the words in the first cell
            // give the heading away. A heading has no number among the
            // three rate cells.
            int numeric = cells.Skip(1).Take(3).Count(c => { string p; return ParseNumber(c, out p).HasValue; });
            string first = cells.Count > 0 ? cells[0] : string.Empty;
            string lower = first.ToLowerInvariant();
            // A first data row with blank or unreadable rates and a name holding one of these
            // words, such as "Storage type", is skipped as a heading too.
            return numeric == 0 && (lower.Contains("space") || lower.Contains("type")
                || lower.Contains("name") || lower.Contains("occupancy") || lower.Contains("category"));
        }

        internal static List<string> SplitLines(string text)
        {
            // "\r\n" is replaced before lone '\r', otherwise every CRLF would leave an empty line.
            // Lines holding only spaces are dropped.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                .Where(l => l.Trim().Length > 0).ToList();
        }

        /// <summary>
        /// One CSV line: commas separate, a field in double quotes keeps
        /// its commas, and a pair of double quotes inside one stands for
        /// a single double quote (the form's own escaping, and Excel's).
        /// </summary>
        internal static List<string> SplitCsv(string line)
        {
            List<string> out_ = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                // Quotes toggle anywhere in a field. a"b,c"d reads as one cell, "ab,cd". An
                // unclosed quote runs to the end of the line.
                if (quoted)
                {
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else cell.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { out_.Add(cell.ToString().Trim()); cell.Clear(); }
                else cell.Append(ch);
            }
            // The result always has at least one cell. A trailing comma adds an empty last cell.
            out_.Add(cell.ToString().Trim());
            return out_;
        }

        // ---- Writers: form CSV, table CSV -----------------------------

        /// <summary>The import form: the header row.</summary>
        public static string FormCsv()
        {
            // "People per 1,000 sq ft" holds a comma, so it is written quoted. ReadText skips this
            // row as a heading because "Space type" contains "space".
            return string.Join(",", Headings.Select(CsvField)) + "\r\n";
        }

        public string ToCsv()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(FormCsv());
            foreach (RateRow r in Rows)
            {
                // The typed texts are written, not the parsed values, so unfixed entries survive
                // the round trip.
                sb.Append(string.Join(",", new[] { r.Name, r.RpText, r.RaText, r.PeopleText, r.Match }
                    .Select(CsvField))).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Cell text as CSV: returned as it is unless it holds a comma, a
        /// double quote or a line break, in which case it is wrapped in
        /// double quotes with the double quotes doubled up. This is the
        /// convention the reader reverses.
        /// </summary>
        private static string CsvField(string value)
        {
            string v = value ?? string.Empty;
            if (v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return v;
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }

        // ---- JSON round trip ------------------------------------------

        public JsonObject ToJson()
        {
            JsonObject o = new JsonObject();
            // Rates are stored as text so that invalid entries come back exactly as typed.
            o.Add("rows", Rows.Select(r => (object)new JsonObject
            {
                { "name", r.Name }, { "rp", r.RpText }, { "ra", r.RaText },
                { "people", r.PeopleText }, { "match", r.Match }
            }).ToList());
            return o;
        }

        public static RateTable FromJson(JsonObject o)
        {
            RateTable table = new RateTable();
            List<object> rows = o?.Get("rows") as List<object>;
            if (rows != null)
            {
                foreach (JsonObject r in rows.OfType<JsonObject>())
                {
                    table.Rows.Add(new RateRow
                    {
                        Name = r.Get("name") as string ?? string.Empty,
                        RpText = r.Get("rp") as string ?? string.Empty,
                        RaText = r.Get("ra") as string ?? string.Empty,
                        PeopleText = r.Get("people") as string ?? string.Empty,
                        Match = r.Get("match") as string ?? string.Empty
                    });
                }
            }
            // This fills Problems and Warnings, so AllOk is meaningful right after loading.
            table.Validate();
            return table;
        }
    }
}
