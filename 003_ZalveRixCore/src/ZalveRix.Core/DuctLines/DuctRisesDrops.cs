using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    // Rise and drop notes drawn beside duct runs — "UP", "DN", "RISE TO …". They are read
    // into vertical moves placed on the run, each with a plain description of where it is.
    public static class DuctRisesDrops
    {
        /// <summary>
        /// Reach constants are in feet and are multiplied by units per foot before use.
        /// </summary>
        public const double NoteReachFt = 4.0;
        public const double SnapReachFt = 3.0;
        public const double ByReachFt = 5.0;
        /// <summary>Reach for a note near the run's middle with no duct end to lead to.</summary>
        public const double MidNoteReachFt = 2.0;
        /// <summary>How far each probe looks for a wall line around a rise.</summary>
        public const double ShaftReachFt = 25.0;
        public const double ShaftNameReachFt = 6.0;

        // A note is handled only when its whole text is this word. A sentence that merely
        // *contains* "UP" or "DN" is somebody else's annotation.
        static readonly Regex NoteText = new Regex(
            "^(?:UP|DN|DOWN|RISE|DROP|(?:UP|DN|DOWN|RISE|DROP)\\s+(?:TO|THRU|THROUGH)\\s+.+)$",
            RegexOptions.CultureInvariant);

        // A label for air moving past a run is not the name of what is *on* it.
        static readonly Regex Airflow = new Regex(
            @"\b(?:CFM|L/S|LPS|FPM)\b|^[0-9\s.,#-]+$|^[A-Z]{1,3}[0-9]{0,2}\s+(?:[0-9]{2,5}|[-–])$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// This pattern has no IgnoreCase, so it is matched against upper-cased text.
        /// </summary>
        static readonly Regex EquipmentTag = new Regex(
            @"^(?:AHU|RTU|MAU|DOAS|ERV|HRV|FCU|FC|EF|RF|SF|TF|FAN|VAV|CAV|FPB|CUH|UH|ACU|CU|HP|CRAH|CRAC)\b",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Case-sensitive; it is only matched against Clean text, which is upper-cased.
        /// </summary>
        static readonly Regex ShaftWord = new Regex(
            @"\b(?:SHAFT|SHFT|CHASE)\b", RegexOptions.CultureInvariant);
        /// <summary>
        /// Substring match in any case, so any layer name containing WALL counts, for example one
        /// ending in WALL.
        /// </summary>
        static readonly Regex WallLayer = new Regex(
            "WALL|CORE|SHAFT|SHFT|CHASE", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        static readonly Regex ShaftLayer = new Regex(
            "SHAFT|SHFT|CHASE", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Null becomes empty. The text is collapsed to single spaces, trimmed, stripped of
        /// trailing periods and upper-cased, so "up." reads as "UP".
        /// </summary>
        static string Clean(string text) => Regex.Replace(text ?? string.Empty, @"\s+", " ")
            .Trim().TrimEnd('.').Trim().ToUpperInvariant();

        /// <summary>Does this whole piece of text speak of a vertical move?</summary>
        public static bool IsNote(string text) => NoteText.IsMatch(Clean(text));

        /// <summary>True for <c>UP…</c> and <c>RISE…</c>, false for <c>DN…</c> and the drops.</summary>
        public static bool NoteRises(string text)
        {
            string word = Clean(text);
            // DOWN and DN start with neither prefix, so they count as drops.
            return word.StartsWith("UP", StringComparison.Ordinal)
                || word.StartsWith("RISE", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads every vertical note off the plan and gives it an owner: the nearest free end
        /// of a sized run within reach, or else a spot along a run it lies beside. An end is
        /// taken by one note only.
        /// </summary>
        public static List<DuctRiseDrop> Find(DuctInput input, DuctPlan plan)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            double upf = Upf(input);
            // An outlet within 0.3 ft of an open node makes that node a branch end.
            double tol = 0.3 * upf;
            List<DuctBlock> outlets = input.Blocks.Where(b => DuctOutlets.Kind(b, upf) == DuctBlockKind.Outlet).ToList();
            // An open node with a schedule outlet sitting on it is a branch *end*, not a run end.
            List<DuctNode> freeEnds = plan.Graph.Nodes
                .Where(n => n.Edges.Count == 1 && plan.Sizes.ContainsKey(n.Edges[0])
                    && !outlets.Any(b => b.Contains(n.At, tol)))
                .OrderBy(n => n.Id).ToList();

            HashSet<DuctNode> taken = new HashSet<DuctNode>();
            List<DuctRiseDrop> found = new List<DuctRiseDrop>();
            DuctSizeForm form = Form(input);
            // Notes take ends greedily in text order. A later note nearer to an already taken end
            // falls back to the next free end, or to a spot along a run.
            for (int i = 0; i < input.Texts.Count; i++)
            {
                DuctPlanText t = input.Texts[i];
                if (!IsNote(t.Text)) continue;
                var near = freeEnds.Where(n => !taken.Contains(n))
                    .Select(n => (Node: n, Distance: TextDistance(t, n.At, upf)))
                    .Where(x => x.Distance <= NoteReachFt * upf)
                    .OrderBy(x => x.Distance).ThenBy(x => x.Node.Id).ToList();
                // Whitespace is collapsed but case is kept. Unplaced builds the same string and
                // compares it ordinally against DuctRiseDrop.Note.
                string words = Regex.Replace(t.Text, @"\s+", " ").Trim();
                if (near.Count == 0)
                {
                    // A note with no run end near it can still belong to the run it lies
                    // beside — the rise happens somewhere along that run, not at its end.
                    var middle = MidRun(input, plan, t, upf);
                    if (middle != null)
                        found.Add(new DuctRiseDrop(middle.Value.At, NoteRises(t.Text), false,
                            Describe(input, plan, middle.Value.Edge, middle.Value.At, false, form),
                            words, middle.Value.Guess, i));
                    continue;
                }
                DuctNode spot = near[0].Node;
                taken.Add(spot);
                found.Add(new DuctRiseDrop(spot.At, NoteRises(t.Text), true,
                    Describe(input, plan, spot.Edges[0], spot.At, true, form), words,
                    near.Count > 1, i));
            }
            return found;
        }

        /// <summary>
        /// A note that has no duct end to point at can still own a spot along the nearest run.
        /// The point is the foot of the note on the run, kept half a width inside its ends.
        /// Null where no run is within reach or the spot lies near a free end of a sized run.
        /// </summary>
        static (DuctEdge Edge, Vec At, bool Guess)? MidRun(DuctInput input, DuctPlan plan, DuctPlanText t, double upf)
        {
            double reach = MidNoteReachFt * upf;
            // Measure from the *box* of the note, not its anchor.
            var runs = plan.Graph.Edges.Where(e => plan.Sizes.ContainsKey(e) && !e.KeptSingle)
                .Select(e => (Edge: e, Distance: BoxToSegment(t, e.A.At, e.B.At, upf)))
                .Where(x => x.Distance <= reach)
                .OrderBy(x => x.Distance).ThenBy(x => x.Edge.Id).ToList();
            if (runs.Count == 0) return null;
            var edge = runs[0].Edge;
            var along = (edge.B.At - edge.A.At).Unit;
            var size = plan.Sizes[edge];
            // Keep the foot half a duct width inside either end.
            double width = size.WidthUnits(upf);
            // The pad is capped at half the edge length, so on an edge shorter than the duct width
            // the foot sits at the midpoint.
            double pad = Math.Min(width / 2.0 + 1e-6, edge.Length / 2.0);
            double t0 = Math.Max(pad, Math.Min(edge.Length - pad, (t.At - edge.A.At).Dot(along)));
            var at = edge.A.At + along * t0;
            // A spot this close to a free end of a sized run is left to that end.
            double nearEnd = Math.Max(2.0 * width, 2.0 * upf);
            bool ledTo = plan.Graph.Nodes.Any(n => n.Edges.Count == 1 && plan.Sizes.ContainsKey(n.Edges[0])
                && (n.At - at).Length <= nearEnd);
            if (ledTo) return null;
            // A second run nearly as close that does not meet the first makes the reading a guess.
            bool doubled = runs.Count > 1 && runs[1].Distance <= runs[0].Distance + 1.0 * upf
                && !Touch(runs[0].Edge, runs[1].Edge);
            return (edge, at, doubled);
        }

        /// <summary>Do two runs share a node?</summary>
        static bool Touch(DuctEdge a, DuctEdge b) =>
            ReferenceEquals(a.A, b.A) || ReferenceEquals(a.A, b.B)
            || ReferenceEquals(a.B, b.A) || ReferenceEquals(a.B, b.B);

        /// <summary>
        /// Approximate: the box distance is taken at 41 evenly spaced points plus the point nearest
        /// the anchor. A zero-length segment gets only the samples.
        /// </summary>
        static double BoxToSegment(DuctPlanText t, Vec a, Vec b, double upf)
        {
            // Sampled along the segment at 41 points.
            double best = double.MaxValue;
            for (int i = 0; i <= 40; i++)
                best = Math.Min(best, TextDistance(t, a + (b - a) * (i / 40.0), upf));
            // Also the segment's closest approach to the note's anchor, which can fall
            // between the samples.
            var s = b - a;
            double l = s.Dot(s);
            if (l > 1e-12)
                best = Math.Min(best, TextDistance(t,
                    a + s * Math.Max(0, Math.Min(1, (t.At - a).Dot(s) / l)), upf));
            return best;
        }

        /// <summary>
        /// The vertical notes among <paramref name="input"/>'s texts that stand within reach of
        /// a sized run but were not placed: no rise in <paramref name="placed"/> carries the
        /// same words close to them.
        /// </summary>
        public static List<DuctPlanText> Unplaced(DuctInput input, DuctPlan plan,
            IEnumerable<DuctRiseDrop> placed)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            double upf = Upf(input);
            // Only rises read from a note carry its words.
            var drawn = (placed ?? Enumerable.Empty<DuctRiseDrop>()).Where(r => r.Note != null).ToList();
            var unplaced = new List<DuctPlanText>();
            foreach (var t in input.Texts.Where(x => IsNote(x.Text)))
            {
                string words = Regex.Replace(t.Text, @"\s+", " ").Trim();
                if (drawn.Any(r => string.Equals(r.Note, words, StringComparison.Ordinal)
                    && TextDistance(t, r.At, upf) <= NoteReachFt * upf + 1e-6)) continue;
                // Notes that are not near any sized run are not reported.
                if (!plan.Graph.Edges.Any(e => plan.Sizes.ContainsKey(e)
                        && BoxToSegment(t, e.A.At, e.B.At, upf) <= NoteReachFt * upf)) continue;
                unplaced.Add(t);
            }
            return unplaced;
        }

        /// <summary>
        /// A rise or drop placed by a click on the nearest sized run within reach: at its free
        /// end when the click is close to one, otherwise on the run itself.
        /// </summary>
        public static DuctRiseDrop Snap(DuctInput input, DuctPlan plan, Vec click, bool rise)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            double upf = Upf(input);
            DuctEdge edge = null;
            double best = SnapReachFt * upf;
            foreach (var e in plan.Graph.Edges.Where(plan.Sizes.ContainsKey).OrderBy(e => e.Id))
            {
                double d = AlignGeometry.SegmentDistance(e.A.At, e.B.At, click);
                // A new edge must be closer by more than 1e-9, so on a tie the lower Id, visited
                // first, keeps the spot.
                if (d < best - 1e-9) { edge = e; best = d; }
            }
            if (edge == null) return null;
            var along = (edge.B.At - edge.A.At).Unit;
            double t = Math.Max(0, Math.Min(edge.Length, (click - edge.A.At).Dot(along)));
            var at = edge.A.At + along * t;
            double width = plan.Sizes[edge].WidthUnits(upf);
            double reach = Math.Max(2.0 * width, 2.0 * upf);
            // The nearer free end is tried first; a node with more edges is never snapped to.
            foreach (var node in new[] { edge.A, edge.B }.Where(n => n.Edges.Count == 1)
                .OrderBy(n => (n.At - at).Length))
            {
                if ((node.At - at).Length <= reach)
                    return new DuctRiseDrop(node.At, rise, true,
                        Describe(input, plan, edge, node.At, true, Form(input)), null, false, -1);
            }
            // Away from a free end the spot stays half a width inside the run.
            double pad = Math.Min(width / 2.0 + 1e-6, edge.Length / 2.0);
            t = Math.Max(pad, Math.Min(edge.Length - pad, t));
            at = edge.A.At + along * t;
            return new DuctRiseDrop(at, rise, false, Describe(input, plan, edge, at, false, Form(input)), null, false, -1);
        }

        /// <summary>
        /// Builds a phrase of size, role and place. An unsized edge gets no size text and the role
        /// "duct".
        /// </summary>
        public static string Describe(DuctInput input, DuctPlan plan, DuctEdge edge, Vec at, bool atEnd,
            DuctSizeForm form = null)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (edge == null) throw new ArgumentNullException(nameof(edge));
            double upf = Upf(input);
            if (form == null) form = Form(input);
            plan.Sizes.TryGetValue(edge, out var size);
            string role = Role(plan, edge, upf);
            string subject = (size == null ? string.Empty : form.Write(size) + " ") + role;
            if (atEnd)
            {
                // The far end of the edge, so the compass word says which way this end points.
                var other = (edge.A.At - at).Length <= (edge.B.At - at).Length ? edge.B.At : edge.A.At;
                string by = By(input, at, upf, other);
                return subject + ", its " + Compass(at - other) + " end" + (by == null ? string.Empty : " by " + by);
            }
            // A branch is measured from the main it leaves, so its walks stop at a tee; other
            // runs walk on through tees.
            bool branchy = role == "branch";
            var a = Walk(plan, edge, edge.A, (at - edge.A.At).Length, !branchy);
            var b = Walk(plan, edge, edge.B, (at - edge.B.At).Length, !branchy);
            if (branchy)
            {
                // For a branch, the distance is measured to the nearest tee reached.
                var m = new[] { a, b }.Where(x => x.End.Edges.Count >= 3).OrderBy(x => x.Length).ToList();
                if (m.Count > 0) return subject + ", " + Feet(m[0].Length / upf) + " from the main";
            }
            // Otherwise it is measured to the nearest open end, and if neither walk ends at one
            // the text is "part way along".
            var nearest = new[] { a, b }.Where(x => x.End.Edges.Count == 1).OrderBy(x => x.Length).ToList();
            if (nearest.Count > 0) return subject + ", " + Feet(nearest[0].Length / upf) + " from its end";
            return subject + ", part way along";
        }

        /// <summary>
        /// A single word is used within about 22.6° of an axis (the ratio 2.4). For example, (5,1)
        /// gives "east" and (1,1) gives "north-east". A zero vector gives "north-east".
        /// </summary>
        public static string Compass(Vec v)
        {
            // `y` grows *upward* in a plan, so positive Y is north.
            string ns = v.Y >= 0 ? "north" : "south";
            string ew = v.X >= 0 ? "east" : "west";
            if (Math.Abs(v.X) > 2.4 * Math.Abs(v.Y)) return ew;
            if (Math.Abs(v.Y) > 2.4 * Math.Abs(v.X)) return ns;
            return ns + "-" + ew;
        }

        /// <summary>
        /// Rounds to whole feet with a minimum of 1. Math.Round rounds halves to even, so 2.5 gives
        /// "2 ft".
        /// </summary>
        public static string Feet(double ft) =>
            Math.Max(1.0, Math.Round(ft)).ToString(CultureInfo.InvariantCulture) + " ft";

        /// <summary>
        /// A missing or non-positive scale falls back to 12 units per foot.
        /// </summary>
        static double Upf(DuctInput input) =>
            input.UnitsPerFoot > 0.0 ? input.UnitsPerFoot : 12.0;

        /// <summary>
        /// The size notation the sheet's own texts use, written in inches.
        /// </summary>
        static DuctSizeForm Form(DuctInput input) =>
            DuctSizeForm.From(input.Texts.Select(t => t.Text)).WithInches();

        /// <summary>
        /// Returns "duct" when the edge is unsized or its sized component has no junction of three
        /// or more. Otherwise it returns "main" when the straight run through the edge reaches the
        /// component's widest width, and "branch" when it does not.
        /// </summary>
        static string Role(DuctPlan plan, DuctEdge edge, double upf)
        {
            if (!plan.Sizes.TryGetValue(edge, out var size)) return "duct";
            // Walk the whole sized component, bounded, for its widest size and whether it branches.
            var seen = new HashSet<DuctEdge> { edge };
            var queue = new Queue<DuctEdge>();
            queue.Enqueue(edge);
            double widest = 0;
            bool branches = false;
            // The component walk stops after 5000 edges, so widest and branches may reflect only
            // part of a very large component.
            while (queue.Count > 0 && seen.Count < 5000)
            {
                var e = queue.Dequeue();
                if (plan.Sizes.TryGetValue(e, out var s)) widest = Math.Max(widest, s.WidthUnits(upf));
                foreach (var node in new[] { e.A, e.B })
                {
                    var around = node.Edges.Where(plan.Sizes.ContainsKey).ToList();
                    if (around.Count >= 3) branches = true;   // a junction of three or more is a tee
                    foreach (var n in around)
                        if (seen.Add(n)) queue.Enqueue(n);
                }
            }
            if (!branches) return "duct";
            // Walk the run the named edge sits on, out as far as its through-lines continue.
            var spine = new HashSet<DuctEdge> { edge };
            foreach (var start in new[] { edge.A, edge.B })
            {
                var prev = edge;
                var node = start;
                for (int guard = 0; guard < 500; guard++)
                {
                    var around = node.Edges.Where(plan.Sizes.ContainsKey).ToList();
                    DuctEdge next = null;
                    if (around.Count == 2) next = ReferenceEquals(around[0], prev) ? around[1] : around[0];
                    else if (around.Count >= 3) next = DuctGraph.StraightOn(prev, node);
                    // spine.Add returning false stops the walk when it comes back round a loop.
                    if (next == null || !plan.Sizes.ContainsKey(next) || !spine.Add(next)) break;
                    prev = next;
                    node = next.Other(node);
                }
            }
            // The run is the main if any part of it is as wide as the widest in its component.
            return spine.Any(e => plan.Sizes[e].WidthUnits(upf) >= widest - 1e-6) ? "main" : "branch";
        }

        /// <summary>
        /// Returns the start length plus every edge walked, and the node where the walk stopped.
        /// Nothing detects a cycle; the 500-step guard bounds it.
        /// </summary>
        static (double Length, DuctNode End) Walk(DuctPlan plan, DuctEdge edge, DuctNode node, double start, bool throughTees)
        {
            double len = start;
            var prev = edge;
            var cur = node;
            for (int guard = 0; guard < 500; guard++)
            {
                var around = cur.Edges.Where(plan.Sizes.ContainsKey).ToList();
                DuctEdge next = null;
                if (around.Count == 2) next = ReferenceEquals(around[0], prev) ? around[1] : around[0];
                // Through a tee only when asked to, along its straight-on exit.
                else if (around.Count >= 3 && throughTees) next = DuctGraph.StraightOn(prev, cur);
                // A null next covers a dead end, and a tee when throughTees is false.
                if (next == null || !plan.Sizes.ContainsKey(next)) break;
                len += next.Length;
                prev = next;
                cur = next.Other(cur);
            }
            return (len, cur);
        }

        /// <summary>
        /// Candidates must contain a letter, be at most 40 characters, and not be a size, a
        /// vertical note or an airflow label. They must also be nearer this end than the far end.
        /// Returns null when no candidate is found.
        /// </summary>
        static string By(DuctInput input, Vec at, double upf, Vec other)
        {
            double reach = ByReachFt * upf;
            var nearby = new List<(int Rank, double Distance, string Text)>();
            foreach (var x in input.Texts)
            {
                string text = Regex.Replace(x.Text, @"\s+", " ").Trim();
                if (text.Length == 0 || text.Length > 40 || !text.Any(char.IsLetter)) continue;
                if (DuctSize.Parse(text) != null || IsNote(text) || Airflow.IsMatch(text)) continue;
                double d = TextDistance(x, at, upf);
                if (d >= reach || d >= TextDistance(x, other, upf)) continue;
                // An equipment tag ranks first, plain text next, and other tags last.
                int rank = !DuctOutlets.LooksLikeTag(text) ? 1
                    : EquipmentTag.IsMatch(text.ToUpperInvariant()) ? 0 : 2;
                nearby.Add((rank, d, text));
            }
            foreach (var block in input.Blocks.Where(b =>
                DuctOutlets.Kind(b, upf) == DuctBlockKind.Equipment && b.Name.Length > 0))
            {
                double d = block.Distance(at);
                if (d >= reach || d >= block.Distance(other)) continue;
                var tag = DuctOutlets.Tag(input, block);
                // Equipment blocks rank with equipment tags and use their tag text, or the block
                // name when the tag is empty.
                nearby.Add((0, d, tag.Length > 0 ? tag : block.Name));
            }
            return nearby.OrderBy(f => f.Rank).ThenBy(f => f.Distance).Select(f => f.Text).FirstOrDefault();
        }

        /// <summary>True for a layer name that reads as a wall, core or shaft.</summary>
        public static bool IsWallLayer(string layer) => WallLayer.IsMatch(layer ?? string.Empty);

        /// <summary>
        /// Does the rise at this spot stand in a shaft? Yes when its note, or a nearby text with
        /// no wall between, names a shaft, or when the nearest wall line met in each of four
        /// directions around <paramref name="dir"/> lies on a shaft layer.
        /// </summary>
        public static bool IntoShaft(DuctInput input, DuctRiseDrop rd, Vec at, Vec dir)
        {
            // Every one of the four probes must meet a shaft layer as its nearest wall. Any probe
            // that misses, or that meets a plain wall first, gives false.
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (rd == null) throw new ArgumentNullException(nameof(rd));
            double upf = Upf(input);
            if (rd.Note != null && ShaftWord.IsMatch(Clean(rd.Note))) return true;
            // Measured *to the text's box*, never to its insertion point.
            if (input.Texts.Any(t => ShaftWord.IsMatch(Clean(t.Text)) && !IsNote(t.Text)
                && TextDistance(t, at, upf) <= ShaftNameReachFt * upf && !WallBetween(input, at, t.At)))
                return true;
            // A zero direction falls back to the x axis.
            var along = dir.Length > 1e-9 ? dir.Unit : new Vec(1, 0);
            double probe = ShaftReachFt * upf;
            foreach (var probeDir in new[] { along, along * -1, along.Perp, along.Perp * -1 })
            {
                (double Distance, string Layer)? hit = null;
                foreach (var o in input.OtherLines)
                {
                    if (!WallLayer.IsMatch(o.Layer)) continue;
                    var a = o.A;
                    var s = o.B - o.A;
                    double den = probeDir.Cross(s);
                    if (Math.Abs(den) < 1e-12) continue;
                    // Ray against segment: t is the distance along the unit probe, and u is the
                    // fraction along the wall line, kept within 0..1.
                    double t = (a - at).Cross(s) / den;
                    double u = (a - at).Cross(probeDir) / den;
                    if (t <= 1e-6 || t > probe || u < -1e-9 || u > 1 + 1e-9) continue;
                    if (!hit.HasValue || t < hit.Value.Distance) hit = (t, o.Layer);
                }
                bool shafty = hit.HasValue && ShaftLayer.IsMatch(hit.Value.Layer);
                if (!shafty) return false;
            }
            return true;
        }

        /// <summary>
        /// Where the path from <paramref name="at"/> along <paramref name="dir"/> first crosses a
        /// wall line within reach; failing that, the nearest wall end ahead of it and close beside
        /// the path; null for open space.
        /// </summary>
        public static Vec? WallCrossing(DuctInput input, Vec at, Vec dir, double reach)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            // A zero direction has no path to follow.
            if (dir.Length < 1e-9) return null;
            var along = dir.Unit;
            double? hit = null;
            foreach (var o in input.OtherLines)
            {
                if (!WallLayer.IsMatch(o.Layer)) continue;
                var s = o.B - o.A;
                double den = along.Cross(s);
                if (Math.Abs(den) < 1e-12) continue;
                double f = (o.A - at).Cross(s) / den;
                double u = (o.A - at).Cross(along) / den;
                if (f <= 1e-6 || f > reach) continue;
                if (u < -1e-9 || u > 1 + 1e-9) continue;
                if (!hit.HasValue || f < hit.Value) hit = f;
            }
            if (!hit.HasValue)
            {
                // A wall running with the path never crosses it; its nearest end ahead stands in.
                foreach (var o in input.OtherLines)
                {
                    if (!WallLayer.IsMatch(o.Layer)) continue;
                    foreach (var c in new[] { o.A, o.B })
                    {
                        double f = (c - at).Dot(along);
                        if (f <= 1e-6 || f > reach) continue;
                        // Wall ends more than half the reach to the side of the path are ignored.
                        if (Math.Abs((c - at).Cross(along)) > reach * 0.5) continue;
                        if (!hit.HasValue || f < hit.Value) hit = f;
                    }
                }
            }
            if (!hit.HasValue) return null;
            return at + along * hit.Value;
        }

        static bool WallBetween(DuctInput input, Vec p, Vec q)
        {
            var s = q - p;
            foreach (var o in input.OtherLines)
            {
                if (!WallLayer.IsMatch(o.Layer)) continue;
                var a = o.B - o.A;
                double den = s.Cross(a);
                if (Math.Abs(den) < 1e-12) continue;
                double t = (o.A - p).Cross(a) / den;
                double u = (o.A - p).Cross(s) / den;
                // The strict bounds on t exclude lines passing through p or q themselves.
                if (t > 1e-9 && t < 1.0 - 1e-9 && u >= -1e-9 && u <= 1 + 1e-9) return true;
            }
            return false;
        }

        /// <summary>Distance from a note's box to a point.</summary>
        public static double NoteDistance(DuctInput input, DuctPlanText t, Vec p)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (t == null) throw new ArgumentNullException(nameof(t));
            return TextDistance(t, p, Upf(input));
        }

        /// <summary>
        /// The text box is centred on t.At and turned by t.Angle in radians; any point inside it is
        /// at distance 0. A missing height defaults to 0.375 ft, and a missing width is estimated
        /// from the text.
        /// </summary>
        static double TextDistance(DuctPlanText t, Vec p, double upf)
        {
            double h = t.Height > 0 ? t.Height : 0.375 * upf;
            double w = t.Width > 0 ? t.Width : DuctLabels.Length(t.Text, h);
            // A NaN angle is treated as 0.
            double angle = double.IsNaN(t.Angle) ? 0.0 : t.Angle;
            var along = new Vec(Math.Cos(angle), Math.Sin(angle));
            var across = along.Perp;
            var rel = p - t.At;
            double dx = Math.Max(0, Math.Abs(rel.Dot(along)) - w / 2.0);
            double dy = Math.Max(0, Math.Abs(rel.Dot(across)) - h / 2.0);
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
