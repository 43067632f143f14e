using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.Xlsx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RevitTools.Core.Styles
{
    /// <summary>
    /// The office's standard of text types and dimension types: the properties every type of a family
    /// must carry, the types a family must keep (by name), and the standard name each other type becomes.
    /// One standard holds types of both kinds.
    /// </summary>
    public sealed class StyleStandard
    {
        /// <summary>The version of the standard as a JSON document.</summary>
        public const string Format = "revit-tools-style-standard-v1";

        public string Office { get; set; } = "";
        public string Description { get; set; } = "";
        public List<StandardType> Types { get; } = new List<StandardType>();
        public List<StandardMapping> Mappings { get; } = new List<StandardMapping>();
        /// <summary>Workbook rows that were left out because their size reads as a date.</summary>
        public List<string> RowProblems { get; } = new List<string>();

        /// <summary>
        /// Whether a cell reads as a date instead of a size. Excel stores 1/8 typed into a General cell
        /// as a date, and the Size column reads that back as a date.
        /// </summary>
        public static bool LooksLikeDate(string text)
        {
            // A null cell reads as empty, and an empty cell is never taken for a date.
            var s = (text ?? "").Trim();
            if (s.Length == 0) return false;
            // A month name standing alone as a word counts as a date, so "1-Jan" or "Jan 8"
            // returns true.
            if (Regex.IsMatch(s, "(?i)(^|[^a-z])(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*($|[^a-z])")) return true;
            // Three numbers joined by "/", "." or "-", or a clock time such as "0:00", count as a
            // date. A plain fraction such as "1/8" has only two parts, so a real size still
            // passes.
            return Regex.IsMatch(s, @"^\d{1,4}[/.-]\d{1,2}[/.-]\d{1,4}(\s|$)") || Regex.IsMatch(s, @"^\d{1,2}:\d{2}");
        }

        /// <summary>
        /// The first three columns must stay Kind, Dimension style and Name, because the
        /// missing-header message skips three to list the optional ones.
        /// </summary>
        public static readonly IReadOnlyList<string> WorkbookColumns = new[]
        {
            "Kind", "Dimension style", "Name", "Font", "Size", "Width factor", "Bold", "Italic", "Underline",
            "Background", "Arrowhead", "Tick mark", "Units format", "Map from"
        };
        public static string DefaultFolder => Path.Combine(AppPaths.Root, "Styles");

        /// <summary>
        /// The standard qualities that no standard type of a family carries. Such a quality cannot be
        /// compared, so it is neither matched nor fixed.
        /// </summary>
        public List<string> NotInStandard(string familyKey = null)
        {
            // Unnamed types are left out. A null family key looks at every family at once.
            var types = Types.Where(t => t.Name.Trim().Length > 0 && (familyKey == null || t.FamilyKey == familyKey)).ToList();
            var left = new List<string>();
            // A family with no named types reports nothing, because there is nothing to compare
            // against.
            if (types.Count == 0) return left;
            // Font counts as absent when it is blank, but Size only when it is null.
            if (types.All(t => string.IsNullOrWhiteSpace(t.Properties.Font))) left.Add("Font");
            if (types.All(t => t.Properties.SizeFeet == null)) left.Add("Size");
            return left;
        }

        public string NotInStandardNote()
        {
            var left = NotInStandard();
            if (left.Count == 0) return "";
            // For example, ["Font", "Size"] gives "Font and Size are not in this standard, so they
            // are not compared."
            return string.Join(" and ", left) + (left.Count == 1 ? " is not in this standard, so it is not compared." : " are not in this standard, so they are not compared.");
        }

        /// <summary>
        /// The standard type a project type must carry on this family: the row with the same name.
        /// </summary>
        public StandardType Find(string familyKey, string name)
        {
            // The name looked up is trimmed; stored names are compared as they stand, ignoring
            // case.
            return Types.FirstOrDefault(t => t.FamilyKey == familyKey && string.Equals(t.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The standard type that a type with this name becomes, or null when the name carries no mapping.
        /// </summary>
        public StandardMapping MappingFor(string familyKey, string from)
        {
            return Mappings.FirstOrDefault(m => m.FamilyKey == familyKey && string.Equals(m.From, from?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps a name to a standard type, replacing any mapping the name had. A null target leaves
        /// the type as it is.
        /// </summary>
        public void SetMapping(StyleKind kind, string dimensionStyle, string from, string to)
        {
            var key = StyleText.FamilyKey(kind, dimensionStyle);
            // This replaces a mapping from any casing of the same name, so one name keeps one
            // mapping per family.
            Mappings.RemoveAll(m => m.FamilyKey == key && string.Equals(m.From, from, StringComparison.OrdinalIgnoreCase));
            // A null target is stored as LeaveAsIs with an empty To, which is how ToJson writes
            // "leaveAsIs".
            Mappings.Add(new StandardMapping { Kind = kind, DimensionStyle = dimensionStyle ?? "", From = from, To = to ?? "", LeaveAsIs = to == null });
        }

        /// <summary>
        /// The problems of a standard that can still be used: types without a name, dimension types with
        /// an unknown dimension style, types listed twice, and saved mappings that point at no standard
        /// type or that map a standard type.
        /// </summary>
        public List<string> Validate()
        {
            var problems = new List<string>();
            foreach (var unnamed in Types.Where(t => t.Name.Trim().Length == 0))
                problems.Add("A standard " + StyleText.KindTitle(unnamed.Kind, unnamed.DimensionStyle).ToLowerInvariant() + " type has no name.");
            foreach (var odd in Types.Where(t => t.Kind == StyleKind.Dimension && !StyleText.DimensionStyles.Contains(t.DimensionStyle)))
                problems.Add("The standard dimension type \"" + odd.Name + "\" has an unknown dimension style \"" + odd.DimensionStyle + "\" (use one of " + string.Join(", ", StyleText.DimensionStyles) + ").");
            // Two names count as the same type when they match within one family, ignoring case
            // and surrounding spaces.
            foreach (var dup in Types.Where(t => t.Name.Trim().Length > 0).GroupBy(t => t.FamilyKey + "|" + t.Name.Trim().ToUpperInvariant()).Where(g => g.Count() > 1))
                problems.Add("The standard lists \"" + dup.First().Name + "\" (" + StyleText.KindTitle(dup.First().Kind, dup.First().DimensionStyle) + ") " + dup.Count() + " times.");
            foreach (var map in Mappings)
            {
                // A leave-as-is mapping has no target, so neither check applies to it.
                if (map.LeaveAsIs) continue;
                if (Find(map.FamilyKey, map.To) == null)
                    problems.Add("The saved mapping \"" + map.From + "\" -> \"" + map.To + "\" points to a type that is not a standard " + StyleText.KindTitle(map.Kind, map.DimensionStyle).ToLowerInvariant() + " type; it is ignored.");
                if (Find(map.FamilyKey, map.From) != null)
                    problems.Add("The saved mapping from \"" + map.From + "\" maps a standard type; standard types are never mapped, so it is ignored.");
            }
            return problems;
        }

        private static string Folded(string name)
        {
            return (name ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// What a standard must not contain: the same type listed twice (two rows that say different things
        /// about one type), the same name mapped twice, or a mapping from a standard type (a standard type
        /// is never mapped).
        /// </summary>
        public List<string> Refusals()
        {
            var bad = new List<string>();
            // These are the same duplicates that Validate reports, but here they stop the standard
            // from being used.
            foreach (var dup in Types.Where(t => t.Name.Trim().Length > 0).GroupBy(t => t.FamilyKey + "|" + Folded(t.Name)).Where(g => g.Count() > 1))
            {
                // Different spellings of one type are listed so the user can see which rows
                // collide.
                var spellings = dup.Select(t => "\"" + t.Name + "\"").Distinct(StringComparer.Ordinal).ToList();
                bad.Add(StyleText.KindTitle(dup.First().Kind, dup.First().DimensionStyle) + " type \"" + dup.First().Name.Trim() + "\" is listed " + dup.Count() + " times" +
                    (spellings.Count > 1 ? " (as " + string.Join(", ", spellings) + ")" : "") + ". Keep one row.");
            }
            foreach (var dup in Mappings.Where(m => m.From.Trim().Length > 0).GroupBy(m => m.FamilyKey + "|" + Folded(m.From)).Where(g => g.Count() > 1))
            {
                // Targets are compared ignoring case, so "A" and "a" count as one target, and the
                // message reads "each time to".
                var targets = dup.Select(m => m.LeaveAsIs ? "leave as is" : "\"" + m.To.Trim() + "\"").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                bad.Add("\"" + dup.First().From.Trim() + "\" is mapped " + dup.Count() + " times" + (targets.Count > 1 ? ", to " + string.Join(" and ", targets) : ", each time to " + targets[0]) + ". Map it once.");
            }
            // A name mapped several times is reported once here, by its first mapping.
            foreach (var m in Mappings.Where(m => !m.LeaveAsIs && Find(m.FamilyKey, m.From) != null).GroupBy(m => m.FamilyKey + "|" + Folded(m.From)).Select(g => g.First()))
                bad.Add("The standard type \"" + m.From.Trim() + "\" is mapped to \"" + m.To.Trim() + "\". A standard type is never mapped; remove it from Map from.");
            return bad;
        }

        /// <summary>
        /// A standard to check fonts and types against. A standard with refusals is not used: they are
        /// thrown together.
        /// </summary>
        public static StyleStandard LoadForUse(string path)
        {
            var standard = Load(path);
            var bad = standard.Refusals();
            // All refusals go into one exception, so the user sees every problem at once.
            if (bad.Count > 0) throw new StandardRefusedException(bad);
            return standard;
        }

        /// <summary>
        /// Adds the types whose names the standard does not list yet, and drops the mappings from those
        /// names. Returns how many were added.
        /// </summary>
        public int AddTypes(IEnumerable<StyleType> types)
        {
            var added = 0;
            foreach (var t in types)
            {
                // Types added earlier in this same call are found too, so a name repeated in the
                // input is added only once.
                if (Find(t.FamilyKey, t.Name) == null)
                {
                    Types.Add(new StandardType { Kind = t.Kind, DimensionStyle = t.DimensionStyle, Name = t.Name, Properties = t.Properties.Clone() });
                    // A mapping from a name that is now a standard type would be refused by
                    // Refusals.
                    Mappings.RemoveAll(m => m.FamilyKey == t.FamilyKey && string.Equals(m.From, t.Name, StringComparison.OrdinalIgnoreCase));
                    added++;
                }
            }
            return added;
        }

        /// <summary>
        /// The standard from the types of one or more text or dimension families. When two project types
        /// share a spelling, the first one wins.
        /// </summary>
        public static StyleStandard FromTypes(IEnumerable<StyleType> types, string office)
        {
            var standard = new StyleStandard { Office = office ?? "" };
            // The sort makes "first one wins" repeatable. Names that differ only in case keep
            // their input order, because OrderBy is stable.
            foreach (var t in types.OrderBy(t => t.Kind).ThenBy(t => t.DimensionStyle, StringComparer.Ordinal).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (standard.Find(t.FamilyKey, t.Name) == null)
                    standard.Types.Add(new StandardType { Kind = t.Kind, DimensionStyle = t.DimensionStyle, Name = t.Name, Properties = t.Properties.Clone() });
            }
            return standard;
        }

        public JsonObject ToJson()
        {
            var o = new JsonObject();
            o.Add("format", Format);
            o.Add("office", Office);
            o.Add("description", Description);
            var types = new List<object>();
            foreach (var t in Types)
            {
                var j = new JsonObject();
                j.Add("kind", t.Kind == StyleKind.Text ? "Text" : "Dimension");
                if (t.Kind == StyleKind.Dimension) j.Add("dimensionStyle", t.DimensionStyle);
                j.Add("name", t.Name);
                WriteProperties(j, t.Kind, t.Properties);
                types.Add(j);
            }
            o.Add("types", types);
            var maps = new List<object>();
            // Mappings are sorted so the saved file stays the same across saves. Types keep their
            // list order.
            foreach (var m in Mappings.OrderBy(m => m.Kind).ThenBy(m => m.DimensionStyle, StringComparer.Ordinal).ThenBy(m => m.From, StringComparer.OrdinalIgnoreCase))
            {
                var j = new JsonObject();
                j.Add("kind", m.Kind == StyleKind.Text ? "Text" : "Dimension");
                if (m.Kind == StyleKind.Dimension) j.Add("dimensionStyle", m.DimensionStyle);
                j.Add("from", m.From);
                // A leave-as-is mapping carries no "to"; FromJson accepts it without one only when
                // "leaveAsIs" is true.
                if (m.LeaveAsIs) j.Add("leaveAsIs", true);
                else j.Add("to", m.To);
                maps.Add(j);
            }
            o.Add("mappings", maps);
            return o;
        }

        /// <summary>
        /// Only the properties the standard says. A property the standard does not mention is not written,
        /// and is compared with no particular value.
        /// </summary>
        private static void WriteProperties(JsonObject j, StyleKind kind, StyleProperties p)
        {
            if (p.Font != null) j.Add("font", p.Font);
            if (p.SizeFeet != null) j.Add("size", StyleText.SizeForFile(p.SizeFeet.Value));
            if (p.WidthFactor != null) j.Add("widthFactor", StyleText.Number(p.WidthFactor));
            if (p.Bold != null) j.Add("bold", p.Bold.Value);
            if (p.Italic != null) j.Add("italic", p.Italic.Value);
            if (p.Underline != null) j.Add("underline", p.Underline.Value);
            if (p.Transparent != null) j.Add("background", p.Transparent.Value ? "Transparent" : "Opaque");
            // Only properties that belong to the kind are written, matching what ReadProperties
            // reads back.
            if (kind == StyleKind.Text && p.Arrowhead != null) j.Add("arrowhead", p.Arrowhead);
            if (kind == StyleKind.Dimension && p.TickMark != null) j.Add("tickMark", p.TickMark);
            if (kind == StyleKind.Dimension && p.UnitsFormat != null) j.Add("unitsFormat", p.UnitsFormat);
        }

        public static StyleStandard FromJson(object root)
        {
            var o = root as JsonObject;
            // The root must be an object. A missing "format" is accepted; only a different format
            // is refused.
            if (o == null) throw new FormatException("The standard file is not a JSON object.");
            var format = o.Get("format") as string;
            if (format != null && format != Format) throw new FormatException("The file is not a Setwise style standard (format \"" + format + "\").");
            var standard = new StyleStandard { Office = o.Get("office") as string ?? "", Description = o.Get("description") as string ?? "" };
            if (o.Get("types") is List<object> types)
            {
                var index = 0;
                foreach (var e in types)
                {
                    index++;
                    var j = e as JsonObject;
                    if (j == null) throw new FormatException("Standard type " + index + " is not a JSON object.");
                    var kind = ReadKind(j, "Standard type " + index);
                    // The dimension style is read only for dimension types. Names are trimmed so
                    // Find and Refusals compare them cleanly.
                    var t = new StandardType { Kind = kind, DimensionStyle = kind == StyleKind.Dimension ? (j.Get("dimensionStyle") as string ?? "") : "", Name = (j.Get("name") as string ?? "").Trim() };
                    t.Properties = ReadProperties(j, kind, "Standard type \"" + t.Name + "\"");
                    standard.Types.Add(t);
                }
            }
            if (o.Get("mappings") is List<object> maps)
            {
                var index = 0;
                foreach (var e in maps)
                {
                    index++;
                    var j = e as JsonObject;
                    if (j == null) throw new FormatException("Mapping " + index + " is not a JSON object.");
                    var kind = ReadKind(j, "Mapping " + index);
                    // LeaveAsIs is set only by a JSON true. Any other value, or a string such as
                    // "true", counts as false.
                    var m = new StandardMapping { Kind = kind, DimensionStyle = kind == StyleKind.Dimension ? (j.Get("dimensionStyle") as string ?? "") : "", From = (j.Get("from") as string ?? "").Trim(), To = (j.Get("to") as string ?? "").Trim(), LeaveAsIs = j.Get("leaveAsIs") is bool leaveAsIs && leaveAsIs };
                    if (m.From.Length == 0) throw new FormatException("Mapping " + index + " has no \"from\" type name.");
                    // A mapping must say either where the name goes or that it stays.
                    if (!m.LeaveAsIs && m.To.Length == 0) throw new FormatException("Mapping " + index + " (\"" + m.From + "\") has neither \"to\" nor \"leaveAsIs\".");
                    standard.Mappings.Add(m);
                }
            }
            return standard;
        }

        /// <summary>
        /// The kind of a type or mapping: "Text" or "Dimension", in any case. Anything else is refused.
        /// </summary>
        private static StyleKind ReadKind(JsonObject j, string what)
        {
            var kind = j.Get("kind") as string ?? "";
            if (string.Equals(kind, "Text", StringComparison.OrdinalIgnoreCase)) return StyleKind.Text;
            if (string.Equals(kind, "Dimension", StringComparison.OrdinalIgnoreCase)) return StyleKind.Dimension;
            throw new FormatException(what + ": \"kind\" must be \"Text\" or \"Dimension\" (got \"" + kind + "\").");
        }

        /// <summary>
        /// Reads the properties of a standard type. A property that is not there means the standard leaves
        /// it free; a property that is there must say something, so a typed value is not half guessed.
        /// </summary>
        private static StyleProperties ReadProperties(JsonObject j, StyleKind kind, string what)
        {
            // A font that is missing or not a string stays null, meaning the standard leaves it
            // free.
            var p = new StyleProperties { Font = j.Get("font") as string };
            if (j.Contains("size"))
            {
                var size = j.Get("size");
                // A whole JSON number is taken as inches, so 3 becomes 0.25 feet. A string goes
                // through ParseSize.
                p.SizeFeet = size is long l ? l / 12.0 : StyleText.ParseSize(size as string);
                if (p.SizeFeet == null) throw new FormatException(what + ": the size \"" + size + "\" is not a size (write inches such as \"3/32\" or \"0.09375\", or millimetres such as \"2.5 mm\").");
            }
            if (j.Contains("widthFactor"))
            {
                var wf = j.Get("widthFactor");
                // A whole number is taken as the factor itself, so 1 means 1.0. A string must use
                // a point and be above zero.
                if (wf is long ll) p.WidthFactor = ll;
                else if (wf is string ws && double.TryParse(ws, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0) p.WidthFactor = d;
                else throw new FormatException(what + ": the width factor \"" + wf + "\" is not a number (write it with a point, such as \"0.85\").");
            }
            // A flag that is not a JSON boolean is treated as absent, not refused.
            if (j.Get("bold") is bool b) p.Bold = b;
            if (j.Get("italic") is bool i) p.Italic = i;
            if (j.Get("underline") is bool u) p.Underline = u;
            if (j.Get("background") is string bg)
            {
                if (string.Equals(bg, "Transparent", StringComparison.OrdinalIgnoreCase)) p.Transparent = true;
                else if (string.Equals(bg, "Opaque", StringComparison.OrdinalIgnoreCase)) p.Transparent = false;
                else throw new FormatException(what + ": the background must be \"Opaque\" or \"Transparent\" (got \"" + bg + "\").");
            }
            if (kind == StyleKind.Text) p.Arrowhead = j.Get("arrowhead") as string;
            if (kind == StyleKind.Dimension)
            {
                p.TickMark = j.Get("tickMark") as string;
                p.UnitsFormat = j.Get("unitsFormat") as string;
            }
            return p;
        }

        public static StyleStandard Load(string path)
        {
            // The extension decides the reader. Any file that is not .xlsx is read as UTF-8 JSON.
            if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                return FromWorkbook(XlsxWorkbook.Load(SafeFiles.ReadShared(path)));
            var bytes = SafeFiles.ReadShared(path);
            // Decoding keeps a byte order mark as U+FEFF, which the JSON parser would otherwise
            // meet first.
            return FromJson(MiniJson.Parse(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')));
        }

        public void Save(string path)
        {
            // This writes no byte order mark and ends the file with a newline.
            var bytes = new UTF8Encoding(false).GetBytes(MiniJson.Indented(ToJson()) + "\n");
            SafeFiles.WriteAtomic(path, s => s.Write(bytes, 0, bytes.Length));
        }

        /// <summary>
        /// A standard workbook: one row per type, under the headers of the workbook columns. The sheet that
        /// carries the types names the standard's office; the Map from column carries the mappings.
        /// </summary>
        public static StyleStandard FromWorkbook(XlsxWorkbook book)
        {
            var visible = book.Sheets.Where(s => !s.Hidden).ToList();
            // Headers come from row 1, are trimmed and ignore case. When a header repeats, its
            // first column wins.
            Dictionary<string, int> Headers(XlsxSheet ws)
            {
                var found = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var c = 1; c <= ws.MaxColumn; c++)
                {
                    var h = ws.Text(1, c).Trim();
                    if (h.Length > 0 && !found.ContainsKey(h)) found[h] = c;
                }
                return found;
            }
            if (visible.Count == 0) throw new FormatException("The workbook has no visible sheet.");
            var info = visible[0];
            var sheet = book.ReadSheet(info.Name);
            var cols = Headers(sheet);
            // A standard workbook may file its types on any sheet: the first visible sheet that carries
            // the types is read.
            foreach (var candidate in visible)
            {
                // The first visible sheet has already been read, so it is reused rather than read
                // again.
                var ws = candidate == visible[0] ? sheet : book.ReadSheet(candidate.Name);
                var cs = Headers(ws);
                if (cs.ContainsKey("Kind") && cs.ContainsKey("Name"))
                {
                    info = candidate;
                    sheet = ws;
                    cols = cs;
                    break;
                }
            }
            // If no sheet has both headers, cols still holds the first sheet's headers, which is
            // why they are tested again here.
            if (!cols.ContainsKey("Kind") || !cols.ContainsKey("Name")) throw new FormatException("No visible sheet of the workbook has the headers Kind and Name in its first row (the first visible sheet is \"" + visible[0].Name + "\"; optional headers: " + string.Join(", ", WorkbookColumns.Skip(3)) + ").");
            string Cell(int r, string name) => cols.TryGetValue(name, out var c) ? sheet.Text(r, c).Trim() : "";
            bool? Flag(int r, string name)
            {
                var t = Cell(r, name);
                if (t.Length == 0) return null;
                if (t == "1" || string.Equals(t, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "true", StringComparison.OrdinalIgnoreCase)) return true;
                if (t == "0" || string.Equals(t, "no", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "false", StringComparison.OrdinalIgnoreCase)) return false;
                throw new FormatException("Row " + r + ", " + name + ": \"" + t + "\" is not Yes or No.");
            }

            // The sheet's name becomes the office name.
            var standard = new StyleStandard { Office = info.Name };
            for (var r = 2; r <= sheet.MaxRow; r++)
            {
                // Hidden rows are skipped, so hiding a row takes its type out of the standard.
                if (sheet.IsRowHidden(r)) continue;
                var name = Cell(r, "Name");
                var kind = Cell(r, "Kind");
                // A row with neither Name nor Kind is blank. A row with a name but no kind reaches
                // ReadKind and is refused.
                if (name.Length == 0 && kind.Length == 0) continue;
                // The cell is wrapped in an object so that workbook rows follow the same kind
                // rules and message as JSON.
                var kindCell = new JsonObject();
                kindCell.Add("kind", kind);
                var k = ReadKind(kindCell, "Row " + r);
                // Spaces are removed, and the style then takes the known spelling when one matches
                // ignoring case. An unknown style is kept as typed so that Validate names it.
                var t = new StandardType { Kind = k, Name = name, DimensionStyle = k == StyleKind.Dimension ? Cell(r, "Dimension style").Replace(" ", "") : "" };
                if (t.DimensionStyle.Length > 0)
                    t.DimensionStyle = StyleText.DimensionStyles.FirstOrDefault(s => string.Equals(s, t.DimensionStyle, StringComparison.OrdinalIgnoreCase)) ?? t.DimensionStyle;
                var p = new StyleProperties();
                var font = Cell(r, "Font");
                if (font.Length > 0) p.Font = font;
                var size = Cell(r, "Size");
                // This check must come before parsing: a date would otherwise throw or give a
                // wrong size. Leaving the row out also drops its Map from entries.
                if (LooksLikeDate(size))
                {
                    // A size that Excel turned into a date cannot be trusted, so the row is left out and reported.
                    standard.RowProblems.Add("Row " + r + ": the size \"" + size + "\" reads as a date (Excel changes a size such as 1/8 typed into a General cell into a date), so \"" + name + "\" was left out. In Excel, format the Size column as Text, type the size again and open the standard again.");
                    continue;
                }
                if (size.Length > 0) p.SizeFeet = StyleText.ParseSize(size) ?? throw new FormatException("Row " + r + ": the size \"" + size + "\" is not a size.");
                var wf = Cell(r, "Width factor");
                if (wf.Length > 0)
                    p.WidthFactor = double.TryParse(wf, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : throw new FormatException("Row " + r + ": the width factor \"" + wf + "\" is not a number.");
                p.Bold = Flag(r, "Bold");
                p.Italic = Flag(r, "Italic");
                p.Underline = Flag(r, "Underline");
                var bg = Cell(r, "Background");
                if (bg.Length > 0)
                {
                    if (string.Equals(bg, "Transparent", StringComparison.OrdinalIgnoreCase)) p.Transparent = true;
                    else if (string.Equals(bg, "Opaque", StringComparison.OrdinalIgnoreCase)) p.Transparent = false;
                    else throw new FormatException("Row " + r + ": the background must be Opaque or Transparent.");
                }
                var arrow = Cell(r, "Arrowhead");
                if (k == StyleKind.Text && arrow.Length > 0) p.Arrowhead = arrow;
                var tick = Cell(r, "Tick mark");
                if (k == StyleKind.Dimension && tick.Length > 0) p.TickMark = tick;
                var units = Cell(r, "Units format");
                if (k == StyleKind.Dimension && units.Length > 0) p.UnitsFormat = units;
                t.Properties = p;
                standard.Types.Add(t);
                var from = Cell(r, "Map from");
                // Map from holds names separated by ";", and empty pieces are dropped. Each name
                // maps to this row's type, so mappings from a workbook are never leave-as-is.
                foreach (var f in from.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
                    standard.Mappings.Add(new StandardMapping { Kind = k, DimensionStyle = t.DimensionStyle, From = f, To = name });
            }
            return standard;
        }
    }
}
