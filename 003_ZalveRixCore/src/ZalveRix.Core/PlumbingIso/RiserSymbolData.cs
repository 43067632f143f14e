using ZalveRix.Core.Align;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace ZalveRix.Core.PlumbingIso
{
    // ---- DATA: what each drawn fixture and each picked block turned into. -----------
    // The trap, the fixture outline, the type resolution and the block scale as
    // pure data, and a record of what the drawn riser was given at each one.
    public static partial class RiserSymbols
    {
        // How tall a fixture picture is drawn, in text heights.
        public const double FixtureHeightInText = 3.0;
        public const double VentTieShare = 0.4;

        // ---- The facing, and the tag, of the run a drawn fixture carries --------

        // Every fixture the builder drew its own picture for, keyed by its mark.
        static readonly ConditionalWeakTable<IsoMark, DrawnFixture> FixtureOf
            = new ConditionalWeakTable<IsoMark, DrawnFixture>();

        internal static void Remember(IsoMark mark, FixturePoint fixture, string tag, Vec planAt, Vec pipeDirection)
        {
            // ConditionalWeakTable.Add throws on a key already present, so the old entry goes
            // first. Remembering a mark twice keeps the latest. An entry lasts only as long as its
            // mark does.
            FixtureOf.Remove(mark);
            FixtureOf.Add(mark, new DrawnFixture(mark, fixture, tag, planAt, pipeDirection));
        }

        // Which way the drawn trap must open: away from the direction the run leaves in,
        // and left where the run has no sideways part.
        public static Facing FacingAwayFrom(Vec pipeDirection)
            => pipeDirection.X > 1e-9 ? Facing.Left : pipeDirection.X < -1e-9 ? Facing.Right : Facing.Left;

        // What the symbols produced, keyed by the diagram.
        static readonly ConditionalWeakTable<IsoDiagram, SymbolPlan> PlanOfDiagram
            = new ConditionalWeakTable<IsoDiagram, SymbolPlan>();

        // A fixture's type the way the schedule and the drawer agree on it.
        public static (RiserPart? Type, TypeSource Source) TypeOf(DrawnFixture f, IReadOnlyDictionary<string, RiserPart> picks)
            => FixtureTypes.Resolve(f.Tag, f.Fixture.Name, f.Fixture.Layer, picks);

        public static List<TagTypeRow> TagRows(IsoDiagram d, IReadOnlyDictionary<string, RiserPart> picks)
        {
            var rows = new List<TagTypeRow>();
            // Fixtures with an empty tag get no row. Tags that give the same TagKey share one row,
            // counted together.
            foreach (var g in Fixtures(d).Where(f => f.Tag.Length > 0).GroupBy(f => FixtureTypes.TagKey(f.Tag)))
            {
                // The group's first fixture supplies the plan name and layer shown on the row.
                var first = g.First();
                // The type comes from the first fixture in the group that resolves to one. Where
                // none does, the default tuple leaves Type null.
                var (t, s) = g.Select(f => TypeOf(f, picks)).FirstOrDefault(x => x.Type != null);
                rows.Add(new TagTypeRow(g.Key, g.Count(),
                    RiserSymbolText.OnPlan(first.Fixture.Name, first.Fixture.Layer),
                    t, s, first));
            }
            return rows;
        }

        // The block's scale: the middle height of the set's measured fixture blocks is drawn
        // FixtureHeightInText text heights tall. A set with nothing measurable, or no text
        // height, is laid at 1.
        public static double BlockScale(SymbolSet set, Func<string, BlockBox?> boxOf, double textHeight)
        {
            // A missing set or lookup, or a text height of zero or less, gives scale 1 rather than
            // dividing by it.
            if (set == null || boxOf == null || textHeight <= 0) return 1;
            // Only fixture parts with a block count. Boxes that are missing or about zero tall are
            // dropped, so none can be the divisor.
            var heights = set.Pairs.Where(p => FixtureTypes.IsFixture(p.Part) && p.HasBlock)
                .Select(p => boxOf(p.Block)).Where(b => b != null && b.Value.Height > 1e-9)
                .Select(b => b.Value.Height).OrderBy(h => h).ToList();
            // With an even count, the upper of the two middle heights is taken. For example,
            // heights 2, 4, 6, 8 and text height 0.1 give 3 × 0.1 / 6 = 0.05.
            return heights.Count == 0 ? 1 : FixtureHeightInText * textHeight / heights[heights.Count / 2];
        }

        // The plan recorded for a diagram, or null where none was.
        public static SymbolPlan PlanOf(IsoDiagram d)
            => d != null && PlanOfDiagram.TryGetValue(d, out var p) ? p : null;

        // The trap, from its own inlet down and round the bend, then back to the stack at o.
        // Left mirrors it.
        public static List<Vec> TrapPath(Vec o, double h, Facing side)
        {
            // Every X is negated for Left, which mirrors the whole path about the stack.
            double sgn = side == Facing.Left ? -1 : 1;
            // The inlet sits at (1.8, 1.5), and the path drops to the top of the bend at (1.8,
            // -0.2). All figures are in units of h.
            var path = new List<Vec> { new Vec(1.8, 1.5), new Vec(1.8, -0.2) };
            // The bend is half a circle about (1.35, -0.2) with radius 0.45, drawn in 30° steps. k
            // starts at 1 because angle 0 is (1.8, -0.2), the point already added. k = 6 ends at
            // (0.9, -0.2).
            for (int k = 1; k <= 6; k++)
            {
                double a = -Math.PI / 6.0 * k;
                path.Add(new Vec(1.35 + 0.45 * Math.Cos(a), -0.2 + 0.45 * Math.Sin(a)));
            }
            // Up the outlet side to the stack's height, then across to the stack itself at o.
            path.Add(new Vec(0.9, 0));
            path.Add(new Vec(0, 0));
            // Offsets are scaled by h about o. Only X takes the mirror sign.
            return path.Select(p => o + new Vec(sgn * p.X * h, p.Y * h)).ToList();
        }

        // No trap: out from the stack, up, and a bar across at the top.
        public static List<Vec> PlainPath(Vec o, double h, Facing side)
        {
            double sgn = side == Facing.Left ? -1 : 1;
            // Also in units of h: out 0.9, up 1.3, then a bar from 0.35 to 1.45 across the top.
            return new[] { new Vec(0, 0), new Vec(0.9, 0), new Vec(0.9, 1.3),
                           new Vec(0.35, 1.3), new Vec(1.45, 1.3) }
                .Select(p => o + new Vec(sgn * p.X * h, p.Y * h)).ToList();
        }

        // A closed outline of what it is: a bowl for a water closet or urinal, a tapered
        // basin for the basin fixtures, and a box for anything else.
        public static List<Vec> WaterOutline(RiserPart? type, Vec o, double h)
        {
            // The basin test depends on the order of the RiserPart members, so any part declared
            // between Lavatory and MopSink gets the basin. A null type fails both tests and gets
            // the box.
            Vec[] p = type == RiserPart.WaterCloset || type == RiserPart.Urinal
                ? new[] { new Vec(-0.9, 0), new Vec(0.9, 0),
                          new Vec(0.7, -0.9), new Vec(0.35, -1.4), new Vec(-0.35, -1.4), new Vec(-0.7, -0.9) }
                : type >= RiserPart.Lavatory && type <= RiserPart.MopSink
                    ? new[] { new Vec(-1.2, 0), new Vec(1.2, 0), new Vec(0.9, -1.0), new Vec(-0.9, -1.0) }
                    : new[] { new Vec(-1.0, 0), new Vec(1.0, 0), new Vec(1.0, -1.0), new Vec(-1.0, -1.0) };
            // The first point is repeated at the end, which closes the outline.
            var path = p.Concat(new[] { p[0] });
            return path.Select(q => o + new Vec(q.X * h, q.Y * h)).ToList();
        }

        // The same symbol turned half round its station: every offset negated.
        internal static IsoSymbol TurnedOver(IsoSymbol s) => new IsoSymbol(
            s.Block, s.Part, s.Scale, s.Mirror,
            s.Trap?.Select(p => p * -1).ToList(), s.Hi * -1, s.Lo * -1)
        {
            IsFixture = s.IsFixture, Tag = s.Tag,
            Shapes = s.Shapes?.Select(x => (((IReadOnlyList<Vec>)x.Item1.Select(q => q * -1).ToList()), x.Item2)).ToList(),
            Rotation = s.Rotation + Math.PI,
            IsPart = s.IsPart, Axis = s.Axis == null ? (Vec?)null : s.Axis.Value * -1,
            SidePort = s.SidePort == null ? (Vec?)null : s.SidePort.Value * -1,
            EndOf = s.EndOf, HasPorts = s.HasPorts, Water = s.Water,
            NoType = s.NoType,
            ArmFor = s.ArmFor,
            Insert = s.Insert * -1, Plain = s.Plain,
        };

        // An outlined fixture's trap moved sideways by dx; anything else comes back as is.
        internal static IsoSymbol ShiftWater(IsoSymbol s, double dx)
        {
            // The same instance comes back untouched when nothing would move.
            if (!s.Water || s.Trap == null || Math.Abs(dx) < 1e-12) return s;
            var move = new Vec(dx, 0);
            // Only IsFixture, Tag and Water carry over onto the copy. Every other settable
            // property starts at its default.
            return new IsoSymbol(s.Block, s.Part, s.Scale, s.Mirror,
                s.Trap.Select(p => p + move).ToList(), s.Lo + move, s.Hi + move)
            { IsFixture = s.IsFixture, Tag = s.Tag, Water = true };
        }

        // The parts that carry a trap of their own.
        public static bool HasBuiltInTrap(RiserPart? part) =>
            part == RiserPart.WaterCloset || part == RiserPart.Urinal;

        // Whether a note says the stack goes through the roof.
        internal static bool IsVtr(string note)
            => Regex.IsMatch(note ?? string.Empty, @"\b(VTR|V\.T\.R\.|TO ROOF|THRU ROOF|THROUGH ROOF)(?!\w)", RegexOptions.IgnoreCase);
    }
}
