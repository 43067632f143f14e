using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Editing;
using RevitTools.Core.Json;
using RevitTools.Ui.Hosting;
using RevitTools.Core.Popups;

namespace RevitTools.Ui.Windows;

/// <summary>
/// The common tool window: header, body, button bar, status line. Tools derive from
/// this and fill the body; they do not build their own window chrome.
/// </summary>
public class ToolWindow : Window
{
    public const string ProductName = "Setwise";

    readonly DockPanel _root = new() { LastChildFill = true };
    readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    readonly ContentControl _left = new();
    readonly ContentControl _right = new();
    UIElement? _body;

    internal const double StatusLineHeight = 18;
    internal const int StatusMaxLines = 6;
    readonly TextBlock _status = new()
    {
        Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
        LineHeight = StatusLineHeight, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        MaxHeight = StatusLineHeight * StatusMaxLines
    };

    readonly StackPanel _statusActions = new()
    {
        Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 8, 0)
    };
    Button? _refresh;
    readonly HashSet<char> _accessKeys = new();
    string _sizeTool = string.Empty;

    /// <param name="helpAnchor">The anchor of this window's page in the help; empty when
    /// the window has none.</param>
    protected ToolWindow(IntPtr owner, string title, string description, IconKind icon, double leftWidth = 330, string? helpAnchor = null)
    {
        // Hooked before anything else, so this window becomes the last active one and its
        // dispatcher is covered as soon as it exists.
        UnhandledErrors.Install(this);

        HelpAnchor = helpAnchor ?? string.Empty;
        Title = $"{ProductName}: {title}";
        Icon = Icons.Vector(icon, Theme.IconTone);
        Theme.Apply(this, titleBar: true);
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.CanResize;
        // CenterOwner only works because the native owner is set on the next lines; with no owner
        // handle the window centres on the screen.
        WindowStartupLocation = owner == IntPtr.Zero ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Width = 1200;
        Height = 720;
        MinWidth = 840;
        MinHeight = 540;

        NativeWindows.SetOwner(this, owner);
        // Must come after the defaults above: RestoreSize uses 1200 by 720 as the size when none
        // is saved and 840 by 540 as the floor it may lower.
        RestoreSize(owner, title);

        // The help anchor is passed as a function, so a HelpAnchor set after construction still
        // reaches the help button.
        _root.Children.Add(Header(title, description, icon, () => HelpAnchor));

        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown tunnels, so these keys arrive before a focused text box can consume
            // them.
            if (e.Key == Key.F1)
            {
                WebLinks.OpenHelp(this, HelpAnchor);
                e.Handled = true;
            }
            else if (e.Key == Key.F5)
            {
                // F5 clicks the window's refresh button, when it can be clicked.
                if (_refresh is { IsVisible: true, IsEnabled: true })
                    _refresh.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Marked handled even when refresh cannot be clicked, so F5 never travels past
                // this window.
                e.Handled = true;
            }
            else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control
                     && SearchBox is { IsVisible: true, IsEnabled: true })
            {
                // Ctrl+F jumps into the search box with its text selected.
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
        };

        // The status line with its actions on the right, placed in the button bar.
        DockPanel.SetDock(_statusActions, Dock.Right);
        var footer = new DockPanel { LastChildFill = true };
        // The actions go in first and dock right; the status text, added last, fills what is left.
        footer.Children.Add(_statusActions);
        footer.Children.Add(_status);
        _root.Children.Add(Theme.ButtonBar(_buttons, footer));

        // The body is the last child of _root, and that is the child that fills the remaining
        // space.
        var body = TwoPanes(_left, _right, leftWidth);
        _root.Children.Add(body);
        _body = body;
        Content = _root;
    }

    /// <summary>
    /// Replaces the two panes with one content area, still inside the finished frame
    /// (header, status line, button bar): for tools that are not two panes of settings
    /// and results.
    /// </summary>
    protected void SetBody(UIElement content)
    {
        // Removed and re-added at the end, so the new body is again the last child and fills the
        // frame.
        if (_body is not null) _root.Children.Remove(_body);
        _body = content;
        _root.Children.Add(content);
    }

    /// <summary>Opens the window at <paramref name="height"/> when the screen has room for it
    /// and the window is not already taller, unless it is maximized or a size was saved for it.
    /// What the user sized a window to before wins over this.</summary>
    protected void OpenTaller(double height)
    {
        try
        {
            if (WindowState == WindowState.Maximized) return;
            // A saved size for this tool means the user has chosen one, and it is kept.
            if (WindowSizes.Read(SettingsFile.Default.ReadSection("windows"), _sizeTool) is not null) return;
            // Needs 80 spare pixels: with a work area of 1040, a height of 960 is taken and 961 is
            // not.
            if (SystemParameters.WorkArea.Height >= height + 80 && height > Height)
            {
                Resources["UiAudit.LaptopOpeningHeight"] = Height;
                Height = height;
            }
        }
        catch (Exception ex) { Log.Error("Window size not read", ex); }
    }

    /// <summary>
    /// Brings the saved size back at the next opening, inside what this screen and Revit's
    /// window can show, and keeps what the user sized to this time for the next one.
    /// </summary>
    void RestoreSize(IntPtr owner, string tool)
    {
        _sizeTool = tool;
        try
        {
            var sizes = SettingsFile.Default.ReadSection("windows");
            var saved = WindowSizes.Read(sizes, tool);

            // The room the window can reach: the whole of Revit's own window when it can
            // hand one over, else this screen's working area without the taskbar.
            var room = SystemParameters.WorkArea;
            var width = room.Width;
            var height = room.Height;
            // The larger of the work area and Revit's window, in each direction separately.
            if (NativeWindows.OwnerBounds(owner) is { } ownerBounds)
            {
                width = Math.Max(width, ownerBounds.Width);
                height = Math.Max(height, ownerBounds.Height);
            }
            var (fitWidth, fitHeight) = WindowSizes.Fit(saved?.Item1 ?? Width, saved?.Item2 ?? Height,
                MinWidth, MinHeight, width, height);
            // Lowers the minimums to the fitted size, so a fit below 840 by 540 on a small screen
            // is not pushed back up.
            MinWidth = Math.Min(MinWidth, fitWidth);
            MinHeight = Math.Min(MinHeight, fitHeight);
            Width = fitWidth;
            Height = fitHeight;
            // Maximized is set after Width and Height, so those remain the size restored from
            // maximized.
            if (WindowSizes.Read(SettingsFile.Default.ReadSection("windows"), tool, 1, 1)?.Maximized == true)
                WindowState = WindowState.Maximized;

            // What is known when the window opens: what is in the settings file then,
            // neither a size still being dragged nor anything saved after the last opening.
            var opened = (fitWidth, fitHeight);
            var closingState = WindowState.Normal;
            var closingBounds = Rect.Empty;
            // RestoreBounds is the normal-state size even while maximized or minimized; it is
            // taken at Closing and used once the window has closed.
            Closing += (_, _) => { closingState = WindowState; closingBounds = RestoreBounds; };
            Closed += (_, _) => SaveSize(tool, opened, closingState, closingBounds);
        }
        catch (Exception ex) { Log.Warn($"Window size: {ex.Message}"); }
    }

    static void SaveSize(string tool, (double Width, double Height) opened, WindowState state, Rect bounds)
    {
        try
        {
            // A minimized window says nothing about its size.
            if (state == WindowState.Minimized) return;
            // For a maximized window the bounds are its restore size, saved together with the
            // flag.
            var maximized = state == WindowState.Maximized;
            // Too small to be a size worth keeping.
            if (bounds.IsEmpty || bounds.Width < 200 || bounds.Height < 200) return;

            // Rewritten from the current file at close, so settings written while the window
            // was open (another window's closing included) are never lost this way.
            var file = SettingsFile.Default;
            var previous = WindowSizes.Read(file.ReadSection("windows"), tool, 1, 1);
            // Nothing is written when the window closed within one pixel of its opening size and
            // is not, and was not, maximized. When it was maximized before, the entry is written
            // to clear that flag.
            if (!maximized && previous?.Maximized != true
                && Math.Abs(bounds.Width - opened.Width) < 1 && Math.Abs(bounds.Height - opened.Height) < 1)
                return;
            // The section is read again right before the write, and only this tool's entry is
            // replaced.
            file.WriteSection("windows", WindowSizes.With(file.ReadSection("windows"), tool, new WindowSize
            {
                Width = bounds.Width,
                Height = bounds.Height,
                Maximized = maximized
            }));
        }
        catch (Exception ex) { Log.Error("Window size not saved", ex); }
    }

    protected TextBox? SearchBox { get; set; }

    /// <summary>The anchor of this window's page in the help, opened by F1 and the help
    /// button.</summary>
    protected string HelpAnchor { get; set; }

    /// <summary>The window closed because its model closed.</summary>
    protected bool ModelGone { get; private set; }

    /// <summary>Closes this window with its model and names the model in the title
    /// ("Setwise: Naming - PROJ.286").</summary>
    protected void WatchModel(object host, string? modelName)
    {
        // A null or blank name leaves the title as it is.
        var name = (modelName ?? string.Empty).Trim();
        if (name.Length > 0)
            Title = $"{Title} - {name}";
        if (host is not IModelWatch watch) return;
        EventHandler closed = (_, _) =>
        {
            try
            {
                // Closing is queued on this window's dispatcher rather than done inside the model
                // event. ModelGone is set first, so Closing and Closed handlers can see why.
                Dispatcher.BeginInvoke(() =>
                {
                    ModelGone = true;
                    // Close throws InvalidOperationException when the window is already closing;
                    // that is ignored.
                    try { Close(); }
                    catch (InvalidOperationException) { }
                });
            }
            catch (Exception ex) { Log.Error("Closing the window with its model", ex); }
        };
        watch.ModelClosed += closed;
        // Unhooked on close, so the host no longer holds this window or tries to close it again.
        Closed += (_, _) => watch.ModelClosed -= closed;
    }

    protected void SetSettings(UIElement content) => _left.Content = content;
    protected void SetMain(UIElement content) => _right.Content = content;

    /// <summary>Two panes: scrollable settings on the left, results on the right.</summary>
    protected static Grid TwoPanes(UIElement settings, UIElement main, double leftWidth = 340)
    {
        var grid = new Grid();
        // The settings column keeps its given width with a floor of 280; the results column takes
        // the rest.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftWidth), MinWidth = 280 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Wheel scrolling of the settings pane is handled by WheelScroll.
        var scroll = new ScrollViewer
        {
            Content = settings,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(24, 0, 24, 24)
        };
        WheelScroll.Attach(scroll);

        var left = new Border { Background = Theme.Surface, CornerRadius = new CornerRadius(0, 10, 0, 0), Child = scroll };
        Grid.SetColumn(left, 0);
        var right = new Border { Padding = new Thickness(24, 16, 24, 24), Child = main };
        Grid.SetColumn(right, 1);

        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>Sets the status line above the button bar, up to six lines. A warning or an
    /// error gets a button that copies the message.</summary>
    protected void SetStatus(string? text, Brush? brush = null)
    {
        _status.Text = text;
        _status.Foreground = brush ?? Theme.Muted;

        // The whole text as a tooltip, for when the line is cut off.
        ToolTipService.SetToolTip(_status, string.IsNullOrEmpty(text) ? null : text);

        // Every call clears the actions, so the buttons from SetExported go with the next status.
        _statusActions.Children.Clear();
        if (string.IsNullOrEmpty(text)) return;
        // Compared by reference: only Theme.Bad and Theme.Warning get Copy, not another brush of
        // the same colour.
        if (ReferenceEquals(brush, Theme.Bad) || ReferenceEquals(brush, Theme.Warning))
            _statusActions.Children.Add(StatusAction("Copy", "Copies this message.", () => CopyText(text)));
    }

    /// <summary>"Exported to the save path" in green, with buttons that open the file and
    /// its folder.</summary>
    protected void SetExported(string path, string? text = null)
    {
        // SetStatus clears the actions and adds no Copy for Theme.Good; the two buttons below are
        // added after that.
        SetStatus(text ?? $"Exported to {path}", Theme.Good);
        _statusActions.Children.Add(StatusAction("Open file", $"Opens {path}", () =>
        {
            // A failure replaces the export status, and its buttons go with it.
            if (!WebLinks.Open(path))
                SetStatus($"Windows could not open {path}", Theme.Warning);
        }));
        _statusActions.Children.Add(StatusAction("Open folder", $"Shows the file in its folder.", () =>
        {
            if (!WebLinks.ShowInFolder(path))
                SetStatus($"Windows could not open the folder of {path}", Theme.Warning);
        }));
    }

    static Button StatusAction(string text, string tip, Action click)
    {
        var button = Theme.SmallButton(text);
        button.Margin = new Thickness(4, 0, 0, 0);
        button.ToolTip = tip;
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A status message onto the Windows clipboard, so it can be pasted into a
    /// support request: the status line stops at six lines. Fails only when another program
    /// holds the clipboard.</summary>
    internal static bool CopyText(string? text)
    {
        try
        {
            Clipboard.SetText(text ?? string.Empty);
            return true;
        }
        catch (Exception ex) when (ex is ExternalException or ArgumentException)
        {
            // Another program holds the clipboard.
            Log.Warn($"Clipboard: {ex.Message}");
            return false;
        }
    }

    protected Button AddButton(string text, RoutedEventHandler click, bool isDefault = false, bool isCancel = false)
    {
        var button = Theme.Button(text, isDefault);
        button.IsDefault = isDefault;
        button.IsCancel = isCancel;
        button.Click += click;

        // Under Alt a button is reachable by its letter instead of the mouse: each window
        // picks its free letters as it goes, and the tooltip of every button names them.
        var key = AccessKeys.Pick(text, _accessKeys);
        // Pick may find no free letter; the button then has no shortcut and no tooltip from this
        // step.
        if (key is { } picked)
        {
            _accessKeys.Add(picked);
            AccessKeyManager.Register(picked.ToString(), button);
            button.ToolTip = $"Shortcut: Alt+{char.ToUpperInvariant(picked)}";
        }
        // Only the first default button becomes the F5 target; its tooltip is rewritten to name F5
        // as well.
        if (isDefault && _refresh is null)
        {
            _refresh = button;
            button.ToolTip = key is { } refreshKey
                ? $"Shortcuts: F5, Alt+{char.ToUpperInvariant(refreshKey)}"
                : "Shortcut: F5";
        }

        _buttons.Children.Add(button);
        return button;
    }

    Button? _exportMenu;
    Popup? _exportPopup;
    StackPanel? _exportItems;
    TextBlock? _exportNone;

    /// <summary>Adds one entry of the Export ▾ menu, which is opened by a button
    /// of its own. While no entry can be used, the menu says so instead of sitting
    /// empty.</summary>
    protected Button AddExport(string text, RoutedEventHandler click)
    {
        // The menu, its popup and the "nothing yet" hint are built on the first entry only; later
        // calls only add items.
        if (_exportMenu is null)
        {
            _exportItems = new StackPanel { MinWidth = 200 };
            _exportNone = Theme.Hint("Nothing to export yet. Run or preview first.");
            _exportNone.Margin = new Thickness(8, 4, 8, 4);
            var holder = new StackPanel();
            holder.Children.Add(_exportItems);
            holder.Children.Add(_exportNone);
            _exportMenu = Theme.Button("Export ▾");
            _exportMenu.ToolTip = "Save what is on screen to Excel or CSV.";
            // The letter is picked from "Export", without the arrow, and only once for the whole
            // menu.
            if (AccessKeys.Pick("Export", _accessKeys) is { } exportKey)
            {
                _accessKeys.Add(exportKey);
                AccessKeyManager.Register(exportKey.ToString(), _exportMenu);
                _exportMenu.ToolTip = $"{_exportMenu.ToolTip} Shortcut: Alt+{char.ToUpperInvariant(exportKey)}";
            }
            // The name screen readers announce for the button.
            AutomationProperties.SetName(_exportMenu, "Export");
            // A popup of our own placed above the button, not a menu, so its items keep
            // the theme's colours.
            _exportPopup = new Popup
            {
                PlacementTarget = _exportMenu, Placement = PlacementMode.Top,
                StaysOpen = false, AllowsTransparency = true,
                Child = new Border
                {
                    Background = Theme.Surface, BorderBrush = Theme.BorderStrong,
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(4), Margin = new Thickness(0, 0, 0, 4), Child = holder
                }
            };
            _exportMenu.Click += (_, _) =>
            {
                // Checked again at each opening, because entries are hidden or disabled as results
                // come and go.
                var any = _exportItems.Children.OfType<Button>().Any(b => b.Visibility == Visibility.Visible && b.IsEnabled);
                _exportNone.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
                // With StaysOpen false, a click outside closes the popup.
                _exportPopup.IsOpen = true;
            };
            _buttons.Children.Add(_exportMenu);
            _buttons.Children.Add(_exportPopup);
            // The popup has a window of its own, which would otherwise stay on screen after this
            // one closes.
            Closed += (_, _) => _exportPopup.IsOpen = false;
        }
        var item = new Button
        {
            Content = text,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0)
        };
        item = Theme.Action(item);
        // Subscribed before the entry's own handler, so the popup closes before the export runs
        // and anything it shows.
        item.Click += (_, _) => _exportPopup!.IsOpen = false;
        item.Click += click;
        _exportItems!.Children.Add(item);
        return item;
    }

    /// <summary>A re-plan notice followed by the new plan, or nothing when the plan did not change.</summary>
    protected static string ReplanText(string? replanned) =>
        replanned is null ? string.Empty : $"{(replanned.Length > 0 ? replanned : "The model changed since the preview.")} The new plan:\n\n";

    /// <summary>
    /// Tells one piece of news in a message window owned by this window.
    /// </summary>
    protected void Tell(string heading, string text, PopupKind kind = PopupKind.Info, string? details = null)
        => MessageWindow.Tell(this, heading, text, kind, details);

    /// <summary>The warning case of <see cref="Tell"/>.</summary>
    protected void Warn(string heading, string text, string? details = null)
        => Tell(heading, text, PopupKind.Warning, details);

    /// <summary>The common "could not, and no files were changed" answer.</summary>
    protected void TellFailed(string heading, string? error, string fallback)
        => Tell(heading, string.IsNullOrWhiteSpace(error) ? fallback : error, PopupKind.Warning);

    /// <summary>No license. Said instead of letting the button do nothing at all.</summary>
    protected void TellUnlicensed(string message) => Warn("Setwise needs a license", message ?? "Setwise is not licensed on this computer.");

    /// <summary>A workbook that could not be written, with what to do about it.</summary>
    protected void TellExportFailed(Exception ex)
        => Tell("Export not written",
            "If the file is open in Excel, close it there or pick another name, then export again.",
            PopupKind.Error, ex?.Message);

    /// <summary>
    /// The screen that stops before a change: the verb on <paramref name="applyLabel"/>
    /// names what happens, "Go back" leaves everything as it is.
    /// </summary>
    protected bool ConfirmApply(string heading, string text, string applyLabel)
    {
        var (question, further) = PopupText.SplitConfirm(text, heading);
        return MessageWindow.Confirm(this, question, further, applyLabel, "Go back",
            false, true, PopupKind.Question, null, null, false);
    }

    /// <summary>The screen that stops before a change; with <paramref name="goBackIsDefault"/>,
    /// Go back is the recommended answer.</summary>
    protected bool ConfirmApply(string heading, string text, string applyLabel, bool goBackIsDefault)
    {
        // Without the flag, this is the same screen as the overload above.
        if (!goBackIsDefault) return ConfirmApply(heading, text, applyLabel);
        var (question, further) = PopupText.SplitConfirm(text, heading);
        return MessageWindow.Confirm(this, question, further, applyLabel, "Go back",
            false, false, PopupKind.Question, null, null, true);
    }

    /// <summary>A yes-or-no screen of this window's own with its own wording.</summary>
    protected bool Confirm(string heading, string text, string doLabel, string backLabel,
        bool destructive = false, bool recommended = false, bool carefulRecommended = false)
        => MessageWindow.Confirm(this, heading, text, doLabel, backLabel, destructive,
            recommended, carefulRecommended: carefulRecommended);

    /// <summary>Asks before a "Reload Latest" from central.</summary>
    protected bool ConfirmReloadLatest() => Confirm("Reload Latest from central now?",
        "Revit loads the changes other users synchronized. Nothing of yours is synchronized or relinquished.",
        "Reload latest", "Not now", recommended: true);

    /// <summary>How a "Reload Latest" turned out, told in a notice and the status line.</summary>
    protected void ReloadedLatest(string? problem, string nextStep)
    {
        if (problem is null)
        {
            Notify(NoticeKind.Done, "Reloaded the latest from central.", new[] { nextStep });
            SetStatus(nextStep);
        }
        else
        {
            Notify(NoticeKind.Problem, "Reload Latest did not finish", new[] { problem });
            SetStatus(problem, Theme.Warning);
        }
    }

    /// <summary>
    /// Shows a result notice owned by this window.
    /// </summary>
    protected void Notify(NoticeKind kind, string heading, IEnumerable<string>? lines = null,
        PopupKind? dot = default)
        => ResultNotice.Show(this, kind, heading, lines, dot);

    public static Border Header(string title, string description, IconKind icon, string? helpAnchor = null)
        => Theme.Header(ProductName, title, description, Icons.Vector(icon, Theme.IconTone), null, true, helpAnchor is null ? null : WebLinks.HelpButton(() => helpAnchor));

    static Border Header(string title, string description, IconKind icon, Func<string> helpAnchor)
        => Theme.Header(ProductName, title, description, Icons.Vector(icon, Theme.IconTone), null, true, WebLinks.HelpButton(helpAnchor));
}

/// <summary>
/// Catches unexpected exceptions from our own code on the window's dispatcher, logs them and
/// tells the user, so Revit keeps running. Exceptions from elsewhere keep WPF's own handling.
/// </summary>
internal static class UnhandledErrors
{
    static readonly object Gate = new();
    static Dispatcher? _installedOn;
    static bool _showing;
    static WeakReference<Window>? _lastActive;

    public static void Install(Window window)
    {
        // The last active window owns the message.
        window.Activated += (_, _) => _lastActive = new WeakReference<Window>(window);

        var dispatcher = window.Dispatcher;
        lock (Gate)
        {
            // One dispatcher at a time: windows on the same thread share a single subscription. A
            // new dispatcher takes the handler over, so it never runs twice.
            if (ReferenceEquals(_installedOn, dispatcher)) return;
            if (_installedOn is not null)
                _installedOn.UnhandledException -= OnUnhandled;
            dispatcher.UnhandledException += OnUnhandled;
            _installedOn = dispatcher;
        }
    }

    /// <summary>
    /// Only an error out of our own code, so a bug elsewhere in Revit is not shown as ours:
    /// the stack traces of the exception and its inner exceptions are searched.
    /// </summary>
    internal static bool IsOurs(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            // An exception that was never thrown has no stack trace and counts as not ours.
            if ((e.StackTrace ?? string.Empty).Contains("RevitTools.")) return true;
            // async/await puts the body one level down inside an AggregateException.
            if (e is AggregateException agg && agg.InnerExceptions.Any(IsOurs)) return true;
        }
        return false;
    }

    static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Not our bug: keep WPF's own behaviour for it.
        if (!IsOurs(e.Exception)) return;
        // Handled keeps WPF from ending the dispatcher, which Revit runs on too.
        e.Handled = true;

        // Nothing in this handler may throw, not even a logger that fails.
        try { Log.Error("Unhandled error in a Setwise window; Revit kept running", e.Exception); }
        catch (Exception) { }

        // An error raised while the message is showing is logged but not shown, so messages never
        // stack up.
        if (_showing) return;
        _showing = true;
        try
        {
            // Owned by the last active window while it is still shown, else a free dialog.
            Window? owner = null;
            // The reference is weak, so a closed window is not kept alive. A window that is gone
            // or hidden cannot own the message.
            if (_lastActive is not null && _lastActive.TryGetTarget(out var ww)
                && ww.IsLoaded && ww.IsVisible) owner = ww;
            MessageWindow.Tell(owner, "Setwise stopped this step",
                "An unexpected problem stopped this step before it finished. Revit keeps running. "
                + "Try the step again. If it happens again, the details below and in the log help "
                + "support find the cause.",
                PopupKind.Error, $"{e.Exception.Message}\nLog: {Log.CurrentFile}");
        }
        catch (Exception confirmationError)
        {
            // The message never appeared. The error is in the log; Revit is untouched.
            try { Log.Error("The error message could not be shown", confirmationError); }
            catch (Exception) { }
        }
        finally { _showing = false; }
    }
}
