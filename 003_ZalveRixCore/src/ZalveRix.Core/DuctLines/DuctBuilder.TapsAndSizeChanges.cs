/*
 * Finds taps that cannot be built where they leave their main and reports them as build checks,
 * then moves return and exhaust size changes drawn partway along a duct back to the tee before
 * them. UnbuildableTaps reads the tap face triples in _tapFaces and the geometry in _g. It joins
 * straight same-size runs of main so that failures along one run share a single message.
 * SizeChangesToTees walks the drawn graph from each two-edge size change and, when it is allowed,
 * rewrites _plan.Sizes along the walked stretch. Both methods record results in _r and word sizes
 * through _form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    public static partial class DuctBuilder
    {
        private sealed partial class Drawer
        {
            /// <summary>
            /// Each entry in _tapFaces is a node, the tap geometry and the main geometry. A tap
            /// fails with a kind: "round", "bigger" or "deeper". Each failing tap is recorded in
            /// _r, and then grouped into messages.
            /// </summary>
            private void UnbuildableTaps()
            {
                var bad = new List<(DuctNode n, Geom a, Geom b, string side)>();

                foreach (var tf in _tapFaces)
                {
                    var n = tf.Item1;
                    var a = tf.Item2;
                    var b = tf.Item3;
                    var A = a.Size;
                    var B = b.Size;
                    string side = null;
                    if (A.Round && !B.Round)
                    {
                        // A round tap on a rectangular main needs about 1 in of flat duct on each
                        // side, so its diameter must not pass the main's depth minus 2. For
                        // example, a 10 tap on a 12-deep main passes, but an 11 tap fails.
                        if (A.Width > B.Depth - 2.0 + 1e-6)
                        {
                            side = "round";
                        }
                    }
                    else if (A.Round && B.Round && A.Width > B.Width + 1e-6 ||
                        !A.Round && B.Round && Math.Max(A.Width, A.Depth) > B.Width + 1e-6)
                    {
                        // Because && binds tighter than ||, there are two cases here. A round tap
                        // on a round main compares diameters. A rectangular tap on a round main
                        // compares its larger side with the main's diameter.
                        side = "bigger";
                    }
                    else if (!A.Round && !B.Round)
                    {
                        // Depth is tested first, so a tap that is both deeper and larger in area
                        // is reported only as "deeper". For example, a 12x8 tap on a 10x10 main
                        // passes both tests, since 8 ≤ 10 and 96 < 100.
                        if (A.Depth > B.Depth + 1e-6)
                        {
                            side = "deeper";
                        }
                        else if (A.Width * A.Depth > B.Width * B.Depth + 1e-6)
                        {
                            side = "bigger";
                        }
                    }
                    if (side != null)
                    {
                        bad.Add((n, a, b, side));
                        _r.UnbuildableTaps.Add((n.At, A, B));
                    }
                }
                // With no failures, the run joining below is skipped entirely.
                if (bad.Count == 0)
                {
                    return;
                }

                // The parent map is a union-find over drawn edges, and Root follows parent links
                // up to a self-parented edge. Two edges at a node are joined when they have the
                // same size and their outward directions have a dot product of at most −cos 5°,
                // which means they continue nearly straight. A straight run of one main size
                // through several tees then shares one root.
                var parent = _g.Keys.ToDictionary(e => e, e => e);
                DuctEdge Root(DuctEdge e) => ReferenceEquals(parent[e], e) ? e : Root(parent[e]);
                foreach (var node in _plan.Graph.Nodes)
                {
                    var edges = node.Edges.Where(_g.ContainsKey).ToList();
                    for (int i = 0; i < edges.Count; i++)
                    {
                        for (int j = i + 1; j < edges.Count; j++)
                        {
                            if (!_g[edges[i]].Size.Equals(_g[edges[j]].Size))
                            {
                                continue;
                            }
                            if (edges[i].Out(node).Dot(edges[j].Out(node)) <= -Math.Cos(5 * Math.PI / 180))
                            {
                                parent[Root(edges[i])] = Root(edges[j]);
                            }
                        }
                    }
                }

                // Failures are clustered by the run root of the main edge and by kind, and
                // clusters are ordered by their smallest node Id. Each cluster takes its main size
                // text, main geometry and position from its first item.
                var clusters = bad.GroupBy(x => (Root(Dir(x.a.E, x.n)), x.side))
                    .OrderBy(g => g.Min(x => x.n.Id))
                    .Select(g => (side: g.Key.Item2, main: _form.Write(g.First().b.Size), mainGeom: g.First().b, items: g.ToList(), at: g.First().n.At))
                    .ToList();
                // All round-tap failures, across every cluster, go into one check placed at the
                // first cluster.
                var roundClusters = clusters.Where(c => c.side == "round").ToList();
                if (roundClusters.Count > 0)
                {
                    var roundTaps = roundClusters.Sum(c => c.items.Count);
                    var mains = roundClusters.Select(c => c.main).Distinct().ToList();
                    bool many = roundTaps > 1;
                    var tapText = _form.Write(roundClusters[0].items[0].a.Size);
                    // A single tap gives wording such as "A 10 round tap is", with the article
                    // chosen by DuctText.AnA. Several taps give "3 round taps are", and the mains
                    // are listed with DuctText.And.
                    var reason = (many ? roundTaps + " round taps are" : DuctText.Capital(DuctText.AnA(tapText)) + " " + tapText + " round tap is") +
                        " larger than the depth of the main " + (many ? "they leave" : "it leaves") + " (" +
                        (roundClusters.Count == 1 ? "main" : "mains") + ": " + DuctText.And(mains) + "; a round tap needs about 1" +
                        " in of flat duct each side). Settle with a tap detail or " + (mains.Count == 1 && roundClusters.Count == 1 ? "a larger main." : "larger mains.");
                    // A step per cluster is passed only when there is more than one cluster or
                    // more than one tap; otherwise Check gets null.
                    var seams = roundClusters.Count > 1 || roundTaps > 1
                        ? roundClusters.Select(c => TapStep(c)).ToList()
                        : null;
                    Check(reason, roundClusters[0].at, DuctCheckRank.Build, seams);
                }

                // The other clusters are merged again by main size text and kind, so separate runs
                // of the same main size give one message. Ordering by each group's first cluster
                // keeps the node-Id order.
                foreach (var g in clusters.Where(c => c.side != "round")
                                          .GroupBy(c => (main: c.main, side: c.side))
                                          .OrderBy(grp => clusters.IndexOf(grp.First())))
                {
                    var places = g.ToList();
                    var items = places.SelectMany(c => c.items).ToList();
                    var main = places[0].mainGeom;
                    var tHere = places[0].main;
                    // Distinct tap sizes are listed largest area first and joined as "a, b and c".
                    var tapSizes = items.Select(x => x.a.Size).Distinct().OrderByDescending(x => x.Width * x.Depth).Select(_form.Write).ToList();
                    var tapText = tapSizes.Count == 1 ? tapSizes[0] : string.Join(", ", tapSizes.Take(tapSizes.Count - 1)) + " and " + tapSizes[tapSizes.Count - 1];
                    bool many = items.Count > 1;
                    var whichN = places.Count > 1 ? " at these " + places.Count + " places" : " here";
                    // The total is added only when taps outnumber places. For example, 3 taps at 2
                    // places gives " (3 in all)".
                    var extra = many && items.Count > places.Count ? " (" + items.Count + " in all)" : string.Empty;
                    var word = places.Count > 1 ? " mains" : " main";
                    // The word "tap" is used only when every failing tap is round and the kind is
                    // "bigger"; otherwise the word is "branch".
                    var noun = g.Key.side == "bigger" && items.All(x => x.a.Size.Round) ? "tap" : "branch";
                    var reason = "The " + tapText + (many ? " " + noun + (noun == "tap" ? "s" : "es") + whichN + extra + " are" : " " + noun + " here is") +
                        (g.Key.side == "deeper"
                            ? " deeper than the " + tHere + word + " " + (many ? "they leave" : "it leaves") + " (" +
                              InchMark(items.Max(x => x.a.Size.Depth)) + " against " + InchMark(main.Size.Depth) + "). Use a transition at the tap, or a larger main."
                            : " bigger than the " + tHere + word + " " + (many ? "they leave" : "it leaves") + ". Check the sizes with the engineer.");
                    var seams = places.Count > 1
                        ? places.Select(c => TapStep(c, noun)).ToList()
                        : null;
                    Check(reason, places[0].at, DuctCheckRank.Build, seams);
                }
            }

            private static string InchMark(double inches)
            {
                // Prints up to two decimals in invariant culture, so 7.5 becomes 7.5".
                return inches.ToString("0.##", CultureInfo.InvariantCulture) + "\"";
            }

            /// <summary>
            /// Only sizes of return and exhaust layers (those passing FlowsToUnit) are changed. The
            /// stretch between a size change and the preceding tee gets the larger size, unless
            /// that stretch is long or a size label on it confirms the smaller size.
            /// </summary>
            private void SizeChangesToTees(HashSet<DuctEdge> drawn)
            {
                double Area(DuctSize z)
                {
                    // Round sizes use πd²/4, so a round duct and a rectangular duct are compared
                    // by area.
                    return z.Round ? Math.PI / 4 * z.Width * z.Width : z.Width * z.Depth;
                }

                // Maps edges to the sizes parsed from their labels. Labels with an out-of-range
                // text index or unparsable text are ignored.
                var labelled = new Dictionary<DuctEdge, List<DuctSize>>();
                foreach (var kv in _plan.LabelEdges)
                {
                    if (kv.Key < 0 || kv.Key >= _input.Texts.Count)
                    {
                        continue;
                    }
                    var z = DuctSize.Parse(_input.Texts[kv.Key].Text);
                    if (z == null)
                    {
                        continue;
                    }
                    List<DuctSize> list;
                    if (!labelled.TryGetValue(kv.Value, out list))
                    {
                        labelled[kv.Value] = list = new List<DuctSize>();
                    }
                    list.Add(z);
                }

                foreach (var n in _plan.Graph.Nodes.OrderBy(x => x.Id).ToList())
                {
                    var onIt = n.Edges.Where(drawn.Contains).ToList();
                    // Only a plain joint qualifies: exactly two drawn edges, both on return or
                    // exhaust layers.
                    if (onIt.Count != 2 || !FlowsToUnit(onIt[0].Layer) || !FlowsToUnit(onIt[1].Layer))
                    {
                        continue;
                    }
                    var sa = _plan.Sizes[onIt[0]];
                    var sb = _plan.Sizes[onIt[1]];
                    // Sizes with equal areas, such as 12x6 and 9x8 (both 72), are not treated as a
                    // change.
                    if (sa.Equals(sb) || Math.Abs(Area(sa) - Area(sb)) < 1e-6)
                    {
                        continue;
                    }
                    // Changes within the join tolerance of a rise or drop are left where they are.
                    if (_input.RisesDrops.Any(ris => (ris.At - n.At).Length <= JoinToleranceFt * _upf))
                    {
                        continue;
                    }
                    // Areas cannot tie after the check above, so the smaller-area edge is always
                    // the tap end.
                    var tapEnd = Area(sa) < Area(sb) ? onIt[0] : onIt[1];
                    var runEnd = ReferenceEquals(tapEnd, onIt[0]) ? onIt[1] : onIt[0];
                    var smallSize = _plan.Sizes[tapEnd];
                    var roomySize = _plan.Sizes[runEnd];

                    // Follow the smaller duct away from the point.
                    var stretch = new List<DuctEdge>();
                    DuctEdge onTheWay = tapEnd;
                    DuctNode atPoint = n;
                    DuctNode where = null;
                    string stop = string.Empty;

                    // Walks at most 200 edges. If the limit runs out, where stays null and the
                    // node is skipped.
                    for (int guard = 0; guard < 200; guard++)
                    {
                        if (!_plan.Sizes[onTheWay].Equals(smallSize))
                        {
                            stop = "size";
                            break;
                        }
                        if (IsRiseOrDrop(onTheWay))
                        {
                            stop = "rise";
                            break;
                        }
                        stretch.Add(onTheWay);
                        atPoint = onTheWay.Other(atPoint);
                        var further = atPoint.Edges.Where(drawn.Contains).ToList();
                        // A node with exactly two drawn edges is a bend or joint, so the walk
                        // carries on along the other edge.
                        if (further.Count == 2)
                        {
                            onTheWay = ReferenceEquals(further[0], onTheWay) ? further[1] : further[0];
                            continue;
                        }
                        if (further.Count >= 3)
                        {
                            // A tee. It is not where the change sits unless the way carries straight through it
                            // in the same small size.
                            var straight = DuctGraph.StraightOn(onTheWay, atPoint);
                            // The walk succeeds only here, leaving stop empty. Every other exit
                            // sets stop.
                            if (straight != null && drawn.Contains(straight) && _plan.Sizes[straight].Equals(smallSize))
                            {
                                where = atPoint;
                                break;
                            }
                            stop = "tee";
                            break;
                        }
                        // Zero or one further drawn edge is a dead end.
                        stop = "end";
                        break;
                    }

                    if (where == null || stop.Length > 0)
                    {
                        continue;
                    }

                    // How far the change sits from where it was drawn, along the smaller duct.
                    var metres = stretch.Sum(e => e.Length);
                    var moved = _form.Write(smallSize) + " to " + _form.Write(roomySize) + " " + SystemWord(runEnd.Layer);
                    var labelledHere = stretch.Where(labelled.ContainsKey)
                        .SelectMany(e => labelled[e]).Any(z => z.Equals(smallSize));
                    // A long stretch, or a label on it giving the smaller size, raises a check and
                    // leaves the sizes unchanged.
                    if (metres > SizeChangeToTeeFt * _upf || labelledHere)
                    {
                        Check("The " + moved + " size change here is " + FeetLong(metres) +
                            " from the tee before it, where the branch's air joins" +
                            (labelledHere ? ", and a size text on that stretch says " + _form.Write(smallSize) : string.Empty) +
                            ", so the combined air runs in the " + _form.Write(smallSize) + " up to it. " +
                            "Ask the engineer: the size usually changes at the tee.", n.At, DuctCheckRank.Build);
                        continue;
                    }
                    foreach (var e in stretch)
                    {
                        // Rewrites the stretch so that the change now sits at the tee `where`.
                        _plan.Sizes[e] = roomySize;
                    }
                    // Records the drawn position, the tee position, both sizes and the stretch
                    // length.
                    _r.MovedSizeChanges.Add((n.At, where.At, smallSize, roomySize, metres));
                }

                if (_r.MovedSizeChanges.Count == 0)
                {
                    return;
                }
                // One note summarises every recorded move and is placed at the first move's tee.
                var each = _r.MovedSizeChanges.Select(t => "the " + _form.Write(t.Item3) + " to " + _form.Write(t.Item4)).ToList();
                _r.Notes.Add((
                    (_r.MovedSizeChanges.Count == 1 ? "The return or exhaust size change " : DuctText.Capital(
                        _r.MovedSizeChanges.Count.ToString(CultureInfo.InvariantCulture)) + " return and exhaust size changes ") +
                    (_r.MovedSizeChanges.Count == 1 ? "was" : "were") +
                    " drawn part way between two tees; each is moved back to the tee before it, where the branch's air " +
                    "joins, so the bigger duct takes the combined air from there: " +
                    DuctText.And(each) + ".",
                    _r.MovedSizeChanges[0].Item2));
            }

            /// <summary>
            /// Under a foot, the value is rounded to whole inches with a minimum of 1: 0.3 ft
            /// becomes 4 in and 0.02 ft becomes 1 in. Otherwise one decimal is kept, so 12.34 ft
            /// becomes 12.3 ft.
            /// </summary>
            private string FeetLong(double units)
            {
                var ft = units / _upf;
                return ft < 1
                    ? Math.Max(1.0, Math.Round(ft * 12)).ToString(CultureInfo.InvariantCulture) + " in"
                    : ft.ToString("0.#", CultureInfo.InvariantCulture) + " ft";
            }
        }
    }
}
