/*
 * Provides the shared wizard frame that every setup page builds on. The constructor assembles the
 * whole layout once in a root DockPanel: header and step guide docked top, the footer with status
 * and buttons docked bottom, then the page area added last so it fills the rest. Finally it hands
 * the root to WindowFrame.Set. Subclasses then drive the window only through ShowPage, SetStatus,
 * SetButtons and the protected buttons, which rewrite the same few controls in place. Static
 * helpers build the branded side panel and the monospace details list that individual pages can
 * place in their content.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObveFen.App.Platform;

namespace ObveFen.App.Windows
{
    /// <summary>
    /// The shared frame of every setup page: a banner with the tile on the left, the title and description beside it
    /// and the wordmark on the right, the page content in the middle, and Back/Next/Cancel at the bottom.
    /// </summary>
    public abstract class WizardWindow : Window
    {
        /// <summary>
        /// ShowPage overwrites the title and description text blocks on every page change.
        /// </summary>
        private readonly TextBlock _title = new()
        {
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
        };

        private readonly TextBlock _description = new()
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0),
        };

        /// <summary>
        /// The page host itself is not focusable, so Tab moves straight into the page's own
        /// controls.
        /// </summary>
        private readonly ContentControl _page = new() { Focusable = false };

        private readonly TextBlock _status = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        /// <summary>
        /// The step guide is built from the constructor's step names; ShowPage moves its current
        /// marker.
        /// </summary>
        protected StepGuide Steps { get; }

        protected Button BackButton { get; }

        protected Button NextButton { get; }

        protected Button CancelButton { get; }

        /// <summary>
        /// The order in which children join the root matters: DockPanel docks them in sequence, and
        /// only the last one fills the remaining space.
        /// </summary>
        protected WizardWindow(string windowTitle, params string[] steps)
        {
            Title = windowTitle;
            Theme.Apply(this);
            Icon = Art.Glyph();
            Width = 720;
            Height = 540;
            // Together with the zero resize border from WindowFrame, this keeps the window at a
            // fixed 720 by 540 size, while still allowing it to be minimised.
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // WPF also fires access keys on a bare letter press; only the Alt chord should trigger them.
            AccessKeyManager.AddAccessKeyPressedHandler(this, (s, e) =>
            {
                // For example, Alt+N clicks Next, while N pressed alone in a page is ignored by
                // the access keys.
                if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) // the chord itself, which is what the shortcut is for
                {
                    return;
                }
                e.Scope = null;
                e.Target = null;
                e.Handled = true;
            });

            _title.Foreground = Theme.Text;
            _description.Foreground = Theme.Muted;
            _status.Foreground = Theme.Muted;

            Steps = new StepGuide(steps);
            // A wizard with no steps keeps the guide in the layout but collapses it, so it takes
            // no height.
            if (steps.Length == 0)
            {
                Steps.Visibility = Visibility.Collapsed;
            }

            var root = new DockPanel { LastChildFill = true };

            var banner = new DockPanel { Margin = new Thickness(24, 16, 24, 14) };
            var tile = new Image
            {
                Source = Art.Tile(Theme.Dark && !Theme.HighContrast),
                Width = 44,
                Height = 44,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = BuildInfo.Product.Name,
            };
            DockPanel.SetDock(tile, Dock.Left);
            banner.Children.Add(tile);
            var wordmark = Art.Wordmark(24.5, Theme.Dark && !Theme.HighContrast);
            wordmark.VerticalAlignment = VerticalAlignment.Center;
            wordmark.Margin = new Thickness(24, 0, 0, 0);
            wordmark.ToolTip = BuildInfo.Product.Name + " by Dalvoto Labs";
            DockPanel.SetDock(wordmark, Dock.Right);
            banner.Children.Add(wordmark);
            // The text stack goes into the banner last, so it fills the space between the tile and
            // the wordmark, and a long description trims instead of pushing the wordmark out.
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(_title);
            texts.Children.Add(_description);
            banner.Children.Add(texts);

            var header = new Border { Background = Theme.Background, Child = banner };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            DockPanel.SetDock(Steps, Dock.Top);
            root.Children.Add(Steps);

            // The underscores mark the access keys Alt+B and Alt+N; Cancel has none and is reached
            // with Escape.
            BackButton = Theme.Button("_Back");
            NextButton = Theme.Button("_Next", primary: true);
            CancelButton = Theme.Button("Cancel");
            // Enter clicks Next and Escape clicks Cancel. A Next button that SetButtons has
            // disabled or hidden does not react to Enter.
            NextButton.IsDefault = true;
            CancelButton.IsCancel = true;

            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(BackButton);
            actions.Children.Add(NextButton);
            actions.Children.Add(CancelButton);

            var footer = new DockPanel { Margin = new Thickness(24, 14, 24, 14) };
            DockPanel.SetDock(actions, Dock.Right);
            footer.Children.Add(actions);
            // The status text is added after the actions, so it takes whatever width the
            // right-docked buttons leave.
            footer.Children.Add(_status);
            var footerRim = new Border
            {
                Background = Theme.Surface,
                BorderBrush = Theme.Divider,
                BorderThickness = new Thickness(0, Theme.HighContrast ? 1 : 0, 0, 0),
                Child = footer,
            };
            DockPanel.SetDock(footerRim, Dock.Bottom);
            root.Children.Add(footerRim);
            // The page area must come after the footer, or the bottom-docked footer would lose its
            // place to the filling child.
            root.Children.Add(new Border { Padding = new Thickness(24, 4, 24, 16), Child = _page });

            // WindowFrame decides whether the root is wrapped in the custom title bar or set as
            // the content directly.
            WindowFrame.Set(this, root);
        }

        protected void ShowPage(int step, string title, string description, UIElement content, bool failed = false)
        {
            // The failed flag lets a page mark its step as failed in the guide while it shows an
            // error.
            Steps.SetCurrent(step, failed);
            _title.Text = title;
            _description.Text = description;
            // The description trims to a single line, so the tooltip keeps the full text
            // reachable.
            _description.ToolTip = description;
            _page.Content = content;
        }

        protected void SetStatus(string text, Brush? brush = null)
        {
            _status.Text = text;
            _status.Foreground = brush ?? Theme.Muted;

            // A trimmed status line still shows in full as a tooltip.
            _status.ToolTip = string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Sets the text of Back, Next and Cancel; a null text hides that button.
        /// </summary>
        protected void SetButtons(string? back, string? next, string? cancel = null, bool enabled = true)
        {
            Set(BackButton, back);
            Set(NextButton, next);
            Set(CancelButton, cancel);
            // The enabled flag affects Next only. For example, SetButtons("_Back", "_Install",
            // null, false) shows Back, shows Install but disabled, and hides Cancel.
            NextButton.IsEnabled = enabled && next != null;
        }

        private static void Set(Button button, string? text)
        {
            // A null text collapses and disables the button but keeps its old Content, which
            // simply reappears if it is shown again with the same text.
            button.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
            if (text != null)
            {
                button.Content = text;
            }
            button.IsEnabled = text != null;
        }

        /// <summary>
        /// A branded panel: the tile, the product name, "by Dalvoto Labs" beneath, and the hosts line in smaller
        /// type underneath that when there is one.
        /// </summary>
        protected static Border SidePanel(string hosts)
        {
            // This fixed panel colour is used only outside high contrast; high contrast falls back
            // to the system control brush.
            var panel = Theme.Frozen(Color.FromRgb(0x0F, 0x2A, 0x2E));
            var body = new StackPanel { Margin = new Thickness(20, 24, 16, 20) };
            body.Children.Add(new Image
            {
                Source = Art.Tile(true),
                Width = 52,
                Height = 52,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 16),
            });
            body.Children.Add(new TextBlock
            {
                Text = BuildInfo.Product.Name,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.Frozen(Color.FromRgb(0xE6, 0xF4, 0xEE)),
                TextWrapping = TextWrapping.Wrap,
            });
            body.Children.Add(new TextBlock
            {
                Text = "by Dalvoto Labs",
                Foreground = Theme.Frozen(Color.FromRgb(0x5F, 0xD3, 0xB3)),
                Margin = new Thickness(0, 2, 0, 12),
            });
            // An empty hosts string leaves out the third line entirely.
            if (hosts.Length > 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = hosts,
                    Foreground = Theme.Frozen(Color.FromRgb(0x9D, 0xB8, 0xB2)),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 17,
                });
            }
            // The panel is a fixed 176 units wide, and it gets a one-unit outline only in dark or
            // high-contrast themes.
            return new Border
            {
                Width = 176,
                Background = Theme.HighContrast ? SystemColors.ControlBrush : panel,
                BorderBrush = Theme.Frozen(Color.FromRgb(0x28, 0x54, 0x5B)),
                BorderThickness = new Thickness(Theme.Dark || Theme.HighContrast ? 1 : 0),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 24, 0),
                Child = body,
            };
        }

        /// <summary>The add-on pages share one layout: the branded panel on the left, the page scrolling beside it.</summary>
        protected static UIElement WithSidePanel(UIElement content)
        {
            var hosts = HostsOrTagline();
            var panels = new DockPanel();
            var panel = SidePanel(hosts);
            DockPanel.SetDock(panel, Dock.Left);
            panels.Children.Add(panel);
            // With horizontal scrolling disabled, the page content is held to the width beside the
            // panel, so wrapping text wraps instead of overflowing.
            var scroll = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                Padding = new Thickness(0, 8, 0, 0),
            };
            panels.Children.Add(scroll);
            return panels;
        }

        protected static string HostsOrTagline()
        {
            // An add-in shows its hosts line, the product with Id "Standalone" shows the build's
            // tagline, and any other product gets the fixed text.
            return BuildInfo.Product.IsAddIn ? BuildInfo.Product.HostsLine : BuildInfo.Product.Id == "Standalone" ? BuildInfo.Tagline : "Design review comments, offline";
        }

        /// <summary>
        /// A monospace list with a minimum height, for pages that show detail lines, styled with
        /// the theme's field and strong border brushes.
        /// </summary>
        protected static ListBox DetailsList() => new()
        {
            FontFamily = Theme.MonoFont,
            FontSize = 11.5,
            Background = Theme.Field,
            BorderBrush = Theme.BorderStrong,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 10, 0, 0),
            MinHeight = 120,
        };
    }
}
