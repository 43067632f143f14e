using System;
using System.Collections.Generic;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.DuctLines
{
    /// <summary>One centerline: already in plan, in drawing units.</summary>
    public sealed class DuctSegment
    {
        /// <summary>Whether the segment came from an MEP duct object rather
        /// than a plain line.</summary>
        public bool Mep { get; }
        /// <summary>
        /// A null layer becomes empty.
        /// </summary>
        public DuctSegment(Vec a, Vec b, string layer, int source = -1,
            bool mep = false) { A = a; B = b; Layer = layer ?? string.Empty;
            Source = source; Mep = mep; }
        public Vec A { get; }
        public Vec B { get; }
        public string Layer { get; }
        public int Source { get; }                 // read order
    }

    /// <summary>One text from the plan: where it sits, what it says, and how
    /// it is drawn, with whether it may be moved.</summary>
    public sealed class DuctPlanText
    {
        /// <summary>
        /// NaN means the angle, height or width was not given.
        /// </summary>
        public DuctPlanText(Vec at, string text, double angle = double.NaN,
            double height = double.NaN, double width = double.NaN,
            bool movable = true)
        { At = at; Text = text ?? string.Empty; Angle = angle;
          Height = height; Width = width; Movable = movable; }
        public double Height { get; }
        public double Width { get; }
        public bool Movable { get; }
        public double Angle { get; }
        public Vec At { get; }
        public string Text { get; }
    }

    /// <summary>Everything pulled out of the drawing, as plain geometry. AutoCAD
    /// stops here; the graph and the planner see numbers and words.</summary>
    public sealed class DuctInput
    {
        public bool NoFlex { get; set; }
        /// <summary>The work view's two corners.</summary>
        public (Vec, Vec)? View { get; set; }
        public List<DuctSegment> Segments { get; } = new();
        public List<DuctPlanText> Texts { get; } = new();
        /// <summary>
        /// The report also falls back to 12 when this is zero or negative.
        /// </summary>
        public double UnitsPerFoot { get; set; } = 12.0;
        public string PlotScale { get; set; } = "1/4\" = 1'-0\"";
        /// <summary>Fittings and equipment from the drawing's own libraries.</summary>
        public DuctFittings Fittings { get; set; } = new();
        public List<DuctBlock> Blocks { get; } = new();
        /// <summary>The sizes that showed as numbers, keyed by the text's
        /// index into Texts.</summary>
        public Dictionary<int, DuctSize> TypedSizes { get; } = new();
        /// <summary>Answers to crossing questions, keyed by the crossing's key.</summary>
        public Dictionary<string, string> CrossingAnswers { get; }
            = new(System.StringComparer.Ordinal);
        /// <summary>▲/▼ ticks found on the drawing.</summary>
        public List<DuctRiseDrop> RisesDrops { get; } = new();
        public HashSet<int> BlockSources { get; } = new();
        public Dictionary<int, HashSet<int>> BlockTexts { get; }
            = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<int>>();
        /// <summary>Everything else left on the duct layers as single lines,
        /// with their layer.</summary>
        public List<(Vec A, Vec B, string Layer)> OtherLines { get; } = new();
    }

    /// <summary>A ▲ or ▼ on a run: where it stands, which way, and the note
    /// that goes with it.</summary>
    public sealed class DuctRiseDrop
    {
        /// <param name="noteText">Index of the block's own note text, or -1.</param>
        public DuctRiseDrop(Vec at, bool rise, bool atEnd, string description,
            string note = null, bool nearTwo = false, int noteText = -1)
        { At = at; Rise = rise; AtEnd = atEnd; Description = description ?? string.Empty;
          Note = note; NearTwo = nearTwo; NoteText = noteText; }
        /// <summary>Index into the input's texts: the block's own note for
        /// this tick.</summary>
        public int NoteText { get; }
        public Vec At { get; }
        /// <summary>
        /// The only settable member, so the direction can be changed after the tick is made.
        /// </summary>
        public bool Rise { get; set; }
        /// <summary>Which end of A-B the tick is nearer.</summary>
        public bool AtEnd { get; }
        public string Description { get; }
        /// <summary>The tick's own record; null is the operator's click.</summary>
        public string Note { get; }
        public bool NearTwo { get; }
        /// <summary>
        /// True exactly when Note is null. An empty note is not a click.
        /// </summary>
        public bool Clicked => Note == null;
    }

    /// <summary>A filled triangle on a layer.</summary>
    public sealed class DuctFill
    {
        public DuctFill(Vec a, Vec b, Vec c, string layer)
        { A = a; B = b; C = c; Layer = layer ?? string.Empty; }
        public Vec A { get; }
        public Vec B { get; }
        public Vec C { get; }
        public string Layer { get; }
    }

    /// <summary>One delivery run: a path of edges with its length and
    /// midpoint.</summary>
    public sealed class DuctRun
    {
        internal DuctRun(int index, List<DuctEdge> edges, string description,
            double length, Vec mid)
        { Index = index; Edges = edges; Description = description;
          Length = length; Mid = mid; }
        public int Index { get; }
        public List<DuctEdge> Edges { get; }
        public string Description { get; }
        /// <summary>
        /// In drawing units. LengthText rounds to whole feet half-to-even and gives at least 1 ft:
        /// 126 units at 12 a foot is 10.5, which gives "10 ft".
        /// </summary>
        public double Length { get; }
        public Vec Mid { get; }
        /// <summary>At least a foot, where <c>"0 ft"</c> helps nobody.</summary>
        public string LengthText(double unitsPerFoot) =>
            Math.Max(1, Math.Round(Length / (unitsPerFoot > 0 ? unitsPerFoot : 12))).ToString(System.Globalization.CultureInfo.InvariantCulture) + " ft";
    }

    /// <summary>A crossing of two ducts whose lower side has to be asked. An
    /// answer of "A" or "B" keyed by this crossing replays it on the next
    /// generation.</summary>
    public sealed class DuctCrossing
    {
        /// <summary>
        /// Answers must equal these exactly. Anything else, a lowercase "a" included, leaves the
        /// crossing unanswered.
        /// </summary>
        public const string LowerIsA = "A";
        public const string LowerIsB = "B";
        internal DuctCrossing(string key, Vec at, DuctEdge a, DuctEdge b,
            DuctSize sizeA, DuctSize sizeB, DuctSizeForm form = null)
        { Form = form ?? DuctSizeForm.Default; Key = key; At = at;
          EdgeA = a; EdgeB = b;
          SizeA = sizeA; SizeB = sizeB; }
        /// <summary>
        /// The key that CrossingAnswers is looked up by.
        /// </summary>
        public string Key { get; }
        public Vec At { get; }
        public DuctEdge EdgeA { get; }
        public DuctEdge EdgeB { get; }
        public DuctSize SizeA { get; }
        public DuctSize SizeB { get; }
        /// <summary>How the sizes are written in the question.</summary>
        public DuctSizeForm Form { get; }
        public string NameA => DuctText.DuctName(Form.Write(SizeA), EdgeA.Layer);
        public string NameB => DuctText.DuctName(Form.Write(SizeB), EdgeB.Layer);
        public string Description => NameA + " crosses " + NameB;
    }

    /// <summary>One piece of a label: its plan line, as given.</summary>
    public readonly struct DuctLine
    {
        public DuctLine(Vec a, Vec b, string layer)
        { A = a; B = b; Layer = layer; }
        public Vec A { get; }
        public Vec B { get; }
        public string Layer { get; }
    }

    /// <summary>One circular-elbow arc, as given: center, radius, and the two
    /// angles in AutoCAD's own convention - a counter-clockwise sweep from the
    /// start to the end.</summary>
    public readonly struct DuctArc
    {
        public DuctArc(Vec center, double radius, double start, double end,
            string layer)
        { Center = center; Radius = radius; Start = start; End = end; Layer = layer; }
        public Vec Center { get; }
        public double Radius { get; }
        /// <summary>
        /// Start and End are in radians, since the end points use Math.Cos and Math.Sin.
        /// </summary>
        public double Start { get; }
        public double End { get; }
        public string Layer { get; }

        /// <summary>Where the sweep's ends sit.</summary>
        public Vec StartPoint => Center + new Vec(Math.Cos(Start), Math.Sin(Start)) * Radius;
        public Vec EndPoint => Center + new Vec(Math.Cos(End), Math.Sin(End)) * Radius;

        /// <summary>The counter-clockwise sweep from start to end, brought
        /// into 0 to 2π.</summary>
        public double Sweep
        {
            // For example, a start of 350° and an end of 10° gives -340°, then 20°. Equal angles
            // give 0, not a full turn.
            get { var s = End - Start; while (s < 0) s += 2 * Math.PI;
                while (s > 2 * Math.PI) s -= 2 * Math.PI; return s; }
        }
    }

    /// <summary>A block's plan extents, with its name and layer.</summary>
    public sealed class DuctBlock
    {
        /// <summary>
        /// The corners are put in order, so any two opposite corners can be passed.
        /// </summary>
        public DuctBlock(Vec min, Vec max, string name, string layer)
        { Min = new Vec(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y));
          Max = new Vec(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y));
          Name = name ?? string.Empty; Layer = layer ?? string.Empty; }
        public Vec Min { get; }
        public Vec Max { get; }
        public string Name { get; }
        public string Layer { get; }
        public Vec Center => (Min + Max) * 0.5;
        /// <summary>
        /// 0 inside or on the box. Otherwise it is the distance to the nearest edge: a point 3 to
        /// the right and 4 above gives 5.
        /// </summary>
        public double Distance(Vec p)
        {
            double dx = Math.Max(0, Math.Max(Min.X - p.X, p.X - Max.X));
            double dy = Math.Max(0, Math.Max(Min.Y - p.Y, p.Y - Max.Y));
            return Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Grow widens every side by the same amount, and points on the boundary count as inside.
        /// </summary>
        public bool Contains(Vec p, double grow = 0)
            => p.X >= Min.X - grow && p.X <= Max.X + grow
            && p.Y >= Min.Y - grow && p.Y <= Max.Y + grow;
        /// <summary>
        /// Four sides, counter-clockwise from Min, with the last one closing back to Min.
        /// </summary>
        public IEnumerable<(Vec A, Vec B)> Edges()
        {
            var c = new[] { Min, new Vec(Max.X, Min.Y), Max, new Vec(Min.X, Max.Y) };
            for (int i = 0; i < 4; i++) yield return (c[i], c[(i + 1) % 4]);
        }
    }
}
