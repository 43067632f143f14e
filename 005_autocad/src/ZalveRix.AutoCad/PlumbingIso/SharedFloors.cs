using System.Collections.Generic;
using System.Linq;
using ZalveRix.Core.PlumbingIso;

namespace ZalveRix.AutoCad.PlumbingIso
{
    /// <summary>The plumbing floors the engineer built, remembered so a LATER one
    /// — a new drain tree or dry riser, in this drawing or another — can start from
    /// them instead of from one empty floor.</summary>
    /// <remarks>
    /// Per SESSION, not in the drawing: they are an engineer's building setup, not
    /// part of any one diagram, so they travel with the machine rather than with the
    /// file.
    /// </remarks>
    internal static class SharedFloors
    {
        /// <summary>
        /// Null until the first Remember in the session.
        /// </summary>
        private static List<IsoFloor> _floors;
        private static bool _several;
        /// <summary>
        /// The spacing used until a setup is remembered.
        /// </summary>
        private static double _spacing = 8d;

        public static void Apply(IsoSetup setup)
        {
            // An empty remembered list counts as nothing remembered, so the setup keeps its own
            // floors.
            if (_floors == null || _floors.Count == 0)
                return;                                          // first diagram of the session
            setup.Floors.Clear();
            // Clones, so later edits to this setup leave the remembered floors untouched.
            foreach (var f in _floors) setup.Floors.Add(f.Clone());
            setup.SeveralFloors = _several;
            setup.FloorSpacingFt = _spacing;
        }

        public static void Remember(IsoSetup setup)
        {
            // Cloned on the way in too, so the caller's floors and the session copy never share
            // instances.
            _floors = setup.Floors.Select(f => f.Clone()).ToList();
            _several = setup.SeveralFloors;
            _spacing = setup.FloorSpacingFt;
        }
    }
}
