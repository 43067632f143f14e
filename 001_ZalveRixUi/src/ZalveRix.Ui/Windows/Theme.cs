/*
 * Supplies the WPF look of the dialogs: colour brushes, a parsed style library and factory methods
 * for recurring controls. Two fixed palettes, light and dark, hold hex strings that become frozen
 * brushes and are also substituted into "{{Key}}" placeholders of an embedded Theme.xaml before it
 * is parsed into a ResourceDictionary cached per mode. Every public brush reads through P, which
 * swaps in a system-colour palette while Windows reports high contrast; in that state Styles
 * returns null and callers keep plain system controls. SetMode should run before windows are
 * built, because Apply and the factories copy the current brushes and styles into each element
 * when it is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows
{
    public static class Theme
    {
        /// <summary>
        /// One palette: a set of frozen brushes plus, for the two fixed palettes, the raw
        /// key-to-hex table that Fill uses for the XAML placeholders.
        /// </summary>
        private sealed class Palette
        {
            /// <summary>
            /// Each key read by the constructor must be present, or building the palette throws a
            /// KeyNotFoundException while the type initializes; the same keys double as "{{Key}}"
            /// placeholders in Theme.xaml.
            /// </summary>
            internal static readonly Palette Light = new Palette(new Dictionary<string, string>
            {
                ["Bg"] = "#FFFFFF", ["Surface"] = "#F2F8F5", ["Surface2"] = "#E3EFEA",
                ["Field"] = "#FFFFFF",
                ["Border"] = "#D5E1DB", ["BorderStrong"] = "#6F8985",
                ["Text"] = "#0F2A2E", ["Muted"] = "#4F6466", ["Disabled"] = "#728683",
                ["Primary"] = "#1F7A6C", ["OnPrimary"] = "#FFFFFF", ["Tint"] = "#E4F5EE", ["TintBorder"] = "#B3DCCB",
                ["Hover"] = "#ECF4F0", ["Pressed"] = "#DCEAE4",
                ["Accent"] = "#FF6B4A", ["AccentHover"] = "#F0532F", ["AccentPressed"] = "#E64E2B",
                ["OnAccent"] = "#2A0E06", ["Focus"] = "#C23A1E",
                ["Thumb"] = "#B9CBC5", ["ThumbHover"] = "#6F8985",
                ["TipBg"] = "#0F2A2E", ["TipText"] = "#E6F4EE",
                ["Good"] = "#2E6B34", ["Warning"] = "#8A5A00", ["Bad"] = "#B3261E",
            });
            internal static readonly Palette Dark = new Palette(new Dictionary<string, string>
            {
                ["Bg"] = "#0F2A2E", ["Surface"] = "#16383D", ["Surface2"] = "#1D444A",
                ["Field"] = "#0B2225",
                ["Border"] = "#28545B", ["BorderStrong"] = "#6E9399",
                ["Text"] = "#E6F4EE", ["Muted"] = "#9DB8B2", ["Disabled"] = "#86A09B",
                ["Primary"] = "#5FD3B3", ["OnPrimary"] = "#0F2A2E", ["Tint"] = "#143F3F", ["TintBorder"] = "#2A6B66",
                ["Hover"] = "#1A4146", ["Pressed"] = "#22505A",
                ["Accent"] = "#FF6B4A", ["AccentHover"] = "#FF8A6F", ["AccentPressed"] = "#F0532F",
                ["OnAccent"] = "#2A0E06", ["Focus"] = "#FF6B4A",
                ["Thumb"] = "#3A6A70", ["ThumbHover"] = "#6E9399",
                ["TipBg"] = "#0B2225", ["TipText"] = "#E6F4EE",
                ["Good"] = "#8FDB9A", ["Warning"] = "#E3B341", ["Bad"] = "#F9A8A0",
            });
            /// <summary>
            /// A null table selects the system-colour branch of the constructor, and Fill then
            /// leaves XAML unchanged.
            /// </summary>
            internal static readonly Palette System = new Palette(null);

            private readonly Dictionary<string, string> _values;

            /// <summary>
            /// The passed dictionary is kept by reference and extended here, so the derived
            /// close-button keys also become available to Fill.
            /// </summary>
            private Palette(Dictionary<string, string> values)
            {
                if (values != null)
                {
                    // PopupRules.CloseHover works from the palette's Bad, Hover and Text strings;
                    // its Hover and Fore results are stored as extra keys, so the light and dark
                    // tables gain CloseHover and CloseGlyph without listing them.
                    var close = PopupRules.CloseHover(values["Bad"], values["Hover"], values["Text"]);
                    var closeHover = close.Hover;
                    var closeGlyph = close.Fore;
                    values["CloseHover"] = closeHover;
                    values["CloseGlyph"] = closeGlyph;
                }
                _values = values;
                if (values == null)
                {
                    // High-contrast branch: every brush maps to a SystemColors brush, so the UI
                    // follows the user's scheme; several roles share one system brush because the
                    // scheme offers fewer distinct colours.
                    Field = SystemColors.WindowBrush; Bg = SystemColors.WindowBrush;
                    Surface = SystemColors.ControlBrush; Surface2 = SystemColors.ControlBrush;
                    Border = SystemColors.ControlDarkBrush; BorderStrong = SystemColors.WindowTextBrush;
                    Text = SystemColors.WindowTextBrush; Muted = SystemColors.GrayTextBrush;
                    Primary = SystemColors.HighlightBrush; OnPrimary = SystemColors.HighlightTextBrush;
                    Tint = SystemColors.HighlightBrush;
                    Coral = SystemColors.HighlightBrush;
                    Header = SystemColors.ControlBrush; HeaderText = SystemColors.ControlTextBrush;
                    HeaderMuted = SystemColors.ControlTextBrush;
                    Good = SystemColors.WindowTextBrush; Warning = SystemColors.WindowTextBrush;
                    Bad = SystemColors.WindowTextBrush;
                    Paper = SystemColors.WindowBrush; PaperInk = SystemColors.WindowTextBrush;
                    PaperNote = SystemColors.WindowTextBrush; PaperTable = SystemColors.WindowTextBrush;
                    PaperProblem = SystemColors.WindowTextBrush;
                    return;
                }
                Field = Hex(values["Field"]);
                Bg = Hex(values["Bg"]); Surface = Hex(values["Surface"]); Surface2 = Hex(values["Surface2"]);
                Border = Hex(values["Border"]); BorderStrong = Hex(values["BorderStrong"]);
                Text = Hex(values["Text"]); Muted = Hex(values["Muted"]);
                Primary = Hex(values["Primary"]); OnPrimary = Hex(values["OnPrimary"]); Tint = Hex(values["Tint"]);
                // The "Accent" key feeds the Coral brush, while the public Accent property reads
                // Primary; keep the two names apart when editing.
                Coral = Hex(values["Accent"]);
                // Header brushes reuse the window background and text, so the header strip blends
                // with the window in both fixed palettes.
                Header = Bg; HeaderText = Text; HeaderMuted = Muted;
                Good = Hex(values["Good"]); Warning = Hex(values["Warning"]); Bad = Hex(values["Bad"]);
                // The Paper brushes are the same in light and dark, so paper-style content keeps
                // one look whatever the mode.
                Paper = Hex("#FFFFFF"); PaperInk = Hex("#000000");
                PaperNote = Hex("#4F6466"); PaperTable = Hex("#1F5F8B"); PaperProblem = Hex("#B3261E");
            }

            internal Brush Field { get; }
            internal Brush Bg { get; }
            internal Brush Surface { get; }
            internal Brush Surface2 { get; }
            internal Brush Border { get; }
            internal Brush BorderStrong { get; }
            internal Brush Text { get; }
            internal Brush Muted { get; }
            internal Brush Primary { get; }
            internal Brush Coral { get; }
            internal Brush OnPrimary { get; }
            internal Brush Tint { get; }
            internal Brush Header { get; }
            internal Brush HeaderText { get; }
            internal Brush HeaderMuted { get; }
            internal Brush Good { get; }
            internal Brush Warning { get; }
            internal Brush Bad { get; }
            internal Brush Paper { get; }
            internal Brush PaperInk { get; }
            internal Brush PaperNote { get; }
            internal Brush PaperTable { get; }
            internal Brush PaperProblem { get; }

            /// <summary>
            /// Replaces each "{{Key}}" with its hex string, so "{{Bg}}" becomes the Bg value of
            /// this palette; placeholders with no matching key are left as written.
            /// </summary>
            internal string Fill(string xaml)
            {
                foreach (var pair in _values ?? new Dictionary<string, string>())
                    xaml = xaml.Replace("{{" + pair.Key + "}}", pair.Value);
                return xaml;
            }

            /// <summary>
            /// Parses strings such as "#RRGGBB" through ColorConverter and returns a frozen brush;
            /// a malformed string throws during palette construction.
            /// </summary>
            private static Brush Hex(string hex) => Frozen((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Mode and _palette start out matching (Dark) and change only together through SetMode.
        /// </summary>
        public static ThemeMode Mode { get; private set; } = ThemeMode.Dark;
        private static Palette _palette = Palette.Dark;
        /// <summary>
        /// Parsed style dictionaries, one per mode, kept for the life of the process; a failed load
        /// is stored as null, so that mode is not tried again.
        /// </summary>
        private static readonly Dictionary<ThemeMode, ResourceDictionary> Loaded =
            new Dictionary<ThemeMode, ResourceDictionary>();

        /// <summary>True under a high-contrast scheme; the theme then defers to the system colours.</summary>
        public static bool HighContrast => SystemParameters.HighContrast;
        /// <summary>
        /// Any mode other than Dark selects the Light palette. Loaded is not cleared, since it is
        /// keyed by mode, but windows and controls already built keep the brushes and dictionary
        /// they were given.
        /// </summary>
        public static void SetMode(ThemeMode mode)
        {
            Mode = mode;
            _palette = mode == ThemeMode.Dark ? Palette.Dark : Palette.Light;
        }

        /// <summary>
        /// Evaluated on every brush access, so a high-contrast switch is picked up by the next
        /// lookup rather than by elements already created.
        /// </summary>
        private static Palette P => HighContrast ? Palette.System : _palette;

        public static Brush Accent => P.Primary;
        public static Brush Coral => P.Coral;

        /// <summary>A light coral wash of the surface, for marking a mistake.</summary>
        public static Brush CoralWash
            => HighContrast || !(Coral is SolidColorBrush coral && Background is SolidColorBrush background)
            ? Background
            : Frozen(Mix(coral.Color, background.Color, 0.08));
        /// <summary>Ink on the accent fill (selected pill text).</summary>
        public static Brush OnAccent => P.OnPrimary;
        public static Brush HeaderBackground => P.Header;
        public static Brush HeaderText => P.HeaderText;
        public static Brush HeaderMuted => P.HeaderMuted;

        /// <summary>Brushes whose meaning is "the window surface": the theme wash in normal windows,
        /// and the system window brush under high contrast so they recolour together.</summary>
        public static Brush Background => P.Bg;
        public static Brush Surface => P.Surface;
        public static Brush Surface2 => P.Surface2;
        public static Brush Field => P.Field;
        public static Brush Divider => P.Border;
        public static Brush BorderStrong => P.BorderStrong;
        public static Brush Text => P.Text;
        public static Brush Muted => P.Muted;
        public static Brush Good => P.Good;
        public static Brush Warning => P.Warning;
        public static Brush Bad => P.Bad;
        /// <summary>Quiet accent wash: selected toggle pill, tool rows, detail-checked rows.</summary>
        public static Brush Tint => P.Tint;
        public static Brush Paper => P.Paper;
        public static Brush PaperInk => P.PaperInk;
        public static Brush PaperNote => P.PaperNote;
        public static Brush PaperTable => P.PaperTable;
        public static Brush PaperProblem => P.PaperProblem;
        public static Brush PreviewSurround => P.Surface2;

        /// <summary>
        /// High contrast counts as dark for icons even when the system scheme itself is light.
        /// </summary>
        public static IconTone IconTone => Mode == ThemeMode.Dark || HighContrast ? IconTone.OnDark : IconTone.OnLight;

        public const double FontSize = 12.5;
        public const double Gap = 8;
        public static readonly FontFamily UiFont = new FontFamily("Arial");
        public static readonly FontFamily MonoFont = new FontFamily("Arial");

        /// <summary>Wires a dialog to the palette: colours, the widget styles, and title-bar colouring
        /// in the theme's colours.</summary>
        public static void Apply(Window window, bool titleBar = true)
        {
            // Brushes and font are copied onto the window now, so this window does not follow a
            // later SetMode.
            window.Background = Background;
            window.Foreground = Text;
            window.FontFamily = UiFont;
            window.FontSize = FontSize;
            window.UseLayoutRounding = true;
            window.SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
            // The same cached dictionary is merged into every window that calls Apply for this
            // mode, so changes to it reach all of them.
            var styles = Styles();
            if (styles != null) window.Resources.MergedDictionaries.Add(styles);
            // Only under our own palette: the title bar recolours the system caption, and the system
            // caption is the thing a high-contrast user set - leaving it alone is what they asked for.
            if (!HighContrast && Background is SolidColorBrush bg && Text is SolidColorBrush fg)
            {
                // Divider is a nullable Color here; it is handed on as the edge colour only when
                // titleBar is true.
                var edge = (Divider as SolidColorBrush)?.Color;
                // SourceInitialized fires when the native window is created, so Apply must run
                // before the window is shown for the title bar to be styled; the background and
                // text colours are captured now, while Mode is read when the event fires.
                window.SourceInitialized += (s, e) => NativeWindows.StyleTitleBar(
                    window, Mode == ThemeMode.Dark, bg.Color, fg.Color, titleBar ? edge : null);
            }
            // The custom frame needs the parsed styles, so without them, or under high contrast,
            // the window keeps its standard frame.
            if (titleBar && styles != null) WindowFrame.Attach(window, styles);
        }

        /// <summary>Adds the inactive selection brushes in the theme's colours, so an unfocused control's
        /// selection keeps the palette instead of the system default.</summary>
        private static void AddInactiveSelectionBrushes(ResourceDictionary dictionary)
        {
            try
            {
                // Both theme keys are read from the freshly parsed dictionary, so Theme.xaml must
                // define "T.Surface2" and "T.Text" as solid brushes for these entries to appear.
                AddIfAbsent(dictionary, SystemColors.InactiveSelectionHighlightBrushKey, "T.Surface2");
                AddIfAbsent(dictionary, SystemColors.InactiveSelectionHighlightTextBrushKey, "T.Text");
            }
            catch (System.Exception e)
            {
                // A failure here only loses the inactive selection colours; the rest of the style
                // library is still used.
                ZalveRix.Ui.Diagnostics.Log.Warn("Inactive selection colors were not added to the theme: " + e.Message);
            }
        }

        private static void AddIfAbsent(ResourceDictionary dictionary, object key, string themeBrush)
        {
            // An entry already in the dictionary wins; a missing theme key makes the indexer
            // return null, which fails the pattern and skips the key.
            if (dictionary.Contains(key) || dictionary[themeBrush] is not SolidColorBrush brush) return;
            // A fresh frozen copy is stored rather than the theme's own brush object.
            var frozen = new SolidColorBrush(brush.Color);
            frozen.Freeze();
            dictionary[key] = frozen;
        }
        /// <summary>The add-on's shared style library, with the palette substituted into its colours.</summary>
        public static ResourceDictionary Styles()
        {
            // Returns before touching the cache, so leaving high contrast loads or reuses the
            // mode's dictionary on the next call.
            if (HighContrast) return null;
            if (Loaded.TryGetValue(Mode, out ResourceDictionary dictionary)) return dictionary;
            ResourceDictionary result = null;
            try
            {
                using var s = typeof(Theme).Assembly.GetManifestResourceStream("ZalveRix.Ui.Theme.xaml")
                    ?? throw new InvalidOperationException("Theme.xaml is not embedded.");
                using var r = new StreamReader(s);
                // Placeholders are filled before parsing, so the XAML only ever sees literal
                // colours; _palette is used rather than P because high contrast has already
                // returned above.
                result = (ResourceDictionary)XamlReader.Parse(_palette.Fill(r.ReadToEnd()));
                AddInactiveSelectionBrushes(result);
            }
            catch (Exception ex) // windows fall back to the plain system look
            {
                ZalveRix.Ui.Diagnostics.Log.Error("Theme styles could not be loaded; windows use the system look", ex);
            }
            // Stored even when null, so later calls for this mode skip loading and return null
            // straight away.
            Loaded[Mode] = result;
            return result;
        }

        /// <summary>The house style for a control type.</summary>
        public static Style StyleFor(Type type) => Styles()?[type] as Style;

        /// <summary>
        /// Section, Label and Hint copy the current Text or Muted brush at creation time.
        /// </summary>
        public static TextBlock Section(string text) => new TextBlock
        {
            Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Text, Margin = new Thickness(0, 24, 0, 8), TextWrapping = TextWrapping.Wrap,
        };

        public static TextBlock Label(string text) => new TextBlock
        {
            Text = text, Foreground = Text, Margin = new Thickness(0, 8, 0, 4),
            TextWrapping = TextWrapping.Wrap,
        };

        public static TextBlock Hint(string text) => new TextBlock
        {
            Text = text, Foreground = Muted, FontSize = 12, LineHeight = 17,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
        };

        public static Button Button(string text, bool primary = false)
        {
            // The left margin spaces buttons laid out in a horizontal row.
            var b = new Button { Content = text, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
            if (primary)
            {
                // Without the primary style, semibold weight is the only thing that sets the
                // primary button apart.
                if (Styles()?["T.PrimaryButton"] is Style style) b.Style = style;
                else b.FontWeight = FontWeights.SemiBold;
            }
            return b;
        }

        /// <summary>A compact secondary action (+ / - on the detail tool rows).</summary>
        public static Button SmallButton(string text)
        {
            // Built non-primary, then its minimum width is dropped so a one-character caption
            // stays narrow.
            var b = Button(text);
            b.MinWidth = 0;
            if (Styles()?["T.SubtleButton"] is Style style) b.Style = style;
            else b.Padding = new Thickness(8, 0, 8, 0);
            return b;
        }

        /// <summary>Keeps a greyed-out action explained. WPF stops showing the control's tooltip when the
        /// control is disabled, so the reason moves to a disabled-state tip and is put back if the control
        /// comes alive again. The enabled tip is captured before the tooltip service switches on - captured
        /// after, it could already be the reason, and the reason would survive on the live control.</summary>
        public static void ExplainWhenGreyedOut(Button button, string reason)
        {
            if (button is null) throw new ArgumentNullException(nameof(button));
            // May be null, in which case the enabled button shows no tooltip.
            object whenOn = button.ToolTip;
            ToolTipService.SetShowOnDisabled(button, true);
            void SetTip() => button.ToolTip = button.IsEnabled ? whenOn : reason;
            button.IsEnabledChanged += (s, e) => SetTip();
            // Run once now, so a button that is already disabled shows the reason at once instead
            // of waiting for a state change.
            SetTip();
        }

        /// <summary>Makes a real button read as a flat in-window action.</summary>
        public static Button Action(Button button)
        {
            // Action and Toggle leave the control unchanged when the style library is unavailable.
            if (Styles()?["T.ActionButton"] is Style style) button.Style = style;
            return button;
        }

        /// <summary>A tinted SETWISE type pill; outlined and unblended under high contrast.</summary>
        public static Border Chip(string text, Brush color)
        {
            Brush fill;
            // The fill is 16% of the chip colour blended into the background; with colour R=100
            // and background R=200 this gives 100*0.16 + 200*0.84 = 184. The cast to
            // SolidColorBrush holds here because the fixed palettes build Bg with Hex.
            if (color is SolidColorBrush c && !HighContrast)
                fill = Frozen(Mix(c.Color, ((SolidColorBrush)Background).Color, 0.16));
            else fill = Background;
            // Under high contrast there is no blended fill, so a 1-pixel border in the chip colour
            // outlines the pill instead.
            return new Border
            {
                Background = fill, BorderBrush = color,
                BorderThickness = new Thickness(HighContrast ? 1 : 0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                    { Text = text, Foreground = color, FontWeight = FontWeights.SemiBold, FontSize = 11.5 },
            };
        }

        /// <summary>The fixed title strip (icon + title + blurb) shown above a dialog's content.</summary>
        /// <param name="extra">An optional control added under the blurb.</param>
        public static Border Header(string product, string title, string description, ImageSource icon,
                                    UIElement extra = null, bool wrap = false, UIElement right = null)
        {
            // Icon and right element are docked and added before the text stack, so the stack, as
            // the last child, fills the space between them.
            var row = new DockPanel { Margin = new Thickness(24, 16, 24, 16) };
            if (icon != null)
            {
                var box = new Border
                {
                    Width = 44, Height = 44, CornerRadius = new CornerRadius(10),
                    Background = HighContrast ? Background : Tint,
                    Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center,
                    Child = new Image
                    {
                        Source = icon, Width = 32, Height = 32,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                DockPanel.SetDock(box, Dock.Left);
                row.Children.Add(box);
            }
            if (right != null)
            {
                DockPanel.SetDock(right, Dock.Right);
                row.Children.Add(right);
            }
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = HeaderText,
            });
            // Unwrapped descriptions stay on one line with an ellipsis, and the full text moves
            // into the tooltip so nothing is lost.
            text.Children.Add(new TextBlock
            {
                Text = description, Foreground = HeaderMuted, Margin = new Thickness(0),
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                ToolTip = wrap ? null : description,
            });
            if (extra != null) text.Children.Add(extra);
            row.Children.Add(text);
            var header = new Border { Background = HeaderBackground, Child = row };
            // Docked to the top, so the caller is expected to place the header in a DockPanel;
            // AboutHeader, ButtonBar and Header all follow this pattern.
            DockPanel.SetDock(header, Dock.Top);
            return header;
        }

        /// <summary>About's masthead: the wordmark, then the product tile and name, then the version beside
        /// a subtitle, and an optional warning underneath.</summary>
        public static Border AboutHeader(string product, string version, string subtitle, string warning)
        {
            var column = new StackPanel { Margin = new Thickness(32, 24, 32, 8) };

            // The wordmark's dark variant is used only under the dark palette; high contrast gets
            // the light variant.
            var wordmark = BrandMark.Wordmark(26, Mode == ThemeMode.Dark && !HighContrast);
            wordmark.HorizontalAlignment = HorizontalAlignment.Left;
            column.Children.Add(wordmark);

            var nameLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 24, 0, 8) };
            nameLine.Children.Add(new Image
            {
                Source = ProductIcon.Tile(), Width = 44, Height = 44, Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center, ToolTip = product,
            });
            nameLine.Children.Add(new TextBlock
            {
                Text = product, FontSize = 28, FontWeight = FontWeights.SemiBold,
                Foreground = HeaderText, VerticalAlignment = VerticalAlignment.Center,
            });
            column.Children.Add(nameLine);

            // The WrapPanel lets the subtitle drop below the version pill when the window is
            // narrow.
            var pair = new WrapPanel();
            pair.Children.Add(new Border
            {
                Background = HighContrast ? Background : Tint,
                CornerRadius = new CornerRadius(11), Margin = new Thickness(0, 0, 12, 4),
                Padding = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = version, FontFamily = MonoFont, FontSize = 12, Foreground = Accent },
            });
            pair.Children.Add(new TextBlock
            {
                Text = subtitle, Foreground = HeaderMuted, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4),
            });
            column.Children.Add(pair);
            // An empty or null warning adds no line at all, so no blank space is left under the
            // subtitle.
            if (!string.IsNullOrEmpty(warning)) column.Children.Add(new TextBlock
            {
                Text = warning, Foreground = Bad, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            });

            var header = new Border { Background = HeaderBackground, Child = column };
            DockPanel.SetDock(header, Dock.Top);
            return header;
        }

        public static void DetailRow(Grid grid, string label, string value, bool mono = false)
        {
            // The new row index equals the current row count, so each call appends one Auto-height
            // row below the last.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock
            {
                Text = label, Foreground = Muted, Margin = new Thickness(0, 4, 12, 4),
            };
            // A borderless read-only TextBox is used instead of a TextBlock so the value can be
            // selected and copied.
            var v = new TextBox
            {
                Text = value, IsReadOnly = true, BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, Padding = new Thickness(0), MinHeight = 0,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4),
            };
            if (mono) { v.FontFamily = MonoFont; v.FontSize = 12; }
            // The label goes to column 0 and the value to column 1; the caller supplies the grid's
            // column definitions.
            Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
            grid.Children.Add(l); grid.Children.Add(v);
        }

        /// <summary>
        /// The outline appears only under high contrast, where the fill is a system brush and may
        /// not stand apart from the window.
        /// </summary>
        public static Border Card(UIElement content) => new Border
        {
            Background = Surface, BorderBrush = Divider, BorderThickness = new Thickness(HighContrast ? 1 : 0),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(20, 8, 20, 20),
            Margin = new Thickness(0, 0, 0, 16), Child = content,
        };

        /// <summary>A CheckBox shaped as an on/off switch.</summary>
        public static CheckBox Toggle(CheckBox box)
        {
            if (Styles()?["T.Toggle"] is Style style) box.Style = style;
            return box;
        }

        /// <summary>Segmented control from radio buttons: the selected pill is accent-filled.</summary>
        public static Border Segmented(params RadioButton[] options)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var style = Styles()?["T.Segment"] as Style;
            foreach (var o in options)
            {
                if (style != null) o.Style = style;
                o.Margin = new Thickness(0);
                row.Children.Add(o);
            }
            return new Border
            {
                Background = style != null ? Surface2 : Brushes.Transparent,
                CornerRadius = new CornerRadius(18), Padding = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Left, Child = row,
            };
        }

        public static Border ButtonBar(UIElement buttons, UIElement status = null)
        {
            var dock = new DockPanel { Margin = new Thickness(24, 16, 24, 16) };
            // Buttons are docked right and added first, so the optional status element, as the
            // last child, fills the remaining space on the left.
            DockPanel.SetDock(buttons, Dock.Right);
            if (buttons is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            dock.Children.Add(buttons);
            if (status != null) dock.Children.Add(status);
            var bar = new Border
            {
                Background = Surface, BorderBrush = Divider, BorderThickness = new Thickness(0, HighContrast ? 1 : 0, 0, 0),
                Child = dock,
            };
            DockPanel.SetDock(bar, Dock.Bottom);
            return bar;
        }

        /// <summary>
        /// Per-channel weighted average, rounded; amountOfA is the weight of a and is expected in
        /// 0..1 (the callers here pass 0.08 and 0.16). The result is always opaque, since FromRgb
        /// sets alpha to 255.
        /// </summary>
        internal static Color Mix(Color a, Color b, double amountOfA) => Color.FromRgb(
            (byte)Math.Round(a.R * amountOfA + b.R * (1 - amountOfA)),
            (byte)Math.Round(a.G * amountOfA + b.G * (1 - amountOfA)),
            (byte)Math.Round(a.B * amountOfA + b.B * (1 - amountOfA)));

        /// <summary>
        /// Freezing makes the brush immutable, so one instance can be shared by every element that
        /// uses it.
        /// </summary>
        internal static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
