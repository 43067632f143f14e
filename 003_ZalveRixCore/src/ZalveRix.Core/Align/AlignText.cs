using System;

namespace ZalveRix.Core.Align
{
    /// <summary>
    /// Everything the command line says, said ONE way in every command.
    /// </summary>
    public static class AlignText
    {
        /// <summary>
        /// Each prompt starts with a newline, so it begins on its own command line.
        /// </summary>
        public const string PickReference = "\nAlign: pick the line, edge or point to line up to [Point]: ";
        public const string PickPoint = "\nAlign: pick the point to line up to: ";
        public const string PickToMove = "\nAlign: click what to move [Undo/Done] <Done>: ";
        public const string BadReference = "Pick a line, a polyline segment, the edge of text or a block, or type P for a point.";
        public const string NotParallel = "Not parallel to the reference. Pick another.";
        public const string LockedLayer = "On a locked layer. Unlock it first.";
        public const string InXref = "Inside an xref. Open the xref to move it.";
        public const string AlreadyLinedUp = "Already lined up.";
        public const string CurvedSegment = "That segment is curved. Pick a straight one.";
        public const string NothingToLineUp = "Align cannot line this up. Pick text, a block, a line, a polyline or a circle.";
        public const string NothingToUndo = "Nothing to undo yet.";

        public static string Moved(string what, string distance, string direction)
            => $"Moved: {what} {distance} {direction}.";

        public static string PutBack(string what) => $"Put back: {what}.";

        /// <summary>What the command line should call an object: the kind, and a bit of
        /// what it says, on one line and cut at a space after 14 characters.
        /// </summary>
        public static string What(string kind, string text)
        {
            // Line breaks become spaces so the name stays on one command line. Null reads as
            // empty.
            string t = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // With no text, the object is called by its kind alone.
            if (t.Length == 0) return kind;
            if (t.Length > 14)
            {
                var cut = t.Substring(0, 14);
                int at = cut.LastIndexOf(' ');
                // The cut falls at the last space only when that space is past the fifth
                // character. Otherwise all 14 characters are kept. "Main Floor Plan Level 2"
                // becomes "Main Floor ...".
                t = (at > 4 ? cut.Substring(0, at) : cut).TrimEnd() + " ...";
            }
            return kind + " \"" + t + "\"";
        }
    }
}
