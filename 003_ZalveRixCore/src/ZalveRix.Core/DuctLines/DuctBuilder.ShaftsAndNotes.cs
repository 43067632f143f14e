/*
 * Checks the rise and drop symbols already drawn by the duct drawer, sorts each into shaft, floor,
 * missing-destination and far-note groups, and records the indexes in result lists that other
 * steps read. Each group becomes one check when it has a single member, or one combined check
 * listing every member as a step. CorridorWalls reads the shaft and floor lists that
 * ShaftsAndNotes fills, so it gives the right result only when run after it. RiseCircle must run
 * before both, because ShaftsAndNotes walks only RisesDropsDrawn and skips any index with no entry
 * in _symbols.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;
namespace ZalveRix.Core.DuctLines
{
    public static partial class DuctBuilder
    {
        private sealed partial class Drawer
        {
            /// <summary>
            /// Checks each drawn rise and drop: whether it goes into a shaft or leaves the floor,
            /// whether its note says where the duct goes, and whether that note is near its symbol.
            /// </summary>
            private void ShaftsAndNotes()
            {
                // The label height is the limit for a note: a note counts as near when some point
                // of its symbol's rim is within this distance.
                double hh = DuctLabels.Height(_input.PlotScale, _upf);
                // Gathered first, so that each kind can be reported as one check.
                var intoShaft = new List<(string Describe, Vec At, int Ri)>();
                var throughFloor = new List<(string Describe, Vec At, int Ri)>();
                // Dir is the phrase naming the rise or drop and Nature is the phrase saying what
                // is wrong with its note; both are later joined into one sentence.
                var nowhere = new List<(string Dir, string Nature, bool Rise, Vec At, int Ri)>();
                var far = new List<(string Text, double Dist, Vec At, int Ri)>();
                // Distinct drops an index added more than once, and sorting by index keeps the
                // order of the report the same from run to run.
                foreach (int idx in _r.RisesDropsDrawn.Distinct().OrderBy(x => x))
                {
                    // A drawn index with no stored symbol has no centre or rim to report at, so it
                    // is left out of every check.
                    if (!_symbols.TryGetValue(idx, out var s)) continue;
                    var d = _input.RisesDrops[idx];
                    // Only the text before the first comma names the duct, so "Supply fan, level
                    // 2" becomes "Supply fan". A comma at position zero keeps the whole
                    // description.
                    int c = d.Description.IndexOf(',');
                    var who = c > 0 ? d.Description.Substring(0, c) : d.Description;
                    string dir = d.Rise ? "Rise" : "Drop";
                    // A shaft takes precedence, so a rise or drop at an end that goes into a shaft
                    // is never also counted as leaving the floor.
                    if (DuctRisesDrops.IntoShaft(_input, d, d.At, s.Out))
                    {
                        _r.ShaftRisesDrops.Add(idx);
                        var to = s.At;
                        // A wall crossing is looked for within six times _upf. When one is found,
                        // it is stored and the report points there instead of at the symbol.
                        var cross = DuctRisesDrops.WallCrossing(_input, d.At, s.Out, 6 * _upf);
                        if (cross is Vec cr) { _r.ShaftWallCrossings[idx] = cr; to = cr; }
                        intoShaft.Add((dir + " of the " + who + " at about " + Feet(d.At), to, idx));
                    }
                    else if (d.AtEnd)
                    {
                        _r.FloorRisesDrops.Add(idx);
                        throughFloor.Add((dir + " of the " + who + " at about " + Feet(d.At), s.At, idx));
                    }
                    // This test is separate from the shaft and floor tests, so one rise or drop
                    // can appear both in a shaft or floor group and in the missing-destination
                    // group.
                    if (d.Clicked)
                    {
                        // The engineer clicked this rise or drop, so the plan has no note for it.
                        _r.NoNoteRisesDrops.Add(idx);
                        nowhere.Add(("the " + dir.ToLowerInvariant() + " of the " + who + " at about " + Feet(d.At),
                            "has no " + (d.Rise ? "UP" : "DN") + " note on the plan (you clicked it)",
                            d.Rise, s.At, idx));
                    }
                    else if (d.AtEnd && d.Note != null && NoWhere.IsMatch(d.Note))
                    {
                        // The note names only the way, not where the duct goes.
                        _r.NoDestinationRisesDrops.Add(idx);
                        // Runs of whitespace in the note, including line breaks, collapse to
                        // single spaces so the quoted note fits on one line.
                        nowhere.Add(("the " + dir.ToLowerInvariant() + " of the " + who + " at about " + Feet(d.At), "has only \"" + Regex.Replace(d.Note, @"\s+", " ").Trim() +
                            "\" on the plan, which does not say where the duct goes", d.Rise, s.At, idx));
                    }
                    // A negative or out-of-range index means no note text is attached, so the
                    // distance test is skipped.
                    if (d.NoteText >= 0 && d.NoteText < _input.Texts.Count)
                    {
                        var nt = _input.Texts[d.NoteText];
                        // The nearest point of the symbol's rim, from thirty-two points around
                        // it. A whole letter away is a lot on an A1 plan.
                        double best = double.MaxValue;
                        var perp = s.Out.Perp;
                        for (int k = 0; k < 32; k++)
                        {
                            double a = 2 * Math.PI * k / 32;
                            // Points on an ellipse with half-axis RA along the symbol's outward
                            // direction and RB across it. RiseCircle makes both half-axes equal,
                            // which gives a circle.
                            var rim = s.At + s.Out * (Math.Cos(a) * s.RA) + perp * (Math.Sin(a) * s.RB);
                            best = Math.Min(best, DuctRisesDrops.NoteDistance(_input, nt, rim));
                        }
                        // The negated test also flags the note when the distance is NaN.
                        if (!(best <= hh))
                        {
                            _r.FarNotes.Add((d.NoteText, best));
                            far.Add((Regex.Replace(nt.Text, @"\s+", " ").Trim(), best, nt.At, idx));
                        }
                    }
                }
                var taken = new HashSet<int>();
                // With one entry the check names that rise or drop in a sentence; with more it
                // counts them, joins their descriptions, and attaches each as a step so every one
                // can be visited.
                void Report(List<(string Describe, Vec At, int Ri)> xs, string at, string one, string riseAs, string riseMany)
                {
                    if (xs.Count == 1) CheckOne(xs[0].Describe + at + ". " + one, xs[0].At, DuctCheckRank.Note, xs[0].Ri);
                    else if (xs.Count > 1)
                        Check(xs.Count.ToString(CultureInfo.InvariantCulture) + " rises and drops" + riseAs +
                            DuctText.And(xs.Select(x => x.Describe).ToList()) + ". " + DuctText.Capital(riseMany), xs[0].At, DuctCheckRank.Note,
                            xs.Select(x => new DuctReportStep(x.Describe, x.At, x.Ri)).ToList(), true);
                }
                // The shaft group is reported at the wall crossing when one was found, otherwise
                // at the symbol centre.
                Report(intoShaft, " into the shaft", "If the shaft wall is rated, add a fire/smoke damper where the duct passes it.", " into the shaft: ", "if the shaft wall is rated, add a fire/smoke damper where each duct passes it.");
                Report(throughFloor, string.Empty, "If it passes through a rated floor or shaft, add a fire/smoke damper here.", " leave the floor with no shaft drawn: ", "if one passes through a rated floor or shaft, add a fire/smoke damper there.");
                // Only entries that NowhereOpen keeps are marked as checked, and only those can be
                // reported below.
                var nowherePlain = nowhere.Where(NowhereOpen).ToList();
                foreach (var x in nowherePlain) taken.Add(x.Ri);
                // Entries that NowhereTraced accepts get a check of their own, whose steps start
                // at the symbol and continue along the steps that StepsTo returns.
                foreach (var x in nowherePlain.Where(NowhereTraced))
                    CheckWithSteps(DuctText.Capital(x.Dir) + " " + x.Nature, new[] { (SymbolStep(x), x.At) }.Concat(StepsTo(x.Ri, false)).ToList(), DuctCheckRank.Note, x.Ri);
                // NowhereLeft then decides which entries still go into the shared
                // missing-destination check.
                nowherePlain = nowherePlain.Where(NowhereLeft).ToList();
                if (nowherePlain.Count == 1)
                    CheckOne(DuctText.Capital(nowherePlain[0].Dir) + " " + nowherePlain[0].Nature + ". Add a note that says where it goes, for example \"" +
                        (nowherePlain[0].Rise ? "UP TO" : "DN TO") + "\" and the unit or level.", nowherePlain[0].At, DuctCheckRank.Note, nowherePlain[0].Ri);
                else if (nowherePlain.Count > 1)
                    Check(nowherePlain.Count.ToString(CultureInfo.InvariantCulture) + " rises and drops do not say where the duct goes: " +
                        DuctText.And(nowherePlain.Select(x => x.Dir + (x.Nature.StartsWith("has no ", StringComparison.Ordinal) ? " (no note on the plan; you clicked it)" : " (" + x.Nature.Substring(9, x.Nature.IndexOf(" on the plan", StringComparison.Ordinal) - 9) + " only)")).ToList()) +
                        ". Add a note to each that says where, for example \"UP TO\" or \"DN TO\" and the unit or level.", nowherePlain[0].At, DuctCheckRank.Note,
                        nowherePlain.Select(x => new DuctReportStep(DuctText.Capital(x.Dir), x.At, x.Ri)).ToList(), true);
                // Far notes follow the same pattern: FarOpen picks the ones reported, and each
                // reported index is marked as checked.
                var farPlain = far.Where(FarOpen).ToList();
                foreach (var x in farPlain) taken.Add(x.Ri);
                if (farPlain.Count == 1)
                    CheckOne("The engineer's note \"" + farPlain[0].Text + "\" is " + Inches(farPlain[0].Dist) + " from the symbol it names, so it may not read as that symbol's note. It is kept where it is: move it next to the symbol, or add a leader.", farPlain[0].At, DuctCheckRank.Note, farPlain[0].Ri);
                else if (farPlain.Count > 1)
                    Check(farPlain.Count.ToString(CultureInfo.InvariantCulture) + " of the engineer's notes are away from the symbol they name (" + DuctText.And(farPlain.Select(x => Inches(x.Dist)).ToList()) +
                        "), so they may not read as those symbols' notes. They are kept where they are: move each next to its symbol, or add a leader.", farPlain[0].At, DuctCheckRank.Note,
                        farPlain.Select(x => new DuctReportStep("\"" + x.Text + "\"", x.At, x.Ri)).ToList(), true);
                // Only indexes reported under missing destination or far note go into
                // CheckedRisesDrops. The shaft and floor groups are not added here.
                foreach (int i in taken) _r.CheckedRisesDrops.Add(i);
            }

            /// <summary>
            /// Divides each coordinate by _upf and rounds to a whole number with invariant
            /// formatting, so (300, 144) with _upf of 12 gives "25, 12 ft".
            /// </summary>
            private string Feet(Vec at) => (at.X / _upf).ToString("0", CultureInfo.InvariantCulture) + ", " + (at.Y / _upf).ToString("0", CultureInfo.InvariantCulture) + " ft";

            /// <summary>
            /// Where a duct crosses the wall of a corridor. A fire damper is only needed
            /// where that wall is rated, so each corridor gets a question, not a failure.
            /// </summary>
            private void CorridorWalls()
            {
                // With no corridors there are no walls to cross, so nothing is recorded or
                // reported.
                var corridors = DuctWalls.Corridors(_input);
                if (corridors.Count == 0) return;
                // A place next to a rise or drop into a shaft or through the floor
                // already has a check of its own.
                var elsewhere = _r.ShaftRisesDrops.Concat(_r.FloorRisesDrops).Select(i => _input.RisesDrops[i].At).ToList();
                // Two places this close are the same wall, reached from two ways round it.
                double merge = 1.5 * _upf;
                // Crossings are collected first so they can be grouped by corridor name.
                var raised = new List<(Vec At, string Name, string Hit)>();
                // Geometries are visited in edge Id order, so the first crossing near a given
                // place is the one that is kept.
                foreach (var g in _g.Values.OrderBy(x => x.E.Id))
                foreach (var (at, name) in DuctWalls.Crossings(_input, corridors, g.E.A.At, g.E.B.At, merge))
                {
                    // _r.CorridorCrossings grows inside this loop, so a crossing within the merge
                    // distance of one already recorded, whether from this or another duct, is
                    // dropped.
                    if (_r.CorridorCrossings.Any(c => (c.At - at).Length < merge)) continue;
                    // A crossing within six times _upf of a shaft or floor rise or drop is left to
                    // that check, which already asks about a damper.
                    if (elsewhere.Any(p => (p - at).Length <= 6 * _upf)) continue;
                    _r.CorridorCrossings.Add((at, name));
                    raised.Add((at, name, "The " + _form.Write(g.Size) + " " + SystemWord(g.E.Layer) + " duct at " + Feet(at)));
                }
                // One question for each corridor, with every crossing of its walls.
                foreach (var by in raised.GroupBy(c => c.Name))
                {
                    var hit = by.ToList();
                    // Hit starts with "The"; Substring(1) after "t" puts it mid-sentence as "the
                    // ... duct at ...".
                    if (hit.Count == 1)
                        Check("Is " + by.Key + " rated? If yes, add a fire damper where t" + hit[0].Hit.Substring(1) + " crosses its wall.",
                            hit[0].At, DuctCheckRank.LifeSafety);
                    else
                        Check("Is " + by.Key + " rated? If yes, add fire dampers at these " + hit.Count.ToString(CultureInfo.InvariantCulture) +
                            " crossings of its walls.", hit[0].At, DuctCheckRank.LifeSafety,
                            hit.Select(c => new DuctReportStep(c.Hit, c.At)).ToList(), true);
                }
            }
            /// <summary>
            /// Places the symbol centre x along the outward direction from node n, with radius half
            /// the duct width. It stores the symbol for the note-distance test and marks the index
            /// as drawn.
            /// </summary>
            private void RiseCircle(Geom g, DuctNode n, double x, int index)
            {
                var d = _input.RisesDrops[index];
                string layer = g.E.Layer;
                var dir = Out(g, n);
                var c = n.At + dir * x;
                CircleSymbol(c, dir, g.W / 2, d.Rise, layer);
                _symbols[index] = (c, g.W / 2, g.W / 2, dir);
                _r.RisesDropsDrawn.Add(index);
            }
            /// <summary>
            /// Draws the circle outline for a rise or drop, then either a diagonal line or a
            /// half-filled circle, depending on the fittings setting.
            /// </summary>
            private void CircleSymbol(Vec c, Vec d, double r, bool rise, string layer)
            {
                // Half of the circle is filled, in twelve wedges.
                double Deg(int k) => Math.PI * k / 12;
                // The outline is two half-circle arcs.
                var an = d.Perp;
                // The outline starts at the angle of the direction across the duct, and two arcs
                // of half a turn each close the circle.
                double top = Math.Atan2(an.Y, an.X);
                _r.Arcs.Add(new DuctArc(c, r, top, top + Math.PI, layer));
                _r.Arcs.Add(new DuctArc(c, r, top + Math.PI, top + 2 * Math.PI, layer));
                // When d is a unit vector, front and back are at right angles to each other and 45
                // degrees from d.
                var front = (d - an).Unit;
                var back = (d * -1 - an).Unit;
                // Rises match the diagonal style when RiseDiagonal is true; otherwise drops match
                // it. The kind that does not match gets the filled half.
                if (rise == _input.Fittings.RiseDiagonal)
                {
                    // The kind the fittings mark with a diagonal gets a line across the circle.
                    Line(c + front * r, c - front * r, layer);
                    return;
                }
                // Twelve wedges of 15 degrees each sweep from front through back to the opposite
                // of front, which fills the half of the circle behind the diagonal.
                for (int i = 0; i < 12; i++)
                    _r.Fills.Add(new DuctFill(c,
                        c + (front * Math.Cos(Deg(i)) + back * Math.Sin(Deg(i))) * r,
                        c + (front * Math.Cos(Deg(i + 1)) + back * Math.Sin(Deg(i + 1))) * r,
                        layer));
            }
        }
    }
}
