using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RevitTools.Core.Styles
{
    /// <summary>
    /// What two text styles are made of, in a form two of them can be compared by.
    /// </summary>
    /// <remarks>
    /// A type's name is never part of it: a name may be anything. Two types that print
    /// alike have one fingerprint whatever they are called, and a type whose size is
    /// changed steps out of the standard.
    /// </remarks>
    public static class StyleFingerprint
    {
        /// <summary>
        /// A text size in 1/1024ths of an inch, so one printed size reads as one value
        /// however the feet it was stored in were rounded.
        /// </summary>
        public static long SizeKey(double feet)
        {
            // 3/32 inch, stored as 0.0078125 feet, gives 0.09375 × 1024 = 96; a stored value that
            // is a hair off still rounds to 96.
            return (long)Math.Round(feet * 12.0 * 1024.0);
        }

        /// <summary>
        /// A width factor, compared in thousandths, so Revit's float returning 0.9 and a
        /// file field holding "0.90" are one value.
        /// </summary>
        private static long WidthKey(double width)
        {
            // 0.9 and 0.9004 both give 900.
            return (long)Math.Round(width * 1000.0);
        }

        private static string Name(string s)
        {
            // A null name reads as empty; trimming and upper case make fonts and arrowheads
            // compare without regard to case or edge spaces.
            return (s ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>A stable text for one style: the properties, in a fixed order, never a name.</summary>
        public static string Of(string familyKey, StyleKind kind, StyleProperties p)
        {
            var of = new StringBuilder();
            // An unknown size or width is written "?", so it never equals a known value; the
            // family key goes in as it stands.
            of.Append(familyKey).Append('|').Append(Name(p.Font)).Append('|')
                .Append(p.SizeFeet.HasValue ? SizeKey(p.SizeFeet.Value).ToString(CultureInfo.InvariantCulture) : "?")
                .Append('|').Append(p.WidthFactor.HasValue ? WidthKey(p.WidthFactor.Value).ToString(CultureInfo.InvariantCulture) : "?")
                .Append('|').Append(Flag(p.Bold)).Append(Flag(p.Italic)).Append(Flag(p.Underline)).Append(Flag(p.Transparent));
            // The kind only decides which fields follow: arrowhead for text, tick mark and units
            // format for dimensions.
            if (kind == StyleKind.Text)
            {
                of.Append('|').Append(Name(p.Arrowhead));
            }
            else
            {
                of.Append('|').Append(Name(p.TickMark)).Append('|').Append(Name(p.UnitsFormat));
            }
            return of.ToString();
        }

        /// <summary>The fingerprint of a scanned type.</summary>
        public static string Of(StyleType t)
        {
            return Of(t.FamilyKey, t.Kind, t.Properties);
        }

        private static char Flag(bool? b)
        {
            // '?' keeps an unknown flag apart from both on and off.
            return !b.HasValue ? '?' : (b.Value ? '1' : '0');
        }

        /// <summary>
        /// The properties that differ between a type and a standard one, in words: no
        /// names, no ids.
        /// </summary>
        public static List<string> Differences(StyleKind kind, StyleProperties wanted, StyleProperties actual, bool metric)
        {
            var of = new List<string>();
            Text("font", wanted.Font, actual.Font, of);
            // A property the standard leaves unset is never a difference: null in the standard
            // means any value will do.
            if (wanted.SizeFeet.HasValue)
            {
                // A type with no size, against a standard that has one, differs.
                if (!actual.SizeFeet.HasValue || SizeKey(wanted.SizeFeet.Value) != SizeKey(actual.SizeFeet.Value))
                {
                    of.Add("size " + Show(StyleText.Size(actual.SizeFeet, metric)) + " (standard " + StyleText.Size(wanted.SizeFeet, metric) + ")");
                }
            }
            if (wanted.WidthFactor.HasValue && (!actual.WidthFactor.HasValue || WidthKey(wanted.WidthFactor.Value) != WidthKey(actual.WidthFactor.Value)))
            {
                of.Add("width factor " + Show(StyleText.Number(actual.WidthFactor)) + " (standard " + StyleText.Number(wanted.WidthFactor) + ")");
            }
            Flag("bold", wanted.Bold, actual.Bold, "on", "off", of);
            Flag("italic", wanted.Italic, actual.Italic, "on", "off", of);
            Flag("underline", wanted.Underline, actual.Underline, "on", "off", of);
            Flag("background", wanted.Transparent, actual.Transparent, "transparent", "opaque", of);
            if (kind == StyleKind.Text)
            {
                Text("arrowhead", wanted.Arrowhead, actual.Arrowhead, of);
            }
            else
            {
                Text("tick mark", wanted.TickMark, actual.TickMark, of);
                Text("units format", wanted.UnitsFormat, actual.UnitsFormat, of);
            }
            return of;
        }

        /// <summary>A value the model never reported: "(none)", in <see cref="Differences"/>.</summary>
        private static string Show(string s)
        {
            return string.IsNullOrEmpty(s) ? "(none)" : s;
        }

        /// <summary>True when the standard type and the type differ in nothing.</summary>
        public static bool Matches(StyleKind kind, StyleProperties wanted, StyleProperties actual)
        {
            // The metric flag only changes how sizes are worded, so passing false does not change
            // the count.
            return Differences(kind, wanted, actual, false).Count == 0;
        }

        /// <summary>
        /// How alike two style types are, in percent: the font and the size carry most of
        /// it, since those are what a designer sees first.
        /// </summary>
        /// <remarks>
        /// The font weighs 40, the size 30, the width factor 6, bold, italic and underline
        /// 5 each and the background 3; a text type's arrowhead 6, a dimension type's tick
        /// mark and units format 3 each: 100 in all. The size and the width factor score by
        /// how far apart they are, nothing from a quarter apart on.
        /// </remarks>
        public static double Similarity(StyleKind kind, StyleProperties wanted, StyleProperties actual)
        {
            var score = 0.0;
            // A standard type without a font gets the full 40.
            score += wanted.Font == null || string.Equals(Name(wanted.Font), Name(actual.Font), StringComparison.Ordinal) ? 40 : 0;
            if (!wanted.SizeFeet.HasValue)
            {
                score += 30;
            }
            else if (actual.SizeFeet.HasValue)
            {
                var w = wanted.SizeFeet.Value;
                var a = actual.SizeFeet.Value;
                // The gap is relative to the larger size, and 1E-09 keeps two zero sizes from
                // dividing by zero. 0.1 against 0.09 is a gap of 0.1, so 30 × 0.6 = 18 points;
                // sizes a quarter apart score nothing.
                var gap = Math.Abs(w - a) / Math.Max(Math.Max(w, a), 1E-09);
                score += 30.0 * Math.Max(0.0, 1.0 - gap * 4.0);
            }
            if (!wanted.WidthFactor.HasValue)
            {
                score += 6;
            }
            else if (actual.WidthFactor.HasValue)
            {
                // Here the gap is absolute rather than relative: 0.9 against 1.0 scores 6 × 0.6 =
                // 3.6.
                score += 6.0 * Math.Max(0.0, 1.0 - Math.Abs(wanted.WidthFactor.Value - actual.WidthFactor.Value) * 4.0);
            }
            score += Same(wanted.Bold, actual.Bold) ? 5 : 0;
            score += Same(wanted.Italic, actual.Italic) ? 5 : 0;
            score += Same(wanted.Underline, actual.Underline) ? 5 : 0;
            score += Same(wanted.Transparent, actual.Transparent) ? 3 : 0;
            if (kind == StyleKind.Text)
            {
                score += wanted.Arrowhead == null || Name(wanted.Arrowhead) == Name(actual.Arrowhead) ? 6 : 0;
            }
            else
            {
                score += wanted.TickMark == null || Name(wanted.TickMark) == Name(actual.TickMark) ? 3 : 0;
                score += wanted.UnitsFormat == null || Name(wanted.UnitsFormat) == Name(actual.UnitsFormat) ? 3 : 0;
            }
            // Rounded to three places, so the tie test in StyleMatcher can compare scores within
            // 0.001.
            return Math.Round(score, 3);
        }

        private static bool Same(bool? wanted, bool? actual)
        {
            // An unset standard flag matches anything; a set one needs the type's flag set and
            // equal.
            return !wanted.HasValue || (wanted.GetValueOrDefault() == actual.GetValueOrDefault() && wanted.HasValue == actual.HasValue);
        }
        private static void Text(string what, string w, string a, List<string> of)
        {
            // Compared in normalized form, but shown as written.
            if (w != null && !string.Equals(Name(w), Name(a), StringComparison.Ordinal))
            {
                of.Add(what + " " + Show(a) + " (standard " + Show(w) + ")");
            }
        }

        /// <summary>Adds the difference when the yes/no values do not agree.</summary>
        private static void Flag(string what, bool? w, bool? a, string yes, string no, List<string> of)
        {
            if (!w.HasValue)
            {
                return;
            }
            // A type whose flag is unknown differs from a set standard flag and reads "unknown".
            if (w.GetValueOrDefault() != a.GetValueOrDefault() || w.HasValue != a.HasValue)
            {
                of.Add(what + " " + (a.HasValue ? (a.Value ? yes : no) : "unknown") + " (standard " + (w.Value ? yes : no) + ")");
            }
        }
    }
}
