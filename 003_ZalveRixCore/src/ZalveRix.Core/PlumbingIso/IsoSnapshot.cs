/*
 * Records the settings a diagram was built with, plus a snapshot of its pipes and fixtures, so
 * both can be saved and compared later. The settings are written to JSON and read back one field
 * at a time: a field that is missing or fails its check keeps the default declared on its
 * property. IsoSnapshot keys each pipe and each fixture by floor and by rounded position rather
 * than by any id. IsoDiff sets two snapshots side by side to count pipes that stayed the same,
 * changed size, appeared or disappeared, and names the fixtures that were added or removed by
 * their tag text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;
using ZalveRix.Core.Licensing;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// The settings a diagram was built with and what it showed, written down,
    /// so it can be rebuilt the same way and compared against what it shows
    /// later to say what changed.
    /// </summary>
    public sealed class IsoSource
    {
        public DiagramKind Kind { get; set; }
        public List<string> Layers { get; } = new List<string>();
        /// <summary>
        /// These initial values are what FromJson leaves in place when the saved field is absent or
        /// rejected by its check.
        /// </summary>
        public double RiserLengthFt { get; set; } = 3.0;
        public string PlotScale { get; set; } = "1/4\" = 1'-0\"";
        public double FloorSpacingFt { get; set; } = 8.0;
        public List<IsoFloor> Floors { get; } = new List<IsoFloor>();
        /// <summary>The drawing unit the plan was read in, so the attachments
        /// are placed the same way again.</summary>
        public double UnitsPerFoot { get; set; } = 12.0;
        /// <summary>Where the built diagram's corner was, in the drawing it
        /// was built beside.</summary>
        public Vec Corner { get; set; }
        /// <summary>The lower-left corner of the plan's own drawing.</summary>
        public Vec DrawnExtentsMin { get; set; }
        public IsoSnapshot Snapshot { get; set; } = new IsoSnapshot();

        /// <summary>
        /// Corner, DrawnExtentsMin and Snapshot are not set here and keep their defaults. Each
        /// floor is added through Clone rather than by reference.
        /// </summary>
        public static IsoSource From(IsoSetup setup, IEnumerable<IsoFloor> floors, double unitsPerFoot)
        {
            if (setup == null) throw new ArgumentNullException(nameof(setup));
            var source = new IsoSource
            {
                Kind = setup.Kind,
                RiserLengthFt = setup.RiserLengthFt,
                PlotScale = setup.PlotScale,
                FloorSpacingFt = setup.FloorSpacingFt,
                UnitsPerFoot = unitsPerFoot,
            };
            // A null layer list from the setup is treated as no layers.
            source.Layers.AddRange(setup.LayersFor(setup.Kind) ?? new List<string>());
            foreach (var f in floors) source.Floors.Add(f.Clone());
            return source;
        }

        public string ToJson()
        {
            var o = new JsonObject();
            o.Add("version", 1L);
            // Only WasteAndVent is written as "waste"; every other kind is written as "water". On
            // reading, only an exact "water" gives DomesticWater, so a missing or unknown kind
            // reads back as WasteAndVent.
            o.Add("kind", Kind == DiagramKind.WasteAndVent ? "waste" : "water");
            o.Add("layers", Layers.Select(x => (object)x).ToList());
            o.Add("riserFt", IsoFloor.N(RiserLengthFt));
            o.Add("plotScale", IsoLabels.Scale(PlotScale).Name);
            o.Add("floorSpacingFt", IsoFloor.N(FloorSpacingFt));
            o.Add("unitsPerFoot", IsoFloor.N(UnitsPerFoot));
            o.Add("corner", new List<object> { IsoFloor.N(Corner.X), IsoFloor.N(Corner.Y) });
            o.Add("drawnMin", new List<object> { IsoFloor.N(DrawnExtentsMin.X), IsoFloor.N(DrawnExtentsMin.Y) });
            o.Add("floors", Floors.Select(f => (object)f.ToJsonObject()).ToList());
            // Each pipe is written as a two-element array of key and size, so the pairs can be
            // rebuilt in FromJson.
            o.Add("pipes", Snapshot.Pipes.Select(p => (object)new List<object> { p.Key, p.Value }).ToList());
            o.Add("fixtures", Snapshot.Fixtures.Select(x => (object)x).ToList());
            return LicenseJson.Canonical(o);
        }

        public static IsoSource? FromJson(string? json)
        {
            // Null, empty or blank input gives no source rather than an error.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // A root that is not an object, or that has no floors array, gives null.
                if (!(LicenseJson.Parse(json!) is JsonObject root) || !(root.Get("floors") is List<object> floors)) return null;
                var s = new IsoSource
                {
                    Kind = string.Equals(root.Get("kind") as string, "water", StringComparison.Ordinal)
                        ? DiagramKind.DomesticWater : DiagramKind.WasteAndVent,
                };
                // Each setting below is kept only if it parses and passes its own validity check;
                // otherwise the property default stays.
                if (root.Get("layers") is List<object> layers) s.Layers.AddRange(WallLayers.Clean(layers.OfType<string>()));
                if (IsoFloor.D(root.Get("riserFt")) is double riser && IsoSetup.ValidRiser(riser)) s.RiserLengthFt = riser;
                if (root.Get("plotScale") is string scale && IsoLabels.IsScale(scale)) s.PlotScale = IsoLabels.Scale(scale).Name;
                if (IsoFloor.D(root.Get("floorSpacingFt")) is double spacing && IsoFloor.ValidSpacing(spacing)) s.FloorSpacingFt = spacing;
                if (IsoFloor.D(root.Get("unitsPerFoot")) is double upf && upf > 0) s.UnitsPerFoot = upf;
                if (Pair(root.Get("corner")) is Vec corner) s.Corner = corner;
                if (Pair(root.Get("drawnMin")) is Vec min) s.DrawnExtentsMin = min;
                foreach (var f in floors.OfType<JsonObject>())
                {
                    var floor = IsoFloor.FromJsonObject(f);
                    if (floor != null) s.Floors.Add(floor);
                }
                if (root.Get("pipes") is List<object> pipes)
                {
                    foreach (var p in pipes.OfType<List<object>>())
                    {
                        // Entries that are not exactly two elements with a string key are skipped.
                        // A size that is not a string is stored as empty. A repeated key keeps the
                        // last size read.
                        if (p.Count == 2 && p[0] is string k) s.Snapshot.Pipes[k] = p[1] as string ?? string.Empty;
                    }
                }
                if (root.Get("fixtures") is List<object> fixtures)
                {
                    foreach (var f in fixtures.OfType<string>()) s.Snapshot.Fixtures.Add(f);
                }
                // A source with no floor that parsed is treated as unreadable. Only
                // FormatException is caught; any other exception reaches the caller.
                return s.Floors.Count > 0 ? s : null;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Both elements must convert through IsoFloor.D, otherwise the saved corner is ignored.
        /// </summary>
        static Vec? Pair(object? v)
        {
            return v is List<object> l && l.Count == 2 && IsoFloor.D(l[0]) is double x && IsoFloor.D(l[1]) is double y
                ? new Vec(x, y) : (Vec?)null;
        }
    }

    /// <summary>
    /// Every span and fixture of a diagram, keyed the same way on both sides
    /// of an edit: by where it is and what flows in it, and not by an id the
    /// machine assigned, because an id changes for everything when one thing
    /// is added.
    /// </summary>
    public sealed class IsoSnapshot
    {
        public SortedDictionary<string, string> Pipes { get; } = new SortedDictionary<string, string>(StringComparer.Ordinal);
        public SortedSet<string> Fixtures { get; } = new SortedSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Pipe ends are snapped to a half-foot grid. With 12 units per foot the grid is 6, so an
        /// end at (13, 25) becomes round(2.17), round(4.17), giving "2,4". A unitsPerFoot of zero
        /// or less is clamped to 1e-9 so the division never uses zero.
        /// </summary>
        public static IsoSnapshot Of(IsoDiagram d, double unitsPerFoot)
        {
            var s = new IsoSnapshot();
            double grid = Math.Max(unitsPerFoot, 1e-9) * 0.5;
            foreach (var p in d.PipeRecords)
            {
                string a = Key(p.A, grid), b = Key(p.B, grid);
                // The two end keys are put in ordinal order, so a pipe drawn from A to B and one
                // drawn from B to A get the same key. Pipes that share floor, system and snapped
                // ends fold into one entry, and the last one's size wins.
                string ends = p.Floor + "|" + p.System + "|" + (string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a);
                s.Pipes[ends] = p.Size ?? string.Empty;
            }
            // Fixtures are keyed on a grid twice as coarse as the pipe ends.
            foreach (var f in d.FixtureRecords) s.Fixtures.Add(f.Floor + "|" + f.Label + "|" + Key(f.At, grid * 2.0));
            return s;
        }

        /// <summary>
        /// Math.Round uses round-half-to-even by default, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        static string Key(Vec p, double grid)
            => Math.Round(p.X / grid).ToString("0", CultureInfo.InvariantCulture) + ","
                + Math.Round(p.Y / grid).ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The pipe changes and fixture changes between two snapshots of a diagram.
    /// </summary>
    public sealed class IsoDiff
    {
        public int Same { get; private set; }
        public int Changed { get; private set; }
        public int New { get; private set; }
        public int Gone { get; private set; }
        public List<string> NewFixtures { get; } = new List<string>();
        public List<string> GoneFixtures { get; } = new List<string>();

        /// <summary>
        /// Same is left out, so a diagram whose pipes all match, with no fixture added or removed,
        /// reports nothing.
        /// </summary>
        public bool Nothing => Changed == 0 && New == 0 && Gone == 0 && NewFixtures.Count == 0 && GoneFixtures.Count == 0;

        /// <summary>
        /// Each pipe key in the new snapshot is counted exactly once: as New when the old snapshot
        /// lacks it, Same when the sizes match ordinally, and Changed otherwise. Gone counts the
        /// old keys the new snapshot lacks. Fixture keys are compared only for presence.
        /// </summary>
        public static IsoDiff Compare(IsoSnapshot old, IsoSnapshot now)
        {
            if (old == null) throw new ArgumentNullException(nameof(old));
            if (now == null) throw new ArgumentNullException(nameof(now));
            var diff = new IsoDiff();
            foreach (var p in now.Pipes)
            {
                if (!old.Pipes.TryGetValue(p.Key, out var was)) diff.New++;
                else if (string.Equals(was, p.Value, StringComparison.Ordinal)) diff.Same++;
                else diff.Changed++;
            }
            diff.Gone = old.Pipes.Keys.Count(k => !now.Pipes.ContainsKey(k));
            foreach (var f in now.Fixtures.Where(f => !old.Fixtures.Contains(f))) diff.NewFixtures.Add(Label(f));
            foreach (var f in old.Fixtures.Where(f => !now.Fixtures.Contains(f))) diff.GoneFixtures.Add(Label(f));
            return diff;
        }

        /// <summary>
        /// A key "L2|WC-1|4,7" becomes "L2 WC-1". An empty floor drops the leading word, an empty
        /// tag is reported as "a fixture with no tag", and a key with no separator is returned
        /// whole.
        /// </summary>
        static string Label(string key)
        {
            // The tag's text is the only piece of the key a plumber would
            // recognise, so it is what a new or removed fixture is called by.
            string[] parts = key.Split('|');
            if (parts.Length < 2) return key;
            string tag = parts[1].Length > 0 ? parts[1] : "a fixture with no tag";
            return (parts[0].Length > 0 ? parts[0] + " " : string.Empty) + tag;
        }
    }
}
