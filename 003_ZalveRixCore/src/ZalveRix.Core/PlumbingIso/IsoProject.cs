using System;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>One floor for a project: a name and its pipe input.</summary>
    public sealed class FloorInput
    {
        /// <summary>
        /// A null name becomes empty text. A null input throws.
        /// </summary>
        public FloorInput(string name, IsoInput input)
        {
            Name = name ?? string.Empty;
            Input = input ?? throw new ArgumentNullException(nameof(input));
        }

        public string Name { get; }
        public IsoInput Input { get; }
    }
}
