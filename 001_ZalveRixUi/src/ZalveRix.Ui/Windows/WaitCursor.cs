using System;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// Shows the hourglass for as long as a worker needs, and puts the old cursor back when the
/// work is done. Both the WPF override cursor and the Win32 cursor are set. Use as
/// <c>using (WaitCursor.Show())</c> around a blocking call.
/// </summary>
public sealed class WaitCursor : IDisposable
{
    /// <summary>
    /// May be null, meaning no override. Restoring null hands the cursor back to WPF.
    /// </summary>
    private readonly Cursor? _before;
    private readonly IntPtr _nativeBefore;
    /// <summary>
    /// Dispose restores only the override this instance actually set.
    /// </summary>
    private readonly bool _set;
    private bool _disposed;

    /// <summary>LoadCursor with IDC_WAIT as the resource id: the standard hourglass, not a private bitmap.</summary>
    [DllImport("user32.dll")]
    private static extern IntPtr LoadCursor(IntPtr instance, IntPtr name);

    [DllImport("user32.dll")]
    private static extern IntPtr SetCursor(IntPtr cursor);

    private WaitCursor()
    {
        // If setting the override throws, the Win32 cursor is still tried.
        try
        {
            _before = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            _set = true;
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException)
        {
            _set = false;
        }
        try
        {
            var wait = LoadCursor(IntPtr.Zero, new IntPtr(32514)); // IDC_WAIT (resource id 32514 = 0x7F02)
            // SetCursor returns the previous cursor. When that is zero, Dispose leaves the native
            // cursor alone.
            if (wait != IntPtr.Zero)
                _nativeBefore = SetCursor(wait);
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            _nativeBefore = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Each instance keeps the cursor it found, so nested uses restore correctly only when disposed
    /// in reverse order.
    /// </summary>
    public static WaitCursor Show() => new();

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        try { if (_set) Mouse.OverrideCursor = _before; }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException) { }
        try { if (_nativeBefore != IntPtr.Zero) SetCursor(_nativeBefore); }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { }
    }
}
