namespace ZalveRix.Core.RoomExposure
{
    /// <summary>
    /// Pausing and restoring running object snap while the tool picks points. Split
    /// from the command so it can be tested without AutoCAD.
    /// </summary>
    public static class ObjectSnapPause
    {
        /// <summary>The OSMODE bit that switches every running object snap off while
        /// keeping the modes themselves.</summary>
        public const int OffBit = 16384;

        /// <summary>
        /// True when a running object snap would fire: the OFF bit is clear and at
        /// least one mode is set.
        /// </summary>
        public static bool WouldSnap(int osmode)
        {
            // 0 and 16384 alone never snap. 35 does.
            return (osmode & OffBit) == 0 && (osmode & SnapMask) != 0;
        }

        // The modes live below the OFF bit; each one is a bit under this mask.
        private const int SnapMask = OffBit - 1;

        /// <summary>The OSMODE that pauses everything while keeping the user's own modes.</summary>
        public static int Paused(int osmode)
        {
            // OR leaves a value that already has the OFF bit unchanged, so Restore then sees
            // original == paused.
            return osmode | OffBit;
        }

        /// <summary>
        /// The value to put OSMODE back to, or null when there is nothing to restore.
        /// Leaves it alone when the user changed it while the tool was running - putting
        /// the old value back then would undo their change.
        /// </summary>
        public static int? Restore(int original, int paused, int current)
        {
            // original == paused means the snaps were already off, so nothing needs undoing.
            if (original == paused || current != paused) return null;
            return original;
        }
    }
}
