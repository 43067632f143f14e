/*
 * Builds one isometric diagram from several floors. The floors arrive top-first and are reversed
 * to grade-first, each is turned into a sketch template, and same-system stacks on adjacent floors
 * that lie close together in plan are linked before a shared layout spreads the axes across all
 * templates. Each floor is then emitted, shifted above the one below, and its records, counts and
 * messages are merged, with messages prefixed by the floor name. Afterwards, stack records on
 * adjacent floors are joined into single risers, floor lines and labels are added when there is
 * more than one floor, and finishing runs on the combined result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// Plan-connected floors in one diagram (DESIGN.md slice 102).
    /// </summary>
    public static class MultiFloor
    {
        /// <summary>
        /// Plan distance, in feet, within which stacks on adjacent floors count as one riser.
        /// </summary>
        public const double SameStackFt = 1d;

        /// <summary>Vertical offset that keeps each floor's cleanout spots apart.</summary>
        internal const double FloorApartFt = 1000000d;

        /// <summary>
        /// Throws on a null or empty floor list; every other input falls back to a default rather
        /// than failing.
        /// </summary>
        public static IsoDiagram Build(
            IReadOnlyList<FloorInput> floorsTopFirst,
            double spacingFt,
            SymbolOptions symbols = null)
        {
            if (floorsTopFirst == null || floorsTopFirst.Count == 0)
                throw new ArgumentException("At least one floor.", nameof(floorsTopFirst));

            // After the reversal, index 0 is the lowest floor, so the reference input supplies
            // units, text height, kind and resolver for every floor.
            var floors = floorsTopFirst.Reverse().ToList(); // grade-first
            IsoInput reference = floors[0].Input;
            // Non-positive units per foot fall back to 12, and invalid spacing falls back to 8
            // feet; with both defaults, floors end up 96 units apart.
            double upf = reference.UnitsPerFoot > 0 ? reference.UnitsPerFoot : 12d;
            double space = (IsoFloor.ValidSpacing(spacingFt) ? spacingFt : 8d) * upf;
            // A missing text height falls back to a 0.125 drawing height converted at the default
            // scale for these units.
            double labelHeight = reference.TextHeight > 0
                ? reference.TextHeight
                : IsoLabels.DrawingHeight(0.125, IsoLabels.Scale(null), upf);
            bool multiple = floorsTopFirst.Count > 1;

            // One resolver, taken from the reference floor, is shared by every floor's sketch and
            // by the riser symbols at the end.
            var resolver = IsoBuilder.Resolver(reference, symbols);
            var templates = floors.Select(f => IsoBuilder.SketchOf(f.Input, resolver, symbols)).ToList();

            for (int i = 0; i + 1 < templates.Count; i++)
            {
                foreach (SketchStack lower in templates[i].Stacks)
                {
                    // The tolerance is one foot converted to drawing units, and the first
                    // same-system upper stack within it is taken.
                    SketchStack upper = templates[i + 1].Stacks.FirstOrDefault(u =>
                        u.System == lower.System && (u.PlanAt - lower.PlanAt).Length <= SameStackFt * upf);
                    if (upper == null) continue;

                    SketchLine pair = templates[i].Lines[lower.Line];
                    SketchLine above = templates[i + 1].Lines[upper.Line];
                    // These links are added to both templates before IsoLayout.Spread reads them.
                    // The lower side carries the flag true and the upper side false; each side
                    // stores the other's point, and the upper point is aliased to the lower one.
                    templates[i].Through.Add((pair.P, pair.Zp, true, above.P));
                    templates[i + 1].Through.Add((above.P, above.Zp, false, pair.P));
                    templates[i].Locks.Add(new List<Vec> { pair.P.At, above.P.At });
                    templates[i + 1].Aliases.Add((above.P.At, pair.P.At));
                }
            }

            (AxisMap X, AxisMap Y) axes = IsoLayout.Spread(templates);
            // Every floor is emitted against the same X and Y axis maps, so linked stacks share
            // positions across floors.
            AxisMap axisX = axes.X, axisY = axes.Y;

            var combined = new IsoDiagram { FloorCount = floorsTopFirst.Count };
            var floorBoundaries = new List<double>();
            double? previousTop = null;
            int stackCount = 0;

            for (int floorIndex = 0; floorIndex < floors.Count; floorIndex++)
            {
                FloorInput floor = floors[floorIndex];
                IsoDiagram diagram = IsoLayout.Emit(templates[floorIndex], axisX, axisY).Diagram;
                // The first (grade) floor stays in place; each later floor is raised so that its
                // bottom sits one spacing above the previous floor's top. For example, with a
                // previous top of 500, spacing 96 and a minimum Y of 20, dy is 576.
                double dy = previousTop.HasValue
                    ? previousTop.Value + space - diagram.Min.Y
                    : 0;
                IsoBuilder.Offset(diagram, new Vec(0, dy));

                // The boundary sits 0.3 of a spacing below the shifted floor bottom; continuing
                // the example, 596 - 28.8 gives 567.2.
                floorBoundaries.Add(diagram.Min.Y - space * 0.3);
                previousTop = diagram.Max.Y;

                // Messages are prefixed with the floor name only on multi-floor sheets, and only
                // when that floor has a name.
                string prefix = multiple && floor.Name.Length > 0 ? floor.Name + ": " : string.Empty;
                foreach (IsoPipeRecord record in diagram.PipeRecords)
                    record.Floor = floor.Name;
                foreach (IsoFixtureRecord record in diagram.FixtureRecords)
                    record.Floor = floor.Name;
                // FloorIndex counts grade-first, and JoinStacks relies on it to pair floor i with
                // floor i + 1.
                foreach (IsoStackRecord record in diagram.StackRecords)
                    record.FloorIndex = floorIndex;

                combined.Lines.AddRange(diagram.Lines);
                combined.Texts.AddRange(diagram.Texts);
                combined.Marks.AddRange(diagram.Marks);
                // Each message is copied into a new object with the prefixed description; the rest
                // of its data is carried over unchanged.
                foreach (Unlabeled unlabeled in diagram.Unlabeled)
                    combined.Unlabeled.Add(new Unlabeled(prefix + unlabeled.Description, unlabeled.DiagramAt, unlabeled.Tagged, unlabeled.PlanAt) { Pieces = unlabeled.Pieces });
                foreach (UntaggedFixture untagged in diagram.Untagged)
                    combined.Untagged.Add(new UntaggedFixture(prefix + untagged.Description, untagged.DiagramAt, untagged.PlanAt));
                foreach (UntaggedFixture guessed in diagram.GuessedTags)
                    combined.GuessedTags.Add(new UntaggedFixture(prefix + guessed.Description, guessed.DiagramAt, guessed.PlanAt));
                foreach (IsoCheck issue in diagram.Checks)
                    combined.Checks.Add(new IsoCheck(prefix + issue.Description, issue.DiagramAt, issue.PlanAt));

                combined.PipeRecords.AddRange(diagram.PipeRecords);
                combined.FixtureRecords.AddRange(diagram.FixtureRecords);
                combined.StackRecords.AddRange(diagram.StackRecords);
                combined.PipeCount += diagram.PipeCount;
                combined.LabeledCount += diagram.LabeledCount;
                combined.FixtureCount += diagram.FixtureCount;
                combined.CleanoutCount += diagram.CleanoutCount;
                combined.PlanCleanoutCount += diagram.PlanCleanoutCount;
                foreach ((string location, CodeCleanoutState state) assessment in diagram.CodeCleanouts)
                    combined.CodeCleanouts.Add((prefix + assessment.location, assessment.state));
                // Cleanout spots are pushed apart by a large vertical offset per floor, so
                // identical spots on different floors are never counted as the same spot.
                foreach ((Vec At, bool Air, bool Plan) spot in diagram.CleanoutSpots)
                    combined.CleanoutSpots.Add((spot.At + new Vec(0, FloorApartFt * floorIndex), spot.Air, spot.Plan));
                combined.ContinuationCount += diagram.ContinuationCount;
                combined.KeynotesRead += diagram.KeynotesRead;
                foreach (string unread in diagram.UnreadKeynotes)
                    combined.UnreadKeynotes.Add(prefix + unread);
                combined.Parts.AddRange(diagram.Parts);
                foreach (string listed in diagram.PartsListed) combined.PartsListed.Add(prefix + listed);
                foreach (string partial in diagram.StacksToCheck) combined.StacksToCheck.Add(prefix + partial);
                // Relabel entries are deduplicated across floors using the list's own equality
                // check.
                foreach (var substitution in diagram.Relabels)
                    if (!combined.Relabels.Contains(substitution)) combined.Relabels.Add(substitution);
                // Valves and equipment left undrawn on any floor count for the whole sheet.
                combined.ValvesNotDrawn += diagram.ValvesNotDrawn;
                combined.EquipmentNotDrawn += diagram.EquipmentNotDrawn;
                // One diagram carries one part template citation; the last floor that cites one wins.
                if (diagram.PartTemplatePath.Length > 0)
                    combined.PartTemplatePath = diagram.PartTemplatePath;
                // This is the raw per-floor sum; it is reduced below by the number of risers that
                // were joined.
                stackCount += diagram.StackCount;
            }

            // A stack that continues to the floor above is joined into one riser.
            double tolerance = SameStackFt * upf;
            // A snapshot is taken because JoinStacks removes records from combined.StackRecords
            // while it scans for matches.
            List<IsoStackRecord> allRecords = combined.StackRecords.ToList();
            // Each adjacent pair of floors is processed from the ground up.
            for (int lower = 0; lower + 1 < floors.Count; lower++)
                JoinStacks(combined, allRecords, lower, tolerance);

            // Keep the sheet count congruent with the risers merged above.
            combined.StackCount = Math.Max(0, stackCount - combined.JoinedStackCount);

            // Single-floor sheets get no floor lines or level labels.
            if (multiple)
            {
                // Bounds are measured first so that each floor line can extend two label heights
                // past the drawing on both sides.
                IsoBuilder.Bounds(combined);
                double left = combined.Min.X - labelHeight * 2;
                double right = combined.Max.X + labelHeight * 2;
                for (int i = 0; i < floors.Count; i++)
                {
                    double y = floorBoundaries[i];
                    combined.Lines.Add(new IsoLine(new Vec(left, y), new Vec(right, y), PipeSystem.Waste, IsoLineKind.FloorLine));
                    // Unnamed floors are numbered grade-first, so the lowest floor becomes "FLOOR
                    // 1".
                    string name = floors[i].Name.Length > 0
                        ? floors[i].Name
                        : "FLOOR " + (i + 1).ToString(CultureInfo.InvariantCulture);
                    // The label sits at the left end of the floor line, half a label height above
                    // it.
                    combined.Texts.Add(new IsoTextItem(new Vec(left, y + labelHeight * 0.5), name, labelHeight, 0, IsoTextKind.Level, null));
                }
            }

            // Bounds are recomputed because floor lines and labels may have widened the drawing.
            IsoBuilder.Bounds(combined);
            // A single floor passes its own name and true; a multi-floor sheet passes an empty
            // name and false.
            IsoFinish.Apply(combined, reference.Kind, labelHeight, multiple ? string.Empty : floorsTopFirst[0].Name, !multiple);
            if (resolver != null) RiserSymbols.Record(combined, resolver);
            return combined;
        }

        /// <summary>A riser continues through a floor opening rather than creating two risers.</summary>
        private static void JoinStacks(IsoDiagram d, IReadOnlyList<IsoStackRecord> all, int lower, double tolerance)
        {
            // used keeps an upper record from joining more than one lower group; claimed makes
            // each cluster of nearby lower segments produce a single riser.
            HashSet<IsoStackRecord> used = new HashSet<IsoStackRecord>();
            var lowers = all.Where(r => r.FloorIndex == lower).ToList();
            var claimed = new HashSet<IsoStackRecord>();
            foreach (IsoStackRecord low in lowers)
            {
                if (claimed.Contains(low)) continue;
                // Segments are grouped around the first unclaimed record of each system, measured
                // in plan by the same tolerance used to find the upper records.
                var segments = lowers.Where(r => r.System == low.System && (r.PlanAt - low.PlanAt).Length <= tolerance).ToList();
                foreach (IsoStackRecord r in segments) claimed.Add(r);

                IReadOnlyList<IsoStackRecord> upper = all.Where(r => r.FloorIndex == lower + 1 && !used.Contains(r)
                    && r.System == low.System && (r.PlanAt - low.PlanAt).Length <= tolerance).ToList();
                // A lower stack with no upper partner is left as drawn.
                if (upper.Count == 0) continue;

                foreach (IsoStackRecord r in upper) used.Add(r);
                // The new riser runs from the lower group's first line start to the first matched
                // upper line start.
                Vec from = low.Line.A;
                Vec to = upper[0].Line.A;
                // The lower floor's rising segments and the upper floor's falling ones give way to one riser.
                foreach (IsoStackRecord r in segments.Where(x => !x.Down).Concat(upper.Where(x => x.Down)).ToList())
                    Remove(d, r);

                // The jog rises by tan 30° times the horizontal run. With from (0,0) and to
                // (10,100), the rise is about 5.77 and the turn lands at (0, 94.23). When the turn
                // would not sit above from, a straight line is drawn instead.
                double run = to.X - from.X;
                double rise = Math.Abs(run) * Math.Tan(Math.PI / 6);
                if (Math.Abs(run) > 1e-6 && to.Y - rise > from.Y)
                {
                    // A thirty-degree jog; it turns above the upper end when the lower turn would run back along a line there.
                    Vec jog = new Vec(from.X, to.Y - rise);
                    // When the lower turn would overlap a collinear line at the upper end, the
                    // turn moves to the mirrored height above that end.
                    if (RunsAlongLine(d, to, jog))
                        jog = new Vec(from.X, to.Y + rise);
                    d.Lines.Add(new IsoLine(from, jog, low.System, IsoLineKind.Stack));
                    d.Lines.Add(new IsoLine(jog, to, low.System, IsoLineKind.Stack));
                }
                else
                {
                    d.Lines.Add(new IsoLine(from, to, low.System, IsoLineKind.Stack));
                }
                // This count is subtracted from the summed stack count in Build.
                d.JoinedStackCount++;
            }
        }

        /// <summary>Whether a non-leader line through <paramref name="to"/> runs from it toward <paramref name="jog"/>.</summary>
        private static bool RunsAlongLine(IsoDiagram d, Vec to, Vec jog)
        {
            // True when a non-leader line passes within 1e-6 of to, is parallel to the direction
            // from to toward jog, and has an endpoint ahead of to in that direction.
            return d.Lines.Any(l =>
            {
                if (l.Kind == IsoLineKind.Leader || AlignGeometry.SegmentDistance(l.A, l.B, to) >= 1e-6) return false;
                Vec direction = (l.B - l.A).Unit;
                if (Math.Abs(direction.Cross((jog - to).Unit)) >= 1e-6) return false;
                return Math.Max((l.A - to).Dot(jog - to), (l.B - to).Dot(jog - to)) > 1e-6;
            });
        }

        /// <summary>
        /// Removes the record's line, its note text, the note's leader if it has one, and the
        /// record itself.
        /// </summary>
        private static void Remove(IsoDiagram d, IsoStackRecord r)
        {
            d.Lines.Remove(r.Line);
            d.Texts.Remove(r.Note);
            if (r.Note.Leader != null) d.Lines.Remove(r.Note.Leader);
            d.StackRecords.Remove(r);
        }
    }
}
