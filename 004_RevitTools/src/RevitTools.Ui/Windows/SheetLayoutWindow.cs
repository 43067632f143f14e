/*
 * A WPF tool window that works through an ISheetLayoutHost to read the model's sheets, preview and
 * apply two kinds of moves, and list overlap problems. Opening the window reads the sheets into
 * _inventory and rebuilds the sheet tick boxes. Preview hands the selected tab's job to the host,
 * and Planned stores the returned plan in _standardPlan or _layoutPlan. Apply sends the same job
 * back with the plan's fingerprint, and Applied then handles three cases: a replanned result, an
 * applied one (followed by a fresh read) or one where nothing moved. The tab index (0 standard
 * items, 1 line-up, 2 overlaps) selects the behaviour of Preview, ShowTab, ShowMoves and
 * ShowDiagram. The settings file is read once in the constructor and written back by SaveSettings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.Layout;
using RevitTools.Core.Licensing;
using RevitTools.Core.Placement;
using RevitTools.Core.Popups;
using RevitTools.Core.Reports;
using RevitTools.Ui.Hosting;

namespace RevitTools.Ui.Windows;

/// <summary>
/// Sheet Layout: keeps standard items (notes, graphic scales, logos) in the same place on every sheet, walks
/// through text and views that overlap or sit too close, and lines views up across sheets. Every move is
/// previewed and confirmed, runs as one undo step and skips what others own; the overlap check moves nothing.
/// </summary>
public sealed class SheetLayoutWindow : ToolWindow
{
    /// <summary>
    /// Settings section that holds the standard item layout; the line-up settings use
    /// ViewportAlignSettings.Section instead.
    /// </summary>
    private const string StandardSection = "sheetLayout";

    private readonly ISheetLayoutHost _host;
    private readonly ReportChrome _chrome;
    private readonly SettingsFile _settingsFile;
    private readonly ViewportAlignSettings _settings;
    private readonly StandardLayout _standard;
    /// <summary>
    /// Keys of overlap issues the user chose to ignore. OverlapFinder.Run receives them on every
    /// check, but SaveSettings never writes them, so they last only while this window is open.
    /// </summary>
    private readonly HashSet<string> _ignored = new();

    private readonly StackPanel _sheetList = new();
    /// <summary>
    /// Replaced on every successful read. Each box's Tag holds the sheet id as a long, which
    /// TickedSheets casts back.
    /// </summary>
    private List<CheckBox> _sheetBoxes = new();
    private readonly TabControl _tabs = new() { Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// Filled by StandardTab with one radio per StandardLayoutKind. The constructor ticks Plans
    /// afterwards so that the First(...) lookups always find a checked kind.
    /// </summary>
    private readonly Dictionary<StandardLayoutKind, RadioButton> _kinds = new();
    private readonly DataGrid _standardItems = ReportChrome.Grid();
    /// <summary>
    /// _toReference and _toPosition share the "sl-mode" group, so exactly one mode is ticked. Job
    /// reads only _toPosition.
    /// </summary>
    private readonly RadioButton _toReference = ReportChrome.Radio("Line up with the reference viewport", "sl-mode");
    private readonly RadioButton _toPosition = ReportChrome.Radio("Put a saved position on the ticked sheets", "sl-mode");
    private readonly TextBlock _reference = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// _exact and _outline share the "sl-method" group. SaveSettings turns their state into
    /// _settings.Method.
    /// </summary>
    private readonly RadioButton _exact = ReportChrome.Radio("Same model point (the drawings line up through the sheets)", "sl-method");
    private readonly RadioButton _outline = ReportChrome.Radio("Same corner of the viewport", "sl-method");
    private readonly ComboBox _anchor = new() { MinWidth = 120, ItemsSource = Enum.GetValues(typeof(BoxAnchor)), HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox _pinned = ReportChrome.Check("Move pinned viewports too (unpinned, moved and pinned again)");
    private readonly ComboBox _positions = new() { MinWidth = 200, DisplayMemberPath = "Label", HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _positionName = new() { Width = 160 };
    private readonly TextBox _match = new() { Width = 160, ToolTip = "Only the drawings whose name holds this text; empty for all of the position's kind." };
    /// <summary>
    /// Parsed in CheckOverlaps as inches in the current culture; the default is an eighth of an
    /// inch.
    /// </summary>
    private readonly TextBox _tightness = new() { Width = 60, Text = "0.125" };
    private readonly DataGrid _moves = ReportChrome.Grid();
    private readonly DataGrid _issues = ReportChrome.Grid();
    private readonly ContentControl _diagram = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly ContentControl _results = new();
    /// <summary>
    /// Built once in the constructor. ShowTab swaps one of these panels into _results according to
    /// the selected tab.
    /// </summary>
    private readonly UIElement _movesPanel;
    private readonly UIElement _issuesPanel;
    private readonly List<Button> _rowButtons = new();
    private readonly Button _preview;
    private readonly Button _apply;

    /// <summary>
    /// Null until the first successful read. While it is null, the Preview button stays disabled
    /// and Preview returns at once.
    /// </summary>
    private LayoutInventory? _inventory;
    private RunContext _context = new();
    /// <summary>
    /// Starts as whatever the host had selected when the window opened. ShowReference shows "none"
    /// when the inventory holds no item with this id.
    /// </summary>
    private long _referenceId;
    /// <summary>
    /// The jobs are kept so that Apply sends the host the same job the preview was planned from,
    /// together with that plan's fingerprint.
    /// </summary>
    private StandardJob? _standardJob;
    private StandardPlan? _standardPlan;
    private LayoutJob? _layoutJob;
    private LayoutPlan? _layoutPlan;
    /// <summary>
    /// Set only after a line-up has actually been applied, and cleared by each new line-up preview.
    /// ExportPlan passes it to the report.
    /// </summary>
    private LayoutApplyOutcome? _layoutOutcome;
    private List<OverlapIssue> _overlaps = new();
    /// <summary>
    /// Maps each move row object to its item id and sheet id. ShowMoves rebuilds it; ShowDiagram
    /// and PickedIds read it.
    /// </summary>
    private readonly Dictionary<object, (long Id, long SheetId)> _rowIds = new();
    /// <summary>
    /// Maps issue row views back to their OverlapIssue, for Take me there and Ignore.
    /// </summary>
    private readonly Dictionary<IssueRowView, OverlapIssue> _issueRows = new();

    public SheetLayoutWindow(IntPtr owner, ISheetLayoutHost host, SettingsFile? settings = null)
        : base(owner, "Sheet Layout",
            "Keeps standard items in the same place on every sheet, finds text and views that overlap, and lines views up across sheets. Moves are previewed and confirmed, one undo step, and skip what others own. Never adds or deletes anything.",
            IconKind.ViewportAlign, 300, "sheet-layout")
    {
        // A null host throws at once; the rest of the constructor depends on it.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        WatchModel(_host, _host.Setup.ModelName);
        _settingsFile = settings ?? SettingsFile.Default;
        // The settings are read once here. Changes reach the file only through SaveSettings.
        _settings = ViewportAlignSettings.FromJson(_settingsFile.ReadSection(ViewportAlignSettings.Section));
        _standard = StandardLayout.FromJson(_settingsFile.ReadSection(StandardSection));
        _referenceId = _host.Setup.SelectedItemId;
        // The callback given to ReportChrome rereads the sheets with no follow-up action.
        _chrome = new ReportChrome(Dispatcher, () => ReadSheets(null));

        var left = new StackPanel();
        left.Children.Add(Theme.Section("Sheets"));
        left.Children.Add(Theme.Hint("None ticked: every sheet in the model."));
        left.Children.Add(new Border { BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 0, 4),
            Child = new ScrollViewer { Content = _sheetList, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        var all = Theme.SmallButton("Tick all");
        all.HorizontalAlignment = HorizontalAlignment.Left;
        all.Click += (_, _) =>
        {
            // Toggles all boxes together. If every box is ticked they are all cleared; otherwise
            // they are all ticked. For example, 3 of 5 ticked gives 5 ticked. With no boxes, All
            // is true, so tick is false and nothing changes.
            var tick = !_sheetBoxes.All(b => b.IsChecked == true);
            _sheetBoxes.ForEach(b => b.IsChecked = tick);
        };
        left.Children.Add(all);
        SetSettings(left);

        _tabs.Items.Add(new TabItem { Header = "Standard items", Content = StandardTab() });
        _tabs.Items.Add(new TabItem { Header = "Line up views", Content = AlignTab() });
        _tabs.Items.Add(new TabItem { Header = "Overlaps", Content = OverlapTab() });
        _tabs.SelectedIndex = 0;
        _movesPanel = MovesPanel();
        _issuesPanel = IssuesPanel();
        var main = new DockPanel();
        // These elements dock to the top in this order. The last child added, center, fills the
        // rest of the space.
        foreach (var top in new UIElement[] { _tabs, _chrome.Summary, _chrome.Stale })
        {
            DockPanel.SetDock(top, Dock.Top);
            main.Children.Add(top);
        }
        var center = new Grid();
        center.Children.Add(_results);
        // Busy is added after _results in the same grid cell, so it draws on top of the results.
        center.Children.Add(_chrome.Busy);
        main.Children.Add(center);
        SetMain(main);

        // _preview and _apply are assigned only here, after the tabs are built. UpdateButtons
        // returns early until _apply exists.
        _preview = AddButton("Preview", (_, _) => Preview(), true);
        _apply = AddButton("Apply", (_, _) => Apply());
        // The Reload Latest button is added only for workshared models.
        if (_host.Setup.Workshared)
            AddButton("Reload Latest", (_, _) =>
            {
                if (ConfirmReloadLatest()) _host.ReloadLatest(problem => ReloadedLatest(problem, "Click Preview to plan again."));
            });
        AddExport("Export the preview...", (_, _) => ExportPlan());
        AddExport("Export the overlaps...", (_, _) => ExportOverlaps());
        AddButton("Close", (_, _) => Close(), false, true);

        // SelectionChanged is a routed event that also bubbles up from the DataGrids and
        // ComboBoxes inside the tabs. The OriginalSource check keeps those from re-running
        // ShowTab.
        _tabs.SelectionChanged += (_, e) => { if (e.OriginalSource == _tabs) ShowTab(); };
        _exact.IsChecked = _settings.Method == AlignMethod.ExactPosition;
        // Exactly one method radio ends up ticked, taken from the saved method.
        _outline.IsChecked = !_exact.IsChecked;
        _anchor.SelectedItem = _settings.Anchor;
        _toReference.IsChecked = true;
        // Ticking a kind raises Checked, which already calls ShowStandard once. ShowStandard and
        // Preview need one checked kind, because First throws when none is checked.
        _kinds[StandardLayoutKind.Plans].IsChecked = true;
        FillPositions();
        ShowStandard();
        ShowTab();
        SetStatus("Reading the sheets...");

        // A model change marks the results as stale only once an inventory has been read.
        _host.ModelChanged += (_, _) => _chrome.MarkStale(_inventory is not null);
        // The first read waits for Loaded. Until it finishes, the status shows "Reading the
        // sheets...".
        Loaded += (_, _) => ReadSheets(null);
        Closing += (_, e) =>
        {
            // Closing during a run cancels the close and asks the run to stop, so the user has to
            // close again once it has stopped.
            if (_chrome.Running) { e.Cancel = true; _chrome.RequestCancel(); }
        };
        Closed += (_, _) =>
        {
            // Settings are saved before the host is detached.
            SaveSettings();
            _host.Detach();
        };
    }

    // ---- the three tabs ----

    private UIElement StandardTab()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(Theme.Hint("Save the notes, graphic scales, logos and schedules of a sheet laid out right, then put them in the same place on the other sheets of that kind."));
        var kinds = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        // One radio is created for every enum value, all in the "sl-kind" group. Each one
        // refreshes the saved-item list when it is ticked.
        foreach (var kind in (StandardLayoutKind[])Enum.GetValues(typeof(StandardLayoutKind)))
        {
            _kinds[kind] = ReportChrome.Radio(kind.ToString(), "sl-kind");
            _kinds[kind].Margin = new Thickness(0, 0, 12, 0);
            _kinds[kind].Checked += (_, _) => ShowStandard();
            kinds.Children.Add(_kinds[kind]);
        }
        panel.Children.Add(kinds);
        var save = Theme.Button("Save from the open sheet...");
        save.HorizontalAlignment = HorizontalAlignment.Left;
        save.ToolTip = "Open the sheet that is laid out right in Revit (pick its standard items there first if you like), then click here.";
        save.Click += (_, _) => SaveFromSheet();
        panel.Children.Add(save);
        _standardItems.MaxHeight = 150;
        _standardItems.Margin = new Thickness(0, 8, 0, 0);
        // Binds the grid to StandardRowView's Item, Kind and Where, which ShowStandard fills.
        ReportChrome.Column(_standardItems, "Item", nameof(StandardRowView.Item), 180);
        ReportChrome.Column(_standardItems, "Kind", nameof(StandardRowView.Kind), 100);
        ReportChrome.Column(_standardItems, "Where", nameof(StandardRowView.Where), 240);
        panel.Children.Add(_standardItems);
        return panel;
    }

    private UIElement AlignTab()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(_toReference);
        var use = Theme.SmallButton("Use the viewport picked in Revit");
        use.HorizontalAlignment = HorizontalAlignment.Left;
        // The host reports either a picked id or a message. A null id leaves the current reference
        // unchanged and shows a warning.
        use.Click += (_, _) => _host.SelectedItem((id, message) =>
        {
            if (id is not { } picked) { SetStatus(message ?? "Pick one viewport on a sheet in Revit first.", Theme.Warning); return; }
            _referenceId = picked;
            ShowReference();
        });
        panel.Children.Add(_reference);
        panel.Children.Add(use);
        panel.Children.Add(_exact);
        panel.Children.Add(_outline);
        panel.Children.Add(_anchor);
        panel.Children.Add(_pinned);
        var save = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        save.Children.Add(new TextBlock { Text = "Save the reference's place as", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        save.Children.Add(_positionName);
        var keep = Theme.SmallButton("Save position");
        keep.Click += (_, _) => SavePosition();
        save.Children.Add(keep);
        panel.Children.Add(save);
        panel.Children.Add(_toPosition);
        var position = new WrapPanel();
        position.Children.Add(_positions);
        position.Children.Add(new TextBlock { Text = "Drawings named with", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        position.Children.Add(_match);
        panel.Children.Add(position);
        return panel;
    }

    private UIElement OverlapTab()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(Theme.Hint("Finds text, views, titles and schedules that overlap or stand too close, and keep-out zones that are used. Nothing is moved: take each one in turn and fix it in Revit."));
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        row.Children.Add(new TextBlock { Text = "Too close when less than (in)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        row.Children.Add(_tightness);
        panel.Children.Add(row);
        return panel;
    }

    private UIElement MovesPanel()
    {
        // The action buttons and the diagram dock to the bottom, so the moves grid added last
        // fills the rest of the panel.
        var panel = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        ReportChrome.RowButton(actions, _rowButtons, "Zoom to", "Open a view that shows the picked item, zoom to it and select it.", () => Zoom(_moves));
        ReportChrome.RowButton(actions, _rowButtons, "Select in model", "Select the picked items in Revit.", () => SelectRows(_moves));
        ReportChrome.RowButton(actions, _rowButtons, "Copy table", "Copy the preview to the clipboard. Paste it into Excel.", () => CopyGrid(_moves));
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        DockPanel.SetDock(_diagram, Dock.Bottom);
        panel.Children.Add(_diagram);
        ReportChrome.Column(_moves, "Sheet", nameof(MoveRowView.Sheet), 160);
        ReportChrome.Column(_moves, "Item", nameof(MoveRowView.Item), 200);
        ReportChrome.Column(_moves, "Will move", nameof(MoveRowView.WillMove), 260);
        // Choosing a row redraws the sheet diagram for that row's sheet.
        _moves.SelectionChanged += (_, _) => ShowDiagram();
        ReportChrome.ZoomShortcuts(_moves, () => Zoom(_moves), true);
        panel.Children.Add(_moves);
        return panel;
    }

    private UIElement IssuesPanel()
    {
        var panel = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // The Take me there and Ignore buttons act on the rows picked in _issues. The Enter/zoom
        // shortcuts call ShowIssue too.
        ReportChrome.RowButton(actions, _rowButtons, "Take me there", "Open the sheet, frame the two items and select them.", ShowIssue);
        ReportChrome.RowButton(actions, _rowButtons, "Ignore", "Leave the picked problems out of the next checks while this window is open.", IgnoreIssues);
        ReportChrome.RowButton(actions, _rowButtons, "Copy table", "Copy the list to the clipboard. Paste it into Excel.", () => CopyGrid(_issues));
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        ReportChrome.Column(_issues, "Sheet", nameof(IssueRowView.Sheet), 90);
        ReportChrome.Column(_issues, "Item", nameof(IssueRowView.Item), 200);
        ReportChrome.Column(_issues, "Overlaps", nameof(IssueRowView.Overlaps), 220);
        ReportChrome.Column(_issues, "By", nameof(IssueRowView.By), 90);
        ReportChrome.ZoomShortcuts(_issues, ShowIssue, true);
        panel.Children.Add(_issues);
        return panel;
    }

    private void ShowTab()
    {
        // Tab index 2 is the overlap check. It swaps in the issues panel, renames Preview to
        // "Check sheets" and hides Apply.
        var overlaps = _tabs.SelectedIndex == 2;
        _results.Content = overlaps ? _issuesPanel : _movesPanel;
        _preview.Content = overlaps ? "Check sheets" : "Preview";
        _apply.Visibility = overlaps ? Visibility.Collapsed : Visibility.Visible;
        // The summary comes from the current tab's plan or overlap list, or a "not yet" text when
        // there is none.
        _chrome.Summary.Text = overlaps ? (_inventory is null ? "Not run yet." : OverlapSummary())
            : _tabs.SelectedIndex == 0 ? _standardPlan?.Summary() ?? "Not previewed yet." : _layoutPlan?.Summary() ?? "Not previewed yet.";
        // Both plan tabs share the _moves grid, so its rows are rebuilt from the selected tab's
        // plan.
        if (!overlaps) ShowMoves();
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        if (_apply is null) return;
        var busy = _chrome.Running;
        _preview.IsEnabled = !busy && _inventory is not null;
        // Apply is enabled only when the current tab's plan reports CanApply. On the overlaps tab
        // this falls through to _layoutPlan, but Apply is collapsed there.
        _apply.IsEnabled = !busy && (_tabs.SelectedIndex == 0 ? _standardPlan?.CanApply == true : _layoutPlan?.CanApply == true);
    }

    // ---- reading the sheets ----

    private List<long> TickedSheets() => _sheetBoxes.Where(b => b.IsChecked == true).Select(b => (long)b.Tag).ToList();

    private void ReadSheets(Action? then)
    {
        // A read that is requested while another run is busy is dropped together with its then
        // action. SaveFromSheet and CheckOverlaps therefore do nothing in that case.
        if (_chrome.Running) return;
        _chrome.SetBusy(true, "Reading the sheets...");
        UpdateButtons();
        _host.Read(_chrome.OnProgress, outcome =>
        {
            _chrome.SetBusy(false, string.Empty);
            // On failure or cancel, the previous inventory and sheet list stay as they were.
            if (outcome.Cancelled || outcome.Result is null)
            {
                SetStatus(outcome.Cancelled ? "Cancelled. The model was not changed." : outcome.Error ?? "The sheets were not read.", outcome.Cancelled ? Theme.Warning : Theme.Bad);
                UpdateButtons();
                return;
            }
            _inventory = outcome.Result;
            _context = outcome.Context;
            _chrome.Stale.Visibility = Visibility.Collapsed;
            // The ticks are captured before the boxes are rebuilt, so they survive a re-read.
            // Sheets that are no longer in the inventory simply drop out.
            var ticked = new HashSet<long>(TickedSheets());
            _sheetList.Children.Clear();
            _sheetBoxes = _inventory.Sheets.Select(s => new CheckBox { Content = s.Label, Tag = s.Id, IsChecked = ticked.Contains(s.Id) }).ToList();
            _sheetBoxes.ForEach(b => _sheetList.Children.Add(b));
            ShowReference();
            SetStatus($"{_inventory.Sheets.Count} sheets and {_inventory.Items.Count} viewports and schedules read.");
            UpdateButtons();
            // The continuation runs only after a successful read, so callers can rely on
            // _inventory being set.
            then?.Invoke();
        });
    }

    private void ShowReference()
    {
        var item = _inventory?.Item(_referenceId);
        // Shows the reference's label and scale, or a warning-coloured prompt when the id is not
        // in the inventory.
        _reference.Text = item is null ? "Reference: none yet. Pick one viewport on a sheet in Revit, then click the button below." : $"Reference: {item.Label} ({item.ScaleText})";
        _reference.Foreground = item is null ? Theme.Warning : Theme.Text;
    }

    private void ShowStandard()
    {
        var kind = _kinds.First(k => k.Value.IsChecked == true).Key;
        // Lists the saved items of the ticked kind. Each offset is shown in inches from the title
        // block's origin.
        _standardItems.ItemsSource = _standard.For(kind).Select(i => new StandardRowView
        {
            Item = i.Key, Kind = i.Kind, Where = $"{LayoutUnits.InchesShort(i.Offset.X)} in, {LayoutUnits.InchesShort(i.Offset.Y)} in from the title block's origin"
        }).ToList();
    }

    private void FillPositions()
    {
        // A fresh list copy is assigned, so the ComboBox picks up positions that SetPosition
        // added. It selects the first position, or none when the list is empty.
        _positions.ItemsSource = _settings.Positions.ToList();
        _positions.SelectedIndex = _settings.Positions.Count > 0 ? 0 : -1;
    }

    private void SaveSettings()
    {
        // _settings holds the method and anchor only after this copy from the UI. A missing anchor
        // selection falls back to TopLeft.
        _settings.Method = _exact.IsChecked == true ? AlignMethod.ExactPosition : AlignMethod.Outline;
        _settings.Anchor = _anchor.SelectedItem is BoxAnchor anchor ? anchor : BoxAnchor.TopLeft;
        try
        {
            _settingsFile.WriteSection(ViewportAlignSettings.Section, _settings.ToJson());
            _settingsFile.WriteSection(StandardSection, _standard.ToJson());
        }
        catch (Exception ex) { Log.Error("Sheet Layout settings not saved", ex); }
    }

    private void SaveFromSheet()
    {
        // The kind is captured before the asynchronous host calls, so ticking another kind in the
        // meantime does not change where the items are saved.
        var kind = _kinds.First(k => k.Value.IsChecked == true).Key;
        _host.ActiveSheet((info, message) =>
        {
            if (info is null) { Tell("Open the sheet first", message ?? "Open the sheet that is laid out right in Revit."); return; }
            // Read again, so the items are where the sheet has them now.
            ReadSheets(() =>
            {
                var sheet = _inventory!.Sheet(info.SheetId);
                // The dialog offers the planner's candidates for that sheet and pre-selects
                // whatever the host reported as selected in Revit.
                var dialog = new StandardPickDialog(this, sheet?.Label ?? string.Empty, kind.ToString(), StandardPlanner.Candidates(_inventory, info.SheetId), new HashSet<long>(info.SelectedIds));
                if (dialog.ShowDialog() != true) return;
                _standard.Save(_inventory, info.SheetId, kind, dialog.Picked);
                // Saved to the file immediately, not only on close.
                SaveSettings();
                ShowStandard();
                SetStatus($"Saved {_standard.For(kind).Count} standard items for {kind.ToString().ToLowerInvariant()} from sheet {sheet?.Number}.", Theme.Good);
            });
        });
    }

    private void SavePosition()
    {
        var item = _inventory?.Item(_referenceId);
        var sheet = item is null ? null : _inventory!.Sheet(item.SheetId);
        // A position needs a known reference, a sheet with a title block box and a name that is
        // not blank.
        if (item is null || sheet?.TitleBlockBox is not { } tb || _positionName.Text.Trim().Length == 0)
        {
            SetStatus("Pick a reference on a sheet with a title block and type a name for the position first.", Theme.Warning);
            return;
        }
        var anchor = _anchor.SelectedItem is BoxAnchor a ? a : BoxAnchor.TopLeft;
        // Takes the corner of the reference's box named by the chosen anchor.
        var corner = item.Box.Anchor(anchor);
        _settings.SetPosition(new SavedLayoutPosition
        {
            Name = _positionName.Text.Trim(), TitleBlockType = sheet.TitleBlockType, Kind = item.Kind, ViewName = item.ViewName, Anchor = anchor,
            Point = new Vec2((corner.X - tb.MinX) / tb.Width, (corner.Y - tb.MinY) / tb.Height)
        });
        SaveSettings();
        FillPositions();
        SetStatus($"Saved the position \"{_positionName.Text.Trim()}\" for {sheet.TitleBlockType}.", Theme.Good);
    }

    // ---- preview and apply ----

    private void Preview()
    {
        if (_chrome.Running || _inventory is null) return;
        // On the overlaps tab, Preview runs the overlap check instead of planning moves.
        if (_tabs.SelectedIndex == 2) { CheckOverlaps(); return; }
        _chrome.SetBusy(true, "Planning...");
        UpdateButtons();
        if (_tabs.SelectedIndex == 0)
        {
            // The job carries _standard by reference together with the kind ticked now.
            _standardJob = new StandardJob { Kind = _kinds.First(k => k.Value.IsChecked == true).Key, Layout = _standard, Progress = _chrome.OnProgress };
            _standardJob.SheetIds.AddRange(TickedSheets());
            // Planned stores the host's result through the keep action into the matching plan
            // field.
            _host.PreviewStandard(_standardJob, outcome => Planned(outcome, r => _standardPlan = r));
        }
        else
        {
            _layoutJob = Job();
            // A new line-up preview forgets the last apply outcome, so an export never pairs a new
            // plan with an old outcome.
            _layoutOutcome = null;
            _host.Preview(_layoutJob, outcome => Planned(outcome, r => _layoutPlan = r));
        }
    }

    private LayoutJob Job()
    {
        // Called first because it copies the method and anchor from the UI into _settings. Without
        // it, the job would carry the settings as they were last saved.
        SaveSettings();
        var sheets = TickedSheets();
        var job = new LayoutJob { Settings = _settings, Progress = _chrome.OnProgress };
        if (_toPosition.IsChecked == true)
            job.Position = new PositionRequest { Position = _positions.SelectedItem as SavedLayoutPosition ?? new SavedLayoutPosition(), MatchText = _match.Text,
                IncludePinned = _pinned.IsChecked == true, SheetIds = sheets.Count > 0 ? sheets : _inventory!.Sheets.Select(s => s.Id).ToList() };
        else
        {
            var reference = _inventory!.Item(_referenceId);
            job.Align = new AlignRequest { ReferenceId = _referenceId, Method = _settings.Method, Anchor = _settings.Anchor, IncludePinned = _pinned.IsChecked == true };
            // Targets are set only when sheets are ticked and the reference is known. They are
            // every item of the reference's kind on those sheets, which includes the reference
            // itself if it lies on one of them. Otherwise TargetIds is left unset for the host to
            // decide.
            if (sheets.Count > 0 && reference is not null)
                job.Align.TargetIds = sheets.SelectMany(_inventory.OnSheet).Where(i => i.Kind == reference.Kind).Select(i => i.Id).ToList();
        }
        return job;
    }

    private void Planned<T>(ReportOutcome<T> outcome, Action<T> keep) where T : class
    {
        _chrome.SetBusy(false, string.Empty);
        // A failed or cancelled preview keeps the plan that was shown before.
        if (outcome.Cancelled || outcome.Result is null)
        {
            SetStatus(outcome.Cancelled ? "Cancelled. The model was not changed." : outcome.Error ?? "The preview did not finish.", outcome.Cancelled ? Theme.Warning : Theme.Bad);
            UpdateButtons();
            return;
        }
        keep(outcome.Result);
        // The run context is kept for the model name and time used in exports.
        _context = outcome.Context;
        ShowTab();
        SetStatus("Preview only: nothing has been moved. Check the list, then click Apply.");
    }

    private void Apply()
    {
        if (_chrome.Running) return;
        // Applying needs a licence check of its own, separate from the Run check that the overlap
        // search uses.
        var gate = License.Current.Check(LicenseCheckPoint.Apply, "Sheet Layout");
        if (!gate.Allowed)
        {
            TellUnlicensed(gate.Message);
            return;
        }
        // Applies only when the tab's job exists and its plan allows it. Otherwise Apply does
        // nothing.
        if (_tabs.SelectedIndex == 0 && _standardJob is not null && _standardPlan is { CanApply: true } standard)
        {
            if (!ConfirmApply("Move the standard items?", standard.Summary() + " The moves are one undo step; what others own is skipped. Nothing is added or deleted. Continue?", "Move items")) return;
            _chrome.SetBusy(true, "Moving the standard items...");
            UpdateButtons();
            // The fingerprint lets the host tell whether the sheets changed since the preview. The
            // read lambda reduces each result to the same four values that Applied needs.
            _host.ApplyStandard(_standardJob, standard.Fingerprint(), outcome => Applied(outcome, r => (r.Replanned, r.ReplanReason, r.Applied, r.Messages),
                r => _standardPlan = r.Plan, r => $"{r.Verified} of the moved items read back at their planned spot."));
        }
        else if (_tabs.SelectedIndex == 1 && _layoutJob is not null && _layoutPlan is { CanApply: true } plan)
        {
            if (!ConfirmApply(plan.Title, plan.ConfirmText(), "Move views", plan.GoBackIsDefault)) return;
            _chrome.SetBusy(true, "Moving the views...");
            UpdateButtons();
            _host.Apply(_layoutJob, plan.Fingerprint(), outcome => Applied(outcome, r => (r.Replanned, r.ReplanReason, r.Outcome.Applied, r.Outcome.Messages),
                r => { _layoutPlan = r.Plan; _layoutOutcome = r.Outcome.Applied ? r.Outcome : null; }, r => $"{r.Outcome.Verified} of the moved views read back at their planned spot."));
        }
    }

    private void Applied<T>(ReportOutcome<T> outcome, Func<T, (bool Replanned, string Reason, bool Applied, List<string> Messages)> read,
        Action<T> keep, Func<T, string> verified) where T : class
    {
        _chrome.SetBusy(false, string.Empty);
        if (outcome.Cancelled || outcome.Result is null)
        {
            SetStatus(outcome.Cancelled ? "Cancelled. Nothing was moved." : outcome.Error ?? "Nothing was moved.", outcome.Cancelled ? Theme.Warning : Theme.Bad);
            // The failure dialog appears for errors only; a cancel just updates the status.
            if (!outcome.Cancelled) TellFailed("Nothing was moved", outcome.Error, "The move did not finish; nothing was changed.");
            UpdateButtons();
            return;
        }
        var r = read(outcome.Result);
        // The result's plan is stored before ShowTab, so the grid and summary show the plan the
        // host returned, including a replanned one.
        keep(outcome.Result);
        ShowTab();
        if (r.Replanned)
        {
            // When the host replanned, nothing moved. The new plan is on screen and the user must
            // click Apply again.
            Warn("The sheets changed since the preview", ReplanText(r.Reason) + _chrome.Summary.Text + " Check the new preview, then click Apply again.");
            SetStatus("Nothing was moved: the plan was made again. Check it, then click Apply.", Theme.Warning);
        }
        else if (r.Applied)
        {
            Notify(NoticeKind.Done, "Moved as one undo step", new[] { verified(outcome.Result) }.Concat(r.Messages));
            SetStatus($"Applied. {verified(outcome.Result)} Undo in Revit takes it back in one step.", Theme.Good);
            // After a successful move the sheets are read again, so the inventory and the diagram
            // show the new places.
            ReadSheets(null);
        }
        else
        {
            // The host ran but moved nothing. Its messages explain why, both in a popup and in the
            // status.
            Tell("Nothing was moved", ReportChrome.NothingChanged(r.Messages), PopupKind.Warning);
            SetStatus(ReportChrome.NothingChanged(r.Messages), Theme.Warning);
        }
    }

    private void ShowMoves()
    {
        _rowIds.Clear();
        var rows = new List<MoveRowView>();
        if (_tabs.SelectedIndex == 0)
            foreach (var row in _standardPlan?.Rows ?? new List<StandardRow>())
                rows.Add(Keep(new MoveRowView { Sheet = row.SheetNumber, Item = row.Label, WillMove = row.Reason }, row.ElementId, row.SheetId));
        else
            foreach (var row in _layoutPlan?.Rows ?? new List<LayoutRow>())
                rows.Add(Keep(new MoveRowView
                {
                    Sheet = $"{row.SheetNumber} {row.SheetName}".Trim(), Item = row.ViewName,
                    WillMove = (row.Status == LayoutRowStatus.Move ? $"{row.StatusText} {LayoutUnits.InchesShort(row.Distance)} in" : row.Reason)
                        + (row.Warnings.Count > 0 ? " (" + row.WarningText + ")" : string.Empty)
                }, row.ItemId, row.SheetId));
        _moves.ItemsSource = rows;
        // The old diagram is cleared because the row it belonged to is gone.
        _diagram.Content = null;

        // Records each row's item and sheet id so that selection, zoom and the diagram can find
        // them.
        MoveRowView Keep(MoveRowView view, long id, long sheetId)
        {
            _rowIds[view] = (id, sheetId);
            return view;
        }
    }

    // The picked row's sheet: what stays in grey, what moves where the plan puts it.
    private void ShowDiagram()
    {
        _diagram.Content = null;
        // Nothing is drawn without an inventory, a picked row or a recorded id for that row.
        if (_inventory is null || _moves.SelectedItem is not { } picked || !_rowIds.TryGetValue(picked, out var at)) return;
        var sheet = _inventory.Sheet(at.SheetId);
        if (sheet is null) return;
        // Maps item id to planned offset, for the rows on this sheet that the plan will move.
        var moved = new Dictionary<long, Vec2>();
        if (_tabs.SelectedIndex == 0)
            foreach (var r in (_standardPlan?.Rows ?? new List<StandardRow>()).Where(r => r.SheetId == sheet.Id && r.Status == StandardStatus.OutOfPlace)) moved[r.ElementId] = r.Delta;
        else
            foreach (var r in (_layoutPlan?.Rows ?? new List<LayoutRow>()).Where(r => r.SheetId == sheet.Id && r.Status == LayoutRowStatus.Move)) moved[r.ItemId] = r.Delta;
        // Schedules and legends keep their kind and every other viewport is drawn as a floor plan.
        // Annotations on the sheet are drawn as legends.
        var things = _inventory.OnSheet(sheet.Id).Select(i => (i.Id, Name: i.ViewName, i.Box, Kind: i.Kind == SheetItemKind.Schedule ? PlaceableKind.Schedule : i.Kind == SheetItemKind.Legend ? PlaceableKind.Legend : PlaceableKind.FloorPlan))
            .Concat(_inventory.AnnotationsOn(sheet.Id).Select(a => (a.Id, Name: a.Label, a.Box, Kind: PlaceableKind.Legend))).ToList();
        // Returning here keeps the Aggregate below from running on an empty list, since with no
        // items the title block box is used instead.
        if (things.Count == 0 && sheet.TitleBlockBox is null) return;
        var boxes = things.Select(t => t.Box).ToList();
        var planned = new PlannedSheet { ExistingId = sheet.Id, Number = sheet.Number, Name = sheet.Name, TitleBlockBox = sheet.TitleBlockBox,
            Area = sheet.TitleBlockBox ?? boxes.Aggregate((a, b) => a.Union(b)) };
        var order = 0;
        foreach (var t in things)
        {
            if (moved.TryGetValue(t.Id, out var delta))
                planned.Placements.Add(new PlacementRow { ViewName = t.Name, Kind = t.Kind, Box = t.Box.Moved(delta), Order = ++order, Row = 1 });
            else
                planned.Existing.Add(new PlacedItem { Id = t.Id, Name = t.Name, Box = t.Box });
        }
        _diagram.Content = SheetDiagram.Build(planned, 360);
    }

    // ---- overlaps ----

    private void CheckOverlaps()
    {
        var gate = License.Current.Check(LicenseCheckPoint.Run, "Sheet Layout");
        if (!gate.Allowed)
        {
            TellUnlicensed(gate.Message);
            return;
        }
        // Accepts any inches text that TryInches reads in the current culture. Negative values are
        // refused, and zero is allowed.
        if (!LayoutUnits.TryInches(_tightness.Text, CultureInfo.CurrentCulture, out var tightness) || tightness < 0)
        {
            SetStatus("Type how close is too close, in inches (for example 0.125 or 1/8).", Theme.Warning);
            return;
        }
        // The sheets are read again first, so the check sees where the items are now.
        ReadSheets(() =>
        {
            // Uses the ticked sheets, or all sheets when none are ticked, and skips the ignored
            // keys.
            _overlaps = OverlapFinder.Run(_inventory!, CheckedSheets(), tightness, _ignored, _settings);
            ShowIssues();
            SetStatus(_overlaps.Count == 0 ? "No overlaps found. Nothing was moved." : "Take each one in turn: Take me there opens the sheet and frames the two items. Nothing was moved.");
        });
    }

    private List<long> CheckedSheets()
    {
        var ticked = TickedSheets();
        // With no ticks, every sheet in the inventory is checked.
        return ticked.Count > 0 ? ticked : _inventory!.Sheets.Select(s => s.Id).ToList();
    }

    private void ShowIssues()
    {
        _issueRows.Clear();
        _issues.ItemsSource = _overlaps.Select(o =>
        {
            // The Overlaps column reads "overlaps X" or "too close to X", depending on the issue.
            var view = new IssueRowView { Sheet = o.SheetNumber, Item = o.First, Overlaps = (o.Overlaps ? "overlaps " : "too close to ") + o.Second, By = o.By };
            _issueRows[view] = o;
            return view;
        }).ToList();
        _chrome.Summary.Text = OverlapSummary();
    }

    /// <summary>
    /// The sheet count is 0 before any read, so CheckedSheets never touches a null inventory here.
    /// </summary>
    private string OverlapSummary() => LayoutReport.OverlapSummary(OverlapRows(), _inventory is null ? 0 : CheckedSheets().Count);

    private List<OverlapRow> OverlapRows() => _overlaps.Select(o => new OverlapRow
    {
        SheetId = o.SheetId, SheetNumber = o.SheetNumber, SheetName = _inventory?.Sheet(o.SheetId)?.Name ?? string.Empty,
        Problem = o.Second.StartsWith(OverlapFinder.KeepOutLabel, StringComparison.Ordinal) ? "Keep-out zone" : o.Overlaps ? "Overlap" : "Too close",
        Item = o.First, ItemId = o.Ids.FirstOrDefault(), Other = o.Second, OtherId = o.Ids.Count > 1 ? o.Ids[1] : null, Size = o.By
    }).ToList();

    private void ShowIssue()
    {
        if (_issues.SelectedItem is not IssueRowView view || !_issueRows.TryGetValue(view, out var issue)) return;
        // When the host reports no problem, the status describes the issue. A message from the
        // host is shown as a warning instead.
        _host.ShowIssue(issue.SheetId, issue.Ids, issue.Area, message => SetStatus(message ?? issue.Sentence + ". " + issue.Detail, message is null ? null : Theme.Warning));
    }

    private void IgnoreIssues()
    {
        var picked = _issues.SelectedItems.OfType<IssueRowView>().Where(_issueRows.ContainsKey).Select(v => _issueRows[v]).ToList();
        // The keys keep these issues out of later checks, while the list shrinks right away
        // without a new check.
        foreach (var issue in picked) _ignored.Add(issue.Key);
        // The picked issues are the same instances as those in _overlaps, so Except removes
        // exactly them.
        _overlaps = _overlaps.Except(picked).ToList();
        ShowIssues();
    }

    // ---- rows, copy and export ----

    private List<long> PickedIds(DataGrid grid) => grid.SelectedItems.Cast<object>().Where(_rowIds.ContainsKey).Select(o => _rowIds[o].Id).Where(id => id > 0).Distinct().ToList();

    private void Zoom(DataGrid grid)
    {
        var ids = PickedIds(grid);
        // Only the first picked item is zoomed to.
        if (ids.Count > 0) _host.ZoomTo(ids[0], message => SetStatus(message ?? "Zoomed to the item.", message is null ? null : Theme.Warning));
    }

    private void SelectRows(DataGrid grid)
    {
        var ids = PickedIds(grid);
        if (ids.Count > 0) _host.Select(ids, message => SetStatus(message ?? $"Selected {ids.Count} in Revit.", message is null ? null : Theme.Warning));
    }

    private void CopyGrid(DataGrid grid)
    {
        // The whole table is copied, and afterwards the user's row selection is cleared.
        grid.SelectAll();
        var copied = ReportChrome.Copy(grid);
        grid.UnselectAll();
        SetStatus(copied ? "Copied the table. Paste it into Excel." : "Windows would not let the table be copied; try again.");
    }

    private IEnumerable<KeyValuePair<string, string>> ReportSettings() => new[]
    {
        new KeyValuePair<string, string>("Method", _settings.Method == AlignMethod.ExactPosition ? "Same model point" : "Same corner (" + _settings.Anchor + ")"),
        new KeyValuePair<string, string>("Sheets", TickedSheets().Count == 0 ? "All" : string.Join(", ", TickedSheets().Select(id => _inventory?.Sheet(id)?.Number)))
    };

    private void ExportPlan()
    {
        // Only a line-up plan is exported; a standard-items preview is not.
        if (_layoutPlan is null) { SetStatus("Preview a line-up first: that is what is exported.", Theme.Warning); return; }
        Export("Sheet Layout", () => LayoutReport.Build(_layoutPlan, _context, ReportSettings(), _layoutOutcome));
    }

    private void ExportOverlaps()
    {
        if (_inventory is null) return;
        Export("Sheet overlaps", () => LayoutReport.Overlaps(OverlapRows(), CheckedSheets().Count, _context, ReportSettings()));
    }

    private void Export(string name, Func<ReportDocument> build)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export", Filter = "Excel workbook (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
            FileName = ReportFiles.DefaultName(name, _context.ModelName, _context.When, ".xlsx"), OverwritePrompt = true, AddExtension = true
        };
        // The last folder is offered only when it still exists.
        if (_settings.LastExportFolder.Length > 0 && Directory.Exists(_settings.LastExportFolder)) dialog.InitialDirectory = _settings.LastExportFolder;
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var report = build();
            // The extension decides the writer, compared without regard to case. Anything other
            // than .csv is written as a workbook.
            if (Path.GetExtension(dialog.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)) CsvReportWriter.Write(report, dialog.FileName);
            else XlsxReportWriter.Write(report, dialog.FileName);
            // The folder is remembered and saved right away for the next export.
            _settings.LastExportFolder = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
            SaveSettings();
            SetExported(dialog.FileName);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus("The export was not written: " + error.Message, Theme.Bad);
            TellExportFailed(error);
        }
    }
}
