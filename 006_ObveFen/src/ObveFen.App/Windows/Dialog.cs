using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ObveFen.Logic;

namespace ObveFen.App.Windows
{
    // One chrome for every ruling a person is being asked to act on: what
    // Setup will not do while they are away, and what it stopped for.
    //
    // Copy puts the same words on the clipboard as are on screen, and goes
    // from the popup itself, so a link always ships with its explanation.
    public sealed class Dialog : Window
    {
        // What the built-in close gestures answer: the same page turn the
        // Close button makes, rather than a no that undoes the reading.
        string _answer;
        bool _answered;

        Dialog(Window owner, string title, Popup popup)
        {
            Title = title;
            Theme.Apply(this);
            Icon = Art.Glyph();
            Width = popup.Width;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;

            if (owner is not null && owner.IsLoaded)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ShowInTaskbar = false;
            }
            else
            {
                // An owner handle that is not a live, loaded window (stale,
                // or from a different visual tree) makes WPF throw on show.
                // Fall back to a free-standing window so the dialog still
                // appears instead of the whole run dying inside its catch.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            _answer = popup.CancelAnswer;

            // The mark a ruling is signed by is a colored dot; its color and
            // accessible name come from the popup's kind.
            var dot = new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = Theme.ByKey(popup.DotColorKey),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 7, 12, 0)
            };
            AutomationProperties.SetName(dot, popup.Kind.ToString());
            DockPanel.SetDock(dot, Dock.Left);

            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = popup.Heading, FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = Theme.Text, TextWrapping = TextWrapping.Wrap,
            });
            if (popup.Body.Length > 0)
                text.Children.Add(new TextBlock
                {
                    Text = popup.Body, FontSize = 13, LineHeight = 19.5,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    Foreground = Theme.Text, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                });

            if (popup.Details.Length > 0)
                text.Children.Add(new Border
                {
                    Background = Theme.Field, BorderBrush = Theme.Divider,
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 10, 0, 0),
                    Child = new TextBlock
                    {
                        // A path or an error is what it is: it is not translated in
                        // wording, and it must keep its own glyphs.
                        Text = popup.Details, FontFamily = Theme.MonoFont, FontSize = 12,
                        Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
                    },
                });

            var body = new DockPanel { Margin = new Thickness(20, 8, 24, 4) };
            body.Children.Add(dot);
            body.Children.Add(text);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            };
            Button? focus = null;
            for (int i = 0; i < popup.Buttons.Count; i++)
            {
                var choice = popup.Buttons[i];
                var button = Theme.Button(choice.Text, primary: choice.Look == PopupButtonLook.Coral);
                // Refusing and going away are not the installer's business
                // to advertise: same box, ember words.
                if (choice.Look == PopupButtonLook.Destructive) button.Foreground = Theme.Bad;
                button.IsDefault = i == popup.DefaultIndex;
                button.IsCancel = i == popup.CancelIndex;
                button.Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0);
                string answer = choice.Text;
                button.Click += (s, e) => Answer(answer);
                if (i == popup.DefaultIndex) focus = button;
                actions.Children.Add(WithFocusRing(button));
            }

            var footer = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(actions, Dock.Right);
            footer.Children.Add(actions);

            if (popup.ShowsCopy)
            {
                var copy = CopyLink();
                copy.Click += (s, e) =>
                {
                    try
                    {
                        Clipboard.SetText(popup.CopyText);
                        copy.Content = "Copied";
                    }
                    catch (System.Runtime.InteropServices.ExternalException)
                    {
                        // Another application was holding the clipboard, which
                        // happens. The link is still there to be typed.
                        copy.Content = "Copy did not work";
                    }
                };
                DockPanel.SetDock(copy, Dock.Left);
                footer.Children.Add(copy);
            }

            var root = new StackPanel();
            root.Children.Add(body);

            root.Children.Add(new Border
            {
                Background = Theme.Surface, BorderBrush = Theme.Divider,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 16, 0, 0),
                Child = footer
            });

            WindowFrame.Set(this, root);

            Loaded += (s, e) => { if (focus is not null) Keyboard.Focus(focus); };
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { Answer(popup.CancelAnswer); e.Handled = true; }
            };
            // Closing without having answered is the same page turn as Close.
            Closing += (s, e) => { if (!_answered) _answer = popup.CancelAnswer; };
        }

        void Answer(string answer)
        {
            _answer = answer;
            _answered = true;
            DialogResult = true;
        }

        // Lifts a small control onto its own border so the focus ring has
        // air to sit in, without changing what the button's box is.
        static UIElement WithFocusRing(Button button)
        {
            // Same rule as the main window's buttons: high contrast brings
            // its own outline, and a second one underneath a bright one is
            // not an aid.
            if (Theme.HighContrast) return button;
            button.FocusVisualStyle = null;
            var ring = new Border
            {
                BorderBrush = Theme.Focus, BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(20), Margin = new Thickness(-4),
                IsHitTestVisible = false,
            };
            ring.SetBinding(VisibilityProperty, new Binding("IsKeyboardFocused")
            {
                Source = button,
                Converter = new BooleanToVisibilityConverter()
            });
            var host = new Grid { Margin = button.Margin };
            button.Margin = new Thickness(0);
            host.Children.Add(button);
            host.Children.Add(ring);
            return host;
        }

        // The same link the wizard uses for its reasons: text, not a box.
        static Button CopyLink()
        {
            var b = Theme.SmallButton("Copy");
            b.FontSize = 13;
            b.Foreground = Theme.Accent;
            b.Padding = new Thickness(0, 3, 0, 3);
            b.Margin = new Thickness(0);
            b.BorderThickness = new Thickness(0);
            b.MinHeight = 0;
            b.VerticalAlignment = VerticalAlignment.Center;
            b.Cursor = Cursors.Hand;
            b.ToolTip = "Copy the heading, text and details";
            AutomationProperties.SetName(b, "Copy");
            return b;
        }

        // The answer is the choice of the button that closed the dialog;
        // anything that closed it another way (the box's own close button,
        // Escape on a dialog with no Escape outcome) is the page being
        // turned, which is what the non-destructive choice means.
        public static string Show(Window? owner, string title, Popup popup)
        {
            var d = new Dialog(owner, title, popup);

            // A busy pointer is lifted while the person decides, and put
            // back once the dialog is gone.
            var busy = Mouse.OverrideCursor;
            if (busy is not null) Mouse.OverrideCursor = null;
            try { d.ShowDialog(); }
            finally { if (busy is not null) Mouse.OverrideCursor = busy; }

            return d._answer;
        }
    }
}
