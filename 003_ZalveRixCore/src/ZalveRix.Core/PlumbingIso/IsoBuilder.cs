/*
 * Builds an isometric sketch of one plumbing plan. The plan's pipes, plus the bridges closed here,
 * become a graph that is given arcs and squared up. Sizes are then matched from plan labels, and
 * each pipe end is tied to a fixture, cleanout, stack or continuation; whatever cannot be placed
 * is reported as a check on the sketch. A BuildScope `b` carries the shared tables to the helper
 * methods. Its fields are filled in batches just before the helpers that read them run, so the
 * order of those assignments and calls matters. Domestic-water diagrams differ throughout: fixture
 * risers drop below the pipe (`dip` is negative), the sketch gets no drainage symbols, a return
 * shift is computed, and plan cleanouts are neither counted nor placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    public static partial class IsoBuilder
    {
        #region The checks

        /// <summary>
        /// Returns the finished sketch for `input`. `symbols` may be null, and then every fixture
        /// symbol comes out null. `partOptions` only reaches PartSymbols, together with the text
        /// height.
        /// </summary>
        internal static IsoSketch SketchOf(
            IsoInput input, SymbolResolver symbols = null, SymbolOptions partOptions = null)
        {
            // The plan midpoint of a pipe's two joints, where a size-disagreement check is pinned.
            Vec Mid(PipeEdge pipe) => (pipe.A.At + pipe.B.At) * 0.5;

            if (input == null) throw new ArgumentNullException(nameof(input));

            // Every feet constant below is multiplied by `upf` to get drawing units. For example,
            // JoinToleranceFt 0.3 at 12 units per foot is 3.6 units.
            var (upf, riser, textH) = Sizes(input);
            // The scope the pieces (IsoBuilder.Selectors, .PartChecks, .Scopes and .Cleanouts) run in: SketchOf's tables, handed over as they are made.
            var b = new BuildScope { input = input, upf = upf, riser = riser, textH = textH, symbols = symbols };

            // Every pipe the plan draws, with the bridges it leaves off closed here.
            var edges = input.Pipes.Where(b.SegmentBelongs).ToList();
            // Bridges are appended before the graph is built, so the gaps they close are joined
            // like any other pipe end within the join tolerance.
            edges.AddRange(Bridges(
                edges, input.Symbols.Where(b.ZoneBelongs), JoinToleranceFt * upf));
            // SharpBends hands back the graph to use from here on, and reports the arc joints
            // through `arcAt`.
            var graph = SharpBends(PipeGraph.Build(edges, JoinToleranceFt * upf), JoinToleranceFt * upf, upf,
                out var arcAt);
            // Set before the next statement, because IsArcCorner is evaluated on `b` and needs
            // these arcs.
            b.arcAt = arcAt;

            // Every joint drawn as an arc rather than a corner.
            var arcCorners = new HashSet<PipeNode>(graph.Nodes.Where(b.IsArcCorner));

            // Where each joint was before the plan was squared up.
            var origAt = new Dictionary<PipeNode, Vec>();
            // Runs after arcCorners is taken, so arc detection sees the unsquared joints; `origAt`
            // keeps the old positions for the pipe records written later through OriginalAt.
            SquareUp(graph, origAt, upf);
            var water = input.Kind == DiagramKind.DomesticWater;
            // PipeCount counts bridges too. With Symbols null for water, the vent-symbol branch in
            // the tie loop is never taken on a water sketch.
            var sk = new IsoSketch
            {
                TextHeight = textH, UnitsPerFoot = upf, Riser = riser, PipeCount = graph.Edges.Count,
                Symbols = water ? null : symbols
            };
            if (water)
            {
                // Only water sketches get a return shift; a spine, when one comes back, is locked
                // as a polyline.
                sk.ReturnShift = ReturnShiftFor(graph, upf, textH, riser, out var spine);
                if (spine != null) sk.Locks.Add(spine);
            }
            // `sizes` is the size each pipe is known to have; `shown` is the label written on its
            // line when it is drawn. A pipe that carries its own size starts with it in both.
            var sizes = new Dictionary<PipeEdge, string>();
            var shown = new Dictionary<PipeEdge, string>();
            foreach (var owned in graph.Edges.Where(e => e.OwnSize != null))
            {
                sizes[owned] = owned.OwnSize;
                shown[owned] = owned.OwnSize;
            }
            // A size on the plan is matched by how far the label is from the pipe, and where two pipes
            // are as near, by which one the label sits closest to; the nearest label wins a pipe.
            var pendingSizes = new Dictionary<PipeEdge, (string Size, double Distance)>();
            // Every label-to-pipe match is kept here, even one that loses the pipe to a nearer
            // label, so the disagreement check below can see it.
            var mergedLabels = new List<(PipeEdge Pipe, string Size)>();
            foreach (var text in input.Texts)
            {
                // Text that does not parse as a size is ignored here.
                var size = ParseSize(text.Text);
                if (size == null) continue;
                // A size whose symbol names no system leaves `system` null, and then a pipe of any
                // system may take the label.
                var system = SystemOfSize(size);
                PipeEdge best = null;
                // Only pipes within 3 feet of the label by TextDistance are considered.
                var bestDistance = 3.0 * upf;
                var bestSegment = double.MaxValue;
                foreach (var edge in graph.Edges)
                {
                    if (system != null && edge.System != system.Value) continue;
                    var distance = TextDistance(edge, text);
                    if (distance > bestDistance + 1e-9) continue;
                    var segment = AlignGeometry.SegmentDistance(edge.A.At, edge.B.At, text.At);
                    // Distances within 1e-9 count as equal, and the pipe whose segment lies nearer
                    // the label point wins. For example, two pipes both 2.0 away, with segment
                    // distances 1.5 and 0.8, go to the second. The first pipe in reach always wins
                    // over the initial MaxValue.
                    if (distance < bestDistance - 1e-9 || segment < bestSegment)
                    {
                        best = edge;
                        bestDistance = distance;
                        bestSegment = segment;
                    }
                }
                // No pipe of a matching system lies within reach of this label.
                if (best == null) continue;
                mergedLabels.Add((best, size));
                // A pipe's own size is never replaced by a plan label.
                if (sizes.ContainsKey(best) && best.OwnSize != null) continue;
                // The nearer of two labels wins a pipe; at equal distance the label read first
                // keeps it.
                if (pendingSizes.TryGetValue(best, out var pending) && bestDistance >= pending.Distance) continue;
                pendingSizes[best] = (size, bestDistance);
            }
            // Winning labels are applied only after all texts are read, so an earlier winner
            // cannot block a later, nearer one.
            foreach (var pair in pendingSizes)
            {
                sizes[pair.Key] = pair.Value.Size;
                shown[pair.Key] = pair.Value.Size;
            }

            // When the number printed near the line disagrees with the pipe's own size, the
            // disagreement is said on the sheet.
            foreach (var (pipe, reading) in mergedLabels.Distinct())
            {
                // No check for a pipe with nothing shown, or one whose shown size equals this
                // reading.
                if (!shown.TryGetValue(pipe, out var shownSize) || shownSize == reading) continue;
                sk.Checks.Add((PlanPt.Of(Mid(pipe)), sk.Zs(pipe.System, riser),
                    IsoText.SizeNotShown(reading, shownSize), Mid(pipe)));
            }

            // Pipes whose own line is not drawn because a fixture riser stands in for them.
            var collapsed = new HashSet<PipeEdge>();
            // Each fixture whose riser was moved to a drop spot, with that spot; read when the tie
            // locks are built.
            var mergedTo = new Dictionary<FixturePoint, Vec>();
            // One foot in drawing units: how far an end may be from a fixture or cleanout to
            // belong to it.
            var fixtureReach = 1.0 * upf;
            // Fixture risers run up one riser for drainage and down one riser for water.
            var dip = water ? -riser : riser;
            // Each fixture's plan point: the first end tied to it sets it, and later ends run to
            // it.
            var anchor = new Dictionary<FixturePoint, Vec>();
            // All plan points that reach each fixture; a fixture with two or more becomes a tie
            // below.
            var ties = new Dictionary<FixturePoint, List<Vec>>();
            var fixtureOf = new Dictionary<PipeNode, FixturePoint>();
            // For each tied end, the range of sketch-line indices drawn for it, start inclusive
            // and end exclusive.
            var dropLines = new Dictionary<PipeNode, (int From, int To)>();
            var temperedEdges = new HashSet<PipeEdge>();
            // Only texts at least 1.5 high are offered as fixture tags.
            var reads = FixtureTags.Read(
                input.Fixtures, input.Texts.Where(t => t.Height >= 1.5).ToList(),
                input.Leaders, upf);
            var tags = reads.Tags;
            var tooClose = reads.TooClose;
            var ventReach = 2.0 * upf;
            var squareLines = new Dictionary<FixturePoint, int>();
            var ventTies = new List<(Vec Row, PipeNode Fixture)>();
            // Ends the part reader has already claimed go straight into fixtureOf, so the tie loop
            // skips them.
            var partEnds = PartReader.Read(
                input, graph, sk, new PartSymbols(partOptions, textH), riser, upf);
            foreach (var pair in partEnds) fixtureOf[pair.Key] = pair.Value;
            // A copy, so that loose-end fixtures can be added without touching the input list.
            var allFixtures = input.Fixtures.ToList();
            var noBlock = new HashSet<FixturePoint>();
            (b.graph, b.arcCorners, b.origAt, b.sk, b.sizes, b.shown, b.collapsed, b.fixtureReach, b.anchor, b.ties) =
                (graph, arcCorners, origAt, sk, sizes, shown, collapsed, fixtureReach, anchor, ties);
            (b.fixtureOf, b.dropLines, b.temperedEdges, b.tags, b.ventReach, b.ventTies, b.partEnds, b.noBlock, b.water) =
                (fixtureOf, dropLines, temperedEdges, tags, ventReach, ventTies, partEnds, noBlock, water);

            // Drainage only: pair loose waste and vent ends into fixtures that have no block.
            if (!water)
            {
                // A waste end and a vent end left side by side with no block stand for a fixture
                // drawn with loose lines.
                var nearReach = 3.0 * upf;
                // Ends that a full label or a keynote target marks are left out of the pairing
                // below, since the later passes read them as continuations or keynoted ends.
                var ends = graph.Ends.ToList();
                var marked = new HashSet<PipeNode>();
                var sweep = new VentSweep { ends = ends, marked = marked, scope = b };
                // Full labels mark ends within 3 feet of them.
                foreach (var text in input.Texts.Where(t => t.Kind == TextKind.Full))
                    sweep.Mark(text.At, 3.0 * upf);
                // A marker reaches 3 feet plus its own radius from each of its targets.
                foreach (var marker in input.Markers)
                {
                    foreach (var target in marker.Targets)
                        sweep.Mark(target, nearReach + marker.Radius);
                }
                // Unmarked vent ends, each of which can pair with at most one other end.
                var loose = graph.Ends
                    .Where(n => n.System == PipeSystem.Vent && !marked.Contains(n))
                    .ToList();
                // Each unmarked non-vent end takes the nearest loose vent end within 2 feet. At 12
                // units per foot, vents 18 and 21 units away both qualify, and the 18-unit one is
                // taken and removed.
                foreach (var end in graph.Ends
                    .Where(n => n.System != PipeSystem.Vent && !marked.Contains(n)).ToList())
                {
                    var partner = loose
                        .Where(n => (n.At - end.At).Length <= ventReach)
                        .OrderBy(n => (n.At - end.At).Length)
                        .FirstOrDefault();
                    if (partner == null) continue;
                    loose.Remove(partner);
                    // The new fixture sits on the end itself and has no name or layer; noBlock
                    // picks its wording when it is reported untagged.
                    var point = new FixturePoint(end.At, string.Empty, end.At, end.At, "", "");
                    allFixtures.Add(point);
                    noBlock.Add(point);
                }
            }

            // Each end is tied to the fixture it serves; vents come after the waste they follow.
            foreach (var node in graph.Ends.OrderBy(n => n.System == PipeSystem.Vent ? 1 : 0).ToList())
            {
                // Skip ends a part already owns, and ends within a foot of a plan cleanout, which
                // go to the cleanout passes instead.
                if (fixtureOf.ContainsKey(node) || NearestFixture(input.Cleanouts, node.At, fixtureReach) != null) continue;
                var fixture = NearestFixture(allFixtures, node.At, fixtureReach);
                // A vent end gets a wider search: first any fixture within 2 feet, then the
                // fixture of a non-vent end within 2 feet. Because waste ends were ordered first,
                // those are already in fixtureOf by now.
                if (fixture == null && node.System == PipeSystem.Vent)
                {
                    var vented = NearestFixture(allFixtures, node.At, ventReach);
                    if (vented == null)
                    {
                        vented = fixtureOf
                            .Where(kv => kv.Key.System != PipeSystem.Vent
                                && (kv.Key.At - node.At).Length <= ventReach)
                            .OrderBy(kv => (kv.Key.At - node.At).Length)
                            .Select(kv => kv.Value)
                            .FirstOrDefault();
                    }
                    fixture = vented;
                }
                if (fixture == null) continue;
                fixtureOf[node] = fixture;
                // The first line index drawn for this end, stored in dropLines when the end is
                // done.
                var firstLine = sk.Lines.Count;
                if (!ties.TryGetValue(fixture, out var tie))
                    ties[fixture] = tie = new List<Vec>();
                // The first end tied to a fixture makes it new, and its point becomes the anchor.
                var isNew = !anchor.TryGetValue(fixture, out var at);
                var from = node.At;
                string collapsedSize = null;
                // Only a non-vent end on a single pipe may be collapsed or moved to a drop spot.
                if (node.System != PipeSystem.Vent && node.Edges.Count == 1)
                {
                    var edge = node.Edges[0];
                    var other = edge.Other(node);
                    var toEnd = node.At - other.At;
                    // The pipe is short if it is no longer than the larger of 1.5 feet and just
                    // under one riser, and ends in a joint. For example, at 12 units per foot and
                    // a riser of 30, the limit is 29.97.
                    var shortArm = edge.Length <= Math.Max(1.5 * upf, riser * 0.999) && other.Edges.Count >= 2;
                    // A drop spot applies only to water, only to an end of a fixture that already
                    // has an anchor, and only when the pipe crosses another system.
                    var drop = shortArm && !isNew && water && CrossesOtherSystem(edge, graph)
                        ? DropSpot(other, edge, at, sk.Zs(node.System, riser), dip, graph, sk, riser, upf, textH)
                        : null;
                    // By Project, toEnd.X + toEnd.Y is twice the end's screen rise over its joint
                    // at equal height. A toEnd of (6, -2) rises 2. Water collapses ends that rise,
                    // drainage collapses ends that fall.
                    if (shortArm && isNew && (water ? toEnd.X + toEnd.Y > 0 : toEnd.X + toEnd.Y < 0))
                    {
                        // The riser then starts at the joint and carries the short pipe's shown
                        // size as its label.
                        collapsed.Add(edge);
                        from = other.At;
                        collapsedSize = shown.TryGetValue(edge, out var shortSize) ? shortSize : null;
                    }
                    else if (drop.HasValue)
                    {
                        // The riser moves to the drop spot, and mergedTo records it for the locks
                        // set after the pipe lines.
                        var spot = drop.Value;
                        collapsed.Add(edge);
                        collapsedSize = shown.TryGetValue(edge, out var dropSize) ? dropSize : null;
                        from = spot;
                        mergedTo[fixture] = spot;
                    }
                }
                tie.Add(from);
                if (isNew)
                {
                    at = from;
                    anchor[fixture] = at;
                }
                var z = sk.Zs(node.System, riser);
                // True when this end lies away from the fixture's anchor, by more than a millionth
                // of a foot.
                var offset = (node.At - at).Length > 1e-6 * upf;
                // A later end of a fixture that has a mark adds the index of the next line to that
                // mark's own lines.
                if (!isNew && squareLines.TryGetValue(fixture, out var ownSquare))
                    sk.SquareOwnLines[ownSquare].Add(sk.Lines.Count);
                // A drainage vent away from the anchor is drawn up from the fixture level at the
                // anchor, across, then down to its own height if that is lower.
                if (offset && node.System == PipeSystem.Vent && sk.Symbols != null)
                {
                    // The vent crossover clears the taller of the fixture symbol and its mirrored
                    // form by one text height.
                    var symbolTop = 0.0;
                    if (squareLines.TryGetValue(fixture, out var square)
                        && sk.SquareSymbols[square] is IsoSymbol markSymbol)
                        symbolTop = Math.Max(markSymbol.Hi.Y, markSymbol.Mirrored?.Hi.Y ?? 0.0);
                    var ventZ = Math.Max(z, dip + symbolTop + textH);
                    sk.Lines.Add(new SketchLine(PlanPt.Of(at), dip, PlanPt.Of(at), ventZ, node.System, IsoLineKind.Riser, null));
                    sk.Lines.Add(new SketchLine(PlanPt.Of(at), ventZ, PlanPt.Of(node.At), ventZ, node.System, IsoLineKind.Riser, null));
                    if (ventZ > z + 1e-6 * upf)
                        sk.Lines.Add(new SketchLine(PlanPt.Of(node.At), ventZ, PlanPt.Of(node.At), z, node.System, IsoLineKind.Riser, null));
                    // Drainage only: the anchor and the vent end are kept as a vent tie.
                    if (!water) ventTies.Add((at, node));
                }
                else if (offset && node.System == PipeSystem.Vent && !water)
                {
                    // Without symbols, the vent runs across at its own height to the anchor and
                    // then to the fixture level there.
                    sk.Lines.Add(new SketchLine(PlanPt.Of(node.At), z, PlanPt.Of(at), z, node.System, IsoLineKind.Riser, null));
                    // Count is now the index of the line about to be added, so the drop line joins
                    // the mark's own lines.
                    if (squareLines.TryGetValue(fixture, out var ventSquare))
                        sk.SquareOwnLines[ventSquare].Add(sk.Lines.Count);
                    sk.Lines.Add(new SketchLine(PlanPt.Of(at), z, PlanPt.Of(at), dip, node.System, IsoLineKind.Riser, null));
                }
                else
                {
                    // Index of this end's riser, the first line a water join collects.
                    var riserLine = sk.Lines.Count;
                    sk.Lines.Add(new SketchLine(PlanPt.Of(from), z, PlanPt.Of(from), dip, node.System, IsoLineKind.Riser, collapsedSize));
                    List<int> joined = null;
                    // A later end of a marked water fixture gets a join list covering its riser
                    // and the plan legs that follow.
                    if (water && !isNew && squareLines.TryGetValue(fixture, out var joinSquare))
                        sk.WaterJoins.Add((joinSquare, joined = new List<int>()));
                    var tol = 1e-6 * upf;
                    // When the end and the anchor differ in both X and Y, the leg turns one corner
                    // along the plan axes. It uses (at.X, from.Y) unless that path passes over a
                    // drop within two text heights and the other corner does not.
                    if (Math.Abs(from.X - at.X) > tol && Math.Abs(from.Y - at.Y) > tol)
                    {
                        var corner = new Vec(at.X, from.Y);
                        var otherCorner = new Vec(from.X, at.Y);
                        if (OverDrop(from, corner, at, dip, 2.0 * textH) && !OverDrop(from, otherCorner, at, dip, 2.0 * textH))
                            corner = otherCorner;
                        sk.Lines.Add(new SketchLine(PlanPt.Of(from), dip, PlanPt.Of(corner), dip, node.System, IsoLineKind.Riser, null));
                        sk.Lines.Add(new SketchLine(PlanPt.Of(corner), dip, PlanPt.Of(at), dip, node.System, IsoLineKind.Riser, null));
                    }
                    else if ((from - at).Length > tol)
                    {
                        // An end in line with the anchor on one axis gets a single straight leg;
                        // an end on the anchor gets none.
                        sk.Lines.Add(new SketchLine(PlanPt.Of(from), dip, PlanPt.Of(at), dip, node.System, IsoLineKind.Riser, null));
                    }
                    if (joined != null)
                    {
                        // Every line from the riser on belongs to this water join.
                        for (var line = riserLine; line < sk.Lines.Count; line++) joined.Add(line);
                    }
                }
                if (isNew)
                {
                    // A new fixture gets its record, symbol and mark once, at its first end.
                    var tag = b.TagOf(fixture);
                    var recordAt = node.At;
                    sk.FixtureRecords.Add(new IsoFixtureRecord(recordAt, tag, ""));
                    PipeNode next;
                    // When the riser moved off the end, the pipe direction is taken from the joint
                    // beyond, skipping collapsed pipes.
                    if (!from.Equals(node.At))
                    {
                        var beyond = node.Edges[0].Other(node);
                        next = beyond.Edges
                            .Where(e => !collapsed.Contains(e))
                            .Select(e => e.Other(beyond))
                            .FirstOrDefault();
                    }
                    else
                    {
                        next = node.Edges.FirstOrDefault()?.Other(node);
                    }
                    // Both points are projected at the same height, so the direction is purely in
                    // plan. It is zero when the end has no neighbour.
                    var pipeDir = next == null ? default(Vec) : Project(next.At, z) - Project(from, z);
                    // Water fixtures take the resolver's water symbol; drainage fixtures take a
                    // symbol turned to the pipe direction.
                    var symbol = water
                        ? symbols?.WaterFixture(fixture, tag)
                        : sk.Symbols?.Fixture(fixture, tag, pipeDir);
                    // The returned mark index is the fixture's square, which later ends of the
                    // same fixture look up.
                    var mark = sk.AddMark(PlanPt.Of(at), dip, symbol,
                        m => RiserSymbols.Remember(m, fixture, tag, recordAt, pipeDir));
                    squareLines[fixture] = mark;
                    if (tag.Length > 0)
                    {
                        sk.Notes.Add(new SketchNote(PlanPt.Of(at), dip, tag, IsoTextKind.Fixture, false) { Mark = mark });
                    }
                    else
                    {
                        // A paired loose-end fixture gets a fixed wording; any other untagged
                        // fixture is worded from its block name and whether FixtureTags found it
                        // too close.
                        var detail = noBlock.Contains(fixture)
                            ? "a fixture with no block (its waste and vent end side by side; the plan may draw it with loose lines)"
                            : IsoText.UntaggedFixture(fixture.Name, tooClose.Contains(fixture));
                        sk.Untagged.Add((sk.Squares.Count - 1, detail, at));
                    }
                    // A tag that was guessed, not read, is also listed with what it was guessed
                    // from.
                    if (tag.Length > 0 && reads.Guessed.TryGetValue(fixture, out var guess))
                        sk.Guessed.Add((sk.Squares.Count - 1, IsoText.GuessedTag(tag, fixture.Name, guess), at));
                }
                // An end that drew nothing stores an empty range.
                dropLines[node] = (firstLine, sk.Lines.Count);
            }

            // Runs after the tie loop, so the collapsed pipes and fixture ends held on `b` are
            // complete.
            b.SpreadSizes();
            b.PickShownEdges();

            // Keynotes are read per target: a stack note, a continuation, or a cleanout at a pipe end.
            var keynoteStacks = new List<(PlanText Label, KeynoteMarker Marker, string Where, string Note)>();
            var keynoted = new HashSet<KeynoteMarker>();
            var keyedCleanouts = new HashSet<PipeNode>();
            var continuations = new Dictionary<PipeNode, string>();
            var reach = 3.0 * upf;
            // Sorted by number and then by first target, so the unread-keynote list comes out in a
            // stable order.
            foreach (var marker in input.Markers.OrderBy(k => k.Number)
                    .ThenBy(k => k.Targets.FirstOrDefault().X)
                    .ThenBy(k => k.Targets.FirstOrDefault().Y))
            {
                foreach (var target in marker.Targets)
                {
                    // A marker with pointers uses a 3-foot reach; one without pointers also adds
                    // its radius.
                    var markerReach = marker.Pointers.Count > 0 ? reach : reach + marker.Radius;
                    var note = input.Keynotes.NoteOf(marker.Number);
                    // When the note names a system, the end, circle and pipe searches accept only
                    // that system.
                    var named = Keynotes.SystemOf(note);
                    // An end already tied to a fixture is preferred over any nearer free end.
                    var end = graph.Ends
                        .Where(n => (n.At - target).Length <= markerReach && (named == null || n.System == named))
                        .OrderBy(n => fixtureOf.ContainsKey(n) ? 0 : 1)
                        .ThenBy(n => (n.At - target).Length)
                        .FirstOrDefault();
                    var riserCircle = input.Circles
                        .Where(c => named == null || c.System == named)
                        .Select(c => (Circle: c, Distance: (c.Center - target).Length))
                        .Where(c => c.Distance <= c.Circle.Radius + markerReach)
                        .OrderBy(c => c.Distance)
                        .Select(c => c.Circle)
                        .FirstOrDefault();
                    // A circle is dropped when its rim is no nearer the target than the end. For
                    // example, a centre 5 away with radius 2 (rim at 3) loses to an end at 2 and
                    // beats an end at 4.
                    if (riserCircle != null && end != null
                        && Math.Max(0.0, (riserCircle.Center - target).Length - riserCircle.Radius) >= (end.At - target).Length)
                        riserCircle = null;
                    var spot = riserCircle?.Center ?? end?.At ?? target;
                    // With a free-standing end, the pipe is the end's first pipe; otherwise it is
                    // the nearest pipe of the system within reach of the spot.
                    var edge = riserCircle == null && end != null
                        ? end.Edges.FirstOrDefault()
                        : graph.Edges
                            .Where(e => named == null || e.System == named)
                            .Select(e => (Pipe: e, Distance: AlignGeometry.SegmentDistance(e.A.At, e.B.At, spot)))
                            .Where(e => e.Distance <= markerReach)
                            .OrderBy(e => e.Distance)
                            .Select(e => e.Pipe)
                            .FirstOrDefault();
                    if (edge == null) continue;
                    // A circle takes precedence, so a continuation or cleanout note at a circle
                    // finds no end and is reported below.
                    if (riserCircle != null) end = null;
                    var described = Keynotes.Inches(
                        sizes.TryGetValue(edge, out var size) ? size : null);
                    var here = IsoText.KeynoteWhere(described, SystemWord(edge.System),
                        end != null, riserCircle != null);
                    // A marker with no note is reported with its reason: conflicting lists, a
                    // number missing from a list that was found, or no list at all.
                    if (note == null)
                    {
                        var reason = input.Keynotes.Conflicting.Contains(marker.Number)
                            ? "Two keynote lists in the drawing give it different notes."
                            : input.Keynotes.Found
                                ? IsoText.KeynoteNotInList(marker.Number)
                                : "No keynote list was found in the drawing (a list under a KEYNOTES or SHEET NOTES heading).";
                        sk.UnreadKeynotes.Add(IsoText.KeynoteNotRead(marker.Number, here, reason));
                        continue;
                    }
                    switch (Keynotes.Meaning(note))
                    {
                        case KeynoteMeaning.Stack:
                            keynoteStacks.Add((new PlanText(spot, note, string.Empty), marker, here, note));
                            continue;
                        case KeynoteMeaning.Continuation:
                            // A continuation or cleanout note with no end breaks out to the no-end
                            // report after the switch.
                            if (end != null) { continuations[end] = note; keynoted.Add(marker); continue; }
                            break;
                        case KeynoteMeaning.Cleanout:
                            if (end != null) { keyedCleanouts.Add(end); keynoted.Add(marker); continue; }
                            break;
                        default:
                            sk.UnreadKeynotes.Add(IsoText.KeynoteNotRead(marker.Number, here, IsoText.KeynoteNotUnderstood(note)));
                            continue;
                    }
                    sk.UnreadKeynotes.Add(IsoText.KeynoteNotRead(marker.Number, here, IsoText.KeynoteNoEnd(note)));
                }
            }

            // A full label within 3 feet of an end becomes its continuation, replacing any keynote
            // continuation set for that end above.
            foreach (var text in input.Texts.Where(t => t.Kind == TextKind.Full))
            {
                // A full label beside an end is that end's continuation.
                var end = graph.Ends
                    .Where(n => (n.At - text.At).Length <= 3.0 * upf)
                    .OrderBy(n => (n.At - text.At).Length)
                    .FirstOrDefault();
                if (end != null)
                    continuations[end] = text.Text;
            }

            (b.continuations, b.keynoteStacks) = (continuations, keynoteStacks);
            // Runs only once continuations and keynoteStacks are on `b`.
            b.ShiftVentGroups();

            var lineOf = new Dictionary<PipeEdge, int>();
            foreach (var edge in graph.Edges)
            {
                // Every pipe gets a record at its unsquared position, collapsed pipes included,
                // with its size where one is known.
                sk.PipeRecords.Add(new IsoPipeRecord(b.OriginalAt(edge.A), b.OriginalAt(edge.B), edge.System,
                    sizes.TryGetValue(edge, out var recordSize) ? recordSize : null, ""));
                // A collapsed pipe gets no line because its fixture riser stands in for it.
                if (collapsed.Contains(edge)) continue;
                lineOf[edge] = sk.Lines.Count;
                var z = sk.Zs(edge.System, riser);
                sk.Lines.Add(new SketchLine(PlanPt.Of(edge.A.At), z, PlanPt.Of(edge.B.At), z, edge.System,
                    IsoLineKind.Pipe, shown.TryGetValue(edge, out var label) ? label : null));
            }
            foreach (var pair in ties)
            {
                // A fixture reached from one point only is not a tie.
                if (pair.Value.Count < 2) continue;
                sk.Ties.Add(pair.Value);
                // Room for a tie is the mark symbol's width plus two text heights, or zero when
                // the fixture has no symbol.
                var room = squareLines.TryGetValue(pair.Key, out var tieSquare)
                    && sk.SquareSymbols[tieSquare] is IsoSymbol tieSymbol
                    ? tieSymbol.Hi.X - tieSymbol.Lo.X + 2.0 * textH
                    : 0.0;
                sk.TieRoom.Add(room);
                // A fixture moved to a drop spot gets up to two locks on the axis legs from its
                // anchor. With lean = sign(dx - dy), a shift of (-1, -3) gives lean 1 and locks
                // only the X leg.
                if (mergedTo.TryGetValue(pair.Key, out var spot) && anchor.TryGetValue(pair.Key, out var home))
                {
                    var shift = spot - home;
                    var lean = Math.Sign(shift.X - shift.Y);
                    if (lean != 0 && Math.Sign(shift.X) == -lean)
                        sk.Locks.Add(new List<Vec> { new Vec(spot.X, home.Y), new Vec(home.X, home.Y) });
                    if (lean != 0 && Math.Sign(shift.Y) == lean)
                        sk.Locks.Add(new List<Vec> { new Vec(home.X, spot.Y), new Vec(home.X, home.Y) });
                }
            }

            // A cleanout is the end of a run exactly as a fixture is; each plan cleanout takes the
            // nearest free end, and one with no end is drawn on the nearest pipe or said to be lost.
            var cleanoutEnds = new HashSet<PipeNode>();
            var usedCleanouts = new HashSet<FixturePoint>();
            var cleanoutsLost = new List<(Vec At, string Name)>();
            // Water sketches count no plan cleanouts.
            sk.PlanCleanoutCount = water ? 0 : input.Cleanouts.Count;
            var coSpots = new List<Vec>();
            var cleanoutAt = new Dictionary<FixturePoint, PipeNode>();
            (b.lineOf, b.cleanoutEnds, b.usedCleanouts, b.coSpots) = (lineOf, cleanoutEnds, usedCleanouts, coSpots);
            // First pass: each plan cleanout is claimed by the nearest free end within a foot.
            // Waste ends go first and only a strictly nearer end takes a claim over, so a waste
            // end keeps a tie.
            foreach (var end in graph.Ends
                .Where(n => !fixtureOf.ContainsKey(n))
                .OrderBy(n => n.System == PipeSystem.Vent ? 1 : 0))
            {
                var cleanout = NearestFixture(input.Cleanouts, end.At, fixtureReach);
                if (cleanout == null) continue;
                if (cleanoutAt.TryGetValue(cleanout, out var taken)
                    && !((end.At - cleanout.At).Length < (taken.At - cleanout.At).Length)) continue;
                cleanoutAt[cleanout] = end;
            }
            foreach (var end in graph.Ends)
            {
                if (fixtureOf.ContainsKey(end)) continue;
                var cleanout = NearestFixture(input.Cleanouts, end.At, fixtureReach);
                // Second pass: an end keeps a cleanout only if it holds that cleanout's claim. An
                // end a cleanout keynote named is also drawn with a cleanout, with no plan point.
                if (cleanout != null && cleanoutAt[cleanout] != end) cleanout = null;
                if (cleanout == null && !keyedCleanouts.Contains(end)) continue;
                cleanoutEnds.Add(end);
                b.AddCleanout(PlanPt.Of(end.At), sk.Zs(end.System, riser), cleanout);
            }
            // Plan cleanouts still not in usedCleanouts are drawn elsewhere; water sketches place
            // none.
            foreach (var cleanout in water ? new List<FixturePoint>() : input.Cleanouts)
            {
                if (usedCleanouts.Contains(cleanout)) continue;
                // First choice: the nearest single-pipe end within 2 feet that no fixture or
                // cleanout holds.
                var near = graph.Nodes
                    .Where(n => n.Edges.Count == 1 && !fixtureOf.ContainsKey(n) && !cleanoutEnds.Contains(n))
                    .Select(n => (Node: n, Distance: (n.At - cleanout.At).Length))
                    .Where(n => n.Distance <= ventReach)
                    .OrderBy(n => n.Distance)
                    .ThenBy(n => n.Node.Edges.Count)
                    .Select(n => n.Node)
                    .FirstOrDefault();
                if (near != null)
                {
                    var z = sk.Zs(near.System, riser);
                    // The cleanout is set on a 1.5-foot stub pointing out along the end's pipe, 18
                    // units at 12 units per foot.
                    var along = near.Edges
                        .OrderByDescending(e => (e.Other(near).At - near.At).Length)
                        .ThenBy(e => (int)e.System)
                        .First();
                    var outward = (near.At - along.Other(near).At).Unit;
                    var tip = near.At + outward * (1.5 * upf);
                    sk.Lines.Add(new SketchLine(PlanPt.Of(near.At), z, PlanPt.Of(tip), z, near.System, IsoLineKind.Pipe, null));
                    b.AddCleanout(PlanPt.Of(tip), z, cleanout);
                    continue;
                }
                // Second choice: the nearest non-vent pipe within 2 feet, with ties going to the
                // lower system value.
                var pipe = graph.Edges
                    .Where(e => e.System != PipeSystem.Vent)
                    .Select(e => (Pipe: e, Distance: AlignGeometry.SegmentDistance(e.A.At, e.B.At, cleanout.At)))
                    .Where(e => e.Distance <= ventReach)
                    .OrderBy(e => e.Distance)
                    .ThenBy(e => (int)e.Pipe.System)
                    .Select(e => e.Pipe)
                    .FirstOrDefault();
                if (pipe != null)
                {
                    var rel = pipe.B.At - pipe.A.At;
                    // The cleanout is projected onto the pipe and clamped to its ends. For a pipe
                    // from (0,0) to (10,0) and a cleanout at (13,2), the raw parameter 1.3 clamps
                    // to 1, which is B.
                    var how = Math.Max(0.0, Math.Min(1.0,
                        (cleanout.At - pipe.A.At).Dot(rel) / Math.Max(rel.Dot(rel), 1e-12)));
                    var onPipe = OnEdge(pipe, how);
                    var z = sk.Zs(pipe.System, riser);
                    // A half-riser stub is drawn up from the pipe, with the cleanout on top.
                    sk.Lines.Add(new SketchLine(onPipe, z, onPipe, z + riser * 0.5, pipe.System, IsoLineKind.Riser, null));
                    b.AddCleanout(onPipe, z + riser * 0.5, cleanout);
                }
                else
                {
                    // A cleanout with neither is reported under the name CleanoutTag finds.
                    cleanoutsLost.Add((cleanout.At, CleanoutTag(cleanout, input.Texts, upf)));
                }
            }

            // Every circle the plan calls a stack, set on the pipe it sits on.
            var noteReach = 3.0 * upf;
            // The join tolerance in drawing units, also handed to `b` as `join`.
            var join = JoinToleranceFt * upf;
            var places = new List<(Vec At, PipeSystem System, PlanPt Near)>();
            // Each circle goes to the nearest pipe of its own system within its radius plus the
            // join tolerance. Among equally near pipes, the last one checked wins.
            foreach (var circle in input.Circles)
            {
                PipeEdge nearest = null;
                var best = circle.Radius + join;
                foreach (var candidate in graph.Edges.Where(e => e.System == circle.System))
                {
                    var distance = AlignGeometry.SegmentDistance(candidate.A.At, candidate.B.At, circle.Center);
                    if (distance > best) continue;
                    nearest = candidate;
                    best = distance;
                }
                if (nearest != null)
                {
                    var rel = nearest.B.At - nearest.A.At;
                    var how = Math.Max(0.0, Math.Min(1.0,
                        (circle.Center - nearest.A.At).Dot(rel) / Math.Max(rel.Dot(rel), 1e-12)));
                    // The stack stands at the foot of the perpendicular from the circle's centre,
                    // clamped to the pipe.
                    places.Add((nearest.A.At + rel * how, circle.System, OnEdge(nearest, how)));
                }
            }

            var stackEnds = new HashSet<PipeNode>();
            var pulledTo = new Dictionary<PipeNode, Vec>();
            // Stack and full labels shorter than 12 characters, plus the keynote stack labels, can
            // name stacks.
            var stackNotes = input.Texts.Where(t =>
                (t.Kind == TextKind.Stack || t.Kind == TextKind.Full) && t.Text.Length < 12)
                .Concat(keynoteStacks.Select(k => k.Label))
                .ToList();
            foreach (var text in stackNotes)
            {
                // A note already near a placed stack names that stack; otherwise it marks the
                // nearest end within 3 feet as a stack end.
                if (places.Any(pl => (pl.At - text.At).Length <= noteReach)) continue;
                var end = graph.Ends
                    .Where(n => (n.At - text.At).Length <= noteReach)
                    .OrderBy(n => (n.At - text.At).Length)
                    .FirstOrDefault();
                if (end != null) stackEnds.Add(end);
            }
            // An end named as a stack becomes a stack; a loose vent end that lies on another vent is
            // pulled onto it.
            foreach (var end in graph.Ends)
            {
                // Fixture and cleanout ends, and ends already near a stack, are not stacks.
                if (fixtureOf.ContainsKey(end) || cleanoutEnds.Contains(end)) continue;
                if (places.Any(pl => (pl.At - end.At).Length <= noteReach)) continue;
                if (stackEnds.Contains(end))
                {
                    places.Add((end.At, end.System, PlanPt.Of(end.At)));
                    continue;
                }
                // From here on, only free vent ends with no continuation are pulled onto another
                // vent.
                if (continuations.ContainsKey(end) || end.System != PipeSystem.Vent) continue;
                var joined = graph.Edges
                    .Where(e => e.System == PipeSystem.Vent)
                    .Select(e =>
                    {
                        // The end lies on a vent pipe when going through it adds no more than the
                        // join tolerance to the pipe's length. For A (0,0), B (10,0) and an end at
                        // (5,1), the excess is 0.198.
                        var dl = (end.At - e.A.At).Length + (end.At - e.B.At).Length;
                        return (Pipe: e, Length: Math.Abs(dl - e.Length));
                    })
                    .Where(e => e.Length <= join)
                    .OrderBy(e => e.Length)
                    .Select(e => e.Pipe)
                    .FirstOrDefault();
                if (joined == null) continue;
                var rel = joined.B.At - joined.A.At;
                var how = Math.Max(0.0, Math.Min(1.0,
                    (end.At - joined.A.At).Dot(rel) / Math.Max(rel.Dot(rel), 1e-12)));
                pulledTo[end] = joined.A.At + rel * how;
                var top = sk.Zs(PipeSystem.Vent, riser);
                // On an axis-aligned vent the plain point is used; otherwise the point comes from
                // OnEdge.
                var there = (Math.Abs(rel.X) < 1e-9 || Math.Abs(rel.Y) < 1e-9)
                    ? PlanPt.Of(joined.A.At + rel * how) : OnEdge(joined, how);
                // A crossover at vent height is drawn only when the end lies off the pipe, and
                // then a riser from the floor up to vent height at that point.
                if ((joined.A.At + rel * how - end.At).Length > 1e-6 * upf)
                    sk.Lines.Add(new SketchLine(PlanPt.Of(end.At), top, there, top, PipeSystem.Vent, IsoLineKind.Riser, null));
                sk.Lines.Add(new SketchLine(there, 0, there, top, PipeSystem.Vent, IsoLineKind.Riser, null));
            }

            foreach (var (spotAt, system, near) in places)
            {
                // The notes within 3 feet of each stack, nearest first, decide its direction and
                // text.
                var notes = stackNotes
                    .Where(t => (t.At - spotAt).Length <= noteReach)
                    .OrderBy(t => (t.At - spotAt).Length)
                    .ToList();
                var z = sk.Zs(system, riser);
                var paired = notes.Where(t => t.Kind == TextKind.Stack).ToList();
                var down = paired.FirstOrDefault(t => IsDown(t.Text));
                var up = paired.FirstOrDefault(t => !IsDown(t.Text));
                // A stack with both a down note and an up note is drawn as two stacks of one riser
                // each.
                if (down != null && up != null)
                {
                    AddStack(sk, spotAt, near, z, riser, system, false, up.Text);
                    AddStack(sk, spotAt, near, z, riser, system, true, down.Text);
                }
                else
                {
                    var first = notes.FirstOrDefault();
                    // With no notes, a waste stack goes down and any other stack goes up. An up
                    // riser on a water sketch takes its length from UpRiserLength.
                    var isDown = first != null ? IsDown(first.Text) : system == PipeSystem.Waste;
                    var length = water && !isDown
                        ? UpRiserLength(spotAt, z, system, graph, sk, riser, textH)
                        : riser;
                    AddStack(sk, spotAt, near, z, length, system, isDown, first?.Text ?? (isDown ? "DN" : "UP"));
                }
                if (water)
                {
                    // Checks only the sketch's last note for a stack to be checked.
                    foreach (var stackNote in sk.Notes.Skip(sk.Notes.Count - 1))
                    {
                        var check = IsoText.StackToCheck(SystemWord(system), stackNote.Text);
                        if (check != null) sk.StacksToCheck.Add(check);
                    }
                }
                sk.StackCount++;
            }
            foreach (var stack in keynoteStacks)
            {
                // A stack keynote counts as read only when a stack stands within 3 feet of its
                // label.
                if (places.Any(pl => (pl.At - stack.Label.At).Length <= noteReach))
                    keynoted.Add(stack.Marker);
                else
                    sk.UnreadKeynotes.Add(IsoText.KeynoteNotRead(stack.Marker.Number, stack.Where, IsoText.KeynoteNoEnd(stack.Note)));
            }
            foreach (var continuation in continuations)
            {
                // A continuation at a stack is said by the stack, so it gets no note of its own.
                if (places.Any(pl => (pl.At - continuation.Key.At).Length <= noteReach)) continue;
                sk.Notes.Add(new SketchNote(PlanPt.Of(continuation.Key.At), sk.Zs(continuation.Key.System, riser),
                    ContinuationText(continuation.Value, continuation.Key.System), IsoTextKind.Continuation, false));
                sk.ContinuationCount++;
            }

            sk.KeynotesRead = keynoted.Count;
            // The anchors of tagged fixtures, with their tags, handed to `b` for the later passes.
            var tagged = anchor
                .Where(p => b.TagOf(p.Key).Length > 0)
                .Select(p => (p.Value, b.TagOf(p.Key))).ToList();
            var stackSpots = places.Select(pl => (pl.At, pl.System == PipeSystem.Waste ? "DN" : "UP")).ToList();
            var addedCos = new List<(int Note, int Check, string Reading, double At, int Key)>();
            (b.noteReach, b.join, b.places, b.stackNotes, b.tagged, b.stackSpots, b.addedCos) =
                (noteReach, join, places, stackNotes, tagged, stackSpots, addedCos);
            // Drainage only; AddCleanout entries recorded in addedCos are numbered next.
            if (!water) b.placeCleanouts();

            // Numbered in where they are drawn rather than where they were met, and numbered on from
            // the cleanouts the sheet already carries, so the note and the check say the same number.
            if (addedCos.Count > 0)
            {
                var number = NextCleanoutNumber(input);
                // Added cleanouts are numbered by drawn position and then key, starting after the
                // sheet's own numbers. The matching note and check are rewritten with the same
                // tag.
                foreach (var item in addedCos.OrderBy(k => k.At).ThenBy(k => k.Key))
                {
                    var tag = IsoText.NumberedCleanoutTag(number++);
                    var noted = sk.Notes[item.Note];
                    sk.Notes[item.Note] = new SketchNote(noted.At, noted.Z, tag, noted.Kind, noted.Down) { Mark = noted.Mark };
                    var was = sk.Checks[item.Check];
                    sk.Checks[item.Check] = (was.Item1, was.Item2, IsoText.CleanoutAdded(item.Reading, tag), was.Item4);
                }
            }

            // Ends within a marker's reach count as accounted for and are never reported as stray.
            var recorded = new HashSet<PipeNode>();
            foreach (var marker in input.Markers)
            {
                foreach (var target in marker.Targets)
                {
                    var end = graph.Ends
                        .Where(n => (n.At - target).Length <= noteReach + marker.Radius)
                        .OrderBy(n => (n.At - target).Length)
                        .FirstOrDefault();
                    if (end != null) recorded.Add(end);
                }
            }
            // Pipe ends with nowhere to go at all (the plan lost where they should have been).
            var strayEnds = new List<PipeNode>();
            // Sorted by Y and then X, so the checks come out in a stable order.
            foreach (var end in graph.Ends.OrderBy(n => n.At.Y).ThenBy(n => n.At.X))
            {
                if (fixtureOf.ContainsKey(end) || cleanoutEnds.Contains(end) || continuations.ContainsKey(end)
                    || pulledTo.ContainsKey(end) || recorded.Contains(end)
                    || places.Any(pl => (pl.At - end.At).Length <= noteReach)) continue;
                strayEnds.Add(end);
            }
            // Two loose vent ends are one vent running out and back, a loop left open.
            var loopEnds = new HashSet<PipeNode>();
            // Each stray vent end is paired with the nearest other stray vent end, with no
            // distance limit, and the pair is reported as an open loop at their midpoint.
            foreach (var end in strayEnds.Where(n => n.System == PipeSystem.Vent))
            {
                var partner = strayEnds
                    .Where(n => n != end && n.System == end.System)
                    .OrderBy(n => (n.At - end.At).Length)
                    .FirstOrDefault();
                if (partner == null) continue;
                loopEnds.Add(end);
                loopEnds.Add(partner);
                sk.Checks.Add((PlanPt.Of(end.At), sk.Zs(end.System, riser),
                    IsoText.LoopOpen(b.NearPlace((end.At + partner.At) * 0.5)), end.At));
            }
            // Any stray end not in a loop is reported as an open end.
            foreach (var end in strayEnds.Where(n => !loopEnds.Contains(n)))
            {
                sk.Checks.Add((PlanPt.Of(end.At), sk.Zs(end.System, riser),
                    IsoText.OpenEnd(SystemWord(end.System), b.EndLabel(end), water), end.At));
            }
            b.loopEnds = loopEnds;
            // Water only; runs after loopEnds is on `b`.
            if (water) b.CheckParts();

            // Drainage with vent pipes only: a fixture is unvented when no vent end is tied to it
            // and no pulled-in vent lies within 2 feet of its anchor.
            if (!water && graph.Edges.Any(e => e.System == PipeSystem.Vent))
            {
                var ventedFixtures = new HashSet<FixturePoint>(fixtureOf
                    .Where(kv => kv.Key.System == PipeSystem.Vent)
                    .Select(kv => kv.Value));
                foreach (var pair in anchor.OrderBy(kv => kv.Value.X).ThenBy(kv => kv.Value.Y))
                {
                    if (ventedFixtures.Contains(pair.Key)
                        || pulledTo.Values.Any(v => (v - pair.Value).Length <= ventReach)) continue;
                    var tag = b.TagOf(pair.Key);
                    var part = FixtureTypes.Resolve(tag, pair.Key.Name, pair.Key.Layer, symbols?.Options.Picks).part;
                    // The fixture is named by its tag, else by its block name, else as having no
                    // block.
                    var label = tag.Length > 0 ? tag
                        : pair.Key.Name.Length > 0 ? "block " + pair.Key.Name : "a fixture with no block";
                    sk.Checks.Add((PlanPt.Of(pair.Value), dip,
                        IsoText.NotVented(label, part.HasValue ? FixtureTypes.Lower(part.Value) : null), pair.Value));
                }
            }
            foreach (var (at, name) in cleanoutsLost)
            {
                sk.Checks.Add((PlanPt.Of(at), 0.0, IsoText.CleanoutNotDrawn(name, b.NearPlace(at)), at));
            }
            // A part read off a pipe's own line, traced back to that pipe.
            foreach (var (number, at, edge, noteIt) in sk.PartsListedAt)
            {
                var was = b.NearPlace(at);
                if (was.Length == 0 && edge != null && sizes.TryGetValue(edge, out var here))
                    was = IsoText.OnPipe(here);
                if (was.Length == 0 && edge != null)
                {
                    var nearest = graph.Edges
                        .Where(k => k != edge && sizes.ContainsKey(k))
                        .OrderBy(k => AlignGeometry.SegmentDistance(k.A.At, k.B.At, at))
                        .ThenBy(k => (int)k.System)
                        .FirstOrDefault();
                    if (nearest != null)
                        was = IsoText.OnPipe(sizes[nearest]).Replace(", on the ", ", near the ");
                }
                if (was.Length > 0 && number < sk.PartsListed.Count) sk.PartsListed[number] = noteIt(was);
            }
            // Counts pipes with a known size after all labels, spreading and keynotes.
            sk.LabeledCount = graph.Edges.Count(sizes.ContainsKey);

            // Every diameter, written once per run rather than once per sketched piece.
            var labeled = new HashSet<PipeEdge>();
            // Each unsized pipe not yet covered grows into a run in both directions. It follows
            // BendNext, or a straight-on unsized continuation through a non-fixture junction that
            // does not lead to a fixture. It stops at a sized or already-covered pipe, with the
            // guard capping each walk at 10000 steps.
            foreach (var first in graph.Edges.Where(b.IsUnsized))
            {
                if (!labeled.Add(first)) continue;
                var run = new List<PipeEdge> { first };
                var stub = new List<PipeNode>();
                foreach (var start in new[] { first.A, first.B })
                {
                    var prev = first;
                    var node = start;
                    for (var guard = 0; guard < 10000; guard++)
                    {
                        var next = b.BendNext(prev, node);
                        if (next == null && node.Edges.Count > 2 && !fixtureOf.ContainsKey(node))
                        {
                            // A straight-on continuation with no size of its own is the same run.
                            var straight = PipeGraph.StraightOn(prev, node);
                            if (straight != null && !sizes.ContainsKey(straight) && !b.LeadsToFixture(straight, node))
                            {
                                next = straight;
                            }
                        }
                        if (next == null || sizes.ContainsKey(next) || !labeled.Add(next)) break;
                        run.Add(next);
                        node = next.Other(node);
                        prev = next;
                    }
                    // The node where each walk stopped becomes one end of the run.
                    stub.Add(node);
                }
                // An arm from a fixture end back to a junction on the run is labelled on its own.
                var runSet = new HashSet<PipeEdge>(run);
                var arms = new List<(PipeNode End, List<PipeEdge> Edges, PipeNode Junction)>();
                foreach (var end in stub.Distinct())
                {
                    // A fixture end with a port is not split off as an arm.
                    if (!fixtureOf.ContainsKey(end) || b.HasPortAt(end)) continue;
                    var armEdges = new List<PipeEdge>();
                    var walk = end;
                    var step = walk.Edges.FirstOrDefault(runSet.Contains);
                    while (step != null && !armEdges.Contains(step))
                    {
                        armEdges.Add(step);
                        walk = step.Other(walk);
                        // The arm walk stops at any node that is not a plain two-pipe joint, or
                        // that is a fixture.
                        if (walk.Edges.Count != 2 || fixtureOf.ContainsKey(walk)) break;
                        var was = step;
                        step = walk.Edges.FirstOrDefault(e => e != was);
                    }
                    // An arm counts only if it ends at a non-fixture junction and is shorter than
                    // the whole run.
                    if (walk.Edges.Count > 2 && !fixtureOf.ContainsKey(walk) && armEdges.Count < run.Count)
                        arms.Add((end, armEdges, walk));
                }
                var rest = run.Where(e => !arms.Any(arm => arm.Edges.Contains(e))).ToList();
                // Without arms, the run is one note. Otherwise the remainder is noted with its arm
                // ends swapped for their junctions, and each arm gets its own note.
                if (arms.Count == 0)
                {
                    b.AddNoSize(run, stub);
                }
                else
                {
                    if (rest.Count > 0)
                        b.AddNoSize(rest, stub.Select(n => arms.Where(arm => arm.End == n)
                            .Select(arm => arm.Junction).FirstOrDefault() ?? n).ToList());
                    foreach (var arm in arms) b.AddNoSize(arm.Edges, new List<PipeNode> { arm.End, arm.Junction });
                }
            }

            // Pieces without a size that read alike are told apart by what is near them.
            foreach (var group in sk.NoSize.GroupBy(x => x.Description).Where(g => g.Count() > 1).ToList())
            {
                foreach (var item in group.ToList())
                {
                    var where = b.NearPlace(item.PlanAt);
                    if (where.Length == 0 || item.Description.EndsWith(where, StringComparison.Ordinal)) continue;
                    var index = sk.NoSize.IndexOf(item);
                    sk.NoSize[index] = new SketchNoSize(item.At, item.Z, item.Description + where, item.TagLine, item.Room, item.PlanAt)
                    {
                        Pieces = item.Pieces, TagLines = item.TagLines
                    };
                }
            }
            return sk;
        }
        #endregion
    }
}
