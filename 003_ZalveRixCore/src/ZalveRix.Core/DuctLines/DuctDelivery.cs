using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.DuctLines
{
    /// <summary>The sizing plan over a duct graph: the sizes per edge, the
    /// runs left unsized or skipped, and the crossings to ask about.</summary>
    public sealed class DuctPlan
    {
        /// <summary>
        /// Starts as DuctSizeForm.Default, and only this assembly can replace it.
        /// </summary>
        public DuctSizeForm Form { get; internal set; } = DuctSizeForm.Default;
        /// <summary>
        /// Each edge has at most one size, because a second write to the same edge replaces the
        /// first.
        /// </summary>
        public Dictionary<DuctEdge, DuctSize> Sizes { get; } = new();
        public List<DuctRun> UnsizedRuns { get; } = new();
        public List<DuctRun> Skipped { get; } = new();
        public List<DuctCrossing> Crossings { get; } = new();
        public Dictionary<int, DuctEdge> LabelEdges { get; } = new();
        /// <summary>
        /// Only this assembly builds a plan, and the graph it covers is fixed when the plan is
        /// made.
        /// </summary>
        internal DuctPlan(DuctGraph graph) { Graph = graph; }
        public DuctGraph Graph { get; }

        /// <summary>The crossings with no "A" or "B" answer in the input.</summary>
        public IEnumerable<DuctCrossing> Unanswered(DuctInput input) =>
            Crossings.Where(c => !input.CrossingAnswers.TryGetValue(c.Key, out var a)
                || (a != DuctCrossing.LowerIsA && a != DuctCrossing.LowerIsB));
    }

    /// <summary>
    /// Every collection starts empty and cannot be replaced, only filled. The report reads the
    /// positions and distances in these lists in drawing units and divides by UnitsPerFoot where it
    /// words them in feet.
    /// </summary>
    public sealed class DuctResult
    {
        /// <summary>
        /// Can be null. TypedSizeLines then gives no lines.
        /// </summary>
        public DuctPlan Plan { get; internal set; }
        /// <summary>Set when the run was refused: the drawing is returned
        /// exactly as it came in, and the reason says why.</summary>
        public bool Refused { get; internal set; }
        /// <summary>
        /// Only has meaning while Refused is set.
        /// </summary>
        public string RefusedReason { get; internal set; }
        public int DrawnPieces { get; internal set; }
        public int KeptSingleLines { get; internal set; }
        public double LabelHeight { get; internal set; }
        public List<DuctLine> Lines { get; } = new();
        public List<DuctArc> Arcs { get; } = new();
        public List<DuctArc> Vanes { get; } = new();
        public List<string> Problems { get; } = new();
        /// <summary>Where each problem stands.</summary>
        public List<(string Text, Vec At)> ProblemPlaces { get; } = new();
        /// <summary>The sources the result's own pieces came from.</summary>
        public HashSet<int> DrawnSources { get; } = new();
        public List<DuctLabel> Labels { get; } = new();
        public List<DuctOutletLink> Connected { get; } = new();
        public List<DuctDamper> Dampers { get; } = new();
        public List<Vec> MainEndDampers { get; } = new();
        public List<Vec> MainEndGrilles { get; } = new();
        public List<Vec> VavTaps { get; } = new();
        public List<DuctPolyline> Polylines { get; } = new();
        public List<DuctBlock> NotReached { get; } = new();
        /// <summary>
        /// The distance is in drawing units. The report turns it into feet or inches with Short.
        /// </summary>
        public List<(Vec At, double Degrees, DuctBlock Block)> ShortEnds { get; } = new();
        public List<Vec> OpenEnds { get; } = new();
        public List<Vec> CappedEnds { get; } = new();
        /// <summary>
        /// The report uses only the count of these.
        /// </summary>
        public List<(Vec At, double Angle)> NeckDrops { get; } = new();
        /// <summary>Centerline endpoints left dangling.</summary>
        public List<Vec> BrokenEnds { get; } = new();
        /// <summary>Indices into the input's RisesDrops.</summary>
        public List<int> ShaftRisesDrops { get; } = new();
        public List<(int TextIndex, double Distance)> FarNotes { get; } = new();
        public List<(Vec At, double Distance, double Crossing)> TightTaps { get; } = new();
        public List<(Vec At, DuctSize A, DuctSize B)> UnbuildableTaps { get; } = new();
        public List<(Vec At, string Note)> CorridorCrossings { get; } = new();
        public List<int> FloorRisesDrops { get; } = new();
        public List<int> NoNoteRisesDrops { get; } = new();
        public List<(Vec At, Vec To, double Distance)> CutBackEnds { get; } = new();
        public List<(Vec A, Vec B)> OpenMouths { get; } = new();
        /// <summary>
        /// Each entry is reported as a note at its place, and the tag itself is left where it is.
        /// </summary>
        public List<(string Text, Vec At)> TagsCrossed { get; } = new();
        public List<DuctFill> Fills { get; } = new();
        public List<int> RisesDropsDrawn { get; } = new();
        public List<Vec> Takeoffs { get; } = new();
        public List<DuctCheckLine> Checks { get; } = new();
        public List<int> NoDestinationRisesDrops { get; } = new();
        public List<(int Token, Vec At, double Height, double Terms, Vec Nearby)> RiseBoxes { get; }
            = new();
        public Dictionary<int, Vec> ShaftWallCrossings { get; } = new();
        public List<(string Text, Vec At)> Notes { get; } = new();
        public List<(Vec At, double Angle)> SharedSeams { get; } = new();
        /// <summary>Where sizes changed on a moved label's trajectory, old
        /// size to new.</summary>
        public List<(Vec LabelEnd, Vec Change, DuctSize From, DuctSize To, double FaceAngle)>
            MovedSizeChanges { get; }
            = new();
        /// <summary>
        /// Rise/drop indices in this set are dropped from the plain rise/drop lines the report adds
        /// after its checks.
        /// </summary>
        public HashSet<int> CheckedRisesDrops { get; } = new();
        public List<(Vec LabelEnd, Vec From)> MovedTakeoffs { get; }
            = new();
        /// <summary>Which handed-in text indices the rewrite painted out.</summary>
        public List<int> DroppedTexts { get; } = new();
    }

    /// <summary>One label write, as asked.</summary>
    public sealed class DuctLabel
    {
        /// <summary>
        /// Size is only carried for a typed size. Leave textIndex negative for one so that Typed
        /// holds.
        /// </summary>
        internal DuctLabel(int textIndex, string text, Vec at, double angle,
            double height, double length, bool inside, Vec leaderTip, Vec leaderEnd,
            bool clear, int runIndex = -1, string layer = "",
            DuctSize size = null, bool repeat = false, bool neck = false)
        { Neck = neck; Size = size; Repeat = repeat; RunIndex = runIndex;
          // A null layer becomes empty, so Layer is never null.
          Layer = layer ?? string.Empty; TextIndex = textIndex; Text = text; At = at; Angle = angle;
          Height = height; Length = length; Inside = inside;
          LeaderTip = leaderTip; LeaderEnd = leaderEnd; Clear = clear; }
        public int TextIndex { get; }                  // -1 for a typed size

        /// <summary>Which run this label answers.</summary>
        public int RunIndex { get; }
        /// <summary>The drawing's own layer for the label.</summary>
        public string Layer { get; }

        /// <summary>
        /// Any negative index counts as typed, not only -1.
        /// </summary>
        public bool Typed => TextIndex < 0;
        /// <summary>
        /// The report counts repeat and neck labels on their own. A typed label that is also a
        /// repeat or neck label is not counted among "sizes you typed".
        /// </summary>
        public bool Repeat { get; }
        public bool Neck { get; }
        public DuctSize Size { get; }                  // carried, when typed
        public string Text { get; }
        public Vec At { get; }
        public double Angle { get; }
        public double Height { get; }
        public double Length { get; }
        /// <summary>
        /// When this is false, the label sits beside the duct with a leader from LeaderTip to
        /// LeaderEnd.
        /// </summary>
        public bool Inside { get; }
        public Vec LeaderTip { get; }
        public Vec LeaderEnd { get; }
        public bool Clear { get; }
    }
}
