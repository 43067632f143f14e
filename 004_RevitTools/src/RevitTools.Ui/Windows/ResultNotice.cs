/*
 * Shows a borderless, non-modal notice built entirely in code. The notice is a rounded card with a
 * shadow, holding a coloured dot, a heading, the message lines, an optional Copy link and a close
 * button, and it is positioned against a native owner handle. Callers use the static Show
 * overloads or ShowLicense. Show drops blank lines, trims the rest, picks the dot brush, builds
 * the window, shows it and only then starts the dismissal timer. When NoticeRules gives the kind a
 * duration, the timer fades the window out and closes it; hovering pauses this. Failures while
 * showing are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Popups;
using Common = RevitTools.Core.Popups.PopupKind;

namespace RevitTools.Ui.Windows
{
    /// One calm toast, never a modal message box.
    public sealed class ResultNotice : Window
    {
        /// <summary>
        /// Stays null when NoticeRules.Seconds returns null for the kind, so that notice stays
        /// until it is closed; FadeOut and Show reach it through ?. for this reason.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer;

        /// <summary>
        /// Private, so the Show overloads are the only way in; they hand over a heading that is
        /// already trimmed and lines that are already filtered.
        /// </summary>
        private ResultNotice(IntPtr owner, NoticeKind kind, Brush dot, string heading, IReadOnlyList<string> lines)
        {
            WindowStyle = WindowStyle.None;
            // WPF accepts AllowsTransparency only with WindowStyle.None, so the order of these two
            // settings matters; with the transparent background, only the card and its shadow are
            // drawn.
            AllowsTransparency = true;
            // The notice appears without taking keyboard focus from the window the user is working
            // in.
            ShowActivated = false;
            ShowInTaskbar = false;
            Topmost = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Theme.Apply(this, false);
            // Set after Theme.Apply, so any window background the theme may apply is replaced and
            // the margin around the card stays see-through.
            Background = Brushes.Transparent;
            NativeWindows.SetOwner(this, owner);
            AutomationProperties.SetAutomationId(this, "Setwise.Notice");
            Title = "Setwise";

            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = heading,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.Text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 28, 0)
            });
            var paragraph = new StackPanel();
            foreach (var line in lines)
                paragraph.Children.Add(new TextBlock
                {
                    Text = line,
                    FontSize = 15,
                    LineHeight = 21.75,
                    Foreground = Theme.Text,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            // Only Problem notices get the scrolling cap; other kinds grow with their lines up to
            // the card's maximum width.
            if (kind == NoticeKind.Problem)
                // Long enough for a corner; capped so a bad day's several dozen
                // errors are reachable rather than pushing the window off-screen.
                text.Children.Add(new ScrollViewer
                {
                    Content = paragraph,
                    MaxHeight = 320,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Focusable = false
                });
            else
                text.Children.Add(paragraph);

            // Copy puts the notice's text and the log file's location on the
            // clipboard rather than asking anyone to retype a path.
            if (NoticeRules.ShowsCopy(kind))
            {
                var copy = Theme.Link("Copy", 15);
                copy.FontWeight = FontWeights.SemiBold;
                copy.Focusable = false;
                copy.HorizontalAlignment = HorizontalAlignment.Left;
                copy.Margin = new Thickness(0, 8, 0, 0);
                copy.ToolTip = "Copies this notice, every line and the log file's location.";
                // Built once, when the window is created, with a final "Log: …" line added, so the
                // log path is read now and not at click time.
                var copied = NoticeRules.CopyText(heading, lines.Concat([$"Log: {Log.CurrentFile}"]));
                // The label shows "Copied" when ToolWindow.CopyText reports success and goes back
                // to "Copy" when a later attempt fails.
                copy.Click += (_, _) => copy.Content = ToolWindow.CopyText(copied) ? "Copied" : "Copy";
                text.Children.Add(copy);
            }

            var body = new DockPanel();
            // Top-aligned with an 8-unit top margin so the dot sits beside the heading's first
            // line and not at the middle of a long notice.
            var marker = new Ellipse { Width = 10, Height = 10, Fill = dot, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 12, 0) };
            DockPanel.SetDock(marker, Dock.Left);
            body.Children.Add(marker);
            // The text claims the whole width and so does the close button
            // below; the button is drawn last and so owns every hit point on
            // its small square.
            body.Children.Add(text);

            var close = CloseButton();
            close.Click += (_, _) => Close();

            // A Grid puts the body and the close button in the same cell; the button's right and
            // top alignment keeps it in the corner over the heading's 28-unit right margin.
            var surface = new Grid();
            surface.Children.Add(body);
            surface.Children.Add(close);

            Content = new Border
            {
                Background = Theme.Background,
                BorderBrush = Theme.Divider,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(12),
                MaxWidth = 475,
                Child = surface,
                // The window is oversized by its shadow margin, so this follows
                // the card's rounded corners rather than the window's edges.
                Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.28 }
            };

            // The timer is wired only when the kind has a duration.
            if (NoticeRules.Seconds(kind) is { } seconds)
            {
                _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                _timer.Tick += (_, _) => FadeOut();
                MouseEnter += (_, _) =>
                {
                    _timer.Stop();
                    // Cancels a fade already under way so the notice stays
                    // while it is being read.
                    BeginAnimation(OpacityProperty, null);
                    Opacity = 1;
                };
                // Stop followed by Start counts a full interval again, so each exit gives the
                // reader the whole time once more.
                MouseLeave += (_, _) => _timer.Start();
                // Stopped on close so a pending Tick cannot start a fade on a window that is
                // already gone.
                Closed += (_, _) => _timer.Stop();
            }

            // Placed on Loaded, once SizeToContent has measured the card, so the placement code
            // works with the real size.
            Loaded += (_, _) => Place(owner);
            // Escape leaves the notice without finding the close control first.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape) return;
                e.Handled = true;
                Close();
            };
        }

        // The close glyph is drawn as pixel geometry inside a square button.
        private static Button CloseButton()
        {
            var glyph = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M0.5,0.5 L9.5,9.5 M9.5,0.5 L0.5,9.5"),
                Stroke = Theme.Muted,
                StrokeThickness = 1,
                Width = 10,
                Height = 10,
                Stretch = Stretch.None,
                SnapsToDevicePixels = true
            };
            // The negative margin pulls the button into the card's padding so its square sits near
            // the corner.
            var close = new Button
            {
                Content = glyph,
                Width = 28, Height = 28, MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(0),
                Margin = new Thickness(0, -4, -8, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Focusable = true, IsTabStop = true,
                ToolTip = "Close"
            };
            // The theme's subtle-button style is used when the dictionary has it. Border, padding
            // and minimum height are then forced again, because the style could enlarge the
            // 28-unit square.
            if (Theme.Styles()?["T.SubtleButton"] is Style theirs) close.Style = theirs;
            close.BorderThickness = new Thickness(0);
            close.Padding = new Thickness(0);
            // Set again after the style, which may bring its own values.
            close.MinHeight = 0;
            AutomationProperties.SetName(close, "Close");
            return close;
        }

        /// Shows one notice, never throws to the caller, and does nothing
        /// for a blank message.
        public static void Show(IntPtr owner, NoticeKind kind, string heading, IEnumerable<string> lines = null, PopupKind? dot = null)
        {
            // A blank heading returns before the try block, so nothing is shown and nothing is
            // logged.
            if (string.IsNullOrWhiteSpace(heading)) return;
            try
            {
                // For example, lines {" a ", " ", null} become ["a"]; a null sequence gives an
                // empty list.
                var list = (lines ?? Enumerable.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).ToList();
                // An explicit dot wins. Otherwise Problem and License default to Warning and every
                // other kind to Good; any value other than Good, Warning or Error, such as Info,
                // maps to Theme.Accent.
                var accent = (dot ?? (kind == NoticeKind.Problem ? Common.Warning
                    : kind == NoticeKind.License ? Common.Warning : Common.Good)) switch
                {
                    Common.Good => Theme.Good,
                    Common.Warning => Theme.Warning,
                    Common.Error => Theme.Bad,
                    _ => Theme.Accent
                };
                var toast = new ResultNotice(owner, kind, accent, heading.Trim(), list);
                toast.Show();
                // Started only after Show, so the countdown begins once the notice is on screen.
                toast._timer?.Start();
            }
            catch (Exception ex)
            {
                Log.Error($"Could not show the notice: {heading}", ex);
            }
        }

        /// <summary>
        /// A null owner becomes IntPtr.Zero, and so does a window whose handle has not been created
        /// yet.
        /// </summary>
        public static void Show(Window owner, NoticeKind kind, string heading, IEnumerable<string> lines = null, PopupKind? dot = null)
            => Show(owner is null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle, kind, heading, lines, dot);

        /// The one place a refusal says why: trial and unlicensed alike.
        public static void ShowLicense(IntPtr owner, string text, bool trial)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var (heading, lines) = NoticeRules.License("Setwise", text, trial);
            // Trial notices get the Info dot, which Show maps to the accent brush; unlicensed ones
            // get Warning.
            Show(owner, NoticeKind.License, heading, lines, trial ? Common.Info : Common.Warning);
        }

        private void Place(IntPtr owner) => NativeWindows.PlacePopup(this, owner);

        private void FadeOut()
        {
            // Stopping first keeps later ticks from restarting the fade while it is running.
            _timer?.Stop();
            var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(700)));
            // Closes only if the opacity really reached near zero, so a notice restored to full
            // opacity by hovering stays open.
            fade.Completed += (_, _) => { if (Opacity < 0.05) Close(); };
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
