/*
 * Searches for a spread of plan coordinates, held as one AxisMap per axis, under which the drawn
 * isometric sketches clash least, and draws one sketch on a given spread. Spread builds the maps
 * from every plan point and caps tied and locked spans. It then repeatedly calls Evaluate, which
 * draws each sketch with Emit and tallies its clashes with Score into keyed Problems; Candidates
 * turns a problem's plan points into gaps to open, and the best improving move is kept. Emit runs
 * a fixed order of steps: heater legs first, because they move plan points through a shared
 * lookup, then sketch lines, port lines, water joins, riser tops, through-stacks, marks, and
 * finally labels. Labels are placed by a LabelPlacer, which sees the drawing as it stood when it
 * was built plus its own leaders. Emit records anchors, the raw plan points behind the marks,
 * lines and labels it scores, so a clash can be traced back to coordinates the maps can spread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// Spreads a plan across a grid and reads the drawn result for overlaps.
    /// The same score drives the search: of the spreads made by opening one
    /// gap at a time, the one with the lowest score is kept, and the search
    /// widens its budget when a tighter spread stays clashed.
    /// </summary>
    internal static class IsoLayout
    {
        /// <summary>
        /// True for a riser and a plain pipe of the same system, in either argument order, except
        /// in the vent system; Score charges RiserCrossCost for such a pair only when they cross
        /// and no dearer tier already matched.
        /// </summary>
        private static bool RiserOverOwnMain(IsoLine a, IsoLine b)
        {
            return a.System == b.System && a.System != PipeSystem.Vent
                && ((a.Kind == IsoLineKind.Riser && b.Kind == IsoLineKind.Pipe)
                 || (b.Kind == IsoLineKind.Riser && a.Kind == IsoLineKind.Pipe));
        }

        // The most moves to try, counted over all rounds.
        private const int MaxMoves = 80;

        // Rounds after which a search that still clashes widens its budget.
        private const int CompactRounds = 3;

        /// <summary>
        /// Multiplier on the plan's own extent that bounds how much room one axis may gain before
        /// the budget is widened; with an extent of 300 and h = 6 the cap is max(300, 120) = 300.
        /// </summary>
        private const double MaxGrowth = 1.0;
        /// <summary>
        /// Multiplier used once the search goes wide; the same extent of 300 then allows 450 of
        /// added room, while a small extent still gets the floor of 20 text heights.
        /// </summary>
        private const double MoreGrowth = 1.5;
        private const double TieRoomH = 2.0;
        internal const double StackedTagsH = 5.0;

        // Scores. One pipe over another outscores a crossing that reads
        // wrong, which outscores anything written over, which outscores a
        // riser crossing its own main, which outscores a tag leader.
        private const double PipeClashCost = 1000;
        /// <summary>
        /// Charged in Score both for a crossing that lands at or beside a joint and for joints
        /// placed too close to read apart.
        /// </summary>
        private const double CrossClashCost = 300;
        private const double LabelClashCost = 100;
        /// <summary>
        /// Added for every label that ends up on a leader, so such labels stay listed as problems
        /// even when nothing else is wrong with them.
        /// </summary>
        private const double LeaderCost = 6;
        /// <summary>
        /// Cost per text height of room opened on both axes together, which makes wider spreads
        /// lose ties: with h = 6, 60 units added is 10 heights and costs 1.2, and one leader's cost
        /// equals 50 heights of opening.
        /// </summary>
        private const double RoomCostPerHeight = 0.12;
        // A riser drawn across its own main.
        private const double RiserCrossCost = 40;
        // A crossing that matters for how the drawing is read.
        private const double MattersCost = 100;

        internal const double EndStemH = 0.8;     // what a capped stub turns up over its run
        internal const double UpPastMainH = 4.0;         // how far a riser climbs past a main it crosses
        internal const double WaterJoinGapH = 1.1;   // room for the two junctions
        internal const double WaterJoinFallH = 0.9;  // and the drop under the stack
        /// <summary>
        /// Used with SquareFallH in place of the water join gap and fall when the mark has no
        /// symbol, giving a tighter side offset and a shorter final drop.
        /// </summary>
        internal const double SquareJoinH = 0.7;
        internal const double SquareFallH = 0.4;
        private const double HeaterClearH = 2.0;
        private const double NearSideStepH = 2.2;
        private const double PortStepH = 2.2;
        /// <summary>
        /// Clearance, in text heights, that BoxClear keeps between a ported mark's near face and
        /// its ports' ends, and again below their lowest end.
        /// </summary>
        private const double BoxClearH = 3.0;

        /// <summary>
        /// Spreads the plan widely enough that nothing overlaps. Each
        /// overlap is dealt with by opening a gap between its two parts,
        /// one move at a time, keeping the move that lowers the score most;
        /// opened gaps are then trimmed back wherever that costs nothing.
        /// </summary>
        public static (AxisMap X, AxisMap Y) Spread(IReadOnlyList<IsoSketch> sketches)
        {
            // Every distance below is measured in text heights of the largest text among the
            // sketches, or 6 when the list is empty; the units per foot handed to the maps are
            // likewise the largest value, scaled by 0.3.
            var h = sketches.Select(s => s.TextHeight).DefaultIfEmpty(6).Max();
            var unitsPerFoot = sketches.Select(s => s.UnitsPerFoot).DefaultIfEmpty(12).Max() * 0.3;
            // Both ends of every plan point are collected, since an interpolated point depends on
            // two coordinates; the maps are built from their X and Y values separately, so each
            // later move opens a gap on one axis only.
            var pts = sketches.SelectMany(s => s.Points()).SelectMany(p => new[] { p.A, p.B }).ToList();
            var x = new AxisMap(pts.Select(p => p.X), unitsPerFoot);
            var y = new AxisMap(pts.Select(p => p.Y), unitsPerFoot);

            // Points tied together keep at least the room asked for.
            foreach (var s in sketches)
                for (var i = 0; i < s.Ties.Count; i++)
                {
                    var theirs = s.Ties[i];
                    // The room kept between tied points is at least two text heights, or the
                    // sketch's matching TieRoom entry when larger; with h = 6 a TieRoom of 20
                    // gives 20, and a tie without an entry gets 12.
                    var clear = Math.Max(2 * h, i < s.TieRoom.Count ? s.TieRoom[i] : 0);
                    x.Cap(theirs.Min(p => p.X), theirs.Max(p => p.X), clear);
                    y.Cap(theirs.Min(p => p.Y), theirs.Max(p => p.Y), clear);
                }
            foreach (var (p, q) in sketches.SelectMany(s => s.Aliases))
            {
                x.Alias(p.X, q.X);
                y.Alias(p.Y, q.Y);
            }

            // Locked groups are never opened up.
            foreach (var t in sketches.SelectMany(s => s.Locks))
            {
                // Locks are capped after ties and aliases, with a room of zero over each locked
                // group's span on both axes.
                x.Cap(t.Min(p => p.X), t.Max(p => p.X), 0);
                y.Cap(t.Min(p => p.Y), t.Max(p => p.Y), 0);
            }

            // With no points there is no extent to measure and Max would throw, so the maps are
            // returned as capped.
            if (pts.Count == 0) return (x, y);
            var ownX = pts.Max(p => p.X) - pts.Min(p => p.X);
            var ownY = pts.Max(p => p.Y) - pts.Min(p => p.Y);
            // Per-axis budgets on total added room, checked against each candidate's Added; never
            // below 20 text heights, so a plan 50 wide with h = 6 may still gain 120.
            var stepMax = Math.Max(ownX * MaxGrowth, h * 20);
            var stepMaxY = Math.Max(ownY * MaxGrowth, h * 20);

            // Set once the budget is widened; from then on a round only continues while its trim
            // pass wins something back.
            var wide = false;
            // The starting outcome; every kept move or trim must lower its score by more than
            // 1e-6, which keeps rounding noise from counting as progress.
            var state = Evaluate(sketches, x, y, h);
            // Counted across all rounds, not reset per round, so MaxMoves bounds the whole search.
            var moves = 0;

            // At most six rounds, each a run of greedy moves followed by one trim pass over
            // everything opened so far.
            for (var round = 0; round < 6; round++)
            {
                // Keys of problems that had no improving move in this round; cleared each round
                // because a trim can change which moves help.
                var taken = new HashSet<string>(StringComparer.Ordinal);
                for (; moves < MaxMoves && state.Problems.Count > 0; moves++)
                {
                    var took = false;
                    // Problems are tried in the order Score found them; the first one with an
                    // improving candidate gets its best move, and the scan restarts from the new
                    // outcome's list.
                    foreach (var problem in state.Problems)
                    {
                        if (taken.Contains(problem.Key)) continue;
                        // The cheapest move at one clash; a clash no move
                        // improves is not tried again this round.
                        (AxisMap x, AxisMap y, Outcome outcome)? winner = null;
                        foreach (var (axis, gap, amount) in Candidates(problem, x, y, h))
                        {
                            // Only the map on the candidate's axis is copied; the other is shared
                            // unchanged, so the Open below never touches the current x or y.
                            var nx = axis == 0 ? x.Copy() : x;
                            var ny = axis == 1 ? y.Copy() : y;
                            (axis == 0 ? nx : ny).Open(gap, amount);

                            // A candidate that takes either axis past its budget is dropped before
                            // the costly redraw.
                            if (nx.Added > stepMax || ny.Added > stepMaxY) continue;

                            // Each candidate redraws and rescores every sketch, so the number of
                            // candidates Candidates yields drives the run time.
                            var outcome = Evaluate(sketches, nx, ny, h);
                            // Strict improvement over both the current state and the best so far;
                            // a tie keeps the earlier candidate, which within one gap is the
                            // smaller amount.
                            if (outcome.Score < state.Score - 1e-6 &&
                                (winner == null || outcome.Score < winner.Value.outcome.Score - 1e-6))
                                winner = (nx, ny, outcome);
                        }
                        // No move helped this clash: it is skipped for the rest of the round and
                        // the next problem is tried.
                        if (winner == null) { taken.Add(problem.Key); continue; }

                        // The winning maps and outcome replace the current ones; breaking out
                        // restarts the scan from the first problem of the new outcome.
                        x = winner.Value.x; y = winner.Value.y;
                        state = winner.Value.outcome;
                        took = true;
                        break;
                    }
                    // Every listed problem was tried without gain, so this round's moves end
                    // before the move budget does.
                    if (!took) break;
                }
                if (state.Problems.Count == 0 || moves >= MaxMoves) break;

                // Trim back what was opened, the widest gaps first, wherever
                // a smaller opening scores better.
                var packed = false;
                for (var axis = 0; axis < 2; axis++)
                {
                    var from = axis == 0 ? x : y;
                    // The region list is taken once per axis with ToList, widest opening first and
                    // ties by gap index, because each accepted trim replaces the map being read.
                    foreach (var region in from.Opened().OrderByDescending(g => from.Extra(g)).ThenBy(g => g).ToList())
                    {
                        // Read from the current map rather than from, since an earlier trim on
                        // this axis may have replaced it.
                        var grew = (axis == 0 ? x : y).Extra(region);
                        // Tries closing fully, halving, and keeping all but one text height; with
                        // 30 opened and h = 6 that is 0, 15 and 24, while with 4 opened the last
                        // try is -2 and is skipped.
                        foreach (var give in new[] { 0.0, grew / 2, grew - h })
                        {
                            if (give < 0 || give >= grew - 1e-9) continue;
                            var nx = axis == 0 ? x.Copy() : x;
                            var ny = axis == 1 ? y.Copy() : y;
                            (axis == 0 ? nx : ny).SetExtra(region, give);
                            var na = Evaluate(sketches, nx, ny, h);
                            // The first size that scores better wins, so a gap is cut to the
                            // smallest of the three that helps.
                            if (na.Score >= state.Score - 1e-6) continue;
                            x = nx; y = ny; state = na; packed = true;
                            break;
                        }
                    }
                }
                // Once wide, rounds continue only while trimming still wins something; a round
                // with nothing to trim ends the search.
                if (wide) { if (packed) continue; break; }
                // The budget is raised when trimming found nothing or once CompactRounds rounds
                // have run (round index 2). Problem keys start with the sketch's index, so
                // stripping leading digits leaves the kind letter: a key of 2r5 becomes r5, and r
                // is the letter Score gives leader problems, so a state with only those left stops
                // here.
                if (!packed || round + 1 >= CompactRounds)
                {
                    // Where the only clashes left are tag leaders, a wider
                    // spread is not worth its opening.
                    if (state.Problems.All(q =>
                            q.Key.TrimStart('0','1','2','3','4','5','6','7','8','9').StartsWith("r", StringComparison.Ordinal)))
                        break;
                    // Widening happens once; the budgets are recomputed from the larger growth
                    // factor and the search goes on from the current maps.
                    wide = true;
                    stepMax = Math.Max(ownX * MoreGrowth, h * 20);
                    stepMaxY = Math.Max(ownY * MoreGrowth, h * 20);
                }
            }

            return (x, y);
        }

        /// <summary>
        /// One clash found by Score: a key plus the plan points of its two sides; Second is empty
        /// when the clash belongs to one group alone, such as a crowded label.
        /// </summary>
        private sealed class Problem
        {
            public Problem(string key, List<Vec> first, List<Vec> second)
            {
                Key = key;
                First = first;
                Second = second;
            }

            /// <summary>
            /// Sketch index, a kind letter and the indices of the parts involved; the same clash
            /// gets the same key on every evaluation, which lets Spread skip it for the rest of a
            /// round.
            /// </summary>
            public string Key { get; }
            public List<Vec> First { get; }
            public List<Vec> Second { get; }
        }

        /// <summary>
        /// Score is the summed clash costs plus the room cost Evaluate adds; Problems lists the
        /// clashes in the order they were found.
        /// </summary>
        private sealed class Outcome
        {
            public double Score { get; set; }
            public List<Problem> Problems { get; } = new List<Problem>();
        }

        /// <summary>
        /// Every way of opening more space between the two parts of a clash:
        /// the gaps between them on each axis, or the widest gaps within each
        /// where they overlap, each tried at a few sizes.
        /// </summary>
        private static IEnumerable<(int Axis, int Gap, double Amount)> Candidates(
            Problem p, AxisMap x, AxisMap y, double h)
        {
            var seen = new HashSet<(int, int)>();
            for (var axis = 0; axis < 2; axis++)
            {
                var map = axis == 0 ? x : y;
                // Only the coordinate on the current axis matters; the same problem is examined on
                // X and then on Y, and seen keeps a gap from being offered twice on one axis.
                var first = p.First.Select(v => axis == 0 ? v.X : v.Y).ToList();
                var gaps = new List<int>();
                // For a one-sided problem, a group wider than the map's Cluster is opened from
                // inside; a narrower one gets the nearest gap on each side, taken as the last
                // entry of the gaps below its lowest coordinate and the first of those above its
                // highest.
                if (p.Second.Count == 0)
                {
                    if (first.Max() - first.Min() > map.Cluster)
                        gaps.AddRange(Widest(map, first.Min(), first.Max()));
                    else
                    {
                        var below = map.GapsBetween(double.MinValue / 4, first.Min()).ToList();
                        var above = map.GapsBetween(first.Max(), double.MaxValue / 4).ToList();
                        if (below.Count > 0) gaps.Add(below[below.Count - 1]);
                        if (above.Count > 0) gaps.Add(above[0]);
                    }
                }
                else
                {
                    var second = p.Second.Select(v => axis == 0 ? v.X : v.Y).ToList();
                    // When the two sides are apart on this axis by more than Cluster, only the
                    // first and last gaps between them are offered; when they overlap, gaps inside
                    // each side are offered instead.
                    if (first.Max() < second.Min() - map.Cluster)
                        gaps.AddRange(Ends(map.GapsBetween(first.Max(), second.Min()).ToList()));
                    else if (second.Max() < first.Min() - map.Cluster)
                        gaps.AddRange(Ends(map.GapsBetween(second.Max(), first.Min()).ToList()));
                    else
                    {
                        gaps.AddRange(Widest(map, first.Min(), first.Max()));
                        gaps.AddRange(Widest(map, second.Min(), second.Max()));
                    }
                }
                foreach (var gap in gaps)
                {
                    if (!seen.Add((axis, gap))) continue;
                    // Left is how much more the map lets this gap open; the amounts then tried are
                    // 1, 2, 4, 8, 12 and 16 text heights that fit under it, plus left itself when
                    // under 16 heights, so with h = 6 and 30 left the moves are 6, 12, 24 and 30.
                    var left = map.Left(gap);
                    if (left <= 1e-9) continue;
                    // The smallest moves first.
                    foreach (var amount in new[] { 1.0 * h, 2.0 * h, 4.0 * h, 8.0 * h, 12.0 * h, 16.0 * h }
                            .Where(u => u < left - 1e-9)
                            .Concat(left < 16.0 * h ? new[] { left } : new double[0]))
                        yield return (axis, gap, amount);
                }
            }
        }

        /// <summary>
        /// Yields the first and last gap of a list, once when there is only one and nothing when
        /// there are none.
        /// </summary>
        private static IEnumerable<int> Ends(List<int> gaps)
        {
            if (gaps.Count == 0) yield break;
            yield return gaps[0];
            if (gaps.Count > 1) yield return gaps[gaps.Count - 1];
        }

        /// <summary>
        /// Yields the largest gap first, ties broken by lowest index; then the two outermost when
        /// there are more than four, or every gap otherwise. With gaps 3, 4 and 5 and gap 4 the
        /// widest it yields 4, 3, 4, 5, and Candidates drops the repeat.
        /// </summary>
        private static IEnumerable<int> Widest(AxisMap map, double lo, double hi)
        {
            var gaps = map.GapsBetween(lo, hi).ToList();
            if (gaps.Count == 0) yield break;
            yield return gaps.OrderByDescending(map.GapSize).ThenBy(g => g).First();
            if (gaps.Count > 4)
            {
                yield return gaps[0];
                yield return gaps[gaps.Count - 1];
            }
            else
                foreach (var g in gaps) yield return g;
        }

        /// <summary>One spread, drawn and read back, scored together with how
        /// much it opens.</summary>
        private static Outcome Evaluate(
            IReadOnlyList<IsoSketch> sketches, AxisMap x, AxisMap y, double h)
        {
            // Each sketch's index is passed as its floor so problem keys from different sketches
            // never collide.
            var outcome = new Outcome();
            for (var s = 0; s < sketches.Count; s++)
                Score(Emit(sketches[s], x, y), s, outcome);
            // Room cost on both axes together: with 60 added on X, 30 on Y and h = 6 this is 15
            // heights times 0.12, or 1.8.
            outcome.Score += (x.Added + y.Added) / h * RoomCostPerHeight;
            return outcome;
        }

        /// <summary>
        /// Records, in place, what a drawn plan clashes with: pipes through
        /// marks, pipes over pipes, crossings that read wrong, and labels
        /// written over something or hung on a leader. Counting what clashes
        /// rather than whether anything does is what lets a spread be
        /// measured against another.
        /// </summary>
        private static void Score(Placed p, int floor, Outcome o)
        {
            var d = p.Diagram;
            var h = p.TextHeight;

            // Indexes of the pipe lines that have anchors; lines appended after the last anchored
            // line, such as the leaders LabelPlacer draws, fall outside LineAnchors and are left
            // out.
            var pipe = new List<int>();
            for (var i = 0; i < d.Lines.Count; i++)
                if (IsoClashes.IsPipeLine(d.Lines[i]) && i < p.LineAnchors.Count) pipe.Add(i);

            // A pipe drawn through a mark.
            for (var q = 0; q < p.SquareAnchors.Count; q++)
            {
                var m = d.Marks[q];
                // The outline, taken at half the mark's size plus a text height, is boxed as a
                // cheap prefilter before the exact ThroughSquare check.
                var box = Rect.Of(m.Outline(m.Size / 2 + h));
                foreach (var i in pipe)
                {
                    var line = d.Lines[i];
                    if (!box.Meets(Bounds(line.A, line.B, 0))) continue;
                    if (!IsoClashes.ThroughSquare(line, m, h)) continue;
                    o.Score += PipeClashCost;
                    // Key letter q with mark and line index; the two sides are the mark's plan
                    // points and the line's.
                    o.Problems.Add(new Problem(
                        floor + "q" + q + "," + i,
                        p.SquareAnchors[q], p.LineAnchors[i]));
                }
            }

            // A through-run against the marks and pipes it passes.
            foreach (var (line, anchors, box) in p.Through)
            {
                for (var q = 0; q < p.SquareAnchors.Count; q++)
                {
                    if (!IsoClashes.PolygonsTouch(d.Marks[q].Outline(0.2 * h), box)) continue;
                    o.Score += PipeClashCost;
                    // Key letter u uses this entry's position in Through, found by reference to
                    // its line.
                    o.Problems.Add(new Problem(
                        floor + "u" + q + "," + p.Through.FindIndex(t => ReferenceEquals(t.Line, line)),
                        p.SquareAnchors[q], anchors));
                }
                // A copy of the run along the box's far edge, so pipes are checked against both
                // sides of the through-run's band.
                var clone = new IsoLine(box[3], box[2], line.System, line.Kind);
                foreach (var i in pipe)
                {
                    var other = d.Lines[i];
                    // Overlap is tried against the run first and against its far edge only when
                    // that finds nothing; either hit costs a full pipe clash under key letter s.
                    var at = IsoClashes.Overlap(line, other, h, 2.0, 1.0) ??
                             IsoClashes.Overlap(clone, other, h, 2.0, 1.0);
                    if (at == null) continue;
                    o.Score += PipeClashCost;
                    o.Problems.Add(new Problem(
                        floor + "s" + i, anchors, p.LineAnchors[i]));
                }
            }

            {
                // Cell size of the grid of pipe ends; Near visits the 3 by 3 cells around a point,
                // so every end within one cell on each axis is returned, along with some farther
                // ones.
                var cell = 3 * h;
                // Pipe ends by grid cell, so a crossing only looks at the
                // ends near it.
                var endGrid = new Dictionary<(long, long), List<Vec>>();
                foreach (var i in pipe)
                    foreach (var end in new[] { d.Lines[i].A, d.Lines[i].B })
                    {
                        // Floor rather than a cast, so points just below zero fall in cell -1
                        // instead of sharing cell 0 with points just above; with a cell of 18, x =
                        // -1 gives -1.
                        var key = ((long)Math.Floor(end.X / cell), (long)Math.Floor(end.Y / cell));
                        if (!endGrid.TryGetValue(key, out var ends)) endGrid[key] = ends = new List<Vec>();
                        ends.Add(end);
                    }
                IEnumerable<Vec> Near(Vec x)
                {
                    var cx = (long)Math.Floor(x.X / cell);
                    var cy = (long)Math.Floor(x.Y / cell);
                    for (var dx = -1; dx <= 1; dx++)
                        for (var dy = -1; dy <= 1; dy++)
                            if (endGrid.TryGetValue((cx + dx, cy + dy), out var ends))
                                foreach (var v in ends) yield return v;
                }

                foreach (var (own, ownAnchors, box) in p.Through)
                {
                    // The run and its far edge are checked as two segments; one crossing near a
                    // joint on either is enough.
                    var segments = new[] { own, new IsoLine(box[3], box[2], own.System, own.Kind) };
                    foreach (var i in pipe)
                    {
                        var other = d.Lines[i];
                        var clash = false;
                        foreach (var s in segments)
                        {
                            if (!IsoClashes.Cross(s, other, h)) continue;
                            // Cross said they meet; CrossPoint gives where their directions meet
                            // and is null only for parallel lines, which have no single crossing
                            // point.
                            var at = CrossPoint(s, other);
                            if (at == null) continue;
                            // The ends near the crossing point are handed over so CrossNearJoint
                            // can judge whether the crossing sits at or beside a joint.
                            var joint = IsoClashes.CrossNearJoint(s, other, Near(at.Value), h);
                            if (joint != null) { clash = true; break; }
                        }
                        if (!clash) continue;
                        // One charge per pipe under key letter j, however many of the two segments
                        // cross it near a joint.
                        o.Score += CrossClashCost;
                        o.Problems.Add(new Problem(floor + "j" + i, ownAnchors, p.LineAnchors[i]));
                    }
                }

                // Joints set too close together to read apart.
                foreach (var (i, _) in IsoClashes.JoinsTooClose(pipe.Select(k => d.Lines[k]).ToList(), h))
                {
                    // JoinsTooClose reports positions in the filtered pipe list; pipe[i] maps each
                    // back to its diagram line and anchors.
                    var anchors = p.LineAnchors[pipe[i]];
                    o.Score += CrossClashCost;
                    // The line's own anchors are split in two so Candidates has two sides to
                    // separate: four anchors give two and two, three give one and two, and a
                    // single anchor stays alone with an empty second side.
                    o.Problems.Add(new Problem(floor + "g" + pipe[i],
                        anchors.Take(Math.Max(1, anchors.Count / 2)).ToList(),
                        anchors.Skip(Math.Max(1, anchors.Count / 2)).ToList()));
                }

                // Pipe against pipe.
                for (var a = 0; a < pipe.Count; a++)
                {
                    var la = d.Lines[pipe[a]];
                    // Line a's box is grown by two text heights; any pair whose boxes miss is
                    // skipped before the costly tests, and starting b at a + 1 visits each
                    // unordered pair once.
                    var boxA = Bounds(la.A, la.B, 2 * h);
                    for (var b = a + 1; b < pipe.Count; b++)
                    {
                        var lb = d.Lines[pipe[b]];
                        if (!boxA.Meets(Bounds(lb.A, lb.B, 0))) continue;
                        // Key letter p with both diagram indices, lower pipe position first.
                        var key = floor + "p" + pipe[a] + "," + pipe[b];
                        // First tier: an Overlap, an Overlap with arguments 2.0 and 1.0 between
                        // different systems, DoublesBack, or FalseJoint in either order; each pair
                        // is charged at one tier only, since continue skips the rest.
                        if (IsoClashes.Overlap(la, lb, h) != null
                            || (la.System != lb.System && IsoClashes.Overlap(la, lb, h, 2.0, 1.0) != null)
                            || IsoClashes.DoublesBack(la, lb, h) != null
                            || IsoClashes.FalseJoint(la, lb, h, d.Marks) != null
                            || IsoClashes.FalseJoint(lb, la, h, d.Marks) != null)
                        { o.Score += PipeClashCost; o.Problems.Add(new Problem(key, p.LineAnchors[pipe[a]], p.LineAnchors[pipe[b]])); continue; }

                        // A crossing at or beside a joint reads as a joint.
                        if (IsoClashes.Cross(la, lb, h) && CrossPoint(la, lb) is Vec cross
                            && IsoClashes.CrossNearJoint(la, lb, Near(cross), h) != null)
                        { o.Score += CrossClashCost; o.Problems.Add(new Problem(key, p.LineAnchors[pipe[a]], p.LineAnchors[pipe[b]])); continue; }

                        // Lower tiers, tested only when the pair crosses: a crossing
                        // CrossingMatters reports costs MattersCost; otherwise a riser over its
                        // own main costs RiserCrossCost; any other crossing is free.
                        if (IsoClashes.Cross(la, lb, h) &&
                            IsoClashes.CrossingMatters(d, la, lb, IsoClashes.CrossAt(la, lb), h, false) != null)
                        { o.Score += MattersCost; o.Problems.Add(new Problem(key, p.LineAnchors[pipe[a]], p.LineAnchors[pipe[b]])); }
                        else if (RiserOverOwnMain(la, lb) && IsoClashes.Cross(la, lb, h))
                        { o.Score += RiserCrossCost; o.Problems.Add(new Problem(key, p.LineAnchors[pipe[a]], p.LineAnchors[pipe[b]])); }
                    }
                }
            }

            // Labels: over a pipe or another label, crowded, or hung on a
            // leader.
            for (var i = 0; i < p.Labels.Count; i++)
            {
                // Each label records at most one clash: against a line first, then against a
                // label, then a bare count; a leader adds its own separate problem on top.
                var label = p.Labels[i];
                if (label.ClashLine >= 0)
                {
                    o.Score += LabelClashCost;
                    // ClashLine can name a line without anchors, in which case the second side is
                    // empty.
                    o.Problems.Add(new Problem(floor + "l" + i + "," + label.ClashLine,
                        label.Anchors,
                        label.ClashLine < p.LineAnchors.Count ? p.LineAnchors[label.ClashLine] : new List<Vec>()));
                }
                else if (label.ClashLabel >= 0)
                {
                    o.Score += LabelClashCost;
                    // ClashLabel indexes the placer's label list, which grows by one per placed
                    // label in the same order as p.Labels, so the partner label's anchors can be
                    // read here.
                    o.Problems.Add(new Problem(floor + "t" + i + "," + label.ClashLabel,
                        label.Anchors, p.Labels[label.ClashLabel].Anchors));
                }
                else if (label.Clashes > 0)
                {
                    o.Score += LabelClashCost;
                    // Letter m: clashes counted without a named line or label, so only this
                    // label's anchors are given.
                    o.Problems.Add(new Problem(floor + "m" + i, label.Anchors, new List<Vec>()));
                }
                if (label.Leader)
                {
                    // Every leader is charged, clean or not, under letter r; Spread stops widening
                    // when only such problems are left.
                    o.Score += LeaderCost;
                    o.Problems.Add(new Problem(floor + "r" + i, label.Anchors, new List<Vec>()));
                }
            }
        }

        private static Vec Middle(Vec[] pts)
        {
            var c = new Vec(0, 0);
            foreach (var p in pts) c += p;
            return c * (1.0 / pts.Length);
        }

        /// <summary>Where two lines' directions meet, however far.</summary>
        private static Vec? CrossPoint(IsoLine p, IsoLine q)
        {
            // Solves p.A + d1 t = q.A + d2 s with 2D cross products, t = ((q.A - p.A) x d2) / (d1
            // x d2). For p from (0,0) to (2,0) and q from (1,-1) to (1,1): den = 4, the numerator
            // is 2, t = 0.5, giving (1,0); directions parallel within 1e-12 give null.
            var d1 = p.B - p.A;
            var d2 = q.B - q.A;
            var den = d1.Cross(d2);
            if (Math.Abs(den) < 1e-12) return null;
            return p.A + d1 * ((q.A - p.A).Cross(d2) / den);
        }

        /// <summary>
        /// How many pipes pass through a mark of this symbol at this spot,
        /// the mark's own lines counting ten times over.
        /// </summary>
        private static int PipesThrough(IsoDiagram d, List<(IsoLine Line, List<Vec> Anchors, Vec[] Box)> through,
            Vec c, IsoSymbol symbol, double h, List<int> own)
        {
            // The probe has the same size of 1.6 text heights that Emit gives real marks, so the
            // count matches what would be drawn.
            var probe = new IsoMark(c, h * 1.6, symbol);
            var box = Rect.Of(probe.Outline(h));
            var count = through.Count(t => IsoClashes.PolygonsTouch(probe.Outline(0.2 * h), t.Box));
            for (var i = 0; i < d.Lines.Count; i++)
            {
                var line = d.Lines[i];
                if (!IsoClashes.IsPipeLine(line) || !box.Meets(Bounds(line.A, line.B, 0))) continue;
                if (!IsoClashes.ThroughSquare(line, probe, h)) continue;
                // A line the mark owns counts ten, so an orientation that runs its own lines
                // through the mark loses to one that does not, even against several foreign pipes.
                count += own.Contains(i) ? 10 : 1;
            }
            return count;
        }

        /// <summary>
        /// Draws a sketch on the grid: its lines, marks, parts, notes and
        /// size labels, with the anchors each clash is traced back to.
        /// </summary>
        public static Placed Emit(IsoSketch s, AxisMap x, AxisMap y)
        {
            // Plan points moved by heater legs, filled by HeaterPlans with already-spread
            // positions; viaLeg returns such a position as it is and maps every other point
            // through the two axes.
            var legAt = new Dictionary<Vec, Vec>();
            Vec viaLeg(Vec v) => legAt.TryGetValue(v, out var q) ? q : new Vec(x.Map(v.X), y.Map(v.Y));
            // A plan point with T = 0 is its A end; otherwise it lies the fraction T of the way
            // from spread A to spread B. With A at (0,0), B at (40,0) and T = 0.25 it is (10,0),
            // so interpolation happens after spreading and keeps its share.
            Vec at(PlanPt pp)
            {
                var o = viaLeg(pp.A);
                if (pp.T == 0) return o;
                var o2 = viaLeg(pp.B);
                return o + (o2 - o) * pp.T;
            }
            Vec center(PlanPt pp, double z) => IsoBuilder.Project(at(pp), z);

            // The plan points a label or line is traced back to.
            List<Vec> Anchors(PlanPt pp)
            {
                // Anchors are the raw plan points, before mapping, because Candidates reads their
                // coordinates on the maps' own scale.
                if (pp.T == 0) return new List<Vec> { pp.A };
                return new List<Vec> { pp.A, pp.B };
            }

            var h = s.TextHeight;
            // Each call builds a fresh Placed and diagram; h here is this sketch's own text
            // height, not the largest one Spread uses.
            var p = new Placed { TextHeight = h };
            var d = p.Diagram;

            // The heaters' legs are laid out first, since they move the
            // plan points the lines run to.
            var heaters = HeaterPlans(s, center, at, legAt, h);

            // Diagram lines start index-aligned with the sketch's lines; Space keeps the spread
            // plan ends and heights each line was drawn from.
            foreach (var ln in s.Lines)
                d.Lines.Add(new IsoLine(center(ln.P, ln.Zp), center(ln.Q, ln.Zq), ln.System, ln.Kind)
                {
                    Space = (at(ln.P), ln.Zp, at(ln.Q), ln.Zq),
                    Tempered = ln.Tempered
                });

            // LineAnchors[i] holds both ends' plan points for line i; the later steps that append
            // lines append anchors in step, keeping the two lists aligned.
            for (var i = 0; i < s.Lines.Count; i++)
            {
                var a = Anchors(s.Lines[i].P);
                a.AddRange(Anchors(s.Lines[i].Q));
                p.LineAnchors.Add(a);
            }

            // Port lines are added before water joins and riser tops, so those later steps see the
            // port connections among the lines they must clear.
            var ports = PortLines(s, d, p.LineAnchors, center, Anchors, h, heaters);

            // Rewrites the water join lines in place and returns a port shift per mark, applied to
            // that mark's symbol below.
            var back = WaterJoinPaths(s, d, p.LineAnchors, at, h);

            // Runs after ports and joins so each riser climb is checked against every line drawn
            // so far; returns the moved tops by note index.
            var tops = UpRiserTops(s, d, h);
            foreach (var (pt, floorAt, rising, otherEnd) in s.Through)
            {
                var start = center(pt, floorAt);
                // A through-run is a waste stack drawn 10000 text heights up or down from its
                // point, with a box reaching across to the X of its other end.
                var end = start + new Vec(0, (rising ? 1 : -1) * h * 10000);
                var far = center(otherEnd, floorAt).X;
                var box = new[]
                {
                    start,
                    end,
                    new Vec(far, end.Y),
                    new Vec(far, start.Y)
                };
                p.Through.Add((new IsoLine(start, end, PipeSystem.Waste, IsoLineKind.Stack),
                    Anchors(pt), box));
            }

            // Marks turned over by StandUp; their notes are placed after the others and at the
            // mark's new centre.
            var stoodUp = new HashSet<int>();
            for (var q = 0; q < s.Squares.Count; q++)
            {
                // A heater sits where its plan put it; any other mark goes through BoxClear, which
                // moves only marks whose symbol has ports and that have port ends.
                var c = heaters.TryGetValue(q, out var hp) ? hp.Center
                    : BoxClear(s, q, center(s.Squares[q], s.SquareZ[q]), center, h);
                var symbol = q < s.SquareSymbols.Count ? s.SquareSymbols[q] : null;
                var own = q < s.SquareOwnLines.Count ? s.SquareOwnLines[q] : new List<int>();
                var mirror = symbol?.Mirrored;
                // The mirrored symbol is used only when strictly fewer pipes pass through it; a
                // tie keeps the original.
                if (mirror != null  && PipesThrough(d, p.Through, c, mirror, h, own) < PipesThrough(d, p.Through, c, symbol, h, own))
                    symbol = mirror;
                // The water port shift is applied after the mirror choice, to whichever symbol was
                // kept.
                if (symbol != null && back.TryGetValue(q, out var back1)) symbol = RiserSymbols.ShiftWater(symbol, back1);
                // StandUp may move the centre and swap the symbol, and rewrites the riser the mark
                // hangs on.
                if (symbol != null && StandUp(d, ref c, ref symbol, h)) stoodUp.Add(q);
                var mark = new IsoMark(c, h * 1.6, symbol);
                d.Marks.Add(mark);
                if (q < s.SquareHooks.Count) s.SquareHooks[q](mark);
                p.SquareAnchors.Add(Anchors(s.Squares[q]));
            }
            foreach (var sp in s.Parts)
            {
                // Parts refer to marks by index, so every mark must exist before this loop.
                var part = new IsoPart(d.Marks[sp.Mark], sp.Part, sp.Tag, sp.PlanAt, sp.Placement);
                // A part's ports are its drawn port line ends plus body ports offset from the
                // mark's centre.
                if (ports.TryGetValue(sp.Mark, out var lines)) part.Ports.AddRange(lines);
                foreach (var (dp, sys, inlet) in sp.BodyPorts)
                    part.Ports.Add((part.Mark.Center + dp, sys, inlet));
                d.Parts.Add(part);
            }
            foreach (var (q, code, offset) in s.Untagged)
                d.Untagged.Add(new UntaggedFixture(code, center(s.Squares[q], s.SquareZ[q]), offset));
            foreach (var (q, code, offset) in s.Guessed)
                d.GuessedTags.Add(new UntaggedFixture(code, center(s.Squares[q], s.SquareZ[q]), offset));
            // Callouts the tagger could not name, at their own height.
            foreach (var n in s.NoSize)
                d.Unlabeled.Add(new Unlabeled(n.Description, center(n.At, n.Z), n.Tagged, n.PlanAt) { Pieces = n.Pieces });
            foreach (var (checkAt, z, label, note) in s.Checks)
                d.Checks.Add(new IsoCheck(label, center(checkAt, z), note));

            // Written small and kept clear of every pipe and every other
            // label where a place for it can be found.
            var placer = new LabelPlacer(d, h, p.Through.Select(t => t.Box).ToList());
            // Text items by note index, read later by the stack records; a note that is never
            // placed leaves null.
            var noteText = new IsoTextItem[s.Notes.Count];
            var noteSystem = new Dictionary<int, PipeSystem>();
            // Each stack note's system, so a leader from that note is not charged for crossing its
            // own system's pipes.
            foreach (var st in s.Stacks) noteSystem[st.Note] = st.System;
            // Notes by kind, those on marks that were stood up last.
            foreach (var kind in new[] { IsoTextKind.Stack, IsoTextKind.Fixture, IsoTextKind.Part, IsoTextKind.Cleanout, IsoTextKind.Continuation })
            foreach (var q in Enumerable.Range(0, s.Notes.Count).Where(i => !stoodUp.Contains(s.Notes[i].Mark))
                .Concat(Enumerable.Range(0, s.Notes.Count).Where(i => stoodUp.Contains(s.Notes[i].Mark))))
            {
                // Notes are placed kind by kind in the order listed, and within a kind those on
                // marks StandUp left in place come before those on turned marks; a note of any
                // other kind is not placed here.
                var n = s.Notes[q];
                if (n.Kind != kind) continue;
                placer.NoteSystem = noteSystem.TryGetValue(q, out var sys) ? sys : (PipeSystem?)null;
                // The note hangs on a moved riser top when there is one, else on a turned mark's
                // new centre, else on its own projected point; a note with a mark gets that mark's
                // box for its spot list.
                var (item, pl) = placer.PlaceNote(n,
                    tops.TryGetValue(q, out var tp) ? tp : stoodUp.Contains(n.Mark) ? d.Marks[n.Mark].Center : center(n.At, n.Z),
                    n.Mark >= 0 ? d.Marks[n.Mark] : null);
                pl.Anchors = Anchors(n.At);
                noteText[q] = item;
                p.Labels.Add(pl);
            }

            // Size labels come after all notes, so notes get first choice of spots; each goes on
            // d.Lines[i], which may be a water join's replacement.
            for (var i = 0; i < s.Lines.Count; i++)
            {
                var ln = s.Lines[i];
                if (ln.Size == null) continue;
                var text = ln.Tempered ? IsoText.TemperedSize(ln.Size) : ln.Size;
                // Each distinct pair of plain and tempered size text is recorded once.
                if (text != ln.Size && !d.Relabels.Contains((ln.Size, text))) d.Relabels.Add((ln.Size, text));
                var pl = placer.PlaceSize(d.Lines[i], text).Placed;
                pl.Anchors = p.LineAnchors[i];
                p.Labels.Add(pl);
            }
            // A tagged callout without a size gets an empty size label with
            // its room on the tag line that takes it with fewest clashes.
            foreach (var n in s.NoSize)
            {
                if (!n.Tagged) continue;
                // Starts from the callout's own tag line; with several, the one whose best spot
                // has fewest clashes wins, earlier ones keeping ties, and the search stops at
                // zero; entries past the diagram's lines are skipped.
                var chosen = n.TagLine;
                if (n.TagLines.Count > 1)
                {
                    var best = int.MaxValue;
                    foreach (var t in n.TagLines)
                    {
                        if (t >= d.Lines.Count) continue;
                        var clash = placer.BestSizeClash(d.Lines[t], "", n.Room);
                        if (clash < best) { best = clash; chosen = t; }
                        if (best == 0) break;
                    }
                }
                var pl = placer.PlaceSize(d.Lines[chosen], "", n.Room).Placed;
                pl.Anchors = p.LineAnchors[chosen];
                p.Labels.Add(pl);
            }
            foreach (var st in s.Stacks)
                d.StackRecords.Add(new IsoStackRecord(
                    st.PlanAt, st.System, st.Down, d.Lines[st.Line], noteText[st.Note]));
            d.PipeRecords.AddRange(s.PipeRecords);
            d.FixtureRecords.AddRange(s.FixtureRecords);
            d.PipeCount = s.PipeCount;
            d.LabeledCount = s.LabeledCount;
            d.FixtureCount = s.FixtureRecords.Count;
            d.StackCount = s.StackCount;
            d.CleanoutCount = s.CleanoutCount;
            d.PlanCleanoutCount = s.PlanCleanoutCount;
            d.CodeCleanouts.AddRange(s.CodeCleanouts);
            d.CleanoutSpots.AddRange(s.CleanoutSpots);
            d.ContinuationCount = s.ContinuationCount;
            d.KeynotesRead = s.KeynotesRead;
            d.UnreadKeynotes.AddRange(s.UnreadKeynotes.Distinct());
            d.PartsListed.AddRange(s.PartsListed);
            d.ValvesNotDrawn = s.ValvesNotDrawn;
            d.EquipmentNotDrawn = s.EquipmentNotDrawn;
            d.PartTemplatePath = s.PartTemplatePath;
            d.StacksToCheck.AddRange(s.StacksToCheck);
            // Bounds runs last, after every line, mark and text has been added.
            IsoBuilder.Bounds(d);
            return p;
        }

        /// <summary>
        /// Turns an expansion tank or hammer arrestor that hangs on a riser
        /// crossing another system's pipe upside down, standing it on a short
        /// stem above the riser's foot, where that stem and the turned mark
        /// clear every other line and mark.
        /// </summary>
        private static bool StandUp(IsoDiagram d, ref Vec c, ref IsoSymbol symbol, double h)
        {
            // Only an expansion tank or hammer arrestor whose symbol names an end system
            // qualifies.
            if (!(symbol.EndOf is PipeSystem sys) ||
                (symbol.Part != RiserPart.ExpansionTank && symbol.Part != RiserPart.WaterHammerArrestor))
                return false;

            var at = c;
            var eps = 1e-6 * Math.Max(h, 1);
            // The riser is a vertical line of the end system with one end at the mark's centre and
            // the other above it; the tolerance scales with the text height.
            var drop = d.Lines.FirstOrDefault(l => l.Kind == IsoLineKind.Riser && l.System == sys
                && Math.Abs(l.A.X - l.B.X) < eps
                && ((l.A - at).Length < eps && l.B.Y > l.A.Y || (l.B - at).Length < eps && l.A.Y > l.B.Y));
            if (drop == null) return false;
            var atA = (drop.A - at).Length < eps;
            // Foot is the riser's end above the mark; the turned mark will stand on a stem rising
            // from it, EndStemH x h tall, 4.8 for h = 6.
            var foot = atA ? drop.B : drop.A;
            // Standing up is only tried when the riser crosses a pipe line of another system.
            if (!d.Lines.Any(o => o != drop && o.System != sys && IsoClashes.IsPipeLine(o) && IsoClashes.Cross(drop, o, h)))
                return false;

            var top = foot + new Vec(0, EndStemH * h);
            var stem = new IsoLine(foot, top, sys, IsoLineKind.Riser);
            var turned = RiserSymbols.TurnedOver(symbol);
            var box = new IsoMark(top, h * 1.6, turned).Outline(0.3 * h);
            foreach (var o in d.Lines)
            {
                if (o == drop || !IsoClashes.IsPipeLine(o)) continue;
                // The stem may not cross any other pipe line, judged with a tolerance of one
                // hundredth of a text height.
                if (IsoClashes.Cross(stem, o, h * 0.01)) return false;
                // Lines ending at the foot join there and may touch the turned mark's box; any
                // other line touching it blocks the move.
                var atFoot = (o.A - foot).Length < eps || (o.B - foot).Length < eps;
                if (!atFoot && IsoClashes.PolygonsTouch(box, new[] { o.A, o.B })) return false;
            }
            // The turned mark's box must also clear every mark's outline taken at 0.3 text
            // heights.
            if (d.Marks.Any(m => IsoClashes.PolygonsTouch(m.Outline(0.3 * h), box))) return false;

            if (drop.Space.HasValue)
            {
                var space = drop.Space.Value;
                // The plan point and height at the foot end: the B pair when the mark was at A,
                // the A pair otherwise; the stem's space runs from there up by the stem height.
                var (plan, z) = atA ? (space.Item3, space.Item4) : (space.Item1, space.Item2);
                drop.Space = (plan, z, plan, z + EndStemH * h);
            }
            // The riser itself becomes the stem, its A end at the foot and its B end at the top
            // where the turned mark now sits.
            drop.A = foot;
            drop.B = top;
            c = top;
            symbol = turned;
            return true;
        }

        /// <summary>
        /// Climbs each water up-riser to at least the sketch's riser height.
        /// Where the climb would run into another line or mark, it is taken
        /// past the mains it crosses, or cut short under the first other
        /// water line above it. Returns each moved riser's top by note.
        /// </summary>
        private static Dictionary<int, Vec> UpRiserTops(IsoSketch s, IsoDiagram d, double h)
        {
            bool waterSys(PipeSystem sys) => sys == PipeSystem.ColdWater
                                                      || sys == PipeSystem.HotWater
                                                      || sys == PipeSystem.HotWaterReturn;
            // Riser tops by note index, recorded only for risers that were moved.
            var tops = new Dictionary<int, Vec>();
            // Clearance of two text heights that a climb's ceiling reaches above its top and that
            // a shortened top keeps below the line it stops under.
            var gapAbove = 2 * h;
            foreach (var st in s.Stacks)
            {
                // Only water stacks going up whose line index exists; foot is then the lower end
                // whichever way the line was drawn.
                if (st.Down || !waterSys(st.System) || st.Line >= d.Lines.Count) continue;
                var line = d.Lines[st.Line];
                var up = line.B.Y >= line.A.Y;
                var foot = up ? line.A : line.B;
                var head = up ? line.B : line.A;
                // Only vertical lines of positive height are handled.
                if (Math.Abs(head.X - foot.X) > 1e-6 * Math.Max(h, 1) || head.Y - foot.Y < 1e-9) continue;
                // The climb is at least the sketch's riser height: a riser 10 tall with Riser = 24
                // is raised to 24, while one 30 tall stays 30.
                var full = Math.Max(head.Y - foot.Y, s.Riser);

                // True when nothing runs across the climb or beside it.
                bool clearAbove(Vec f, IsoLine leg)
                {
                    var ceiling = f.Y + full + gapAbove;
                    foreach (var o in d.Lines)
                    {
                        if (o == line || o == leg || !IsoClashes.IsPipeLine(o)) continue;
                        // A vertical line within two text heights sideways blocks when its height
                        // range overlaps the band from the foot to the ceiling.
                        if (Math.Abs(o.B.X - o.A.X) < 1e-9)
                        {
                            if (Math.Abs(o.A.X - f.X) < 2 * h && Math.Min(o.A.Y, o.B.Y) < ceiling &&
                                Math.Max(o.A.Y, o.B.Y) > f.Y + 1e-6) return false;
                            continue;
                        }
                        // A sloped line is considered only when it spans the foot's X; when both
                        // ends lie on the same side the product is positive.
                        if ((o.A.X - f.X) * (o.B.X - f.X) > 0) continue;
                        // Height of the line at the foot's X; a line from (0,10) to (20,30) at X =
                        // 5 gives 15.
                        var yAt = o.A.Y + (o.B.Y - o.A.Y) * (f.X - o.A.X) / (o.B.X - o.A.X);
                        if (yAt > f.Y + 1e-6 && yAt < ceiling) return false;
                    }
                    // A strip one text height wide from just above the foot to the ceiling; any
                    // mark whose outline at 0.3 heights touches it blocks the climb.
                    var band = new[]
                    {
                        new Vec(f.X - .5 * h, f.Y + .1 * h), new Vec(f.X + .5 * h, f.Y + .1 * h),
                        new Vec(f.X + .5 * h, ceiling), new Vec(f.X - .5 * h, ceiling)
                    };
                    return !d.Marks.Any(m => IsoClashes.PolygonsTouch(m.Outline(.3 * h), band));
                }

                // True when whatever the climb crosses is well below its top
                // and not at a joint.
                bool clearsPastJoints(Vec f)
                {
                    // A probe riser of the full climb, used to judge whether each crossing sits
                    // near a joint.
                    var probe = new IsoLine(f, new Vec(f.X, f.Y + full), st.System, IsoLineKind.Riser);
                    // Every end of every other pipe line, handed to CrossNearJoint as possible
                    // joints.
                    var ends = d.Lines.Where(IsoClashes.IsPipeLine).Where(o => o != line)
                        .SelectMany(o => new[] { o.A, o.B }).ToList();
                    var ceiling = f.Y + full + gapAbove;
                    foreach (var o in d.Lines)
                    {
                        if (o == line || !IsoClashes.IsPipeLine(o)) continue;
                        if (Math.Abs(o.B.X - o.A.X) < 1e-9)
                        {
                            if (Math.Abs(o.A.X - f.X) < 2 * h && Math.Min(o.A.Y, o.B.Y) < ceiling &&
                                Math.Max(o.A.Y, o.B.Y) > f.Y + 1e-6)
                                return false;
                            continue;
                        }
                        if ((o.A.X - f.X) * (o.B.X - f.X) > 0) continue;
                        var yAt = o.A.Y + (o.B.Y - o.A.Y) * (f.X - o.A.X) / (o.B.X - o.A.X);
                        if (yAt <= f.Y + 1e-6 || yAt >= ceiling) continue;
                        // A crossing within one text height of the top, or one near a joint,
                        // blocks; lower crossings away from joints are allowed.
                        if (yAt > f.Y + full - h ||
                            IsoClashes.CrossNearJoint(probe, o, ends, h) != null)
                            return false;
                    }
                    var band = new[]
                    {
                        new Vec(f.X - .5 * h, f.Y + .1 * h), new Vec(f.X + .5 * h, f.Y + .1 * h),
                        new Vec(f.X + .5 * h, ceiling), new Vec(f.X - .5 * h, ceiling)
                    };
                    return !d.Marks.Any(m => IsoClashes.PolygonsTouch(m.Outline(.3 * h), band));
                }

                void place(Vec f)
                {
                    // Rewrites the line to rise full from f, keeping its drawn direction, and
                    // records the top.
                    var top = new Vec(f.X, f.Y + full);
                    if (line.Space.HasValue)
                    {
                        var sp = line.Space.Value;
                        var (plan, planZ) = up ? (sp.Item1, sp.Item2) : (sp.Item3, sp.Item4);
                        // The plan point is shifted by the distance from f to the foot; with f at
                        // the foot the shift is zero.
                        var shifted = plan + new Vec(0, -(f - foot).Length);
                        line.Space = up ? (shifted, planZ, shifted, planZ + full) : (shifted, planZ + full, shifted, planZ);
                    }
                    if (up) { line.A = f; line.B = top; }
                    else { line.A = top; line.B = f; }
                    tops[st.Note] = top;
                }

                // A clear climb is lengthened only when full exceeds its present height; one
                // already tall enough is left alone and gets no top entry.
                if (clearAbove(foot, null))
                {
                    if (full > head.Y - foot.Y + 1e-9) place(foot);
                    continue;
                }

                // Climb past the highest main the climb crosses.
                for (var pass = 0; pass < 3; pass++)
                {
                    // Up to three passes: each raises the climb to UpPastMainH text heights above
                    // the highest sloped line crossing below the ceiling, and the raised ceiling
                    // may catch a higher one. With foot at 0, full 24, h 6 and a main at 30, full
                    // becomes 54; a second main at 60 then makes it 84.
                    var highest = double.MinValue;
                    foreach (var o in d.Lines)
                    {
                        if (o == line || !IsoClashes.IsPipeLine(o)) continue;
                        if (Math.Abs(o.B.X - o.A.X) < 1e-9) continue;
                        if ((o.A.X - foot.X) * (o.B.X - foot.X) > 0) continue;
                        var yAt = o.A.Y + (o.B.Y - o.A.Y) * (foot.X - o.A.X) / (o.B.X - o.A.X);
                        if (yAt > foot.Y + 1e-6 && yAt < foot.Y + full + gapAbove)
                            highest = Math.Max(highest, yAt);
                    }
                    // Stops when nothing crosses or the top already clears the highest crossing by
                    // UpPastMainH heights.
                    if (highest == double.MinValue || foot.Y + full >= highest + UpPastMainH * h - 1e-9) break;
                    full = highest + UpPastMainH * h - foot.Y;
                }
                // The raised climb is kept only if every crossing is well below its top and away
                // from joints.
                if (clearsPastJoints(foot))
                {
                    place(foot);
                    continue;
                }

                // Otherwise stop short under the first other water line above.
                var limit = head.Y + gapAbove;
                // Fallback: the lowest sloped line of another water system crossing above the
                // foot, up to the gap above the original head.
                var lowest = double.MaxValue;
                foreach (var o in d.Lines)
                {
                    if (o == line || !IsoClashes.IsPipeLine(o) || o.System == st.System || !waterSys(o.System)) continue;
                    if (Math.Abs(o.B.X - o.A.X) < 1e-9) continue;
                    if ((o.A.X - foot.X) * (o.B.X - foot.X) > 0) continue;
                    var yAt = o.A.Y + (o.B.Y - o.A.Y) * (foot.X - o.A.X) / (o.B.X - o.A.X);
                    if (yAt > foot.Y + 1e-9 && yAt < limit) lowest = Math.Min(lowest, yAt);
                }
                if (lowest == double.MaxValue) continue;
                var newTop = lowest - gapAbove;
                // The riser is only ever shortened here, and never below 1.5 text heights; with
                // head at 40, foot at 0 and h = 6, a line at 30 gives a new top of 30 - 12 = 18.
                if (newTop >= head.Y - 1e-9 || newTop - foot.Y < 1.5 * h) continue;
                var lowered = new Vec(foot.X, newTop);
                if (line.Space.HasValue)
                {
                    var space = line.Space.Value;
                    // Height in space is cut in the same proportion as the drawn height; in that
                    // example the share is 18 / 40 = 0.45.
                    var share = (newTop - foot.Y) / (head.Y - foot.Y);
                    // Space is read foot first so one formula serves both drawn directions, then
                    // written back in the original order.
                    var (footAt, footZ, headAt, headZ) = up ? space : (space.Item3, space.Item4, space.Item1, space.Item2);
                    var newZ = footZ + (headZ - footZ) * share;
                    line.Space = up ? (footAt, footZ, headAt, newZ) : (headAt, newZ, footAt, footZ);
                }
                if (up) line.B = lowered;
                else line.A = lowered;
                tops[st.Note] = lowered;
            }
            return tops;
        }

        /// <summary>
        /// Reroutes each water join from its first line to its mark: a drop,
        /// a run at 30 degrees one way or the other, and a fall into the mark,
        /// offset to one side of the joins already made there. The cheapest
        /// route is kept and split until it has as many pieces as the lines
        /// it replaces. Returns the shift given to each symbol's water ports.
        /// </summary>
        private static Dictionary<int, double> WaterJoinPaths(IsoSketch s, IsoDiagram d, List<List<Vec>> lineAnchors,
            Func<PlanPt, Vec> sp, double h)
        {
            var shifts = new Dictionary<int, double>();
            if (s.WaterJoins.Count == 0) return shifts;
            var eps = Math.Max(h, 1) * 1e-6;
            var gap = WaterJoinGapH * h;
            var fall = WaterJoinFallH * h;
            // Offsets already used at each mark, seeded with 0 so the first join must take one
            // side of the centre.
            var taken = new Dictionary<int, List<double>>();
            var cos30 = Math.Cos(Math.PI / 6);
            // Height drop per plan unit of X plus Y, used when picking the level run's height.
            var rise = 0.5;
            // Marks are rebuilt here from the sketch's projected positions, without heater plans
            // or BoxClear, only to cost routes.
            var marks = new List<IsoMark>();
            for (var k = 0; k < s.Squares.Count; k++)
                marks.Add(new IsoMark(IsoBuilder.Project(sp(s.Squares[k]), s.SquareZ[k]), h * 1.6,
                    k < s.SquareSymbols.Count ? s.SquareSymbols[k] : null));

            foreach (var (m, lines) in s.WaterJoins)
            {
                if (lines.Count == 0 || m >= s.Squares.Count) continue;
                var symbol = m < s.SquareSymbols.Count ? s.SquareSymbols[m] : null;
                var bare = symbol == null;
                // A mark without a symbol uses the tighter SquareJoinH and SquareFallH; with h = 6
                // the step is 4.2 against 6.6 for a symbol.
                var step = bare ? SquareJoinH * h : gap;
                var drop = bare ? SquareFallH * h : fall;
                var center = marks[m].Center;
                var first = s.Lines[lines[0]];
                var start = sp(first.P);
                var startZ = first.Zp;
                var startIso = IsoBuilder.Project(start, startZ);
                // The join's own lines are ignored when costing its routes, since they are what
                // gets replaced.
                var own = new HashSet<int>(lines);
                if (!taken.TryGetValue(m, out var offsets)) taken[m] = offsets = new List<double> { 0 };

                List<(Vec, double, Vec, double)> best = null;
                var bestCost = double.MaxValue;
                var bestOff = 0.0;
                // Each side is tried; an offset within 0.99 of a step of one already taken is
                // refused. With step 6.6 the first join may use +6.6 or -6.6; after +6.6 is taken
                // only -6.6 remains; a third join finds both refused and keeps its lines.
                foreach (var off in new[] { step, -step })
                {
                    if (offsets.Any(u => Math.Abs(u - off) < step * 0.99)) continue;
                    // The route aims beside the centre by the offset, and for a mark without
                    // symbol at half its size above the centre.
                    var target = center + new Vec(off, bare ? marks[m].Size / 2 : 0);
                    var lo = offsets.Concat(new[] { off }).Min();
                    var hi = offsets.Concat(new[] { off }).Max();
                    // The mark's own through-check uses its symbol shifted to the middle of all
                    // offsets with this one included, the same shift returned at the end.
                    var mark = symbol == null ? marks[m] : new IsoMark(center, h * 1.6, RiserSymbols.ShiftWater(symbol, (lo + hi) / 2));
                    var dx = target.X - startIso.X;
                    foreach (var way in new[] { 0, 1 })
                    {
                        // The level run goes dx / cos 30 along plan X, or the negative of that
                        // along plan Y; both ways are costed.
                        var run = way == 0 ? dx / cos30 : -dx / cos30;
                        var corner = way == 0 ? start + new Vec(run, 0) : start + new Vec(0, run);
                        // The run's height is the target's height plus the final drop, less rise
                        // times the corner's plan X + Y.
                        var z = target.Y + drop - (corner.X + corner.Y) * rise;
                        // A route that would climb above its start is skipped.
                        if (z > startZ + eps) continue;
                        var path = new List<(Vec, double, Vec, double)>();
                        // The pieces: a drop from the start to the run's height when that is
                        // lower, the level run when it has length, and the final fall at the
                        // corner.
                        if (startZ - z > eps) path.Add((start, startZ, start, z));
                        if (Math.Abs(run) > eps) path.Add((start, z, corner, z));
                        path.Add((corner, z, corner, z - drop));

                        // Cost in text heights of drawn length, plus 100 per crossing with another
                        // 200 near a joint, 300 per Overlap or else 100 for a different-system
                        // Overlap with arguments 2.0 and 1.0, and 300 per mark passed through; all
                        // projected ends of the route count as joints.
                        var cost = 0.0;
                        var ends = path.SelectMany(q => new[] { IsoBuilder.Project(q.Item1, q.Item2), IsoBuilder.Project(q.Item3, q.Item4) }).ToList();
                        foreach (var (pa, za, pb, zb) in path)
                        {
                            var seg = new IsoLine(IsoBuilder.Project(pa, za), IsoBuilder.Project(pb, zb), first.System, IsoLineKind.Riser);
                            cost += (seg.B - seg.A).Length / h;
                            for (var i = 0; i < d.Lines.Count; i++)
                            {
                                var o = d.Lines[i];
                                if (own.Contains(i) || !IsoClashes.IsPipeLine(o)) continue;
                                if (IsoClashes.Cross(seg, o, h))
                                {
                                    cost += 100;
                                    if (IsoClashes.CrossNearJoint(seg, o, ends.Concat(new[] { o.A, o.B }), h) != null) cost += 200;
                                }
                                if (IsoClashes.Overlap(seg, o, h) != null) cost += 300;
                                else if (o.System != seg.System && IsoClashes.Overlap(seg, o, h, 2.0, 1.0) != null) cost += 100;
                            }
                            for (var t = 0; t < marks.Count; t++)
                                if (IsoClashes.ThroughSquare(seg, t == m ? mark : marks[t], h)) cost += 300;
                        }
                        // Strictly cheaper only, so ties keep the earlier of +step before -step
                        // and of the run along X before along Y.
                        if (cost < bestCost)
                        {
                            bestCost = cost;
                            best = path;
                            bestOff = off;
                        }
                    }
                }
                // Every offset was refused or every route would climb: the join keeps its lines as
                // drawn.
                if (best == null) continue;

                // Split the longest piece until there is one per line.
                while (best.Count < lines.Count)
                {
                    // The longest piece by drawn length is halved at its plan midpoint and mean
                    // height until there is a piece for every line; a three-piece route for five
                    // lines is split twice.
                    var longest = Enumerable.Range(0, best.Count).OrderByDescending(i =>
                        (IsoBuilder.Project(best[i].Item3, best[i].Item4) - IsoBuilder.Project(best[i].Item1, best[i].Item2)).Length).First();
                    var (a, za, b, zb) = best[longest];
                    var mid = (a + b) * 0.5;
                    best[longest] = (a, za, mid, (za + zb) / 2);
                    best.Insert(longest + 1, (mid, (za + zb) / 2, b, zb));
                }

                // All replacement pieces take the tempered flag of the join's first line.
                var tempered = d.Lines[lines[0]].Tempered;
                for (var k = 0; k < best.Count; k++)
                {
                    var (pa, za, pb, zb) = best[k];
                    var seg = new IsoLine(IsoBuilder.Project(pa, za), IsoBuilder.Project(pb, zb), first.System, IsoLineKind.Riser)
                    {
                        Space = (pa, za, pb, zb),
                        Tempered = tempered
                    };
                    // Pieces replace the join's lines in order; extra pieces are appended with a
                    // copy of the first line's anchors so LineAnchors stays aligned with d.Lines.
                    if (k < lines.Count) d.Lines[lines[k]] = seg;
                    else
                    {
                        d.Lines.Add(seg);
                        lineAnchors.Add(new List<Vec>(lineAnchors[lines[0]]));
                    }
                }
                offsets.Add(bestOff);
                // A symbol's water ports shift to the middle of its offsets: {0, 6.6} gives 3.3,
                // and {0, 6.6, -6.6} gives 0.
                if (!bare) shifts[m] = (offsets.Min() + offsets.Max()) / 2;
            }
            return shifts;
        }

        /// <summary>
        /// Lays out each water heater's connections. Where every port runs
        /// the same way, the legs are stretched to a common reach and the
        /// heater hangs below them, the last ports dropping straight in and
        /// the rest coming round the side; otherwise the heater sits under
        /// the ports' middle and each drops in or comes round the nearer side.
        /// Stretched legs move their plan points through legAt.
        /// </summary>
        private static Dictionary<int, HeaterPlan> HeaterPlans(IsoSketch s, Func<PlanPt, double, Vec> pt,
            Func<PlanPt, Vec> sp, Dictionary<Vec, Vec> legAt, double h)
        {
            var plans = new Dictionary<int, HeaterPlan>();
            var cos30 = Math.Cos(Math.PI / 6);
            var tan30 = Math.Tan(Math.PI / 6);
            foreach (var g in s.Ports.GroupBy(p => p.Mark))
            {
                var m = g.Key;
                // Ports are grouped by mark, and only marks carrying a water heater part get a
                // plan.
                if (!s.Parts.Any(p => p.Mark == m && p.Part == RiserPart.WaterHeater)) continue;
                var symbol = s.SquareSymbols[m];
                // Without a symbol the heater is taken as four text heights wide and five tall,
                // centred on its point.
                var lo = symbol?.Lo ?? new Vec(-2 * h, -2.5 * h);
                var hi = symbol == null ? new Vec(2 * h, 2.5 * h) : symbol.Hi;
                var width = hi.X - lo.X;
                var height = hi.Y - lo.Y;
                var ports = g.ToList();
                var plan = new HeaterPlan();
                // Aligned when every port has a way and all ways are equal; sign is then the side
                // the first way points to in projected X, and 0 otherwise.
                var aligned = ports.All(p => PortWay(p).HasValue)
                    && ports.All(p => PortWay(p).Value.Equals(PortWay(ports[0]).Value));
                var sign = aligned ? Math.Sign(IsoBuilder.Project(PortWay(ports[0]).Value, 0).X) : 0;
                // How many ports fit across the top 2.2 text heights apart inside 0.2 heights of
                // margin, at least one and at most the port count. With width 24 and h 6, (24 -
                // 2.4) / 13.2 floors to 1, plus one gives 2.
                var onTop = Math.Min(ports.Count, Math.Max(1, (int)Math.Floor((width - 0.4 * h) / (2.2 * h)) + 1));

                // Slots run evenly from 0.2 text heights to the width less that margin; a single
                // slot is centred. With width 24, h 6 and two slots: 1.2 and 22.8.
                double slot(int j) => onTop == 1 ? width / 2 : 0.2 * h + j * (width - 0.4 * h) / (onTop - 1);

                // How far a leg must run to clear the parts and room tags on it.
                double legRoom(SketchPort p)
                {
                    // A leg needs 1.5 text heights plus three heights per part on another mark
                    // whose plan point lies on the leg, plus the text width and one height for
                    // each tagged room callout on a line whose ends both lie on it.
                    if (p.Leg == null) return 1.5 * h;
                    var on = new HashSet<Vec>(p.Leg.Points.Select(q => q.Item1));
                    var room = 1.5 * h;
                    room += 3 * h * s.Parts.Count(v => v.Mark != m && on.Contains(s.Squares[v.Mark].A)
                        && (s.Squares[v.Mark].T == 0 || on.Contains(s.Squares[v.Mark].B)));
                    foreach (var r in s.NoSize.Where(n => n.Tagged && n.TagLine < s.Lines.Count
                        && on.Contains(s.Lines[n.TagLine].P.A) && on.Contains(s.Lines[n.TagLine].Q.A)))
                        room += IsoClashes.TextWidth(r.Room, h) + h;
                    return room;
                }

                var ends = new List<(SketchPort Port, Vec At)>();
                double bottom;
                Vec center;
                if (aligned)
                {
                    var way = IsoBuilder.Project(PortWay(ports[0]).Value, 0);
                    // The normal is turned to point up so ports sort from lowest to highest across
                    // their common way.
                    var normal = new Vec(-way.Y, way.X);
                    if (normal.Y < 0) normal = normal * -1;
                    var sorted = ports
                        .Select(p => (Port: p, At: p.Leg != null ? pt(PlanPt.Of(p.Leg.Corner), p.Z) : pt(p.End, p.Z), Way: way))
                        .OrderBy(q => q.At.Dot(normal)).ToList();
                    // The first ports in that order beyond the number that fit on top come round
                    // the side; the rest drop in from above.
                    var side = Math.Max(0, sorted.Count - onTop);
                    // Top ports land on slots; side ports sit 2.2 text heights apart short of the
                    // heater's edge, so with two side ports the first is at -4.4h and the second
                    // at -2.2h.
                    double offset(int k) => k >= side ? slot(k - side) : -2.2 * h * (side - k);

                    // Reach is the common far coordinate in the stretch direction: at least two
                    // text heights past every port and far enough for each leg's room after its
                    // offset.
                    var reach = double.MinValue;
                    for (var k = 0; k < sorted.Count; k++)
                    {
                        var along = sign * sorted[k].At.X;
                        reach = Math.Max(reach, along + 2 * h);
                        reach = Math.Max(reach, along + legRoom(sorted[k].Port) * cos30 - offset(k));
                    }
                    var lengths = new double[sorted.Count];
                    for (var k = 0; k < sorted.Count; k++)
                    {
                        // Each leg is made long enough that its end lands at reach plus its own
                        // offset.
                        lengths[k] = (reach + offset(k) - sign * sorted[k].At.X) / cos30;
                        ends.Add((sorted[k].Port, sorted[k].At + sorted[k].Way * lengths[k]));
                    }
                    // The heater's top sits two text heights below the lowest leg end; its edge
                    // sits at across = sign x reach, the left edge when legs stretch right and the
                    // right edge otherwise.
                    bottom = ends.Min(e => e.At.Y) - 2 * h;
                    var across = sign * reach;
                    center = new Vec(sign > 0 ? across - lo.X : across - hi.X, bottom - hi.Y);

                    for (var k = 0; k < sorted.Count; k++)
                    {
                        var leg = sorted[k].Port.Leg;
                        if (leg == null) continue;
                        var corner = sp(PlanPt.Of(leg.Corner));
                        // Every point on the leg past its corner is moved along the leg's plan
                        // direction by its fraction t of the new length; Emit reads these through
                        // legAt.
                        foreach (var (point, t) in leg.Points)
                            if (t > 1e-9) legAt[point] = corner + leg.Way * (lengths[k] * t);
                    }

                    for (var k = 0; k < ends.Count; k++)
                    {
                        var end = ends[k].At;
                        // A port with a leg starts at the leg's end, since the leg itself is drawn
                        // by the sketch's own lines; without one the path starts at the port's
                        // point.
                        var path = sorted[k].Port.Leg != null
                            ? new List<Vec> { end }
                            : new List<Vec> { sorted[k].At, end };
                        // Top ports drop straight to the heater's top.
                        if (k >= side)
                        {
                            path.Add(new Vec(end.X, bottom));
                        }
                        else
                        {
                            // Side ports descend to a level staggered 2.2 text heights per port,
                            // no lower than 0.3 heights above the heater's base, from which a 30
                            // degree slope reaches the heater's edge.
                            var runY = Math.Max(center.Y + lo.Y + 0.3 * h, bottom - 0.55 * height - (side - 1 - k) * 2.2 * h);
                            path.Add(new Vec(end.X, runY + Math.Abs(end.X - across) * tan30));
                            path.Add(new Vec(across, runY));
                        }
                        plan.Paths.Add((ends[k].Port, path));
                    }
                }
                else
                {
                    // Not aligned: the heater is centred below the mean X of the port points, its
                    // top two text heights under the lowest.
                    foreach (var port in ports) ends.Add((port, pt(port.End, port.Z)));
                    bottom = ends.Min(e => e.At.Y) - 2 * h;
                    var mid = ends.Average(e => e.At.X);
                    center = new Vec(mid - (lo.X + hi.X) / 2, bottom - hi.Y);
                    var count = new Dictionary<int, int> { [-1] = 0, [1] = 0 };
                    // Ports nearest the middle go first; one within the heater's width, less 0.2
                    // text heights each side, drops straight in.
                    foreach (var (port, at) in ends.OrderBy(q => Math.Abs(q.At.X - mid)))
                    {
                        if (at.X >= center.X + lo.X + 0.2 * h && at.X <= center.X + hi.X - 0.2 * h)
                        {
                            plan.Paths.Add((port, new List<Vec> { at, new Vec(at.X, bottom) }));
                        }
                        else
                        {
                            var toward = at.X < mid ? -1 : 1;
                            var wall = toward < 0 ? center.X + lo.X : center.X + hi.X;
                            // Others come round the nearer side, each further port on that side
                            // 2.2 text heights lower, clamped above the heater's base.
                            var runY = Math.Max(center.Y + lo.Y + 0.3 * h, bottom - 0.3 * height - count[toward]++ * 2.2 * h);
                            plan.Paths.Add((port, new List<Vec>
                            {
                                at,
                                new Vec(at.X, runY + Math.Abs(at.X - wall) * tan30),
                                new Vec(wall, runY)
                            }));
                        }
                    }
                }
                plan.Center = center;
                plans[m] = plan;
            }
            return plans;
        }

        /// <summary>
        /// Moves a mark with ports clear of the ports' ends: to the side away
        /// from them and far enough below that the connections can reach it.
        /// </summary>
        private static Vec BoxClear(IsoSketch s, int m, Vec c, Func<PlanPt, double, Vec> pt, double h)
        {
            var symbol = m < s.SquareSymbols.Count ? s.SquareSymbols[m] : null;
            if (symbol == null || !symbol.HasPorts) return c;
            var ends = s.Ports.Where(p => p.Mark == m).Select(p => pt(p.End, p.Z)).ToList();
            if (ends.Count == 0) return c;
            var xs = ends.Select(e => e.X).ToList();
            // A mark left of its ports' mean X is kept BoxClearH heights left of the leftmost
            // port, measured from its right face; one on the right is kept as far right of the
            // rightmost. With ports at 100 and 120, h 6, Hi.X 10 and the centre at 90, the limit
            // is 100 - 18 - 10 = 72 and the mark moves to 72.
            if (c.X < xs.Average())
            {
                var limit = xs.Min() - BoxClearH * h - symbol.Hi.X;
                if (c.X > limit) c = new Vec(limit, c.Y);
            }
            else
            {
                var limit = xs.Max() + BoxClearH * h - symbol.Lo.X;
                if (c.X < limit) c = new Vec(limit, c.Y);
            }
            // Drop needed for 30 degree connections: tan 30 times the sum of the farthest port's
            // horizontal distance, the mark's width and 2.2 text heights per port.
            var fallBy = Math.Tan(Math.PI / 6) * (xs.Max(x => Math.Abs(x - c.X)) + (symbol.Hi.X - symbol.Lo.X) + 2.2 * h * ends.Count);
            var below = ends.Min(e => e.Y) - BoxClearH * h - fallBy - symbol.Hi.Y;
            // The mark only ever moves down, until its top is BoxClearH heights plus that drop
            // below the lowest port.
            return c.Y > below ? new Vec(c.X, below) : c;
        }

        /// <summary>
        /// Draws the lines from each mark's ports to the mark's side faces:
        /// a heater's along its planned paths, any other mark's straight in
        /// where a port lies beyond its face, else round above or below it.
        /// Returns each mark's connection points with their system and
        /// direction.
        /// </summary>
        private static Dictionary<int, List<(Vec, PipeSystem, bool)>> PortLines(IsoSketch s, IsoDiagram d,
            List<List<Vec>> lineAnchors, Func<PlanPt, double, Vec> pt, Func<PlanPt, List<Vec>> anchors, double h,
            Dictionary<int, HeaterPlan> heaters)
        {
            var result = new Dictionary<int, List<(Vec, PipeSystem, bool)>>();
            var cos30 = Math.Cos(Math.PI / 6);
            foreach (var g in s.Ports.GroupBy(p => p.Mark))
            {
                var m = g.Key;
                // A heater's lines follow its plan's paths, all pieces of one port sharing one
                // anchor list; the path's last point is the connection.
                if (heaters.TryGetValue(m, out var plan))
                {
                    var heaterPorts = new List<(Vec, PipeSystem, bool)>();
                    foreach (var (port, path) in plan.Paths)
                    {
                        var a = anchors(port.End);
                        a.AddRange(anchors(s.Squares[m]));
                        for (var w = 0; w + 1 < path.Count; w++)
                        {
                            if ((path[w + 1] - path[w]).Length < h * 0.0001) continue;
                            d.Lines.Add(new IsoLine(path[w], path[w + 1], port.System, IsoLineKind.Riser));
                            lineAnchors.Add(a);
                        }
                        heaterPorts.Add((path[path.Count - 1], port.System, port.Inlet));
                    }
                    result[m] = heaterPorts;
                    continue;
                }

                // The same BoxClear call Emit makes for this mark, so the faces found here match
                // where the mark is drawn.
                var c = BoxClear(s, m, pt(s.Squares[m], s.SquareZ[m]), pt, h);
                var symbol = s.SquareSymbols[m];
                var lo = c + (symbol?.Lo ?? new Vec(-h, -h));
                var hi = c + (symbol?.Hi ?? new Vec(h, h));
                var list = new List<(Vec, PipeSystem, bool)>();
                var starts = g.Select(p => pt(p.End, p.Z)).ToList();
                // Running level for routes over the top; it starts at the mark's top less 0.2 text
                // heights and climbs with each such route.
                var over = hi.Y + 2 * h - 2.2 * h;
                foreach (var side in new[] { -1, 1 })
                {
                    var face = side < 0 ? lo.X : hi.X;
                    // 1: beyond the face, 0: round above, 2: round below.
                    int route(Vec from)
                    {
                        // 1 when the port lies at least 1.5 text heights beyond the face outward,
                        // 0 when it is at least two heights above the top, else 2. With the right
                        // face at 50 and h 6, a port at X 59 or more goes straight in.
                        if (side * (from.X - (face + side * 1.5 * h)) >= -1e-9) return 1;
                        return from.Y >= hi.Y + 2 * h ? 0 : 2;
                    }
                    // Slope at 30 degrees away from the face, signed by side; every path point
                    // after the first is lifted by it at the end.
                    double rise(double at) => side * Math.Tan(Math.PI / 6) * (at - face);
                    double dist(SketchPort p) => Math.Abs(pt(p.End, p.Z).X - face);

                    // Shares are taken highest first and kept in that order while the ports are
                    // reordered, so the k-th routed port gets the k-th highest mouth.
                    var onSide = g.Where(p => p.Side == side).OrderByDescending(p => p.Share).ToList();
                    var shares = onSide.Select(p => p.Share).ToList();
                    // Routing order: straight-in ports first, then routes over the top, each
                    // nearest first, then routes below, farthest first.
                    onSide = onSide
                        .OrderBy(p => route(pt(p.End, p.Z)))
                        .ThenBy(p => route(pt(p.End, p.Z)) == 2 ? -dist(p) : dist(p))
                        .ThenByDescending(p => p.Share).ToList();
                    var above = 0;
                    var below = onSide.Count(p => route(pt(p.End, p.Z)) == 2);
                    // Least spacing of mouths along the face; if any neighbouring pair is closer,
                    // shares are spread evenly from 0.92 down to 0.08, so three ports get 0.92,
                    // 0.5 and 0.08.
                    var need = 2.3 * h / cos30;
                    var span = hi.Y - lo.Y;
                    // Shares too close together are spread evenly instead.
                    if (shares.Count > 1 && shares.Zip(shares.Skip(1), (u, v) => Math.Abs(u - v) * span).Any(gp => gp < need))
                        for (var k = 0; k < shares.Count; k++)
                            shares[k] = 0.92 - 0.84 * k / (shares.Count - 1);

                    for (var k = 0; k < onSide.Count; k++)
                    {
                        var port = onSide[k];
                        var yAt = lo.Y + shares[k] * (hi.Y - lo.Y);
                        var mouth = new Vec(face, yAt);
                        var start = pt(port.End, port.Z);
                        var way = route(start);
                        var path = new List<Vec> { start };

                        // True when any line other than a leader or floor line, not ending at the
                        // port's start, passes within two text heights of q.
                        bool crowded(Vec q) => d.Lines.Any(l => l.Kind != IsoLineKind.Leader && l.Kind != IsoLineKind.FloorLine
                            && (l.A - start).Length > 1e-6 && (l.B - start).Length > 1e-6
                            && AlignGeometry.SegmentDistance(l.A, l.B, q) < 2 * h);

                        if (way == 1)
                        {
                            var upper = new Vec(start.X, yAt + rise(start.X));
                            var lower = new Vec(start.X, yAt - rise(start.X));
                            // Straight in at the upper approach, the mouth's level plus one slope
                            // step, unless only that one is crowded; then at the mouth's level
                            // less one step.
                            path.Add(new Vec(start.X, crowded(upper) && !crowded(lower) ? yAt - 2 * rise(start.X) : yAt));
                        }
                        else
                        {
                            // Over routes take slots 0, 1, 2 outward in order; under routes count
                            // down from their total, so the first under route routed, the
                            // farthest, gets the outermost slot.
                            var slot = way != 0 ? --below : above++;
                            // The stub stands off the face by 1.5 text heights plus 2.2 per slot.
                            var stub = face + side * (1.5 + 2.2 * slot) * h;
                            double level;
                            if (way == 0)
                            {
                                var past = starts.Where(e => !e.Equals(start) && side * (e.X - stub) < 0 && side * (start.X - e.X) < 0).ToList();
                                // An over route goes 2.2 / cos 30 heights above the previous over
                                // level, two heights plus slope above every other port start lying
                                // between this port and the stub, and two heights above the top
                                // plus slope; the next over route starts from this level.
                                level = Math.Max(over + 2.2 * h / cos30,
                                    past.Count > 0 ? past.Max(e => e.Y + 2 * h + rise(e.X)) : double.MinValue);
                                level = Math.Max(level, hi.Y + 2 * h + Math.Max(0, Math.Max(rise(stub), rise(face - side * (hi.X - lo.X)))));
                                over = level;
                            }
                            else
                            {
                                // An under route passes below the mark's base by 1.5 text heights
                                // plus 2.2 per remaining below slot.
                                level = lo.Y - (1.5 + 2.2 * below) * h;
                            }
                            // Over routes subtract two slope steps here; once every point is
                            // lifted by one step below, they end one step under the computed
                            // level.
                            var lift = way == 0 ? 2 : 0;
                            path.Add(new Vec(start.X, level - lift * rise(start.X)));
                            path.Add(new Vec(stub, level - lift * rise(stub)));
                            path.Add(new Vec(stub, yAt));
                        }
                        path.Add(mouth);
                        // Lifting each point by the slope at its X leaves the mouth, on the face,
                        // where it is.
                        for (var j = 1; j < path.Count; j++)
                            path[j] = new Vec(path[j].X, path[j].Y + rise(path[j].X));

                        var a = anchors(port.End);
                        a.AddRange(anchors(s.Squares[m]));
                        for (var j = 0; j + 1 < path.Count; j++)
                        {
                            if ((path[j + 1] - path[j]).Length < h * 0.0001) continue;
                            d.Lines.Add(new IsoLine(path[j], path[j + 1], port.System, IsoLineKind.Riser));
                            lineAnchors.Add(a);
                        }
                        // The mouth, with the port's system and inlet flag, becomes a connection
                        // of the part on this mark.
                        list.Add((mouth, port.System, port.Inlet));
                    }
                }
                result[m] = list;
            }
            return result;
        }

        private static Rect Bounds(Vec a, Vec b, double grow)
        {
            return new Rect(Math.Min(a.X, b.X) - grow, Math.Min(a.Y, b.Y) - grow,
                Math.Max(a.X, b.X) + grow, Math.Max(a.Y, b.Y) + grow);
        }

        /// <summary>The way a port runs: along its leg if it has one, else its travel.</summary>
        internal static Vec? PortWay(SketchPort p)
        {
            var leg = p.Leg;
            if (leg == null) return p.Travel;
            return leg.Way;
        }

        /// <summary>
        /// Outcome of placing one label, read by Score: the clash count, the first clashing line or
        /// label index or -1, and whether it hangs on a leader.
        /// </summary>
        internal sealed class PlacedLabel
        {
            public bool Leader { get; set; }
            public int Clashes { get; set; }
            public List<Vec> Anchors { get; set; } = new List<Vec>();
            public int ClashLine { get; set; } = -1;
            public int ClashLabel { get; set; } = -1;
        }

        /// <summary>
        /// One sketch drawn on a spread, with the plan points each mark, anchored line and label
        /// traces back to; SquareAnchors and LineAnchors are index-aligned with the diagram's marks
        /// and anchored lines.
        /// </summary>
        internal sealed class Placed
        {
            public double TextHeight { get; set; }
            public IsoDiagram Diagram { get; set; } = new IsoDiagram();
            public List<List<Vec>> SquareAnchors { get; } = new List<List<Vec>>();
            public List<List<Vec>> LineAnchors { get; } = new List<List<Vec>>();
            public List<PlacedLabel> Labels { get; } = new List<PlacedLabel>();
            public List<(IsoLine Line, List<Vec> Anchors, Vec[] Box)> Through { get; } =
                new List<(IsoLine Line, List<Vec> Anchors, Vec[] Box)>();
        }

        /// <summary>
        /// Where a heater's mark goes and each port's path to it, worked out before any line is
        /// drawn.
        /// </summary>
        internal sealed class HeaterPlan
        {
            public Vec Center { get; set; }
            public List<(SketchPort Port, List<Vec> Path)> Paths { get; } = new List<(SketchPort Port, List<Vec> Path)>();
        }

        internal readonly struct Rect
        {
            public Rect(double x0, double y0, double x1, double y1)
            {
                X0 = x0;
                Y0 = y0;
                X1 = x1;
                Y1 = y1;
            }

            public double X0 { get; }
            public double Y0 { get; }
            public double X1 { get; }
            public double Y1 { get; }

            public bool Meets(Rect o)
            {
                // Closed intervals on both axes, so boxes that only touch at an edge still meet.
                return X0 <= o.X1 && o.X0 <= X1 && Y0 <= o.Y1 && o.Y0 <= Y1;
            }

            public static Rect Of(Vec[] pts)
            {
                var x0 = double.MaxValue;
                var y0 = double.MaxValue;
                var x1 = double.MinValue;
                var y1 = double.MinValue;
                foreach (var p in pts)
                {
                    x0 = Math.Min(x0, p.X);
                    y0 = Math.Min(y0, p.Y);
                    x1 = Math.Max(x1, p.X);
                    y1 = Math.Max(y1, p.Y);
                }
                return new Rect(x0, y0, x1, y1);
            }
        }

        /// <summary>
        /// Places notes and size labels one at a time, each at the candidate
        /// spot with fewest clashes against the lines, marks and labels
        /// already drawn.
        /// </summary>
        private sealed class LabelPlacer
        {
            private readonly IsoDiagram d;
            private readonly double h;
            /// <summary>
            /// Obstacles for labels: through-run boxes, every non-floor line with its diagram
            /// index, mark outlines and placed leaders; only real diagram lines carry an index, the
            /// rest -1.
            /// </summary>
            private readonly List<(Vec[] Shape, Rect Box, int Line)> lines = new List<(Vec[] Shape, Rect Box, int Line)>();
            /// <summary>
            /// Box of each label placed so far, in placement order; words holds the matching
            /// position, angle, width and kind at the same index.
            /// </summary>
            private readonly List<(Vec[] Shape, Rect Box)> labels = new List<(Vec[] Shape, Rect Box)>();
            private readonly List<(Vec At, double Angle, double Width, IsoTextKind Kind)> words =
                new List<(Vec At, double Angle, double Width, IsoTextKind Kind)>();
            /// <summary>
            /// Parts and crossings per line index, worked out once and reused for every spot on
            /// that line.
            /// </summary>
            private readonly Dictionary<int, (List<double> Parts, List<double> Crossings)> partsAndCrossings =
                new Dictionary<int, (List<double> Parts, List<double> Crossings)>();

            /// <summary>
            /// The obstacle list is a snapshot of what the diagram holds now; afterwards only the
            /// leaders this placer adds itself are appended.
            /// </summary>
            public LabelPlacer(IsoDiagram d, double h, IEnumerable<Vec[]> through)
            {
                foreach (var box in through)
                    lines.Add((box, Rect.Of(box), -1));
                this.d = d;
                this.h = h;
                for (var i = 0; i < d.Lines.Count; i++)
                {
                    var line = d.Lines[i];
                    if (line.Kind == IsoLineKind.FloorLine) continue;
                    var seg = new[] { line.A, line.B };
                    lines.Add((seg, Rect.Of(seg), i));
                }
                foreach (var mark in d.Marks)
                {
                    var outline = mark.Outline(0);
                    lines.Add((outline, Rect.Of(outline), -1));
                }
            }

            /// <summary>
            /// The system of the stack whose note is being placed, or null; a note's leader is not
            /// charged for crossing pipes of that system.
            /// </summary>
            public PipeSystem? NoteSystem { get; set; }

            public (IsoTextItem Item, PlacedLabel Placed) PlaceNote(SketchNote n, Vec p, IsoMark mark)
            {
                var w = IsoClashes.TextWidth(n.Text, h);
                var spots = new List<Spot>();
                // Spots are laid out around the mark's box, or around the point itself when there
                // is no mark.
                var lo = mark != null ? mark.Center + mark.Lo : p;
                var hi = mark != null ? mark.Center + mark.Hi : p;
                var framed = mark?.Symbol != null;
                switch (n.Kind)
                {
                    case IsoTextKind.Stack:
                    {
                        // A down stack's note goes below its point, an up stack's above: right of
                        // the box, left of it, then centred; leaders then reach out as far as ten
                        // text heights.
                        if (n.Down)
                        {
                            spots.Add(Plain(new Vec(hi.X + h * 0.6, p.Y - h * 1.4)));
                            spots.Add(Plain(new Vec(lo.X - h * 0.6 - w, p.Y - h * 1.4)));
                            spots.Add(Plain(new Vec(p.X - w / 2, lo.Y - h * 1.6)));
                        }
                        else
                        {
                            spots.Add(Plain(new Vec(hi.X + h * 0.6, p.Y + h * 0.4)));
                            spots.Add(Plain(new Vec(lo.X - h * 0.6 - w, p.Y + h * 0.4)));
                            spots.Add(Plain(new Vec(p.X - w / 2, hi.Y + h * 0.6)));
                        }
                        spots.AddRange(LeaderRing(p, w, framed ? (hi - lo).Length / 2 : 0, true));
                        break;
                    }
                    case IsoTextKind.Fixture:
                    case IsoTextKind.Part:
                    {
                        // A framed mark is labelled at its top corners, beside it at mid-height
                        // and near the top, centred below, then on leaders from the box's middle.
                        if (framed)
                        {
                            var midY = (lo.Y + hi.Y) / 2 - h * 0.5;
                            spots.Add(Plain(new Vec(lo.X, hi.Y + h * 0.3)));
                            spots.Add(Plain(new Vec(hi.X - w, hi.Y + h * 0.3)));
                            spots.Add(Plain(new Vec(hi.X + h * 0.6, midY)));
                            spots.Add(Plain(new Vec(lo.X - h * 0.6 - w, midY)));
                            spots.Add(Plain(new Vec(hi.X + h * 0.6, hi.Y - h)));
                            spots.Add(Plain(new Vec(lo.X - h * 0.6 - w, hi.Y - h)));
                            spots.Add(Plain(new Vec((lo.X + hi.X - w) / 2, lo.Y - h * 1.5)));
                            var middle = (lo + hi) * 0.5;
                            spots.AddRange(LeaderRing(middle, w, (hi - lo).Length / 2, false));
                        }
                        else
                        {
                            spots.Add(Plain(new Vec(hi.X + h * 0.6, p.Y - h * 0.5)));
                            spots.Add(Plain(new Vec(lo.X - h * 0.6 - w, p.Y - h * 0.5)));
                            spots.Add(Plain(new Vec(p.X - w / 2, hi.Y + h * 0.5)));
                            spots.Add(Plain(new Vec(p.X - w / 2, lo.Y - h * 1.5)));
                            spots.AddRange(LeaderRing(p, w, h * 0.8, false));
                        }
                        break;
                    }
                    default:
                    {
                        spots.Add(Plain(new Vec(hi.X + h * 0.6, p.Y + h * 0.4)));
                        spots.Add(Plain(new Vec(lo.X - h * 0.6 - w, p.Y + h * 0.4)));
                        spots.Add(Plain(new Vec(hi.X + h * 0.6, p.Y - h * 1.4)));
                        spots.Add(Plain(new Vec(lo.X - h * 0.6 - w, p.Y - h * 1.4)));
                        spots.AddRange(LeaderRing(p, w, framed ? (hi - lo).Length / 2 : 0, false));
                        break;
                    }
                }

                // A fixture tag that could be read as another mark's goes last.
                if (n.Kind == IsoTextKind.Fixture && mark != null)
                {
                    // Plain spots that TagAmbiguous flags are moved to the end, behind the leader
                    // spots; the rest keep their order, plain before leader.
                    var clear = new List<Spot>();
                    var unclear = new List<Spot>();
                    foreach (var spot in spots)
                    {
                        if (!spot.LeaderFrom.HasValue && IsoClashes.TagAmbiguous(spot.At, w, h, mark, d.Marks))
                            unclear.Add(spot);
                        else
                            clear.Add(spot);
                    }
                    spots = clear.Where(q => !q.LeaderFrom.HasValue)
                        .Concat(clear.Where(q => q.LeaderFrom.HasValue))
                        .Concat(unclear).ToList();
                }
                return Take(spots, n.Text, n.Kind, w, -1);
            }

            public (IsoTextItem Item, PlacedLabel Placed) PlaceSize(IsoLine line, string text, string room = null)
            {
                var (spots, w) = SizeSpots(line, text, room);
                return Take(spots, text, room == null ? IsoTextKind.Size : IsoTextKind.EmptySize, w, d.Lines.IndexOf(line), room);
            }

            public int BestSizeClash(IsoLine line, string text, string room = null)
            {
                var (spots, w) = SizeSpots(line, text, room);
                var own = d.Lines.IndexOf(line);
                var best = int.MaxValue;
                foreach (var spot in spots)
                {
                    best = Math.Min(best, Clashes(spot, w, own, room != null,
                        room == null ? IsoTextKind.Size : IsoTextKind.EmptySize).Count);
                    if (best == 0) break;
                }
                return best;
            }

            private (List<Spot> Spots, double Width) SizeSpots(IsoLine line, string text, string room)
            {
                var a = line.A;
                var b = line.B;
                var dir = b - a;
                var len = dir.Length;
                var angle = Math.Atan2(dir.Y, dir.X);
                // The angle is folded into (-90, 90] degrees so text never reads upside down: a
                // line at 150 degrees is written at -30.
                if (angle > Math.PI / 2 + 1e-9) angle -= Math.PI;
                if (angle <= -Math.PI / 2 + 1e-9) angle += Math.PI;
                var u = new Vec(Math.Cos(angle), Math.Sin(angle));
                var n = u.Perp;
                // An empty size is measured by its room text, so it reserves that text's space.
                var w = IsoClashes.TextWidth(room ?? text, h);
                var mid = (a + b) * 0.5;
                var spots = new List<Spot>();
                var along = len > 1e-12 ? dir * (1.0 / len) : u;

                // Stretches of the line clear of its ends and tees.
                var clearOfTee = 1.5 * h;
                // Stretches barred to text: up to 0.3 text heights from each plain end or 1.5 from
                // an end that is a tee, and 1.5 either side of each tee along the line.
                var blocked = new List<(double From, double To)>
                {
                    (double.MinValue, IsTee(a, line) ? clearOfTee : h * 0.3),
                    (len - (IsTee(b, line) ? clearOfTee : h * 0.3), double.MaxValue)
                };
                foreach (var t in TeesAlong(line))
                    blocked.Add((t - clearOfTee, t + clearOfTee));
                blocked.Sort((p, q) => p.From.CompareTo(q.From));
                var free = new List<(double From, double To)>();
                var reach = blocked[0].To;
                for (var k = 1; k < blocked.Count; k++)
                {
                    if (blocked[k].From - reach >= w) free.Add((reach, blocked[k].From));
                    reach = Math.Max(reach, blocked[k].To);
                }
                // Longest free stretches first; in each, seven positions from the centre outward
                // by 15 percent of the slack, each with the text 0.45 heights off the line on one
                // side and 1.45 off on the other.
                foreach (var (from, to) in free.OrderByDescending(x => x.To - x.From))
                {
                    var slack = to - from - w;
                    var c = a + along * (from + w / 2 + slack / 2);
                    foreach (var f in new[] { 0, -0.15, 0.15, -0.3, 0.3, -0.45, 0.45 })
                    {
                        var at = c + along * (f * slack);
                        spots.Add(new Spot(at - u * (w / 2) + n * (h * 0.45), angle, null, default(Vec)));
                        spots.Add(new Spot(at - u * (w / 2) - n * (h * 1.45), angle, null, default(Vec)));
                    }
                }

                // Beside a part on a line crossed by another system, led off
                // to one side.
                var own = d.Lines.IndexOf(line);
                // Only for sizes with text on a line another system crosses: spots 1.5 text
                // heights either side of each part, led off 2.2, 3.6 or 5 heights on both sides,
                // skipping points near the ends.
                if (room == null && own >= 0)
                {
                    var (parts, crossings) = PartsAndCrossings(own);
                    if (crossings.Count > 0)
                        foreach (var part in parts)
                            foreach (var t in new[] { part - 1.5 * h, part + 1.5 * h })
                            {
                                if (t <= h * 0.3 || t >= len - h * 0.3) continue;
                                var foot = a + along * t;
                                foreach (var off in new[] { 2.2, 3.6, 5.0 })
                                    foreach (var sgn in new[] { 1.0, -1.0 })
                                    {
                                        var at = sgn > 0 ? foot - u * (w / 2) + n * (h * off) : foot - u * (w / 2) - n * (h * (off + 1));
                                        var tip = sgn > 0 ? foot + n * (h * (off - 0.15)) : foot - n * (h * (off - 0.15));
                                        spots.Add(new Spot(at, angle, foot, tip));
                                    }
                            }
                }

                // Led off from the middle.
                var offsets = new List<(double Off, double Slide)>
                {
                    (2.2, 0), (3.6, 0), (5.0, 0), (2.2, -0.5), (2.2, 0.5), (3.6, -0.5), (3.6, 0.5), (6.5, 0)
                };
                // Empty sizes get more leader offsets, farther out and sliding further along,
                // since their room text is wider.
                if (room != null)
                    offsets.AddRange(new (double, double)[]
                    {
                        (2.2, -1), (2.2, 1), (3.6, -1), (3.6, 1), (5.0, -0.5), (5.0, 0.5),
                        (5.0, -1), (5.0, 1), (6.5, -0.5), (6.5, 0.5), (8.0, 0)
                    });
                foreach (var (off, slide) in offsets)
                    foreach (var sgn in new[] { 1.0, -1.0 })
                    {
                        var shift = u * (slide * w);
                        // On the positive side the text starts at the offset; on the other one
                        // more text height is taken so its far edge, not its start, sits at the
                        // offset. The leader tip stops 0.15 heights short.
                        var at = (sgn > 0 ? mid - u * (w / 2) + n * (h * off) : mid - u * (w / 2) - n * (h * (off + 1))) + shift;
                        var tip = (sgn > 0 ? mid + n * (h * (off - 0.15)) : mid - n * (h * (off - 0.15))) + shift;
                        spots.Add(new Spot(at, angle, mid, tip));
                    }
                return (spots, w);
            }

            /// <summary>True when a crossing by another system lies between
            /// the label and a part on its own line.</summary>
            private bool CrossingBetween(int ownLine, Spot s, double w)
            {
                var line = d.Lines[ownLine];
                var len = (line.B - line.A).Length;
                if (len < 1e-9) return false;
                var along = (line.B - line.A) * (1.0 / len);
                var (parts, crossings) = PartsAndCrossings(ownLine);
                if (parts.Count == 0 || crossings.Count == 0) return false;
                double lo, hi;
                // A led-off label is taken at the point its leader starts; a plain one covers the
                // projection of its text's start and end onto the line.
                if (s.LeaderFrom is Vec from)
                {
                    lo = hi = (from - line.A).Dot(along);
                }
                else
                {
                    var dir = new Vec(Math.Cos(s.Angle), Math.Sin(s.Angle));
                    var t0 = (s.At - line.A).Dot(along);
                    var t1 = (s.At + dir * w - line.A).Dot(along);
                    lo = Math.Min(t0, t1);
                    hi = Math.Max(t0, t1);
                }
                // True when a crossing falls inside the label's span or between the span and a
                // part: with a part at 10 and the label spanning 20 to 30, crossings at 15 and at
                // 25 both count; a part inside the span gives an empty range.
                foreach (var c in crossings)
                {
                    if (c > lo && c < hi) return true;
                    foreach (var t in parts)
                        if (c > Math.Min(t, hi) && c < Math.Max(t, lo)) return true;
                }
                return false;
            }

            /// <summary>Where along a line its parts sit and other systems
            /// cross it.</summary>
            private (List<double> Parts, List<double> Crossings) PartsAndCrossings(int ownLine)
            {
                if (partsAndCrossings.TryGetValue(ownLine, out var known)) return known;
                var line = d.Lines[ownLine];
                var len = (line.B - line.A).Length;
                var along = (line.B - line.A) * (1.0 / len);
                var parts = new List<double>();
                foreach (var mark in d.Marks)
                {
                    var symbol = mark.Symbol;
                    // Only part symbols with an axis, within a tenth of a text height of the line
                    // and strictly between its ends.
                    if (symbol == null || !symbol.IsPart || !symbol.Axis.HasValue) continue;
                    var t = (mark.Center - line.A).Dot(along);
                    if (t <= 0 || t >= len || AlignGeometry.SegmentDistance(line.A, line.B, mark.Center) > 0.1 * h) continue;
                    parts.Add(t);
                }
                var crossings = new List<double>();
                foreach (var o in d.Lines)
                {
                    if (o == line || o.System == line.System || !IsoClashes.IsPipeLine(o) || !IsoClashes.Cross(line, o, h * 0.01)) continue;
                    var at = IsoClashes.CrossingAt(line, o);
                    if (at.HasValue) crossings.Add((at.Value - line.A).Dot(along));
                }
                return partsAndCrossings[ownLine] = (parts, crossings);
            }

            /// <summary>Where along a line other lines of its system end on it.</summary>
            private IEnumerable<double> TeesAlong(IsoLine own)
            {
                var tol = Math.Max(h, 1) * 0.001;
                var len = (own.B - own.A).Length;
                if (len < 1e-12) yield break;
                var u = (own.B - own.A) * (1.0 / len);
                foreach (var f in d.Lines)
                {
                    if (f == own || !IsoClashes.IsPipeLine(f) || f.System != own.System) continue;
                    foreach (var g in new[] { f.A, f.B })
                    {
                        var t = (g - own.A).Dot(u);
                        // Only ends strictly inside the line and on it within a thousandth of a
                        // text height, and never below 0.001.
                        if (t <= tol || t >= len - tol || AlignGeometry.SegmentDistance(own.A, own.B, g) > tol) continue;
                        yield return t;
                    }
                }
            }

            /// <summary>True when a line's end is a tee: it lands on another
            /// line of its system, or three of them meet there.</summary>
            private bool IsTee(Vec p, IsoLine own)
            {
                var tol = Math.Max(h, 1) * 0.001;
                var count = 0;
                foreach (var e in d.Lines)
                {
                    if (!IsoClashes.IsPipeLine(e)) continue;
                    // Lines of the same system ending at p are counted, this line included, so two
                    // lines meeting end to end give 2 and are not a tee; a same-system line
                    // passing through p returns true at once.
                    if ((e.A - p).Length <= tol || (e.B - p).Length <= tol)
                    {
                        if (e.System == own.System) count++;
                    }
                    else if (e != own && e.System == own.System && AlignGeometry.SegmentDistance(e.A, e.B, p) <= tol)
                        return true;
                }
                return count >= 3;
            }

            private static Spot Plain(Vec at)
            {
                return new Spot(at, 0, null, default(Vec));
            }

            private IEnumerable<Spot> LeaderRing(Vec p, double w, double from, bool far = false)
            {
                // Radii of 2.5, 4 and 6 text heights, plus 8 and 10 for far rings, each added to
                // the given offset; six directions per radius: right, left and the four diagonals.
                foreach (var f in far ? new[] { 2.5, 4, 6, 8, 10 } : new[] { 2.5, 4, 6 })
                {
                    var r = h * f;
                    var dirs = new[]
                    {
                        new Vec(1, 0), new Vec(-1, 0), new Vec(0.7071, 0.7071),
                        new Vec(-0.7071, 0.7071), new Vec(0.7071, -0.7071), new Vec(-0.7071, -0.7071)
                    };
                    foreach (var dir in dirs)
                    {
                        var tip = p + dir * (r + from);
                        // Text goes right of the tip for directions pointing right, left of it
                        // otherwise, half a text height below the tip.
                        var at = dir.X >= 0 ? tip + new Vec(h * 0.3, -h * 0.5) : tip + new Vec(-h * 0.3 - w, -h * 0.5);
                        yield return new Spot(at, 0, p + dir * from, tip);
                    }
                }
            }

            private (IsoTextItem Item, PlacedLabel Placed) Take(List<Spot> spots, string text, IsoTextKind kind,
                double w, int ownLine, string room = null)
            {
                // The first spot with the fewest clashes wins, so each caller's spot order breaks
                // ties; every caller supplies at least its leader spots, so the list is never
                // empty.
                var best = -1;
                var fewest = int.MaxValue;
                var clashLine = -1;
                var clashLabel = -1;
                for (var i = 0; i < spots.Count; i++)
                {
                    var (count, line, label) = Clashes(spots[i], w, ownLine, room != null, kind);
                    if (count >= fewest) continue;
                    fewest = count;
                    best = i;
                    clashLine = line;
                    clashLabel = label;
                    if (count == 0) break;
                }
                var spot = spots[best];
                var item = new IsoTextItem(spot.At, text, h, spot.Angle, kind, room);
                if (ownLine >= 0) item.Pipe = d.Lines[ownLine];
                d.Texts.Add(item);
                // A label clash is reported only when no line clash was found, matching the order
                // Score reads them.
                var placed = new PlacedLabel
                {
                    Clashes = fewest,
                    ClashLine = fewest > 0 ? clashLine : -1,
                    ClashLabel = fewest > 0 && clashLine < 0 ? clashLabel : -1
                };
                // A leader is drawn into the diagram as a line and becomes an obstacle for the
                // labels placed after it.
                if (spot.LeaderFrom is Vec from)
                {
                    var leader = new IsoLine(from, spot.LeaderTo, PipeSystem.Waste, IsoLineKind.Leader);
                    d.Lines.Add(leader);
                    item.Leader = leader;
                    placed.Leader = true;
                    var seg = new[] { from, spot.LeaderTo };
                    lines.Add((seg, Rect.Of(seg), -1));
                }
                // The stored box uses 0.1 text heights, or 0.3 for empty sizes, the same values
                // Clashes uses for its tight box, so later labels are compared like for like.
                var box = IsoClashes.Box(spot.At, spot.Angle, w, h, (room != null ? 0.6 : 0.2) * 0.5 * h);
                labels.Add((box, Rect.Of(box)));
                words.Add((spot.At, spot.Angle, w, kind));
                return (item, placed);
            }

            /// <summary>How many things a label at this spot clashes with,
            /// and the first line and label among them.</summary>
            private (int Count, int Line, int Label) Clashes(Spot s, double w, int ownLine = -1, bool empty = false,
                IsoTextKind kind = IsoTextKind.Size)
            {
                // The looser box, at 0.2 text heights, is tested against lines and marks; the
                // tight box against placed labels.
                var box = IsoClashes.Box(s.At, s.Angle, w, h, 0.2 * h);
                var rect = Rect.Of(box);
                var tight = IsoClashes.Box(s.At, s.Angle, w, h, (empty ? 0.6 : 0.2) * 0.5 * h);
                var tightRect = Rect.Of(tight);
                var count = 0;
                var line = -1;
                var label = -1;

                foreach (var l in lines)
                {
                    if (!rect.Meets(l.Box) || !IsoClashes.PolygonsTouch(box, l.Shape)) continue;
                    // Notes count each line or mark they touch three times, sizes once, so notes
                    // are pushed harder away from the drawing.
                    count += IsoClashes.IsNote(kind) ? 3 : 1;
                    if (line < 0 && l.Line >= 0) line = l.Line;
                }
                // A label clashes with a placed label it overlaps or runs together with, or, when
                // either is a note, sits end to end with.
                for (var m = 0; m < labels.Count; m++)
                {
                    if ((tightRect.Meets(labels[m].Box) && IsoClashes.PolygonsTouch(tight, labels[m].Shape))
                        || IsoClashes.RunTogether(s.At, s.Angle, w, words[m].At, words[m].Angle, words[m].Width, h)
                        || ((IsoClashes.IsNote(kind) || IsoClashes.IsNote(words[m].Kind))
                            && IsoClashes.NotesEndToEnd(s.At, s.Angle, w, words[m].At, words[m].Angle, words[m].Width, h)))
                    {
                        count++;
                        if (label < 0) label = m;
                    }
                }
                // A size separated from a part on its own line by another system's crossing counts
                // one clash against that line.
                if (kind == IsoTextKind.Size && ownLine >= 0 && CrossingBetween(ownLine, s, w))
                {
                    count++;
                    if (line < 0) line = ownLine;
                }

                if (s.LeaderFrom is Vec from)
                {
                    var seg = new[] { from, s.LeaderTo };
                    var segRect = Rect.Of(seg);
                    for (var t = 0; t < labels.Count; t++)
                    {
                        if (!segRect.Meets(labels[t].Box) || !IsoClashes.PolygonsTouch(seg, labels[t].Shape)) continue;
                        count++;
                        if (label < 0) label = t;
                    }
                    var leader = new IsoLine(from, s.LeaderTo, PipeSystem.Waste, IsoLineKind.Leader);
                    // A note's leader across another system's pipe, worse
                    // near the note's own point.
                    if (IsoClashes.IsNote(kind))
                    {
                        foreach (var l in lines)
                        {
                            if (l.Line < 0 || l.Shape.Length != 2 || !IsoClashes.IsPipeLine(d.Lines[l.Line]) || !segRect.Meets(l.Box)) continue;
                            if (NoteSystem is PipeSystem sys && d.Lines[l.Line].System == sys) continue;
                            if (!IsoClashes.Cross(leader, d.Lines[l.Line], h * 0.01)) continue;
                            var at = IsoClashes.CrossingAt(leader, d.Lines[l.Line]);
                            // A note leader crossing another system's pipe costs three within six
                            // text heights of where it starts, two farther out.
                            count += at.HasValue && (at.Value - from).Length < 6 * h ? 3 : 2;
                            if (line < 0) line = l.Line;
                        }
                    }
                    // Each pipe that Overlap, with arguments 0.5 and 1.0, reports against the
                    // leader costs one; the box one text height around the leader only prefilters.
                    var near = new Rect(segRect.X0 - h, segRect.Y0 - h, segRect.X1 + h, segRect.Y1 + h);
                    foreach (var l in lines)
                    {
                        if (l.Line < 0 || l.Shape.Length != 2 || !IsoClashes.IsPipeLine(d.Lines[l.Line]) || !near.Meets(l.Box)) continue;
                        if (IsoClashes.Overlap(leader, d.Lines[l.Line], h, 0.5, 1.0) == null) continue;
                        count++;
                        if (line < 0) line = l.Line;
                    }
                }

                // An empty size with a leader near another system's pipe.
                if (empty && ownLine >= 0 && s.LeaderFrom.HasValue)
                {
                    // An empty size on a leader costs one if another system's pipe touches its
                    // text box taken at 1.6 text heights.
                    var wide = IsoClashes.Box(s.At, s.Angle, w, h, 1.6 * h);
                    var wideRect = Rect.Of(wide);
                    var sys = d.Lines[ownLine].System;
                    foreach (var l in lines)
                    {
                        if (l.Line < 0 || l.Line == ownLine || l.Shape.Length != 2 || !IsoClashes.IsPipeLine(d.Lines[l.Line])
                            || d.Lines[l.Line].System == sys || !wideRect.Meets(l.Box) || !IsoClashes.PolygonsTouch(wide, l.Shape)) continue;
                        count++;
                        if (line < 0) line = l.Line;
                        break;
                    }
                }

                // Two empty sizes side by side on parallel lines.
                if (empty)
                {
                    // Parallel empty sizes, angles within a sine of 0.02, whose centres are under
                    // five text heights apart across and overlap along cost one each.
                    var dir = new Vec(Math.Cos(s.Angle), Math.Sin(s.Angle));
                    var nrm = dir.Perp;
                    var c = s.At + dir * (w / 2) + nrm * (h / 2);
                    for (var k = 0; k < words.Count; k++)
                    {
                        if (words[k].Kind != IsoTextKind.EmptySize || Math.Abs(Math.Sin(words[k].Angle - s.Angle)) > 0.02) continue;
                        var off = words[k].At + dir * (words[k].Width / 2) + nrm * (h / 2) - c;
                        if (Math.Abs(off.Dot(nrm)) >= 5 * h || Math.Abs(off.Dot(dir)) >= (w + words[k].Width) / 2) continue;
                        count++;
                        if (label < 0) label = k;
                    }
                }

                // An empty size written on its line, near another pipe or a
                // crossing.
                if (empty && ownLine >= 0 && !s.LeaderFrom.HasValue)
                {
                    // An empty size written on its line costs one if another pipe touches its box
                    // at 0.8 text heights, and one if its line's crossing with any other pipe lies
                    // inside its box at two heights.
                    var near = IsoClashes.Box(s.At, s.Angle, w, h, 0.8 * h);
                    var nearRect = Rect.Of(near);
                    foreach (var l in lines)
                    {
                        if (l.Line < 0 || l.Line == ownLine || l.Shape.Length != 2 || !IsoClashes.IsPipeLine(d.Lines[l.Line])
                            || !nearRect.Meets(l.Box) || !IsoClashes.PolygonsTouch(near, l.Shape)) continue;
                        count++;
                        if (line < 0) line = l.Line;
                        break;
                    }
                    var around = IsoClashes.Box(s.At, s.Angle, w, h, 2 * h);
                    var own = d.Lines[ownLine];
                    foreach (var l in lines)
                    {
                        if (l.Line < 0 || l.Line == ownLine || !IsoClashes.IsPipeLine(d.Lines[l.Line])) continue;
                        var at = IsoClashes.CrossingAt(own, d.Lines[l.Line]);
                        if (!at.HasValue || !IsoClashes.InsideConvex(around, at.Value)) continue;
                        count++;
                        if (line < 0) line = l.Line;
                        break;
                    }
                }

                // A label nearer another pipe than its own.
                if (ownLine >= 0 && !s.LeaderFrom.HasValue)
                {
                    // The label's centre is compared against its own line; if any other pipe is
                    // closer by more than 0.05 text heights, one clash is added however many there
                    // are.
                    var middle = Middle(box);
                    var own = d.Lines[ownLine];
                    var gap = AlignGeometry.SegmentDistance(own.A, own.B, middle);
                    var reach = new Rect(middle.X - gap, middle.Y - gap, middle.X + gap, middle.Y + gap);
                    foreach (var l in lines)
                    {
                        if (l.Line < 0 || l.Line == ownLine || l.Shape.Length != 2 || !IsoClashes.IsPipeLine(d.Lines[l.Line])
                            || !reach.Meets(l.Box)
                            || AlignGeometry.SegmentDistance(l.Shape[0], l.Shape[1], middle) >= gap - 0.05 * h) continue;
                        count++;
                        if (line < 0) line = l.Line;
                        break;
                    }
                }
                return (count, line, label);
            }

            /// <summary>
            /// A candidate text position: At is where the text starts and Angle its direction;
            /// LeaderFrom, when set, starts a leader ending at LeaderTo, which is ignored
            /// otherwise.
            /// </summary>
            private readonly struct Spot
            {
                public Spot(Vec at, double angle, Vec? leaderFrom, Vec leaderTo)
                {
                    At = at;
                    Angle = angle;
                    LeaderFrom = leaderFrom;
                    LeaderTo = leaderTo;
                }

                public Vec At { get; }
                public double Angle { get; }
                public Vec? LeaderFrom { get; }
                public Vec LeaderTo { get; }
            }
        }
    }
}
