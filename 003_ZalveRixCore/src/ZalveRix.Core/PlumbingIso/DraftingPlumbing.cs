/*
 * Holds the data that moves from a surveyed plumbing plan to an isometric diagram. Plan items such
 * as pipe segments, fixtures, text, circles and symbol zones are gathered into an IsoInput.
 * IsoInput.Shifted moves the whole input by one offset. IsoSetup keeps the user's diagram settings
 * and round-trips them through JSON, falling back to defaults for anything missing or invalid. The
 * output types (lines, text items, marks, checks and records) are collected in an IsoDiagram, and
 * IsoLine.Pieces cuts a line around its break intervals.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// One straight pipe run from A to B in survey units, tagged with its system and source layer.
    /// </summary>
    public sealed class PipeSegment
    {
        public PipeSegment(Vec a, Vec b, PipeSystem system, string layer = "", string? size = null)
        {
            // A null layer becomes empty but is not trimmed, unlike the strings of FixturePoint
            // and PlanText.
            A = a; B = b; System = system; Layer = layer ?? string.Empty;
            // A blank or whitespace-only size is stored as null, and any other size is trimmed, so
            // " 4\" " is stored as "4\"".
            Size = string.IsNullOrWhiteSpace(size) ? null : size!.Trim();
        }
        public Vec A { get; }
        public Vec B { get; }
        public PipeSystem System { get; }
        public string Layer { get; }

        /// <summary>The size the plan carries for it, or none.</summary>
        public string? Size { get; }
    }

    /// <summary>
    /// A located item with its bounding box, used for both fixtures and cleanouts in IsoInput;
    /// every string is stored trimmed and never null.
    /// </summary>
    public sealed class FixturePoint
    {
        public FixturePoint(Vec at, string label, Vec min, Vec max, string name = "", string layer = "")
        {
            Layer = (layer ?? string.Empty).Trim();
            At = at; Label = (label ?? string.Empty).Trim(); Min = min; Max = max; Name = (name ?? string.Empty).Trim();
        }
        public Vec At { get; }
        public string Label { get; }
        public string Name { get; }
        public string Layer { get; }
        public Vec Min { get; }
        public Vec Max { get; }
    }

    /// <summary>One line of the survey's own plan text.</summary>
    public sealed class PlanText
    {
        /// <summary>
        /// Pointer and corner are optional points that stay null when the source gives none.
        /// </summary>
        public PlanText(Vec at, string text, string layer = "",
            Vec? pointer = null, double height = 0, Vec? corner = null)
        {
            Corner = corner;
            At = at; Text = (text ?? string.Empty).Trim(); Layer = layer ?? string.Empty;
            Pointer = pointer;
            // Zero, negative and NaN heights all fail the comparison and are stored as 0, so 0
            // always means no height was given.
            Height = height > 0 ? height : 0;
        }
        public Vec? Corner { get; }

        /// <summary>The plan's text height, or zero where the source gives none.</summary>
        public double Height { get; }
        public Vec At { get; }
        public string Text { get; }
        public string Layer { get; }
        public Vec? Pointer { get; }

        /// <summary>A stack note (UP, DN, VTR …), a continuation (TO BLDG SEWER …), or neither.</summary>
        public TextKind Kind => IsoBuilder.IsStackNote(Text) ? TextKind.Stack
            : IsoBuilder.IsContinuationNote(Text) ? TextKind.Full : TextKind.None;
    }

    /// <summary>
    /// A circle found on the plan, with the pipe system it was assigned to.
    /// </summary>
    public sealed class PlanCircle
    {
        public PlanCircle(Vec center, double radius, PipeSystem system)
        {
            Center = center; Radius = radius; System = system;
        }
        public Vec Center { get; }
        public double Radius { get; }
        public PipeSystem System { get; }
    }

    /// <summary>
    /// An axis-aligned box from Min to Max covering a drawn symbol, tagged with its pipe system.
    /// </summary>
    public sealed class SymbolZone
    {
        public SymbolZone(Vec min, Vec max, PipeSystem system)
        {
            Min = min; Max = max; System = system;
        }
        public Vec Min { get; }
        public Vec Max { get; }
        public PipeSystem System { get; }
    }

    /// <summary>
    /// Everything read from one plan for a single diagram, plus the numeric settings that scale it.
    /// </summary>
    public sealed class IsoInput
    {
        public DiagramKind Kind { get; set; }
        public List<PipeSegment> Pipes { get; } = new List<PipeSegment>();
        public List<FixturePoint> Fixtures { get; } = new List<FixturePoint>();
        public List<PlanText> Texts { get; } = new List<PlanText>();
        public List<PlanCircle> Circles { get; } = new List<PlanCircle>();
        public List<FixturePoint> Cleanouts { get; } = new List<FixturePoint>();
        public List<SymbolZone> Symbols { get; } = new List<SymbolZone>();
        public List<PlanLeader> Leaders { get; } = new List<PlanLeader>();
        public List<PlanPart> Parts { get; } = new List<PlanPart>();
        public List<KeynoteMarker> Markers { get; } = new List<KeynoteMarker>();
        public KeynoteList Keynotes { get; set; } = KeynoteList.None;

        /// <summary>Survey units per foot.</summary>
        public double UnitsPerFoot { get; set; } = 12.0;
        /// <summary>
        /// The default matches IsoSetup.DefaultRiserLengthFt.
        /// </summary>
        public double RiserLengthFt { get; set; } = 3.0;
        /// <summary>
        /// Left at 0 unless set; only positive plan text heights are kept in PlanText.
        /// </summary>
        public double TextHeight { get; set; }
        public bool WaterClosetBranchCleanout { get; set; }

        /// <summary>
        /// A copy of this input with everything moved by one vector. The lists
        /// are copied so the caller's own items are left untouched.
        /// </summary>
        public IsoInput Shifted(Vec offset)
        {
            // The scalar settings are copied as they are, and Keynotes is the same object, not a
            // duplicate, so only the listed items get new instances.
            var copy = new IsoInput
            {
                Kind = Kind,
                UnitsPerFoot = UnitsPerFoot,
                RiserLengthFt = RiserLengthFt,
                TextHeight = TextHeight,
                Keynotes = Keynotes,
                WaterClosetBranchCleanout = WaterClosetBranchCleanout
            };
            // Both endpoints move by the offset. The size is passed again, and the constructor
            // re-trims it without change.
            foreach (var s in Pipes)
                copy.Pipes.Add(new PipeSegment(s.A + offset, s.B + offset, s.System, s.Layer, s.Size));
            foreach (var f in Fixtures)
                copy.Fixtures.Add(new FixturePoint(f.At + offset, f.Label,
                    f.Min + offset, f.Max + offset, f.Name, f.Layer));
            // Only the optional points that exist are shifted, so a null pointer or corner stays
            // null, and the text height is carried over.
            foreach (var t in Texts)
                copy.Texts.Add(new PlanText(t.At + offset, t.Text, t.Layer,
                    t.Pointer is null ? (Vec?)null : t.Pointer.Value + offset, t.Height,
                    t.Corner is null ? (Vec?)null : t.Corner.Value + offset));
            // Only positions move; the keynote number and marker radius stay the same.
            foreach (var m in Markers)
                copy.Markers.Add(new KeynoteMarker(
                    m.At + offset, m.Number, m.Radius,
                    m.Pointers.Select(p => p + offset)));
            foreach (var l in Leaders)
                copy.Leaders.Add(new PlanLeader(l.Arrow + offset, l.Tail + offset));
            // A translation keeps the radius, so only the center is offset.
            foreach (var ci in Circles)
                copy.Circles.Add(new PlanCircle(ci.Center + offset, ci.Radius, ci.System));
            // Cleanouts are rebuilt the same way as fixtures, moving the point and both box
            // corners.
            foreach (var cl in Cleanouts)
                copy.Cleanouts.Add(new FixturePoint(cl.At + offset, cl.Label,
                    cl.Min + offset, cl.Max + offset, cl.Name, cl.Layer));
            foreach (var sy in Symbols)
                copy.Symbols.Add(new SymbolZone(sy.Min + offset, sy.Max + offset, sy.System));
            // Parts keep their name, layer and tag, and only their point and box move.
            foreach (var p in Parts)
                copy.Parts.Add(new PlanPart(p.At + offset, p.Min + offset, p.Max + offset,
                    p.Name, p.Layer, p.Tag));
            return copy;
        }
    }

    /// <summary>
    /// The user's diagram settings, saved and restored as JSON. The two layer lists start as null
    /// until they are set or loaded.
    /// </summary>
    public sealed class IsoSetup
    {
        public DiagramKind Kind { get; set; }
        public List<string> WasteLayers { get; set; }
        public List<string> WaterLayers { get; set; }
        public bool SeveralFloors { get; set; }
        public double RiserLengthFt { get; set; } = 3.0;
        /// <summary>
        /// These constants restate the default riser height and the default water-closet branch
        /// cleanout flag.
        /// </summary>
        public const double DefaultRiserLengthFt = 3.0;
        public const bool DefaultWaterClosetBranchCleanout = false;

        /// <summary>The chosen plan's scale, as the name the scale carries.</summary>
        public string PlotScale { get; set; } = "1/4\" = 1'-0\"";
        public List<IsoFloor> Floors { get; } = new List<IsoFloor>();

        /// <summary>The gap between two floors, in feet.</summary>
        public double FloorSpacingFt { get; set; } = 8.0;

        /// <summary>
        /// Any kind other than Waste gets the water list, and either list may be null if it was
        /// never set or loaded.
        /// </summary>
        public List<string> LayersFor(DiagramKind kind) =>
            kind == DiagramKind.Waste ? WasteLayers : WaterLayers;

        /// <summary>
        /// Layer names pass through WallLayers.Clean before they are stored, so loaded and set
        /// lists are normalized the same way.
        /// </summary>
        public void SetLayers(DiagramKind kind, IEnumerable<string> layers)
        {
            var clean = WallLayers.Clean(layers);
            if (kind == DiagramKind.Waste) WasteLayers = clean; else WaterLayers = clean;
        }

        /// <summary>
        /// Writes the setup as canonical JSON. The doubles are written as round-trip "R" strings in
        /// the invariant culture, so 3.5 is stored as "3.5" and parses back exactly in any locale.
        /// </summary>
        public string ToJson()
        {
            var o = new JsonObject();
            o.Add("version", 1L);
            o.Add("kind", Kind == DiagramKind.Waste ? "waste" : "water");
            // A null layer list is left out, so FromJson also leaves that list null.
            if (WasteLayers != null) o.Add("wasteLayers", WasteLayers.Select(n => (object)n).ToList());
            if (WaterLayers != null) o.Add("waterLayers", WaterLayers.Select(n => (object)n).ToList());
            o.Add("riserFt", RiserLengthFt.ToString("R", CultureInfo.InvariantCulture));
            // The scale is normalized through IsoLabels.Scale, so the name that is saved is the
            // one that scale carries.
            o.Add("plotScale", IsoLabels.Scale(PlotScale).Name);
            o.Add("severalFloors", SeveralFloors);
            o.Add("floorSpacingFt", FloorSpacingFt.ToString("R", CultureInfo.InvariantCulture));
            o.Add("floors", Floors.Select(f => (object)f.ToJsonObject()).ToList());
            return Licensing.LicenseJson.Canonical(o);
        }

        /// <summary>
        /// Every field is optional. A field that is missing, has the wrong type or fails validation
        /// keeps the default from new IsoSetup().
        /// </summary>
        public static IsoSetup FromJson(string json)
        {
            var s = new IsoSetup();
            // Empty or whitespace input gives a default setup without parsing.
            if (string.IsNullOrWhiteSpace(json)) return s;
            // A FormatException thrown anywhere in this block throws away the fields already read
            // and returns a fresh default setup; other exception types are not caught here.
            try
            {
                // A root that is not a JSON object also gives the defaults.
                if (!(Licensing.LicenseJson.Parse(json) is JsonObject o)) return s;
                // Only the exact, case-sensitive string "water" selects Water, so "Water" or a
                // missing kind gives Waste.
                s.Kind = string.Equals(o.Get("kind") as string, "water", StringComparison.Ordinal)
                    ? DiagramKind.Water : DiagramKind.Waste;
                if (o.Get("wasteLayers") is List<object> wl) s.WasteLayers = WallLayers.Clean(wl.OfType<string>());
                if (o.Get("waterLayers") is List<object> wtl) s.WaterLayers = WallLayers.Clean(wtl.OfType<string>());
                // A scale that is not recognized keeps the default plot scale; a known one is
                // stored under its canonical name.
                if (o.Get("plotScale") is string scale && IsoLabels.IsScale(scale))
                    s.PlotScale = IsoLabels.Scale(scale).Name;
                // The riser height is stored as a string and must both parse and pass ValidRiser.
                // For example, "0.25" parses but is below half a foot, so the height stays 3.0.
                if (o.Get("riserFt") is string r && double.TryParse(r,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var ft)
                    && ValidRiser(ft))
                    s.RiserLengthFt = ft;
                // Only a real JSON boolean is accepted here; a string such as "true" is ignored.
                if (o.Get("severalFloors") is bool sf) s.SeveralFloors = sf;
                // The floor gap follows the same pattern as the riser, checked by
                // IsoFloor.ValidSpacing.
                if (o.Get("floorSpacingFt") is string fs && double.TryParse(fs,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var fgap)
                    && IsoFloor.ValidSpacing(fgap))
                    s.FloorSpacingFt = fgap;
                // Entries that are not objects are skipped, and floors that
                // IsoFloor.FromJsonObject rejects with null are dropped.
                if (o.Get("floors") is List<object> fl)
                    foreach (var fo in fl.OfType<JsonObject>())
                    {
                        var floor = IsoFloor.FromJsonObject(fo);
                        if (floor != null) s.Floors.Add(floor);
                    }
            }
            catch (FormatException) { return new IsoSetup(); }
            return s;
        }

        /// <summary>The riser height's limits: half a foot to twenty feet.</summary>
        public static bool ValidRiser(double ft) => !double.IsNaN(ft) && ft >= 0.5 && ft <= 20.0;
    }

    /// <summary>
    /// One drawn line of the diagram, holding endpoints, system, kind and optional break intervals.
    /// </summary>
    public sealed class IsoLine
    {
        internal IsoLine(Vec a, Vec b, PipeSystem system, IsoLineKind kind)
        { A = a; B = b; System = system; Kind = kind; }

        /// <summary>
        /// Where the line is interrupted, as fractions of its length from A to B.
        /// </summary>
        public List<(double From, double To)> Breaks { get; } = new List<(double, double)>();

        public Vec A { get; internal set; }
        public Vec B { get; internal set; }
        public PipeSystem System { get; }

        /// <summary>
        /// Produces the visible parts of the line, skipping the break intervals in order of From.
        /// For example, breaks (0.2,0.4) and (0.3,0.5) give the piece 0 to 0.2, then the second
        /// break starts before 0.4 and adds no piece, moving the position to 0.5, and the last
        /// piece runs 0.5 to 1.
        /// </summary>
        public IEnumerable<(Vec A, Vec B)> Pieces()
        {
            double at = 0;
            foreach (var br in Breaks.OrderBy(b => b.From))
            {
                double s = br.From, e = br.To;
                // The 1e-9 tolerance stops zero-length pieces when breaks touch or begin exactly
                // at the current position.
                if (s > at + 1e-9) yield return (A + (B - A) * at, A + (B - A) * s);
                at = Math.Max(at, e);
            }
            // A break that reaches 1 leaves no trailing piece.
            if (at < 1 - 1e-9) yield return (A + (B - A) * at, B);
        }

        /// <summary>
        /// Optional endpoints paired with their heights, or null when not set.
        /// </summary>
        public (Vec A, double ZA, Vec B, double ZB)? Space { get; internal set; }
        public IsoLineKind Kind { get; }
        public bool Tempered { get; internal set; }
        /// <summary>
        /// Only vent lines are dashed, and vent floor lines and leaders are still drawn solid.
        /// </summary>
        public bool Dashed => System == PipeSystem.Vent
            && Kind != IsoLineKind.FloorLine && Kind != IsoLineKind.Leader;
        /// <summary>
        /// The linetype name depends on system, kind and the Tempered flag together.
        /// </summary>
        public string Linetype => IsoText.LinetypeOf(System, Kind, Tempered);
    }

    /// <summary>One line of text, with the box it will occupy on the page.</summary>
    public sealed class IsoTextItem
    {
        /// <summary>
        /// When no room string is passed, Room falls back to the text itself; the kind defaults to
        /// Size.
        /// </summary>
        internal IsoTextItem(Vec at, string text, double height, double angle,
            IsoTextKind kind = IsoTextKind.Size, string room = null)
        {
            At = at; Text = text; Room = room ?? text;
            Height = height; Angle = angle; Kind = kind;
        }
        public IsoTextKind Kind { get; }
        public Vec At { get; internal set; }
        public string Text { get; }
        public string Room { get; }
        public double Height { get; }
        public double Angle { get; }
        /// <summary>
        /// The leader and pipe links are optional and set after construction.
        /// </summary>
        public IsoLine Leader { get; internal set; }
        public IsoLine Pipe { get; internal set; }
    }

    /// <summary>
    /// A square mark of side Size, or the extent of its symbol when one is given, placed around
    /// Center.
    /// </summary>
    public sealed class IsoMark
    {
        internal IsoMark(Vec center, double size)
        { Center = center; Size = size; }

        internal IsoMark(Vec center, double size, IsoSymbol symbol) : this(center, size)
        { Symbol = symbol; }
        public Vec Center { get; internal set; }
        public double Size { get; }
        public IsoSymbol Symbol { get; }
        /// <summary>
        /// Without a symbol, Lo and Hi span a square centered on Center, so Size 4 gives (-2,-2) to
        /// (2,2).
        /// </summary>
        public Vec Lo => Symbol?.Lo ?? new Vec(-Size / 2, -Size / 2);
        public Vec Hi => Symbol?.Hi ?? new Vec(Size / 2, Size / 2);

        /// <summary>
        /// Returns the four box corners in the order lo, (hi.X, lo.Y), hi, (lo.X, hi.Y), with grow
        /// added on every side. For example, Center (10,10), Size 4 and grow 1 give lo (7,7) and hi
        /// (13,13).
        /// </summary>
        internal Vec[] Outline(double grow = 0)
        {
            var lo = Center + Lo - new Vec(grow, grow);
            var hi = Center + Hi + new Vec(grow, grow);
            return new[] { lo, new Vec(hi.X, lo.Y), hi, new Vec(lo.X, hi.Y) };
        }
    }

    /// <summary>
    /// A diagram item reported as unlabeled. PlanAt is the zero vector when omitted, and Tagged
    /// defaults to true.
    /// </summary>
    public sealed class Unlabeled
    {
        public List<(Vec A, Vec B)> Pieces { get; internal set; } = new List<(Vec, Vec)>();
        internal Unlabeled(string description, Vec diagramAt, bool tagged = true,
            Vec planAt = default)
        { Description = description; DiagramAt = diagramAt; Tagged = tagged; PlanAt = planAt; }
        public Vec PlanAt { get; }
        public string Description { get; }
        public Vec DiagramAt { get; internal set; }
        public bool Tagged { get; }
    }

    /// <summary>
    /// A fixture found without a tag, with its position on both the diagram and the plan.
    /// </summary>
    public sealed class UntaggedFixture
    {
        internal UntaggedFixture(string description, Vec diagramAt, Vec planAt)
        { Description = description; DiagramAt = diagramAt; PlanAt = planAt; }
        public string Description { get; }
        public Vec DiagramAt { get; internal set; }
        public Vec PlanAt { get; }
    }

    /// <summary>
    /// A finding to be checked, placed on the diagram, with an optional plan position that defaults
    /// to the zero vector.
    /// </summary>
    public sealed class IsoCheck
    {
        internal IsoCheck(string description, Vec diagramAt, Vec planAt = default)
        { Description = description; DiagramAt = diagramAt; PlanAt = planAt; }
        public string Description { get; }
        public Vec DiagramAt { get; internal set; }
        public Vec PlanAt { get; }
    }

    /// <summary>
    /// The finished diagram: its extent from Min to Max, the lines, texts and marks to draw, and
    /// the counts, findings and records about them. Every count starts at zero except FloorCount,
    /// which starts at 1.
    /// </summary>
    public sealed class IsoDiagram
    {
        public int PlanCleanoutCount { get; internal set; }
        public int FloorCount { get; internal set; } = 1;
        public int JoinedStackCount { get; internal set; }
        public int PipeCount { get; internal set; }
        public int LabeledCount { get; internal set; }
        public int FixtureCount { get; internal set; }
        public int StackCount { get; internal set; }
        public Vec Min { get; internal set; }
        public Vec Max { get; internal set; }
        public List<IsoLine> Lines { get; } = new List<IsoLine>();
        public List<IsoTextItem> Texts { get; } = new List<IsoTextItem>();
        public List<IsoMark> Marks { get; } = new List<IsoMark>();
        public List<Unlabeled> Unlabeled { get; } = new List<Unlabeled>();
        public List<UntaggedFixture> Untagged { get; } = new List<UntaggedFixture>();
        public List<UntaggedFixture> GuessedTags { get; } = new List<UntaggedFixture>();
        /// <summary>
        /// Pairs of a fixture name and its code cleanout state.
        /// </summary>
        public List<(string Fixture, CodeCleanoutState State)> CodeCleanouts { get; } = new List<(string, CodeCleanoutState)>();
        /// <summary>
        /// Each cleanout position with two flags, Attributed and CodePass.
        /// </summary>
        public List<(Vec At, bool Attributed, bool CodePass)> CleanoutSpots { get; }
            = new List<(Vec, bool, bool)>();
        public List<IsoCheck> Checks { get; } = new List<IsoCheck>();
        public List<string> PartsListed { get; } = new List<string>();
        public List<IsoPart> Parts { get; } = new List<IsoPart>();
        public int KeynotesRead { get; internal set; }
        public List<string> UnreadKeynotes { get; } = new List<string>();
        public List<string> StacksToCheck { get; } = new List<string>();
        public List<(string, string)> Relabels { get; } = new List<(string, string)>();
        public int CleanoutCount { get; internal set; }
        public List<IsoPipeRecord> PipeRecords { get; } = new List<IsoPipeRecord>();
        public List<IsoFixtureRecord> FixtureRecords { get; } = new List<IsoFixtureRecord>();
        public List<IsoStackRecord> StackRecords { get; } = new List<IsoStackRecord>();
        public int ValvesNotDrawn { get; internal set; }
        public int EquipmentNotDrawn { get; internal set; }
        public int ContinuationCount { get; internal set; }
        public string PartTemplatePath { get; internal set; } = string.Empty;
    }

    /// <summary>
    /// One pipe entry for the diagram's records. Unlike PipeSegment, the size is stored as given,
    /// and only a null floor is turned into empty.
    /// </summary>
    public sealed class IsoPipeRecord
    {
        public IsoPipeRecord(Vec a, Vec b, PipeSystem system, string size, string floor = "")
        { A = a; B = b; System = system; Size = size; Floor = floor ?? string.Empty; }
        public Vec A { get; }
        public Vec B { get; }
        public PipeSystem System { get; }
        public string Size { get; }
        public string Floor { get; internal set; }
    }

    /// <summary>
    /// A stack placed on the diagram, linking its plan point, direction flag, drawn line and note
    /// text. FloorIndex stays 0 unless it is set.
    /// </summary>
    public sealed class IsoStackRecord
    {
        internal IsoStackRecord(Vec planAt, PipeSystem system, bool down,
            IsoLine line, IsoTextItem note)
        { PlanAt = planAt; System = system; Down = down; Line = line; Note = note; }
        public Vec PlanAt { get; }
        public PipeSystem System { get; }
        public bool Down { get; }
        public IsoLine Line { get; }
        public IsoTextItem Note { get; }
        public int FloorIndex { get; internal set; }
    }

    /// <summary>
    /// One fixture entry for the records, where a null label or floor becomes an empty string.
    /// </summary>
    public sealed class IsoFixtureRecord
    {
        public IsoFixtureRecord(Vec at, string label, string floor = "")
        { At = at; Label = label ?? string.Empty; Floor = floor ?? string.Empty; }
        public Vec At { get; }
        public string Label { get; }
        public string Floor { get; internal set; }
    }
}
