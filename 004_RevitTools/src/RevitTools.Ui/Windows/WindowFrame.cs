using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using RevitTools.Core.Diagnostics;

namespace RevitTools.Ui.Windows;

/// <summary>
/// The custom title bar and frame template every window shares.
/// </summary>
internal static class WindowFrame
{
    internal const double CaptionHeight = 32;
    /// <summary>
    /// Kept per theme mode because the palette is baked into the parsed XAML. A failed load caches
    /// null, so the parse is not retried for that mode.
    /// </summary>
    private static readonly Dictionary<ThemeMode, ResourceDictionary?> Cache = new();

    internal static void Attach(Window window)
    {
        try
        {
            if (Theme.HighContrast)
                return;

            var resources = Resources();
            var template = resources?["F.Window"] as ControlTemplate;
            // Without the template the window keeps the system title bar and nothing else is
            // changed.
            if (template == null)
                return;

            window.Resources.MergedDictionaries.Add(resources!);
            window.Icon ??= ProductIcon.Glyph();

            var chrome = new WindowChrome
            {
                CaptionHeight = CaptionHeight,
                ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                GlassFrameThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
                NonClientFrameEdges = NonClientFrameEdges.None,
            };
            WindowChrome.SetWindowChrome(window, chrome);

            // A window that cannot be resized gets no resize border.
            window.SourceInitialized += (s, e) =>
            {
                if (!Resizable(window))
                    chrome.ResizeBorderThickness = new Thickness(0);
            };

            window.Template = template;
            window.CommandBindings.Add(new CommandBinding(
                SystemCommands.CloseWindowCommand, (s, e) => SystemCommands.CloseWindow(window)));
            window.CommandBindings.Add(new CommandBinding(
                SystemCommands.MinimizeWindowCommand, (s, e) => SystemCommands.MinimizeWindow(window),
                (s, e) => e.CanExecute = window.ResizeMode != ResizeMode.NoResize));
            window.CommandBindings.Add(new CommandBinding(
                SystemCommands.MaximizeWindowCommand, (s, e) => SystemCommands.MaximizeWindow(window),
                (s, e) => e.CanExecute = Resizable(window)));
            window.CommandBindings.Add(new CommandBinding(
                SystemCommands.RestoreWindowCommand, (s, e) => SystemCommands.RestoreWindow(window),
                (s, e) => e.CanExecute = Resizable(window)));

            // StateChanged covers entering and leaving the maximised state. SizeChanged re-fits
            // the frame while the window stays maximised.
            window.StateChanged += (s, e) => FitMaximized(window);
            window.SizeChanged += (s, e) =>
            {
                if (window.WindowState == WindowState.Maximized)
                    FitMaximized(window);
            };
        }
        catch (Exception ex)
        {
            Log.Warn("Title bar: " + ex.Message);
        }
    }

    private static bool Resizable(Window window)
        => window.ResizeMode == ResizeMode.CanResize || window.ResizeMode == ResizeMode.CanResizeWithGrip;

    // Borderless maximised, the non-client area's outer ring is off-screen.
    private static void FitMaximized(Window window)
    {
        try
        {
            // If the template is not applied or has no Frame border, the margin is left unchanged.
            if (((FrameworkTemplate?)window.Template)?.FindName("Frame", window) is Border frame)
                frame.Margin = window.WindowState == WindowState.Maximized
                    ? NativeWindows.MaximizedInset(window) : new Thickness(0);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            Log.Warn("Maximised window: " + ex.Message);
        }
    }

    private static ResourceDictionary? Resources()
    {
        if (Cache.TryGetValue(Theme.Mode, out var cached))
            return cached;

        ResourceDictionary? dict = null;
        try
        {
            // The name must match the embedded resource's manifest name, including the default
            // namespace.
            using var stream = typeof(WindowFrame).Assembly.GetManifestResourceStream("RevitTools.Ui.WindowFrame.xaml")
                               ?? throw new InvalidOperationException("WindowFrame.xaml is not embedded.");
            using var reader = new StreamReader(stream);
            // The palette is filled into the XAML text before parsing, so each theme mode needs
            // its own dictionary.
            dict = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(Theme.FillPalette(reader.ReadToEnd()));
            dict["F.ProductGlyph"] = ProductIcon.Glyph();
        }
        catch (Exception ex)
        {
            Log.Error("Title bar template could not be loaded; windows keep the system title bar", ex);
        }

        Cache[Theme.Mode] = dict;
        return dict;
    }
}
