using System;
using System.IO;
using RevitTools.Core.Json;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// Each window's last size, in the "windows" section of settings.json (the shared RevitTools.Core.Json.WindowSizes).
/// </summary>
public static class WindowMemory
{
    private const string Section = "windows";

    /// <summary>The kind's saved size, or null when none worth keeping is saved.</summary>
    public static WindowSize Find(string kind)
        => WindowSizes.Read(new SettingsFile(AppPaths.SettingsFile).ReadSection(Section), kind, WindowSizes.Smallest, WindowSizes.Smallest);

    /// <summary>The kept length between the minimum and the room there is; the length now when none was kept.</summary>
    public static double Fit(double kept, double now, double min, double max)
        => kept > 0 ? Math.Min(Math.Max(kept, min), max) : now;

    public static void Remember(string kind, bool maximized, double width, double height)
    {
        if (width <= 0 || height <= 0) return;
        try
        {
            var settings = new SettingsFile(AppPaths.SettingsFile);
            settings.WriteSection(Section, WindowSizes.With(settings.ReadSection(Section), kind,
                new WindowSize { Width = width, Height = height, Maximized = maximized }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            Log.Warn("Window size not kept: " + ex.Message);
        }
    }
}
