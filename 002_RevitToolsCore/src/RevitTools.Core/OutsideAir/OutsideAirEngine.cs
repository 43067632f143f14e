using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitTools.Core.Marks;

namespace RevitTools.Core.OutsideAir
{
    /// <summary>A room as the apps read it from the model: an area, a number, a name, a level.</summary>
    public sealed class RoomItem
    {
        public long Id { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public double AreaSf { get; set; }
    }

    /// <summary>Everything the engine reads from a pick: the rooms plus what left no room at all.</summary>
    public sealed class RoomInput
    {
        public List<RoomItem> Rooms { get; } = new List<RoomItem>();

        /// <summary>Rooms with no area in the model at all (not placed, not enclosed). Not rooms of zero area,
        /// which still count; these had nothing to read. Someone has to know so the number is not trusted silently.</summary>
        public int RoomsWithoutArea { get; set; }

        /// <summary>Their names, a few, for the line that says so.</summary>
        public List<string> RoomsWithoutAreaNames { get; } = new List<string>();

        /// <summary>The words for the pick, so the screen and the totals name the same thing: "the highlighted
        /// rooms", "the rooms on levels L1 and L2". Set by the app that did the picking.</summary>
        public string ScopeText { get; set; } = string.Empty;
    }

    /// <summary>What the builder picked in the screen for one room.</summary>
    public sealed class RoomChoice
    {
        /// <summary>The space type the builder chose, or empty for none of these. Matched to a rate line by its
        /// name, ignoring case and surrounding spaces.</summary>
        public string TypeName { get; set; }

        /// <summary>A number the builder typed, or empty to use the rate per 1,000 sq ft. Not clipped and not
        /// argued with; it is their sizing decision and it feeds the sum as typed. The only thing refused is a
        /// negative, which a building cannot have and which would quietly take air out of the total.</summary>
        public double? People { get; set; }
    }

    /// <summary>One line of the summary, ready for the screen and the sheet. Nothing in it decides anything
    /// a second time: the engine fills it in, the screen only shows it.</summary>
    public sealed class RoomRow
    {
        public RoomItem Room { get; set; } = new RoomItem();

        /// <summary>The Approved rate line the room was matched to, or empty when it wasn't (left out).</summary>
        public string TypeName { get; set; } = string.Empty;

        /// <summary>True when the builder's chosen space type named a rate line.</summary>
        public bool TypePicked { get; set; }
        public double Rp { get; set; }
        public double Ra { get; set; }
        public double People { get; set; }

        /// <summary>True when the figure above was typed by the builder rather than worked out from area.</summary>
        public bool PeopleTyped { get; set; }

        /// <summary>Rp x People + Ra x Area for a counted room. Zero for a room left out of the total.</summary>
        public double OaCfm { get; set; }

        /// <summary>The space types the room matched equally well, joined for the sheet to show. Set only when
        /// the builder's pick named no rate line.</summary>
        public string Candidates { get; set; } = string.Empty;

        /// <summary>The one thing that kept this room out of the count, or None.</summary>
        public LeftOutReason LeftOut { get; set; } = LeftOutReason.None;
    }

    public sealed class OutsideAirResult
    {
        public string ScopeText { get; set; } = string.Empty;
        public List<RoomRow> Rows { get; } = new List<RoomRow>();
        public int Counted { get; set; }
        public int LeftOut { get; set; }
        public int RoomsWithoutArea { get; set; }
        public List<string> RoomsWithoutAreaNames { get; } = new List<string>();

        /// <summary>Totals of the counted rooms, accumulated unrounded.</summary>
        public double AreaSf { get; set; }
        public double People { get; set; }
        public double OaCfm { get; set; }
    }

    /// <summary>
    /// Outside Air Check: rooms times the sheet's rates. It makes no decision about how a building is sized,
    /// so there is deliberately nothing here to switch off.
    /// </summary>
    public static class OutsideAirEngine
    {
        public const string ToolName = "Outside Air Check";

        /// <summary>The distribution factor the OA CFM is divided by, taken as 1.0.</summary>
        public const double Ez = 1.0;

        public const string QuickCheckNotice = "Quick check only. Ventilation calculations "
            + "must still be run for design. Check every number, and the rates behind it, "
            + "before you rely on it.";

        /// <summary>The note when a pick has no rooms at all, neither read nor without area.</summary>
        public const string NoRooms = "No rooms were found in this scope.";

        /// <summary>What Match returns: the one best type, or none with the tied types joined by " or " when two
        /// or more match equally well, e.g. "Classroom or Main office".</summary>
        public static (RateRow Type, string Candidates) Match(string roomName, IReadOnlyList<RateRow> types)
        {
            // Lower-cased once so every contains test below ignores case. A blank or whitespace
            // name gets no type and no candidates, so the room is reported as having no type.
            string name = (roomName ?? string.Empty).ToLowerInvariant();
            if (name.Trim().Length == 0) return (null, string.Empty);

            RateRow best = null; int bestLength = 0; List<RateRow> ties = new List<RateRow>();
            foreach (RateRow t in types)
            {
                // A line counts by its own name as well as its match words, so a line named
                // "Classroom" needs no match word to catch a room called "Classroom 101".
                List<string> words = Enumerable.ToList(Enumerable.Select(t.MatchWords, w => w.ToLowerInvariant()));
                string typeName = (t.Name ?? string.Empty).Trim().ToLowerInvariant();
                if (typeName.Length > 0) words.Add(typeName);

                // The score is the length of the longest word found anywhere in the name, by a
                // plain substring test; zero means nothing matched. With "classroom" on one line
                // and "office" on another, "Classroom office" scores 9 against 6 and goes to the
                // first.
                int length = Enumerable.Max(Enumerable.DefaultIfEmpty(Enumerable.Select(
                    Enumerable.Where(words, w => w.Length > 0 && name.Contains(w)),
                    w => w.Length), 0));
                if (length == 0) continue;
                // A longer hit replaces the leader and resets the ties, and an equal one joins
                // them. Which type wins never depends on the order of the rate lines.
                if (length > bestLength) { best = t; bestLength = length; ties.Clear(); ties.Add(t); }
                else if (length == bestLength) ties.Add(t);
            }

            if (best == null) return (null, string.Empty);
            // Two or more lines at the top length give no type, only their names, so the room is
            // left out as ambiguous instead of guessed.
            if (ties.Count > 1) return (null, string.Join(" or ", Enumerable.Select(ties, (RateRow t) => t.Name)));
            return (best, string.Empty);
        }

        public static OutsideAirResult Run(RoomInput input, RateTable approved,
            IReadOnlyDictionary<long, RoomChoice> choices = null)
        {
            OutsideAirResult result = new OutsideAirResult { ScopeText = input.ScopeText, RoomsWithoutArea = input.RoomsWithoutArea };
            // Blank names are dropped, so the names listed can be fewer than RoomsWithoutArea.
            result.RoomsWithoutAreaNames.AddRange(Enumerable.Where(input.RoomsWithoutAreaNames, n => !string.IsNullOrWhiteSpace(n)));
            List<RateRow> types = approved.Rows;

            // Sorted by level and number in natural order, then by Id. Rooms sharing a level and
            // number still come out in one fixed order on every run.
            foreach (RoomItem room in Enumerable
                .OrderBy(input.Rooms, (RoomItem r) => r.Level, new NaturalComparer())
                .ThenBy(r => r.Number, new NaturalComparer())
                .ThenBy(r => r.Id))
            {
                RoomRow row = new RoomRow { Room = room };

                RoomChoice choice = null;
                // choices may be null, and a room with no entry behaves as if nothing was picked.
                choices?.TryGetValue(room.Id, out choice);

                // The builder's pick wins when it names a rate line; otherwise the room's name is matched.
                RateRow type = null;
                if (choice?.TypeName != null)
                {
                    // The first rate line whose trimmed name equals the trimmed pick, ignoring
                    // case, is taken.
                    type = Enumerable.FirstOrDefault(types, t => string.Equals(
                        (t.Name ?? string.Empty).Trim(), choice.TypeName.Trim(), StringComparison.OrdinalIgnoreCase));
                    row.TypePicked = type != null;
                }

                // A pick that names no rate line falls through to matching the room's name, just
                // as if there had been no pick.
                if (type == null && !row.TypePicked)
                {
                    (RateRow Type, string Candidates) m = Match(room.Name, types);
                    type = m.Type;
                    row.Candidates = m.Candidates;
                }

                // A line whose Rp, Ra or people rate does not parse is treated as no type.
                // Ambiguous is reported only when Match left candidates. Any other miss, including
                // a picked line with unfinished rates, is NoType.
                if (type == null || type.Rp == null || type.Ra == null || type.PeoplePer1000 == null)
                {
                    row.LeftOut = row.Candidates.Length > 0 ? LeftOutReason.Ambiguous : LeftOutReason.NoType;
                    result.LeftOut++;
                    result.Rows.Add(row);
                    continue;
                }

                row.TypeName = type.Name.Trim();
                row.Rp = (double)type.Rp;
                row.Ra = (double)type.Ra;
                // A typed figure counts only when it is not negative; a negative or empty one
                // falls back to the rate. For example, 25 per 1,000 over 800 sq ft gives 20
                // people.
                row.PeopleTyped = choice?.People != null && choice.People >= 0;
                row.People = row.PeopleTyped ? (double)choice.People : (double)type.PeoplePer1000 * room.AreaSf / 1000.0;

                // OA CFM = Rp x People + Ra x Area, divided by Ez.
                row.OaCfm = (row.Rp * row.People + row.Ra * room.AreaSf) / Ez;

                // Only counted rooms reach the totals, and unrounded. With Rp 5, Ra 0.06, 20
                // people and 800 sq ft the row adds 5 x 20 + 0.06 x 800 = 148 CFM.
                result.Counted++;
                result.AreaSf += room.AreaSf;
                result.People += row.People;
                result.OaCfm += row.OaCfm;
                result.Rows.Add(row);
            }

            return result;
        }

        /// <summary>Round-half-away-from-zero, so a true .5 rounds up everywhere (never .NET's banker's
        /// rounding, which would shave 150.5 down to 150).</summary>
        public static string Whole(double value) => Math.Round(value, MidpointRounding.AwayFromZero).ToString("#,0", CultureInfo.CurrentCulture);

        /// <summary>Total OA CFM of the counted rooms, summed exactly and then rounded once.</summary>
        public static double ShownOaCfm(OutsideAirResult r) => Math.Round(Enumerable.Sum(Enumerable.Where(r.Rows, x => x.LeftOut == LeftOutReason.None), x => x.OaCfm), MidpointRounding.AwayFromZero);

        /// <summary>Total area of the counted rooms, summed exactly and then rounded once.</summary>
        public static double ShownAreaSf(OutsideAirResult r) => Math.Round(Enumerable.Sum(Enumerable.Where(r.Rows, x => x.LeftOut == LeftOutReason.None), x => x.Room.AreaSf), MidpointRounding.AwayFromZero);

        /// <summary>The sheet's rounding line: the totals are the exact sums rounded once, so they can differ from
        /// the sum of the rounded rows. Empty when the two are the same.</summary>
        public static string RoundingNote(OutsideAirResult r)
        {
            List<RoomRow> counted = Enumerable.ToList(Enumerable.Where(r.Rows, x => x.LeftOut == LeftOutReason.None));
            // Each row is rounded the way the table prints it, so this sum is what a reader adding
            // up the printed rows would get.
            double rowOa = Enumerable.Sum(counted, (RoomRow x) => Math.Round(x.OaCfm, MidpointRounding.AwayFromZero));
            double rowArea = Enumerable.Sum(counted, (RoomRow x) => Math.Round(x.Room.AreaSf, MidpointRounding.AwayFromZero));
            // Two rows of 10.4 CFM print as 10 each, adding to 20. The exact total of 20.8 shows
            // as 21, so the note appears.
            if (rowOa != ShownOaCfm(r) || rowArea != ShownAreaSf(r))
                return "Each row is rounded to a whole number; the totals add the exact "
                    + "values, so the rows can add up to a little more or less.";
            return string.Empty;
        }

        /// <summary>A figure that is not a whole number, kept to tenths. People are sizing decisions that can
        /// legitimately be half a person or a quarter of one, so they are never rounded to whole people.</summary>
        public static string PeopleText(double value) => value.ToString("#,0.0", CultureInfo.CurrentCulture);

        /// <summary>The run in words for the screen and the sheet, so neither can say a thing the other does not.</summary>
        public static string Summary(OutsideAirResult r)
        {
            // The count covers every row, counted or left out. Rooms without area are not rows and
            // are not in it.
            return r.ScopeText + ": " + (r.Counted + r.LeftOut).ToString("#,0", CultureInfo.CurrentCulture)
                + ((r.Counted + r.LeftOut == 1) ? " room" : " rooms")
                + ", " + r.Counted.ToString("#,0", CultureInfo.CurrentCulture) + " counted.";
        }

        /// <summary>Copy goes on whenever there is at least one row to carry.</summary>
        public static bool CanCopy(OutsideAirResult r) => r != null && r.Rows.Count > 0;

        /// <summary>The notes for the run, each as one sentence: no rooms, rooms left out, rooms without area,
        /// and rounding.</summary>
        public static List<string> Notes(OutsideAirResult r)
        {
            List<string> notes = new List<string>();
            // Only when the pick gave neither a row nor a room without area. A pick of arealess
            // rooms gets their own note instead.
            if (r.Rows.Count == 0 && r.RoomsWithoutArea == 0)
            {
                notes.Add(NoRooms);
            }

            int noType = Enumerable.Count(r.Rows, (RoomRow x) => x.LeftOut == LeftOutReason.NoType);
            List<RoomRow> ambiguous = Enumerable.ToList(Enumerable.Where(r.Rows, x => x.LeftOut == LeftOutReason.Ambiguous));
            if (noType > 0)
                notes.Add(noType.ToString("#,0", CultureInfo.CurrentCulture)
                    + ((noType == 1) ? " room has" : " rooms have")
                    + " no space type, so " + ((noType == 1) ? "it is" : "they are")
                    + " left out of the totals. Pick a type in the list.");
            // The example quotes only the first ambiguous room's candidates.
            if (ambiguous.Count > 0)
                notes.Add(ambiguous.Count.ToString("#,0", CultureInfo.CurrentCulture)
                    + ((ambiguous.Count == 1) ? " room matches" : " rooms match")
                    + " two space types equally well (for example " + ambiguous[0].Candidates + "), so "
                    + ((ambiguous.Count == 1) ? "it is" : "they are")
                    + " left out. Pick a type in the list.");
            // At most five names are written, then the rest as "and N more."
            if (r.RoomsWithoutArea > 0)
                notes.Add(r.RoomsWithoutArea.ToString("#,0", CultureInfo.CurrentCulture)
                    + ((r.RoomsWithoutArea == 1) ? " room has" : " rooms have")
                    + " no area in the model (not placed or not enclosed) and "
                    + ((r.RoomsWithoutArea == 1) ? "was" : "were") + " not read"
                    + ((r.RoomsWithoutAreaNames.Count == 0) ? "."
                        : ": " + string.Join(", ", Enumerable.Take(r.RoomsWithoutAreaNames, 5)) + ((r.RoomsWithoutAreaNames.Count > 5) ? " and " + (r.RoomsWithoutAreaNames.Count - 5).ToString() + " more." : ".")));
            string rounding = RoundingNote(r);
            if (rounding.Length > 0) notes.Add(rounding);
            return notes;
        }

        /// <summary>The whole run as tab-separated text for a paste into a spreadsheet: the level, room number,
        /// room name, the space type it was matched to, the area, the people, Rp, Ra, and the OA CFM, the exact
        /// rows the screen shows, the same rounded areas the pane shows, and the Total row written the way the
        /// SHOWN total rounds it. A left-out room keeps its area and blanks what it cannot
        /// fairly be given a value. Tabs and line breaks INSIDE a field are turned to spaces first: a room
        /// name with a tab in it must not move the columns along.</summary>
        public static string TableText(OutsideAirResult r)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            // Nine columns. Every row below writes exactly nine fields so the paste stays in line.
            text.Append("Level\tRoom number\tRoom name\tSpace type\tArea (sq ft)\tPeople\tRp\tRa\tOA CFM\n");
            foreach (RoomRow row in r.Rows)
            {
                text.Append(Clean(row.Room.Level)).Append('\t').Append(Clean(row.Room.Number)).Append('\t').Append(Clean(row.Room.Name)).Append('\t');
                if (row.LeftOut != LeftOutReason.None)
                {
                    // A left-out row writes its area and then four empty fields for people, Rp, Ra
                    // and OA CFM.
                    text.Append((row.LeftOut == LeftOutReason.Ambiguous ? "(two types match)" : "(no type)"))
                        .Append('\t').Append(Math.Round(row.Room.AreaSf, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)).Append("\t\t\t\t\n");
                    continue;
                }
                // Numbers use the invariant culture with no thousands separators, so a spreadsheet
                // reads them as numbers on any machine. Whole, for the screen, uses the current
                // culture instead.
                text.Append(Clean(row.TypeName)).Append('\t')
                    .Append(Math.Round(row.Room.AreaSf, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(row.People.ToString("0.0", CultureInfo.InvariantCulture)).Append('\t')
                    .Append(RateTable.Format(row.Rp)).Append('\t')
                    .Append(RateTable.Format(row.Ra)).Append('\t')
                    .Append(Math.Round(row.OaCfm, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)).Append('\n');
            }

            // Four tabs put the area under its column. People is the unrounded sum kept to tenths,
            // and area and OA CFM are the rounded-once totals, so they can differ from the printed
            // rows added up.
            text.Append("Total (").Append(r.Counted.ToString(CultureInfo.InvariantCulture)).Append(" rooms counted)\t\t\t\t")
                .Append(ShownAreaSf(r).ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(r.People.ToString("0.0", CultureInfo.InvariantCulture)).Append("\t\t\t")
                .Append(ShownOaCfm(r).ToString(CultureInfo.InvariantCulture)).Append('\n');

            string tableRounding = RoundingNote(r);
            // The rounding sentence goes on its own line after the Total row, the same text Notes
            // gives.
            if (tableRounding.Length > 0) text.Append(tableRounding).Append('\n');
            return text.ToString();
        }

        /// <summary>
        /// A tab or line break would start a new column or row in the paste, so each becomes a
        /// space. Null comes out empty.
        /// </summary>
        private static string Clean(string text) => (text ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }
}
