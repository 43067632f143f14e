/*
 * Turns one clicked object into the outcome of a Pick X or Pick Y. Build runs its checks in order:
 * xref, block outside the title block, not text, the count of numbers in the text, and for Y,
 * whether it is on another layout or is the X text itself. The first check that fails returns a
 * refusal with no Pick. Otherwise the text's place, layer, kind and height become a SheetTextPick,
 * which SamplePickSession.Apply stores in the set.
 */
using System;

namespace ZalveRix.Core.NumberSheets
{
    // What one picked object is worth, and whether the pick is taken or refused.
    public sealed class PickedObject
    {
        public string Layout { get; set; } = string.Empty;
        public string File { get; set; } = string.Empty;
        public TextCandidate Text { get; set; }
        public bool InsideBlock { get; set; }
        public bool InsideXref { get; set; }
        public bool InTitleBlock { get; set; }
        public PickedLook Look { get; set; }
    }

    public sealed class PickOutcome
    {
        public SheetTextPick Pick { get; set; }   // null when the pick was refused
        public string Refusal { get; set; }       // what to tell the user when it was
        public TextLook Look { get; set; }
        public bool Pair { get; set; }            // the text holds both numbers, e.g. "3 OF 5"
    }

    public static class SheetTextPicker
    {
        /// <summary>
        /// x is the X pick already made; it must not be null even when picking X, and only its
        /// values matter for Y.
        /// </summary>
        public static PickOutcome Build(bool forY, PickedObject picked, SheetTextPick x)
        {
            if (picked == null) throw new ArgumentNullException(nameof(picked));
            if (x == null) throw new ArgumentNullException(nameof(x));

            if (picked.InsideXref)
                return Refuse("That text is in an attached drawing (xref), so this tool cannot change it. " +
                    "Choose 'Fill in X only' and type Y yourself.");
            // Text inside a block is allowed only when it is in the title block.
            if (picked.InsideBlock && !picked.InTitleBlock)
                return Refuse("That text is inside a block, so this tool cannot change it. " +
                    "Choose 'Fill in X only' and type Y yourself, or pick text that is not in a block.");

            TextCandidate t = picked.Text;
            if (t == null) return Refuse("That is not a text object. Click the text that holds the number.");

            NumberFind found = NumberText.Find(t.Contents, t.Kind == SheetTextKind.MultiLine);
            // A text reading like "3 OF 5" is accepted only for X; for Y it must hold a single
            // number.
            bool pair = !forY && found.IsPair;
            if (!found.IsSingle && !pair)
                return Refuse(found.Count == 0
                    ? "That text holds no number, X, # or dash."
                    : "That text holds more than one number, so the tool cannot tell which to change. " +
                      "Pick a text with only the number in it.");

            // An empty file name on either side counts as the same sample, so the layout and
            // position checks still run.
            bool sameSample = x.IsSet
                && (x.File.Length == 0 || picked.File.Length == 0 || SamePaths.Same(x.File, picked.File));
            if (forY && sameSample && !string.Equals(x.Layout, picked.Layout, StringComparison.OrdinalIgnoreCase))
                return Refuse(SamplePickText.YLayout(x.Layout));
            // Positions match within 1e-6, so clicking the X text again for Y is refused.
            if (forY && sameSample && Math.Abs(x.X - t.X) < 1e-6 && Math.Abs(x.Y - t.Y) < 1e-6)
                return Refuse("That is the X text. Click the text that holds the total number of sheets.");

            var pick = new SheetTextPick
            {
                Layout = picked.Layout,
                Layer = t.Layer,
                Kind = t.Kind,
                X = t.X,
                Y = t.Y,
                Height = t.Height,
                File = picked.File,
                InTitleBlock = picked.InTitleBlock
            };
            return new PickOutcome
            {
                Pick = pick,
                Look = picked.Look == null ? null : LookPicker.Build(picked.Look).Item1,
                Pair = pair
            };
        }

        private static PickOutcome Refuse(string text)
        {
            return new PickOutcome { Refusal = text };
        }
    }
}
