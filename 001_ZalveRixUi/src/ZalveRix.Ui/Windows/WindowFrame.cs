using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// Gives every window one title bar, painted by the product instead of Windows, so it is the same
/// in every theme. The bar comes from a WindowChrome and the T.WindowTemplate template.
///
/// A window without a window style, or with AllowsTransparency="True", cannot have a window chrome
/// and keeps its own bar.
/// </summary>
public static class WindowFrame
{
    /// <summary>Height of the caption in DIP.</summary>
    public const double CaptionHeight = 32;

    /// <summary>
    /// Does nothing for a window without a window style, a transparent window, or when the styles
    /// hold no T.WindowTemplate, so such a window keeps the system title bar.
    /// </summary>
    internal static void Attach(Window window, ResourceDictionary styles)
    {
        if (window.WindowStyle == WindowStyle.None) return;
        if (window.AllowsTransparency) return;
        if (styles["T.WindowTemplate"] is not ControlTemplate template) return;

        try
        {
            // T.WindowTemplate finds the brand mark in the window's own resources, next to the title text.
            window.Resources["T.ProductIcon"] = ProductIcon.Glyph();
            var chrome = new WindowChrome
            {
                CaptionHeight = CaptionHeight,
                GlassFrameThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0),
                // The close, maximise and minimise buttons are drawn by the template instead of Windows' own.
                UseAeroCaptionButtons = false,
                ResizeBorderThickness = ResizeBorder(window.ResizeMode),
            };
            // The template draws its own close, minimise and maximise buttons, so the chrome is
            // set before the template replaces the window's look.
            WindowChrome.SetWindowChrome(window, chrome);

            window.Template = template;

            // The resize border follows later changes of the resize mode.
            var resizeModeDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Window.ResizeModeProperty, typeof(Window));
            EventHandler onResizeModeChanged = (s, e) => chrome.ResizeBorderThickness = ResizeBorder(window.ResizeMode);
            resizeModeDescriptor?.AddValueChanged(window, onResizeModeChanged);
            // The descriptor keeps a reference to the window while the handler is attached, so the
            // handler is removed when the window closes.
            window.Closed += (s, e) => resizeModeDescriptor?.RemoveValueChanged(window, onResizeModeChanged);

            window.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand,
                (s, e) => SystemCommands.CloseWindow(window)));
            // Minimise is refused only for NoResize; CanMinimize still allows it, while maximise
            // below needs a resizable mode.
            window.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand,
                (s, e) => SystemCommands.MinimizeWindow(window),
                (s, e) => e.CanExecute = window.ResizeMode != ResizeMode.NoResize));
            window.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand,
                (s, e) => SystemCommands.MaximizeWindow(window),
                (s, e) => e.CanExecute = Resizable(window.ResizeMode)));
            window.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand,
                (s, e) => SystemCommands.RestoreWindow(window)));

            // The chrome takes effect when the window handle is created, so the layout is measured
            // again at that point.
            window.SourceInitialized += (s, e) => { window.InvalidateMeasure(); };

            // Windows sized to their content are fitted again once the new bar has been drawn.
            window.ContentRendered += (s, e) => Refit(window);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // An undrawable caption is preferable to an uninitialised window.
            Log.Error("Title bar could not be applied; the system title bar is used", e);
        }
    }

    /// <summary>True where the user can resize the window.</summary>
    internal static bool Resizable(ResizeMode mode) => mode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;

    /// <summary>
    /// A window the user cannot resize gets no resize border, so its edges cannot be dragged.
    /// </summary>
    private static Thickness ResizeBorder(ResizeMode mode)
        => Resizable(mode) ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);

    /// <summary>
    /// Sizes a window that is sized to its content again after the title bar was applied, and keeps its
    /// centre where it was unless the window is placed by hand.
    /// </summary>
    private static void Refit(Window window)
    {
        try
        {
            var mode = window.SizeToContent;
            // A maximised or minimised window does not take its content's size, so only a normal
            // window is refitted.
            if (mode == SizeToContent.Manual || window.WindowState != WindowState.Normal) return;
            double wasW = window.ActualWidth, wasH = window.ActualHeight;
            // Switching to Manual and back makes WPF size the window to its content again.
            window.SizeToContent = SizeToContent.Manual;
            window.SizeToContent = mode;
            window.UpdateLayout();
            // A window placed by hand stays where it is; any other keeps its centre.
            if (window.WindowStartupLocation == WindowStartupLocation.Manual) return;
            // Shifts by half the size change to keep the centre: a window 400 wide that refits to
            // 360 gives dw 40 and moves right by 20. Changes under 1 DIP are ignored, so the
            // window does not creep.
            double dw = wasW - window.ActualWidth, dh = wasH - window.ActualHeight;
            if (Math.Abs(dw) >= 1) window.Left += dw / 2;
            if (Math.Abs(dh) >= 1) window.Top += dh / 2;
        }
        catch (Exception e) when (e is not OutOfMemoryException) { Log.Warn("Title bar refit: " + e.Message); }
    }
}
