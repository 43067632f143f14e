/*
 * Builds a custom title bar for a WPF window. Unless high contrast is on, WindowChrome takes over
 * the non-client area, and the content is wrapped in a bordered dock whose top strip holds an icon
 * that opens the system menu, a title bound to the window's Title and a close button. Two
 * SourceInitialized handlers do the work that needs a window handle: one passes the theme's border
 * colour to DWM, and the other re-measures a window that sizes to its content. Set must therefore
 * run before the window gets its handle, because SourceInitialized fires only once.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using ObveFen.Logic;

namespace ObveFen.App.Windows
{
    /// <summary>
    /// Replaces the native title bar with a themed strip holding the icon, the title and a single close button.
    /// In high contrast the content goes in unchanged and the plain native title bar remains.
    /// </summary>
    public static class WindowFrame
    {
        /// <summary>
        /// This DWM attribute id is passed to DwmSetWindowAttribute to set the colour of the
        /// window's border.
        /// </summary>
        private const int DwmwaBorderColor = 34;

        /// <summary>
        /// The same height is used for WindowChrome.CaptionHeight, the bar and the close button, so
        /// the draggable caption area lines up exactly with the strip that is drawn.
        /// </summary>
        private const double TitleHeight = 32;

        /// <summary>
        /// The glyph's path runs from 0.5 to 9.5 inside this 10-unit box, which centres a 1-unit
        /// stroke on pixel centres.
        /// </summary>
        private const double CloseGlyph = 10;

        /// <summary>
        /// The returned HRESULT is ignored by SetDwmBorderColor; only a missing DLL or entry point
        /// is caught there.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void Set(Window window, UIElement content)
        {
            // In high contrast the window gets no chrome, no bar and no SourceInitialized
            // handlers.
            if (Theme.HighContrast)
            {
                window.Content = content;
                return;
            }

            // A zero resize border stops the edges from resizing the window. The glass frame
            // reaches one unit into the client area along the bottom. With UseAeroCaptionButtons
            // off, the native caption buttons are not drawn, and the bar's own close button takes
            // their place.
            WindowChrome.SetWindowChrome(window, new WindowChrome
            {
                CaptionHeight = TitleHeight,
                ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
            });

            var bar = new DockPanel { Height = TitleHeight, Background = Theme.Background, LastChildFill = true };

            // The close button is docked right before the title is added, so it claims its 46
            // units first and the title, added last, fills whatever width remains.
            var close = CloseButton(window);
            DockPanel.SetDock(close, Dock.Right);
            bar.Children.Add(close);

            var icon = new Image
            {
                Source = Art.Glyph(),
                Width = 16,
                Height = 16,
                Margin = new Thickness(12, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            // Inside the caption area, clicks are taken as title-bar drags unless an element is
            // marked hit-test visible in chrome; without this mark the icon's handler would never
            // run.
            WindowChrome.SetIsHitTestVisibleInChrome(icon, true);
            icon.MouseLeftButtonDown += (s, e) =>
            {
                // PointToScreen returns device pixels, and ShowSystemMenu expects
                // device-independent units. At 150% scaling, for example, a point 300 device
                // pixels in becomes 200 units. The icon's bottom-left corner is used so the menu
                // opens just below it.
                var anchor = icon.PointToScreen(new System.Windows.Point(0, icon.ActualHeight));
                var source = PresentationSource.FromVisual(window);
                if (source?.CompositionTarget != null)
                {
                    anchor = source.CompositionTarget.TransformFromDevice.Transform(anchor);
                }
                SystemCommands.ShowSystemMenu(window, anchor);
                e.Handled = true;
            };
            DockPanel.SetDock(icon, Dock.Left);
            bar.Children.Add(icon);

            var title = new TextBlock
            {
                FontSize = 12,
                Foreground = Theme.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Binding to the window's Title keeps the strip in step with any later title change.
            title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title") { Source = window });
            bar.Children.Add(title);

            var dock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);
            // The content is added after the bar, so LastChildFill gives it all the space below
            // the 32-unit strip.
            dock.Children.Add(content);

            // The WPF border draws the Divider-coloured rim inside the client area, separately
            // from the edge that DWM colours.
            window.Content = new Border
            {
                BorderBrush = Theme.Divider,
                BorderThickness = new Thickness(1),
                Background = Theme.Background,
                Child = dock,
            };

            // DWM draws the one-pixel frame edge itself, so it gets the theme's border colour once the window has a handle.
            var edge = Theme.BorderHex;
            // When the theme has no border colour, no handler is attached and DWM keeps its
            // default edge.
            if (edge != null)
            {
                window.SourceInitialized += (s, e) => SetDwmBorderColor(window, edge);
            }

            // This handler is attached after the border-colour handler, so it runs second.
            window.SourceInitialized += (s, e) =>
            {
                // A window sized to its content is measured again once the chrome is in place.
                if (window.SizeToContent != SizeToContent.Manual)
                {
                    window.InvalidateMeasure();
                }
            };
        }

        private static void SetDwmBorderColor(Window window, string hex)
        {
            try
            {
                var handle = new WindowInteropHelper(window).Handle;
                if (handle == IntPtr.Zero)
                {
                    return; // the window has no handle, so there is nothing to colour
                }
                // ColorRef turns the hex text into the integer DWM expects, which is passed by
                // reference along with its size of four bytes.
                int colour = Logic.TitleBar.ColorRef(hex);
                DwmSetWindowAttribute(handle, DwmwaBorderColor, ref colour, sizeof(int));
            }
            catch (Exception exception) when (exception is EntryPointNotFoundException or DllNotFoundException)
            {
                // Without the DWM call only the coloured rim is lost, not the window.
            }
        }

        private static Button CloseButton(Window window)
        {
            // With hot set, hovering paints the Bad brush behind a white glyph; otherwise hovering
            // only swaps the background to Hover.
            bool hot = Theme.CloseHoverUsesBad;

            // The glyph follows the Button's foreground, which the hover and pressed triggers change.
            var glyph = new Path
            {
                Data = Geometry.Parse("M0.5,0.5 L9.5,9.5 M9.5,0.5 L0.5,9.5"),
                Width = CloseGlyph,
                Height = CloseGlyph,
                StrokeThickness = 1,
                SnapsToDevicePixels = true,
            };
            // The stroke follows the nearest ancestor Button's Foreground, so the trigger setters
            // below recolour the cross without touching the Path itself.
            glyph.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1),
            });

            // The replacement template is just a Border whose background is template-bound to the
            // button's Background, with the glyph centred in a presenter. The default button
            // chrome therefore never shows, and only the style's background colours appear.
            var body = new FrameworkElementFactory(typeof(Border));
            body.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            body.AppendChild(presenter);

            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = body }));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Text));

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, hot ? Theme.Bad : Theme.Hover));
            if (hot)
            {
                hover.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            }
            style.Triggers.Add(hover);

            // Added after the hover trigger, so while both apply the pressed setters win for
            // Background and Foreground, and a pressed hot button goes back to the Text colour.
            var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Surface2));
            pressed.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Text));
            style.Triggers.Add(pressed);
            // Sealing makes the style immutable from here on.
            style.Seal();

            // Because the button can neither take focus nor be a tab stop, clicking it leaves
            // keyboard focus where it was in the page.
            var close = new Button
            {
                Style = style,
                Content = glyph,
                Width = 46,
                Height = TitleHeight,
                Focusable = false,
                IsTabStop = false,
                ToolTip = "Close",
            };
            // The content is a path with no text, so screen readers rely on this automation name.
            AutomationProperties.SetName(close, "Close");
            WindowChrome.SetIsHitTestVisibleInChrome(close, true);
            // SystemCommands.CloseWindow goes through the normal close path, so the window's
            // Closing handlers still run.
            close.Click += (s, e) => SystemCommands.CloseWindow(window);
            return close;
        }
    }
}
