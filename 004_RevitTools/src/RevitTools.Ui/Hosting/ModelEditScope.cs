/*
 * Counts nested model edits in one static depth shared by all callers.
 */
using System;

namespace RevitTools.Ui.Hosting
{
    public static class ModelEditScope
    {
        private static int _depth;

        public static bool Active => _depth > 0;

        public static IDisposable Enter()
        {
            _depth++;
            return new Exit();
        }

        private sealed class Exit : IDisposable
        {
            private bool _done;

            public void Dispose()
            {
                // Later disposals are ignored, so one handle lowers the depth once; two nested
                // Enter calls need two disposals before Active is false.
                if (_done) return;
                _done = true;
                _depth--;
            }
        }
    }
}
