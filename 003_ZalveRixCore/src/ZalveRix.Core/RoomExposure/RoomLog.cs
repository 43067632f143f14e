using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalveRix.Core.Align;
using ZalveRix.Core.Licensing;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// The rooms gathered with Area and Exterior Exposure: name, area, exposure,
    /// check time and outline. The log is written as JSON so it can be kept with
    /// the drawing and read back with the file.
    /// </summary>
    public sealed class RoomLog
    {
        /// <summary>
        /// Newest first: Record always inserts at the front, and the JSON keeps this order.
        /// </summary>
        public List<RoomLogEntry> Entries { get; } = new List<RoomLogEntry>();

        public string NextNumberedName()
        {
            // Names are compared ignoring case, and the lowest free number is reused. With Room 1
            // and Room 3 taken this gives Room 2. The loop ends because Entries is finite.
            var taken = new HashSet<string>(Entries.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
            for (var n = 1; ; n++)
            {
                var candidate = "Room " + n.ToString(CultureInfo.InvariantCulture);
                if (!taken.Contains(candidate)) return candidate;
            }
        }

        /// <summary>A re-checked room replaces its earlier entry instead of adding a duplicate.</summary>
        public RoomLogEntry SameRoom(IReadOnlyList<Vec> outline)
        {
            // Two outlines match only when each one's centroid lies inside the other. An outline
            // with under 3 points never matches.
            if (outline.Count < 3) return null;
            var c = ExposureGeometry.Centroid(outline);
            return Entries.FirstOrDefault(e =>
                e.Outline.Count >= 3
                && ExposureGeometry.Contains(e.Outline, c)
                && ExposureGeometry.Contains(outline, ExposureGeometry.Centroid(e.Outline)));
        }

        public RoomLogEntry Record(RoomResult result, RoomNaming naming, int gapsClosed, DateTime now,
                                   RoomSource source = RoomSource.Traced)
        {
            // A match is taken out and put back at the front, so a re-check moves the room to the
            // top and keeps its name fields.
            RoomLogEntry entry = SameRoom(result.Outline);
            if (entry != null) Entries.Remove(entry);
            else entry = new RoomLogEntry();

            entry.AreaSf = result.AreaSf;
            entry.Lf = result.Lf.ToArray();
            entry.WallHeightFt = result.WallHeightFt;
            entry.Checked = now;
            entry.GapsClosed = gapsClosed;
            entry.Source = source;
            entry.Outline = result.Outline.ToList();

            // A name the user chose is never overwritten. Otherwise a re-check
            // reads the tag inside the room again.
            if (entry.NameSource != RoomNameSource.Chosen || string.IsNullOrEmpty(entry.Name))
            {
                // The entry has already been removed from Entries, so its own old name counts as
                // free for NextNumberedName.
                entry.Suggestion = null;
                if (!string.IsNullOrEmpty(naming.Inside))
                {
                    entry.Name = naming.Inside;
                    entry.NameSource = RoomNameSource.Tag;
                }
                else
                {
                    // A room that was already numbered keeps its number.
                    if (entry.NameSource != RoomNameSource.Numbered || string.IsNullOrEmpty(entry.Name))
                        entry.Name = NextNumberedName();
                    // Suggested when a tag just outside was offered, otherwise Numbered.
                    entry.NameSource = string.IsNullOrEmpty(naming.Suggestion)
                        ? RoomNameSource.Numbered
                        : RoomNameSource.Suggested;
                    entry.Suggestion = naming.Suggestion;
                }
            }

            Entries.Insert(0, entry);
            return entry;
        }

        /// <summary>Names the room by its suggested tag and clears the suggestion.</summary>
        public static void UseSuggestion(RoomLogEntry row)
        {
            // With no suggestion the row is left as it is, its name source included.
            if (string.IsNullOrEmpty(row.Suggestion)) return;
            row.Name = row.Suggestion;
            row.Suggestion = null;
            row.NameSource = RoomNameSource.Chosen;
        }

        public static bool Rename(RoomLogEntry row, string name)
        {
            // A name that is empty after cleaning is refused and the row is not changed. Longer
            // names are cut to 80 characters.
            string cleaned = RoomTags.Clean(name);
            if (cleaned.Length == 0) return false;
            row.Name = cleaned.Length > 80 ? cleaned.Substring(0, 80) : cleaned;
            row.Suggestion = null;
            row.NameSource = RoomNameSource.Chosen;
            return true;
        }

        /// <summary>
        /// Re-works every room's area and exposure against the building outline,
        /// north and drawing units as they stand now, using the outline the log
        /// keeps for each room.
        /// </summary>
        public void Recompute(IReadOnlyList<Vec> building, double northAngle, double unitsPerFoot)
        {
            // With no usable units the whole log keeps its stored numbers. Rows with under 3
            // outline points are skipped, and each row keeps its own wall height.
            if (unitsPerFoot <= 0) return;
            foreach (RoomLogEntry row in Entries)
            {
                if (row.Outline.Count < 3) continue;
                RoomResult fresh = ExposureGeometry.Compute(row.Outline, building, northAngle, row.WallHeightFt, unitsPerFoot);
                row.AreaSf = fresh.AreaSf;
                row.Lf = fresh.Lf.ToArray();
            }
        }

        public (double Area, double[] Lf, double[] Sf) Totals()
        {
            var lf = new double[8];
            var sf = new double[8];
            foreach (RoomLogEntry entry in Entries)
            {
                for (int d = 0; d < 8; d++)
                {
                    // These sums use the unrounded values, so they can differ slightly from the
                    // rounded totals in the table.
                    lf[d] += entry.Lf[d];
                    sf[d] += entry.Sf(d);
                }
            }
            return (Entries.Sum(e => e.AreaSf), lf, sf);
        }

        // ---------------------------------------------------------------
        // JSON round trip. The rooms are written as a list so their
        // order is kept.
        // ---------------------------------------------------------------

        public string ToJson()
        {
            var rooms = new List<object>();
            foreach (RoomLogEntry e in Entries)
            {
                var one = new JsonObject();
                one.Add("name", e.Name);
                one.Add("nameSource", e.NameSource.ToString());
                one.Add("suggestion", e.Suggestion);
                one.Add("areaSf", ExposureSetup.Num(e.AreaSf));
                // The eight LF values are written as one ";"-separated string.
                one.Add("lf", string.Join(";", e.Lf.Select(ExposureSetup.Num)));
                one.Add("wallHeightFt", ExposureSetup.Num(e.WallHeightFt));
                // The "s" format has no time zone offset. FromJson reads it back with
                // DateTime.TryParse.
                one.Add("checked", e.Checked.ToString("s", CultureInfo.InvariantCulture));
                one.Add("gaps", (long)e.GapsClosed);
                one.Add("source", e.Source.ToString());
                one.Add("outline", ExposureSetup.Points(e.Outline));
                rooms.Add(one);
            }

            var wrap = new JsonObject();
            wrap.Add("version", 1L);
            wrap.Add("rooms", rooms);
            return LicenseJson.Canonical(wrap);
        }

        /// <summary>
        /// Reads a log back. A drawing saved before a field existed just misses it;
        /// text that is not a log at all gives an empty log.
        /// </summary>
        public static RoomLog FromJson(string json)
        {
            var log = new RoomLog();
            // Null, empty or whitespace text gives an empty log.
            if (string.IsNullOrWhiteSpace(json)) return log;

            try
            {
                var wrap = LicenseJson.Parse(json) as JsonObject;
                // A missing or non-list "rooms" gives an empty log. Items that are not objects are
                // skipped.
                var rooms = wrap == null ? null : wrap.Get("rooms") as List<object>;
                if (rooms == null) return log;

                foreach (JsonObject one in rooms.OfType<JsonObject>())
                {
                    var entry = new RoomLogEntry
                    {
                        Name = one.Get("name") as string ?? string.Empty,
                        Suggestion = one.Get("suggestion") as string,
                        AreaSf = ExposureSetup.ReadNum(one.Get("areaSf")) ?? 0,
                        WallHeightFt = ExposureSetup.ReadNum(one.Get("wallHeightFt")) ?? 0,
                        GapsClosed = (int)Math.Max(0, Math.Min(99, one.Get("gaps") as long? ?? 0)),
                        Outline = ExposureSetup.ReadPoints(one.Get("outline") as string)
                    };
                    // An unknown or missing name is skipped, so the entry keeps its initial value
                    // for that field.
                    if (Enum.TryParse(one.Get("nameSource") as string, out RoomNameSource src)) entry.NameSource = src;
                    if (Enum.TryParse(one.Get("source") as string, out RoomSource rsrc)) entry.Source = rsrc;

                    var lf = (one.Get("lf") as string ?? string.Empty)
                        .Split(';').Select(ExposureSetup.ReadNum).ToList();
                    // This writes into entry.Lf, so a new RoomLogEntry must start with an array of
                    // at least 8. Extra values are ignored, and unreadable ones become 0.
                    for (int d = 0; d < 8 && d < lf.Count; d++) entry.Lf[d] = lf[d] ?? 0;

                    if (DateTime.TryParse(one.Get("checked") as string, CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out DateTime stamp)) entry.Checked = stamp;

                    log.Entries.Add(entry);
                }
            }
            catch (FormatException)
            {
                // A FormatException anywhere drops every room read so far, not just the bad one.
                return new RoomLog();
            }

            return log;
        }
    }
}
