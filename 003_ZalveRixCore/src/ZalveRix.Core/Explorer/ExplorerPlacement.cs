using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRix.Core.Explorer
{
    /// <summary>
    ///     A rectangle on the desktop, in screen pixels, with the right and bottom edges one
    ///     past the last pixel rather than on it. Taking this shape at once keeps the Win32
    ///     calls out of every decision below, which is what lets the decisions be tested.
    /// </summary>
    public readonly struct ScreenRect
    {
        public ScreenRect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
        public int Width => Right - Left;
        public int Height => Bottom - Top;

        /// <summary>
        ///     Left and top are inside, right and bottom are not, so that one rectangle's right
        ///     edge and the next one's left edge are the same pixel and not counted twice.
        /// </summary>
        public bool Contains(int x, int y)
        {
            return x >= Left && x < Right && y >= Top && y < Bottom;
        }
    }

    /// <summary>
    ///     Where a new window should go so that it appears over the host's drawing, kept apart
    ///     from the Win32 calls that find it so that the part that can be wrong is also the part
    ///     that can be tested.
    ///
    ///     Windows places a new window on the primary screen, which need not be the screen of
    ///     the drawing. The window to move is found by comparing the windows before and after,
    ///     not by asking which window is in front: that is usually the host's own window, and
    ///     moving it would be a mistake the user cannot see and cannot undo.
    /// </summary>
    public static class ExplorerPlacement
    {
        /// <summary>
        ///     The window to move: the first one in <paramref name="now"/> that the listing taken
        ///     before the process started does not contain. Zero while there is no such window.
        /// </summary>
        public static IntPtr NewWindow(IEnumerable<IntPtr> before, IEnumerable<IntPtr> now)
        {
            // A null listing counts as empty. With a null before, the first non-zero window in now
            // is returned.
            var existing = new HashSet<IntPtr>(before ?? Enumerable.Empty<IntPtr>());
            foreach (var candidate in now ?? Enumerable.Empty<IntPtr>())
            {
                // Zero is skipped because zero is also the answer for "no new window".
                if (candidate != IntPtr.Zero && !existing.Contains(candidate))
                {
                    return candidate;
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        ///     Whether the window is on the same screen as the host's drawing, decided from
        ///     where its centre is rather than from how much of it overlaps.
        /// </summary>
        public static bool OnHostScreen(ScreenRect window, ScreenRect hostWork)
        {
            // Integer halves. A window from 0 to 101 has its centre at x 50. A centre on the work
            // area's right or bottom edge counts as off it.
            return hostWork.Contains(window.Left + window.Width / 2, window.Top + window.Height / 2);
        }

        /// <summary>
        ///     The rectangle to move the window to: centred over the host's drawing and clamped
        ///     to its screen's work area, with its size kept between a small minimum and the
        ///     size of that work area.
        /// </summary>
        public static ScreenRect Place(ScreenRect window, ScreenRect host, ScreenRect hostWork)
        {
            // Larger than the work area is cut down to it, because a rectangle wider than what
            // it is clamped to cannot be placed inside it.
            var width = Math.Min(Math.Max(window.Width, 200), hostWork.Width);
            // The minimum is applied before the cap, so a work area smaller than 200 by 150 still
            // wins. Example: a 100 wide window on a 1920 wide work area becomes 200 wide.
            var height = Math.Min(Math.Max(window.Height, 150), hostWork.Height);

            // Centred on the host window, not on the work area. The clamp below pulls it back when
            // the host hangs off the screen.
            var left = host.Left + (host.Width - width) / 2;
            var top = host.Top + (host.Height - height) / 2;
            // Width never exceeds the work area, so the two bounds cannot cross. Example: host
            // left 1800, host width 400, width 400 and work right 1920 give a centred left of
            // 1800, clamped to 1520.
            left = Math.Max(hostWork.Left, Math.Min(left, hostWork.Right - width));
            top = Math.Max(hostWork.Top, Math.Min(top, hostWork.Bottom - height));
            return new ScreenRect(left, top, left + width, top + height);
        }
    }
}
