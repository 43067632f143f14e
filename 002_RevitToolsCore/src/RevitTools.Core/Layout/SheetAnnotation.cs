using System;
using System.Linq;
using RevitTools.Core.Editing;

namespace RevitTools.Core.Layout
{
    /// <summary>
    /// Text, symbols and images placed on a sheet: what can clash with the viewports and schedules
    /// on that sheet.
    /// </summary>
    public sealed class SheetAnnotation
    {
        /// <summary>The element id.</summary>
        public long Id { get; set; }

        /// <summary>The sheet it is on.</summary>
        public long SheetId { get; set; }

        /// <summary>The sheet's number, kept with it so a finding can say where the item is.</summary>
        public string SheetNumber { get; set; } = string.Empty;

        /// <summary>What kind of thing it is.</summary>
        public AnnotationKind Kind { get; set; }

        /// <summary>The text or name it is known by.</summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>Its outline on the sheet, in feet.</summary>
        public Box2 Box { get; set; }

        /// <summary>Whether it is pinned.</summary>
        public bool Pinned { get; set; }

        /// <summary>The owner of the element.</summary>
        public string Owner { get; set; } = string.Empty;

        /// <summary>The edit-engine decision for this element.</summary>
        public EditDecision Decision { get; set; }

        /// <summary>The kind for display.</summary>
        public string KindText
        {
            get
            {
                // Any kind not listed here shows as "Symbol".
                switch (Kind) {
                    case AnnotationKind.TextNote: return "Text note";
                    case AnnotationKind.GraphicScale: return "Graphic scale";
                    case AnnotationKind.Image: return "Image";
                    default: return "Symbol";
                }
            }
        }

        /// <summary>
        /// The annotation's name for a message or a log line: for example `Text note "NOTE A"` or
        /// `Symbol "A101"`, or just `Text note` when there is no key for it.
        /// </summary>
        public string Label
        {
            get
            {
                // KindName always returns text, so only an empty Key falls back to the bare kind.
                return KindName(Kind) is string kind && Key.Length != 0
                    ? kind + " \"" + Key + "\""
                    : KindText;
            }
        }

        /// <summary>What an annotation of this kind is called in a message.</summary>
        public static string KindName(AnnotationKind kind)
        {
            switch (kind) {
                case AnnotationKind.TextNote: return "Text note";
                case AnnotationKind.GraphicScale: return "Graphic scale";
                case AnnotationKind.Image: return "Image";
                default: return "Symbol";
            }
        }
    }

    /// <summary>How sheet annotations are named in the overlap report.</summary>
    public static class AnnotationKeys
    {
        /// <summary>How much of a piece of text names it in a message.</summary>
        public const int MaxTextKey = 40;

        /// <summary>
        /// The text itself, for a message like `Text note "VERIFY DIMENSIONS ON SITE"`, cut short if it
        /// is long and with its line breaks turned into spaces so the message reads on one line.
        /// </summary>
        public static string Text(string text)
        {
            // Splitting on spaces, tabs and line breaks and dropping the empty pieces turns any
            // run of them into one space and drops them at the ends. "VERIFY\r\n  DIMENSIONS "
            // becomes "VERIFY DIMENSIONS". Null reads as empty.
            string collapsed = string.Join(" ", (text ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n', '\u000b', '\u2028' },
                StringSplitOptions.RemoveEmptyEntries));
            // The text is cut to 40 characters, then trimmed so the cut never ends in a space. The
            // result can therefore be shorter than 40.
            return collapsed.Length <= MaxTextKey ? collapsed : collapsed.Substring(0, MaxTextKey).TrimEnd();
        }

        /// <summary>Whether a symbol is a graphic scale, going by its family and type name.</summary>
        public static bool IsGraphicScale(string familyAndType)
        {
            // Lowercasing with the invariant culture makes the match ignore case on any machine.
            string name = (familyAndType ?? string.Empty).ToLowerInvariant();
            // The last test catches names with the two words apart or reversed, such as "Scale -
            // Graphic".
            return name.Contains("graphic scale") || name.Contains("bar scale") || name.Contains("graphic bar")
                || (name.Contains("scale") && name.Contains("graphic"));
        }
    }
}
