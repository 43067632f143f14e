/*
 * Turns a finished DuctResult and its DuctInput into the report lines, as DuctReportItem entries,
 * that a dialog shows. OutletLines builds the whole list in a fixed order. It starts with summary
 * lines that name no place. Then come the check lines that point at places, which are grouped by
 * kind and text, sorted by rank and merged by place. After those come the rise and drop lines,
 * free notes, typed sizes and a size text summary. Distances are in drawing units, turned into
 * feet through UnitsPerFoot, which falls back to 12 when it is not positive. Sections and Ordered
 * regroup a finished list for display, and small private helpers word the counts, lengths and
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    /// <summary>
    /// Writes a finished wiring into the lines of its report.
    /// </summary>
    public static class DuctReport
    {
        /// <summary>How close a label has to be for its words to name a place the list can point at.</summary>
        public const double PlaceNameReachFt = 25.0;

        public static List<DuctReportItem> OutletLines(DuctInput input, DuctResult r)
        {
            // Both arguments are required; a null throws before any line is built.
            if (input == null) throw new ArgumentNullException("input");
            if (r == null) throw new ArgumentNullException("r");
            // A UnitsPerFoot of zero or less is read as 12 units to the foot. The zoom size for a
            // single place is 15 ft in drawing units, for example 180 at 12 units per foot.
            var upf = input.UnitsPerFoot > 0 ? input.UnitsPerFoot : 12.0;
            var repoint = 15.0 * upf;
            var items = new List<DuctReportItem>();

            // Connected is only called when there is at least one link, so the line never reads as
            // a bare full stop.
            if (r.Connected.Count > 0)
                items.Add(new DuctReportItem("Connected", false, Connected(r.Connected), null, 0, -1, DuctCheckRank.Build, null, false));
            // DampersLine returns null when the wiring placed no dampers, found no takeoffs and no
            // grilles at main ends.
            var damperLine = DampersLine(r);
            if (damperLine != null) items.Add(damperLine);
            // This warning has no place, so Sections files it with the lines that name no place
            // rather than with the places to check. It is shown only when something was drawn.
            if (r.DrawnPieces > 0)
                items.Add(new DuctReportItem("Not drawn", true,
                    "Fire and smoke dampers are not drawn: the tool cannot tell which walls or floors are rated. Each rise or drop at the end of a run and each duct through a corridor wall is under Places to check; add them there and where the duct passes any other rated wall.",
                    null, 0, -1, DuctCheckRank.LifeSafety, null, false));
            if (r.NeckDrops.Count > 0)
                items.Add(new DuctReportItem("Neck", false, DuctText.NeckDrops(r.NeckDrops.Count),
                    null, 0, -1, DuctCheckRank.Build, null, false));
            // Unreached outlets share one entry, zoomed on the mean of their centers. The zoom
            // size is 15 ft or 1.3 times their spread, whichever is larger. Example: at 12 units
            // per foot, two grilles 40 ft apart span 480 units, giving a zoom of 624.
            if (r.NotReached.Count > 0)
            {
                // At most four distinct non-empty tags are named, in the order the blocks come.
                var tags = r.NotReached.Select(b => DuctOutlets.Tag(input, b)).Where(t => t.Length > 0).Distinct().Take(4).ToList();
                var words = r.NotReached.Select(DuctOutlets.Word).Distinct().ToList();
                var n = r.NotReached.Count;
                // One shared word gets an "s" when there are several outlets, e.g. three
                // "diffuser" blocks read "diffusers". Mixed words fall back to the generic phrase.
                var what = words.Count == 1 ? (n == 1 ? words[0] : words[0] + "s") : (n == 1 ? "diffuser or grille" : "diffusers and grilles");
                items.Add(new DuctReportItem("Not connected", false,
                    n.ToString(CultureInfo.InvariantCulture) + " " + what + " no duct line reaches" + (tags.Count > 0 ? " (" + string.Join(", ", tags) + ")" : string.Empty) + ", left as " + (n == 1 ? "it is." : "they are."),
                    Middle(r.NotReached.Select(b => b.Center)), Math.Max(repoint, Span(r.NotReached.Select(b => b.Center)) * 1.3), -1, DuctCheckRank.Build, null, false));
            }

            // Everything to check that points at a place is gathered first.
            var checks = new List<(string Kind, DuctCheckLine Line)>();
            // The flex limit is converted to drawing units. The 1e-6 margin keeps a flex exactly
            // at the limit from being flagged.
            var reach = input.Fittings.LongestFlexFt * upf;
            foreach (var c in r.Connected.Where(c => c.Flex && c.FlexLength > reach + 1e-6))
            {
                var which = c.Tag.Length > 0 ? "the " + c.Tag + " " + DuctOutlets.Word(c.Outlet) : "a " + DuctOutlets.Word(c.Outlet);
                checks.Add(("Check", new DuctCheckLine(
                    "Flex to " + which + " is " + Feet(c.FlexLength / upf) + ", longer than " + Feet(input.Fittings.LongestFlexFt) + ".", c.End, DuctCheckRank.Build, null, false, -1)));
            }
            // Item2 is the gap in drawing units, converted to feet, and Short words a gap under a
            // foot in inches.
            foreach (var s in r.ShortEnds)
                checks.Add(("Check", new DuctCheckLine(
                    "A line ends " + Short(s.Item2 / upf) + " short of a " + DuctOutlets.Word(s.Item3) + ": not connected, so you can see it.", s.Item1, DuctCheckRank.Build, null, false, -1)));
            foreach (var t in r.TagsCrossed)
                checks.Add(("Check", new DuctCheckLine("The duct runs over the tag " + t.Item1 + ". Tags are never moved: move it by hand.", t.Item2, DuctCheckRank.Note, null, false, -1)));
            // Lines the wiring worded itself go in as they are.
            foreach (var c in r.Checks)
                checks.Add(("Check", c));
            foreach (var p in r.ProblemPlaces)
                checks.Add(("Check", new DuctCheckLine(p.Item1, p.Item2, DuctCheckRank.Build, null, false, -1)));
            // Open ends use their own kind, so they never group with a Check line even when the
            // texts match.
            foreach (var e in r.OpenEnds)
                checks.Add(("Open end", new DuctCheckLine(
                    "A duct end goes to no diffuser, equipment, rise or drop, and is left open with no end line. Add a break or a cap if one is meant.", e, DuctCheckRank.Build, null, false, -1)));
            // Only the warning rise and drop lines that name a place come through here, ranked as
            // notes.
            foreach (var l in RiseDropChecks(input, r))
                checks.Add(("Check", new DuctCheckLine(l.Text, l.At, DuctCheckRank.Note, null, false, -1)));

            // Lines of the same kind and text go into one entry, in the order they were first
            // found. A line found at more than one place lists each place as a step; a place with
            // no steps of its own is named by PlaceName.
            var grouped = new List<DuctReportItem>();
            // The group key joins kind and text. Groups are ordered by the index of their first
            // member, so entries appear in the order first found.
            foreach (var g in checks.Select((c, i) => (c, i)).GroupBy(x => x.c.Kind + "|" + x.c.Line.Text).OrderBy(g => g.Min(x => x.i)))
            {
                var group = g.Select(x => x.c).ToList();
                var first = group[0];
                // A lone line keeps its own steps, rise/drop index and rank. A group instead takes
                // the lowest rank, drops the rise/drop index, and lists one step per member,
                // either that member's own steps or a single step named by PlaceName at its place.
                if (group.Count == 1)
                    grouped.Add(new DuctReportItem(first.Kind, true, first.Line.Text, first.Line.At,
                        repoint, first.Line.RiseDrop, first.Line.Rank, first.Line.Steps, first.Line.StepsListed));
                else
                    grouped.Add(new DuctReportItem(first.Kind, true,
                        first.Line.Text.TrimEnd() + " (" + group.Count.ToString(CultureInfo.InvariantCulture) + " places)",
                        first.Line.At, repoint, -1, group.Min(x => x.Line.Rank),
                        group.SelectMany(x =>
                            x.Line.Steps.Count > 0
                                ? x.Line.Steps
                                : (IReadOnlyList<DuctReportStep>)new[] { new DuctReportStep(PlaceName(input, r, x.Line.At, upf), x.Line.At, -1, false) }).ToList(), false));
            }

            // Lower ranks go first; within a rank the order the lines were found in is kept.
            grouped = grouped
                .Select((line, i) => new { Line = line, At = i })
                .OrderBy(x => (int)x.Line.Rank)
                .ThenBy(x => x.At)
                .Select(x => x.Line)
                .ToList();

            // One place, one entry. A line with no steps of its own that lies at the place of an
            // earlier entry merges into that entry.
            var merged = new List<DuctReportItem>();
            // Merging runs in the ranked order, so a later entry can only fold into one already
            // kept.
            foreach (var item in grouped)
            {
                Vec at;
                int index;
                // Only lines with no steps but a zoom place can merge. They match the first kept
                // entry that has a step place, or else its zoom place, within half a foot: 6 units
                // at 12 units per foot.
                if (item.Steps.Count == 0 && item.ZoomAt.HasValue) { at = item.ZoomAt.Value; index = merged.FindIndex(p => (p.Steps.Count > 0 ? p.Steps.Select(s => s.At) : p.ZoomAt.HasValue ? new[] { p.ZoomAt.Value } : new Vec[0]).Any(z => (z - at).Length <= 0.5 * upf)); }
                else index = -1;
                // A kept entry with no steps, or whose steps were already listed this way, takes
                // the later line as an action step. Any other kept entry gets the text appended
                // instead. Either way the merged entry becomes a warning and keeps its own
                // rise/drop index if it has one.
                if (index < 0) merged.Add(item);
                else if (merged[index].Steps.Count == 0 || merged[index].StepsListed)
                {
                    // The later line goes under the earlier one as a step of its own.
                    var hit = merged[index];
                    merged[index] = new DuctReportItem(hit.Chip, true, hit.Text, hit.ZoomAt, hit.ZoomSize,
                        hit.SwapRiseDrop >= 0 ? hit.SwapRiseDrop : item.SwapRiseDrop, hit.Rank,
                        hit.Steps.Concat(new[] { new DuctReportStep("Also here: " + item.Text, item.ZoomAt.Value, -1, true) }).ToList(), true);
                }
                else merged[index] = new DuctReportItem(merged[index].Chip, true, merged[index].Text + " Also here: " + item.Text, merged[index].ZoomAt, merged[index].ZoomSize,
                    merged[index].SwapRiseDrop >= 0 ? merged[index].SwapRiseDrop : item.SwapRiseDrop, merged[index].Rank, merged[index].Steps, merged[index].StepsListed);
            }
            grouped = merged;
            items.AddRange(grouped);

            // Warning rise and drop lines already came in through RiseDropChecks, so only the
            // plain Rise and Drop lines are added here. Those the wiring marked as checked are
            // skipped.
            items.AddRange(RiseDropLines(input, r).Where(l => !l.Warning && !r.CheckedRisesDrops.Contains(l.SwapRiseDrop)));
            // Every place already covered by a check entry; a note within half a foot of one of
            // them is left out as said already.
            var checkedAt = grouped.SelectMany(l => l.Steps.Count > 0 ? l.Steps.Select(s => s.At) : l.ZoomAt.HasValue ? new[] { l.ZoomAt.Value } : new Vec[0]).ToList();
            var same = 0.5 * upf;
            // Notes with the same text form one group, ordered by first appearance.
            foreach (var g in r.Notes.Where(n => !checkedAt.Any(c => (c - n.Item2).Length <= same))
                .Select((n, i) => (n, i)).GroupBy(x => x.n.Item1).OrderBy(g => g.Min(x => x.i)))
            {
                var notes = g.ToList();
                for (var i = 0; i < notes.Count; i++)
                {
                    // Repeated texts are numbered, e.g. three identical notes read "(1 of 3)", "(2
                    // of 3)" and "(3 of 3)"; a lone note gets no suffix.
                    var suffix = notes.Count == 1 ? string.Empty : " (" + (i + 1).ToString(CultureInfo.InvariantCulture) + " of " + notes.Count.ToString(CultureInfo.InvariantCulture) + ")";
                    items.Add(new DuctReportItem("Note", false, notes[i].n.Item1 + suffix, notes[i].n.Item2, repoint, -1, DuctCheckRank.Build, null, false));
                }
            }

            items.AddRange(TypedSizeLines(input, r, repoint));

            var sizeText = SizeTextLine(input, r);
            if (sizeText != null) items.Add(sizeText);

            return items;
        }

        /// <summary>What the wiring did to the engineer's size text, in one line the user can see; null when it did nothing.</summary>
        public static DuctReportItem SizeTextLine(DuctInput input, DuctResult r)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (r == null) throw new ArgumentNullException("r");
            var total = r.Labels.Count;
            // Returns null only when no label was placed and no text was erased.
            if (total == 0 && r.DroppedTexts.Count == 0) return null;

            // Labels from the engineer's text are the untyped ones. The other counts test Typed,
            // Repeat and Neck separately, so one label can fall into more than one of them.
            var moved = r.Labels.Count(l => !l.Typed);
            var read = r.Labels.Count(l => l.Typed && !l.Repeat && !l.Neck);
            var repeated = r.Labels.Count(l => l.Repeat);
            var neckText = r.Labels.Count(l => l.Neck);
            var inside = r.Labels.Count(l => l.Inside);
            var parts = new List<string>();
            if (moved > 0) parts.Add(moved.ToString(CultureInfo.InvariantCulture) + " moved from the engineer's text");
            if (read > 0) parts.Add(read.ToString(CultureInfo.InvariantCulture) + " for sizes you typed");
            if (repeated > 0) parts.Add(repeated.ToString(CultureInfo.InvariantCulture) + " repeated on a long run after a fitting");
            if (neckText > 0) parts.Add(neckText.ToString(CultureInfo.InvariantCulture) + " on the round " + (neckText == 1 ? "neck" : "necks") + " the tool drew to diffusers");

            // Labels not inside the duct are counted as beside it with a leader, so the two
            // figures add up to the total.
            var summary = Many(total, "size label") + " placed" + (parts.Count > 0 ? " (" + And(parts) + ")" : string.Empty) + ": " + inside.ToString(CultureInfo.InvariantCulture) + " inside the duct, " + (total - inside).ToString(CultureInfo.InvariantCulture) + " beside it with a leader.";
            // An untyped label counts as rewritten when its text differs, by ordinal comparison,
            // from its trimmed source text. The index check keeps the lookup within Texts.
            var fixedUp = r.Labels.Count(l => !l.Typed && l.TextIndex < input.Texts.Count && !string.Equals(input.Texts[l.TextIndex].Text.Trim(), l.Text, StringComparison.Ordinal));
            if (fixedUp > 0) summary += " " + Many(fixedUp, "size text") + " rewritten in the drawing's form, with inch marks.";
            if (r.DroppedTexts.Count > 0) summary += " " + Many(r.DroppedTexts.Count, "duplicate size text") + " erased: the same run already shows its size close by.";
            return new DuctReportItem("Size text", false, summary, null, 0, -1, DuctCheckRank.Build, null, false);
        }

        /// <summary>
        /// What the wiring did with volume dampers, in one line: how many went in, where, and
        /// where one had to be left out.
        /// </summary>
        public static DuctReportItem DampersLine(DuctResult r)
        {
            if (r == null) throw new ArgumentNullException("r");
            // Dampers in the collars at main ends are counted among Dampers, so plain is the
            // number at branch takeoffs. Takeoffs minus VAV taps are the takeoffs that need one,
            // and takeoffsOnly is how many of those got none. Example: 10 takeoffs, 2 VAV taps and
            // 7 dampers, one at a main end, give plain 6, need 8, missing 2.
            var cd0 = r.MainEndDampers.Count;
            var plain = r.Dampers.Count - cd0;
            var cd1Taps = r.VavTaps.Count;
            var takeoffsWithCd1 = r.Takeoffs.Count - cd1Taps;
            var takeoffsOnly = takeoffsWithCd1 - plain;
            var endGrilles = r.MainEndGrilles.Count;
            if (r.Dampers.Count == 0 && r.Takeoffs.Count == 0 && endGrilles == 0) return null;
            var where = new List<string>();
            var branchTotal = r.Takeoffs.Count;
            if (takeoffsWithCd1 > 0)
            {
                var beyond = cd1Taps > 0 ? " (every one of the " + Many(branchTotal, "branch takeoff") + " but the " + (cd1Taps == 1 ? "tap to a VAV box" : cd1Taps.ToString(CultureInfo.InvariantCulture) + " taps to VAV boxes") + ")" : string.Empty;
                // The first wording holds when every takeoff that needs a damper got one and there
                // are no VAV taps. The second holds when all got one but VAV taps are named. The
                // third reports a shortfall.
                if (takeoffsOnly <= 0 && cd1Taps == 0) where.Add(takeoffsWithCd1 == 1 ? "1 at the branch takeoff" : "one at each of the " + takeoffsWithCd1.ToString(CultureInfo.InvariantCulture) + " branch takeoffs");
                else if (takeoffsOnly <= 0) where.Add(plain.ToString(CultureInfo.InvariantCulture) + " at " + (plain == 1 ? "a branch takeoff" : "branch takeoffs") + beyond);
                else where.Add(plain.ToString(CultureInfo.InvariantCulture) + " at branch takeoffs, of " + takeoffsWithCd1.ToString(CultureInfo.InvariantCulture) + " that need one" + beyond + " (" + Many(takeoffsOnly, "takeoff") + " with no room for one " + (takeoffsOnly == 1 ? "is" : "are") + " listed below)");
            }
            if (cd0 > 0) where.Add(cd0.ToString(CultureInfo.InvariantCulture) + " in the round collar of " + (cd0 == 1 ? "a diffuser" : "diffusers") + " at the end of a main");
            // A comma joins the single phrase "one at each of the N branch takeoffs", e.g. "8
            // volume dampers, one at each of the 8 branch takeoffs." Every other case uses a
            // colon.
            var line = Many(r.Dampers.Count, "volume damper") + (where.Count == 0 ? "." : (where.Count == 1 && takeoffsOnly <= 0 && cd0 == 0 && cd1Taps == 0 && takeoffsWithCd1 > 1 ? ", " : ": ") + And(where) + ".");
            if (cd1Taps > 0) line += (cd1Taps == 1 ? " None on the tap to a VAV box: the box controls the air." : " None on the " + cd1Taps.ToString(CultureInfo.InvariantCulture) + " taps to VAV boxes: the box controls the air.");
            if (endGrilles > 0) line += " None in the last piece of a main: the " + (endGrilles == 1 ? "grille" : endGrilles.ToString(CultureInfo.InvariantCulture) + " grilles") + " at the end of a main " + (endGrilles == 1 ? "relies on its" : "rely on their") + " own damper" + (endGrilles == 1 ? "." : "s.");
            // The line warns when takeoffs were left without a damper. It has no place, so it is
            // not a place to check.
            return new DuctReportItem("Dampers", takeoffsOnly > 0, line, null, 0, -1, DuctCheckRank.Build, null, false);
        }

        /// <summary>How many lines are places to check.</summary>
        public static int PlacesToCheck(IEnumerable<DuctReportItem> items)
        {
            // This uses the same test as IsPlace: a warning that carries a zoom place.
            return (items ?? Enumerable.Empty<DuctReportItem>()).Count(item => item != null && item.Warning && item.ZoomAt.HasValue);
        }

        /// <summary>A warning line that names a place. A line with no place is never a place to check.</summary>
        public static bool IsPlace(DuctReportItem item) { return item != null && item.Warning && item.ZoomAt.HasValue; }

        /// <summary>A line that names a place, noting something rather than warning.</summary>
        public static bool IsInfo(DuctReportItem item) { return item != null && !item.Warning && item.ZoomAt.HasValue; }

        /// <summary>How the report falls apart for the dialog: the lines that name no place, then the places to check, then the notes at a place, each in the wiring's own order.</summary>
        public static (List<DuctReportItem>, List<DuctReportItem>, List<DuctReportItem>) Sections(IEnumerable<DuctReportItem> items)
        {
            // Each list keeps the input order. A warning with no place falls in the first list,
            // with the summary lines.
            var all = (items ?? Enumerable.Empty<DuctReportItem>()).ToList();
            return (
                all.Where(item => !item.ZoomAt.HasValue).ToList(),
                all.Where(IsPlace).ToList(),
                all.Where(IsInfo).ToList());
        }

        /// <summary>
        /// Every item in the order the dialog shows them, one group at a time: the places to
        /// check first, then the lines that name no place, then the notes at a place.
        /// </summary>
        public static List<DuctReportItem> Ordered(IEnumerable<DuctReportItem> items)
        {
            var s = Sections(items);
            // The places to check come first, then the lines with no place, then the notes at a
            // place.
            return s.Item2.Concat(s.Item1).Concat(s.Item3).ToList();
        }

        /// <summary>The line that gives the count of places to check.</summary>
        public static string PlacesLine(int places)
        {
            switch (places)
            {
                case 0: return "Nothing to check.";
                case 1: return "1 place to check, each with Zoom to.";
                default: return places.ToString(CultureInfo.InvariantCulture) + " places to check, each with Zoom to.";
            }
        }

        /// <summary>
        /// The plural is a plain "s" for any count but one, so zero reads "0 size labels".
        /// </summary>
        private static string Many(int n, string noun) { return n.ToString(CultureInfo.InvariantCulture) + " " + noun + (n == 1 ? string.Empty : "s"); }
        private static string Capital(string s) { return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        /// <summary>The rises and drops the wiring drew, and the notes it had to place near two runs, as report lines.</summary>
        public static List<DuctReportItem> RiseDropLines(DuctInput input, DuctResult r)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (r == null) throw new ArgumentNullException("r");
            var upf = input.UnitsPerFoot > 0 ? input.UnitsPerFoot : 12.0;
            var repoint = 15.0 * upf;
            var lines = new List<DuctReportItem>();
            // Each drawn index is reported once, in ascending order, with the index carried as the
            // line's rise/drop number.
            foreach (var i in r.RisesDropsDrawn.Distinct().OrderBy(x => x))
            {
                var rd = input.RisesDrops[i];
                // The description is reworded so ", its " reads ", at its ".
                var at = rd.Description.Replace(", its ", ", at its ");
                lines.Add(new DuctReportItem(rd.Rise ? "Rise" : "Drop", false, at, rd.At, repoint, i, DuctCheckRank.Build, null, false));
            }
            // A second pass puts every near-two warning after all the plain rise and drop lines.
            foreach (var i in r.RisesDropsDrawn.Distinct().OrderBy(x => x))
            {
                var rd = input.RisesDrops[i];
                if (rd.NearTwo && rd.Note != null)
                {
                    // The run is named by the description's text before its first comma. When
                    // there is no comma, or it comes first, the whole description is used.
                    var coma = rd.Description.IndexOf(',');
                    var run = coma > 0 ? rd.Description.Substring(0, coma) : rd.Description;
                    lines.Add(new DuctReportItem("Check", true, "\"" + rd.Note + "\" note near two runs: put on the " + run + ", the nearer one.", rd.At, repoint, -1, DuctCheckRank.Build, null, false));
                }
            }
            return lines;
        }

        /// <summary>
        /// The rise and drop lines that warn and name a place, as their text and place.
        /// </summary>
        private static IEnumerable<(string Text, Vec At)> RiseDropChecks(DuctInput input, DuctResult r)
        {
            return RiseDropLines(input, r)
                .Where(l => l.Warning && l.ZoomAt.HasValue)
                .Select(l => (l.Text, l.ZoomAt.Value));
        }

        /// <summary>
        /// A name for a place: the text of the nearest size label within reach, and the part of
        /// the view the place lies in.
        /// </summary>
        public static string PlaceName(DuctInput input, DuctResult r, Vec at, double upf)
        {
            // Neck labels and blank labels are never used as names. The nearest label counts only
            // within 25 ft, which is 300 units at 12 units per foot.
            var label = r.Labels.Where(l => !l.Neck && l.Text.Trim().Length > 0).OrderBy(l => (l.At - at).Length).FirstOrDefault();
            var named = label != null && (label.At - at).Length <= PlaceNameReachFt * upf ? label.Text.Trim() : null;
            // The part of the view is worked out only when the input carries view corners;
            // otherwise null is passed on.
            var part = input.View != null ? DuctText.PartOfArea(at.X, at.Y, input.View.Value.Item1.X, input.View.Value.Item1.Y, input.View.Value.Item2.X, input.View.Value.Item2.Y) : null;
            return DuctText.PlaceName(named, part);
        }

        /// <summary>
        /// One line per size the user typed for a run the plan could not size by itself, at the
        /// place its size label went or else at the middle of the run.
        /// </summary>
        public static List<DuctReportItem> TypedSizeLines(DuctInput input, DuctResult r, double zoom)
        {
            var lines = new List<DuctReportItem>();
            var plan = r.Plan;
            // With no plan there are no unsized runs to match, so the list is empty.
            if (plan == null) return lines;
            // Typed sizes are reported in key order. A size counts only when its key equals an
            // unsized run's index and the size is not null.
            foreach (var kv in input.TypedSizes.OrderBy(k => k.Key))
            {
                var run = plan.UnsizedRuns.FirstOrDefault(u => u.Index == kv.Key);
                if (run != null && kv.Value != null)
                {
                    var label = r.Labels.FirstOrDefault(l => l.Typed && !l.Repeat && !l.Neck && l.RunIndex == kv.Key);
                    // The placed label's text and place are preferred. Without a label, the size
                    // is written in the plan's form at the run's midpoint.
                    lines.Add(new DuctReportItem("Size you typed", false, DuctText.TypedSizeLine(label?.Text ?? plan.Form.Write(kv.Value), run.Description), label?.At ?? run.Mid, zoom, -1, DuctCheckRank.Note, null, false));
                }
            }
            return lines;
        }

        public static string Connected(IEnumerable<DuctOutletLink> links)
        {
            // Short-neck links are set apart and worded on their own; the remaining links are
            // split by flex and by system.
            var all = links.ToList();
            var parts = new List<string>();
            var shortNecks = all.Where(l => l.ShortNeck).ToList();
            all = all.Where(l => !l.ShortNeck).ToList();
            // Flex comes first, then hard duct, and each has supply, return and exhaust in that
            // order; empty systems add nothing.
            foreach (var flex in new[] { true, false })
            {
                var line = new List<string>();
                foreach (var s in new[] { DuctSystem.Supply, DuctSystem.Return, DuctSystem.Exhaust })
                {
                    var of = all.Where(l => l.Flex == flex && l.System == s).ToList();
                    if (of.Count == 0) continue;
                    var words = of.Select(l => DuctOutlets.Word(l.Outlet)).Distinct().ToList();
                    // Several outlets with one shared word are pluralised with an "s"; mixed words
                    // use the generic phrase.
                    var word = words.Count == 1 ? words[0] : "diffuser or grille";
                    if (of.Count != 1) word = words.Count == 1 ? words[0] + "s" : "diffusers and grilles";
                    line.Add(of.Count.ToString(CultureInfo.InvariantCulture) + " " + s.ToString().ToLowerInvariant() + " " + word);
                }
                if (line.Count > 0)
                {
                    parts.Add(And(line) + (flex ? " with flex" : " with hard duct"));
                    // Short necks follow the flex phrase directly when a flex phrase was written.
                    if (flex && shortNecks.Count > 0)
                    {
                        var n = shortNecks.Select(l => DuctOutlets.Word(l.Outlet)).Distinct().Count() == 1 ? DuctOutlets.Word(shortNecks[0].Outlet) : "diffuser or grille";
                        parts.Add(ShortNecks(shortNecks, n));
                    }
                }
            }
            // With no flex link to follow, the short necks lead the line.
            if (shortNecks.Count > 0 && !all.Any(l => l.Flex)) parts.Insert(0, ShortNecks(shortNecks, "diffuser"));
            // With no links at all, the result is just a full stop.
            return string.Join(", ", parts) + ".";
        }

        private static string ShortNecks(List<DuctOutletLink> links, string word)
        {
            // The 2 ft figure is fixed in the wording and is not read from the fittings.
            return links.Count.ToString(CultureInfo.InvariantCulture) + " supply " + (links.Count == 1 ? word : word + "s") + " with a hard round neck (flex there would be under " + 2.0.ToString(CultureInfo.InvariantCulture) + " ft)";
        }

        private static string And(List<string> words)
        {
            // Items are joined with commas and a final "and", e.g. "a, b and c". Every caller in
            // this class passes at least one word.
            return words.Count == 1 ? words[0] : string.Join(", ", words.Take(words.Count - 1)) + " and " + words[words.Count - 1];
        }

        private static string Feet(double ft)
        {
            // A whole number is shown when rounding to 0 and to 1 decimal agree. For example 12.04
            // gives "12 ft" and 12.46 gives "12.5 ft".
            return Math.Round(ft, 0) == Math.Round(ft, 1)
                ? Math.Round(ft).ToString(CultureInfo.InvariantCulture) + " ft"
                : ft.ToString("0.#", CultureInfo.InvariantCulture) + " ft";
        }

        /// <summary>A length under a foot is said in inches: "5 in", not "0 ft", which is what it reads as in feet.</summary>
        private static string Short(double ft)
        {
            // Under a foot the length is rounded to whole inches, with 1 inch as the least. For
            // example 0.4 ft gives "5 in" and 0.02 ft gives "1 in".
            return ft >= 1.0
                ? Feet(ft)
                : Math.Max(1.0, Math.Round(ft * 12.0)).ToString(CultureInfo.InvariantCulture) + " in";
        }

        private static Vec Middle(IEnumerable<Vec> points)
        {
            var p = points.ToList();
            // The plain mean of the points; an empty set gives the origin.
            return p.Count == 0 ? new Vec(0, 0) : new Vec(p.Average(q => q.X), p.Average(q => q.Y));
        }

        private static double Span(IEnumerable<Vec> points)
        {
            var p = points.ToList();
            // The larger of the width and the height of the points' bounding box; an empty set
            // gives 0.
            return p.Count == 0 ? 0 : Math.Max(p.Max(q => q.X) - p.Min(q => q.X), p.Max(q => q.Y) - p.Min(q => q.Y));
        }
    }
}
