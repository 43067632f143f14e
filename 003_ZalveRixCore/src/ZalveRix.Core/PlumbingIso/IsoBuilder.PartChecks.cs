/*
 * Reviews the sketch's placed parts and adds warnings to sk.Checks, and draws a cold feed to any
 * mixing valve that has none nearby. It walks the pipe graph to find which side of a mixing valve
 * faces a heater, and marks hot water downstream of the valve as tempered, splitting the sketch
 * line at the valve when needed. It also groups flush fixtures that stand close together and warns
 * about any group with no hammer arrestor near it. AddNoSize builds one warning label for a run of
 * pipes with no size. The helpers read and write the shared scope state: sk, graph, fixtureOf,
 * lineOf, dropLines and temperedEdges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    public static partial class IsoBuilder
    {
        private sealed partial class BuildScope
        {
            /// <summary>
            /// Mixing valves are handled before the flush-fixture pass, and MarkTempered fills
            /// temperedEdges and sets line flags as it goes.
            /// </summary>
            internal void CheckParts()
            {
                // One plan distance, converted by upf, serves three tests: shutoffs around a
                // heater or pump, grouping of flush fixtures, and the arrestor search.
                double reach = PartNearFt * upf;

                // A heater needs a shutoff on each pipe, or the set can't be isolated for service.
                bool wired(SketchPart heater) =>
                    sk.Parts.Count(x => x.Part == RiserPart.ShutoffValve && (x.PlanAt - heater.PlanAt).Length <= reach) >= 2;

                // The loop runs over a copy of the list, so it keeps working even if sk.Parts
                // changes while parts are processed.
                foreach (SketchPart p in sk.Parts.ToList())
                {
                    // Warnings for parts are placed at the riser's hot-water height, whatever kind
                    // the part is.
                    double deskZ = sk.Zs(PipeSystem.HotWater, riser);
                    switch (p.Part)
                    {
                        case RiserPart.MixingValve:
                        case RiserPart.MixingValveStation:
                        {
                            // A mixer that already has cold running up to it needs nothing drawn.
                            double coldReach = join * 2;
                            bool fedCold = HasPipeNear(p, PipeSystem.ColdWater, coldReach);
                            if (fedCold) break;
                            // The cold search reaches MixingColdFt, which is further than the
                            // join*2 used for the "already fed" test just above, so a cold pipe
                            // between the two distances gets a new connector drawn to it.
                            IEnumerable<(PipeEdge E, double Distance)> coldSpans = graph.Edges.Where(x => x.System == PipeSystem.ColdWater)
                                .Select(x => (x, AlignGeometry.SegmentDistance(x.A.At, x.B.At, p.PlanAt)));
                            // Among cold spans the same distance away, the one whose A end has the
                            // smallest X+Y wins, so the same span is chosen on every run.
                            PipeEdge downstreamLeg = coldSpans.Where(x => x.Distance <= MixingColdFt * upf)
                                .OrderBy(x => x.Distance).ThenBy(x => x.E.A.At.X + x.E.A.At.Y).Select(x => x.E).FirstOrDefault();
                            // The outlet can be any system except cold, and it must lie within
                            // join*2 of the valve.
                            IEnumerable<(PipeEdge E, double Distance)> outletSpans = graph.Edges.Where(x => x.System != PipeSystem.ColdWater)
                                .Select(x => (x, AlignGeometry.SegmentDistance(x.A.At, x.B.At, p.PlanAt)));
                            PipeEdge downstream = outletSpans.Where(x => x.Distance <= join * 2)
                                .OrderBy(x => x.Distance).Select(x => x.E).FirstOrDefault();
                            // Both a cold pipe to route from and an outlet pipe are needed; if
                            // either is missing, only a warning is added and nothing is drawn.
                            if (downstreamLeg == null || downstream == null)
                            {
                                // No cold pipe close enough to route in, or no outlet pipe on the valve.
                                sk.Checks.Add((PlanPt.Of(p.PlanAt), deskZ, IsoText.MixingNoCold(PartName(p)), p.PlanAt));
                                break;
                            }
                            // The valve's drawn square position is the anchor for the new cold
                            // pipe. When the outlet is axis-aligned it is rebuilt from its bare
                            // coordinates, and it is written back to sk.Squares.
                            PlanPt at = sk.Squares[p.Mark];
                            double coldZ = sk.Zs(PipeSystem.ColdWater, riser);
                            double toppen = sk.SquareZ[p.Mark];
                            if (IsAxisAligned(downstream)) at = PlanPt.Of(at.At);
                            sk.Squares[p.Mark] = at;
                            // Notes tied to the same mark are moved to the rebuilt position so
                            // they stay attached to the square.
                            for (int w = 0; w < sk.Notes.Count; w++)
                                if (sk.Notes[w].Mark == p.Mark)
                                    sk.Notes[w] = new SketchNote(at, sk.Notes[w].Z, sk.Notes[w].Text, sk.Notes[w].Kind, sk.Notes[w].Down) { Mark = p.Mark };
                            PlanPt target = ClosestOnEdge(downstreamLeg, at.At);
                            // The cold port sits below the square's top height by an amount that
                            // depends on the symbol and the text height.
                            double portZ = toppen - PlumbingParts.MixingColdPortDrop(sk.SquareSymbols[p.Mark], textH);
                            // For a cold pipe along X (forward.Y near 0), the shoulder keeps the
                            // valve's X and the target's Y. With the target at (3,10) and the
                            // valve at (5,12), the shoulder is (5,10). The leg (3,10)→(5,10) runs
                            // along the cold pipe, and (5,10)→(5,12) comes next.
                            if (IsAxisAligned(downstream) && IsAxisAligned(downstreamLeg))
                            {
                                target = PlanPt.Of(target.At);
                                // A square corner between the cold pipe and the valve, along the cold pipe's own line.
                                Vec forward = downstreamLeg.B.At - downstreamLeg.A.At;
                                Vec shoulder = new Vec(System.Math.Abs(forward.Y) < 1e-9 ? at.At.X : target.At.X,
                                                       System.Math.Abs(forward.Y) < 1e-9 ? target.At.Y : at.At.Y);

                                // The extra leg is drawn only when the shoulder differs from both
                                // ends; otherwise the single straight pipe below already forms the
                                // corner.
                                if ((shoulder - target.At).Length > 1e-6 * upf)
                                {
                                    if ((shoulder - at.At).Length > 1e-6 * upf)
                                    {
                                        sk.Lines.Add(new SketchLine(target, coldZ, PlanPt.Of(shoulder), coldZ, PipeSystem.ColdWater, IsoLineKind.Pipe));
                                        target = PlanPt.Of(shoulder);
                                    }
                                }
                            }
                            // The horizontal run is drawn at cold-water height; a riser then
                            // climbs from there to the port height under the valve.
                            sk.Lines.Add(new SketchLine(target, coldZ, at, coldZ, PipeSystem.ColdWater, IsoLineKind.Pipe));
                            sk.Lines.Add(new SketchLine(at, coldZ, at, portZ, PipeSystem.ColdWater, IsoLineKind.Riser));
                            IsoSymbol mixerSymbol = sk.SquareSymbols[p.Mark];
                            double bodyAlong = toppen - portZ;
                            // The side port offset on the symbol matches the cold body port added
                            // below: straight down by the top-to-port drop.
                            if (mixerSymbol != null) mixerSymbol.SidePort = new Vec(0, -bodyAlong);
                            // The mixed ports ride the outlet pipe's own line.
                            Vec axis = IsoBuilder.Project(downstream.B.At - downstream.A.At, 0);
                            // An outlet that projects to zero length falls back to the X axis,
                            // which avoids a division by zero in Unit.
                            axis = axis.Length > 1e-12 ? axis.Unit : new Vec(1, 0);
                            // Ports sit at least SquareMostFt text heights from centre, or half
                            // the symbol's block extent along its own axis when that is larger.
                            double extent = SquareMostFt * textH;
                            if (mixerSymbol?.Axis is Vec along && mixerSymbol.Block != null)
                                extent = System.Math.Max(extent, System.Math.Abs((mixerSymbol.Hi - mixerSymbol.Lo).Dot(along.Unit)) / 2);
                            // The inlet faces the heater; failing that, the side serving fewer fixtures.
                            bool heaterAtA = ReachesHeater(downstream.A, downstream);
                            bool heaterAtB = ReachesHeater(downstream.B, downstream);
                            // If only one end leads to a heater, downPort means the A end faces
                            // it. If both or neither do, downPort is chosen when A serves no more
                            // fixtures than B. Ties go to A.
                            bool downPort = heaterAtA != heaterAtB ? heaterAtA : CountFixtures(downstream.A, downstream) <= CountFixtures(downstream.B, downstream);
                            // The axis runs from A toward B, so a negative extent puts this port
                            // on the A side. The first port, flagged true like the cold port,
                            // takes the side chosen by downPort, and the second port takes the
                            // other side.
                            p.BodyPorts.Add((axis * (downPort ? -extent : extent), downstream.System, true));
                            p.BodyPorts.Add((axis * (downPort ? extent : -extent), downstream.System, false));
                            p.BodyPorts.Add((new Vec(0, -bodyAlong), PipeSystem.ColdWater, true));
                            sk.Checks.Add((at, toppen, IsoText.MixingColdDrawn(PartName(p)), p.PlanAt));
                            // Tempering starts from the outlet end, the one opposite the side
                            // chosen by downPort, and happens only when the outlet carries hot
                            // water.
                            if (downstream.System == PipeSystem.HotWater) MarkTempered(downstream, downPort ? downstream.B : downstream.A, at);
                            break;
                        }
                        case RiserPart.WaterHeater:
                        {
                            // The shutoff warning depends on wired finding two valves in reach.
                            // The relief warning is added for every heater, with no test.
                            if (!wired(p)) sk.Checks.Add((PlanPt.Of(p.PlanAt), deskZ, IsoText.HeaterNoShutoff(PartName(p)), p.PlanAt));
                            sk.Checks.Add((PlanPt.Of(p.PlanAt), deskZ, IsoText.HeaterNoRelief(PartName(p)), p.PlanAt));
                            break;
                        }
                        case RiserPart.CirculatingPump:
                            if (!wired(p))
                                sk.Checks.Add((PlanPt.Of(p.PlanAt), deskZ, IsoText.PumpNoIsolation(PartName(p)), p.PlanAt));
                            break;
                        // Booster pumps and expansion tanks get no checks; other part kinds fall
                        // through the switch unchanged.
                        case RiserPart.BoosterPump:
                        case RiserPart.ExpansionTank:
                            break;
                    }
                }

                // Flush fixtures close together share one hammer arrestor; a group with none near it is named.
                List<(PipeNode Node, FixturePoint Fixture)> flushFixtures = fixtureOf.Where(x => x.Value != null)
                    .Select(x => (x.Key, x.Value)).Where(IsFlushFixture)
                    .OrderBy(x => x.Item1.At.X).ThenBy(x => x.Item1.At.Y).ToList();
                // Grouping is greedy. Fixtures, ordered by X then Y, join the first group that has
                // any member within reach; otherwise they start a new group. A fixture near two
                // groups joins only the earlier one, so those groups stay separate.
                List<List<Vec>> groups = new List<List<Vec>>();
                foreach ((PipeNode Node, FixturePoint Fixture) fixture in flushFixtures)
                {
                    List<Vec> group = groups.FirstOrDefault(g => g.Any(v => (v - fixture.Node.At).Length <= reach));
                    if (group == null) groups.Add(group = new List<Vec>());
                    group.Add(fixture.Node.At);
                }
                foreach (List<Vec> group in groups)
                {
                    // One arrestor in reach of any member covers the whole group.
                    if (sk.Parts.Any(x => x.Part == RiserPart.WaterHammerArrestor && group.Any(v => (v - x.PlanAt).Length <= reach))) continue;
                    // The group's centroid names the place in the warning text, while the warning
                    // is drawn at the group's first member.
                    Vec centre = group.Aggregate(new Vec(0, 0), (sum, v) => sum + v) * (1.0 / group.Count);
                    sk.Checks.Add((PlanPt.Of(group[0]), sk.Zs(PipeSystem.ColdWater, riser), IsoText.NoArrestor(NearPlace(centre)), centre));
                }
            }

            /// <summary>
            /// Returns true if any edge of the given system passes within the distance of the
            /// part's plan point, measured to the nearest point of the segment.
            /// </summary>
            internal bool HasPipeNear(SketchPart p, PipeSystem system, double within)
            {
                return graph.Edges.Any(e => e.System == system && AlignGeometry.SegmentDistance(e.A.At, e.B.At, p.PlanAt) <= within);
            }

            /// <summary>
            /// Looks for another part nearby that exposes a body port of the system; the part
            /// itself is excluded by reference.
            /// </summary>
            internal bool HasPartNear(SketchPart p, PipeSystem system, double within)
            {
                return sk.Parts.Any(x => !ReferenceEquals(x, p) && (x.PlanAt - p.PlanAt).Length <= within
                    && x.BodyPorts.Any(port => port.Item2 == system));
            }

            /// <summary>
            /// Depth-first walk from start that stays on skip's system and never crosses skip, so
            /// it counts fixtures on one side of that pipe only. The start node counts if it is a
            /// fixture.
            /// </summary>
            internal int CountFixtures(PipeNode start, PipeEdge skip)
            {
                HashSet<PipeNode> seen = new HashSet<PipeNode> { start };
                Stack<PipeNode> open = new Stack<PipeNode>();
                open.Push(start);
                int count = 0;
                while (open.Count > 0)
                {
                    PipeNode n = open.Pop();
                    if (fixtureOf.ContainsKey(n)) count++;
                    foreach (PipeEdge e in n.Edges)
                    {
                        // Edges of other systems stop the walk, so a hot side never counts
                        // fixtures reached through cold pipes.
                        if (ReferenceEquals(e, skip) || e.System != skip.System) continue;
                        PipeNode other = e.Other(n);
                        if (seen.Add(other)) open.Push(other);
                    }
                }
                return count;
            }

            // Hot water past a mixing valve is tempered as far as it runs, unless it leads back to a heater.
            internal void MarkTempered(PipeEdge valvePipe, PipeNode from, PlanPt valveAt)
            {
                // The walk covers hot-water edges only and never crosses the valve pipe. If any
                // visited node lies within MixingHeaterReachFt of a heater, the method returns
                // before marking anything, because that side leads back to the source.
                HashSet<PipeNode> seen = new HashSet<PipeNode> { from };
                Stack<PipeNode> open = new Stack<PipeNode>();
                open.Push(from);
                List<PipeEdge> reached = new List<PipeEdge>();
                List<PipeNode> nodes = new List<PipeNode> { from };
                List<Vec> heaters = sk.Parts.Where(x => x.Part == RiserPart.WaterHeater).Select(x => x.PlanAt).ToList();
                while (open.Count > 0)
                {
                    PipeNode n = open.Pop();
                    if (heaters.Any(h => (h - n.At).Length <= MixingHeaterReachFt * upf)) return;
                    foreach (PipeEdge e in n.Edges)
                    {
                        // An edge is recorded each time it is seen from a visited node, so the
                        // same edge can appear twice in reached.
                        if (ReferenceEquals(e, valvePipe) || e.System != PipeSystem.HotWater) continue;
                        reached.Add(e);
                        PipeNode other = e.Other(n);
                        if (seen.Add(other))
                        {
                            open.Push(other);
                            nodes.Add(other);
                        }
                    }
                }
                // Marking happens only after the whole walk has finished without meeting a heater.
                foreach (PipeEdge e in reached)
                {
                    temperedEdges.Add(e);
                    if (lineOf.TryGetValue(e, out int index)) sk.Lines[index].Tempered = true;
                }
                // Drop lines attached to reached nodes are tempered too, but only the hot-water
                // lines within each node's index span.
                foreach (PipeNode n in nodes)
                {
                    if (!dropLines.TryGetValue(n, out (int Start, int End) span)) continue;
                    for (int t = span.Start; t < span.End; t++)
                        if (sk.Lines[t].System == PipeSystem.HotWater) sk.Lines[t].Tempered = true;
                }
                // A valve pipe with no sketch line ends here; temperedEdges is left without it.
                if (!lineOf.TryGetValue(valvePipe, out int lineIndex)) return;
                SketchLine line = sk.Lines[lineIndex];
                Vec dir = valvePipe.B.At - valvePipe.A.At;
                // along is the valve's position on A→B as a fraction, 0 at A and 1 at B. With
                // A=(0,0), B=(10,0) and the valve at (4,0), along = 40/100 = 0.4, which leads to a
                // split.
                double along = dir.Dot(dir) > 1e-12 ? (valveAt.At - valvePipe.A.At).Dot(dir) / dir.Dot(dir) : 0;
                bool fromB = ReferenceEquals(from, valvePipe.B);
                // The far end is the one away from from. When the valve sits within 0.001 of that
                // end, the whole pipe lies on the outlet side.
                if (fromB ? along <= 0.001 : along >= 0.999)
                {
                    // The valve sits at the far end: the whole pipe is downstream of it.
                    line.Tempered = true;
                    temperedEdges.Add(valvePipe);
                    return;
                }
                // When the valve sits at the from end itself, nothing of this pipe is downstream.
                if (fromB ? along >= 0.999 : along <= 0.001) return;
                // The valve sits along the pipe: split the line there and temper the outlet side.
                if (fromB)
                {
                    // The untempered part keeps the original size. The new tempered piece gets a
                    // null size.
                    sk.Lines[lineIndex] = new SketchLine(line.P, line.Zp, valveAt, line.Zq, line.System, line.Kind, line.Size);
                    sk.Lines.Add(new SketchLine(valveAt, line.Zp, line.Q, line.Zq, line.System, line.Kind, null) { Tempered = true });
                    return;
                }
                // Mirror of the case above: here the outlet side runs from P to the valve.
                sk.Lines[lineIndex] = new SketchLine(valveAt, line.Zp, line.Q, line.Zq, line.System, line.Kind, line.Size);
                sk.Lines.Add(new SketchLine(line.P, line.Zp, valveAt, line.Zq, line.System, line.Kind, null) { Tempered = true });
            }

            /// <summary>
            /// Same side-limited walk as CountFixtures, but it stops at the first node within
            /// MixingHeaterReachFt of any heater. With no heaters in the sketch, it returns false
            /// at once.
            /// </summary>
            internal bool ReachesHeater(PipeNode start, PipeEdge skip)
            {
                List<Vec> heaters = sk.Parts.Where(x => x.Part == RiserPart.WaterHeater).Select(x => x.PlanAt).ToList();
                if (heaters.Count == 0) return false;
                HashSet<PipeNode> seen = new HashSet<PipeNode> { start };
                Stack<PipeNode> open = new Stack<PipeNode>();
                open.Push(start);
                while (open.Count > 0)
                {
                    PipeNode n = open.Pop();
                    if (heaters.Any(h => (h - n.At).Length <= MixingHeaterReachFt * upf)) return true;
                    foreach (PipeEdge e in n.Edges)
                    {
                        if (ReferenceEquals(e, skip) || e.System != skip.System) continue;
                        PipeNode other = e.Other(n);
                        if (seen.Add(other)) open.Push(other);
                    }
                }
                return false;
            }

            internal bool IsFlushFixture((PipeNode Node, FixturePoint Fixture) k)
            {
                // The fixture's kind comes from its tag, name and layer, plus the symbol picks
                // when symbols is set. Only water closets and urinals count as flush fixtures.
                RiserPart? kind = FixtureTypes.Resolve(TagOf(k.Fixture), k.Fixture.Name, k.Fixture.Layer, symbols?.Options.Picks).Item1;
                return kind.HasValue && (kind.Value == RiserPart.WaterCloset || kind.Value == RiserPart.Urinal);
            }

            /// <summary>
            /// True when the node at the other end of e2, seen from from, carries a fixture.
            /// </summary>
            internal bool LeadsToFixture(PipeEdge e2, PipeNode from)
            {
                return fixtureOf.ContainsKey(e2.Other(from));
            }

            /// <summary>
            /// A pipe counts as unsized when sizes has no entry for it.
            /// </summary>
            internal bool IsUnsized(PipeEdge x)
            {
                return !sizes.ContainsKey(x);
            }

            /// <summary>
            /// A node has a port when any port end lies within 1e-6 plan units, scaled by upf, of
            /// it.
            /// </summary>
            internal bool HasPortAt(PipeNode n)
            {
                return sk.Ports.Any(port => (port.End.At - n.At).Length <= 1e-6 * upf);
            }

            // One label for a run of pipes that carries no size: named after the fixture it serves, or by length.
            internal void AddNoSize(List<PipeEdge> run, List<PipeNode> runEnds)
            {
                // run and runEnds must be non-empty, since run[0], First and runEnds[0] would
                // throw. The label is placed on the longest pipe of the run.
                PipeEdge first = run[0];
                double length = run.Sum(x => x.Length);
                PipeEdge longest = run.OrderByDescending(x => x.Length).First();
                double z = sk.Zs(first.System, riser);
                // The "tempered water" wording is used only when every edge in the run is
                // tempered.
                string word = run.All(temperedEdges.Contains) ? "tempered water" : IsoBuilder.SystemWord(first.System);
                // Ends that are also port ends are skipped, so a fixture at a port end never names
                // the branch.
                FixturePoint fixture = runEnds
                    .Select(n => fixtureOf.TryGetValue(n, out FixturePoint f) && !IsPortEnd(n) ? f : null)
                    .FirstOrDefault(x => x != null);
                bool toFixture = runEnds.Any(n => fixtureOf.ContainsKey(n) && !IsPortEnd(n));
                // The name is the fixture's tag if it has one. Otherwise it is the fixture's
                // label, but only when the fixture is among partEnds. Otherwise it is empty.
                string name = fixture == null ? string.Empty
                    : TagOf(fixture).Length > 0 ? TagOf(fixture)
                    : partEnds.ContainsValue(fixture) ? fixture.Label : string.Empty;
                Vec mid = (longest.A.At + longest.B.At) * 0.5;
                // Wording falls through in order: a named branch, then a fixture with no block,
                // then an untagged fixture (phrased "near" rather than "at"), and last a plain
                // pipe with its length in feet between the run's first and last end.
                string text = name.Length > 0 ? word + " branch to " + name
                    : fixture != null && noBlock.Contains(fixture) ? word + " branch to the fixture with no block" + NearPlace(mid)
                    : fixture != null && toFixture ? word + " branch to " + IsoText.UntaggedFixtureName(fixture.Name) + NearPlace(mid).Replace(", at ", ", near ")
                    : word + " pipe, " + IsoBuilder.Feet(length / upf) + Between(runEnds[0], runEnds[runEnds.Count - 1], new HashSet<PipeEdge>(run), mid);
                // Runs to a fixture get no tag line. Otherwise the longest pipe's line index is
                // used, and TagLines then lists every line of the run from longest to shortest.
                int tagLine = !toFixture && lineOf.TryGetValue(longest, out int index) ? index : -1;
                sk.NoSize.Add(new SketchNoSize(IsoBuilder.OnEdge(longest, 0.5), z, text, tagLine, IsoLabels.EmptySizeRoom(first.System), (OriginalAt(longest.A) + OriginalAt(longest.B)) * 0.5)
                {
                    Pieces = run.Select(x => (OriginalAt(x.A), OriginalAt(x.B))).ToList(),
                    TagLines = tagLine < 0
                        ? new List<int>()
                        : run.Where(lineOf.ContainsKey).OrderByDescending(x => x.Length).Select(x => lineOf[x]).ToList()
                });
            }

            /// <summary>
            /// Uses the same port-distance test as HasPortAt.
            /// </summary>
            internal bool IsPortEnd(PipeNode n)
            {
                return sk.Ports.Any(port => (port.End.At - n.At).Length <= 1e-6 * upf);
            }
        }
    }
}
