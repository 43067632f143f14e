using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.Ui.Windows
{
    /// <summary>
    /// A small notice placed beside its owner: a title, a few lines, optional action links and a
    /// close box. A fading notice dissolves on its own; one that stays waits for its close box.
    /// </summary>
    public sealed class ResultNotice : Window
    {
        /// <summary>
        /// This cap applies only to fading notices.
        /// </summary>
        private const int MaxFadingLines = 6;

        private readonly DispatcherTimer _timer;

        private ResultNotice(IntPtr owner, string title, IReadOnlyList<string> lines, NoticeKind kind,
                             TimeSpan duration, bool stays, IReadOnlyList<NoticeAction> actions)
        {
            WindowStyle = WindowStyle.None;
            // A transparent window keeps the card's rounded corners honest.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            // Opens without activation, so the owner keeps keyboard focus.
            ShowActivated = false;
            ShowInTaskbar = false;
            Topmost = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Theme.Apply(this, false);
            // Set again after Theme.Apply, so any background the theme assigns cannot cover the
            // transparent window and its rounded card.
            Background = Brushes.Transparent;
            NativeWindows.SetOwner(this, owner);

            var column = new StackPanel();
            column.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 17d,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.Text,
                TextWrapping = TextWrapping.Wrap
            });

            // A staying notice lists every line; a fading one shows at most six. With 9 lines, a
            // fading notice shows 6 and then "...and 3 more (see the log).", while a staying one
            // never gets that overflow line.
            var shown = stays ? lines : lines.Take(MaxFadingLines).ToList();
            var list = new StackPanel();
            foreach (var line in shown) list.Children.Add(Line(line));
            if (lines.Count > shown.Count)
            {
                list.Children.Add(Line($"...and {lines.Count - shown.Count} more (see the log)."));
            }

            if (stays)
            {
                // A dense verdict has to scroll rather than stretch off the screen.
                column.Children.Add(new ScrollViewer
                {
                    Content = list,
                    MaxHeight = 275d,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Focusable = false
                });
            }
            else
            {
                column.Children.Add(list);
            }

            var buttons = new WrapPanel { Margin = new Thickness(0d, 8d, 0d, 0d) };
            // A null action list is allowed and adds no buttons. An empty button row is never
            // added.
            foreach (var action in actions ?? Array.Empty<NoticeAction>())
            {
                buttons.Children.Add(ActionButton(action));
            }
            if (buttons.Children.Count > 0) column.Children.Add(buttons);

            if (NoticePolicy.ShowsCopy(stays))
            {
                var copy = new Button
                {
                    Content = "Copy",
                    Focusable = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0d, 8d, 0d, 0d),
                    ToolTip = "Copies this message, every line and the log file's location."
                };
                NoticeLink(copy);
                // Kept unfocusable, so clicking it does not pull focus into a window that was
                // shown without activation.
                copy.Focusable = false;
                copy.Click += (s, e) =>
                {
                    try
                    {
                        Clipboard.SetText(NoticePolicy.CopyText(title, lines, Log.CurrentFile));
                        copy.Content = "Copied";
                    }
                    catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException || ex is InvalidOperationException)
                    {
                        copy.Content = "Could not copy";
                    }
                };
                column.Children.Add(copy);
            }

            var dot = new Border
            {
                Width = 10d,
                Height = 10d,
                CornerRadius = new CornerRadius(5d),
                Background = Dot(kind),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 8d, 12d, 0d)
            };

            var close = PopupChrome.CloseButton(Close, "T.NoticeClose");
            // The negative right and top margins pull the close box into the card's padding,
            // toward its corner.
            close.Margin = new Thickness(8d, -4d, -12d, 0d);
            PopupChrome.CloseOnEscape(this, Close);

            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The dot keeps the default column 0, to the left of the text.
            Grid.SetColumn(column, 1);
            Grid.SetColumn(close, 2);
            inner.Children.Add(dot);
            inner.Children.Add(column);
            inner.Children.Add(close);

            var card = new Border
            {
                Background = Theme.Background,
                BorderBrush = Theme.Divider,
                BorderThickness = new Thickness(1d),
                CornerRadius = new CornerRadius(10d),
                Padding = new Thickness(20d, 16d, 20d, 16d),
                Margin = new Thickness(12d),
                MaxWidth = 475d,
                Child = inner,
                Effect = new DropShadowEffect { BlurRadius = 16d, ShadowDepth = 3d, Opacity = 0.28 }
            };

            Content = card;

            _timer = new DispatcherTimer { Interval = duration };
            _timer.Tick += (s, e) => FadeOut();

            // Hovering freezes the countdown so the text can be read to the end. A quick mover can leave
            // a notice up indefinitely by not quite leaving it, which is a deliberate trade-off: the
            // alternative is text that vanishes from underneath somebody's cursor.
            //
            // Freezing has to restore the opacity too: an animated value holds over a local one, so the
            // fade is cleared before Opacity is set back.
            if (!stays)
            {
                MouseEnter += (s, e) =>
                {
                    _timer.Stop();
                    BeginAnimation(OpacityProperty, null);
                    Opacity = 1d;
                };
                MouseLeave += (s, e) => _timer.Start();
                // Only a fading notice closes on a click anywhere. A staying notice waits for its
                // close box or Escape.
                MouseLeftButtonUp += (s, e) => Close();
            }
            // Placement waits for Loaded, when SizeToContent has already given the window its
            // final size.
            Loaded += (s, e) => Place(owner);
            // Stopped on close so a pending tick cannot start a fade on a window that is already
            // gone.
            Closed += (s, e) => _timer.Stop();
        }

        private static TextBlock Line(string text) => new TextBlock
        {
            Text = text,
            FontSize = 15d,
            LineHeight = 21.75d,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = Theme.Text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0d, 4d, 0d, 0d)
        };

        /// <summary>The theme's link button style, with a plain fallback when the theme's styles are
        /// not available.</summary>
        private static void NoticeLink(Button button)
        {
            var style = Theme.Styles()?["T.NoticeLink"] as Style;
            if (style != null) { button.Style = style; return; }

            button.FontSize = 15d;
            button.FontWeight = FontWeights.SemiBold;
            button.Foreground = Theme.Accent;
        }

        /// <summary>A bare dot beside the title, coloured by the notice's kind.</summary>
        private static Brush Dot(NoticeKind kind)
        {
            switch (NoticePolicy.DotColour(kind))
            {
                case "Good": return Theme.Good;
                case "Warning": return Theme.Warning;
                case "Bad": return Theme.Bad;
                default: return Theme.Accent;
            }
        }

        private static Button ActionButton(NoticeAction action)
        {
            var button = new Button
            {
                // Link-styled: a notice button is an escape hatch out of one paragraph, not a dialog
                // verb, and a bordered pill would read as part of the dialog's own vocabulary.
                Content = action.Label,
                Margin = new Thickness(0d, 0d, 20d, 0d)
            };
            NoticeLink(button);
            button.Focusable = false;
            button.Click += (s, e) =>
            {
                try { action.Run(); }
                catch (Exception ex) when (!(ex is OutOfMemoryException)) { Log.Error($"Notice action {action.Label}", ex); }
            };
            return button;
        }

        /// <summary>A notice that would not show is its own failure, never the caller's one re-raised.</summary>
        public static void Show(IntPtr owner, string title, IEnumerable<string> lines = null,
                                NoticeKind kind = NoticeKind.Success, bool? stays = null,
                                IReadOnlyList<NoticeAction> actions = null)
        {
            try
            {
                // Null or blank lines are dropped. A null sequence gives a notice with a title
                // only.
                var body = (lines ?? Enumerable.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
                var holds = stays ?? NoticePolicy.StaysOpen(kind);
                var notice = new ResultNotice(owner, title, body, kind,
                                              TimeSpan.FromSeconds(NoticePolicy.FadeSeconds(kind, body.Count + (actions != null ? actions.Count : 0))), holds, actions);
                notice.Show();
                // The countdown starts only once the window is shown, so a slow first layout does
                // not eat into the reading time.
                if (!holds) notice._timer.Start();
            }
            catch (Exception ex) { Log.Error($"Could not show notice: {title}", ex); }
        }

        /// <summary>
        /// A notice with a title only, fading after five seconds.
        /// </summary>
        public static void ShowBrief(IntPtr owner, string title, NoticeKind kind = NoticeKind.Warning)
        {
            try
            {
                // The list is empty, so the notice has no body lines, and with stays false it
                // always fades.
                var notice = new ResultNotice(owner, title, new List<string>(), kind, TimeSpan.FromSeconds(5d), false, null);
                notice.Show();
                notice._timer.Start();
            }
            catch (Exception ex) { Log.Error($"Could not show notice: {title}", ex); }
        }

        public static void ShowLicenseNotice(IntPtr owner, string notice)
        {
            // A blank notice shows nothing at all.
            if (string.IsNullOrWhiteSpace(notice)) return;
            Show(owner, "Setwise for AutoCAD license", new[] { NoticePolicy.LicenseBody(notice) },
                 NoticeKind.Warning, stays: false);
        }

        /// <summary>
        /// The startup reminder of the trial, followed by a plain sentence about how to buy a license.
        /// This is the routine counterpart to <see cref="ShowLicenseNotice"/>, which is about a state
        /// that has gone wrong.
        /// </summary>
        public static void ShowTrialReminder(IntPtr owner, string reminder)
        {
            // A blank reminder shows nothing, because it would be the title.
            if (string.IsNullOrWhiteSpace(reminder)) return;
            var body = new[]
            {
                NoticePolicy.LicenseBody(
                    "To keep using Setwise for AutoCAD after the trial, buy a license at velvifen.com/pricing. " +
                    "Enter a license key in About / License.")
            };
            Show(owner, reminder, body, NoticeKind.Info);
        }

        private void Place(IntPtr owner) => NativeWindows.PlacePopup(this, owner);

        private void FadeOut()
        {
            // Stopped first so the next tick does not start the fade over again.
            _timer.Stop();
            var fade = new DoubleAnimation(1d, 0d, new Duration(TimeSpan.FromMilliseconds(700d)));
            // The check keeps a fade interrupted by hovering from closing the window, because
            // MouseEnter clears the animation and puts Opacity back to 1.
            fade.Completed += (s, e) => { if (Opacity < 0.05) Close(); };
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
