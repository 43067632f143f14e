/*
 * Holds the user's table of fixture values, one FixtureRow per fixture. Each row keeps its DFU,
 * WSFU, flush-valve answer and match words as typed text and parses them when read. Validate fills
 * each row's problems and warnings, and ReadText turns pasted Excel or comma text into rows.
 * ToCsv, ToJson and FromJson write and read the same five text fields. Fingerprint hashes the
 * parsed values so that a change can be detected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RevitTools.Core.Json;
using RevitTools.Core.OutsideAir;

namespace RevitTools.Core.Fixtures
{
   /// <summary>One row of the fixture values table. Name, DFU and WSFU are needed. Flush valve and the match words are not, and without them the row matches by name alone.</summary>
   public sealed class FixtureRow
   {
      public string Name { get; set; } = string.Empty;
      public string DfuText { get; set; } = string.Empty;
      public string WsfuText { get; set; } = string.Empty;
      public string ValveText { get; set; } = string.Empty;
      /// <summary>
      /// Holds comma- or semicolon-separated words, which MatchWords splits.
      /// </summary>
      public string Match { get; set; } = string.Empty;
      /// <summary>
      /// Each read parses the text again and gives null when RateTable.ParseNumber finds no number.
      /// The reason it reports is dropped here.
      /// </summary>
      public double? Dfu { get { return RateTable.ParseNumber(DfuText, out _); } }
      public double? Wsfu { get { return RateTable.ParseNumber(WsfuText, out _); } }
      /// <summary>Flush valve is yes. Any other answer counts as a flush tank.</summary>
      public bool FlushValve { get { return FixtureTable.IsYes(ValveText); } }
      /// <summary>
      /// Problems are keyed by column, so each column holds at most one message, the last one set.
      /// </summary>
      public Dictionary<FixtureColumn, string> Problems { get; } = new Dictionary<FixtureColumn, string>();
      public List<string> Warnings { get; } = new List<string>();
      public bool IsOk { get { return Problems.Count == 0; } }

      /// <summary>The words to match a fixture name with, on top of the fixture name itself.</summary>
      public IReadOnlyList<string> MatchWords
      {
         // Example: "WC; toilet, ,urinal" gives WC, toilet and urinal. Pieces that are empty or
         // only whitespace are dropped.
         get { return (Match ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).Where(w => w.Length > 0).ToList(); }
      }
   }

   /// <summary>
   /// The saved fixture values. High values only warn; a missing name, a bad number or an unclear flush answer is a problem.
   /// </summary>
   public sealed class FixtureTable
   {
      public List<FixtureRow> Rows { get; } = new List<FixtureRow>();

      /// <summary>
      /// The column order here is the order ReadText reads cells and ToCsv writes them.
      /// </summary>
      public static readonly string[] Headings = { "Fixture", "DFU", "WSFU", "Flush valve (yes or no)", "Match family or type names with" };

      /// <summary>
      /// Values above these only raise a warning, never a problem.
      /// </summary>
      public const double HighDfu = 10;
      public const double HighWsfu = 15;

      public static bool IsYes(string text)
      {
         string value = (text ?? string.Empty).Trim().ToLowerInvariant();
         // Only yes, y, true and 1 count, trimmed and in any case. A blank reads as no.
         return value == "yes" || value == "y" || value == "true" || value == "1";
      }

      public void Validate()
      {
         // Names are compared trimmed and without regard to case. The first of a duplicate pair
         // passes, and each later one gets the problem.
         HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         foreach (FixtureRow row in Rows)
         {
            // Clearing first lets Validate run again after edits without leaving old messages
            // behind.
            row.Problems.Clear();
            row.Warnings.Clear();
            string name = (row.Name ?? string.Empty).Trim();
            if (name.Length == 0) { row.Problems[FixtureColumn.Name] = "Type a name"; }
            else if (!seen.Add(name)) { row.Problems[FixtureColumn.Name] = "Duplicate name"; }
            Check(row, FixtureColumn.Dfu, row.DfuText, "DFU", HighDfu);
            Check(row, FixtureColumn.Wsfu, row.WsfuText, "WSFU", HighWsfu);
            string valve = (row.ValveText ?? string.Empty).Trim().ToLowerInvariant();
            // A blank answer passes and means flush tank. Only the listed yes and no forms pass,
            // so "maybe" is a problem even though IsYes would read it as no.
            if (valve.Length > 0 && valve != "yes" && valve != "y" && valve != "no" && valve != "n" && valve != "true" && valve != "false" && valve != "1" && valve != "0")
            {
               row.Problems[FixtureColumn.Valve] = "Type yes or no";
            }
         }
      }

      private static void Check(FixtureRow row, FixtureColumn column, string text, string label, double high)
      {
         double? value = RateTable.ParseNumber(text, out string problem);
         // A parse problem wins, and the high check runs only on a number that parsed. A null
         // value compared with > is false, so it never warns.
         if (problem != null)
         {
            row.Problems[column] = label + " " + problem;
         }
         else if (value > high)
         {
            row.Warnings.Add(label + " " + RateTable.Format(value.Value) + " is high: check it");
         }
      }

      /// <summary>
      /// An empty table is not OK.
      /// </summary>
      public bool AllOk { get { return Rows.Count > 0 && Rows.All(r => r.IsOk); } }

      /// <summary>A hash of the values, so that a change to any of them can be told.</summary>
      public string Fingerprint()
      {
         StringBuilder b = new StringBuilder();
         foreach (FixtureRow row in Rows)
         {
            // Names are trimmed and lower-cased, numbers that did not parse fall back to their
            // trimmed text, and the flush answer is reduced to valve or tank. So "Y" and "yes"
            // hash alike. Row order changes the hash.
            b.Append((row.Name ?? string.Empty).Trim().ToLowerInvariant()).Append('|')
               .Append(row.Dfu == null ? row.DfuText.Trim() : RateTable.Exact(row.Dfu.Value)).Append('|')
               .Append(row.Wsfu == null ? row.WsfuText.Trim() : RateTable.Exact(row.Wsfu.Value)).Append('|')
               .Append(row.FlushValve ? "valve" : "tank").Append('|').Append(string.Join(",", row.MatchWords.Select(w => w.ToLowerInvariant()))).Append('\n');
         }
         return Hash(b.ToString());
      }

      internal static string Hash(string text)
      {
         // Gives SHA-256 of the UTF-8 text as 64 lower-case hex characters.
         using (SHA256 sha = SHA256.Create()) { return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture))); }
      }

      /// <summary>
      /// Read pasted text. Excel copies come in with tabs between columns; hand-made text comes in with commas.
      /// A row of headings, if there is one, is noticed and dropped rather than reported wrongly.
      /// </summary>
      public static ReadResult ReadText(string text)
      {
         ReadResult result = new ReadResult();
         List<string> lines = RateTable.SplitLines(text ?? string.Empty);
         if (lines.Count == 0)
         {
            result.Problem = "There was nothing to read. Copy the rows in Excel and paste again.";
            return result;
         }
         // If any line holds a tab, every line is split on tabs. Otherwise each line is read as
         // CSV.
         bool tab = lines.Any(l => l.IndexOf('\t') >= 0);
         List<List<string>> rows = lines.Select(l => tab ? l.Split('\t').Select(c => c.Trim()).ToList() : RateTable.SplitCsv(l)).ToList();
         // Reading stops here only when every row has fewer than two cells.
         if (rows.All(r => r.Count < 2))
         {
            result.Problem = "The text has one column. Copy the fixture name and its values from Excel (the columns arrive separated by tabs), or use the form.";
            return result;
         }

         List<string> first = rows[0];
         // The first row is taken as headings when its second and third cells, those present, are
         // non-empty and not numbers. "Fixture, DFU, WSFU" is an example.
         if (first.Count > 1 && (first.Skip(1).Take(2).All(c => c.Length > 0 && RateTable.ParseNumber(c, out _) == null)))
         {
            rows.RemoveAt(0);
            result.Notes.Add("The first row looked like column headings, so it was skipped.");
         }

         foreach (List<string> cells in rows)
         {
            // Rows with only empty cells are skipped.
            if (cells.All(c => c.Length == 0))
            {
               continue;
            }
            FixtureRow row = new FixtureRow
            {
               Name = Cell(0), DfuText = Cell(1), WsfuText = Cell(2), ValveText = Cell(3), Match = Cell(4)
            };
            result.Rows.Add(row);
            // Missing trailing cells read as empty text, so a two-column row gives empty WSFU,
            // valve and match.
            string Cell(int i) { return i < cells.Count ? cells[i] : string.Empty; }
         }
         // This is reached when only a heading row or only blank rows were pasted. The rows that
         // are read are not validated here.
         if (result.Rows.Count == 0)
         {
            result.Problem = "There were no rows below the headings.";
         }
         return result;
      }

      public static string FormCsv()
      {
         // Writes only the quoted heading line, for a blank form.
         return string.Join(",", Headings.Select(Quote)) + "\r\n";
      }

      public string ToCsv()
      {
         StringBuilder b = new StringBuilder();
         b.Append(string.Join(",", Headings.Select(Quote))).Append("\r\n");
         foreach (FixtureRow row in Rows)
         {
            // Writes the typed text, not the parsed values. Every field is quoted, with inner
            // quotes doubled.
            b.Append(string.Join(",", new[] { row.Name, row.DfuText, row.WsfuText, row.ValveText, row.Match }.Select(Quote))).Append("\r\n");
         }
         return b.ToString();
      }

      private static string Quote(string s) { return "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\""; }

      public sealed class ReadResult
      {
         public string Problem { get; set; }
         public List<FixtureRow> Rows { get; } = new List<FixtureRow>();
         public List<string> Notes { get; } = new List<string>();
      }

      public JsonObject ToJson()
      {
         JsonObject o = new JsonObject();
         List<object> list = new List<object>();
         foreach (FixtureRow row in Rows)
         {
            JsonObject o2 = new JsonObject();
            // Stores the raw text, so a row with a bad number comes back unchanged and Validate
            // still reports it.
            o2.Add("name", row.Name);
            o2.Add("dfu", row.DfuText);
            o2.Add("wsfu", row.WsfuText);
            o2.Add("valve", row.ValveText);
            o2.Add("match", row.Match);
            list.Add(o2);
         }
         o.Add("fixtures", list);
         return o;
      }

      public static FixtureTable FromJson(JsonObject o)
      {
         FixtureTable table = new FixtureTable();
         // A missing or non-list "fixtures" entry gives an empty table. Items that are not objects
         // are skipped, and fields that are not strings become empty.
         if (o?.Get("fixtures") is List<object> list)
         {
            foreach (JsonObject item in list.OfType<JsonObject>())
            {
               table.Rows.Add(new FixtureRow
               {
                  Name = item.Get("name") as string ?? string.Empty,
                  DfuText = item.Get("dfu") as string ?? string.Empty,
                  WsfuText = item.Get("wsfu") as string ?? string.Empty,
                  ValveText = item.Get("valve") as string ?? string.Empty,
                  Match = item.Get("match") as string ?? string.Empty
               });
            }
         }
         return table;
      }
   }
}
