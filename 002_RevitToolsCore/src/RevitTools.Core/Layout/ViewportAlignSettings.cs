/*
 * Holds what Viewport Align keeps between runs and turns it into one JSON section and back.
 * Keep-out zones are grouped by title block name, ignoring case. Saved positions sit in one list.
 * SetZone and SetPosition replace an entry with the same key, also ignoring case, instead of
 * adding another. ToJson writes enums by name and boxes and points as text through Exact. FromJson
 * parses that text back, skips any record it cannot read, and adds the rest through the same Set
 * methods, so a duplicate key in the file keeps the last record read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Json;

namespace RevitTools.Core.Layout
{
    /// <summary>
    /// What Viewport Align remembers between runs: the settings, the keep-out zones per title block,
    /// the saved positions and the last export folder, stored as one JSON section named <see cref="Section"/>.
    /// </summary>
    public sealed class ViewportAlignSettings
    {
        /// <summary>The section this object lives in.</summary>
        public const string Section = "viewportAlign";

        /// <summary>The chosen alignment.</summary>
        public AlignMethod Method { get; set; }

        /// <summary>The part of the outline that is aligned.</summary>
        public BoxAnchor Anchor { get; set; }

        /// <summary>The keep-out zones per title block, keyed by the title block's name.</summary>
        public Dictionary<string, List<KeepOutZone>> KeepOuts { get; } =
            new Dictionary<string, List<KeepOutZone>>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>The saved positions.</summary>
        public List<SavedLayoutPosition> Positions { get; } = new List<SavedLayoutPosition>();

        /// <summary>The last export folder.</summary>
        public string LastExportFolder { get; set; } = string.Empty;

        /// <summary>The keep-out zones of a title block, if it has any.</summary>
        public IReadOnlyList<KeepOutZone> Zones(string titleBlockType)
        {
            // A null or empty name, or one with no zones, gives an empty array rather than null.
            // When zones are found, the stored list itself is returned, not a copy.
            List<KeepOutZone> zones;
            return string.IsNullOrEmpty(titleBlockType) || !KeepOuts.TryGetValue(titleBlockType, out zones)
                ? (IReadOnlyList<KeepOutZone>)System.Array.Empty<KeepOutZone>() : zones;
        }

        /// <summary>Adds or replaces, by name, a keep-out zone of a title block.</summary>
        public void SetZone(string titleBlockType, KeepOutZone zone)
        {
            // A whitespace-only name is refused here, while Zones treats only null or empty as
            // having no zones.
            if (string.IsNullOrWhiteSpace(titleBlockType)) {
                throw new System.ArgumentException("A keep-out zone needs a title block type.", nameof(titleBlockType));
            }
            if (zone == null) { throw new System.ArgumentNullException(nameof(zone)); }

            List<KeepOutZone> zones;
            // The first zone for a title block creates its list. Lookup ignores case, so "A1" and
            // "a1" share one list.
            if (!KeepOuts.TryGetValue(titleBlockType, out zones)) {
                KeepOuts[titleBlockType] = zones = new List<KeepOutZone>();
            }
            // Names match ignoring case, so adding "approval block" removes "Approval block". The
            // new zone always goes to the end of the list.
            zones.RemoveAll(z => string.Equals(z.Name, zone.Name, System.StringComparison.OrdinalIgnoreCase));
            zones.Add(zone);
        }

        /// <summary>Adds or replaces a saved position.</summary>
        public void SetPosition(SavedLayoutPosition position)
        {
            if (position == null) { throw new System.ArgumentNullException(nameof(position)); }

            // A position is matched on both name and title block type. Kind, ViewName, Anchor and
            // Point do not make it distinct.
            Positions.RemoveAll(p => SameKey(p, position.Name, position.TitleBlockType));
            Positions.Add(position);
        }

        /// <summary>The saved position with this name and title block, if there is one.</summary>
        public SavedLayoutPosition Position(string name, string titleBlockType)
        {
            // Returns null when no position matches.
            return Positions.FirstOrDefault(p => SameKey(p, name, titleBlockType));
        }

        private static bool SameKey(SavedLayoutPosition p, string name, string titleBlockType)
        {
            // Both comparisons ignore case, and two null strings count as equal.
            return string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.TitleBlockType, titleBlockType, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>This object as a JSON section.</summary>
        public JsonObject ToJson()
        {
            var section = new JsonObject();
            section.Add("method", Method.ToString());
            section.Add("anchor", Anchor.ToString());
            section.Add("lastExportFolder", LastExportFolder);

            var zones = new List<object>();
            // Zones are written as one flat list, with title blocks sorted ignoring case and zones
            // kept in stored order within each. Each record carries its title block name so
            // FromJson can regroup them.
            foreach (var pair in KeepOuts.OrderBy(p => p.Key, System.StringComparer.OrdinalIgnoreCase)) {
                foreach (KeepOutZone zone in pair.Value) {
                    var record = new JsonObject();
                    record.Add("titleBlockType", pair.Key);
                    record.Add("name", zone.Name);
                    // TryBox reads this text back as four comma-separated numbers passed to the
                    // Box2 constructor in order.
                    record.Add("box", zone.Box.Exact());
                    zones.Add(record);
                }
            }
            section.Add("keepOutZones", zones);

            var positions = new List<object>();
            foreach (SavedLayoutPosition position in Positions) {
                var record = new JsonObject();
                record.Add("name", position.Name);
                record.Add("titleBlockType", position.TitleBlockType);
                record.Add("kind", position.Kind.ToString());
                record.Add("viewName", position.ViewName);
                record.Add("anchor", position.Anchor.ToString());
                // TryPoint reads this text back as two comma-separated numbers.
                record.Add("point", position.Point.Exact());
                positions.Add(record);
            }
            section.Add("savedPositions", positions);
            return section;
        }

        /// <summary>Reads a section back. Anything that does not read back is left out.</summary>
        public static ViewportAlignSettings FromJson(JsonObject o)
        {
            var settings = new ViewportAlignSettings();
            // A null section gives default enums, an empty export folder and no zones or
            // positions.
            if (o == null) { return settings; }

            AlignMethod method;
            // The parse is case-sensitive. TryParse also accepts numeric text, but IsDefined
            // rejects any number the enum does not name, so such a value keeps the default.
            if (System.Enum.TryParse(o.Get("method") as string, false, out method)
                    && System.Enum.IsDefined(typeof(AlignMethod), method)) {
                settings.Method = method;
            }
            BoxAnchor anchor;
            if (System.Enum.TryParse(o.Get("anchor") as string, false, out anchor)
                    && System.Enum.IsDefined(typeof(BoxAnchor), anchor)) {
                settings.Anchor = anchor;
            }
            // A missing or non-string folder becomes empty rather than null.
            settings.LastExportFolder = o.Get("lastExportFolder") as string ?? string.Empty;

            // If keepOutZones is missing or not a list, no zones are read. List entries that are
            // not objects are skipped by OfType.
            var zones = o.Get("keepOutZones") as List<object>;
            if (zones != null) {
                foreach (JsonObject z in zones.OfType<JsonObject>()) {
                    string titleBlock = z.Get("titleBlockType") as string ?? string.Empty;
                    string name = z.Get("name") as string ?? string.Empty;
                    Box2 box;
                    // A record with an empty title block, an empty name or an unreadable box is
                    // dropped without error.
                    if (titleBlock.Length == 0 || name.Length == 0 || !TryBox(z.Get("box") as string, out box)) {
                        continue;
                    }
                    // Going through SetZone means a later record with the same title block and
                    // name replaces an earlier one.
                    settings.SetZone(titleBlock, new KeepOutZone { Name = name, Box = box });
                }
            }

            var positions = o.Get("savedPositions") as List<object>;
            if (positions != null) {
                foreach (JsonObject p in positions.OfType<JsonObject>()) {
                    string name = p.Get("name") as string ?? string.Empty;
                    string titleBlock = p.Get("titleBlockType") as string ?? string.Empty;
                    SheetItemKind kind;
                    BoxAnchor positionAnchor;
                    Vec2 point;
                    // Kind and anchor follow the same parse-then-IsDefined rule as above. Any
                    // failed check drops the whole record, while ViewName is optional and defaults
                    // to empty.
                    if (name.Length == 0 || titleBlock.Length == 0
                            || !System.Enum.TryParse(p.Get("kind") as string, false, out kind)
                            || !System.Enum.IsDefined(typeof(SheetItemKind), kind)
                            || !System.Enum.TryParse(p.Get("anchor") as string, false, out positionAnchor)
                            || !System.Enum.IsDefined(typeof(BoxAnchor), positionAnchor)
                            || !TryPoint(p.Get("point") as string, out point)) {
                        continue;
                    }
                    // A later record with the same name and title block replaces an earlier one.
                    settings.SetPosition(new SavedLayoutPosition
                    {
                        Name = name,
                        TitleBlockType = titleBlock,
                        Kind = kind,
                        ViewName = p.Get("viewName") as string ?? string.Empty,
                        Anchor = positionAnchor,
                        Point = point,
                    });
                }
            }
            return settings;
        }

        private static bool TryPoint(string text, out Vec2 p)
        {
            // On failure, the out value is Vec2.Zero.
            p = Vec2.Zero;
            string[] parts = (text ?? string.Empty).Split(',');
            double x, y;
            // The text must hold exactly one comma, so "1,2,3" fails. Both parts must parse
            // through LayoutUnits.TryExact.
            if (parts.Length != 2 || !LayoutUnits.TryExact(parts[0], out x) || !LayoutUnits.TryExact(parts[1], out y)) {
                return false;
            }
            p = new Vec2(x, y);
            return true;
        }

        private static bool TryBox(string text, out Box2 b)
        {
            // On a parse failure, the out value is the default Box2.
            b = default(Box2);
            string[] parts = (text ?? string.Empty).Split(',');
            // The text must hold exactly four comma-separated parts.
            if (parts.Length != 4) {
                return false;
            }
            double[] v = new double[4];
            for (int i = 0; i < 4; i++) {
                // The first part that fails to parse ends the read.
                if (!LayoutUnits.TryExact(parts[i], out v[i])) {
                    return false;
                }
            }
            b = new Box2(v[0], v[1], v[2], v[3]);
            // The box is kept only if its Width and Height are both positive. A box whose numbers
            // parse but whose width is zero returns false, though b still holds it.
            return b.Width > 0 && b.Height > 0;
        }
    }
}
