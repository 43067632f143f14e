using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZalveRix.Ui.Windows
{
    // Corner cross shared by every tooltip-style popup.
    public static class PopupChrome
    {
        // 24 device-independent pixels, with the 8-pixel glyph centred in it.
        public const double CloseSize = 24;

        /// <summary>
        /// Looked up in Theme.Styles(). If the key is missing, the drawn cross is used instead.
        /// </summary>
        public const string NoticeCloseStyle = "T.NoticeClose";

        // A real Button, so it can be tabbed to and announced. The styled one
        // takes its look from the theme; the inline path is the fallback for
        // a window whose resources never merged.
        public static Button CloseButton(System.Action close, string styleKey = NoticeCloseStyle)
        {
            // A null dictionary, a missing key or a value that is not a Style all fall through to
            // the fallback.
            if (Theme.Styles()?[styleKey] is Style style)
            {
                // The style supplies its own size and margin; only the
                // alignment is pinned to the top right corner.
                var styled = new Button
                {
                    Style = style,
                    ToolTip = "Close",
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Focusable = true,
                    IsTabStop = true,
                };
                return Finish(styled, close);
            }

            var glyph = new Path
            {
                Data = Geometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"),
                Stroke = Theme.Muted,
                StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 8,
                Height = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The 8-pixel glyph in a 24-pixel box leaves 8 on each side. The -4 top and right
            // margins pull the button into the popup's corner.
            var fallback = new Button
            {
                Content = glyph,
                Width = CloseSize,
                Height = CloseSize,
                Padding = new Thickness(0),
                Margin = new Thickness(8, -4, -4, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "Close",
                IsTabStop = true,
                Focusable = true,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            return Finish(fallback, close);
        }

        static Button Finish(Button button, System.Action close)
        {
            // Gives screen readers a name, since the content is a glyph with no text.
            AutomationProperties.SetName(button, "Close");
            // Handled keeps the click from bubbling to the popup's own handlers.
            button.Click += (s, e) => { e.Handled = true; close(); };
            DockPanel.SetDock(button, Dock.Right);
            return button;
        }

        // Escape anywhere on the popup closes it too.
        public static void CloseOnEscape(Window popup, System.Action close)
        {
            // PreviewKeyDown tunnels, so Escape is caught before a focused child can take it.
            popup.PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Escape) return;
                e.Handled = true;
                close();
            };
        }
    }
}
