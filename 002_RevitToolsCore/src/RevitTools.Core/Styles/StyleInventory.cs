using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Editing;

namespace RevitTools.Core.Styles
{
    // What a Revit model has in text and dimension types: the texts and dimensions that use them,
    // and where, in data only (the document, the reports, and the style standard all live elsewhere).

    /// <summary>The properties of a text or dimension type; null where a property is not set.</summary>
    public sealed class StyleProperties
    {
        public string Font { get; set; }
        public double? SizeFeet { get; set; }
        public double? WidthFactor { get; set; }
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public bool? Underline { get; set; }
        public bool? Transparent { get; set; }
        public string Arrowhead { get; set; }
        public string TickMark { get; set; }
        public string UnitsFormat { get; set; }

        /// <summary>
        /// A shallow copy is enough here: every property is a string or a nullable value, so
        /// changing the copy leaves the original unchanged.
        /// </summary>
        public StyleProperties Clone() => (StyleProperties)MemberwiseClone();
    }

    /// <summary>A text or dimension type in the model.</summary>
    public sealed class StyleType
    {
        public long Id { get; set; }
        public StyleKind Kind { get; set; }
        // The dimension style (Linear, SpotElevation, ...) of a dimension type, otherwise empty.
        public string DimensionStyle { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public StyleProperties Properties { get; set; } = new StyleProperties();
        // What else in the model uses the type, in plain text.
        public List<string> OtherUses { get; } = new List<string>();
        // The key the standard catalogue looks a style up by: the kind plus, for dimensions, the
        // dimension style (linear, spot elevation, ...).
        public string FamilyKey => StyleText.FamilyKey(Kind, DimensionStyle);
        // What a person should read for the type.
        public string KindText => StyleText.KindTitle(Kind, DimensionStyle);
    }

    /// <summary>One text or dimension instance in the model.</summary>
    public sealed class StyleInstance
    {
        public long Id { get; set; }
        public long TypeId { get; set; }
        public StyleKind Kind { get; set; }
        public string What => Kind == StyleKind.Text ? "Text note" : "Dimension";
        public long ViewId { get; set; }
        // The view's name and type, to find the instance.
        public string ViewName { get; set; } = string.Empty;
        public string ViewType { get; set; } = string.Empty;
        public List<string> Sheets { get; } = new List<string>();
        public string SheetsText => string.Join(", ", Sheets);
        // The group the instance is in; empty otherwise.
        public string GroupName { get; set; } = string.Empty;
        public bool Locked { get; set; }
        // The owner, in plain text.
        public string Owner { get; set; } = string.Empty;
        // What the change would do with the instance.
        public EditDecision Decision { get; set; }
    }

    /// <summary>The text and dimension styles in one Revit model.</summary>
    public sealed class StyleInventory
    {
        public string ModelName { get; set; } = string.Empty;
        public bool Metric { get; set; }
        public List<StyleType> Types { get; } = new List<StyleType>();
        public List<StyleInstance> Instances { get; } = new List<StyleInstance>();
        // Whatever the inventory could not take stock of, in plain text.
        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// Returns null when no type has the id, and the first match if ids repeat.
        /// </summary>
        public StyleType Type(long id) =>
            Types.Find(t => t.Id == id);

        // How many instances each type has, every type listed (zero when unused).
        public Dictionary<long, int> CountByType()
        {
            // Every type starts at zero so unused types still get an entry. ToDictionary throws if
            // two types share an id.
            var d = Types.ToDictionary(t => t.Id, t => 0);
            // An instance whose TypeId is not among Types still gets counted from 1, so the result
            // can hold ids that Type() won't find.
            foreach (var i in Instances) d[i.TypeId] = d.TryGetValue(i.TypeId, out var n) ? n + 1 : 1;
            return d;
        }
    }

    /// <summary>What the inventory shows about a type or an instance.</summary>
    public static class StyleText
    {
        /// <summary>
        /// Text ignores the dimension style, and a null style counts as empty. For example, a
        /// Linear dimension gives "Dimension:Linear" and a text gives "Text".
        /// </summary>
        public static string FamilyKey(StyleKind kind, string dimensionStyle) =>
            kind == StyleKind.Text ? "Text" : "Dimension:" + (dimensionStyle ?? string.Empty);

        /// <summary>
        /// Empty and null both read "Other". Unknown names, and ones that read well already such as
        /// "Linear", pass through unchanged.
        /// </summary>
        public static string DimensionTitle(string style)
        {
            switch (style)
            {
                case "ArcLength": return "Arc length";
                case "SpotElevation": return "Spot elevation";
                case "SpotCoordinate": return "Spot coordinate";
                case "SpotSlope": return "Spot slope";
                case "LinearFixed": return "Linear (fixed)";
                case "":
                case null: return "Other";
                default: return style;
            }
        }

        /// <summary>
        /// Unlike FamilyKey, this puts a space after the colon and uses the readable title, e.g.
        /// "Dimension: Spot elevation".
        /// </summary>
        public static string KindTitle(StyleKind kind, string dimensionStyle) =>
            kind == StyleKind.Text ? "Text" : "Dimension: " + DimensionTitle(dimensionStyle);

        /// <summary>A type row's details joined into one line; empty parts are left out.</summary>
        public static string TypeRowDetails(string kind, int instances, string whereUsed, string chosenBy, string differs, int? views = null)
        {
            // Kind and Instances are always shown. Views is shown whenever it is given, even when
            // it is 0, e.g. "Kind: Text; Instances: 3; Views: 0".
            var parts = new List<string>
            {
                "Kind: " + kind,
                "Instances: " + instances.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            if (views != null) parts.Add("Views: " + views.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(whereUsed)) parts.Add("Where used: " + whereUsed.Trim());
            if (!string.IsNullOrWhiteSpace(chosenBy)) parts.Add("Chosen by: " + chosenBy.Trim());
            if (!string.IsNullOrWhiteSpace(differs)) parts.Add("Differs from standard: " + differs.Trim());
            return string.Join("; ", parts);
        }

        /// <summary>A view type as a person reads it.</summary>
        public static string ViewKind(string viewType)
        {
            switch (viewType)
            {
                case "DrawingSheet": return "Sheet";
                case "FloorPlan": return "Floor plan";
                case "CeilingPlan": return "Ceiling plan";
                case "DraftingView": return "Drafting view";
                case "EngineeringPlan": return "Structural plan";
                case "AreaPlan": return "Area plan";
                case "ThreeD": return "3D view";
                case "Detail": return "Detail view";
                case "":
                case null: return "No view";
                default: return viewType;
            }
        }

        /// <summary>Millimetres when metric; otherwise whole inches, a fraction down to 1/256", or decimal inches.</summary>
        public static string Size(double? feet, bool metric)
        {
            if (feet == null) return string.Empty;
            // A foot is 304.8 mm, and at most two decimals are kept. For example, 0.0078125 ft
            // gives 2.38125, shown as "2.38 mm".
            if (metric) return (feet.Value * 304.8).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm";
            double inches = feet.Value * 12;
            // The bottom is tried as 1, 2, 4 … 256, and the first one giving a whole count within
            // 1e-6 wins, so the fraction comes out in lowest terms. For example, 0.09375" is first
            // whole at 32, giving "3/32\"".
            for (int bottom = 1; bottom <= 256; bottom *= 2)
            {
                double eighths = inches * bottom;
                if (Math.Abs(eighths - Math.Round(eighths)) < 1e-6)
                {
                    long n = (long)Math.Round(eighths);
                    if (bottom == 1) return n.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"";
                    // With 1.5" the loop stops at bottom 2 with n = 3, so whole is 1 and rest is
                    // 1, giving "1 1/2\"". A zero whole part is left out.
                    long whole = n / bottom, rest = n % bottom;
                    return (whole > 0 ? whole.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " : "") +
                           rest.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" +
                           bottom.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"";
                }
            }
            // This is reached only when no power of two up to 256 fits, and at most four decimals
            // are kept.
            return inches.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "\"";
        }

        // A size as a file writes it, in inches: as Size shows it where that is whole or a fraction,
        // otherwise in full.
        public static string SizeForFile(double feet) =>
            Size(feet, false).Contains("/") || !Size(feet, false).Contains(".") ? Size(feet, false).TrimEnd('"') :
            (feet * 12).ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// At most three decimals are kept and trailing zeros are dropped; null gives an empty
        /// string.
        /// </summary>
        public static string Number(double? value) =>
            value == null ? string.Empty : value.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The properties joined into one line, in the order a style is read.</summary>
        public static string Describe(StyleKind kind, StyleProperties p, bool metric)
        {
            var parts = new List<string>();
            // Trimming keeps a missing font or size from leaving a stray space; if both are
            // missing, the head is left out.
            string head = ((p.Font ?? string.Empty) + " " + Size(p.SizeFeet, metric)).Trim();
            if (head.Length > 0) parts.Add(head);
            if (p.WidthFactor != null) parts.Add("width " + Number(p.WidthFactor));
            var faced = new List<string>();
            // Only set-and-true flags are listed, so false and null look the same. Transparent
            // differs: false shows "opaque".
            if (p.Bold == true) faced.Add("bold");
            if (p.Italic == true) faced.Add("italic");
            if (p.Underline == true) faced.Add("underline");
            if (faced.Count > 0) parts.Add(string.Join(" ", faced));
            if (p.Transparent != null) parts.Add(p.Transparent.Value ? "transparent" : "opaque");
            // Arrowhead is shown only for text, and tick and units only for dimensions, so a value
            // set on the other kind never appears.
            if (kind == StyleKind.Text && !string.IsNullOrEmpty(p.Arrowhead)) parts.Add("arrowhead: " + p.Arrowhead);
            if (kind == StyleKind.Dimension && !string.IsNullOrEmpty(p.TickMark)) parts.Add("tick: " + p.TickMark);
            if (kind == StyleKind.Dimension && !string.IsNullOrEmpty(p.UnitsFormat)) parts.Add("units: " + p.UnitsFormat);
            return string.Join(", ", parts);
        }

        /// <summary>
        /// A size typed by a person, in feet: inches by default ("3/32", "1 1/2\"", "0.125 in") or
        /// millimetres ("2.5 mm"); null when it can't be read or isn't positive.
        /// </summary>
        public static double? ParseSize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Curly closing quotes and double primes are made plain quotes, so the trim below
            // removes them too.
            string s = text.Trim().Replace("”", "\"").Replace("″", "\"");
            bool mm = false;
            // Both suffixes are matched in any case; a quote left after "in" is removed on the
            // next step.
            if (s.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
            {
                mm = true;
                s = s.Substring(0, s.Length - 2).Trim();
            }
            else if (s.EndsWith("in", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - 2).Trim();
            s = s.TrimEnd('"').Trim();
            double value;
            var parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The whole-plus-fraction form is only read for inches; "2 1/2 mm" gives null.
            if (parts.Length == 2 && !mm)
            {
                if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var whole) ||
                    !TryFraction(parts[1], out var fraction))
                    return null;
                value = whole + fraction;
            }
            else if (parts.Length == 1)
            {
                // A fraction is tried before a plain number, so "3/32" gives 0.09375 in and then
                // 0.0078125 ft.
                if (!TryFraction(parts[0], out value) &&
                    !double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                    return null;
            }
            else return null;
            // Invariant parsing can accept "NaN" or "Infinity", so those are rejected here along
            // with zero and negatives.
            if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value)) return null;
            // For example, "2.5 mm" is 2.5 / 304.8 ≈ 0.0082 ft, and "0.125 in" is 0.125 / 12 ≈
            // 0.0104 ft.
            return mm ? value / 304.8 : value / 12;
        }

        // "a/b" as a number; false for anything else or a zero below the line.
        private static bool TryFraction(string s, out double value)
        {
            value = 0;
            int slash = s.IndexOf('/');
            // No slash, or a slash in first place with nothing above it, is not a fraction.
            if (slash <= 0) return false;
            if (!double.TryParse(s.Substring(0, slash), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var top))
                return false;
            // Everything after the first slash must parse as one number, so "1/2/3" fails.
            if (!double.TryParse(s.Substring(slash + 1), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var bottom) || bottom == 0)
                return false;
            value = top / bottom;
            return true;
        }

        /// <summary>The dimension styles, in the order the lists show them.</summary>
        public static readonly IReadOnlyList<string> DimensionStyles =
            new[] { "Linear", "Angular", "Radial", "Diameter", "ArcLength",
                    "SpotElevation", "SpotCoordinate", "SpotSlope" };
    }
}
