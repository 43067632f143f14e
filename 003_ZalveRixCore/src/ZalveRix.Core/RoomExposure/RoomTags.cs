using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>Text in drawing space, already transformed out of any block.</summary>
    public sealed class TagText
    {
        public TagText(string text, Vec at)
        {
            // Null text becomes empty so the tag filters never see null.
            Text = text ?? string.Empty;
            At = at;
        }

        public string Text { get; private set; }
        public Vec At { get; private set; }
    }

    /// <summary>What a picked room is labelled, and what else is near it.</summary>
    public sealed class RoomNaming
    {
        public RoomNaming(string inside, string suggestion, double suggestionDistance)
        {
            Inside = inside;
            Suggestion = suggestion;
            SuggestionDistance = suggestionDistance;
        }

        /// <summary>The room's own tag; else null.</summary>
        public string Inside { get; private set; }

        /// <summary>Tag text within reach but not inside, for suggestion.</summary>
        public string Suggestion { get; private set; }

        public double SuggestionDistance { get; private set; }
    }

    /// <summary>
    /// Naming a room from the tag text that lies within it, or failing that,
    /// near it.
    /// </summary>
    public static class RoomTags
    {
        /// <summary>How far from a room's boundary a tag may sit and still be suggested.</summary>
        public const double LookOutsideFt = 4.0;

        /// <summary>
        /// Text made only of digits, spaces, foot and inch marks and measuring signs, such as
        /// 12'-6" or 10x12.
        /// </summary>
        private static readonly Regex Dimension = new Regex(
            @"^[0-9\s'""\-/.,xX@=±]+$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Whether the text could be a room's name or tag: short, at most two
        /// lines, not a dimension (a plain room number is allowed), and not a
        /// sentence ending in a full stop.
        /// </summary>
        public static bool LooksLikeRoomTag(string text)
        {
            string t = (text ?? string.Empty).Trim();
            // Over 40 characters, or more than one line break (three lines), is not a tag.
            if (t.Length == 0 || t.Length > 40
                || t.Count(c => c == '\n') > 1) return false;
            // A plain number of up to four digits, as 101, is kept; 12500 or 10x12 is not.
            if (Dimension.IsMatch(t)
                && !Regex.IsMatch(t, @"^[0-9]{1,4}[A-Za-z]?$")) return false;
            // A full stop with a space in the text reads as a sentence; "RM." alone is kept.
            if (t.EndsWith(".", StringComparison.Ordinal) && t.Contains(' ')) return false;
            return true;
        }

        /// <summary>
        /// Name a room from the text near it. A tag inside the room wins
        /// outright; otherwise the nearest tag within reach is suggested.
        /// </summary>
        public static RoomNaming Name(
            IReadOnlyList<Vec> room, IEnumerable<TagText> texts, double unitsPerFoot)
        {
            // Filtering comes first, so a dimension inside the room can never win over a name.
            var all = texts.Where(t => LooksLikeRoomTag(t.Text)).ToList();
            Vec center = ExposureGeometry.Centroid(room);
            // With several tags inside, the one nearest the centroid is taken.
            var inside = all.Where(t => ExposureGeometry.Contains(room, t.At))
                .OrderBy(t => (t.At - center).Length).ToList();
            if (inside.Count > 0)
                return new RoomNaming(Join(inside[0], inside, unitsPerFoot), null, 0.0);

            // In drawing units: at 12 units per foot, 4 ft is 48 units.
            double reach = LookOutsideFt * unitsPerFoot;
            // Distance runs to the nearest edge, not to the centroid.
            var near = all.Where(t => !ExposureGeometry.Contains(room, t.At))
                .Select(t => (Text: t, D: ExposureGeometry.DistanceToEdges(room, t.At)))
                .Where(x => x.D <= reach)
                .OrderBy(x => x.D).ToList();
            if (near.Count == 0) return new RoomNaming(null, null, 0.0);
            // SuggestionDistance is in drawing units, not feet.
            return new RoomNaming(null, Join(near[0].Text,
                near.Select(o => o.Text).ToList(), unitsPerFoot), near[0].D);
        }

        /// <summary>
        /// Join a tag with the nearest other tag stacked within a foot and a
        /// half of it, the upper line first.
        /// </summary>
        private static string Join(
            TagText first, IReadOnlyList<TagText> others, double unitsPerFoot)
        {
            // The partner comes only from the same list, inside or near, so an inside tag never
            // pairs with an outside one.
            TagText second = others.Where(o => !ReferenceEquals(o, first)
                    && (o.At - first.At).Length <= unitsPerFoot * 1.5
                    && Math.Abs(o.At.X - first.At.X) <= unitsPerFoot * 1.5)
                .OrderBy(o => (o.At - first.At).Length).FirstOrDefault();
            // The higher line goes first: "CONF" at y 10 and "101" at y 8 give "CONF 101".
            TagText[] parts = second == null
                ? new[] { first }
                : new[] { first, second }.OrderByDescending(t => t.At.Y).ToArray();
            return Clean(string.Join(" ", parts.Select(p => p.Text)));
        }

        /// <summary>Collapse mtext's paragraph breaks and runs of whitespace.</summary>
        public static string Clean(string text)
        {
            // \P is mtext's paragraph code; it is replaced before whitespace is collapsed, so
            // "OFFICE\P 101" gives "OFFICE 101".
            return Regex.Replace((text ?? string.Empty).Replace("\\P", " "), @"\s+", " ").Trim();
        }
    }
}
