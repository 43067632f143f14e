using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ZalveRix.Core.Licensing;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// The look of an existing text object, copied for the numbers the planner creates. There is
    /// no reliable way to guess which small text on a title block is the sheet number, so the
    /// user picks one whose look the new numbers should carry.
    /// </summary>
    public sealed class TextLook
    {
        /// <summary>AutoCAD's ByLayer color index: the number carries the layer's own color.</summary>
        public const int ByLayer = 256;

        /// <summary>The picked text's visible contents, codes stripped. Shown on one line.</summary>
        public string Sample { get; set; } = string.Empty;

        /// <summary>The drawing it was picked from.</summary>
        public string SourceFile { get; set; } = string.Empty;

        /// <summary>
        /// Named text style, without any Block| qualifier. Carried onto the new number from the
        /// sample's own record.
        /// </summary>
        public string Style { get; set; } = string.Empty;

        /// <summary>The picked text's own font file. Kept so a look saved for reuse can be worked
        /// out again in a later session.</summary>
        public string FontFile { get; set; } = string.Empty;

        /// <summary>The picked text's own big-font file.</summary>
        public string BigFontFile { get; set; } = string.Empty;

        /// <summary>The picked text's own typeface, when it overrode the style.</summary>
        public string TypeFace { get; set; } = string.Empty;

        /// <summary>Text height in drawing units (inches, for these sheets).</summary>
        public double Height { get; set; }

        /// <summary>Width factor of the text; 1 is the normal one.</summary>
        public double WidthFactor { get; set; } = 1.0;

        public bool MultiLine { get; set; }

        /// <summary>AutoCAD's own alignment numbers; left and baseline are 0 and 0.</summary>
        public int HAlign { get; set; }
        public int VAlign { get; set; }

        /// <summary>The attachment point the sample used (TL .. BR, 1..9). Carried onto new text.</summary>
        public int Attachment { get; set; } = 1;

        /// <summary>
        /// The alignment new text takes. Codes outside the known range fall back to left and
        /// baseline, and aligned or fitted text (3, 5) becomes (2, 0).
        /// </summary>
        public (int Horizontal, int Vertical) NewAlignment()
        {
            // an error behind a menu command is worse than an off-center number
            int h = HAlign >= 0 && HAlign <= 5 ? HAlign : 0;
            // A vertical code above 3 falls back to 0, just as a horizontal code above 5 does.
            int v = VAlign >= 0 && VAlign <= 3 ? VAlign : 0;
            if (h == 3 || h == 5) return (2, 0);
            return (h, v);
        }

        /// <summary>
        /// A multi-line text's own definition width; 0 when the sample is not one or has none.
        /// </summary>
        public double BoxWidth { get; set; }

        /// <summary>
        /// The sample's own paragraph code (\pi-3,ql;), when it had one. It is kept apart from
        /// the visible text and put back before every multi-line number, so the numbers keep the
        /// sample's indent and alignment.
        /// </summary>
        public string ParagraphCode { get; set; } = string.Empty;

        /// <summary>The first MText paragraph code that sets an alignment: "\pql;", "\pi-3,qc;" and such.</summary>
        public static string ParagraphCodeOf(string? contents)
        {
            // This matches \p through its semicolon only when a q letter (l, c, r, j or d) sits
            // inside with no brace or backslash between. "\pi-3;" has no q and is skipped.
            var match = Regex.Match(contents ?? string.Empty, @"\\p[^;\\{}]*q[lcrjd][^;\\{}]*;");
            return match.Success ? match.Value : string.Empty;
        }

        /// <summary>The contents of a multi-line number: the sample's paragraph code, then the text.</summary>
        public string MultiLineContents(string text) => ParagraphCode + text;

        /// <summary>True when new text is left and baseline aligned, so it is placed by its insertion point.</summary>
        public bool UsesInsertionPoint
        {
            get
            {
                var (h, v) = NewAlignment();
                return h == 0 && v == 0;
            }
        }

        public string Layer { get; set; } = string.Empty;

        /// <summary>AutoCAD's own layer color, carried onto a layer this tool creates when the sample's is gone.</summary>
        public int LayerColor { get; set; } = 7;

        /// <summary>The sample's own entity color; ByLayer (256) when it has none of its own.</summary>
        public int Color { get; set; } = ByLayer;

        /// <summary>
        /// A look with no layer, or no positive height, counts as not picked yet.
        /// </summary>
        public bool IsSet => Layer.Length > 0 && Height > 0;

        /// <summary>A record's own name, without its source file's Block| qualifier if it has one.</summary>
        public static string LocalName(string? name)
        {
            string trimmed = (name ?? string.Empty).Trim();
            // The last bar wins, so "A|B|Name" gives "Name".
            int bar = trimmed.LastIndexOf('|');
            return bar < 0 ? trimmed : trimmed.Substring(bar + 1);
        }

        /// <summary>A human line for the message box: the sample and where it came from.</summary>
        public string Describe()
        {
            if (!IsSet) return "No look picked yet.";
            // A long sample is cut at 24 characters so the message stays short.
            string shown = Sample.Length > 24 ? Sample.Substring(0, 24) + "..." : Sample;
            // An empty style shows as "Standard". The height shows up to three decimals, so 0.1
            // reads "0.1".
            return "Copies \"" + shown.Replace('\n', ' ') + "\" in " + FileNameOf(SourceFile) +
                   ": style " + (Style.Length > 0 ? Style : "Standard") + ", " +
                   Height.ToString("0.###", CultureInfo.InvariantCulture) + " in, layer " + Layer + ".";
        }

        private static string FileNameOf(string path)
        {
            // Both separators are handled, so a path written with either form yields its file
            // name.
            int slash = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        /// <summary>The look as a JSON object, so it can be saved for reuse.</summary>
        internal JsonObject ToJson()
        {
            var json = new JsonObject();
            json.Add("sample", Sample);
            json.Add("source", SourceFile);
            json.Add("style", Style);
            json.Add("font", FontFile);
            json.Add("bigFont", BigFontFile);
            json.Add("typeFace", TypeFace);
            // Doubles are saved as round-trip "R" invariant strings rather than JSON numbers, so
            // Number reads back the exact value.
            json.Add("height", Height.ToString("R", CultureInfo.InvariantCulture));
            json.Add("widthFactor", WidthFactor.ToString("R", CultureInfo.InvariantCulture));
            json.Add("multiLine", MultiLine);
            // FromJson matches these fields as long, so they are written as long.
            json.Add("hAlign", (long)HAlign);
            json.Add("vAlign", (long)VAlign);
            json.Add("attachment", (long)Attachment);
            json.Add("boxWidth", BoxWidth.ToString("R", CultureInfo.InvariantCulture));
            json.Add("paragraph", ParagraphCode);
            json.Add("layer", Layer);
            json.Add("layerColor", (long)LayerColor);
            json.Add("color", (long)Color);
            return json;
        }

        /// <summary>A saved look read back; anything missing or out of range takes its default.</summary>
        internal static TextLook FromJson(JsonObject? json)
        {
            var look = new TextLook();
            if (json == null) return look;
            look.Sample = json.Get("sample") as string ?? string.Empty;
            look.SourceFile = json.Get("source") as string ?? string.Empty;
            look.Style = json.Get("style") as string ?? string.Empty;
            look.FontFile = json.Get("font") as string ?? string.Empty;
            look.BigFontFile = json.Get("bigFont") as string ?? string.Empty;
            look.TypeFace = json.Get("typeFace") as string ?? string.Empty;
            // A missing height reads as 0, which leaves the look unset.
            look.Height = Number(json.Get("height"), 0);
            look.WidthFactor = Number(json.Get("widthFactor"), 1.0);
            look.MultiLine = json.Get("multiLine") is bool multiLine && multiLine;
            // Wrongly typed or out-of-range values take the defaults, using the same bounds as
            // NewAlignment and LookPicker.
            look.HAlign = json.Get("hAlign") is long h && h >= 0 && h <= 5 ? (int)h : 0;
            look.VAlign = json.Get("vAlign") is long v && v >= 0 && v <= 3 ? (int)v : 0;
            look.Attachment = json.Get("attachment") is long at && at >= 1 && at <= 9 ? (int)at : 1;
            // A negative width reads as 0, meaning no box.
            look.BoxWidth = Math.Max(0, Number(json.Get("boxWidth"), 0));
            // The saved code is run through ParagraphCodeOf again, so only a matching paragraph
            // code survives an edited save.
            look.ParagraphCode = ParagraphCodeOf(json.Get("paragraph") as string);
            look.Layer = json.Get("layer") as string ?? string.Empty;
            // Index accepts 0 through 256, with 256 being ByLayer.
            look.LayerColor = Index(json.Get("layerColor"), 7);
            look.Color = Index(json.Get("color"), ByLayer);
            // A zero or negative width factor falls back to 1, as LookPicker does.
            if (look.WidthFactor <= 0) look.WidthFactor = 1.0;
            return look;
        }

        private static double Number(object? text, double fallback)
        {
            string? s = text as string;
            // TryParse accepts NaN and infinities, so they are rejected here explicitly and fall
            // back.
            if (s == null || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
                double.IsNaN(value) || double.IsInfinity(value))
                return fallback;
            return value;
        }

        private static int Index(object? value, int fallback) =>
            value is long index && index >= 0 && index <= 256 ? (int)index : fallback;
    }
}
