/*
 * Edits a staged list of a Revit model's sheets in a WPF window and applies it through
 * ISheetsHost. When the window loads, the host reads the model. FillChoices fills the parameter
 * pickers, and SheetSetEditor.FromModel builds `_input`, the one editable state. Each edit changes
 * `_input`, and Refresh then reads the controls back into it, plans it again with SheetSetPlanner
 * and rebuilds the grid rows from that plan. Apply sends a clone of `_input` to the host, which
 * plans it against the model, asks for confirmation and applies it with the plan's fingerprint,
 * asking again whenever the host had to plan anew. The `_loading`, `_refreshing` and `_reading`
 * flags stop handlers from running again while controls are being filled, rows rebuilt or the
 * model reread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.Licensing;
using RevitTools.Core.Popups;
using RevitTools.Core.Reports;
using RevitTools.Core.Sheets;
using RevitTools.Core.Xlsx;
using RevitTools.Ui.Hosting;

namespace RevitTools.Ui.Windows;

/// <summary>
/// The Sheets tool: one modeless window with the whole sheet list in it. Add
/// rows (paste or Excel import), rename or renumber the picked rows with the
/// helpers (find and replace, prefix or suffix, renumbering, case, swap), edit
/// a sheet's X of Y, and Apply. Toggling a row's "In the set" tick decides
/// which sheets are numbered; every sheet stays listed.
/// </summary>
public sealed class SheetsWindow : ToolWindow
{
    /// <summary>
    /// Builds the layout, adds the footer buttons and the close guards, and leaves the first read
    /// of the sheets to the Loaded event.
    /// </summary>
    public SheetsWindow(IntPtr owner, ISheetsHost host, SheetsTab tab, SettingsFile? settings = null)
        : base(owner, "Sheets", "Add sheets, rename or renumber them, and set Sheet X of Y.",
            IconKind.SheetCreator, 330, "sheet-creator")
    {
        // A null host throws here, before the window subscribes to any of the host's events.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        WatchModel(_host, _host.Setup.ModelName);
        _settingsFile = settings ?? SettingsFile.Default;
        // Settings are stored under "sheets" and the model id, so each model keeps its own
        // choices; they are read before any control is built, because ApplySettings and
        // FillChoices read `_settings`.
        _settings = SheetsSettings.FromJson(ProjectSettings.Read(_settingsFile, "sheets", _host.Setup.ModelId));

        // The chrome gets the dispatcher and Refresh as its callback; its Busy overlay is added to
        // the same Grid cell after the body, so it draws on top of the body.
        _chrome = new ReportChrome(Dispatcher, Refresh);
        var layout = new Grid();
        layout.Children.Add(new Border
        {
            Margin = new Thickness(12, 8, 12, 0),
            Child = BuildBody()
        });
        layout.Children.Add(_chrome.Busy);
        SetBody(layout);

        // The Apply label set here is temporary: UpdateButtons replaces it on every refresh with
        // SheetSetText.Button for the current plan.
        _apply = AddButton("Apply", (_, _) => Apply(), false, false);
        _primaryStyle = Theme.Button("Apply", true).Style;
        _apply.Style = _primaryStyle;
        _exportDry = AddExport("Export the list...", (_, _) => Export(false));
        _exportResult = AddExport("Export result...", (_, _) => Export(true));
        _reload = AddButton("Reload Latest", (_, _) => ReloadLatest(), false, false);
        AddButton("Close", (_, _) => Close(), false, true);
        _reload.ToolTip = "Reload Latest from central (only when you click it). Elements out of date with central are skipped until then.";
        // Reload Latest only makes sense for a workshared model, so it stays collapsed for any
        // other model.
        _reload.Visibility = _host.Setup.Workshared ? Visibility.Visible : Visibility.Collapsed;
        SearchBox = _findBox;

        // Runs before the model is read, so the rule, placeholder and reminder controls already
        // show the saved values; the title block and the parameter choices wait for FillChoices.
        ApplySettings();
        HelpAnchor = "sheet-creator";
        _host.ModelChanged += OnModelChanged;
        // While a host run is still busy, closing is cancelled and a cancel is requested, so the
        // user has to close again once the run stops. Otherwise, if the model is still open and
        // `_input` holds staged edits (the `is var staged and > 0` pattern captures the count),
        // the user has to confirm the discard.
        Closing += (_, e) =>
        {
            if (_chrome.Running)
            {
                e.Cancel = true;
                _chrome.RequestCancel();
            }
            else if (!ModelGone
                && SheetSetEditor.Staged(_input) is var staged and > 0
                && !Confirm("Discard your changes?",
                    SheetSetText.Unapplied(_plan, staged) + " (new sheets, renames or "
                    + "Sheet X of Y you typed) will be lost: they have not been applied. "
                    + "The model is not changed either way.",
                    "Discard", "Keep editing"))
            {
                e.Cancel = true;
            }
        };
        // The handler is removed first so that a late ModelChanged no longer reaches this window;
        // the settings are saved before the host is detached.
        Closed += (_, _) =>
        {
            _host.ModelChanged -= OnModelChanged;
            TrySaveSettings();
            _host.Detach();
        };
        // The first read is started from Loaded rather than from the constructor, so the busy
        // overlay is already on screen while the host reads.
        Loaded += (_, _) => LoadSheets();
        // At this point `_model` and `_plan` are still null, so Apply, Sort and both exports start
        // out disabled.
        UpdateButtons();
    }

    public void ShowTab(SheetsTab tab) { }

    /// <summary>
    /// First entry of the Y picker. IndexOptions turns it into an empty TotalParameter, which means
    /// the whole "X of Y" text goes into the X parameter.
    /// </summary>
    private const string NoY = "(none: write \"X of Y\" into the first parameter)";
    private const string NumberField = "Sheet Number";

    private const string NameField = "Sheet Name";
    /// <summary>
    /// Private drag format. Its payload is only the word "rows": the rows that move are taken from
    /// the grid selection on drop, and DragOver refuses any data that lacks this format.
    /// </summary>
    private const string DragFormat = "SetwiseSheetRows";

    private readonly ISheetsHost _host;
    private readonly SettingsFile _settingsFile;
    private readonly SheetsSettings _settings;
    private readonly ReportChrome _chrome;
    private readonly Button _apply;
    private readonly Button _exportDry;
    private readonly Button _exportResult;
    private readonly Button _reload;
    private readonly Style _primaryStyle;

    /// <summary>
    /// The last model read, and null until a read succeeds; most actions return early while it is
    /// null.
    /// </summary>
    private SheetModel? _model;
    /// <summary>
    /// The edit state (items, order, typed X of Y, options) that every plan is built from; it is
    /// replaced by FromModel on load and by Start over.
    /// </summary>
    private SheetSetInput _input = new();
    /// <summary>
    /// The plan of the last Refresh; it is null when planning threw, which disables Apply.
    /// </summary>
    private SheetPlan? _plan;
    /// <summary>
    /// Null means no title block, which is a valid choice of its own and is stored in the settings
    /// as "(no title block)".
    /// </summary>
    private long? _titleBlockId;
    /// <summary>True once the default title block has been taken from the settings or picked.</summary>
    private bool _titleBlockChosen;
    /// <summary>
    /// Text shown in front of the footer; a Refresh without keepNote clears it.
    /// </summary>
    private string _note = string.Empty;

    private readonly DataGrid _grid = ReportChrome.Grid();
    private readonly TextBox _findBox = new() { Width = 160, Margin = new Thickness(8, 0, 0, 0),
        VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Button _moveUp = Theme.SmallButton("Move up");
    private readonly Button _moveDown = Theme.SmallButton("Move down");
    private readonly Button _sort = Theme.SmallButton("Sort by number");

    /// <summary>The notice about a numbering problem of the plan.</summary>
    private readonly Border _noticeBox = new()
    {
        Background = Theme.Band,
        Padding = new Thickness(8, 4, 8, 4),
        Margin = new Thickness(0, 0, 0, 8),
        Visibility = Visibility.Collapsed
    };

    private readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox _bigger = ReportChrome.Check("This set is part of a bigger set");
    /// <summary>
    /// Starts at 1 and stays disabled until the bigger-set box is ticked.
    /// </summary>
    private readonly TextBox _startAt = new() { MinWidth = 64, Text = "1", IsEnabled = false };
    private readonly TextBox _biggerTotal = new() { MinWidth = 64, IsEnabled = false };
    private readonly TextBlock _biggerHint = Theme.Hint(string.Empty);
    private readonly ComboBox _xParam = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly ComboBox _yParam = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly RadioButton _ruleUpdate = ReportChrome.Radio("Rename that sheet (default)", "sh-rule");
    private readonly RadioButton _ruleSkip = ReportChrome.Radio("Skip the row", "sh-rule");
    private readonly RadioButton _ruleRefuse = ReportChrome.Radio("Stop and change nothing", "sh-rule");
    private readonly CheckBox _asPlaceholders = ReportChrome.Check("Create as placeholder sheets (consultants' sheets)");
    private readonly CheckBox _convertPlaceholders =
        ReportChrome.Check("A number that is a placeholder sheet becomes a real sheet");
    private readonly TextBlock _indexUpdated = Theme.Hint(string.Empty);

    private readonly CheckBox _remind = ReportChrome.Check(
        "Remind me before printing when the set changed (warning only)");

    private readonly TextBox _indexName = new() { Margin = new Thickness(0) };
    private readonly StackPanel _indexFields = new();
    private readonly ComboBox _indexSort = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly CheckBox _indexDescending = ReportChrome.Check("Descending");
    private readonly TextBlock _indexState = Theme.Hint(string.Empty);

    /// <summary>
    /// The rows the grid shows now, already filtered by the find box. Every Refresh builds new row
    /// objects, so the selection is restored by key.
    /// </summary>
    private List<SheetSetRow> _rows = new();
    /// <summary>
    /// Set only by a successful Apply, and cleared by Start over; it enables Export result.
    /// </summary>
    private ApplyResult<SheetPlan>? _sheetResult;
    /// <summary>
    /// Context of the last host preview or apply, used for the model name and the time in the
    /// result report.
    /// </summary>
    private RunContext _sheetContext = new();
    /// <summary>
    /// The last drawing index preview and the spec it was made with. Create or update needs both,
    /// and the spec's key must still match.
    /// </summary>
    private DrawingIndexState? _indexStateResult;
    private DrawingIndexSpec? _indexSpecPreviewed;
    /// <summary>
    /// True while ApplySettings or FillChoices set controls, so their change handlers neither
    /// refresh nor save.
    /// </summary>
    private bool _loading;
    private bool _refreshing;
    /// <summary>
    /// Stops a second RereadModel from starting while one host read is pending.
    /// </summary>
    private bool _reading;
    private Point _dragStart;
    private SheetSetRow? _dragRow;
    private DataGridColumn? _xColumn;
    private SheetsRequest? _request;
    private SheetPlan? _sheetPlanApplied;

    // === Layout =============================================================

    /// <summary>
    /// The whole tool on one dialog: the add, rename and order buttons with the
    /// find box on top, the numbering notice, the grid, and below it the hint
    /// and the more options that fold away.
    /// </summary>
    private UIElement BuildBody()
    {
        // Order of docking matters: search and notice dock at the top, the options and the hint at
        // the bottom, and the grid border, added last, fills what is left.
        var body = new DockPanel();

        var search = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var buttons = new WrapPanel();
        var addButton = Theme.SmallButton("Add sheets...");
        addButton.ToolTip = "Paste a list or import an Excel file. The new sheets appear in the list; nothing is created until Apply.";
        addButton.Click += (_, _) => AddSheets();
        var renameButton = Theme.SmallButton("Rename or renumber...");
        renameButton.ToolTip = "Find and replace, add or remove a prefix or suffix, renumber in a sequence, change case or swap two numbers on the sheets picked in the list.";
        renameButton.Click += (_, _) => RenameOrRenumber();
        renameButton.Margin = new Thickness(8, 0, 0, 4);
        addButton.Margin = new Thickness(0, 0, 0, 4);
        _moveUp.Margin = new Thickness(16, 0, 0, 4);
        _moveDown.Margin = new Thickness(8, 0, 0, 4);
        _sort.Margin = new Thickness(8, 0, 0, 4);
        _moveUp.ToolTip = "Moves the picked sheets up one place. The order of the list is the order of Sheet X of Y.";
        _moveDown.ToolTip = "Moves the picked sheets down one place.";
        _sort.ToolTip = "Puts the whole list in order of sheet number (M-2 before M-10).";
        _moveUp.Click += (_, _) => MoveSelected(-1);
        _moveDown.Click += (_, _) => MoveSelected(1);
        _sort.Click += (_, _) =>
        {
            if (_model is null) return;
            SheetSetEditor.SortByNumber(_model, _input);
            ShowNote("The list is in order of sheet number.");
        };
        var startOver = Theme.SmallButton("Start over");
        startOver.Margin = new Thickness(8, 0, 0, 4);
        startOver.ToolTip = "Forgets every change you made in this window and reads the sheets again. The model is not changed.";
        startOver.Click += (_, _) => StartOver();
        foreach (var element in new UIElement[] { addButton, renameButton, _moveUp, _moveDown, _sort, startOver })
            buttons.Children.Add(element);

        // In the search row the find box docks right first and its label right next to it, so the
        // buttons fill the remaining width on the left.
        DockPanel.SetDock(_findBox, Dock.Right);
        _findBox.ToolTip = "Shows only the sheets whose number or name holds this text (Ctrl+F).";
        AutomationProperties.SetName(_findBox, "Find");
        // Each keystroke runs a full Refresh: the plan is built again and the rows are filtered,
        // and any note is kept.
        _findBox.TextChanged += (_, _) => Refresh(true);
        search.Children.Add(_findBox);
        var findLabel = new TextBlock
        {
            Text = "Find",
            Foreground = Theme.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        DockPanel.SetDock(findLabel, Dock.Right);
        search.Children.Add(findLabel);
        search.Children.Add(buttons);
        DockPanel.SetDock(search, Dock.Top);
        body.Children.Add(search);

        _noticeBox.Child = _notice;
        DockPanel.SetDock(_noticeBox, Dock.Top);
        body.Children.Add(_noticeBox);

        var more = BuildMoreOptions();
        DockPanel.SetDock(more, Dock.Bottom);
        // Caps the options' scroll area from the body height through MoreOptionsHeight: a body of
        // 500 allows 240, one of 300 is held at the minimum of 90, and one of 700 at the maximum
        // of 300, so the list always keeps some room.
        body.SizeChanged += (_, e) =>
            ((ScrollViewer)more.Content!).MaxHeight = MoreOptionsHeight(e.NewSize.Height);
        body.Children.Add(more);

        var help = Theme.Hint("Tick the sheets that are in the set. Drag a row or use Move to set the order. Click a Sheet X of Y to type your own. Delete removes a new sheet you have not created yet.");
        help.Margin = new Thickness(0, 8, 0, 0);
        DockPanel.SetDock(help, Dock.Bottom);
        body.Children.Add(help);

        // Added last, so the DockPanel gives the grid all the space the docked parts leave.
        body.Children.Add(new Border
        {
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1),
            Child = BuildGrid()
        });
        return body;
    }

    private UIElement BuildGrid()
    {
        // The grid itself is editable, but every column except Sheet X of Y is read-only, and
        // BeginningEdit also refuses rows that are out of the set.
        _grid.IsReadOnly = false;
        _grid.CanUserSortColumns = false;
        _grid.CanUserReorderColumns = false;
        _grid.AllowDrop = true;
        _grid.RowHeight = 30;
        // The Number column combines the In the set tick with the number; the column is read-only,
        // so the tick works through its own binding, not through cell editing.
        var numberColumn = new DataGridTemplateColumn
        {
            Header = "Number",
            Width = new DataGridLength(190),
            IsReadOnly = true
        };
        var number = new FrameworkElementFactory(typeof(StackPanel));
        number.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var tick = new FrameworkElementFactory(typeof(CheckBox));
        // TwoWay with PropertyChanged sends a click to the row at once; each row is built with
        // Ticked as its callback.
        tick.SetBinding(ToggleButton.IsCheckedProperty,
            new Binding(nameof(SheetSetRow.InSet))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
        // CanTick disables the tick for rows where the row does not allow it.
        tick.SetBinding(IsEnabledProperty, new Binding(nameof(SheetSetRow.CanTick)));
        tick.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        tick.SetValue(MarginProperty, new Thickness(6, 0, 8, 0));
        tick.SetValue(ToolTipProperty, "In the set: counted in Sheet X of Y");
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(SheetSetRow.Number)));
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        number.AppendChild(tick);
        number.AppendChild(text);
        numberColumn.CellTemplate = new DataTemplate { VisualTree = number };
        _grid.Columns.Add(numberColumn);
        var nameColumn = ReportChrome.Column(_grid, "Name", nameof(SheetSetRow.Name), 280);
        nameColumn.IsReadOnly = true;
        nameColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        nameColumn.MaxWidth = double.PositiveInfinity;
        // Commits on LostFocus, so a typed value reaches the row when the cell is left; rows are
        // built with TypedXOfY as their callback.
        var xColumn = new DataGridTextColumn
        {
            Header = "Sheet X of Y",
            Binding = new Binding(nameof(SheetSetRow.XOfY))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
            },
            Width = new DataGridLength(130)
        };
        var xStyle = new Style(typeof(TextBlock));
        xStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        xStyle.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(SheetSetRow.XOfYTip))));
        xColumn.ElementStyle = xStyle;
        var xEditStyle = new Style(typeof(TextBox));
        xEditStyle.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center));
        xColumn.EditingElementStyle = xEditStyle;
        _grid.Columns.Add(xColumn);
        // Kept so that a double-click on this column edits the cell instead of opening the sheet.
        _xColumn = xColumn;
        var changeColumn = ReportChrome.Column(_grid, "Change", nameof(SheetSetRow.Change), 180);
        changeColumn.IsReadOnly = true;
        changeColumn.Width = new DataGridLength(0.7, DataGridLengthUnitType.Star);
        changeColumn.MaxWidth = double.PositiveInfinity;
        // Based on the theme's row style so its setters stay in force; the triggers colour the
        // text by the row's Status string, "Error" in the bad colour and "Skipped" in the warning
        // colour.
        var rowStyle = new Style(typeof(DataGridRow), Theme.StyleFor(typeof(DataGridRow)));
        var error = new DataTrigger
        {
            Binding = new Binding(nameof(SheetSetRow.Status)),
            Value = "Error"
        };
        error.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Bad));
        var skipped = new DataTrigger
        {
            Binding = new Binding(nameof(SheetSetRow.Status)),
            Value = "Skipped"
        };
        skipped.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Warning));
        rowStyle.Triggers.Add(error);
        rowStyle.Triggers.Add(skipped);
        _grid.RowStyle = rowStyle;
        // Only the Sheet X of Y cell of a row in the set is editable by hand.
        _grid.BeginningEdit += (_, e) =>
        {
            if (e.Row.Item is SheetSetRow { InSet: false }) e.Cancel = true;
        };
        // Refresh clears and re-adds the selection one row at a time, which raises this event many
        // times; it calls UpdateButtons once at its end instead.
        _grid.SelectionChanged += (_, _) => { if (!_refreshing) UpdateButtons(); };
        // Delete removes the picked new sheets that were never created.
        _grid.PreviewKeyDown += (_, e) =>
        {
            // Delete is ignored while a TextBox has focus, so it still deletes text in an X of Y
            // cell being edited.
            if (e.Key != Key.Delete || !_grid.IsKeyboardFocusWithin || Keyboard.FocusedElement is TextBox) return;
            // RemoveNew only drops picked rows that are new and not yet created, and returns how
            // many it removed; sheets in the model are never removed.
            int removed = SheetSetEditor.RemoveNew(_input, SelectedKeys());
            if (removed > 0)
                ShowNote($"Removed {removed} new " + (removed == 1 ? "sheet" : "sheets") + " from the list.");
            else
                SetStatus("Only a new sheet that has not been created yet can be removed here. No sheet in the model is ever deleted.", Theme.Warning);
            // Handled in both cases, so the grid does no Delete handling of its own.
            e.Handled = true;
        };
        // Double-click anywhere but the Sheet X of Y cell opens the picked sheet.
        _grid.MouseDoubleClick += (_, e) =>
        {
            var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
            // The click has to land inside a cell, and not in the X of Y column, which opens its
            // own editor on a double-click.
            if (cell is null || ReferenceEquals(cell.Column, _xColumn)) return;
            OpenSelectedSheet();
        };
        // Drag a picked row to re-order the numbering.
        _grid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            var hit = e.OriginalSource as DependencyObject;
            _dragStart = e.GetPosition(_grid);
            // A press on a tick box or a text box starts no drag, so ticking and typing work as
            // usual.
            _dragRow = FindAncestor<ToggleButton>(hit) is not null || FindAncestor<TextBox>(hit) is not null
                ? null
                : RowAt(hit);
        };
        _grid.PreviewMouseLeftButtonUp += (_, _) => _dragRow = null;
        _grid.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dragRow is null) return;
            var offset = e.GetPosition(_grid) - _dragStart;
            // No drag starts until the pointer has moved past the system's drag distance on either
            // axis.
            if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var row = _dragRow;
            // Cleared before the drag, so a move during the drag cannot start a second one.
            _dragRow = null;
            // DropRows moves the selected rows, so dragging a row that is not picked makes it the
            // only pick.
            if (!_grid.SelectedItems.Contains(row))
            {
                _grid.SelectedItems.Clear();
                _grid.SelectedItems.Add(row);
            }
            // DoDragDrop does not return until the drop or cancel has finished.
            DragDrop.DoDragDrop(_grid, new DataObject(DragFormat, "rows"), DragDropEffects.Move);
        };
        _grid.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        _grid.Drop += (_, e) =>
        {
            if (!e.Data.GetDataPresent(DragFormat)) return;
            e.Handled = true;
            DropRows(e);
        };
        return _grid;
    }

    /// <summary>The more-options panel does not cover the sheet list, however far you drag it down.</summary>
    private static double MoreOptionsHeight(double body) =>
        Math.Max(90, Math.Min(300, body - 260));

    /// <summary>
    /// Places the option controls, which are all fields, and hooks the ones that change the plan;
    /// the drawing index controls are only read when Preview or Create is clicked.
    /// </summary>
    private Expander BuildMoreOptions()
    {
        var options = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        options.Children.Add(Theme.Section("Part of a bigger set"));
        options.Children.Add(_bigger);
        var pair = new WrapPanel { Margin = new Thickness(16, 0, 0, 0) };
        // Each pair is a muted label followed by its box; both boxes share the same layout.
        foreach (var (label, box) in new[]
        {
            ("First sheet is number", _startAt),
            ("Total sheets in the bigger set (leave empty to count this set only)", _biggerTotal)
        })
        {
            var column = new StackPanel { Orientation = Orientation.Horizontal };
            column.Children.Add(new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                Foreground = Theme.Muted
            });
            box.Margin = new Thickness(0, 0, 16, 0);
            column.Children.Add(box);
            pair.Children.Add(column);
        }
        options.Children.Add(pair);
        _biggerHint.Margin = new Thickness(16, 0, 0, 0);
        options.Children.Add(_biggerHint);
        _bigger.Checked += (_, _) => BiggerChanged();
        _bigger.Unchecked += (_, _) => BiggerChanged();
        // Typing in either box plans again right away, and ReadInput shows any parse problem below
        // them.
        _startAt.TextChanged += (_, _) => Refresh(true);
        _biggerTotal.TextChanged += (_, _) => Refresh(true);

        options.Children.Add(Theme.Section("Sheet X of Y is written to"));
        options.Children.Add(Theme.Label("The sheet's place in the set (the X)"));
        options.Children.Add(_xParam);
        options.Children.Add(Theme.Label("The number of sheets in the set (the Y)"));
        options.Children.Add(_yParam);
        options.Children.Add(Theme.Hint("Sheet parameters. The title block shows them with its SHEET (SINGLE) and SHEETS (TOTAL) labels. Setwise finds parameters with those names by itself."));

        options.Children.Add(Theme.Section("If a number you add already exists"));
        options.Children.Add(_ruleUpdate);
        options.Children.Add(_ruleSkip);
        options.Children.Add(_ruleRefuse);

        options.Children.Add(Theme.Section("Placeholders"));
        options.Children.Add(_asPlaceholders);
        options.Children.Add(_convertPlaceholders);
        // The long labels wrap instead of being clipped at the dialog's edge.
        foreach (var checkbox in new[] { _asPlaceholders, _convertPlaceholders })
        {
            // Only string content is wrapped in a TextBlock; any other content is left as it is.
            if (checkbox.Content is string wrap)
                checkbox.Content = new TextBlock { Text = wrap, TextWrapping = TextWrapping.Wrap };
        }

        options.Children.Add(Theme.Section("Printing"));
        options.Children.Add(_remind);
        options.Children.Add(_indexUpdated);

        options.Children.Add(Theme.Section("Drawing index (sheet list schedule)"));
        options.Children.Add(Theme.Label("Schedule name"));
        options.Children.Add(_indexName);
        options.Children.Add(Theme.Label("Fields (in this order)"));
        var fieldBox = new Border
        {
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1),
            Child = new ScrollViewer { Content = _indexFields, MaxHeight = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        options.Children.Add(fieldBox);
        options.Children.Add(Theme.Label("Sort by"));
        options.Children.Add(_indexSort);
        options.Children.Add(_indexDescending);
        var indexButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0)
        };
        var indexPreview = Theme.SmallButton("Preview schedule");
        indexPreview.Click += (_, _) => DrawingIndex(apply: false);
        var indexApply = Theme.SmallButton("Create or update...");
        indexApply.Margin = new Thickness(4, 0, 0, 0);
        indexApply.Click += (_, _) => DrawingIndex(apply: true);
        indexButtons.Children.Add(indexPreview);
        indexButtons.Children.Add(indexApply);
        options.Children.Add(indexButtons);
        options.Children.Add(_indexState);
        options.Children.Add(Theme.Hint("A native Revit schedule, so it updates itself. It is saved on its own (its own undo step), not with Apply. Setwise only ever updates a sheet list it created (kept in a file in your profile, not in the model)."));

        // These change the plan, so they refresh while the note is kept. The reminder is hooked on
        // its own because it does not change the plan and saves at once.
        foreach (var control in new Control[] { _xParam, _yParam, _ruleUpdate, _ruleSkip, _ruleRefuse, _asPlaceholders, _convertPlaceholders })
            Watch(control);
        _remind.Checked += (_, _) => SaveRemind();
        _remind.Unchecked += (_, _) => SaveRemind();
        var summary = new StackPanel();
        summary.Children.Add(new TextBlock
        {
            Text = "More options",
            FontWeight = FontWeights.SemiBold
        });
        summary.Children.Add(new TextBlock
        {
            Text = "Part of a bigger set (start at another number), Sheet X of Y parameters, drawing index sheet list, placeholders",
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap
        });
        var more = new Expander
        {
            Header = summary,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // 300 is only the first limit; the body's SizeChanged handler resets it to fit the window.
        var shown = new ScrollViewer { Content = options, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        more.Content = shown;
        return more;
    }

    // === Settings and choices ===============================================

    private void Watch(Control control)
    {
        // RadioButton is a ToggleButton, so the rule buttons get both handlers; any other control
        // type gets none.
        switch (control)
        {
            case ToggleButton toggle:
                toggle.Checked += (_, _) => Refresh(keepNote: true);
                toggle.Unchecked += (_, _) => Refresh(keepNote: true);
                break;
            case ComboBox combo:
                combo.SelectionChanged += (_, _) => Refresh(keepNote: true);
                break;
        }
    }

    /// <summary>
    /// Both boxes are enabled only while the tick is on. Their text stays, and ReadInput passes the
    /// tick state on to ParseBiggerSet.
    /// </summary>
    private void BiggerChanged()
    {
        _startAt.IsEnabled = _bigger.IsChecked == true;
        _biggerTotal.IsEnabled = _bigger.IsChecked == true;
        Refresh(keepNote: true);
    }

    private void ApplySettings()
    {
        _loading = true;
        // Exactly one collision rule is ticked, because the three radios share the "sh-rule"
        // group.
        _ruleUpdate.IsChecked = _settings.Collision == CollisionRule.UpdateIt;
        _ruleSkip.IsChecked = _settings.Collision == CollisionRule.Skip;
        _ruleRefuse.IsChecked = _settings.Collision == CollisionRule.RefuseImport;
        _convertPlaceholders.IsChecked = _settings.ConvertPlaceholders;
        _remind.IsChecked = _settings.RemindBeforePrint;

        // The default title block is looked up once the sheets are read.
        _indexName.Text = _settings.IndexName;
        _loading = false;
    }

    /// <summary>
    /// Copies the control state into `_settings` before a save; the callers save right after.
    /// </summary>
    private void ReadSettings()
    {
        // If more than one were ticked, Refuse would win over Skip and Skip over Update;
        // CreateOptions uses the same order.
        _settings.Collision = _ruleRefuse.IsChecked == true ? CollisionRule.RefuseImport
            : _ruleSkip.IsChecked == true ? CollisionRule.Skip
            : CollisionRule.UpdateIt;
        _settings.ConvertPlaceholders = _convertPlaceholders.IsChecked == true;
        // The title block is stored by its display text. Before a pick or a load the saved value
        // is kept; a null id is stored as "(no title block)", and an id that is no longer in the
        // model as an empty string.
        _settings.DefaultTitleBlock = _titleBlockChosen
            ? (_titleBlockId is null
                ? "(no title block)"
                : _model?.TitleBlocks.FirstOrDefault(t => t.Id == _titleBlockId.Value)?.Display ?? string.Empty)
            : _settings.DefaultTitleBlock;
        _settings.Index = IndexOptions();
        _settings.IndexName = _indexName.Text.Trim();
        _settings.IndexFields = IndexFields();
        _settings.IndexSort = _indexSort.SelectedItem as string ?? string.Empty;
        _settings.RemindBeforePrint = _remind.IsChecked == true;
    }

    /// <summary>Remembering the reminder is its own little setting, not a half-typed Apply.</summary>
    private void SaveRemind()
    {
        if (_loading) return;
        _settings.RemindBeforePrint = _remind.IsChecked == true;
        TrySaveSettings();
        SetStatus(_settings.RemindBeforePrint
            ? "Print reminder on: a warning only, when the sheet set changed since the last Sheet X of Y was written."
            : "Print reminder off.");
    }

    private void TrySaveSettings()
    {
        // A failed save is only logged; the window keeps going with the settings it has in memory.
        try
        {
            ProjectSettings.Write(_settingsFile, "sheets", _host.Setup.ModelId, _host.Setup.ModelName,
                _settings.ToJson(), DateTime.Today);
        }
        catch (Exception ex)
        {
            Log.Error("Settings not saved", ex);
        }
    }

    // === Data ===============================================================

    private void LoadSheets()
    {
        // The host answers through the callback. On failure `_model` stays as it was, which is
        // null on the first read, so the buttons stay off.
        _chrome.SetBusy(true, "Reading sheets...");
        UpdateButtons();
        _host.LoadSheets(outcome =>
        {
            _chrome.SetBusy(false, string.Empty);
            if (outcome.Result is null)
            {
                SetStatus(outcome.Error ?? "The sheets could not be read.", Theme.Bad);
                UpdateButtons();
                return;
            }
            _model = outcome.Result;
            // Runs before Refresh because ReadInput reads the parameter pickers it fills; it sets
            // `_loading` itself, so filling them does not plan too early.
            FillChoices();
            _input = SheetSetEditor.FromModel(_model);
            UpdateIndexUpdated();
            Refresh();
            // Replaces the status Refresh just set, leaving the plan footer without a note.
            SetStatus(SheetSetText.Footer(_plan));
        });
    }

    private void FillChoices()
    {
        if (_model is null) return;
        _loading = true;

        // The saved title block is looked up only once. After that, a pick in Add sheets survives
        // rereads; a name the model lacks gives a null id.
        if (!_titleBlockChosen)
        {
            _titleBlockId = _settings.DefaultTitleBlock == "(no title block)"
                ? null
                : _model.DefaultTitleBlock(_settings.DefaultTitleBlock)?.Id;
            _titleBlockChosen = true;
        }

        // Only writable text or number parameters can take X or Y, so only those are offered.
        var writable = _model.SheetParameters
            .Where(p => p.Writable && (p.Kind == ValueKind.Text || p.Kind == ValueKind.Number))
            .Select(p => p.Name).ToList();
        var (numberingSequence, numberingTotal) = SheetSetPlanner.FindNumberingParameters(_model);

        // The saved parameters win while the model still has them; otherwise
        // the ones the planner finds.
        var xDefault = writable.Contains(_settings.Index.SequenceParameter)
            ? _settings.Index.SequenceParameter
            : numberingSequence;
        var yDefault = writable.Contains(_settings.Index.TotalParameter)
            ? _settings.Index.TotalParameter
            : writable.Contains(_settings.Index.SequenceParameter) ? string.Empty : numberingTotal;
        _xParam.ItemsSource = writable;
        // An empty default leaves X unpicked, which IndexOptions turns into an empty
        // SequenceParameter.
        _xParam.SelectedItem = xDefault.Length > 0 ? xDefault : null;
        var yChoices = new List<string> { NoY };
        yChoices.AddRange(writable);
        _yParam.ItemsSource = yChoices;
        _yParam.SelectedItem = yDefault.Length > 0 ? yDefault : NoY;

        var allFields = _model.SheetParameters.Select(p => p.Name).ToList();
        _indexFields.Children.Clear();
        // Sheet Number and Sheet Name lead the choice list.
        var fields = new List<string> { NumberField, NameField };
        // Sheet Number and Sheet Name go first whether or not the model lists them; the others
        // keep the model's order.
        fields.AddRange(allFields.Where(n => n != NumberField && n != NameField));
        // Drop chosen names the model no longer has, build one tick box per name.
        foreach (var removed in _settings.IndexFields.Where(f => !fields.Contains(f)).ToList())
            _settings.IndexFields.Remove(removed);
        // Saved fields come first in their saved order, and the rest follow in list order from
        // 1000 up. Example: saved [Sheet Name, Drawn By] gives Sheet Name, Drawn By, then Sheet
        // Number and the others.
        foreach (var name in fields.OrderBy(f => _settings.IndexFields.Contains(f) ? _settings.IndexFields.IndexOf(f) : 1000 + fields.IndexOf(f)))
        {
            var box = new CheckBox { Content = name, Tag = name, IsChecked = _settings.IndexFields.Contains(name) };
            box.Margin = new Thickness(0);
            box.Checked += (_, _) => RefreshSortChoices();
            box.Unchecked += (_, _) => RefreshSortChoices();
            _indexFields.Children.Add(box);
        }
        RefreshSortChoices();
        // The saved sort field is restored only while it is still ticked; otherwise the first
        // ticked field is used, or null when none is ticked.
        _indexSort.SelectedItem = IndexFields().Contains(_settings.IndexSort) ? _settings.IndexSort : IndexFields().FirstOrDefault();
        _loading = false;
    }

    /// <summary>
    /// The ticked boxes in panel order; each box's Tag holds its field name.
    /// </summary>
    private List<string> IndexFields() =>
        _indexFields.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
            .Select(c => (string)c.Tag!).ToList();

    /// <summary>
    /// The empty first entry means no sort. A previous choice stays if it is still offered;
    /// otherwise the first ticked field is picked, or the empty entry when nothing is ticked.
    /// </summary>
    private void RefreshSortChoices()
    {
        var previous = _indexSort.SelectedItem as string;
        var order = new List<string> { string.Empty };
        order.AddRange(IndexFields());
        _indexSort.ItemsSource = order;
        _indexSort.SelectedItem = previous is not null && order.Contains(previous)
            ? previous
            : order.Count > 1 ? order[1] : order[0];
    }

    /// <summary>
    /// A failed read of the record is only logged, and the label keeps its old text.
    /// </summary>
    private void UpdateIndexUpdated()
    {
        try
        {
            _indexUpdated.Text = _host.LoadIndexRecord().LastUpdatedText;
        }
        catch (Exception ex)
        {
            Log.Error("Index record", ex);
        }
    }

    /// <summary>
    /// NoY becomes an empty total. The order is always Natural, and the format comes from the saved
    /// settings, as no control sets it.
    /// </summary>
    private SheetIndexOptions IndexOptions()
    {
        return new SheetIndexOptions
        {
            SequenceParameter = _xParam.SelectedItem as string ?? string.Empty,
            TotalParameter = _yParam.SelectedItem is string y && y != NoY ? y : string.Empty,
            Order = IndexOrder.Natural,
            Format = _settings.Index.Format
        };
    }

    private SheetCreateOptions CreateOptions() => new()
    {
        DefaultTitleBlockId = _titleBlockId,
        Collision = _ruleRefuse.IsChecked == true ? CollisionRule.RefuseImport
            : _ruleSkip.IsChecked == true ? CollisionRule.Skip
            : CollisionRule.UpdateIt,
        AsPlaceholders = _asPlaceholders.IsChecked == true,
        ConvertPlaceholders = _convertPlaceholders.IsChecked == true,
        Culture = CultureInfo.CurrentCulture
    };

    /// <summary>
    /// Called by each Refresh and again before Apply, so `_input` always plans with what the
    /// controls show.
    /// </summary>
    private void ReadInput()
    {
        _input.Create = CreateOptions();
        _input.Index = IndexOptions();
        // ParseBiggerSet returns an empty string when the input is valid, and otherwise the
        // problem text; that text goes into `_input` for the planner and is shown as the hint
        // below the boxes.
        string problem = SheetSetEditor.ParseBiggerSet(
            _bigger.IsChecked == true, _startAt.Text, _biggerTotal.Text,
            CultureInfo.CurrentCulture, out int startAt, out int? total);
        _input.StartAt = startAt;
        _input.BiggerTotal = total;
        _input.BiggerProblem = problem;
        _biggerHint.Text = problem;
        _biggerHint.Visibility = problem.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // === The grid ===========================================================

    private void ShowNote(string note)
    {
        _note = note;
        Refresh(keepNote: true);
    }

    /// <summary>
    /// Rows are matched by key with ordinal comparison, because Refresh rebuilds the row objects.
    /// </summary>
    private HashSet<string> SelectedKeys() => _grid.SelectedItems.OfType<SheetSetRow>()
        .Select(r => r.Key).ToHashSet(StringComparer.Ordinal);

    private void Refresh() => Refresh(keepNote: false);

    /// <summary>
    /// Returns without doing anything while controls are being filled, while a refresh is running,
    /// or before a model is loaded. Otherwise it plans again, rebuilds the rows and restores the
    /// selection, and sets the notice, status and buttons.
    /// </summary>
    private void Refresh(bool keepNote)
    {
        if (_loading || _refreshing || _model is null) return;
        _refreshing = true;
        try
        {
            if (!keepNote) _note = string.Empty;
            ReadInput();
            try
            {
                _plan = SheetSetPlanner.Plan(_model, _input, CultureInfo.CurrentCulture);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException
                or KeyNotFoundException)
            {
                Log.Error("Sheets plan", ex);
                _plan = null;
            }
            // Read before ItemsSource is replaced, because the new row objects carry no selection.
            var selected = SelectedKeys();
            string find = _findBox.Text.Trim();
            // Placeholder sheets, new or already in the model, are not in the
            // set unless they are converted; a refused new row is not either.
            var placeholderIds = _model.Sheets.Where(s => s.IsPlaceholder).Select(s => s.Id).ToHashSet();
            _rows = new List<SheetSetRow>();
            if (_plan is not null)
            {
                foreach (var row in _plan.Rows)
                {
                    // The search matches case-insensitively on the new number, the new name or the
                    // old number. Example: "A-1" still shows a sheet being renumbered from A-101
                    // to B-101.
                    if (find.Length > 0
                        && row.NewNumber.IndexOf(find, StringComparison.OrdinalIgnoreCase) < 0
                        && row.NewName.IndexOf(find, StringComparison.OrdinalIgnoreCase) < 0
                        && row.OldNumber.IndexOf(find, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // A new placeholder row counts as a placeholder, and so does a model sheet
                    // that is a placeholder, unless this plan converts it.
                    bool placeholder = row.Action == SheetAction.NewPlaceholder
                        || (row.SheetId is not null && placeholderIds.Contains(row.SheetId.Value)
                            && row.Action != SheetAction.ConvertPlaceholder);
                    // The value given to each row: placeholders are not in the set, and neither is
                    // an errored new row (Error with no sheet id); an errored model sheet still
                    // is.
                    bool inSet = !placeholder && (row.Action != SheetAction.Error || row.SheetId is not null);
                    _rows.Add(new SheetSetRow(row, inSet, Ticked, TypedXOfY));
                }
            }
            _grid.ItemsSource = _rows;
            _grid.SelectedItems.Clear();
            foreach (var row in _rows.Where(r => selected.Contains(r.Key))) _grid.SelectedItems.Add(row);
            string numbering = _plan?.NumberingProblem ?? string.Empty;
            // The notice is visible only while the plan reports a numbering problem.
            _notice.Text = numbering.Length == 0 ? string.Empty : SheetSetText.NumberingNotice(numbering);
            _noticeBox.Visibility = numbering.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            string footer = SheetSetText.Footer(_plan);
            SetStatus(_note.Length > 0 ? $"{_note} {footer}" : footer);
            UpdateButtons();
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Called back by a row when its tick changes; it updates the matching input item, and a key
    /// that is not found is ignored.
    /// </summary>
    private void Ticked(string key, bool inSet)
    {
        var item = _input.Items.FirstOrDefault(i => i.Key == key);
        if (item is null) return;
        item.InSet = inSet;
        // Clears any typed X of Y when a sheet leaves the set, so the value does not come back if
        // the sheet is ticked again.
        if (!inSet) item.XOfYText = string.Empty; // nothing to number
        // Posted rather than called directly, so the grid is rebuilt after the binding that called
        // this method has finished.
        Dispatcher.BeginInvoke(() => Refresh());
    }

    /// <summary>Type a row's Sheet X of Y here; written on the next Apply.</summary>
    private void TypedXOfY(string key, string text)
    {
        var item = _input.Items.FirstOrDefault(i => i.Key == key);
        if (item is null) return;
        string typed = text.Trim();
        // With a separate Y parameter the text must have the form token, "of", token, in any case:
        // "5 of 12" and "5 OF 12" pass, while "5/12" and "5" fail. An empty text clears the value,
        // and without a Y parameter any text is accepted.
        if (typed.Length > 0 && _input.Index.TotalParameter.Length > 0
            && !Regex.IsMatch(typed, @"^\s*\S+\s+of\s+\S+\s*$", RegexOptions.IgnoreCase))
        {
            SetStatus("Type Sheet X of Y like 5 of 12 (the X, the word of, then the Y).", Theme.Warning);
            // The rejected text is not stored; the refresh rebuilds the rows from `_input`, so the
            // cell shows its last accepted value again.
            Dispatcher.BeginInvoke(() => Refresh(keepNote: true));
            return;
        }
        item.XOfYText = typed;
        Dispatcher.BeginInvoke(() => Refresh(keepNote: true));
    }

    private void UpdateButtons()
    {
        // BuildBody wires grid events that can call this before the constructor has created Apply,
        // hence the null check.
        if (_apply is null) return;
        bool busy = _chrome.Running;
        bool picked = _grid.SelectedItems.Count > 0;
        _apply.Content = SheetSetText.Button(_plan);
        // Apply needs a loaded model, a plan the planner allows to run, and no host run in
        // progress.
        _apply.IsEnabled = !busy && _model is not null && _plan is not null && _plan.CanApply;
        _moveUp.IsEnabled = !busy && picked;
        _moveDown.IsEnabled = !busy && picked;
        _sort.IsEnabled = !busy && _model is not null;
        _exportDry.IsEnabled = !busy && _plan is not null && _plan.Rows.Count > 0;
        _exportResult.IsEnabled = !busy && _sheetResult is not null;
        _reload.IsEnabled = !busy;
    }

    // === Row editing ========================================================

    private void MoveSelected(int direction)
    {
        if (_model is null) return;
        var keys = SelectedKeys();
        if (keys.Count == 0) return;
        // The predicate limits the move to the rows the find box shows; when Move reports nothing
        // moved, only the status changes.
        var visible = _rows.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        if (!SheetSetEditor.Move(_input, keys, direction, i => visible.Contains(i.Key)))
        {
            SetStatus(direction < 0 ? "The picked sheets are already at the top." : "The picked sheets are already at the bottom.");
            return;
        }
        Refresh();
    }

    /// <summary>Dropped on a row: those rows go there; dropped below the last, at the end.</summary>
    private void DropRows(DragEventArgs e)
    {
        var keys = SelectedKeys();
        if (keys.Count == 0) return;
        var target = FindAncestor<DataGridRow>(_grid.InputHitTest(e.GetPosition(_grid)) as DependencyObject);
        string before = string.Empty;
        if (target?.Item is SheetSetRow over)
        {
            // Above the row's middle lands before it, below it after it.
            before = e.GetPosition(target).Y > target.ActualHeight / 2
                ? _rows is var list && list.IndexOf(over) is var i && i >= 0 && i + 1 < list.Count
                    ? list[i + 1].Key
                    : string.Empty
                : over.Key;
        }
        if (SheetSetEditor.MoveBefore(_input, keys, before)) Refresh();
    }

    private static SheetSetRow? RowAt(DependencyObject? d) =>
        FindAncestor<DataGridRow>(d)?.Item as SheetSetRow;

    /// <summary>The nearest element of type <typeparamref name="T"/> at or above <paramref name="d"/> in the visual tree.</summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null and not T)
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    // === Buttons ============================================================

    private void AddSheets()
    {
        if (_model is null || _chrome.Running) return;
        // The first choice has a null id, which means no title block.
        var choices = new List<KeyValuePair<string, long?>>
        {
            new("(no title block)", null)
        };
        choices.AddRange(_model.TitleBlocks.Select(t => new KeyValuePair<string, long?>(t.Shown, t.Id)));
        var dialog = new SheetsAddDialog(this, choices, _titleBlockId);
        if (dialog.ShowDialog() != true) return;
        _titleBlockId = dialog.TitleBlockId;
        _titleBlockChosen = true;
        // The dialog returns either Import or a pasted text; the paste path gets the text, which
        // may be null.
        if (dialog.Choice == AddSheetsChoice.Import) { ImportList(); return; }
        OpenPaste(dialog.Pasted);
    }

    private void OpenPaste(string? text)
    {
        // Nothing goes on to the column dialog when the parsed text has no rows.
        var table = PastedTableParser.Parse(text ?? string.Empty);
        if (table.Rows.Count == 0)
        {
            SetStatus("Nothing to add: the text has no rows.", Theme.Warning);
            return;
        }
        // Only writable parameters can be mapped to pasted columns; before a load the list is
        // empty.
        var writable = _model?.SheetParameters.Where(p => p.Writable).Select(p => p.Name).ToList()
            ?? new List<string>();
        var dialog = new SheetsPasteDialog(this, table, writable, _settings.PasteColumns);
        if (dialog.ShowDialog() != true) return;
        // The column mapping is saved as soon as the dialog is confirmed, even if no row is added
        // afterwards.
        _settings.PasteColumns = dialog.ColumnKeys;
        TrySaveSettings();
        AddEntries(dialog.Entries, string.Join(" ", dialog.Notes));
    }

    private void ImportList()
    {
        var dialog = new XlsxImportDialog(this, "Import a sheet list",
            _settings.LastImportFolder, true);
        // Continues only when a file was confirmed and both a worksheet and a column mapping were
        // picked.
        if (dialog.ShowDialog() != true || dialog.Sheet is null || dialog.Mapping is null) return;
        // The folder is kept in memory only; it is written with the next settings save.
        _settings.LastImportFolder = Path.GetDirectoryName(dialog.Path) ?? string.Empty;
        var source = SheetListReader.FromSheet(dialog.Sheet, dialog.HeaderRow, dialog.Mapping);
        string from = Path.GetFileName(dialog.Path) + ", sheet " + dialog.Sheet.Name;
        AddEntries(SheetEntries.FromSource(source), $"From {from}. {string.Join(" ", source.Notes)}");
    }

    private void AddEntries(IReadOnlyList<SheetEntry> entries, string prefix)
    {
        if (_model is null) return;
        // The input's next line number before the add; each new row's number is at least this.
        int first = _input.NextLine;
        var result = SheetSetEditor.Add(_model, _input, SheetEntries.ToRows(entries));
        var parts = new List<string>();
        // Example note: "Added 3 rows to the list. 1 listed number is a sheet already in the model
        // (the rule under More options decides what happens)."
        if (result.Added > 0) parts.Add("Added " + result.Added + " " + (result.Added == 1 ? "row" : "rows") + " to the list");
        if (result.Matched > 0) parts.Add(result.Matched + " listed " + (result.Matched == 1 ? "number is a sheet" : "numbers are sheets")
            + " already in the model (the rule under More options decides what happens)");
        _note = (prefix.Length > 0 ? prefix.Trim() + " " : string.Empty)
            + (parts.Count == 0 ? "Nothing was added." : string.Join(". ", parts) + ".");
        // Refresh runs first, so the fresh rows exist in `_rows` before they are picked.
        Refresh(keepNote: true);
        // Fresh rows are picked, so you can rename or renumber them straight away.
        var fresh = _rows.Where(r => r.IsNew && int.TryParse(r.Key[1..], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int line) && line >= first).ToList();
        _grid.SelectedItems.Clear();
        foreach (var row in fresh) _grid.SelectedItems.Add(row);
        if (fresh.Count > 0) _grid.ScrollIntoView(fresh[0]);
    }

    /// <summary>
    /// Runs the rule from the dialog over the picked keys; the dialog is told how many rows are
    /// picked.
    /// </summary>
    private void RenameOrRenumber()
    {
        if (_model is null || _chrome.Running) return;
        var picked = SelectedKeys();
        var dialog = new SheetsRenameDialog(this, picked.Count);
        if (dialog.ShowDialog() != true) return;
        var result = SheetSetEditor.ApplyRule(_model, _input, picked, dialog.Rule);
        // A refused rule changed nothing: it is reported with a warning and no refresh.
        if (result.Refused.Length > 0)
        {
            Warn("The rule was not used", result.Refused);
            return;
        }
        // Only the first six problems are listed, so the warning stays short.
        if (result.Problems.Count > 0)
        {
            Warn(
                result.Changed == 0 ? "Nothing was changed" : "Some sheets were left as they are",
                string.Join("\n", result.Problems.Take(6))
                + "\n\n" + (result.Changed == 0
                    ? "No sheet got a new number or name."
                    : $"{result.Changed} other {(result.Changed == 1 ? "sheet" : "sheets")} will change.")
            );
        }
        string note = result.Changed == 0
            ? "The rule changed no sheet."
            : $"{result.Changed} {(result.Changed == 1 ? "sheet" : "sheets")} " + "will be renamed or renumbered (see Change).";
        // Sheets the model's owner check rules out are counted apart from the problems.
        if (result.Skipped > 0)
            note += $" {result.Skipped} {(result.Skipped == 1 ? "sheet is" : "sheets are")} owned by another user and left as they are.";
        ShowNote(note);
    }

    /// <summary>
    /// Drops every staged edit and reads the model again; a confirmation is asked only when
    /// something is staged.
    /// </summary>
    private void StartOver()
    {
        if (_model is null || _chrome.Running) return;
        int staged = SheetSetEditor.Staged(_input);
        if (staged > 0 && !Confirm(
            "Start over?",
            "Forgets the " + SheetSetText.Unapplied(_plan, staged) + " in this window and "
            + "reads the sheets again. The model is not changed.",
            "Start over", "Keep editing"))
        {
            return;
        }
        _chrome.SetBusy(true, "Reading sheets...");
        UpdateButtons();
        _host.LoadSheets(outcome =>
        {
            _chrome.SetBusy(false, string.Empty);
            if (outcome.Result is null)
            {
                SetStatus(outcome.Error ?? "The sheets could not be read.", Theme.Bad);
                UpdateButtons();
                return;
            }
            _model = outcome.Result;
            // Unlike LoadSheets, FillChoices is not run again, so the parameter and option choices
            // stay as they are.
            _input = SheetSetEditor.FromModel(_model);
            // Clearing the result disables Export result until the next Apply.
            _sheetResult = null;
            Refresh();
        });
    }

    // === Apply ==============================================================

    private bool Licensed(string tool)
    {
        // Checked at the Apply point for the given tool; when it is refused, the gate's message is
        // shown and the caller stops.
        LicenseResult gate = License.Current.Check(LicenseCheckPoint.Apply, tool);
        if (gate.Allowed) return true;
        TellUnlicensed(gate.Message);
        return false;
    }

    /// <summary>
    /// Starts the two-step apply: the host plans the input again and previews it, then
    /// ConfirmAndApplySheets asks and applies.
    /// </summary>
    private void Apply()
    {
        if (_chrome.Running || _model is null || _plan is null || !Licensed("Sheets")) return;
        // Reads the controls again so the input matches them, then saves the settings before the
        // run, so a cancelled or failed run still keeps them.
        ReadInput();
        ReadSettings();
        TrySaveSettings();
        // The host plans again against the model it reads, from a copy of the input.
        var snapshot = _input.Clone();
        var request = new SheetsRequest
        {
            Kind = SheetPlanKind.Set,
            IndexOptions = snapshot.Index,
            Planner = model => SheetSetPlanner.Plan(model, snapshot, CultureInfo.CurrentCulture),
            Progress = _chrome.OnProgress
        };
        _request = request;
        _chrome.SetBusy(true, "Checking the model...");
        UpdateButtons();
        _host.PreviewSheets(request, outcome =>
        {
            _chrome.SetBusy(false, string.Empty);
            UpdateButtons();
            if (outcome.Result is null)
            {
                SetStatus(outcome.Cancelled ? "Cancelled. The model was not changed." : (outcome.Error ?? "The check did not finish; nothing was changed."), Theme.Bad);
                return;
            }
            _sheetContext = outcome.Context;
            var plan = outcome.Result;
            // Posted, so the confirmation dialog opens after the host's callback has returned.
            Dispatcher.BeginInvoke(() => ConfirmAndApplySheets(plan, request));
        });
    }

    /// <summary>
    /// Shows the plan and applies it on confirmation. If the host finds the model changed since the
    /// preview, it returns a new plan and the reason, and this method runs again with them until
    /// the plan is applied or declined.
    /// </summary>
    private void ConfirmAndApplySheets(SheetPlan plan, SheetsRequest request, string? replanned = null)
    {
        string text = ToolWindow.ReplanText(replanned) + plan.ConfirmText();
        // Warns about typed sheet numbers only when a changed row had an old number that differs
        // from its new one.
        if (plan.Rows.Any(r => r.Changes && r.OldNumber.Length > 0 && r.OldNumber != r.NewNumber))
            text += "\n\nCallouts and section tags update by themselves; sheet numbers typed in text notes do not.";
        if (plan.NumberingProblem.Length > 0)
            text += "\n\nSheet X of Y is not written: " + plan.NumberingProblem;
        // A plan with nothing to apply is shown for information only and never reaches the host.
        if (!plan.CanApply)
        {
            Tell("Nothing to apply", PopupText.WithoutContinue(text), PopupKind.Info);
            return;
        }
        if (!ConfirmApply("Apply these sheet changes?", PopupText.WithoutContinue(text), SheetSetText.Button(plan)))
            return;

        // The progress callback is set again, as this request is used again on each new plan.
        request.Progress = _chrome.OnProgress;
        _chrome.SetBusy(true, "Applying...");
        UpdateButtons();
        // The fingerprint lets the host tell whether the plan still matches the model it reads; if
        // not, it returns Replanned.
        _host.ApplySheets(request, plan.Fingerprint(), outcome =>
        {
            _chrome.SetBusy(false, string.Empty);
            UpdateButtons();
            // A missing result or plan means nothing ran; the failure popup is shown only when the
            // run was not cancelled.
            if (outcome.Result?.Plan is null)
            {
                SetStatus(outcome.Cancelled ? "Cancelled: nothing was changed." : (outcome.Error ?? "Apply did not finish; nothing was changed."), Theme.Bad);
                if (!outcome.Cancelled) TellFailed("Apply did not finish", outcome.Error, "Apply did not finish; nothing was changed.");
                return;
            }
            var applied = outcome.Result;
            _sheetContext = outcome.Context;
            if (applied.Replanned)
            {
                var again = applied.Plan;
                string why = applied.ReplanReason;
                Dispatcher.BeginInvoke(() => ConfirmAndApplySheets(again, request, why));
                return;
            }
            var done = applied.Plan;
            // The host can finish without applying; its messages then explain why, and the staged
            // edits stay as they were.
            if (applied.Outcome.Applied)
            {
                _sheetResult = applied;
                _sheetPlanApplied = done;
                Notify(NoticeKind.Done, AppliedText(done),
                    new[] { "One Ctrl+Z in Revit undoes it." });
                SetStatus(SheetSetText.Applied(done));
                UpdateButtons();
                AfterApplied(done, applied.Outcome);
            }
            else
            {
                Notify(NoticeKind.Problem, "Nothing was changed",
                    ResultText.Reasons(applied.Outcome.Messages), PopupKind.Warning);
                SetStatus(ReportChrome.NothingChanged(applied.Outcome.Messages), Theme.Bad);
            }
            UpdateButtons();
        });
    }

    /// <summary>
    /// Example: 2 new sheets and 3 renamed ones give "Created 2 sheets and changed 3 sheets.", and
    /// 1 rename alone gives "Changed 1 sheet.". Converted placeholders count as changed.
    /// </summary>
    private static string AppliedText(SheetPlan plan)
    {
        var changed = plan.Rows.Where(r => r.Changes).ToList();
        int created = changed.Count(r => r.Action is SheetAction.NewSheet or SheetAction.NewPlaceholder);
        int edited = changed.Count - created;
        var parts = new List<string>();
        if (created > 0) parts.Add($"Created {created} {(created == 1 ? "sheet" : "sheets")}");
        if (edited > 0) parts.Add($"{(parts.Count == 0 ? "Changed " : "changed ")}{edited} {(edited == 1 ? "sheet" : "sheets")}");
        return string.Join(" and ", parts) + ".";
    }

    /// <summary>
    /// Matches each applied row to its input item by key; unchanged and errored rows are skipped.
    /// </summary>
    private void AfterApplied(SheetPlan plan, ApplyOutcome outcome)
    {
        // Connect the rows to their new sheets so a second Apply does not make
        // more: a created row keeps the sheet it made, and a changed one is
        // settled (its numbers and names are no longer a plan).
        foreach (var row in plan.Rows)
        {
            var item = _input.Items.FirstOrDefault(i => i.Key == row.Key);
            if (item is null || row.Action is SheetAction.Unchanged or SheetAction.Error) continue;
            if (item.IsNew)
            {
                // A new row is linked through its line number; a row with no created id stays new.
                if (!outcome.CreatedIds.TryGetValue(row.Line, out long id))
                    continue;
                item.SheetId = id;
                item.NewRow = null;
            }
            else
            {
                // Clearing the staged number, name and listed values makes the item take them from
                // the model on the next read.
                item.Number = null;
                item.Name = null;
                item.Listed = null;
            }
            // The typed X of Y has been written, so it is no longer a staged edit.
            item.XOfYText = string.Empty;
        }
        _host.LoadSheets(loaded =>
        {
            // If the reread fails, the old model stays and the note is not updated.
            if (loaded.Result is null) return;
            _model = loaded.Result;
            SheetSetEditor.Reconcile(_model, _input);
            UpdateIndexUpdated();
            _note = SheetSetText.Applied(plan) + " To keep a record, click Export, then Export result... (an Excel list of the old and new values).";
            Refresh(keepNote: true);
        });
    }

    // === The EXPORT MENU =========================================================

    /// <summary>The settings of the run, for the report.</summary>
    private IEnumerable<KeyValuePair<string, string>> ListSettingsText()
    {
        var index = IndexOptions();
        // Examples: "Seq and Total", "Seq (as "X of Y" text)", or "(not set)" when no X is picked.
        yield return new KeyValuePair<string, string>("Sheet X of Y written to", index.SequenceParameter.Length == 0
            ? "(not set)" : index.SequenceParameter
            + (index.TotalParameter.Length > 0 ? " and " + index.TotalParameter : " (as \"X of Y\" text)"));
        // Example: "1", or "11 of 40" for a set inside a bigger one.
        yield return new KeyValuePair<string, string>(
            "First sheet is number", _input.StartAt.ToString(CultureInfo.InvariantCulture)
            + (_input.BiggerTotal is null ? string.Empty : " of " + _input.BiggerTotal.Value.ToString(CultureInfo.InvariantCulture)));
        yield return new KeyValuePair<string, string>(
            "Default title block", _titleBlockId is null
            ? "(no title block)"
            : _model?.TitleBlocks.FirstOrDefault(t => t.Id == _titleBlockId.Value)?.Display ?? string.Empty);
        yield return new KeyValuePair<string, string>(
            "Existing number", _ruleRefuse.IsChecked == true ? "Refuse the import"
            : _ruleSkip.IsChecked == true ? "Skip" : "Update the name");
        yield return new KeyValuePair<string, string>(
            "New rows as placeholders", _asPlaceholders.IsChecked == true ? "On" : "Off");
        yield return new KeyValuePair<string, string>(
            "Convert listed placeholders", _convertPlaceholders.IsChecked == true ? "On" : "Off");
    }

    /// <summary>
    /// Export result reports the applied plan, using the host's context, which falls back to the
    /// setup name and to now; the plain export reports the current plan as of now.
    /// </summary>
    private void Export(bool result)
    {
        if (result)
        {
            if (_sheetResult is null || _sheetPlanApplied is null) return;
            var ctx = _sheetContext;
            var built = SheetsReport.Build(_sheetPlanApplied, ctx, ListSettingsText(), _sheetResult.Outcome);
            Save(built, ReportFiles.DefaultName("Sheets result",
                ctx.ModelName.Length > 0 ? ctx.ModelName : _host.Setup.ModelName,
                ctx.When == default ? DateTime.Now : ctx.When, ".xlsx"));
            return;
        }
        if (_plan is null) return;
        var runCtx = new RunContext { ModelName = _host.Setup.ModelName, When = DateTime.Now };
        Save(SheetsReport.Build(_plan, runCtx, ListSettingsText(), null),
            ReportFiles.DefaultName("Sheets list", runCtx.ModelName, runCtx.When, ".xlsx"));
    }

    private void Save(ReportDocument report, string fileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export to Excel",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = fileName,
            OverwritePrompt = true,
            AddExtension = true
        };
        // The last export folder is offered only while it still exists.
        if (_settings.LastExportFolder.Length > 0 && Directory.Exists(_settings.LastExportFolder))
            dialog.InitialDirectory = _settings.LastExportFolder;
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            XlsxReportWriter.Write(report, dialog.FileName);
            // The folder is remembered only after the file was written.
            _settings.LastExportFolder = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
            TrySaveSettings();
            SetExported(dialog.FileName);
            Log.Info($"{report.ToolName} exported: {dialog.FileName}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus($"The export was not written: {ex.Message}", Theme.Bad);
            TellExportFailed(ex);
        }
    }

    /// <summary>Takes the copy from central and reads the sheet list again.</summary>
    private void ReloadLatest()
    {
        // The host reloads only after confirmation; RereadModel runs once it has reported back.
        if (!ConfirmReloadLatest()) return;
        _host.ReloadLatest(message =>
        {
            ReloadedLatest(message, "The list reads the sheets again.");
            RereadModel();
        });
    }

    /// <summary>Reads the sheets again, keeping the rows and picks that are still there.</summary>
    private void RereadModel()
    {
        // While a read is pending, further calls are dropped.
        if (_reading) return;
        _reading = true;
        _host.LoadSheets(outcome =>
        {
            _reading = false;
            // The result is ignored until the first load has set `_model`, so LoadSheets stays the
            // only first read.
            if (outcome.Result is null || _model is null) return;
            _model = outcome.Result;
            // Reconcile fits the staged edits to the new model instead of replacing them.
            SheetSetEditor.Reconcile(_model, _input);
            Refresh(keepNote: true);
        });
    }

    private void OpenSelectedSheet()
    {
        // New rows have no sheet id, so the first picked row that has one is used.
        var id = _grid.SelectedItems.OfType<SheetSetRow>()
            .Select(r => r.SheetId)
            .FirstOrDefault(i => i is not null);
        if (id is null)
        {
            SetStatus("Pick the row of a sheet that is in the model first.", Theme.Warning);
            return;
        }
        _host.OpenSheet(id.Value, message =>
            SetStatus(message ?? "Opened the sheet in Revit.", message is null ? null : Theme.Warning));
    }

    // === Events =============================================================

    /// <summary>The model changed: read the sheets again unless this window is busy.</summary>
    private void OnModelChanged(object? sender, EventArgs e)
    {
        // Read when the event is raised, so a change made while this window's own run is busy does
        // not cause a reread; AfterApplied reads the model itself after an Apply.
        bool own = _chrome.Running;
        try
        {
            // The event may come from outside the UI thread, so the work is posted, and the busy
            // state is checked again when it runs.
            Dispatcher.BeginInvoke(() =>
            {
                if (own || _chrome.Running) return;
                RereadModel();
            });
        }
        catch (Exception ex)
        {
            // A failure to post is logged, not thrown back into the host's event.
            Log.Error("Sheets model changed", ex);
        }
    }

    // === Drawing index ==============================================

    private void DrawingIndex(bool apply)
    {
        if (_chrome.Running || _model is null || !Licensed("Sheets")) return;
        // The settings are read and saved first, so a preview also keeps the schedule name, fields
        // and sort.
        ReadSettings();
        TrySaveSettings();
        var spec = new DrawingIndexSpec
        {
            Name = _indexName.Text.Trim(),
            Fields = IndexFields(),
            SortField = _indexSort.SelectedItem as string ?? string.Empty,
            Descending = _indexDescending.IsChecked == true
        };
        if (!apply)
        {
            // A null fingerprint makes RunDrawingIndex preview without saving anything.
            RunDrawingIndex(spec, null);
            return;
        }
        if (_indexStateResult is null || _indexSpecPreviewed is null || _indexStateResult.Problem.Length > 0)
        {
            Tell("Preview the schedule first", "Click Preview schedule first, so you see what will be created or changed.", PopupKind.Info);
            return;
        }
        if (!string.Equals(spec.Key(), _indexSpecPreviewed.Key(), StringComparison.Ordinal))
        {
            Tell("Settings changed since the preview",
                "The schedule settings changed since the preview. Click Preview schedule again, so you see what will be created or changed.",
                PopupKind.Info);
            return;
        }
        ConfirmDrawingIndex(_indexSpecPreviewed, _indexStateResult, null);
    }

    private void ConfirmDrawingIndex(DrawingIndexSpec spec, DrawingIndexState preview, string? replanned)
    {
        string text = ToolWindow.ReplanText(replanned) + string.Join("\n", preview.Preview);
        if (!ConfirmApply("Save the drawing index schedule?", text, "Save schedule"))
            return;
        // The preview's fingerprint tells the host which state was confirmed.
        RunDrawingIndex(spec, preview.Fingerprint);
    }

    private void RunDrawingIndex(DrawingIndexSpec spec, string? confirmedFingerprint)
    {
        // A fingerprint means save; null means preview only.
        bool apply = confirmedFingerprint is not null;
        _chrome.SetBusy(true, apply ? "Creating the drawing index..." : "Checking the drawing index...");
        UpdateButtons();
        _host.DrawingIndex(spec, confirmedFingerprint, outcome =>
        {
            _chrome.SetBusy(false, string.Empty);
            UpdateButtons();
            var state = outcome.Result;
            if (state is null)
            {
                _indexState.Text = outcome.Error ?? "The drawing index could not be checked.";
                return;
            }
            // The host found the schedule or the sheets changed: the new state becomes the
            // preview, and the user confirms again.
            if (state.Replanned)
            {
                _indexStateResult = state;
                _indexSpecPreviewed = spec;
                _indexState.Text = "Changed since the preview: " + string.Join("; ", state.Preview);
                _indexState.Foreground = Theme.Warning;
                Dispatcher.BeginInvoke(() => ConfirmDrawingIndex(spec, state, "The schedule or the sheets changed since the preview."));
                return;
            }
            // A preview is kept for the next Create; after a save it is cleared, so another save
            // needs a new preview.
            _indexStateResult = apply ? null : state;
            _indexSpecPreviewed = apply ? null : spec;
            // Example: a preview of an existing schedule reads "Updates "Index": " followed by the
            // preview lines joined with "; ", and any messages come after ". ". A problem replaces
            // all of that.
            _indexState.Text = state.Problem.Length > 0 ? state.Problem
                : (apply ? (state.Applied ? "Done, as one undo step: " : "Nothing was changed: ")
                    : (state.ExistingName.Length > 0 ? $"Updates \"{state.ExistingName}\": " : string.Empty))
                + string.Join("; ", state.Preview)
                + (state.Messages.Count > 0 ? ". " + string.Join(" ", state.Messages) : string.Empty);
            _indexState.Foreground = state.Problem.Length > 0 || (apply && !state.Applied) ? Theme.Bad : Theme.Muted;
            if (apply && state.Applied)
            {
                Notify(NoticeKind.Done, "Saved the drawing index schedule.", new[] { "One Ctrl+Z in Revit undoes it." });
                SetStatus(string.Empty);
            }
            else if (apply)
            {
                Notify(NoticeKind.Problem, "Drawing index not changed",
                    state.Problem.Length > 0 ? new[] { state.Problem } : state.Messages, PopupKind.Warning);
                SetStatus("The drawing index was not changed.", Theme.Bad);
            }
        });
    }
}
