/*
 * Finds every room on one floor. Text tags inside the floor are read and a face arrangement is
 * built from the walls. Each tag becomes a seed: a drawn space, a wall face with any gaps that are
 * not confirmed doors, or an outline that did not close. Seeds whose outlines match are grouped. A
 * group of one becomes one room; a larger group goes to Shared, which returns one room or the
 * parts of a split. Wall faces that hold no tag and match no claimed outline are then added as
 * untagged rooms. The user's saved decisions are applied throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Core.RoomSchedule
{
    /// <summary>
    /// Reads a floor plan once and returns every room on it, tagged or not. Each tag is
    /// looked up in the face arrangement, and tags whose faces match are grouped: a tag on
    /// one area, or several tags sharing one.
    /// </summary>
    public static class ScheduleFinder
    {
        /// <summary>
        /// A null decisions object is replaced by an empty one, so no user choices apply. The
        /// result lists tagged rooms first and untagged faces after them.
        /// </summary>
        public static List<ScheduleRoom> Find(ScheduleFloorShapes shapes, double unitsPerFoot, double maxArea,
            ScheduleDecisions decisions = null)
        {
            if (shapes == null) throw new ArgumentNullException(nameof(shapes));
            decisions = decisions ?? new ScheduleDecisions();
            ScheduleFloor floor = shapes.Floor;
            // Only texts whose anchor point lies on the floor are read as tags.
            List<ScheduleTag> readings = ScheduleTags.Read(
                shapes.Texts.Where(t => floor.Holds(t.At)), unitsPerFoot);
            var arrangement = FaceArrangement.Build(shapes.Walls, unitsPerFoot, RoomFinder.Options());

            // This is a quarter of a foot in drawing units; at 12 units per foot, centroids up to
            // 3 units apart count as the same outline.
            double snap = unitsPerFoot * 0.25;
            var seeds = new List<(ScheduleTag tag, IReadOnlyList<Vec> outline, RoomStatus status, IReadOnlyList<(Vec a, Vec b)> gaps)>();
            foreach (ScheduleTag tag in readings)
            {
                // A space outlined in the drawing is taken as it stands rather than cut to the walls.
                IReadOnlyList<Vec> space = shapes.SpaceAt(tag.At);
                if (space != null && space.Count >= 3)
                {
                    seeds.Add((tag, ExposureGeometry.Ccw(space), RoomStatus.FromSpace, Array.Empty<(Vec, Vec)>()));
                    continue;
                }
                // Faces larger than maxArea are not returned. A null outline means no closed face
                // was found around the tag.
                FaceResult face = arrangement.FindSane(tag.At, maxArea);
                if (face.Outline == null)
                {
                    seeds.Add((tag, null, RoomStatus.NotClosed, Array.Empty<(Vec, Vec)>()));
                    continue;
                }
                // These are the gaps that were closed to finish the face. When doors are drawn,
                // gaps confirmed as doors are dropped. Any gap that remains marks the room as
                // GapToAccept.
                IReadOnlyList<(Vec a, Vec b)> unconfirmed = shapes.Doors.Count == 0
                    ? face.GapsClosed
                    : face.GapsClosed.Where(g => !RoomTracer.IsConfirmedDoor(g, shapes.Doors, unitsPerFoot)).ToList();
                seeds.Add((tag, face.Outline, unconfirmed.Count > 0 ? RoomStatus.GapToAccept : RoomStatus.FromWalls, unconfirmed));
            }
            // ScheduleTags.Counts decides, from the tag and whether it has an outline, which seeds
            // are kept.
            seeds = seeds.Where(s => ScheduleTags.Counts(s.tag, s.outline != null)).ToList();

            var rooms = new List<ScheduleRoom>();

            // Tags whose outlines match share one area.
            var groups = new List<List<int>>();
            // A seed without an outline always gets its own group. Otherwise it joins the first
            // group whose first member has a matching outline, so the result depends on seed
            // order.
            for (int i = 0; i < seeds.Count; i++)
            {
                if (seeds[i].outline == null) { groups.Add(new List<int> { i }); continue; }
                List<int> group = groups.FirstOrDefault(g => seeds[g[0]].outline != null
                    && SameOutline(seeds[g[0]].outline, seeds[i].outline, snap));
                if (group == null) groups.Add(new List<int> { i });
                else group.Add(i);
            }
            foreach (List<int> group in groups)
            {
                var seedsInGroup = group.Select(i => seeds[i]).ToList();
                // Unnumbered tags are dropped when any tag in the group has a number. For example,
                // "101" and an unnumbered "Closet" on one face leave only 101, which then becomes
                // a single room.
                if (seedsInGroup.Any(s => s.tag.Number.Length > 0))
                    seedsInGroup = seedsInGroup.Where(s => s.tag.Number.Length > 0).ToList();
                var first = seedsInGroup[0];
                if (seedsInGroup.Count == 1)
                {
                    ScheduleRoom room = Room(floor.Name, first.tag, first.outline, first.status, first.gaps);
                    // A room that did not close takes the corners the user clicked for it.
                    if (room.Status == RoomStatus.NotClosed
                        && decisions.Corners.TryGetValue(room.Key, out List<Vec> corner)
                        && corner.Count >= 3)
                    {
                        room.Outline = ExposureGeometry.Ccw(corner);
                        room.Area = ExposureGeometry.Area(corner);
                        room.Status = RoomStatus.Clicked;
                    }
                    // An accepted gap counts only for a room still in GapToAccept status.
                    if (room.Status == RoomStatus.GapToAccept && decisions.AcceptedGaps.Contains(room.Key))
                        room.Accepted = true;
                    rooms.Add(room);
                    continue;
                }
                // Outline and status come from the first seed, and the gaps from every seed in the
                // group are concatenated.
                rooms.AddRange(Shared(floor.Name, seedsInGroup.Select(s => s.tag).ToList(), first.outline, first.status,
                    seedsInGroup.SelectMany(s => s.gaps).ToList(), decisions));
            }

            // Rooms are ticked by default, split parts included, unless the user unticked their
            // key.
            foreach (ScheduleRoom room in rooms)
                room.Ticked = !decisions.Unticked.Contains(room.Key);
            // Claimed outlines include clicked corners and split pieces, because they are
            // collected after decisions are applied.
            var claimed = rooms.Where(r => r.Outline != null).Select(r => r.Outline).ToList();
            foreach (FaceResult face in arrangement.SaneFaces(maxArea))
            {
                IReadOnlyList<Vec> outline = face.Outline;
                Vec middle = Inside(outline);
                if (!floor.Holds(middle)) continue;
                // This checks every tag that was read, including tags that Counts dropped, so a
                // face holding any tag is never reported as untagged.
                if (readings.Any(t => ExposureGeometry.Contains(outline, t.At))) continue;
                if (claimed.Any(u => SameOutline(u, outline, snap) || ExposureGeometry.Contains(u, middle))) continue;
                // An untagged face is keyed by its inside point. It is ticked only when the user
                // gave it a name in Untagged.
                string key = ScheduleKeys.Point(middle, unitsPerFoot);
                var room = new ScheduleRoom
                {
                    Level = floor.Name,
                    Outline = outline,
                    Area = face.Area,
                    Status = RoomStatus.Untagged,
                    At = middle,
                    PlaceKey = key,
                    Ticked = decisions.Untagged.ContainsKey(key),
                };
                if (decisions.Untagged.TryGetValue(key, out string untaggedName)) room.Name = untaggedName;
                rooms.Add(room);
            }
            return rooms;
        }

        /// <summary>
        /// A room with no outline gets area 0.
        /// </summary>
        private static ScheduleRoom Room(string level, ScheduleTag tag, IReadOnlyList<Vec> outline, RoomStatus status,
            IReadOnlyList<(Vec a, Vec b)> unconfirmed)
        {
            return new ScheduleRoom
            {
                Level = level,
                Number = tag.Number,
                Name = tag.Name,
                Outline = outline,
                Area = outline == null ? 0 : ExposureGeometry.Area(outline),
                Status = status,
                Unconfirmed = unconfirmed,
                At = tag.At,
                Tags = { tag },
            };
        }

        private static IEnumerable<ScheduleRoom> Shared(string level, List<ScheduleTag> tags, IReadOnlyList<Vec> outline,
            RoomStatus status, IReadOnlyList<(Vec a, Vec b)> unconfirmed, ScheduleDecisions decisions)
        {
            // Tags are sorted by number with NaturalOrder, then by name ignoring case, so the
            // joined text and tags[0], which supplies At, are stable.
            tags = tags.OrderBy(t => t.Number, NaturalOrder.Instance).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Empty numbers are skipped, and names are also de-duplicated ignoring case. For
            // example, 101 Office and 102 office give "101 / 102" and "Office".
            var shared = new ScheduleRoom
            {
                Level = level,
                Number = string.Join(" / ", tags.Select(t => t.Number).Where(n => n.Length > 0)),
                Name = string.Join(" / ", tags.Select(t => t.Name).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)),
                Outline = outline,
                Area = ExposureGeometry.Area(outline),
                Status = RoomStatus.Shared,
                Unconfirmed = unconfirmed,
                At = tags[0].At,
            };
            shared.Tags.AddRange(tags);
            // The key is read after the tags are set and is kept as SharedKey so that split parts
            // carry the same key.
            string key = shared.Key;
            shared.SharedKey = key;
            // A join decision takes precedence over any saved split lines.
            if (decisions.Joined.Contains(key))
            {
                shared.Status = RoomStatus.Joined;
                return new[] { shared };
            }
            if (decisions.SplitLines.TryGetValue(key, out List<(Vec a, Vec b)> lines)
                && ShapeSplit.Pieces(outline, lines) is var pieces)
            {
                var parts = new List<ScheduleRoom>();
                foreach (ScheduleTag tag in tags)
                {
                    // Each tag must lie in exactly one piece. If any does not, the whole split is
                    // abandoned and the unsplit shared room is returned.
                    var inside = pieces.Where(p => ExposureGeometry.Contains(p, tag.At)).ToList();
                    if (inside.Count != 1) return new[] { shared };
                    parts.Add(new ScheduleRoom
                    {
                        Level = level,
                        Number = tag.Number,
                        Name = tag.Name,
                        Outline = inside[0],
                        Area = ExposureGeometry.Area(inside[0]),
                        Status = RoomStatus.Split,
                        At = tag.At,
                        SharedKey = key,
                    });
                    parts[parts.Count - 1].Tags.Add(tag);
                }
                // If two tags ended up in the same piece, an outline repeats under default
                // equality, and the shared room is returned instead.
                if (parts.Select(s => s.Outline).Distinct().Count() != parts.Count) return new[] { shared };
                return parts;
            }
            return new[] { shared };
        }

        /// <summary>
        /// Vertices are not compared. Areas must be within 1% of the larger one and centroids
        /// within the tolerance. For example, areas 100 and 100.5 differ by 0.5, which is within
        /// the limit of 1.005.
        /// </summary>
        public static bool SameOutline(IReadOnlyList<Vec> a, IReadOnlyList<Vec> b, double tolerance)
        {
            double areaA = ExposureGeometry.Area(a), areaB = ExposureGeometry.Area(b);
            if (Math.Abs(areaA - areaB) > 0.01 * Math.Max(areaA, areaB)) return false;
            return (ExposureGeometry.Centroid(a) - ExposureGeometry.Centroid(b)).Length <= tolerance;
        }

        /// <summary>
        /// A point inside the outline: the centroid when it is inside; otherwise a point stepped
        /// inward from the middle of the longest edge, falling back to the centroid when none is found.
        /// </summary>
        public static Vec Inside(IReadOnlyList<Vec> outline)
        {
            // The centroid of a concave shape such as an L can fall outside it, which is why the
            // fallback exists.
            Vec centroid = ExposureGeometry.Centroid(outline);
            if (ExposureGeometry.Contains(outline, centroid)) return centroid;
            IReadOnlyList<Vec> ring = ExposureGeometry.Ccw(outline);
            int start = 0;
            // On equal lengths the earlier edge is kept.
            for (int i = 1; i < ring.Count; i++)
                if ((ring[(i + 1) % ring.Count] - ring[i]).Length > (ring[(start + 1) % ring.Count] - ring[start]).Length)
                    start = i;
            Vec a = ring[start], b = ring[(start + 1) % ring.Count];
            Vec seed = (a + b) * 0.5;
            // Each step moves 2% of the edge length along its perpendicular, reaching at most 40%.
            // For a 10-unit edge the steps are 0.2, 0.4, up to 4.0.
            for (int step = 1; step <= 20; step++)
            {
                Vec candidate = seed + (b - a).Unit.Perp * ((b - a).Length * 0.02 * step);
                if (ExposureGeometry.Contains(ring, candidate)) return candidate;
            }
            // The centroid is returned even though it lies outside, so callers may receive a point
            // that is not inside.
            return centroid;
        }
    }
}
