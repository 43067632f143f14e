/*
 * Classifies cleanout blocks and builds the symbol plan for a diagram. CleanoutKind tests the
 * specific cleanout kinds in turn against a block's name and label. Record walks the diagram's
 * marks: it drops vent terminals with no vent stack ending there, and turns each symbol into a
 * block placement or an absolute trap polyline. It tallies each kind and gathers untyped fixtures
 * by tag into notes. It then adds missing-block problems, recomputes the diagram bounds, and
 * stores the plan in the per-diagram table, replacing any earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    // ---- What each picked block carries, and what the drawing did about it -------
    public static partial class RiserSymbols
    {

        // What kind of cleanout a block is, read from its name and then its label.
        public static RiserPart CleanoutKind(string blockName, string label)
        {
            // Kinds are tried in this order, each against both name and label. A label saying wall
            // cleanout therefore wins over a name saying floor cleanout.
            foreach (RiserPart k in new[] { RiserPart.WallCleanout, RiserPart.FloorCleanout,
                                            RiserPart.ExteriorCleanout })
                if (SymbolSet.Says(blockName ?? string.Empty, k) || SymbolSet.Says(label ?? string.Empty, k))
                    return k;
            // When neither text names a specific kind, the generic cleanout is returned.
            return RiserPart.Cleanout;
        }

        internal static SymbolPlan Record(IsoDiagram d, SymbolResolver r)
        {
            var opt = r.Options;
            var plan = new SymbolPlan(d)
            {
                FirmBlocks = opt.FirmBlocks,
                PairsFileName = opt.PairsFileName,
                TemplatePath = opt.Set?.TemplatePath ?? string.Empty,
            };
            // A template problem is reported only when blocks are firm.
            if (opt.FirmBlocks && opt.TemplateProblem.Length > 0) plan.Problems.Add(opt.TemplateProblem);
            // The endpoint tolerance scales with text height but never drops below 1e-6. A text
            // height of 2.5 gives 2.5e-6.
            double eps = Math.Max(r.TextHeight, 1) * 1e-6;

            // Keys are tag keys compared ordinally. Untagged fixtures all share the empty key.
            var noType = new Dictionary<string, (int Count, Vec At)>(StringComparer.Ordinal);
            // The loop runs over a copy because orphan vent terminals are removed from d.Marks
            // inside it.
            foreach (var m in d.Marks.ToList())
            {
                var s = m.Symbol;
                if (s == null || s.IsPart) continue;
                // A vent terminal with no vent stack ending at it is taken back out,
                // and off the plan's count below.
                if (s.Part == RiserPart.Vtr && !d.Lines.Any(l => l.Kind == IsoLineKind.Stack
                       && l.System == PipeSystem.Vent
                       && ((l.A - m.Center).Length <= eps || (l.B - m.Center).Length <= eps))) { d.Marks.Remove(m); continue; }
                // A block takes precedence over a trap. A symbol with neither is still counted,
                // but nothing is placed for it.
                if (s.Block != null) plan.Blocks.Add(new SymbolPlacement(
                    s.Block, m.Center + s.Insert, s.Scale, s.Mirror, s.Part, s.Tag));
                else if (s.Trap != null) plan.Traps.Add(
                    s.Trap.Select(p => m.Center + p).ToList());
                if (!s.IsFixture)
                {
                    if (s.Part == RiserPart.Vtr) plan.Vtrs++; else plan.Cleanouts++;
                }
                else
                {
                    // The order decides the category: a typed block is firm, and an untyped symbol
                    // counts as a trap even with a block. After that come outline, then plain, and
                    // anything left is a trap.
                    if (s.Block != null && !s.NoType) plan.FirmFixtures++;
                    else if (s.NoType) plan.TrapFixtures++;
                    else if (s.Water) plan.OutlineFixtures++;
                    else if (s.Plain) plan.PlainFixtures++;
                    else plan.TrapFixtures++;
                    // Fixtures with no type, counted by tag.
                    if (s.NoType)
                    {
                        string key = s.Tag.Length > 0 ? FixtureTypes.TagKey(s.Tag) : string.Empty;
                        // The first mark's centre is kept as the note position while the count
                        // grows. Three untagged fixtures yield ("", (3, first centre)).
                        noType[key] = noType.TryGetValue(key, out var v)
                            ? (v.Count + 1, v.At) : (1, m.Center);
                    }
                    if (s.ArmFor is RiserPart arm)
                    {
                        plan.FixtureArm.Add(new SymbolNote(RiserSymbolText.FixtureArmLine(s.Tag, arm), m.Center));
                    }
                }
            }
            foreach (var kv in noType)
                plan.TrapOnly.Add(new SymbolNote(
                    RiserSymbolText.TrapOnlyLine(kv.Key, kv.Value.Count), kv.Value.At));
            // Only the template's file name, not its full path, goes into the message.
            foreach (var b in r.Missing)
                plan.Problems.Add(RiserSymbolText.BlockMissing(b, Path.GetFileName(plan.TemplatePath)));

            // Lay Min now that the drawing is final, and record it.
            IsoBuilder.Bounds(d);
            // Taking BuiltMin after Bounds makes Shift zero until the diagram moves again.
            plan.BuiltMin = d.Min;
            // ConditionalWeakTable.Add throws on an existing key, so the old plan is removed first
            // and re-recording replaces it.
            PlanOfDiagram.Remove(d);
            PlanOfDiagram.Add(d, plan);
            return plan;
        }
    }
}
