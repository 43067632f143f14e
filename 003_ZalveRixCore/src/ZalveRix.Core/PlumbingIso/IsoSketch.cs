/*
 * Holds the pieces of a plumbing isometric sketch before it is drawn, together with AxisMap, which
 * widens gaps between sorted coordinate lines along one axis and reports where any coordinate
 * lands after that widening. AxisMap keeps the room opened at each gap, the shift each line has
 * built up and a cap per gap. Open and SetExtra change these, and Map reads them, interpolating
 * between lines. IsoSketch is a mutable container of lines, marks, notes, counts and records. Its
 * mark lists are parallel and stay aligned only through AddMark. The smaller classes carry a plan
 * point, a height and tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// One axis of the sketch: a sorted set of lines whose gaps can be opened wider, with every
    /// later line pushed along by the opened room.
    /// </summary>
    internal sealed class AxisMap
    {
        /// <summary>
        /// Distinct coordinates sorted ascending. Index i is line i, and gap i lies between lines i
        /// and i+1. Distinct uses exact equality, so near-equal values stay separate lines.
        /// </summary>
        private readonly double[] values;
        /// <summary>
        /// Room opened at each gap, indexed by the gap's lower line.
        /// </summary>
        private readonly double[] extra;
        /// <summary>
        /// Total shift of each line: the sum of the room opened at every gap below it.
        /// </summary>
        private readonly double[] before;
        /// <summary>
        /// Upper limit on the room of each gap, double.MaxValue until Cap lowers it.
        /// </summary>
        private readonly double[] cap;
        /// <summary>
        /// Coordinates redirected to a partner before mapping, matched by exact double equality.
        /// </summary>
        private readonly Dictionary<double, double> alias = new Dictionary<double, double>();

        public AxisMap(IEnumerable<double> coordinates, double cluster)
        {
            values = coordinates.Distinct().OrderBy(v => v).ToArray();
            extra = new double[values.Length];
            before = new double[values.Length];
            cap = Enumerable.Repeat(double.MaxValue, values.Length).ToArray();
            Cluster = cluster;
        }

        /// <summary>
        /// Clones extra and before, so opening room on the copy leaves the source unchanged.
        /// values, cap and alias are the same references, so Cap or Alias on either map is seen by
        /// both.
        /// </summary>
        private AxisMap(AxisMap other)
        {
            values = other.values;
            extra = (double[])other.extra.Clone();
            before = (double[])other.before.Clone();
            cap = other.cap;
            alias = other.alias;
            Cluster = other.Cluster;
        }

        public double Cluster { get; }

        /// <summary>
        /// Sum of all opened room. When only gaps below the last line are opened, this equals the
        /// last line's shift, which is how much the axis grows.
        /// </summary>
        public double Added => extra.Sum();

        /// <summary>
        /// This axis as opened so far, to be worked on without touching the original.
        /// </summary>
        public AxisMap Copy() => new AxisMap(this);

        public double Map(double v)
        {
            // Only one alias step is applied here.
            if (alias.TryGetValue(v, out double to)) v = to;
            // With no lines there is nothing to shift, so only the alias applies.
            if (values.Length == 0) return v;
            int i = Array.BinarySearch(values, v);
            if (i >= 0) return v + before[i];
            i = ~i;
            if (i == 0) return v;
            if (i >= values.Length) return v + before[values.Length - 1];
            // Between two lines the shift is interpolated, so a widened span
            // stretches what lies inside it.
            double f = (v - values[i - 1]) / (values[i] - values[i - 1]);
            return v + before[i - 1] + (before[i] - before[i - 1]) * f;
        }

        /// <summary>
        /// Lands a coordinate onto its partner line before it is mapped.
        /// </summary>
        public void Alias(double from, double to)
        {
            // Ignores a self-alias within 1e-12 and any target that is already a source, so at the
            // time of the call an alias never points at a redirected coordinate. A repeated from
            // is overwritten.
            if (Math.Abs(from - to) > 1e-12 && !alias.ContainsKey(to)) alias[from] = to;
        }

        /// <summary>
        /// Gaps wider than the cluster that lie between lo and hi.
        /// </summary>
        public IEnumerable<int> GapsBetween(double lo, double hi)
        {
            // Both lines of a gap must lie within lo..hi widened by half the cluster on each side,
            // and the gap must be strictly wider than Cluster. With Cluster 2, lo 0, hi 10 and
            // lines -0.5, 4 and 10.8, both gaps are yielded, since -0.5 and 10.8 fall inside
            // -1..11 and the widths 4.5 and 6.8 exceed 2.
            for (int i = 0; i + 1 < values.Length; i++)
                if (values[i] >= lo - Cluster * 0.5 && values[i + 1] <= hi + Cluster * 0.5 &&
                    values[i + 1] - values[i] > Cluster)
                    yield return i;
        }

        /// <summary>
        /// Width of gap i before any opened room. i must be below the last line index.
        /// </summary>
        public double GapSize(int i) => values[i + 1] - values[i];

        /// <summary>
        /// Limits how far the gaps between lo and hi may be opened.
        /// </summary>
        public void Cap(double lo, double hi, double most)
        {
            // Uses a fixed 1e-9 tolerance instead of the cluster. It keeps the smaller of the old
            // and new cap, so repeated calls can only tighten.
            for (int i = 0; i + 1 < values.Length; i++)
                if (values[i] >= lo - 1e-9 && values[i + 1] <= hi + 1e-9)
                    cap[i] = Math.Min(cap[i], most);
        }

        /// <summary>
        /// What may still be opened here: the cap less what is already opened.
        /// </summary>
        public double Left(int i) => cap[i] - extra[i];

        /// <summary>
        /// Room already opened at this gap.
        /// </summary>
        public double Extra(int i) => extra[i];

        /// <summary>
        /// Gaps whose room has been opened.
        /// </summary>
        public IEnumerable<int> Opened()
        {
            // Room under 1e-9 counts as unopened, so a gap set back to zero by SetExtra drops out
            // despite rounding.
            for (int i = 0; i < extra.Length; i++)
                if (extra[i] > 1e-9) yield return i;
        }

        /// <summary>
        /// Settles what this gap opens to rather than adding onto what it already has.
        /// </summary>
        public void SetExtra(int i, double room) => Open(i, room - extra[i]);

        /// <summary>
        /// Widens the gap by the given room and shifts every later line by it.
        /// </summary>
        public void Open(int i, double room)
        {
            // Room may be negative, as SetExtra passes a difference, and then the gap narrows. The
            // cap is not enforced here; Left reports what remains under it.
            extra[i] += room;
            // Every line above the gap moves by the same room, so whole runs of lines shift
            // together in Map. Each call is one pass over the remaining lines.
            for (int k = i + 1; k < before.Length; k++) before[k] += room;
        }
    }

    /// <summary>
    /// One drawn segment from plan point P at height Zp to Q at height Zq, tagged with its system,
    /// kind and optional size text. Only Tempered can change after construction.
    /// </summary>
    internal sealed class SketchLine
    {
        public SketchLine(PlanPt p, double zp, PlanPt q, double zq,
                          PipeSystem system, IsoLineKind kind, string size = null)
        {
            P = p; Zp = zp; Q = q; Zq = zq; System = system; Kind = kind; Size = size;
        }

        public PlanPt P { get; }
        public double Zp { get; }
        public PlanPt Q { get; }
        public double Zq { get; }
        public PipeSystem System { get; }
        public IsoLineKind Kind { get; }
        public string Size { get; }

        public bool Tempered { get; set; }
    }

    internal sealed class SketchNote
    {
        public PlanPt At { get; }
        public double Z { get; }
        public string Text { get; }
        public IsoTextKind Kind { get; }
        public bool Down { get; }

        /// <summary>
        /// The note's mark number; -1 while the note has not been numbered.
        /// </summary>
        public int Mark { get; set; } = -1;

        public SketchNote(PlanPt at, double z, string text, IsoTextKind kind, bool down = false)
        {
            At = at; Z = z; Text = text; Kind = kind; Down = down;
        }
    }

    internal sealed class SketchNoSize
    {
        public PlanPt At { get; }
        public double Z { get; }
        public string Description { get; }
        public int TagLine { get; }
        /// <summary>
        /// A TagLine below zero means no tag line. TagLines is a separate list, set on its own.
        /// </summary>
        public bool Tagged => TagLine >= 0;
        public string Room { get; }
        public Vec PlanAt { get; }

        public List<int> TagLines { get; set; } = new List<int>();
        public List<(Align.Vec A, Align.Vec B)> Pieces { get; set; } = new List<(Align.Vec A, Align.Vec B)>();

        public SketchNoSize(PlanPt at, double z, string description, int tagLine, string room, Vec planAt)
        {
            At = at; Z = z; Description = description; TagLine = tagLine;
            Room = room; PlanAt = planAt;
        }
    }

    internal sealed class SketchStack
    {
        public SketchStack(Vec planAt, PipeSystem system, bool down, int line, int note)
        {
            PlanAt = planAt; System = system; Down = down; Line = line; Note = note;
        }

        /// <summary>Where the stack meets the plan.</summary>
        public Vec PlanAt { get; }
        public PipeSystem System { get; }
        public bool Down { get; }
        public int Line { get; }
        public int Note { get; }
    }

    /// <summary>
    /// Mutable collection filled while a sketch is gathered. It does no checking of its own, so its
    /// counts and lists hold whatever callers put in.
    /// </summary>
    internal sealed class IsoSketch
    {
        public double TextHeight { get; set; }
        public double UnitsPerFoot { get; set; }
        public double ReturnShift { get; set; }
        public double Riser { get; set; }
        /// <summary>
        /// Takes the height from IsoBuilder.Z for the system, riser and TextHeight, and adds
        /// ReturnShift only for hot water return.
        /// </summary>
        public double Zs(PipeSystem system, double riser) =>
            IsoBuilder.Z(system, riser, TextHeight) + (system == PipeSystem.HotWaterReturn ? ReturnShift : 0);

        public SymbolResolver Symbols { get; set; }

        /// <summary>
        /// Appends one entry to each of the five Square lists, which are parallel by index. The
        /// returned index addresses the mark in all of them. A null hook becomes a no-op, so every
        /// slot holds a callable action. Adding to any of these lists directly breaks the
        /// alignment.
        /// </summary>
        public int AddMark(PlanPt at, double z, IsoSymbol symbol, Action<IsoMark> hook = null)
        {
            Squares.Add(at);
            SquareZ.Add(z);
            SquareSymbols.Add(symbol);
            SquareHooks.Add(hook ?? (_ => { }));
            SquareOwnLines.Add(new List<int>());
            return Squares.Count - 1;
        }

        /// <summary>
        /// Every plan point the sketch holds: line ends, marks, notes, checks and unsized spots.
        /// </summary>
        public IEnumerable<PlanPt> Points()
        {
            // Lazy: yields two points per line, P then Q, then marks, notes, checks and unsized
            // spots in that order. Changing one of these lists during enumeration makes the List
            // enumerator throw. Stacks, Through and cleanout spots are not included.
            foreach (SketchLine line in Lines)
            {
                yield return line.P;
                yield return line.Q;
            }
            foreach (PlanPt square in Squares) yield return square;
            foreach (SketchNote note in Notes) yield return note.At;
            foreach (var check in Checks) yield return check.At;
            foreach (SketchNoSize noSize in NoSize) yield return noSize.At;
        }

        public List<SketchLine> Lines { get; } = new List<SketchLine>();
        public List<PlanPt> Squares { get; } = new List<PlanPt>();
        public List<double> SquareZ { get; } = new List<double>();
        public List<Action<IsoMark>> SquareHooks { get; } = new List<Action<IsoMark>>();
        public List<IsoSymbol> SquareSymbols { get; } = new List<IsoSymbol>();
        public List<List<int>> SquareOwnLines { get; } = new List<List<int>>();
        public List<SketchNote> Notes { get; } = new List<SketchNote>();
        public List<SketchNoSize> NoSize { get; } = new List<SketchNoSize>();

        public int PlanCleanoutCount { get; set; }

        public int PipeCount { get; set; }
        public int LabeledCount { get; set; }
        public int CleanoutCount { get; set; }
        public int ContinuationCount { get; set; }
        public int KeynotesRead { get; set; }

        public int StackCount { get; set; }

        public int ValvesNotDrawn { get; set; }

        public int EquipmentNotDrawn { get; set; }
        public List<(int Line, string Text, Vec PlanAt)> Untagged { get; } = new List<(int Line, string Text, Vec PlanAt)>();
        public List<(int Line, string Text, Vec PlanAt)> Guessed { get; } = new List<(int Line, string Text, Vec PlanAt)>();
        public List<SketchStack> Stacks { get; } = new List<SketchStack>();

        public List<(PlanPt At, double Z, string Text, Vec PlanAt)> Checks { get; } = new List<(PlanPt At, double Z, string Text, Vec PlanAt)>();

        public List<(Vec At, bool Lifted, bool Snap)> CleanoutSpots { get; } = new List<(Vec At, bool Lifted, bool Snap)>();
        public List<(string Fixture, CodeCleanoutState State)> CodeCleanouts { get; } = new List<(string Fixture, CodeCleanoutState State)>();

        public List<(PlanPt At, double Z, bool Down, PlanPt PlanAt)> Through { get; } = new List<(PlanPt At, double Z, bool Down, PlanPt PlanAt)>();

        public List<(Vec A, Vec B)> Aliases { get; } = new List<(Vec A, Vec B)>();

        public List<List<Vec>> Locks { get; } = new List<List<Vec>>();
        public List<List<Vec>> Ties { get; } = new List<List<Vec>>();
        public List<double> TieRoom { get; } = new List<double>();

        public List<(int Gap, List<int> Joins)> WaterJoins { get; } = new List<(int, List<int>)>();
        public List<IsoPipeRecord> PipeRecords { get; } = new List<IsoPipeRecord>();
        public List<IsoFixtureRecord> FixtureRecords { get; } = new List<IsoFixtureRecord>();

        /// <summary>
        /// Text keynotes whose element no lookup found, kept as the text itself.
        /// </summary>
        public List<string> UnreadKeynotes { get; } = new List<string>();

        public List<string> PartsListed { get; } = new List<string>();

        public List<(int Line, Vec PlanAt, PipeEdge Edge, Func<string, string> Fix)> PartsListedAt { get; } = new List<(int, Vec, PipeEdge, Func<string, string>)>();

        public List<SketchPart> Parts { get; } = new List<SketchPart>();

        public List<SketchPort> Ports { get; } = new List<SketchPort>();

        public string PartTemplatePath { get; set; } = string.Empty;

        public List<string> StacksToCheck { get; } = new List<string>();
    }
}
