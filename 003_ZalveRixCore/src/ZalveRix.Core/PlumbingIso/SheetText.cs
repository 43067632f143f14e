/*
 * Stores a positioned text with line endings normalized to "\n", a positive height and a space
 * name that is never null.
 */
using System;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// Arbitrary reviewed sheet text.
    /// </summary>
    public sealed class SheetText
    {
        public SheetText(Core.Align.Vec at, string text, double height, string space = "")
        {
            At = at;
            // "\r\n" is replaced before lone "\r"; in the reverse order, each CRLF would become
            // two line breaks.
            Text = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            // A zero or negative height becomes 1.
            Height = height > 0 ? height : 1;
            Space = space ?? string.Empty;
        }

        public Core.Align.Vec At { get; }
        public string Text { get; }
        public double Height { get; }
        public string Space { get; }
    }
}
