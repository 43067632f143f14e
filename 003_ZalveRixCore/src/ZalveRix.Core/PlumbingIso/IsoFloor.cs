using System;
using System.Collections.Generic;
using System.Globalization;
using ZalveRix.Core.Align;
using ZalveRix.Core.Licensing;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>One floor of a project: its name, the drawing it is in,
    /// its area and its placement point.</summary>
    public sealed class IsoFloor
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>The floor's name was set by the user.</summary>
        public bool NameEdited { get; set; }

        /// <summary>The default floor spacing, in feet.</summary>
        public const double DefaultSpacingFt = 8.0;

        /// <summary>A spacing is usable between 1 and 100 feet.</summary>
        public static bool ValidSpacing(double ft)
            => !double.IsNaN(ft) && ft >= 1.0 && ft <= 100.0;

        /// <summary>The path of the drawing the floor is in; empty until
        /// it is set.</summary>
        public string DrawingPath { get; set; } = string.Empty;

        /// <summary>
        /// AreaMin and AreaMax are only meaningful while HasArea is true.
        /// </summary>
        public bool HasArea { get; set; }
        public Vec AreaMin { get; set; }
        public Vec AreaMax { get; set; }

        /// <summary>
        /// Point is only meaningful while HasPoint is true.
        /// </summary>
        public bool HasPoint { get; set; }
        public Vec Point { get; set; }

        /// <summary>Both the area and the point are set.</summary>
        public bool Ready => HasArea && HasPoint;

        /// <summary>Whether the floor's drawing is the one open now.</summary>
        public bool IsIn(string currentDrawing)
            => SamePath(DrawingPath, currentDrawing);

        /// <summary>What a list entry names the floor's drawing as: where it
        /// is open, or the name it is saved under.</summary>
        public string Where(string currentDrawing)
            => IsIn(currentDrawing) ? "This drawing" : SafeFileName(DrawingPath);

        /// <summary>
        /// Two blank paths match each other, but a blank path never matches a set one. Case, slash
        /// direction and trailing separators are ignored.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            string x = (a ?? string.Empty).Trim(), y = (b ?? string.Empty).Trim();
            if (x.Length == 0 || y.Length == 0) return x.Length == 0 && y.Length == 0;
            return string.Equals(Normalize(x), Normalize(y), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string path)
            => path.Replace('/', '\\').TrimEnd('\\');

        /// <summary>
        /// A null path gives empty text, and so does a path ending in a separator.
        /// </summary>
        private static string SafeFileName(string path)
        {
            string p = (path ?? string.Empty).Replace('/', '\\');
            int cut = p.LastIndexOf('\\');
            return cut < 0 ? p : p.Substring(cut + 1);
        }

        /// <summary>A copy, made through the JSON form.</summary>
        public IsoFloor Clone() => FromJsonObject(ToJsonObject());

        /// <summary>
        /// Area and point are written only when set, so absent keys read back as unset.
        /// </summary>
        internal JsonObject ToJsonObject()
        {
            var o = new JsonObject();
            o.Add("name", Name);
            o.Add("nameEdited", NameEdited);
            o.Add("path", DrawingPath);
            if (HasArea)
                o.Add("area", new List<object> {
                    N(AreaMin.X), N(AreaMin.Y), N(AreaMax.X), N(AreaMax.Y) });
            if (HasPoint)
                o.Add("point", new List<object> { N(Point.X), N(Point.Y) });
            return o;
        }

        internal static IsoFloor FromJsonObject(JsonObject o)
        {
            if (o == null) return null;
            var f = new IsoFloor {
                Name = o.Get("name") as string ?? string.Empty,
                NameEdited = o.Get("nameEdited") is bool b && b,
                DrawingPath = o.Get("path") as string ?? string.Empty,
            };
            // A malformed area leaves HasArea false rather than failing. The corners are reordered
            // so Min is at or below Max on each axis.
            if (o.Get("area") is List<object> g && g.Count == 4 && D(g[0]) is double ax && D(g[1]) is double ay
                    && D(g[2]) is double bx && D(g[3]) is double by)
            {
                f.HasArea = true;
                f.AreaMin = new Vec(Math.Min(ax, bx), Math.Min(ay, by));
                f.AreaMax = new Vec(Math.Max(ax, bx), Math.Max(ay, by));
            }
            if (o.Get("point") is List<object> p && p.Count == 2 && D(p[0]) is double px && D(p[1]) is double py)
            {
                f.HasPoint = true;
                f.Point = new Vec(px, py);
            }
            return f;
        }

        // Numbers are stored as invariant-culture round-trip strings.
        internal static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Only strings are read, matching N. NaN and infinities are refused.
        /// </summary>
        internal static double? D(object v)
        {
            if (v is string s
                && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                && !double.IsNaN(d) && !double.IsInfinity(d))
                return d;
            return null;
        }
    }
}
