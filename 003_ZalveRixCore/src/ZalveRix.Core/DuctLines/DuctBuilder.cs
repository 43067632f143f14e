/*
 * Reads loose duct lines and their size labels into a plan, then draws the sized ducts as double
 * lines. Analyze builds a DuctGraph and gives each label's size to a nearby edge. It spreads those
 * sizes along the runs with Carry, then gathers the unsized edges into numbered runs. A run with a
 * typed size answer is sized from it; the rest are skipped. Finally it records where two drawn
 * ducts cross away from their ends. Draw refuses while any crossing lacks an answer; otherwise a
 * Drawer turns the plan into Geom pieces and works through fixed build stages that share the
 * Drawer's dictionaries, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    /// <summary>Reads the single duct lines and their size labels into a plan, then draws the
    /// sized ducts double-line from it.</summary>
    public static partial class DuctBuilder
    {
        /// <summary>
        /// Given in feet and multiplied by units-per-foot wherever it is used. It sets the endpoint
        /// join distance for the graph, the distance from a segment end within which a crossing is
        /// ignored, and the radius used to find the node nearest an overshoot; at 12 units per foot
        /// it is 3.6 units.
        /// </summary>
        public const double JoinToleranceFt = 0.3;        // feet
        // A label this close to the line is still about that line.
        public const double LabelReachFt = 3.0;           // feet
        /// <summary>
        /// Scaled to drawing units and passed to DuctGraph.Build together with the join tolerance.
        /// </summary>
        public const double OvershootFt = 1.0;            // feet
        public const double ShortestFlexFt = 2.0;         // feet
        public const double MinStraightIn = 3;            // inches
        private const double StraightDegrees = 5;         // degrees
        public const double VaneGapPrintedIn = 0.08;
        public const double VaneRadiusShare = 0.11;
        public const double VaneMinRadiusPrintedIn = 0.05;

        /// <summary>Joins the lines into a duct graph, gives each run the size written beside it,
        /// lists the runs no label reaches and finds where sized ducts cross.</summary>
        public static DuctPlan Analyze(DuctInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            // A zero or negative UnitsPerFoot falls back to 12, so drawing units are treated as
            // inches; the Drawer constructor repeats this fallback and the two must agree.
            var upf = input.UnitsPerFoot > 0 ? input.UnitsPerFoot : 12;
            var graph = DuctGraph.Build(input.Segments, JoinToleranceFt * upf, OvershootFt * upf);
            var plan = new DuctPlan(graph);

            // ---------------------------------------------- 1 size the runs. -
            // Each label claims the nearest duct in reach; a label turned along a duct
            // prefers a duct running its way.
            var claims = new Dictionary<DuctEdge, (DuctSize size, double dist)>();
            for (int i = 0; i < input.Texts.Count; i++)
            {
                var text = input.Texts[i];
                var size = DuctSize.Parse(text.Text);
                // Text that does not parse as a size claims nothing and never appears in
                // LabelEdges.
                if (size == null) continue;
                DuctEdge nearest = null;
                DuctEdge aligned = null;
                // Only edges within reach can qualify (36 units at 12 per foot); because the test
                // is <=, a later edge at exactly the same distance replaces an earlier one.
                var best = LabelReachFt * upf;
                var bestAligned = best;
                var hasAngle = !double.IsNaN(text.Angle);
                // Angle is used in radians through Math.Cos and Math.Sin; NaN means the label has
                // no direction, and the zero vector is then never read.
                var along = hasAngle ? new Vec(Math.Cos(text.Angle), Math.Sin(text.Angle)) : new Vec(0, 0);
                foreach (var e in graph.Edges)
                {
                    var d = AlignGeometry.SegmentDistance(e.A.At, e.B.At, text.At);
                    if (d <= best)
                    {
                        nearest = e;
                        best = d;
                    }
                    if (hasAngle && d <= bestAligned)
                    {
                        var dir = (e.B.At - e.A.At).Unit;
                        // within 15 degrees, in radians
                        if (Math.Abs(dir.Dot(along)) >= Math.Cos(0.2617993877991494))
                        {
                            aligned = e;
                            bestAligned = d;
                        }
                    }
                }
                // The aligned search keeps its own best distance, so an aligned edge wins even
                // over a closer unaligned one. For example, a label 1 ft from a crossing duct and
                // 2 ft from a parallel duct goes to the parallel duct.
                if (aligned != null)
                {
                    nearest = aligned;
                    best = bestAligned;
                }
                if (nearest == null) continue;
                // Every parsed label within reach is recorded against its edge, even when another
                // label's closer claim supplies that edge's size.
                plan.LabelEdges[i] = nearest;
                if (!claims.TryGetValue(nearest, out var had) || best < had.dist)
                    claims[nearest] = (size, best);
            }
            // Sizes are inserted in edge Id order, so the dictionary's order does not depend on
            // label order.
            foreach (var claim in claims.OrderBy(c => c.Key.Id))
                plan.Sizes[claim.Key] = claim.Value.size;
            // The size form is inferred only from labels that reached an edge; the bounds check
            // keeps indexes inside Texts.
            plan.Form = DuctSizeForm.From(plan.LabelEdges.Keys.Where(k => k >= 0 && k < input.Texts.Count)
                .Select(k => input.Texts[k].Text)).WithInches();
            // Only labelled edges seed the carry, in Id order; typed sizes are applied later and
            // are not carried.
            Carry(plan.Sizes, plan.Sizes.Keys.OrderBy(e => e.Id).ToList());

            // ------------------------------------------ 2 the unsized runs. -
            var visited = new HashSet<DuctEdge>();
            foreach (var start in graph.Edges.OrderBy(x => x.Id))
            {
                if (plan.Sizes.ContainsKey(start) || !visited.Add(start)) continue;
                var run = new List<DuctEdge> { start };
                var queue = new Queue<DuctEdge>();
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var e = queue.Dequeue();
                    foreach (var node in new[] { e.A, e.B })
                    {
                        DuctEdge next;
                        // The walk passes through plain two-edge joints, continues only onto the
                        // straight-on edge at a junction (none if StraightOn returns null), and
                        // stops at dead ends and sized edges.
                        if (node.Edges.Count == 2)
                            next = ReferenceEquals(node.Edges[0], e) ? node.Edges[1] : node.Edges[0];
                        else if (node.Edges.Count >= 3)
                            next = DuctGraph.StraightOn(e, node);
                        else
                            next = null;
                        if (next != null && !plan.Sizes.ContainsKey(next) && visited.Add(next))
                        {
                            run.Add(next);
                            queue.Enqueue(next);
                        }
                    }
                }
                // Mid is the midpoint of the run's longest edge, not of the whole run.
                var length = run.Sum(r => r.Length);
                var longest = run.OrderByDescending(r => r.Length).First();
                // Looks at every edge touching any node of the run and picks the widest sized one,
                // so a run meeting both a 12 in and a 20 in duct is named as a branch off the 20
                // in duct.
                var sized = run.SelectMany(r => new[] { r.A, r.B }).SelectMany(n => n.Edges)
                    .Where(plan.Sizes.ContainsKey).OrderByDescending(m => plan.Sizes[m].Width)
                    .FirstOrDefault();
                var description = sized != null
                    ? "Branch off the " + plan.Form.Write(plan.Sizes[sized]) + " duct"
                    : "Duct run on layer " + DuctText.LayerWord(start.Layer);
                // Index is the list position at the time of adding; TypedSizes answers are looked
                // up by this index, so it depends on the edge Id order of the run starts.
                plan.UnsizedRuns.Add(new DuctRun(plan.UnsizedRuns.Count, run, description, length,
                    (longest.A.At + longest.B.At) * 0.5));
            }
            // NumberedRuns returns names by position; only runs whose name changed are rebuilt,
            // keeping their index, edges, length and mid-point.
            var names = DuctText.NumberedRuns(plan.UnsizedRuns.Select(r => r.Description).ToList());
            for (int k = 0; k < plan.UnsizedRuns.Count; k++)
            {
                var run = plan.UnsizedRuns[k];
                if (names[k] != run.Description)
                    plan.UnsizedRuns[k] = new DuctRun(run.Index, run.Edges.ToList(), names[k], run.Length, run.Mid);
            }
            foreach (var run in plan.UnsizedRuns)
            {
                // A typed answer sizes every edge of the run; a run without one, or with a null
                // one, goes to Skipped and stays unsized.
                if (input.TypedSizes.TryGetValue(run.Index, out var typed) && typed != null)
                {
                    foreach (var e in run.Edges)
                        plan.Sizes[e] = typed;
                    continue;
                }
                plan.Skipped.Add(run);
            }

            // ---------------------------------------------- 3 crossings. -
            var drawn = graph.Edges.Where(e => plan.Sizes.ContainsKey(e) && !e.KeptSingle)
                .OrderBy(e => e.Id).ToList();
            var tol = JoinToleranceFt * upf;
            for (int i = 0; i < drawn.Count; i++)
            {
                for (int j = i + 1; j < drawn.Count; j++)
                {
                    var p = drawn[i];
                    var q = drawn[j];
                    // Two edges sharing a node already meet at that node, so they are not tested.
                    if (ReferenceEquals(p.A, q.A) || ReferenceEquals(p.A, q.B)
                        || ReferenceEquals(p.B, q.A) || ReferenceEquals(p.B, q.B)) continue;
                    var hit = Cross(p.A.At, p.B.At, q.A.At, q.B.At);
                    if (!hit.HasValue) continue;
                    var (tp, tq) = hit.Value;
                    // A crossing this close to an end is a joint, not a crossing.
                    if (tp * p.Length <= tol || (1 - tp) * p.Length <= tol
                        || tq * q.Length <= tol || (1 - tq) * q.Length <= tol) continue;
                    // The crossing point is placed along p by p's share; Key rounds it to two
                    // decimals to make the name the Drawer uses to look up the answer.
                    var at = p.A.At + (p.B.At - p.A.At) * tp;
                    plan.Crossings.Add(new DuctCrossing(Key(at), at, p, q, plan.Sizes[p], plan.Sizes[q], plan.Form));
                }
            }
            return plan;
        }

        /// <summary>A point written to two decimals, used to name a crossing.</summary>
        public static string Key(Vec at) =>
            at.X.ToString("0.00", CultureInfo.InvariantCulture) + ","
            + at.Y.ToString("0.00", CultureInfo.InvariantCulture);

        // ---------------------------------------------------------------- size carries.
        /// <summary>Carry the written sizes along the runs named only on some of their lines.</summary>
        static void Carry(Dictionary<DuctEdge, DuctSize> sizes, List<DuctEdge> seeds)
        {
            // First along lines drawn from the same source, straight through any junction.
            var queue = new Queue<(DuctEdge e, DuctNode via)>();
            // Each item is an edge whose size is known and the end node to look beyond; both ends
            // of each seed are queued.
            foreach (var s in seeds)
            {
                queue.Enqueue((s, s.A));
                queue.Enqueue((s, s.B));
            }
            while (queue.Count > 0)
            {
                var (edge, node) = queue.Dequeue();
                // This first pass spreads only between edges that share at least one source; an
                // edge with no sources spreads nothing here.
                if (edge.Sources.Count == 0) continue;
                foreach (var far in node.Edges)
                {
                    if (ReferenceEquals(far, edge)) continue;
                    if (sizes.ContainsKey(far)) continue;
                    if (!far.Sources.Overlaps(edge.Sources)) continue;
                    // At a junction of three or more edges, only the straight-on edge can take the
                    // size.
                    if (node.Edges.Count >= 3 && !ReferenceEquals(DuctGraph.StraightOn(edge, node), far)) continue;
                    sizes[far] = sizes[edge];
                    // An edge is sized at most once because sized edges are skipped, so the queue
                    // always empties; the search goes on from the far edge's other end.
                    queue.Enqueue((far, far.Other(node)));
                }
            }
            // Then on through plain joints and straight through junctions.
            seeds = sizes.Keys.OrderBy(e => e.Id).ToList();
            var down = new Queue<(DuctEdge e, DuctNode via)>();
            foreach (var s in seeds)
            {
                down.Enqueue((s, s.A));
                down.Enqueue((s, s.B));
            }
            while (down.Count > 0)
            {
                var (edge, node) = down.Dequeue();
                // Skips nodes with fewer than two edges, so a dead end stops the carry.
                if (node.Edges.Count != 2 && node.Edges.Count < 3) continue;
                var far = node.Edges.Count == 2
                    ? (ReferenceEquals(node.Edges[0], edge) ? node.Edges[1] : node.Edges[0])
                    : DuctGraph.StraightOn(edge, node);
                // The first edge to reach an unsized edge gives it its size; because seeds are
                // queued by Id, lower-Id sizes win on a tie.
                if (far == null || sizes.ContainsKey(far)) continue;
                sizes[far] = sizes[edge];
                down.Enqueue((far, far.Other(node)));
            }
        }

        /// <summary>Where two segments cross, as the share along each; none if they are
        /// parallel or do not meet.</summary>
        static (double, double)? Cross(Vec p1, Vec p2, Vec q1, Vec q2)
        {
            // Uses the 2D cross product: t is the share along p and u the share along q. For p
            // from (0,0) to (10,0) and q from (5,-5) to (5,5), den is 100, and t and u are both
            // 0.5.
            var a = p2 - p1;
            var b = q2 - q1;
            var den = a.Cross(b);
            // Parallel or collinear segments give a near-zero denominator and return none, so
            // overlapping collinear ducts never produce a crossing.
            if (Math.Abs(den) < 1e-12) return null;
            var t = (q1 - p1).Cross(b) / den;
            var u = (q1 - p1).Cross(a) / den;
            // The bounds are inclusive, so a hit exactly at an end is returned; Analyze then drops
            // hits near the ends.
            if (t < 0 || t > 1 || u < 0 || u > 1) return null;
            return (t, u);
        }

        /// <summary>Plans the run and draws it, unless a crossing still has no answer.</summary>
        public static DuctResult Draw(DuctInput input)
        {
            var plan = Analyze(input);
            var result = new DuctResult { Plan = plan };
            // A refused result still carries the plan, so the caller can read the crossings and
            // unsized runs it needs answers for.
            if (plan.Unanswered(input).Any())
            {
                result.Refused = true;
                result.RefusedReason = "A crossing has no answer. Say which duct is below at every crossing first.";
                return result;
            }
            new Drawer(input, plan, result).Run();
            return result;
        }

        /// <summary>
        /// Per-edge drawing geometry: width in drawing units from the size, the start point,
        /// length, unit direction from A to B and its perpendicular, plus Fit, Trim and Gaps arrays
        /// for the drawing stages to fill.
        /// </summary>
        private sealed class Geom
        {
            public Geom(DuctEdge e, DuctSize size, double upf)
            {
                E = e;
                Size = size;
                W = size.WidthUnits(upf);
                A = e.A.At;
                Len = e.Length;
                Dir = (e.B.At - e.A.At).Unit;
                Perp = Dir.Perp;
                Trim = new double[2, 2];
                Gaps = new[] { new List<(double, double)>(), new List<(double, double)>() };
            }

            public double[] Fit { get; } = new double[2];
            public DuctEdge E { get; }
            public DuctSize Size { get; }
            public double W { get; }
            public Vec A { get; }
            public double Len { get; }
            public Vec Dir { get; }
            public Vec Perp { get; }
            public double[,] Trim { get; }
            public List<(double, double)>[] Gaps { get; }
            public bool Round => Size.Round;
        }

        private sealed partial class Drawer
        {
            private readonly DuctInput _input;
            private readonly DuctPlan _plan;
            private readonly DuctResult _r;
            private readonly double _upf;
            private const double TapFaceAirIn = 1;
            internal const double SizeChangeToTeeFt = 10;
            private const double CutBackAirIn = 2;
            private const double ShaftWallReachFt = 6;
            private const double RiseCoversFt = 6;
            internal const double JoinSeamIn = 2;
            /// <summary>
            /// Only edges drawn double get an entry; Run tests membership in this dictionary
            /// throughout.
            /// </summary>
            private readonly Dictionary<DuctEdge, Geom> _g = new Dictionary<DuctEdge, Geom>();
            private readonly Dictionary<DuctNode, DuctBlock> _outletAt = new Dictionary<DuctNode, DuctBlock>();
            private readonly HashSet<DuctNode> _equipmentAt = new HashSet<DuctNode>();
            private readonly Dictionary<DuctNode, DuctBlock> _equipmentBlock = new Dictionary<DuctNode, DuctBlock>();
            private readonly HashSet<DuctNode> _flexNodes = new HashSet<DuctNode>();
            private readonly HashSet<DuctEdge> _flexOnly = new HashSet<DuctEdge>();
            private readonly List<Runout> _runouts = new List<Runout>();
            private readonly List<(Geom, DuctNode, double, double, DuctSize)> _necks =
                new List<(Geom, DuctNode, double, double, DuctSize)>();
            private DuctSizeForm _form = DuctSizeForm.Default;
            private readonly List<DuctEdge> _keptSingle = new List<DuctEdge>();
            private readonly Dictionary<DuctEdge, DuctBlock> _keptOutlets = new Dictionary<DuctEdge, DuctBlock>();
            private readonly Dictionary<DuctEdge, DuctNode> _upNode = new Dictionary<DuctEdge, DuctNode>();
            private readonly Dictionary<DuctNode, int> _comp = new Dictionary<DuctNode, int>();
            private readonly Dictionary<int, (Vec, string, int)> _flowUnknown = new Dictionary<int, (Vec, string, int)>();
            private readonly List<(DuctNode, Geom)> _takeoffs = new List<(DuctNode, Geom)>();
            private readonly HashSet<(DuctNode, DuctEdge)> _dampered = new HashSet<(DuctNode, DuctEdge)>();
            private readonly List<(DuctNode, Geom, Geom)> _tapFaces = new List<(DuctNode, Geom, Geom)>();
            private readonly List<(Geom, DuctNode)> _cutBacks = new List<(Geom, DuctNode)>();
            private readonly Dictionary<DuctNode, int> _riseEnds = new Dictionary<DuctNode, int>();
            private readonly List<(Geom, double, int)> _riseMids = new List<(Geom, double, int)>();
            private readonly Dictionary<int, (Vec At, double RA, double RB, Vec Out)> _symbols =
                new Dictionary<int, (Vec At, double RA, double RB, Vec Out)>();

            public Drawer(DuctInput input, DuctPlan plan, DuctResult result)
            {
                _input = input;
                _plan = plan;
                _r = result;
                // Same fallback to 12 as Analyze, so distances agree with the plan's.
                _upf = input.UnitsPerFoot > 0 ? input.UnitsPerFoot : 12;
            }

            public void Run()
            {
                _form = _plan.Form;

                // ------------------------------------- 1 pick the drawn runs. -
                // Source groups that own a duct not drawn.
                var plainBlocks = new HashSet<int>();
                foreach (var src in _input.BlockSources)
                    if (_plan.Graph.Edges.Where(e => e.Sources.Contains(src)).ToList()
                        .Any(e => !_plan.Sizes.ContainsKey(e)
                                  || _plan.Skipped.Any(run => run.Edges.Contains(e))))
                        plainBlocks.Add(src);

                var seen = new HashSet<DuctEdge>();
                foreach (var e in _plan.Graph.Edges.OrderBy(x => x.Id))
                {
                    if (!_plan.Sizes.ContainsKey(e)) continue;
                    // Edges marked KeptSingle, or belonging to a plain source, are kept single;
                    // every other sized edge is a candidate for double-line drawing.
                    if (e.KeptSingle || e.Sources.Overlaps(plainBlocks)) _keptSingle.Add(e);
                    else seen.Add(e);
                }
                // Geom pieces are built only after these two calls, from seen and the plan's sizes
                // as they stand then.
                SizeChangesToTees(seen);
                MoveTakeoffsClear(seen);

                foreach (var e in seen.OrderBy(x => x.Id))
                    _g[e] = new Geom(e, _plan.Sizes[e], _upf);

                // ------------------------------ 2 the drop and rise notes + symbols. -
                MarkRisesDrops();
                // A note that marks no rise or drop is reported rather than dropped silently.
                foreach (var note in DuctRisesDrops.Unplaced(_input, _plan, _input.RisesDrops))
                    Check(
                        "The \"" + System.Text.RegularExpressions.Regex.Replace(note.Text, "\\s+", " ").Trim()
                        + "\" note here marks no rise or drop, so no symbol is drawn for it."
                        + " If the duct rises or drops here, run again and use \""
                        + "Click a spot on a run...".TrimEnd('.') + "\".",
                        note.At, DuctCheckRank.Build, null, false);

                // -------------------------------------------------- 3 build. -
                Ends();
                // Warns only when a line ran past the side of the widest drawn duct at the nearest
                // node within the join tolerance. For example, with W 24 at 12 units per foot the
                // limit is 12 + 3.6 = 15.6, so a run of 18 is reported as 18 in.
                foreach (var (at, ran) in _plan.Graph.Overshoots)
                {
                    var near = _plan.Graph.Nodes.Where(x => (x.At - at).Length <= JoinToleranceFt * _upf)
                        .OrderBy(x => (x.At - at).Length).FirstOrDefault();
                    var edge = near?.Edges.Where(_g.ContainsKey).OrderByDescending(x => _g[x].W)
                                   .FirstOrDefault();
                    if (edge != null && !(ran <= _g[edge].W / 2 + JoinToleranceFt * _upf))
                        Check("A duct line here ran "
                            + Math.Round(ran / _upf * 12).ToString(CultureInfo.InvariantCulture)
                            + " in past the " + _form.Write(_g[edge].Size)
                            + " duct it meets, out past its side; it was cut back and joined"
                            + " to it. Check that they join.", at, DuctCheckRank.Build, null, false);
                }
                // One note for each kept-single line that no earlier kept-single line touches.
                foreach (var e in _keptSingle)
                    if (!_keptSingle.Any(o => o.Id < e.Id && (ReferenceEquals(o.A, e.A) || ReferenceEquals(o.A, e.B)
                                                            || ReferenceEquals(o.B, e.A) || ReferenceEquals(o.B, e.B))))
                    {
                        // The outlet name is added only when a kept outlet is recorded for this
                        // edge.
                        var where = _keptOutlets.TryGetValue(e, out var b) ? " to the " + Named(b) : string.Empty;
                        var v = _form.Write(_plan.Sizes[e]);
                        Check(DuctText.AnA(v) + " " + v + " " + SystemWord(e.Layer) + " duct" + where + " is a line inside a block or an xref that could not be"
                            + " drawn double in every copy, so it is left single-line. Draw it double by"
                            + " hand" + (where.Length > 0 ? " and connect the " + DuctOutlets.Word(b) : string.Empty)
                            + ", or explode the block and run again.", (e.A.At + e.B.At) * 0.5,
                            DuctCheckRank.Build, null, false);
                    }
                // Flow runs before the per-node shapes below.
                Flow();
                // Chooses a shape by the number of drawn edges at each node: one gives an end, two
                // a joint unless the node is a flex node, and three or more a tee; edges are
                // ordered by Id.
                foreach (var n in _plan.Graph.Nodes)
                {
                    var geoms = n.Edges.Where(_g.ContainsKey).OrderBy(e => e.Id).ToList();
                    if (geoms.Count == 0) continue;
                    if (geoms.Count == 1) End(_g[geoms[0]], n);
                    else if (geoms.Count == 2)
                    {
                        if (!_flexNodes.Contains(n)) Two(_g[geoms[0]], _g[geoms[1]], n);
                    }
                    else Tee(geoms.Select(e => _g[e]).ToList(), n);
                }
                UnbuildableTaps();
                CutBack();
                foreach (var c in _plan.Crossings)
                {
                    if (!_g.ContainsKey(c.EdgeA) || !_g.ContainsKey(c.EdgeB)) continue;
                    // The answer "A" puts EdgeA over; any other answer puts EdgeB over.
                    var aUp = _input.CrossingAnswers[c.Key] == "A";
                    var over = _g[aUp ? c.EdgeA : c.EdgeB];
                    var under = _g[aUp ? c.EdgeB : c.EdgeA];
                    Break(over, under);
                }
                MidRisesDrops();
                ShaftsAndNotes();
                CorridorWalls();
                Runouts();
                TakeoffDampers();
                ReportFlow();
                // Every drawn edge gets its sides except those in the flex-only set.
                foreach (var g in _g.Values)
                    if (!_flexOnly.Contains(g.E)) Sides(g);
                _r.DrawnPieces = _g.Count;
                // A source counts as drawn only when every edge carrying it has a Geom.
                foreach (var s in _plan.Graph.Edges.SelectMany(e => e.Sources).Distinct())
                    if (_plan.Graph.Edges.Where(e => e.Sources.Contains(s)).All(_g.ContainsKey))
                        _r.DrawnSources.Add(s);
                _r.KeptSingleLines = _keptSingle.Count;

                // ------------------------------------------ 4 seams, then labels. -
                Seams();
                LinesInside();

                Labels();

                // ----------------------------------------------------- 5 tags. -
                Tags();
            }
        }
    }
}
