/*
 * Saves a room schedule's floors, text settings, review decisions and last rows as JSON, and reads
 * them back. ToJson writes every number as an invariant round-trip string and every point as a
 * two-item list, then gives the tree to LicenseJson.Canonical. FromJson reads the same shapes
 * through D and Pair. It skips any entry of the wrong shape and keeps the default for a setting
 * that is missing or out of range. It returns null for blank text, a FormatException while
 * parsing, a missing floors list, or no usable floor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;
using ZalveRix.Core.Licensing;
using ZalveRix.Core.PlumbingIso;

namespace ZalveRix.Core.RoomSchedule
{
    /// <summary>
    /// Everything a running Schedule needs in order to be more than a one-off: the floor
    /// list with its own extents, the text settings, and the choices made in the review
    /// so Update does not ask the same things again. It is written and read as JSON.
    /// </summary>
    public sealed class ScheduleSource
    {
        public string Drawn { get; set; } = string.Empty;
        public List<ScheduleFloor> Floors { get; } = new List<ScheduleFloor>();
        public bool Metric { get; set; }
        /// <summary>
        /// FromJson replaces this default only with a stored value above zero.
        /// </summary>
        public double UnitsPerFoot { get; set; } = 12d;
        public ScheduleDecisions Decisions { get; set; } = new ScheduleDecisions();
        public ScheduleSnapshot Snapshot { get; set; } = new ScheduleSnapshot();
        /// <summary>
        /// A known scale is saved and loaded by IsoLabels.Scale(...).Name, so equivalent spellings
        /// come back as one name.
        /// </summary>
        public string PlotScale { get; set; } = "1/4\" = 1'-0\"";
        public string Font { get; set; } = "Arial";
        public double PrintedHeightIn { get; set; } = 0.125d;
        /// <summary>
        /// Left at the default Vec when the stored corner is missing or malformed.
        /// </summary>
        public Vec Corner { get; set; }
        public Vec DrawnExtentsMin { get; set; }
        /// <summary>
        /// Builds a new list on every call, in the same order as Floors.
        /// </summary>
        public IReadOnlyList<string> Levels => Floors.Select(f => f.Name).ToList();

        public string ToJson()
        {
            JsonObject d = new JsonObject();
            d.Add("version", 1L);
            d.Add("drawn", Drawn);
            // Each floor is saved as [name, minX, minY, maxX, maxY]; FromJson accepts a floor only
            // with exactly these five items.
            d.Add("floors", Floors.Select(f => (object)new List<object> { f.Name, N(f.Min.X), N(f.Min.Y),
                N(f.Max.X), N(f.Max.Y) }).ToList());
            d.Add("plotScale", IsoLabels.Scale(PlotScale).Name);
            d.Add("font", Font);
            d.Add("printedIn", N(PrintedHeightIn));
            d.Add("metric", Metric);
            d.Add("unitsPerFoot", N(UnitsPerFoot));
            d.Add("corner", P(Corner));
            d.Add("drawnMin", P(DrawnExtentsMin));

            JsonObject dec = new JsonObject();
            dec.Add("joined", Decisions.Joined.Select(x => (object)x).ToList());
            // Each split entry is saved as [key, [[x1, y1, x2, y2], ...]], one inner list per
            // line.
            dec.Add("split", Decisions.SplitLines.Select(kv => (object)new List<object> { kv.Key,
                kv.Value.Select(l => (object)new List<object> { N(l.Item1.X), N(l.Item1.Y), N(l.Item2.X), N(l.Item2.Y) }).ToList() }).ToList());
            dec.Add("accepted", Decisions.AcceptedGaps.Select(x => (object)x).ToList());
            dec.Add("untagged", Decisions.Untagged.Select(kv => (object)new List<object> { kv.Key, kv.Value }).ToList());
            dec.Add("corners", Decisions.Corners.Select(kv => (object)new List<object> { kv.Key,
                kv.Value.Select(p => (object)P(p)).ToList() }).ToList());
            dec.Add("unticked", Decisions.Unticked.Select(x => (object)x).ToList());
            d.Add("decisions", dec);

            // Keys keep any "#n" suffix that Of added for repeats, so reloaded rows compare
            // against the same keys.
            d.Add("rows", Snapshot.Rows.Select(kv => (object)new List<object> { kv.Key, kv.Value.Name,
                kv.Value.Area }).ToList());
            return LicenseJson.Canonical(d);
        }

        public static ScheduleSource FromJson(string json)
        {
            // Blank input gives null rather than an exception, just like other unusable text.
            if (string.IsNullOrWhiteSpace(json)) { return null; }
            try
            {
                JsonObject d = LicenseJson.Parse(json) as JsonObject;
                // d is null when the top level is not an object; that case, like a missing floors
                // list, makes the result null.
                List<object> floors = d == null ? null : d.Get("floors") as List<object>;
                if (floors == null) { return null; }

                ScheduleSource s = new ScheduleSource();
                s.Drawn = d.Get("drawn") as string ?? string.Empty;
                foreach (List<object> f in floors.OfType<List<object>>())
                {
                    // If any coordinate fails to parse, only that floor is dropped. For example,
                    // ["L1","0","0","x","10"] stops at D("x") and is skipped.
                    if (f.Count != 5 || !(f[0] is string n)) { continue; }
                    double[] a = new double[4];
                    bool ok = true;
                    for (int i = 0; i < 4; i++)
                    {
                        double? v = D(f[1 + i]);
                        if (v == null) { ok = false; break; }
                        a[i] = v.Value;
                    }
                    if (ok) { s.Floors.Add(new ScheduleFloor(n, new Vec(a[0], a[1]), new Vec(a[2], a[3]))); }
                }

                string scale = d.Get("plotScale") as string;
                // An unknown scale leaves the default "1/4\" = 1'-0\"" in place.
                if (scale != null && IsoLabels.IsScale(scale)) { s.PlotScale = IsoLabels.Scale(scale).Name; }
                string f2 = d.Get("font") as string; if (f2 != null && f2.Trim().Length > 0) { s.Font = f2.Trim(); }
                // Taken only when strictly between 0 and 2 inches. "0.1875" is accepted; "2" keeps
                // 0.125.
                double? ph = D(d.Get("printedIn")); if (ph != null && ph.Value > 0d && ph.Value < 2d) { s.PrintedHeightIn = ph.Value; }
                // True only when stored as a JSON boolean true; anything else reads as false.
                s.Metric = d.Get("metric") is bool m && m;
                double? upf = D(d.Get("unitsPerFoot")); if (upf != null && upf.Value > 0d) { s.UnitsPerFoot = upf.Value; }
                Vec? corner = Pair(d.Get("corner")); if (corner != null) { s.Corner = corner.Value; }
                Vec? dmin = Pair(d.Get("drawnMin")); if (dmin != null) { s.DrawnExtentsMin = dmin.Value; }

                if (d.Get("decisions") is JsonObject dec)
                {
                    foreach (string x in Strings(dec.Get("joined"))) { s.Decisions.Joined.Add(x); }
                    foreach (string x in Strings(dec.Get("accepted"))) { s.Decisions.AcceptedGaps.Add(x); }
                    foreach (string x in Strings(dec.Get("unticked"))) { s.Decisions.Unticked.Add(x); }
                    // If an untagged key repeats, the later pair overwrites the earlier one.
                    if (dec.Get("untagged") is List<object> un)
                        foreach (List<object> t in un.OfType<List<object>>())
                            if (t.Count == 2 && t[0] is string k && t[1] is string v) { s.Decisions.Untagged[k] = v; }
                    if (dec.Get("split") is List<object> sl)
                        foreach (List<object> t in sl.OfType<List<object>>())
                        {
                            // Lines that fail to parse are dropped one at a time, and a key with
                            // no surviving line is not restored at all.
                            if (t.Count != 2 || !(t[0] is string k) || !(t[1] is List<object> lines)) { continue; }
                            List<(Vec, Vec)> keep = new List<(Vec, Vec)>();
                            foreach (List<object> l in lines.OfType<List<object>>())
                            {
                                if (l.Count != 4) { continue; }
                                double?[] c = new double?[4];
                                for (int i = 0; i < 4; i++) { c[i] = D(l[i]); }
                                if (c[0] != null && c[1] != null && c[2] != null && c[3] != null)
                                { keep.Add((new Vec(c[0].Value, c[1].Value), new Vec(c[2].Value, c[3].Value))); }
                            }
                            if (keep.Count > 0) { s.Decisions.SplitLines[k] = keep; }
                        }
                    if (dec.Get("corners") is List<object> ch)
                        foreach (List<object> t in ch.OfType<List<object>>())
                        {
                            if (t.Count != 2 || !(t[0] is string k) || !(t[1] is List<object> pts)) { continue; }
                            List<Vec> keep = pts.Select(Pair).Where(p => p != null).Select(p => p.Value).ToList();
                            // A key needs at least three usable points. If only two parse, the key
                            // is dropped.
                            if (keep.Count >= 3) { s.Decisions.Corners[k] = keep; }
                        }
                }

                // Rows are restored under their saved keys unchanged, and a repeated key keeps the
                // last row.
                if (d.Get("rows") is List<object> rows)
                    foreach (List<object> r in rows.OfType<List<object>>())
                        if (r.Count == 3 && r[0] is string k && r[1] is string n && r[2] is string a)
                        { s.Snapshot.Rows[k] = (n, a); }

                // Even when every other part parsed, no usable floor means the whole source is
                // rejected.
                return s.Floors.Count > 0 ? s : null;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// "R" keeps the full double value, and the invariant culture keeps '.' as the decimal mark
        /// on any locale.
        /// </summary>
        private static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        private static double? D(object v)
        {
            // Only string values are parsed, matching ToJson, which writes every number through N.
            // NaN and infinities are rejected, so a non-finite value that was saved reads back as
            // missing.
            if (!(v is string s) || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                || double.IsNaN(d) || double.IsInfinity(d)) { return null; }
            return d;
        }

        private static List<object> P(Vec p) => new List<object> { N(p.X), N(p.Y) };

        /// <summary>
        /// Returns a point only from a two-item list whose items both parse. ["1","2"] gives (1,
        /// 2); ["1"] gives null.
        /// </summary>
        private static Vec? Pair(object v)
        {
            List<object> a = v as List<object>;
            if (a == null || a.Count != 2) { return null; }
            double? x = D(a[0]), y = D(a[1]);
            return x == null || y == null ? (Vec?)null : new Vec(x.Value, y.Value);
        }

        /// <summary>
        /// A value that is not a list gives an empty sequence, and items that are not strings are
        /// skipped.
        /// </summary>
        private static IEnumerable<string> Strings(object v) => v is List<object> a
            ? a.OfType<string>() : Enumerable.Empty<string>();
    }
}
