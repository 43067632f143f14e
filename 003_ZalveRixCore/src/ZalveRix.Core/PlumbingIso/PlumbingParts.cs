using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// What a plumbing block is, inferred the way an estimator reads the sheet rather than assumed.
    /// The symbol's own tag comes first. The block name is the fallback. The layer decides only when
    /// both block and tag are silent. The interpreter may be unsure and say so; it may not be
    /// systematically wrong.
    /// </summary>
    public static class PlumbingParts
    {
        /// <summary>A symbol reads as one of OURS when its own leading leader is within this. A tag sits on
        /// or near the line it names; a longer leader is part of some other drawing and stays background.</summary>
        public const double TagOnPipeReachFt = 1.5;

        /// <summary>A tag is matched to the nearest OTHER unclaimed symbol only up to this far.
        /// Beyond that the tag stays unmatched: a wrong shape is worse than none.</summary>
        public const double TagToBlockReachFt = 2.0;

        /// <summary>A run that meets a tee opens a branch only inside this, measured from the run's OWN
        /// END.</summary>
        public const double TeeReachFt = 3.0;

        /// <summary>
        /// Recognise what a tag names. A hose bibb tagged HB is a hose bibb whatever its block was called.
        /// The range is carried as the cleaner DESCRIBES it ("V-2" and "V 2" mean one valve), and the
        /// letters must be KNOWN: a bare "P" or "FD" is a pipe or a floor drain reaching a label, not a valve.
        /// </summary>
        public static RiserPart? FromTag(string tag)
        {
            // One to four capital letters, an optional hyphen, then an optional one-to-three digit
            // number with at most one trailing letter. "HB-2" gives HB and 2, and "WHA3A" gives
            // WHA and 3A. Matching is case-sensitive on what Clean returns.
            Match m = Regex.Match(FixtureTags.Clean(tag), @"^([A-Z]{1,4})(?:-?([0-9]{1,3}[A-Z]?))?$");
            if (!m.Success) return null;
            string letters = m.Groups[1].Value;
            // Without a number, only the bare-letter set may stand alone. "ET" alone gives null
            // and "ET-1" an expansion tank. "V" needs its number even though it is a known letter.
            if (!m.Groups[2].Success && !BareLetters.Contains(letters)) return null;
            // Letters that fit the pattern but are not in the table, such as "FD-1", give null.
            return TagLetters.TryGetValue(letters, out RiserPart item) ? item : (RiserPart?)null;
        }

        /// <summary>Whether a tag itself names one of our parts — the test for the fallback rules too.</summary>
        public static bool IsPartTag(string text) => FromTag(text) != null;

        /// <summary>From a block or layer NAME: whole words, never a substring, so PROV-22 is not a
        /// pressure valve and RAINFALL-DW-13 is not a valve at all.</summary>
        public static RiserPart? FromWords(string text)
        {
            // An empty or punctuation-only name yields no words and so no part.
            List<string> w = Words(text);
            if (w.Count == 0) return null;
            // Whole-word membership only, so "PROV" never matches "PRV", and "VALVES" needs its
            // own entry.
            bool Any(string[] any) => any.Any(w.Contains);
            // The tests run in order and the first hit wins. Specific kinds come before the
            // generic valve and tank words. An interceptor named with OIL, SAND or LINT is not
            // grease and falls through.
            if (Any(new[] { "GREASE", "GI", "GSI" }) || (Any(new[] { "INTERCEPTOR" }) && !Any(new[] { "OIL", "SAND", "LINT" })))
                return RiserPart.GreaseInterceptor;
            // A SHOCK or HAMMER name that also says VALVE is not an arrestor and falls to the
            // valve tests.
            if (Any(new[] { "WHA", "ARRESTOR", "ARRESTER" }) || (Any(new[] { "SHOCK", "HAMMER" }) && !Any(new[] { "VALVE" })))
                return RiserPart.WaterHammerArrestor;
            // "EXP" counts only beside "TANK"; a lone "TANK" reaches equipment.
            if (Any(new[] { "EXPANSION", "ET", "XT", "EXPTANK" }) || (Any(new[] { "EXP" }) && Any(new[] { "TANK" })))
                return RiserPart.ExpansionTank;
            if (Any(new[] { "WH", "EWH", "GWH", "DWH", "IWH", "HEATER", "WATERHEATER" }))
                return RiserPart.WaterHeater;
            // A mixing name that also says STATION, MVS or TMVS is the station, not the valve.
            if (Any(new[] { "MIXING", "TMV", "MV", "TEMPERING", "THERMOSTATIC" }))
                return Any(new[] { "STATION", "MVS", "TMVS" }) ? RiserPart.MixingValveStation : RiserPart.MixingValve;
            if (Any(new[] { "MVS", "TMVS" })) return RiserPart.MixingValveStation;
            // Tested before the generic pump words, so "BOOSTER PUMP" stays a booster.
            if (Any(new[] { "BOOSTER", "BP" })) return RiserPart.BoosterPump;
            if (Any(new[] { "PUMP", "CP", "RCP", "HWCP", "HWRP", "CIRCULATOR" })) return RiserPart.CirculatingPump;
            if (Any(new[] { "BFP", "BACKFLOW", "RPZ", "RPBP", "DCVA", "RPBFP" })) return RiserPart.BackflowPreventer;
            if (Any(new[] { "PRV", "REDUCING" })) return RiserPart.PressureReducingValve;
            if (Any(new[] { "BALANCING", "BALANCE", "CBV", "MBV", "BV", "SETTER" }))
                return RiserPart.BalancingValve;
            // Ahead of the generic valve words, which would otherwise claim "CHECK VALVE".
            if (Any(new[] { "CHECK", "CV", "CKV" })) return RiserPart.CheckValve;
            if (Any(new[] { "HB", "HOSE", "BIBB", "HYDRANT", "WHYD", "NFHB", "SILLCOCK" }))
                return RiserPart.HoseBibb;
            // Catch-all for valves; any valve kind meant to win must be tested above this.
            if (Any(new[] { "VALVE", "VALV", "VLV", "VALVES", "BALL", "GATE", "GLOBE", "BUTTERFLY", "SHUTOFF", "SOV", "ISOLATION", "IV", "GV" }))
                return RiserPart.ShutoffValve;
            if (Any(new[] { "TANK", "EQUIP", "EQPM", "EQUIPMENT", "EQ", "FILTER", "SOFTENER", "BOILER" }))
                return RiserPart.Equipment;
            return null;
        }

        /// <summary>
        /// The part this SYMBOL stands for, from every piece of evidence at once: its own tag, then its
        /// block name, then its layer. Returns the part and says nothing else, so a caller that needs to
        /// know WHOSE evidence it was asks the parts individually.
        /// </summary>
        public static RiserPart? Resolve(string tag, string blockName, string layer)
        {
            // The tag wins even when the block name disagrees. The layer is consulted only when
            // both are silent.
            if (FromTag(tag) is RiserPart part) return part;
            if (FromWords(blockName) is RiserPart named) return named;
            // A layer gets a narrower list than a block name: only valve and equipment words
            // count, so a layer called "HB" names nothing.
            List<string> layo = Words(layer);
            if (layo.Any(x => x == "VALV" || x == "VALVE" || x == "VALVES" || x == "VLV")) return RiserPart.ShutoffValve;
            if (layo.Any(x => x == "EQPM" || x == "EQUIP" || x == "EQUIPMENT")) return RiserPart.Equipment;
            return null;
        }

        /// <summary>True when the tag, block or layer names one of ours — "IG-VALV-HOT" does, "S-PLUM" does not.</summary>
        public static bool LooksLikePart(string blockName, string layer, string label) =>
            Resolve(label, blockName, layer) != null;

        /// <summary>Whether a part is one of the valves.</summary>
        public static bool IsValve(RiserPart part) => part >= RiserPart.CheckValve && part <= RiserPart.ShutoffValve;

        /// <summary>Whether a part belongs on this drawing at all.</summary>
        public static bool Belongs(RiserPart part, DiagramKind kind) =>
            part == RiserPart.Equipment ? true :
            part == RiserPart.GreaseInterceptor ? kind == DiagramKind.WasteAndVent :
            kind == DiagramKind.DomesticWater;

        /// <summary>A part that ENDS a line draws centred and the line turns into it.</summary>
        public static bool IsEndPart(RiserPart part) =>
            part == RiserPart.HoseBibb || part == RiserPart.WaterHammerArrestor || part == RiserPart.ExpansionTank;

        /// <summary>A part the run PASSES THROUGH draws as a box with ports each end.</summary>
        public static bool IsBoxPart(RiserPart part) =>
            part == RiserPart.WaterHeater || part == RiserPart.GreaseInterceptor ||
            part == RiserPart.MixingValveStation || part == RiserPart.Equipment || part == RiserPart.BoosterPump;

        /// <summary>Which system a branch some way along THIS part's run belongs to — an expansion tank
        /// lives on the cold.</summary>
        public static PipeSystem? TeeSystem(RiserPart part) => part == RiserPart.ExpansionTank ? (PipeSystem?)PipeSystem.ColdWater : null;

        /// <summary>
        /// The STANDARD shape of a part, in local units along (axis, move) to roughly one symbol height —
        /// the drawing's own answer when it stored no block for the part. Ours, and public: an editor
        /// that swaps an honest block for the built-in one must be able to find the same shape to apply,
        /// so the two cannot drift into a second set of shapes.
        /// </summary>
        public static List<(IReadOnlyList<Vec> poly, bool fill)> StandardShapes(RiserPart part, Vec axis, double h, Vec size)
        {
            // A near-zero axis falls back to +X, so Unit is never taken of a zero vector.
            Vec u = axis.Length > 1e-12 ? axis.Unit : new Vec(1, 0);
            // n is a screen axis, not the normal of u. It is plan Y, or plan X once |u.Y| > 0.9
            // (axis within about 26° of vertical). Symbols therefore shear with a slanted axis
            // rather than rotate.
            Vec n = Math.Abs(u.Y) > 0.9 ? new Vec(1, 0) : new Vec(0, 1);
            // Half-length and half-width of a valve body: h = 0.4 gives L = 0.3 and W = 0.2, a
            // body 0.6 long and 0.4 across.
            double L = 0.75 * h, W = 0.5 * h;
            Vec at(double a, double b) => u * a + n * b;
            var o = new Vec(0, 0);

            var shape = new List<(IReadOnlyList<Vec>, bool)>();
            switch (part)
            {
                case RiserPart.CheckValve:                      // triangle plus its hinge bar
                    shape.Add((new List<Vec> { at(-L, W), at(-L, -W), at(L, 0) }, true));
                    shape.Add((new List<Vec> { at(L, W), at(L, -W) }, false));
                    break;
                case RiserPart.BalancingValve:                  // globe body, stem, handle
                    shape.Add((Diamond(0), true));
                    shape.Add((new List<Vec> { at(-L * 0.9, -W * 1.6), at(L * 0.9, W * 1.6) }, false));
                    shape.Add((new List<Vec> { at(L * 0.9, W * 1.6), at(L * 0.45, W * 1.55) }, false));
                    break;
                case RiserPart.PressureReducingValve:           // the body over a pilot and its spring
                    shape.Add((Diamond(0), true));
                    shape.Add((new List<Vec> { at(0, 0), at(0, W * 2.2) }, false));
                    shape.Add((new List<Vec> { at(-L * 0.6, W * 2.2), at(L * 0.6, W * 2.2), at(0, W * 3.2) }, true));
                    break;
                case RiserPart.MixingValve:                     // body with cold port below, as drawn
                    shape.Add((Diamond(0), true));
                    // The port tip sits 1.5 L = 1.125 h off the run, the same figure
                    // MixingColdPortDrop falls back to; change the two together.
                    shape.Add((new List<Vec> { at(0, 0), at(-W, -L * 1.5), at(W, -L * 1.5) }, true));
                    break;
                case RiserPart.BackflowPreventer:               // two chambers, two relief valves
                    shape.Add((new List<Vec> { at(-2.2 * L, -1.4 * W), at(2.2 * L, -1.4 * W), at(2.2 * L, 1.4 * W), at(-2.2 * L, 1.4 * W) }, true));
                    // Each triangle spans ox ± 0.7 L, so at ±1.1 L they reach 1.8 L, inside the
                    // box's 2.2 L half-length.
                    foreach (double ox in new[] { -1.1 * L, 1.1 * L })
                        shape.Add((new List<Vec> { at(ox - 0.7 * L, W), at(ox - 0.7 * L, -W), at(ox + 0.7 * L, 0) }, true));
                    break;
                case RiserPart.CirculatingPump:
                case RiserPart.BoosterPump:
                    shape.Add((Circle(o, 0.9 * h, 16), true));
                    shape.Add((new List<Vec> { at(-0.45 * h, 0.55 * h), at(-0.45 * h, -0.55 * h), at(0.75 * h, 0) }, true));
                    break;
                case RiserPart.HoseBibb:
                    // Fixed downward, independent of axis, like the arrestor and tank below.
                    Vec d = new Vec(0, -1), s = d.Perp;         // off the run, square to what it ends
                    Vec ag(double a, double b) => o + d * a + s * b;
                    // Crossed point order, so the filled outline is a bowtie from the run out to 2
                    // L.
                    shape.Add((new List<Vec> { ag(0, -W), ag(2 * L, W), ag(2 * L, -W), ag(0, W) }, true));
                    shape.Add((new List<Vec> { ag(2 * L, 0), ag(2 * L + 0.6 * h, 0), ag(2 * L + 0.9 * h, -0.5 * h) }, false));
                    break;
                case RiserPart.WaterHammerArrestor:             // capped air chamber on its branch
                    shape.Add((new List<Vec> { new Vec(-0.35 * h, 0), new Vec(0.35 * h, 0), new Vec(0.35 * h, -1.6 * h), new Vec(-0.35 * h, -1.6 * h) }, true));
                    shape.Add((new List<Vec> { new Vec(-0.35 * h, -0.6 * h), new Vec(0.35 * h, -0.6 * h) }, false));
                    break;
                case RiserPart.ExpansionTank:
                {
                    // The stem drops 0.4 h to the drum top. The two half-arcs (centres at −h and
                    // −2h, radius 0.6 h) close into a drum from −0.4 h to −2.6 h with straight
                    // sides.
                    shape.Add((new List<Vec> { o, new Vec(0, -0.4 * h) }, false));
                    var drum = new List<Vec>();
                    drum.AddRange(Arc(new Vec(0, -1.0 * h), 0.6 * h, 0, 180, 6));
                    drum.AddRange(Arc(new Vec(0, -2.0 * h), 0.6 * h, 180, 360, 6));
                    shape.Add((drum, true));
                    break;
                }
                case RiserPart.WaterHeater:
                case RiserPart.MixingValveStation:
                case RiserPart.GreaseInterceptor:
                case RiserPart.Equipment:
                {
                    // Sized from size, not h, and not turned to the axis. BoxSize gives 4 h × 5 h
                    // for a water heater, so corners sit at ±2 h, ±2.5 h.
                    double w = size.X / 2, hh = size.Y / 2;
                    shape.Add((new List<Vec> { new Vec(-w, -hh), new Vec(w, -hh), new Vec(w, hh), new Vec(-w, hh) }, true));
                    if (part == RiserPart.GreaseInterceptor)
                    {
                        // Two baffles at a third of the half-width, from the top down to 0.4 of
                        // the half-height below centre.
                        shape.Add((new List<Vec> { new Vec(-w / 3, hh), new Vec(-w / 3, -hh * 0.4) }, false));
                        shape.Add((new List<Vec> { new Vec(w / 3, hh), new Vec(w / 3, -hh * 0.4) }, false));
                    }
                    break;
                }
                // Also catches ShutoffValve and any part not listed above.
                default:                                        // a shut-off: the diamond
                    shape.Add((Diamond(0), true));
                    break;
            }
            return shape;

            // n points with no closing repeat; 16 gives one every 22.5°.
            static List<Vec> Circle(Vec c, double r, int n) => Enumerable.Range(0, n).Select(k =>
                c + new Vec(Math.Cos(2 * Math.PI * k / n) * r, Math.Sin(2 * Math.PI * k / n) * r)).ToList();
            // Crossed point order makes the filled outline a two-triangle bowtie, not a rhombus; c
            // shifts it along the axis.
            List<Vec> Diamond(double c) => new List<Vec> { at(c - L, W), at(c + L, -W), at(c + L, W), at(c - L, -W) };
            // Angles are in degrees, with n + 1 points so both ends are included: 6 steps over
            // 180° give 7 points 30° apart.
            static IEnumerable<Vec> Arc(Vec c, double r, double a0, double a1, int n) => Enumerable.Range(0, n + 1).Select(k =>
                c + new Vec(Math.Cos((a0 + (a1 - a0) * k / n) * Math.PI / 180) * r, Math.Sin((a0 + (a1 - a0) * k / n) * Math.PI / 180) * r));
        }

        /// <summary>The size of the box a part the run passes through is drawn as, for a symbol height.</summary>
        public static Vec BoxSize(RiserPart part, double h)
        {
            switch (part)
            {
                case RiserPart.GreaseInterceptor: return new Vec(5.5 * h, 3 * h);
                case RiserPart.WaterHeater: return new Vec(4 * h, 5 * h);
                // Every part not named above gets 4.5 h × 3 h.
                default: return new Vec(4.5 * h, 3 * h);
            }
        }

        /// <summary>How far a mixing valve's COLD inlet stands below its run, in feet — read off that
        /// symbol's own drawn geometry, but never less than half a symbol height. With nothing stored
        /// it falls back to the drop of the standard shape.</summary>
        public static double MixingColdPortDrop(IsoSymbol symbol, double h) => symbol?.Block == null ? 1.125 * h : Math.Max(0.5 * h, -symbol.Lo.Y);

        /// <summary>The part's own name for it, lower-cased.</summary>
        public static string Lower(RiserPart part) => FixtureTypes.Name(part).ToLowerInvariant();

        /// <summary>
        /// A null or empty tag reads as "(no tag)".
        /// </summary>
        public static string Describe(RiserPart part, string tag) => FixtureTypes.Name(part) + (string.IsNullOrEmpty(tag) ? " (no tag)" : " " + tag);

        /// <summary>
        /// The base name is upper-cased and split on anything but letters and digits. A trailing
        /// number with at most one letter is stripped: "PROV-22" gives PROV, "VALVE2A" gives VALVE,
        /// and a bare "3A" vanishes.
        /// </summary>
        static List<string> Words(string text) => Regex.Split(WallLayers.BaseName(text).ToUpper(CultureInfo.InvariantCulture), @"[^A-Z0-9]+")
            .Where(x => x.Length > 0).Select(x => Regex.Replace(x, @"[0-9]+[A-Z]?$", string.Empty)).Where(x => x.Length > 0).ToList();

        /// <summary>Tag LETTERS plumbers actually draw ("HB-2", "WHA-3", "RPZ").</summary>
        static readonly Dictionary<string, RiserPart> TagLetters = new Dictionary<string, RiserPart>(StringComparer.Ordinal)
        {
            ["V"] = RiserPart.ShutoffValve, ["SOV"] = RiserPart.ShutoffValve, ["IV"] = RiserPart.ShutoffValve, ["GV"] = RiserPart.ShutoffValve, ["BAV"] = RiserPart.ShutoffValve,
            ["CV"] = RiserPart.CheckValve, ["CKV"] = RiserPart.CheckValve,
            ["BV"] = RiserPart.BalancingValve, ["CBV"] = RiserPart.BalancingValve, ["MBV"] = RiserPart.BalancingValve,
            ["PRV"] = RiserPart.PressureReducingValve, ["TMV"] = RiserPart.MixingValve, ["MV"] = RiserPart.MixingValve, ["MXV"] = RiserPart.MixingValve,
            ["BFP"] = RiserPart.BackflowPreventer, ["RPZ"] = RiserPart.BackflowPreventer, ["RPBP"] = RiserPart.BackflowPreventer, ["DCVA"] = RiserPart.BackflowPreventer,
            ["HB"] = RiserPart.HoseBibb, ["NFHB"] = RiserPart.HoseBibb, ["WHY"] = RiserPart.HoseBibb, ["WHYD"] = RiserPart.HoseBibb,
            ["WHA"] = RiserPart.WaterHammerArrestor,
            ["CP"] = RiserPart.CirculatingPump, ["RCP"] = RiserPart.CirculatingPump, ["HWCP"] = RiserPart.CirculatingPump, ["HWRP"] = RiserPart.CirculatingPump,
            ["BP"] = RiserPart.BoosterPump, ["DBP"] = RiserPart.BoosterPump,
            ["WH"] = RiserPart.WaterHeater, ["EWH"] = RiserPart.WaterHeater, ["GWH"] = RiserPart.WaterHeater, ["DWH"] = RiserPart.WaterHeater, ["IWH"] = RiserPart.WaterHeater,
            ["ET"] = RiserPart.ExpansionTank, ["XT"] = RiserPart.ExpansionTank, ["EXT"] = RiserPart.ExpansionTank,
            ["MVS"] = RiserPart.MixingValveStation, ["TMVS"] = RiserPart.MixingValveStation,
            ["GI"] = RiserPart.GreaseInterceptor, ["GT"] = RiserPart.GreaseInterceptor, ["GSI"] = RiserPart.GreaseInterceptor,
        };

        /// <summary>The letters that name a part on their own ("BV", "HB"). A bare "P" is a pipe, a
        /// bare "FD" a floor drain; any other letters need their number.</summary>
        static readonly HashSet<string> BareLetters = new HashSet<string>(StringComparer.Ordinal)
            { "BV", "CV", "PRV", "TMV", "BFP", "RPZ", "HB", "WHA" };
    }
}
