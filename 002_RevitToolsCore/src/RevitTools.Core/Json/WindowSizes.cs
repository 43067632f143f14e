using System;
using System.Globalization;

namespace RevitTools.Core.Json
{
    /// <summary>One tool window's saved size.</summary>
    public sealed class WindowSize
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public bool Maximized { get; set; }
    }

    /// <summary>
    /// The "windows" section of settings.json: per tool {"width": "812", "height": "640", "maximized": false},
    /// sizes written as strings like every decimal in the settings.
    /// </summary>
    public static class WindowSizes
    {
        /// <summary>Smallest saved size worth bringing back.</summary>
        public const double Smallest = 200;

        /// <summary>The tool's saved width and height, or null when none worth keeping is saved.</summary>
        public static (double Width, double Height)? Read(JsonObject sizes, string tool)
        {
            WindowSize size = Read(sizes, tool, Smallest, Smallest);
            return size == null ? ((double, double)?)null : (size.Width, size.Height);
        }

        /// <summary>The tool's saved size, or null when none is saved at least minWidth x minHeight.</summary>
        public static WindowSize Read(JsonObject sizes, string tool, double minWidth, double minHeight)
        {
            if (!(sizes?.Get(tool) is JsonObject o)) return null;
            double width = Number(o.Get("width")), height = Number(o.Get("height"));
            if (double.IsNaN(width) || double.IsNaN(height) || width < minWidth || height < minHeight) return null;
            return new WindowSize { Width = width, Height = height, Maximized = o.Get("maximized") is bool b && b };
        }

        /// <summary>The section with the tool's size put in (or replaced).</summary>
        public static JsonObject With(JsonObject sizes, string tool, WindowSize size)
        {
            JsonObject all = sizes ?? new JsonObject();
            all.Add(tool, new JsonObject
            {
                { "width", size.Width.ToString("R", CultureInfo.InvariantCulture) },
                { "height", size.Height.ToString("R", CultureInfo.InvariantCulture) },
                { "maximized", size.Maximized }
            });
            return all;
        }

        /// <summary>The size at least the minimum, then at most the room there is.</summary>
        public static (double Width, double Height) Fit(double width, double height, double minWidth, double minHeight, double roomWidth, double roomHeight)
        {
            return (Math.Min(Math.Max(width, minWidth), roomWidth), Math.Min(Math.Max(height, minHeight), roomHeight));
        }

        private static double Number(object value)
        {
            if (value is long l) return l;
            return value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN;
        }
    }
}
