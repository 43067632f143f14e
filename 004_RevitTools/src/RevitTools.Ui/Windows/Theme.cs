using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Popups;

namespace RevitTools.Ui.Windows;

/// <summary>
/// Static state for every window in the suite. Each getter reads the current mode and contrast
/// setting when called, so a control built before a mode change or a contrast switch keeps the
/// brushes it was given.
/// </summary>
public static class Theme
{
    public const double FontSize = 12.5;
    /// <summary>
    /// The spacing unit the layout is built from. For example, Gap * 3 gives 24 and Gap / 2 gives
    /// 4.
    /// </summary>
    public const double Gap = 8d;
    public const double LinkMinHeight = 24d;

    private static Palette _palette = Palette.Dark;
    private static readonly Dictionary<ThemeMode, ResourceDictionary> Loaded = [];

    public static ThemeMode Mode { get; private set; } = ThemeMode.Dark;

    public static readonly FontFamily UiFont = new("Arial");
    public static readonly FontFamily MonoFont = new("Arial");

    public static bool HighContrast => SystemParameters.HighContrast;

    public static void SetMode(ThemeMode mode)
    {
        Mode = mode;
        // Mode and _palette change together, so the Loaded cache key and the palette that filled
        // the cached XAML always agree. The cache is not cleared, and each mode keeps the
        // dictionary parsed for it.
        _palette = mode == ThemeMode.Dark ? Palette.Dark : Palette.Light;
    }

    // High contrast replaces the theme colors with system colors, so the
    // accessibility setting wins over the housewide palette everywhere it's read.
    private static Palette P => HighContrast ? Palette.System : _palette;

    public static Brush Accent => P.Primary;
    public static Brush Coral => P.Coral;
    public static Brush CoralWash
    {
        get
        {
            // An 8% coral wash over the background. On the dark palette, #FF6B4A over #0F2A2E
            // gives about #222F30: red is 255·0.08 + 15·0.92 = 34.2, rounded to 34. Each call
            // allocates a new frozen brush.
            if (!HighContrast && Coral is SolidColorBrush c && Background is SolidColorBrush bg)
                return Frozen(Mix(c.Color, bg.Color, 0.08));
            return Background;   // High contrast: Coral is a system color and the wash hides focus.
        }
    }
    public static Brush OnAccent => P.OnPrimary;
    public static Brush HeaderBackground => P.Header;
    public static Brush HeaderText => P.HeaderText;
    public static Brush HeaderMuted => P.HeaderMuted;
    public static Brush Background => P.Bg;
    public static Brush Surface => P.Surface;
    public static Brush Surface2 => P.Surface2;
    public static Brush Divider => P.Border;
    public static Brush BorderStrong => P.BorderStrong;
    public static Brush Text => P.Text;
    public static Brush Muted => P.Muted;
    public static Brush Good => P.Good;
    public static Brush Warning => P.Warning;
    public static Brush Bad => P.Bad;
    public static Brush Field => P.Field;
    public static Brush Focus => P.Focus;
    public static Brush Tint => P.Tint;
    public static Brush Paper => P.Paper;
    // There is no separate band color anymore; this keeps callers working while the zebra keeps its own light-theme meaning.
    public static Brush Band => P.Surface2;

    // Markers drawn inside your own artwork. Match the words they sit next to.
    public static IconTone IconTone =>
        Mode != ThemeMode.Dark && !HighContrast ? IconTone.OnLight : IconTone.OnDark;

    // Every window the suite shows looks the same, in light or dark.
    public static void Apply(Window window, bool titleBar = true)
    {
        window.Background = Background;
        window.Foreground = Text;
        window.FontFamily = UiFont;           // Font setting, not a palette value.
        window.FontSize = FontSize;
        window.UseLayoutRounding = true;
        window.SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);

        // Every window merges the same cached instance, or nothing when Styles returns null.
        ResourceDictionary theme = Styles();   // null in high contrast
        if (theme != null)
            window.Resources.MergedDictionaries.Add(theme);

        // The title bar takes the window's own colors, and its edge the divider's.
        if (!HighContrast && Background is SolidColorBrush bg && Text is SolidColorBrush fg)
        {
            // The colors are captured now, but Mode is read only when SourceInitialized fires, so
            // it takes the mode current at that moment. There is no edge color when titleBar is
            // false.
            Color? edge = titleBar && Divider is SolidColorBrush b ? b.Color : null;
            window.SourceInitialized += (_, _) => NativeWindows.StyleTitleBar(window, Mode == ThemeMode.Dark, bg.Color, fg.Color, edge);
        }
        if (titleBar)
            WindowFrame.Attach(window);
    }

    // For the few places icon artwork carries its colors in writing.
    internal static string FillPalette(string xaml) => _palette.Fill(xaml);

    // Without these two system keys an unfocused selection paints in the system highlight, off the palette.
    // Map both to the dictionary's own ramp colors.
    private static void AddInactiveSelectionBrushes(ResourceDictionary dictionary)
    {
        try
        {
            AddIfAbsent(dictionary, SystemColors.InactiveSelectionHighlightBrushKey, "T.Surface2");
            AddIfAbsent(dictionary, SystemColors.InactiveSelectionHighlightTextBrushKey, "T.Text");
        }
        catch (System.Exception e)
        {
            // The inactive selection color isn't worth losing the theme for.
            Log.Warn("Inactive selection colors were not added to the theme: " + e.Message);
        }
    }

    private static void AddIfAbsent(ResourceDictionary dictionary, object key, string themeBrush)
    {
        // The ResourceDictionary indexer yields null for a missing key, so an absent theme brush
        // makes this a no-op rather than an error. A key the XAML already defines is left alone.
        if (dictionary.Contains(key) || dictionary[themeBrush] is not SolidColorBrush brush)
            return;
        // The copy is a frozen brush of the same color, stored under the system key.
        SolidColorBrush copy = new(brush.Color);
        copy.Freeze();
        dictionary[key] = copy;
    }

    public static ResourceDictionary Styles()
    {
        // The Windows accessibility colors win: in contrast mode the merged
        // dictionary's literal colors would paint over the system colors.
        if (HighContrast)
            return null;

        // One dictionary per palette, parsed once; every window merges the same instance.
        if (Loaded.TryGetValue(Mode, out ResourceDictionary cached))
            return cached;

        // This stays null on failure, and the null is cached below.
        ResourceDictionary dictionary = null;
        try
        {
            using Stream stream = typeof(Theme).Assembly.GetManifestResourceStream("RevitTools.Ui.Theme.xaml")
                ?? throw new InvalidOperationException("Theme.xaml is not embedded.");
            using StreamReader reader = new(stream);
            // The placeholders are filled before parsing, so the embedded XAML holds {{Key}}
            // tokens, not colors.
            dictionary = (ResourceDictionary)XamlReader.Parse(_palette.Fill(reader.ReadToEnd()));
            AddInactiveSelectionBrushes(dictionary);
        }
        catch (System.Exception e)
        {
            // No theme is worth closing the window over; it shows in the system look.
            Log.Error("Theme styles could not be loaded; windows use the system look", e);
        }
        // A null result is cached too, so a theme that failed to parse is not retried for this
        // mode. Every later Styles call for it returns null and the callers fall back to their
        // unstyled paths.
        Loaded[Mode] = dictionary;
        return dictionary;
    }

    // The explicit styles for the types WPF otherwise restyles by the Aero theme, which is what made the text boxes
    // and the sidebar come out hairline thin. Null in high contrast.
    public static Style StyleFor(System.Type type) => Styles()?[type] as Style;

    public static TextBlock Section(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Foreground = Text,
        Margin = new Thickness(0, 24, 0, 8),
        TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = Text,
        Margin = new Thickness(0, 8, 0, 4),
        TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = Muted,
        FontSize = 12,
        LineHeight = 17,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0),
    };

    public static Button Button(string text, bool primary = false)
    {
        // A minimum width of 80, and an 8 left margin so buttons placed side by side space
        // themselves.
        Button button = new() { Content = text, MinWidth = Gap * 10, Margin = new Thickness(Gap, 0, 0, 0) };
        if (primary && Styles()?["T.PrimaryButton"] is Style style)
            button.Style = style;                // Coral, the only filled control in the app
        else if (primary)
            button.FontWeight = FontWeights.SemiBold;
        return button;
    }

    // A dialog's footer button: taller, with larger text and wider padding. A destructive one that is not the
    // primary action reads in the bad color.
    public static Button DialogButton(string text, bool coral = false, bool destructive = false)
    {
        // The coral flag is passed as primary.
        Button button = Button(text, coral);
        button.MinHeight = 32;
        button.FontSize = 13;
        button.Padding = new Thickness(16, 4, 16, 4);
        // A coral button keeps its own foreground even when destructive.
        if (destructive && !coral)
            button.Foreground = Bad;
        AutomationProperties.SetName(button, text);
        return button;
    }

    // The ring a focused card draws, sized so it is the same width on the tall control and every link inside it.
    public static FrameworkElement FocusRing(Button button, double radius = 20)
    {
        // Under high contrast the bare button comes back with the system focus visual. Otherwise
        // the caller must add the returned host, because the button now has the Grid as its parent
        // and WPF allows only one.
        if (HighContrast)
            return button;
        button.FocusVisualStyle = null;
        Rectangle ring = new()
        {
            Stroke = Focus,
            StrokeThickness = 2,
            RadiusX = radius,
            RadiusY = radius,
            Margin = new Thickness(-Gap / 2),
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
        };
        // This binds to keyboard focus only, so a mouse click does not show the ring. The
        // converter collapses the ring when the value is false.
        ring.SetBinding(UIElement.VisibilityProperty, new Binding("IsKeyboardFocused")
        {
            Source = button,
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter(),
        });
        Grid host = new() { VerticalAlignment = VerticalAlignment.Center };
        host.Children.Add(button);
        // The ring is added after the button so it draws on top. It is not hit-testable, so clicks
        // still reach the button.
        host.Children.Add(ring);
        return host;
    }

    public static Button Link(string text, double size = 12.5)
    {
        Button button = SmallButton(text);
        // These local values are set after SmallButton may have applied a style, and local values
        // override the style's setters.
        button.Foreground = Accent;
        button.FontSize = size;
        button.MinHeight = 24;
        button.Margin = new Thickness(0);
        button.Padding = new Thickness(Gap, 0, Gap, 0);
        // A bare link is styled like any other button. Give it its own face, and the outline that says it is clickable.
        button.Background = System.Windows.Media.Brushes.Transparent;
        button.BorderBrush = Accent;
        button.BorderThickness = new Thickness(1);
        button.Cursor = System.Windows.Input.Cursors.Hand;
        AutomationProperties.SetName(button, text);
        return button;
    }

    public static Button SmallButton(string text)
    {
        Button button = Button(text);
        // This undoes the 80 minimum width that Button sets.
        button.MinWidth = 0;
        if (Styles()?["T.SubtleButton"] is Style style)
            button.Style = style;
        else
            button.Padding = new Thickness(Gap, 0, Gap, 0);
        return button;
    }

    public static Button Action(Button button)
    {
        if (Styles()?["T.ActionButton"] is Style style)
            button.Style = style;                // The article's plain action button.
        return button;
    }

    // A small rounded tag for a source, status or channel, in the color that names it.
    public static Border Chip(string text, Brush color)
    {
        // When not in high contrast, P is a hex palette, so Background is a SolidColorBrush and
        // the cast holds. The fill is 16% of the chip color over the background.
        Brush background = color is SolidColorBrush c && !HighContrast
            ? Frozen(Mix(c.Color, ((SolidColorBrush)Background).Color, 0.16))
            : Background;
        return new Border
        {
            Background = background,
            BorderBrush = color,
            BorderThickness = new Thickness(HighContrast ? 1 : 0),
            CornerRadius = new CornerRadius(Gap * 1.25),
            Padding = new Thickness(Gap, 0, Gap, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                Foreground = color,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11.5,
            },
        };
    }

    // A window header: the icon in a soft tile, the title and description, and any extra control under the description.
    public static Border Header(string product, string title, string description, ImageSource icon,
        UIElement extra = null, bool wrap = false, UIElement right = null)
    {
        // Match the article header: a 44px soft tile holding a 32px mark beside a heading and a plain dimmer description.
        DockPanel layout = new() { Margin = new Thickness(Gap * 3, Gap * 2, Gap * 3, Gap * 2) };
        // DockPanel fills its last child with the remaining space, so the tile and the right-hand
        // element must be added before the text stack.
        if (icon != null)
        {
            Border tile = new()
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(Gap * 1.25),
                Background = HighContrast ? Background : Tint,
                Margin = new Thickness(0, 0, Gap * 2, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Image { Source = icon, Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            DockPanel.SetDock(tile, Dock.Left);
            layout.Children.Add(tile);
        }
        if (right != null)
        {
            DockPanel.SetDock(right, Dock.Right);
            layout.Children.Add(right);
        }

        StackPanel stack = new() { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = HeaderText });
        stack.Children.Add(new TextBlock
        {
            Text = description,
            Foreground = HeaderMuted,
            Margin = new Thickness(0),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            ToolTip = wrap ? null : description,
        });
        if (extra != null)
            stack.Children.Add(extra);
        layout.Children.Add(stack);

        Border header = new()
        {
            Background = HeaderBackground,
            Child = layout,
            // No bottom strip, the publish destination doesn't show one.
        };
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }

    // The about window header: the wordmark, the product beside its tile, the version and subtitle line,
    // then an optional warning. No soft tile, that belongs to the in-tool windows.
    public static Border AboutHeader(string product, string version, string subtitle, string warning)
    {
        StackPanel stack = new() { Margin = new Thickness(Gap * 4, Gap * 3, Gap * 4, Gap) };
        // Reverse on the dark header, forward on the light one, exactly like the common header.
        // WPF can't reverse an inline image, so the dark form is the bundled white wordmark.
        Image wordmark = BrandMark.Wordmark(26, Mode == ThemeMode.Dark && !HighContrast);
        wordmark.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(wordmark);

        StackPanel titleLine = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, Gap * 3, 0, Gap) };
        // Same tile as the window's title bar, drawn from its own vectors so it can't drift from Revit's.
        titleLine.Children.Add(new Image
        {
            Source = ProductIcon.Tile(),
            Width = 44,
            Height = 44,
            Margin = new Thickness(0, 0, Gap * 1.5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = product,
        });
        titleLine.Children.Add(new TextBlock { Text = product, FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = HeaderText, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(titleLine);

        // A WrapPanel lets the subtitle drop below the version chip when the window is narrow.
        WrapPanel line = new();
        line.Children.Add(new Border
        {
            Background = HighContrast ? Background : Tint,
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(Gap, Gap / 2, Gap, Gap / 2),
            Margin = new Thickness(0, 0, Gap * 1.5, Gap / 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = version, FontFamily = MonoFont, FontSize = 12, Foreground = Accent },
        });
        line.Children.Add(new TextBlock
        {
            Text = subtitle,
            Foreground = HeaderMuted,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, Gap / 2),
        });
        stack.Children.Add(line);

        // A null or empty warning adds nothing.
        if (!string.IsNullOrEmpty(warning))
        {
            stack.Children.Add(new TextBlock
            {
                Text = warning,
                Foreground = Bad,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, Gap, 0, 0),
            });
        }

        Border header = new()
        {
            Background = HeaderBackground,
            Child = stack,
            // No bottom strip, the publish destination doesn't show one.
        };
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }

    public static void DetailRow(Grid grid, string label, string value, bool mono = false)
    {
        // The new row's index is the count before adding, so each call appends one row. The value
        // goes in column 1, so the grid needs a second column.
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TextBlock name = new() { Text = label, Foreground = Muted, Margin = new Thickness(0, Gap / 2, Gap * 1.5, Gap / 2) };
        // Selectable but looks like a label, which is how the article's copy fields read.
        TextBox val = new() { Text = value, IsReadOnly = true, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(0), MinHeight = 0, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, Gap / 2, 0, Gap / 2) };
        if (mono)
        {
            val.FontFamily = MonoFont;
            val.FontSize = 12;
        }
        Grid.SetRow(name, row);
        Grid.SetRow(val, row);
        Grid.SetColumn(val, 1);
        grid.Children.Add(name);
        grid.Children.Add(val);
    }

    // The rounded panel the article puts every section on, on the page background, no border.
    public static Border Card(UIElement content) => new()
    {
        Background = Surface,
        BorderBrush = Divider,
        BorderThickness = new Thickness(HighContrast ? 1 : 0),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(20, Gap, 20, 20),
        Margin = new Thickness(0, 0, 0, 16),
        Child = content,
    };

    public static CheckBox Toggle(CheckBox box)
    {
        if (Styles()?["T.Toggle"] is Style style)
            box.Style = style;
        // Without this the check is a dark box sitting on a dark panel. Under contrast
        // mode the base control already draws the system colors itself.
        return box;
    }

    public static Border Segmented(params RadioButton[] options)
    {
        // The article's mode buttons run in one pill, the group's first and last rounded.
        StackPanel stack = new() { Orientation = Orientation.Horizontal };
        Style segment = Styles()?["T.Segment"] as Style;
        foreach (RadioButton option in options)
        {
            // Without the style the options stay plain radio buttons on a transparent background.
            if (segment != null)
                option.Style = segment;
            option.Margin = new Thickness(0);
            stack.Children.Add(option);
        }
        return new Border
        {
            Background = segment != null ? Surface2 : System.Windows.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = stack,
        };
    }

    // A row of buttons at the right, with an optional status filling the rest of the row on the left.
    public static Border ButtonBar(UIElement buttons, UIElement status = null)
    {
        // The article's footer bar, a touch taller and more generous to the user.
        DockPanel row = new() { Margin = new Thickness(Gap * 3, Gap * 2, Gap * 3, Gap * 2) };
        // The buttons are docked right and added first, so the undocked status, added last, fills
        // the rest of the row.
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(buttons);
        if (status != null)
            row.Children.Add(status);
        Border bar = new()
        {
            Background = Surface,
            BorderBrush = Divider,
            BorderThickness = new Thickness(0, HighContrast ? 1 : 0, 0, 0),
            Child = row,
        };
        DockPanel.SetDock(bar, Dock.Bottom);
        return bar;
    }

    /// <summary>
    /// amountOfA must be within 0..1, or a channel can leave the byte range before the cast. For
    /// example, Mix(255, 15, 0.5) gives 135 in that channel.
    /// </summary>
    internal static Color Mix(Color a, Color b, double amountOfA) => Color.FromRgb(
        (byte)System.Math.Round(a.R * amountOfA + b.R * (1 - amountOfA)),
        (byte)System.Math.Round(a.G * amountOfA + b.G * (1 - amountOfA)),
        (byte)System.Math.Round(a.B * amountOfA + b.B * (1 - amountOfA)));

    internal static Brush Frozen(Color color) { SolidColorBrush brush = new(color); brush.Freeze(); return brush; }

    private sealed class Palette
    {
        // The resource keys the theme has always exposed. Null only for the high contrast palette, which has no ramp of its own.
        private readonly Dictionary<string, string> _values;

        private Palette(Dictionary<string, string> values)
        {
            _values = values;
            // A null map means system brushes, which follow the Windows contrast colors. Fill then
            // changes nothing.
            if (values == null)
            {
                Bg = SystemColors.WindowBrush; Surface = SystemColors.ControlBrush; Surface2 = SystemColors.ControlBrush;
                Border = SystemColors.ControlDarkBrush; BorderStrong = SystemColors.WindowTextBrush;
                Text = SystemColors.WindowTextBrush; Muted = SystemColors.GrayTextBrush;
                Primary = SystemColors.HighlightBrush; OnPrimary = SystemColors.HighlightTextBrush; Tint = SystemColors.HighlightBrush;
                Coral = SystemColors.HighlightBrush; Header = SystemColors.ControlBrush; HeaderText = SystemColors.ControlTextBrush;
                HeaderMuted = SystemColors.ControlTextBrush; Good = SystemColors.WindowTextBrush; Warning = SystemColors.WindowTextBrush;
                Bad = SystemColors.WindowTextBrush; Paper = SystemColors.WindowBrush; Field = SystemColors.WindowBrush;
                Focus = SystemColors.HighlightBrush;
                return;
            }
            // Built once, as frozen brushes, so a style or a resource lookup is all a window ever costs.
            Bg = Hex(_values["Bg"]);
            Surface = Hex(values["Surface"]);
            Surface2 = Hex(values["Surface2"]);
            Border = Hex(values["Border"]);
            BorderStrong = Hex(values["BorderStrong"]);
            Text = Hex(values["Text"]);
            Muted = Hex(values["Muted"]);
            Primary = Hex(values["Primary"]);
            OnPrimary = Hex(values["OnPrimary"]);
            Tint = Hex(values["Tint"]);
            Coral = Hex(values["Accent"]);
            // The header shares the window background, and its text shares the body text colors.
            Header = Bg;
            HeaderText = Text;
            HeaderMuted = Muted;
            Good = Hex(values["Good"]);
            Warning = Hex(values["Warning"]);
            Bad = Hex(values["Bad"]);
            // Paper is white in both light and dark.
            Paper = Hex("#FFFFFF");
            Field = Hex(values["Field"]);
            Focus = Hex(values["Focus"]);
        }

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
        internal Brush Field { get; }
        internal Brush Focus { get; }

        internal string Fill(string xaml)
        {
            if (_values != null)
            {
                // CloseHover and CloseGlyphHover are not keys in the map, so they have to be
                // replaced here, before the loop. The loop would leave them untouched.
                bool onBad = Contrast.CloseHoverUsesBad(_values["Bad"]);
                xaml = xaml.Replace("{{CloseHover}}", onBad ? _values["Bad"] : _values["Hover"])
                           .Replace("{{CloseGlyphHover}}", onBad ? "#FFFFFF" : _values["Text"]);
            }
            // Keys that no brush uses, such as Disabled, Thumb or TipBg, reach the theme only
            // through this substitution.
            foreach (var pair in _values ?? [])
                xaml = xaml.Replace("{{" + pair.Key + "}}", pair.Value);
            return xaml;
        }
        /// <summary>
        /// A #RRGGBB string converts with full opacity.
        /// </summary>
        private static Brush Hex(string hex) => Theme.Frozen((Color)ColorConverter.ConvertFromString(hex));

        internal static readonly Palette Light = new(new Dictionary<string, string>
        {
            ["Bg"] = "#FFFFFF", ["Surface"] = "#F2F8F5", ["Surface2"] = "#E3EFEA", ["Field"] = "#FFFFFF",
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

        internal static readonly Palette Dark = new(new Dictionary<string, string>
        {
            ["Bg"] = "#0F2A2E", ["Surface"] = "#16383D", ["Surface2"] = "#1D444A", ["Field"] = "#0B2225",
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

        internal static readonly Palette System = new(null);
    }
}
