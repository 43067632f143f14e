using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.Ui.Hosting;

/// <summary>
/// Opens web pages and folders the familiar way (the browser, Explorer). A click that fails answers false and logs
/// why, instead of throwing.
/// </summary>
public static class WebLinks
{
    /// <summary>The Setwise for AutoCAD quick start (F1 and every Help button).</summary>
    public const string HelpUrl = "https://velvifen.com/help/setwise-autocad";

    public static bool Open(string target)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(target)) return false;
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not open {target}: {ex.Message}");
            return false;
        }
    }

    /// <summary>An Explorer window on the folder; false when there is no such folder or it did not open.</summary>
    public static bool OpenFolder(string folder)
        => !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) && Open(folder);
}
