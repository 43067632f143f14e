using System;
using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.PlumbingIso
{
    public static partial class RiserSymbols
    {
        // Every fixture the builder drew, read back from the diagram's marks.
        public static List<DrawnFixture> Fixtures(IsoDiagram d)
            => (d ?? throw new ArgumentNullException(nameof(d))).Marks
                .Select(m => FixtureOf.TryGetValue(m, out var f) ? f : null).Where(f => f != null).ToList();
    }

    // One design tag: how many fixtures share it, where the plan calls it, and its type.
    public sealed class TagTypeRow
    {
        /// <summary>
        /// The values are stored as given; unlike DrawnFixture's tag, a null tag is not replaced.
        /// Type is nullable, with Source kept alongside it.
        /// </summary>
        internal TagTypeRow(string tag, int count, string onPlan, RiserPart? type, TypeSource source, DrawnFixture first)
            => (Tag, Count, OnPlan, Type, Source, First) = (tag, count, onPlan, type, source, first);
        public string Tag { get; }
        public int Count { get; }
        public string OnPlan { get; }
        public RiserPart? Type { get; }
        public TypeSource Source { get; }
        public DrawnFixture First { get; }
    }
}
