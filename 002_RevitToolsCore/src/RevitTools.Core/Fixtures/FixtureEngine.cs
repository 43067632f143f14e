/*
 * Counts plumbing fixtures into groups and turns the totals into notes, a one-line summary and a
 * tab table for copying. Run walks each item once. It picks the item's group by level, sanitary
 * system or cold water system, then matches the item's name to a fixture value row with Match. It
 * adds that row's DFU and WSFU to the group, or counts the item as left out when nothing matches
 * or several rows tie. Only after the loop is each group's GPM read from the demand curve at the
 * group's own WSFU, and the overall GPM at the summed WSFU. Notes, Summary and TableText only read
 * a finished FixtureResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RevitTools.Core.Json;
using RevitTools.Core.Marks;
using RevitTools.Core.OutsideAir;

namespace RevitTools.Core.Fixtures
{
   /// <summary>The result of a count.</summary>
   public sealed class FixtureResult
   {
      public string ScopeText { get; set; } = string.Empty;
      public FixtureGroup GroupBy { get; set; }
      /// <summary>
      /// Read counts every input item, including the ones later left out.
      /// </summary>
      public int Read { get; set; }
      /// <summary>
      /// Notes uses this to choose its wording when nothing was read.
      /// </summary>
      public bool NothingSelected { get; set; }
      public List<FixtureTotalRow> Rows { get; } = new List<FixtureTotalRow>();
      public List<FixtureKindRow> Kinds { get; } = new List<FixtureKindRow>();

      /// <summary>
      /// Counted, LeftOut, DFU and WSFU are summed over Rows on each read, so they hold only once
      /// Run has filled Rows. Gpm is set apart from them because it is a curve lookup, not a sum of
      /// the group GPMs.
      /// </summary>
      public int Counted { get { return Rows.Sum(r => r.Count); } }
      public int LeftOut { get { return Rows.Sum(r => r.LeftOut); } }
      public double Dfu { get { return Rows.Sum(r => r.Dfu); } }
      public double Wsfu { get { return Rows.Sum(r => r.Wsfu); } }
      public double? Gpm { get; set; }
      public bool UsedValve { get; set; }
   }

   /// <summary>
   /// The pure counting, sorted out ready to copy, and the one place the quick check wording lives.
   /// No Revit call is in here.
   /// </summary>
   public static class FixtureEngine
   {
      public const string ToolName = "Fixture Unit Totals";

      public const string QuickCheckNotice =
         "Quick check only. Plumbing sizing must still be run for design. Check every number, and the fixture values and demand curve behind it, before you rely on it.";

      public const string NoGroup = "(none)";
      public const string NothingSelectedNote =
         "Nothing is selected. Select fixtures in the model, or pick Whole model.";
      public const string GpmNotAdded =
         "GPM is read from your curve for each group's WSFU, so the group GPMs do not add up to the total.";

      /// <summary>
      /// Match a fixture name to a row, and expose the one place that decides it. The longest matching word wins;
      /// more than one row sharing that word is a tie and is left out for someone to decide.
      /// </summary>
      public static (FixtureRow Row, string Tie) Match(string name, IReadOnlyList<FixtureRow> rows)
      {
         // Both sides are lower-cased with invariant rules, so the match ignores case. A blank
         // name matches nothing.
         string candidate = (name ?? string.Empty).ToLowerInvariant();
         if (candidate.Trim().Length == 0)
         {
            return (null, string.Empty);
         }

         FixtureRow best = null;
         int bestLength = 0;
         List<FixtureRow> tied = new List<FixtureRow>();
         foreach (FixtureRow row in rows)
         {
            // Each row offers its match words plus its own trimmed name. Its score is the length
            // of the longest of these found anywhere inside the name. Example: rows with words
            // "sink" and "mop sink" score 4 and 8 for "Mop Sink 24in", so the second row wins.
            List<string> words = row.MatchWords.Select(w => w.ToLowerInvariant()).ToList();
            string typeName = (row.Name ?? string.Empty).Trim().ToLowerInvariant();
            if (typeName.Length > 0)
            {
               words.Add(typeName);
            }

            int length = words.Where(w => w.Length > 0 && candidate.Contains(w)).Select(w => w.Length).DefaultIfEmpty(0).Max();
            if (length == 0)
            {
               continue;
            }
            // A longer hit restarts the tie list with this row, and an equal hit joins it. A row
            // scoring below the best so far is ignored.
            if (length > bestLength)
            {
               best = row;
               bestLength = length;
               tied.Clear();
               tied.Add(row);
            }
            else if (length == bestLength)
            {
               tied.Add(row);
            }
         }

         if (best == null)
         {
            return (null, string.Empty);
         }
         // Two or more rows at the best length give no row. The second value names them joined
         // with " or ", for example "Lavatory or Sink", and it feeds the left-out note.
         if (tied.Count > 1)
         {
            return (null, string.Join(" or ", tied.Select(t => t.Name)));
         }

         return (best, string.Empty);
      }

      public static FixtureResult Run(FixtureInput input, FixtureValues values, FixtureGroup groupBy)
      {
         FixtureResult result = new FixtureResult
         {
            ScopeText = input.ScopeText, GroupBy = groupBy, Read = input.Items.Count, NothingSelected = input.NothingSelected
         };
         // Groups and kinds are keyed without regard to case, so "Level 1" and "LEVEL 1" share one
         // group under the spelling met first.
         Dictionary<string, FixtureTotalRow> rows = new Dictionary<string, FixtureTotalRow>(StringComparer.OrdinalIgnoreCase);
         // Holds the groups with at least one counted flush-valve fixture. It becomes the valve
         // flag passed to the curve lookup for that group.
         HashSet<string> valveInGroup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         Dictionary<string, FixtureKindRow> kinds = new Dictionary<string, FixtureKindRow>(StringComparer.OrdinalIgnoreCase);
         bool anyValve = false;

         foreach (FixtureItem item in input.Items)
         {
            string group = GroupName(item, groupBy);
            if (!rows.TryGetValue(group, out FixtureTotalRow total))
            {
               rows[group] = total = new FixtureTotalRow { Group = group };
            }
            // Every item's id goes into its group, whether counted or left out, so Ids.Count is
            // the group's full item count.
            total.Ids.Add(item.Id);

            (FixtureRow row, string tie) = Match(item.Name, values.Fixtures.Rows);
            // Unmatched items are keyed with a leading "?", so an unmatched name does not merge
            // with a matched kind of the same name. The stored Name leaves the "?" off.
            string kindName = row != null ? row.Name.Trim() : "?" + item.Name;
            if (!kinds.TryGetValue(kindName, out FixtureKindRow kind))
            {
               // The note is fixed when the kind is first made: a tie names the tied rows, and
               // otherwise it says nothing matches. A non-empty note is what later marks a kind as
               // left out.
               kinds[kindName] = kind = row == null
                  ? new FixtureKindRow
                  {
                     Name = item.Name, Note = tie.Length > 0 ? "Left out: matches " + tie : "Left out: no fixture value matches"
                  }
                  : new FixtureKindRow { Name = row.Name.Trim(), Dfu = row.Dfu, Wsfu = row.Wsfu };
            }
            kind.Count++;

            // A left-out item is counted against its group but adds no units.
            if (row == null)
            {
               total.LeftOut++;
               continue;
            }
            total.Count++;
            // A DFU or WSFU that does not parse adds zero here rather than stopping the count.
            total.Dfu += row.Dfu ?? 0;
            total.Wsfu += row.Wsfu ?? 0;
            // One flush-valve fixture marks its whole group, and the whole result, as flush valve.
            if (row.FlushValve)
            {
               valveInGroup.Add(group);
               anyValve = true;
            }
         }

         // The (none) group sorts last, and the others go in NaturalComparer order. GPM is looked
         // up only here, after every item is in, because it depends on the group's final WSFU.
         foreach (FixtureTotalRow row in rows.Values.OrderBy(r => r.Group == NoGroup ? 1 : 0).ThenBy(r => r.Group, new NaturalComparer()))
         {
            row.UsedValve = valveInGroup.Contains(row.Group);
            row.Gpm = values.Curve.Gpm(row.Wsfu, row.UsedValve);
            result.Rows.Add(row);
         }

         result.UsedValve = anyValve;
         // The total GPM is the curve's value at the summed WSFU. Example: groups at 10 and 20
         // WSFU give the curve value at 30, not the sum of the two group GPMs.
         result.Gpm = values.Curve.Gpm(result.Wsfu, anyValve);
         // Matched kinds come first and left-out kinds after them, each set in natural name order.
         result.Kinds.AddRange(
            kinds.Values.OrderBy(k => k.Note.Length == 0 ? 0 : 1).ThenBy(k => k.Name, new NaturalComparer()));
         return result;
      }

      private static string GroupName(FixtureItem item, FixtureGroup groupBy)
      {
         // Any grouping other than Level or SanitarySystem falls to the cold water system. A null
         // or blank value goes to (none).
         string value = groupBy == FixtureGroup.Level ? item.Level : groupBy == FixtureGroup.SanitarySystem ? item.SanitarySystem : item.ColdWaterSystem;
         return string.IsNullOrWhiteSpace(value) ? NoGroup : value.Trim();
      }

      /// <summary>
      /// Copying needs at least one group, and Run makes a group for each item it reads.
      /// </summary>
      public static bool CanCopy(FixtureResult r) { return r != null && r.Rows.Count > 0; }

      /// <summary>The honest notes a result ought to carry.</summary>
      public static List<string> Notes(FixtureResult r)
      {
         List<string> notes = new List<string>();
         // With nothing read, the note depends on whether the selection was empty or the scope
         // simply held no fixtures.
         if (r.Read == 0)
         {
            notes.Add(r.NothingSelected ? NothingSelectedNote : "No plumbing fixtures were found in " + Where(r.ScopeText) + ".");
         }
         if (r.LeftOut > 0)
         {
            notes.Add(
               r.LeftOut +
               (r.LeftOut == 1 ? " fixture is" : " fixtures are") +
               " left out of the totals because no fixture value matches (see \"What was counted\"). Add a value or a match word and run again.");
         }
         // Only the (none) group gets this note. Its count includes left-out items too.
         FixtureTotalRow blank = r.Rows.FirstOrDefault(x => x.Group == NoGroup);
         if (blank != null)
         {
            notes.Add(
               blank.Ids.Count +
               (blank.Ids.Count == 1 ? " fixture has" : " fixtures have") +
               " no " +
               (r.GroupBy == FixtureGroup.Level ? "level" : r.GroupBy == FixtureGroup.SanitarySystem ? "sanitary system" : "cold water system") +
               " in Revit and " +
               (blank.Ids.Count == 1 ? "is" : "are") +
               " listed as (none).");
         }
         // A group with counted fixtures but no GPM is past the end of the curve. A group where
         // every item was left out has a Count of zero and is skipped.
         List<FixtureTotalRow> past = r.Rows.Where(x => x.Count > 0 && x.Gpm == null).ToList();
         if (past.Count > 0)
         {
            notes.Add(
               past.Count +
               (past.Count == 1 ? " group has" : " groups have") +
               " more water supply fixture units than the last point of your demand curve, so no GPM is given for " +
               (past.Count == 1 ? "it" : "them") +
               ". Add the rest of the curve.");
         }
         return notes;
      }

      private static string Where(string scopeText)
      {
         string text = (scopeText ?? string.Empty).Trim();
         // Turns the scope label back into a short phrase. Example: "Visible in Level 1 Plan"
         // becomes "the view Level 1 Plan", and any other label reads as the model.
         if (text.StartsWith("Current selection", StringComparison.Ordinal))
         {
            return "the selection";
         }
         if (text.StartsWith("Visible in ", StringComparison.Ordinal))
         {
            return "the view " + text.Substring("Visible in ".Length);
         }
         return "the model";
      }

      public static string Units(double value)
      {
         // Rounds to one decimal with halves going away from zero, in the user's culture. Example:
         // 2.25 shows as 2.3, and 4.0 shows as 4.
         return Math.Round(value, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.CurrentCulture);
      }

      public static string GpmText(double? gpm)
      {
         return gpm == null ? "-" : Math.Round(gpm.Value, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.CurrentCulture);
      }

      public static string Summary(FixtureResult r)
      {
         // Example in an English culture: 12 counted, 2 left out, 30.5 DFU, 18.25 WSFU and no GPM
         // give "12 fixtures counted, 2 left out: 30.5 DFU, 18.3 WSFU, - GPM."
         return r.Counted.ToString("#,0", CultureInfo.CurrentCulture) +
                (r.Counted == 1 ? " fixture counted" : " fixtures counted") +
                (r.LeftOut > 0 ? ", " + r.LeftOut + " left out" : string.Empty) + ": " + Units(r.Dfu) + " DFU, " + Units(r.Wsfu) +
                " WSFU, " + GpmText(r.Gpm) + " GPM.";
      }

      /// <summary>The numbers as copied: a labelled tab table, one row per group.</summary>
      public static string TableText(FixtureResult r)
      {
         // Unlike Summary, the numbers here use invariant culture, so the pasted table keeps "."
         // decimals whatever the user's settings.
         StringBuilder b = new StringBuilder();
         string label = r.GroupBy == FixtureGroup.Level ? "Level" : r.GroupBy == FixtureGroup.SanitarySystem ? "Sanitary system" : "Cold water system";
         b.Append(label).Append("\tCount\tDFU\tWSFU\tGPM\tCurve\tNote\n");
         foreach (FixtureTotalRow row in r.Rows)
         {
            // Clean turns tabs and line breaks in a group name into spaces, so a name cannot split
            // a cell or a row. A group whose items were all left out gets an empty curve cell.
            b.Append(Clean(row.Group)).Append('\t').Append(row.Count.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(Round(row.Dfu))
               .Append('\t').Append(Round(row.Wsfu)).Append('\t').Append(row.Gpm == null ? string.Empty : Round(row.Gpm.Value)).Append('\t')
               .Append(row.Count == 0 ? string.Empty : row.UsedValve ? "flush valve" : "flush tank").Append('\t').Append(RowNote(row)).Append('\n');
         }
         // The total line always names a curve type. It says flush valve if any counted fixture in
         // any group was one.
         b.Append("Total\t").Append(r.Counted.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(Round(r.Dfu)).Append('\t').Append(Round(r.Wsfu))
            .Append('\t').Append(r.Gpm == null ? string.Empty : Round(r.Gpm.Value)).Append('\t')
            .Append(r.UsedValve ? "flush valve" : "flush tank").Append('\t')
            .Append(r.LeftOut > 0 ? r.LeftOut + " left out" : string.Empty).Append('\n');
         if (r.LeftOut > 0)
         {
            // Left-out kinds are the ones carrying a note, and each is listed once by name however
            // many items share it.
            List<string> left = r.Kinds.Where(k => k.Note.Length > 0).Select(k => Clean(k.Name)).ToList();
            b.Append(
               r.LeftOut + (r.LeftOut == 1 ? " fixture is" : " fixtures are") +
               " left out of the totals because no fixture value matches: " + string.Join(", ", left) + ".").Append('\n');
         }
         b.Append(QuickCheckNotice).Append('\n');
         return b.ToString();
      }

      public static string RowNote(FixtureTotalRow row)
      {
         // The left-out count outranks past-the-curve, so a row with both shows only the left-out
         // count.
         if (row.LeftOut > 0)
         {
            return row.LeftOut + " left out";
         }
         return row.Count > 0 && row.Gpm == null ? "past the end of your curve" : string.Empty;
      }

      private static string Round(double v) { return Math.Round(v, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture); }
      private static string Clean(string text) { return (text ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }
   }
}
