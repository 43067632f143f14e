using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.NumberSheets
{
    /// <summary>
    /// Per-sheet readers read from the same pick pair, so every check the picks can fail is
    /// theirs, worded once. One text containing a number sits at the spot, and one that holds
    /// none, a title beside the number (SUBSET CODE 30M), may be just as near, so only the
    /// candidates that hold a number get the say, among which only the closest are near.
    /// </summary>
    public static class SpotFinder
    {
        public static NumberPlanner.Match Find(IReadOnlyList<TextCandidate> candidates,
                                               SheetTextPick spot, bool forY, bool pair)
        {
            SheetStatus lockedKind = forY ? SheetStatus.MultipleY : SheetStatus.MultipleX;
            SheetStatus skippedReason = forY ? SheetStatus.YNotOneNumber : SheetStatus.XNotOneNumber;
            // Only texts holding a number compete, within 0.5 units of the spot. A label beside
            // the number that holds no number never does.
            var near = candidates
                .Where(c => NumberText.Find(c.Contents, c.Kind == SheetTextKind.MultiLine).Count > 0 &&
                            Distance(c, spot) <= 0.5)
                .ToList();
            // With nothing near, the result is Ready with no Text and no Digits.
            if (near.Count == 0)
                return new NumberPlanner.Match { Status = SheetStatus.Ready };
            if (near.Count > 1)
            {
                // Several near texts are settled only when exactly one lies within 0.05. Otherwise
                // the sheet is marked as ambiguous, naming up to four of them.
                var exact = near.Where(c => Distance(c, spot) <= 0.05).ToList();
                if (exact.Count != 1)
                    return new NumberPlanner.Match
                    {
                        Status = lockedKind,
                        Detail = near.Count + " texts with numbers near the spot: " +
                                 string.Join(", ", near.Take(4).Select(c => "\"" + Short(c.Contents) + "\"")),
                    };
                near = exact;
            }
            TextCandidate text = near[0];
            // A text on an off or frozen layer is reported before its number is checked.
            if (text.LayerOffOrFrozen) return new NumberPlanner.Match { Status = SheetStatus.LayerOff, Text = text };
            NumberFind found = NumberText.Find(text.Contents, text.Kind == SheetTextKind.MultiLine);
            // A pair needs both runs usable, as in "3 OF 5". A single needs exactly one usable
            // number.
            bool fits = pair ? found.IsPair && found.Runs.All(r => r.IsUsable) : found.IsSingle && found.Runs[0].IsUsable;
            if (!fits)
                return new NumberPlanner.Match { Status = skippedReason, Text = text,
                                                 Detail = pair ? "the text at the spot should read like 3 OF 5" : string.Empty };
            return new NumberPlanner.Match { Status = SheetStatus.Ready, Text = text,
                                             Digits = pair ? found.Runs[0].Value : found.Value,
                                             Digits2 = pair ? found.Runs[1].Value : string.Empty };
        }

        private static double Distance(TextCandidate c, SheetTextPick p) =>
            System.Math.Sqrt((c.X - p.X) * (c.X - p.X) + (c.Y - p.Y) * (c.Y - p.Y));

        /// <summary>
        /// The text is cut at 18 characters and its line breaks flattened, so the detail stays on
        /// one line.
        /// </summary>
        private static string Short(string text) =>
            text.Length > 18 ? text.Substring(0, 18).Replace('\n', ' ') + "..." : text.Replace('\n', ' ');
    }
}
