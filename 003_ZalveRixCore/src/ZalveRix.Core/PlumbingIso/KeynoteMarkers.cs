using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    /// <summary>
    /// A circular drawing keynote with its call-out pointer(s). A drawing may carry
    /// several pointers to one bubble, so a keynote binds to every pointer.
    /// </summary>
    public sealed class KeynoteMarker
    {
        private readonly List<Vec> _pointers = new List<Vec>();

        public KeynoteMarker(Vec at, string number, double radius, Vec? pointer = null)
        {
            At = at;
            Number = Keynotes.CleanNumber(number);
            // A negative radius is stored as zero.
            Radius = Math.Max(0, radius);
            // With no pointer the list stays empty, so Targets falls back to the bubble centre.
            if (pointer.HasValue) _pointers.Add(pointer.Value);
        }

        public KeynoteMarker(Vec at, string number, double radius, IEnumerable<Vec> pointers)
            : this(at, number, radius)
        {
            // A null sequence adds nothing; any single-pointer constructor argument is not used
            // here.
            if (pointers != null) _pointers.AddRange(pointers);
        }

        public Vec At { get; }
        public string Number { get; }
        public double Radius { get; }
        /// <summary>Every found pointer endpoint; a keynote binds to each of them.</summary>
        public IReadOnlyList<Vec> Pointers { get { return _pointers; } }
        /// <summary>Where a pointer reaches: each pinned end, or the bubble when none was found.</summary>
        public IReadOnlyList<Vec> Targets => _pointers.Count > 0 ? _pointers : new[] { At };

        /// <summary>
        /// Replaces every pointer found so far rather than adding to them.
        /// </summary>
        internal void SetPointers(IEnumerable<Vec> pointers)
        {
            _pointers.Clear();
            _pointers.AddRange(pointers);
        }
    }
}
