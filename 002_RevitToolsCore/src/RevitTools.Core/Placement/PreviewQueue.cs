namespace RevitTools.Core.Placement
{
    /// <summary>
    /// What to do when a new preview is asked for while one is still running.
    /// This remembers the latest asked-for ticket and whether another was asked
    /// for in the meantime, and refuses a result that is not the newest.
    /// </summary>
    public sealed class PreviewQueue
    {
        private int _newest;
        private bool _pending;

        /// <summary>True while a preview is running.</summary>
        public bool Running { get; private set; }

        /// <summary>True when the last preview that finished is no longer the last one asked for.</summary>
        public bool Stale { get; private set; }

        /// <summary>
        /// Asks for a preview. Returns the ticket to run it with now, or 0 when one
        /// is already running: in that case it is remembered, and
        /// <see cref="Finish"/> asks for it to be run again when the one in flight ends.
        /// </summary>
        public int Start()
        {
            // Every request marks the shown preview stale, even one that is only deferred.
            Stale = true;
            if (Running)
            {
                _pending = true;
                // 0 is never a real ticket, because tickets are taken by pre-incrementing from 0.
                return 0;
            }
            Running = true;
            return ++_newest;
        }

        /// <summary>Forget everything: nothing was asked for, or everything was wiped.</summary>
        public void Clear()
        {
            // Bumping the ticket makes a preview still in flight finish with an old ticket, so it
            // is refused. Running is left as it is.
            _newest = _newest + 1;
            _pending = false;
            Stale = false;
        }

        /// <summary>
        /// Records that a preview has finished. Returns whether this one is worth
        /// showing. When something was asked for while it ran, this one is not
        /// shown and <paramref name="runAgain"/> asks for the newest to be run.
        /// </summary>
        public bool Finish(int ticket, out bool runAgain)
        {
            Running = false;
            // The pending flag is handed to the caller exactly once. Then it is cleared.
            runAgain = _pending;
            _pending = false;
            // A deferred request, or a ticket older than the newest, is refused, and Stale stays
            // true.
            if (runAgain || ticket != _newest) return false;
            Stale = false;
            return true;
        }
    }
}
