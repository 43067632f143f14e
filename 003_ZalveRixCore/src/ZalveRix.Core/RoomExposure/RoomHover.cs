using System;
using System.Collections.Generic;
using ZalveRix.Core.Align;

namespace ZalveRix.Core.RoomExposure
{
    /// <summary>The room under the cursor, held while the cursor stays inside it.</summary>
    public sealed class RoomHover
    {
        /// <summary>How long the cursor must rest before it is worth a trace.</summary>
        public static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(200);

        private Vec? _pending;
        private DateTime _movedAt;

        /// <summary>The outline shaded under the cursor; null when there is none.</summary>
        public IReadOnlyList<Vec> Shaded { get; private set; }

        /// <summary>
        /// The cursor moved. Returns whether the shading can stand as it is,
        /// which it can only while the cursor has not left the shaded outline.
        /// </summary>
        public HoverMove Moved(Vec cursor, DateTime now)
        {
            // Still inside the shading: the pending point is dropped, so resting here starts no
            // new trace.
            if (Shaded != null && ExposureGeometry.Contains(Shaded, cursor))
            {
                _pending = null;
                return HoverMove.Keep;
            }
            // Every move outside restarts the pause, so a trace waits until the cursor has rested
            // 200 ms.
            _pending = cursor;
            _movedAt = now;
            // Wait when nothing was shaded; Clear tells the caller to take down shading the cursor
            // has left.
            if (Shaded == null) return HoverMove.Wait;
            Shaded = null;
            return HoverMove.Clear;
        }

        /// <summary>True once the cursor has rested long enough to trace from.</summary>
        public bool ShouldTrace(DateTime now, out Vec at)
        {
            at = default(Vec);
            // The pending point is consumed, so one rest yields one trace.
            if (!_pending.HasValue || now - _movedAt < Pause) return false;
            at = _pending.Value;
            _pending = null;
            return true;
        }

        public void Traced(IReadOnlyList<Vec> outline)
        {
            // Fewer than three points enclose nothing, so they shade nothing.
            Shaded = outline != null && outline.Count >= 3 ? outline : null;
        }

        public void Reset()
        {
            _pending = null;
            Shaded = null;
        }
    }
}
