using System.Windows;
using System.Windows.Controls;
#if UI_ACCESSIBILITY // no ZalveRix.Ui.Accessibility namespace exists: AccessKeys stands in ZalveRix.Ui.Windows (NoticeCard.cs)
using ZalveRix.Ui.Accessibility;
#endif
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// The one window every Setwise surface uses: a title bar that belongs to this app rather than to
/// the modeler, a settings pane, a main pane, and one row of buttons, wired up the same way
/// everywhere so accessibility, keys, theme, and focus come out identically.
/// </summary>
public class SetwiseWindow : Window
{
    public const string ProductName = "Setwise";

    private readonly DockPanel _root;
    private readonly StackPanel _buttons;
    private readonly Grid _body;
    private readonly ContentControl _left;
    private readonly ContentControl _right;
    private readonly TextBlock _status;
    private Border? _leftBorder;

    protected SetwiseWindow(nint owner, string title, string description, IconKind icon, string[]? steps = null)
    {
        Title = (ProductName + ": " + title);
        Icon = Icons.Vector(icon, Theme.IconTone);
        Theme.Apply(this, titleBar: true);
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.CanResize;
        NativeWindows.CentreOnOwner(this, owner);
        Width = 1000;
        Height = WindowLayout.OpeningHeight(SystemParameters.WorkArea.Height, 500, 860);

        MinWidth = 740; MinHeight = 500;
        // Hung over whatever this window was opened from, so they move, minimise, and close as one.
        NativeWindows.SetOwner(this, owner);
        AccessKeys.Attach(this);

        _root = new DockPanel { LastChildFill = true };
        _buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        _body = new Grid();
        _left = new ContentControl();
        _right = new ContentControl();
        _status = new TextBlock
        {
            Foreground = Theme.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var help = Theme.SmallButton("Help");
        help.Margin = new Thickness(16, 0, 0, 0);
        help.VerticalAlignment = VerticalAlignment.Center;
        help.ToolTip = "Opens the Setwise for AutoCAD quick start in your browser (F1): https://velvifen.com/help/setwise-autocad";
        System.Windows.Automation.AutomationProperties.SetAutomationId(help, "ZalveRix.Help");
        help.Click += (s, e) => OpenHelp();
        _root.Children.Add(Theme.Header(ProductName, title, description, Icons.Vector(icon, Theme.IconTone), right: help));

        if (steps is { Length: > 0 })
        {
            Steps = new StepGuide(steps);
            DockPanel.SetDock(Steps, Dock.Top);
            _root.Children.Add(Steps);
        }
        var statusBar = new DockPanel { LastChildFill = true };
        statusBar.Children.Add(_status);
        _root.Children.Add(Theme.ButtonBar(_buttons, statusBar));

        // Help can also be reached with the keyboard, from anywhere in this window.
        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == System.Windows.Input.Key.F1) { e.Handled = true; OpenHelp(); }
        };

        _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340), MinWidth = 280 });
        _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var settingsScroll = new ScrollViewer
        {
            Content = _left,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(24, 0, 24, 24),
        };
        var leftBorder = new Border
        {
            Background = Theme.Surface,
            CornerRadius = new CornerRadius(0, 10, 0, 0),
            Child = settingsScroll,
        };
        _leftBorder = leftBorder;
        Grid.SetColumn(leftBorder, 0);
        var mainBorder = new Border { Padding = new Thickness(24, 16, 24, 24), Child = _right };
        Grid.SetColumn(mainBorder, 1);
        _body.Children.Add(leftBorder);
        _body.Children.Add(mainBorder);

        _root.Children.Add(_body);
        Content = _root;

        // Each of these windows is built a new time every open, so without this a person arranges the
        // toolbar to taste, reopens it, and gets the default size back; size-to-content windows skip it.
        SourceInitialized += (s, e) => RestoreSize();
        Closing += (s, e) => RememberSize();
    }

    /// <summary>The key <see cref="WindowMemory"/> files this window's size under.</summary>
    private string MemoryKind => GetType().FullName ?? GetType().Name;

    private void RestoreSize()
    {
        if (SizeToContent != SizeToContent.Manual || ResizeMode != ResizeMode.CanResize) return;
        var kept = WindowMemory.Find(MemoryKind);
        if (kept is null) return;
        Width = WindowMemory.Fit(kept.Width, Width, MinWidth, SystemParameters.WorkArea.Width);
        Height = WindowMemory.Fit(kept.Height, Height, MinHeight, SystemParameters.WorkArea.Height);
        if (kept.Maximized) WindowState = System.Windows.WindowState.Maximized;
    }

    private void RememberSize()
    {
        if (SizeToContent != SizeToContent.Manual || ResizeMode != ResizeMode.CanResize) return;
        if (WindowState == System.Windows.WindowState.Minimized) return;
        bool maximized = WindowState == System.Windows.WindowState.Maximized;
        // Restore bounds when maximised, so reopening restores a sane window rather than a full-screen one.
        Rect bounds = maximized ? RestoreBounds : new Rect(0, 0, ActualWidth, ActualHeight);
        WindowMemory.Remember(MemoryKind, maximized, bounds.IsEmpty ? 0 : bounds.Width, bounds.IsEmpty ? 0 : bounds.Height);
    }

    /// <summary>Opens the help article for this tool, falling back to a line we can still show.</summary>
    protected void OpenHelp()
    {
        if (!WebLinks.Open("https://velvifen.com/help/setwise-autocad"))
            SetStatus(HelpFallback, Theme.Warning);
    }

    public const string HelpFallback = "Open velvifen.com/help/setwise-autocad in your browser for the quick start.";

    /// <summary>
    /// A surface that has no settings pane turns to this, so the main pane is allowed to take the
    /// whole window. Only ever drops the left pane, never keeps an empty one.
    /// </summary>
    protected void UseOnePane()
    {
        _body.ColumnDefinitions[0].Width = new GridLength(0);
        _body.ColumnDefinitions[0].MinWidth = 0;
        if (_leftBorder is not null) _leftBorder.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Puts the rare options behind a disclosure, so the pane opens on what people actually use.
    /// Each surface keeps its controls; it decides which half of them earn a place by default.
    /// </summary>
    protected static Expander MoreOptions(string whatIsInside, UIElement content)
    {
        var body = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(content);
        // The header says what is inside, so it can be read before the expander is opened.
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "More options", FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = whatIsInside, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap });
        return new Expander
        {
            Header = header,
            ToolTip = whatIsInside,
            Margin = new Thickness(0, 12, 0, 0),
            Content = body,
        };
    }

    /// <summary>Shared step guide; null when the window was opened without steps.</summary>
    protected StepGuide? Steps { get; }

    protected void SetSettings(UIElement content) => _left.Content = content;
    protected void SetMain(UIElement content) => _right.Content = content;
    protected void SetStatus(string text, System.Windows.Media.Brush? brush = null)
    {
        _status.Text = text;
        _status.Foreground = brush ?? Theme.Muted;
        // Trimmed at the end by its text box; the ToolTip shows the whole line, so a real path can
        // always be read in full. An empty ToolTip is a blank box, so none is set.
        _status.ToolTip = string.IsNullOrEmpty(text) ? null : text;
    }
    /// <summary>
    /// Lets that line wrap onto more rows instead of one that ends in "...". Only for a window where the
    /// wording is its own, because naming the file carries meaning (ACADVER 25 is not 24) and
    /// trimming it would hide which one the line is talking about.
    /// </summary>
    protected void SetStatusWraps() { _status.TextTrimming = TextTrimming.None; _status.TextWrapping = TextWrapping.Wrap; }

    /// <summary>Adds a button before the cancel/close button (or at the end if none yet). Returns the button.</summary>
    protected System.Windows.Controls.Button AddButton(string text, System.Windows.RoutedEventHandler click,
        bool isDefault = false, bool isCancel = false)
    {
        var b = Theme.Button(text, isDefault);
        b.IsDefault = isDefault;
        b.IsCancel = isCancel;
        b.Click += click;
        int insertAt = _buttons.Children.Count;
        if (!isCancel || isDefault)
        {
            for (int i = 0; i < _buttons.Children.Count; i++)
                if (_buttons.Children[i] is System.Windows.Controls.Button existing && existing.IsCancel && !existing.IsDefault)
                { insertAt = i; break; }
        }
        _buttons.Children.Insert(insertAt, b);
        return b;
    }

    /// <summary>
    /// Shows one of this product's own message boxes over this window and answers with the label
    /// the person chose, for the questions and confirmations that are not about a block.
    /// </summary>
    protected string? Ask(PopupMessage message) => MessageWindow.Show(this, System.IntPtr.Zero, message);
}
