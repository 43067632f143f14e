/*
 * Runs a dialog where the user lists the drawings of a set, sets the order, picks where the sheet
 * number (X) and total (Y) texts sit, and then applies, removes or undoes the numbering through
 * the INumberSheetsHost. Each user change writes into the shared NumberSet, calls SaveSet, then
 * Refresh, which inspects every listed file, builds a NumberPlan and has Update redraw rows,
 * hints, buttons and status from it. Picking X or Y, or closing open drawings, cannot happen
 * inside the dialog. Instead it records Action with SampleFile or ClosePaths and closes with
 * DialogResult true for the caller to act on. Refresh and Update do nothing until the Loaded event
 * clears _loading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ZalveRix.Core.NumberSheets;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// The dialog keeps three parallel orders in step: Set.Files, the rows of _plan and the items of
/// _lines. List indexes from _list are used directly as indexes into Set.Files.
/// </summary>
public sealed class NumberSheetsWindow : SetwiseWindow
{
    /// <summary>
    /// Does the file work: inspecting drawings, applying or removing numbers, and telling whether a
    /// drawing is open.
    /// </summary>
    private readonly INumberSheetsHost _host;
    /// <summary>
    /// Read by the caller after the dialog closes with DialogResult true. It says whether to pick
    /// X, pick Y or close drawings.
    /// </summary>
    public NumberSheetsAction Action { get; private set; }
    /// <summary>
    /// Drawing to open for picking X or Y. It is set just before the dialog closes, from the list
    /// or from a file outside the set.
    /// </summary>
    public string? SampleFile { get; private set; }
    public NumberSet Set { get; }
    /// <summary>
    /// Paths to close when Action is CloseDrawings. It is filled only by CloseOpen.
    /// </summary>
    public IReadOnlyList<string>? ClosePaths { get; private set; }

    /// <summary>
    /// Display rows bound to the ListView. They are rebuilt from _plan.Rows on each Update, so
    /// their order matches Set.Files.
    /// </summary>
    private readonly ObservableCollection<Line> _lines;
    private readonly ListView _list;
    private readonly RadioButton _both, _xOnly;
    private readonly TextBlock _xOnlyHelp, _xState, _yState;
    private readonly Button _pickX, _pickY;
    private readonly StackPanel _yPanel;
    private readonly TextBox _startAt, _total;
    private readonly StackPanel _totalBox;
    private readonly RadioButton _separate, _combined;
    private readonly FrameworkElement _asRow;
    private readonly CheckBox _skip;
    private readonly TextBlock _emptyList;
    private readonly Button _add, _remove, _up, _down, _undo, _apply, _closeOpen, _removeNumbers;
    private readonly GridView _grid;
    /// <summary>
    /// Last inspection result per file, in Set.Files order. RemoveNumbers reuses it so removal
    /// plans need no new reads.
    /// </summary>
    private List<SheetFileState> _states;
    /// <summary>
    /// Current plan built from Set and _states. It drives the rows, the Apply text and enabled
    /// state, and the status line.
    /// </summary>
    private NumberPlan _plan;
    /// <summary>
    /// True until Loaded, and again while OfferSavedSet writes controls. It stops Refresh, Update
    /// and the change handlers from acting on half-built or half-updated state.
    /// </summary>
    private bool _loading;

    private const double StatusCellWidth = 268;

    public NumberSheetsWindow(nint owner, INumberSheetsHost host, NumberSet set)
        : base(owner, "Number Sheets", "Fills in the sheet number (X) and the total (Y) on every drawing of a set, in list order.", IconKind.NumberSheets)
    {
        _host = host;
        Set = set;
        // Set before any control exists so handlers and Refresh stay inert. Update touches _list
        // and _grid, which are assigned further down. OnLoaded clears it.
        _loading = true;
        _states = new List<SheetFileState>();
        // Planned against an empty state list so _plan is never null before the first Refresh
        // reads the real files.
        _plan = NumberPlanner.Plan(set, _states);
        Width = NumberSheetsLayout.OpeningWidth;

        var left = new StackPanel();
        left.Children.Add(Theme.Section("What to fill in"));
        _both = new RadioButton { Content = "X and Y", GroupName = "ns-fill", IsChecked = !set.XOnly };
        _xOnly = new RadioButton { Content = "X only", GroupName = "ns-fill", IsChecked = set.XOnly };
        _both.Checked += BothChecked;
        _xOnly.Checked += XOnlyChecked;
        left.Children.Add(Theme.Segmented(_both, _xOnly));
        _xOnlyHelp = Theme.Hint("X is the sheet number (3 of 3 OF 5), Y the total (5). X only leaves the totals as they are.");
        left.Children.Add(_xOnlyHelp);
        _separate = new RadioButton { Content = "Two texts: 3 and 5", GroupName = "ns-add", IsChecked = !set.Combined };
        _combined = new RadioButton { Content = "One text: 3 OF 5", GroupName = "ns-add", IsChecked = set.Combined };
        _separate.Checked += SeparateChecked;
        _combined.Checked += CombinedChecked;
        _asRow = Theme.Segmented(_separate, _combined);
        _asRow.Margin = new Thickness(0, 8, 0, 0);
        left.Children.Add(_asRow);
        left.Children.Add(Theme.Section("Where the numbers go"));
        _pickX = Theme.Button("Pick X...");
        _pickX.Click += PickX;
        _xState = new TextBlock { TextWrapping = TextWrapping.Wrap };
        left.Children.Add(PickRow(_pickX, _xState));
        _pickY = Theme.Button("Pick Y...");
        _pickY.Click += PickY;
        _yState = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _yPanel = new StackPanel();
        _yPanel.Children.Add(PickRow(_pickY, _yState));
        left.Children.Add(_yPanel);
        left.Children.Add(Theme.Section("Numbers"));
        _startAt = new TextBox { Width = 80, MinHeight = 26, Text = set.StartAt.ToString(CultureInfo.InvariantCulture) };
        _startAt.TextChanged += StartAtChanged;
        left.Children.Add(Theme.Label("Start at (X of the first sheet)"));
        left.Children.Add(_startAt);
        // A total of zero or less shows an empty box rather than "0". NumbersChanged reads an
        // empty box back as 0, which Update reports as a missing total.
        _total = new TextBox { Width = 80, MinHeight = 26, Text = set.Total > 0 ? set.Total.ToString(CultureInfo.InvariantCulture) : string.Empty };
        _total.TextChanged += TotalChanged;
        _totalBox = new StackPanel();
        _totalBox.Children.Add(Theme.Label("Total (Y)"));
        _totalBox.Children.Add(_total);
        left.Children.Add(_totalBox);
        _skip = new CheckBox { Content = "Skip the sheets that need attention", Margin = new Thickness(0, 16, 0, 0) };
        _skip.Checked += SkipChecked;
        _skip.Unchecked += SkipUnchecked;
        left.Children.Add(_skip);
        SetSettings(left);

        var main = new DockPanel();
        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Local helper that creates a small toolbar button, wires its click and adds it to the
        // toolbar in call order. The buttons therefore appear in the order of the calls below.
        Button Tool(string text, RoutedEventHandler click)
        {
            var b = Theme.SmallButton(text);
            b.Margin = new Thickness(0, 0, 8, 0);
            b.Click += click;
            tools.Children.Add(b);
            return b;
        }
        _add = Tool("Add drawings...", AddAnother);
        _remove = Tool("Take out", RemoveClicked);
        _up = Tool("Move up", MoveUp);
        _down = Tool("Move down", MoveDown);
        _closeOpen = Tool("Close open drawings", CloseOpenClicked);
        DockPanel.SetDock(tools, Dock.Top);
        main.Children.Add(tools);
        _emptyList = Theme.Hint("No drawings yet. Click Add drawings... to list the sheets of the set in their order.");
        // Docked before the ListView is added, so the list, as the last DockPanel child, fills the
        // space left between the toolbar and this hint.
        DockPanel.SetDock(_emptyList, Dock.Bottom);
        main.Children.Add(_emptyList);
        _grid = new GridView();
        _lines = new ObservableCollection<Line>();
        _list = new ListView { ItemsSource = _lines, View = _grid, AllowDrop = true, SelectionMode = SelectionMode.Single };
        _list.SelectionChanged += SelectionChanged;
        _list.PreviewMouseMove += OnDragStart;
        _list.Drop += OnDrop;
        main.Children.Add(_list);
        SetMain(main);

        _removeNumbers = AddButton("Remove numbers...", RemoveNumbers);
        _undo = AddButton("Undo last run", UndoLastClicked);
        AddButton("Cancel", CancelClicked, isCancel: true);
        _apply = AddButton("Apply", OnApply, isDefault: true);
        // Keeps the list's maximum height tied to the window height. Only height changes matter
        // here.
        SizeChanged += HeightChanged;
        // The first real Refresh waits for Loaded, after construction has finished and _loading is
        // cleared.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Re-reads every drawing in Set.Files through the host, replaces _states, plans again and
    /// redraws. Any per-file exception except out-of-memory becomes a state with Problem set, so
    /// one bad file still gets a row and the list keeps one entry per file.
    /// </summary>
    private void Refresh()
    {
        if (_loading) return;
        var read = new List<SheetFileState>();
        using (WaitCursor.Show())
            foreach (var path in Set.Files)
            {
                try { read.Add(_host.Inspect(path, Set)); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    Log.Warn("Number Sheets could not look at " + path + ": " + ex.Message);
                    read.Add(new SheetFileState { Path = path,
                        Read = new SheetLayoutRead { Problem = ex.Message } });
                }
            }
        // Replaced only after all files are read, so _states and _plan always come from the same
        // pass.
        _states = read;
        _plan = NumberPlanner.Plan(Set, read);
        Update();
    }

    /// <summary>
    /// Redraws the whole dialog from Set and _plan: columns, rows, pick descriptions, which panels
    /// show, buttons and the status line.
    /// </summary>
    private void Update()
    {
        if (_loading) return;
        // Columns are rebuilt each time because X only drops the two total columns.
        BuildColumns();
        var picksDone = Set.PicksDone;
        // Clearing _lines drops the selection, so the index is saved and put back if that row
        // still exists. For example, selection 4 after a removal that leaves 4 rows is not
        // restored.
        var selected = _list.SelectedIndex;
        _lines.Clear();
        foreach (var row in _plan.Rows)
            _lines.Add(new Line(row, picksDone, Set.XOnly, NumberSheetsText.RowStatus(row, Set)));
        if (selected >= 0 && selected < _lines.Count) _list.SelectedIndex = selected;

        _xState.Text = Set.X.IsSet ? PickState("X", Set.X, Set.Look) : "X has not been picked yet.";
        _yState.Text = Set.Y.IsSet ? PickState("Y", Set.Y, Set.YLook) : "Y has not been picked yet.";
        if (Set.FromLastPicks)
        {
            if (Set.X.IsSet) _xState.Text += " Your last X, from another set.";
            if (Set.Y.IsSet) _yState.Text += " Your last Y, from another set.";
        }
        // The Y pick row is hidden when Set.NeedsY is false.
        _yPanel.Visibility = Set.NeedsY ? Visibility.Visible : Visibility.Collapsed;
        if (Set.XOnly) _xState.Text += " Y will not be changed.";
        if (Set.UsesCombined) _xState.Text += " One text holds both numbers.";

        _asRow.Visibility = Set.XOnly ? Visibility.Collapsed : Visibility.Visible;
        _totalBox.Visibility = Set.XOnly ? Visibility.Collapsed : Visibility.Visible;
        UpdateButtons();

        _emptyList.Visibility = _lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Brush? color = null;
        string status;
        // Only the first unmet need is reported, in this order: files, X pick, Y pick, total,
        // start. For example, with files listed but X not picked, the text asks for X even if the
        // total is empty too.
        if (Set.Files.Count == 0) status = "Add the drawings of the set first.";
        else if (!Set.X.IsSet) status = "Pick the sheet number text (X): a sheet number on a drawing of the list or on another drawing.";
        else if (Set.NeedsY && !Set.Y.IsSet) status = "Pick the total text (Y), choose One text: 3 OF 5, or choose X only.";
        else if (!Set.XOnly && Set.Total <= 0) status = "Type the total (Y) for this run.";
        else if (Set.StartAt < 0) status = "Start at must be a whole number.";
        else
        {
            // Only when every need is met does the plan's own summary show. It is shown in the
            // warning color when some sheets need attention.
            status = _plan.Summary((_skip.IsChecked ?? false));
            if (_plan.AttentionCount > 0) color = Theme.Warning;
        }
        SetStatus(status, color);
        // A disabled Apply gets the status text as its tooltip so the user sees why. An enabled
        // one has none.
        _apply.ToolTip = _apply.IsEnabled ? null : "Apply is not ready yet. " + status;
    }

    /// <summary>
    /// Adds columns in a fixed order, taking widths from NumberSheetsLayout.ColumnWidths in step.
    /// With X only it uses indexes 0 to 4, otherwise 0 to 6. The array must hold at least that many
    /// entries for the chosen mode.
    /// </summary>
    private void BuildColumns()
    {
        _grid.Columns.Clear();
        var widths = NumberSheetsLayout.ColumnWidths(Set.XOnly);
        int i = 0;
        _grid.Columns.Add(new GridViewColumn { Header = "Order", DisplayMemberBinding = new Binding("Position"), Width = widths[i++] });
        _grid.Columns.Add(new GridViewColumn { Header = "File", DisplayMemberBinding = new Binding("File"), Width = widths[i++] });
        _grid.Columns.Add(new GridViewColumn { Header = "Sheet no. now", DisplayMemberBinding = new Binding("XNow"), Width = widths[i++] });
        _grid.Columns.Add(new GridViewColumn { Header = "Sheet no. after", DisplayMemberBinding = new Binding("XAfter"), Width = widths[i++] });
        if (!Set.XOnly)
        {
            _grid.Columns.Add(new GridViewColumn { Header = "Total now", DisplayMemberBinding = new Binding("YNow"), Width = widths[i++] });
            _grid.Columns.Add(new GridViewColumn { Header = "Total after", DisplayMemberBinding = new Binding("YAfter"), Width = widths[i++] });
        }
        // Status takes the width at the current index without advancing, so it is the last width
        // used.
        _grid.Columns.Add(new GridViewColumn { Header = "Status", CellTemplate = StatusCell(), Width = widths[i] });
    }

    /// <summary>
    /// Builds the one-line description of a pick. An example result is: X: "3 OF 5" on S1.dwg,
    /// layout A1. Style Standard, 0.125 in, layer NUM. The file part is left out when pick.File is
    /// empty. An empty style reads as Standard. Without a look, the user is asked to pick again.
    /// </summary>
    private static string PickState(string which, SheetTextPick pick, TextLook look)
    {
        var spot = (pick.File.Length > 0 ? " on " + Path.GetFileName(pick.File) : string.Empty)
            + ", layout " + pick.Layout + ".";
        return which + ":" + (look.IsSet ? " \"" + Shorten(look.Sample) + "\"" : string.Empty)
            + spot + (look.IsSet
            ? " Style " + (look.Style.Length > 0 ? look.Style : "Standard") + ", "
                + look.Height.ToString("0.###", CultureInfo.InvariantCulture) + " in, layer " + look.Layer + "."
            : " Pick it again so new numbers know their look.");
    }

    /// <summary>
    /// Keeps at most 20 characters plus "...". A 25-character sample shows its first 20; a
    /// 20-character one is left whole.
    /// </summary>
    private static string Shorten(string text) => text.Length > 20 ? text.Substring(0, 20) + "..." : text;

    /// <summary>
    /// Lays a pick button on the left with its state text filling the rest. The state text wraps
    /// because it is the last DockPanel child.
    /// </summary>
    private static FrameworkElement PickRow(Button button, TextBlock state)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        DockPanel.SetDock(button, Dock.Left);
        row.Children.Add(button);
        state.Margin = new Thickness(12, 0, 0, 0);
        state.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(state);
        return row;
    }

    /// <summary>
    /// Builds the Status column cell in code. It is a DockPanel with a Close drawing button docked
    /// right, then a wrapping text that fills the rest as the last child, so the button must be
    /// appended first.
    /// </summary>
    private DataTemplate StatusCell()
    {
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.SetValue(DockPanel.LastChildFillProperty, true);
        panel.SetValue(FrameworkElement.WidthProperty, StatusCellWidth);

        var close = new FrameworkElementFactory(typeof(Button));
        close.SetValue(ContentControl.ContentProperty, "Close drawing");
        // A throwaway small button is created only to borrow its style for the template's button.
        close.SetValue(FrameworkElement.StyleProperty, Theme.SmallButton(string.Empty).Style);
        close.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        close.SetValue(FrameworkElement.MinHeightProperty, 0d);
        close.SetValue(Control.PaddingProperty, new Thickness(8, 0, 8, 0));
        close.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        close.SetValue(DockPanel.DockProperty, Dock.Right);
        // Each row's Line is the button's DataContext. It is shown only for rows whose status is
        // open, and the click handler reads the same Line back.
        close.SetBinding(UIElement.VisibilityProperty, new Binding("CloseVisibility"));
        close.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(CloseOpenDrawing));
        panel.AppendChild(close);

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("Status"));
        // The status also serves as its own tooltip, so text cut off by the fixed cell width can
        // still be read whole.
        text.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Status"));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(text);

        return new DataTemplate { VisualTree = panel };
    }

    /// <summary>
    /// Hands closing the given drawings to the caller by closing the dialog with Action
    /// CloseDrawings. The set is saved first so it can be reloaded. An empty list does nothing.
    /// </summary>
    private void CloseOpen(List<string> paths)
    {
        if (paths.Count == 0) return;
        SaveSet();
        ClosePaths = paths;
        Action = NumberSheetsAction.CloseDrawings;
        DialogResult = true;
    }

    /// <summary>
    /// Offers to delete the number texts on the listed sheets and runs the removal through the
    /// host. It needs X picked. The sheet count asked about is the larger of the X-only and X-and-Y
    /// removal plans, so the question covers the wider choice.
    /// </summary>
    private void RemoveNumbers()
    {
        if (!Set.X.IsSet) return;
        var xCount = NumberPlanner.PlanRemoval(Set, _states, false).Rows.Count(r => r.IsReady);
        var xyCount = NumberPlanner.PlanRemoval(Set, _states, true).Rows.Count(r => r.IsReady);
        var count = Math.Max(xCount, xyCount);
        if (count == 0)
        {
            Ask(PopupMessage.Ok(PopupKind.Information, "No numbers to remove",
                "No sheet in the list has number text at the X spot" + (Set.NeedsY ? " or the Y spot." : "."), null));
            return;
        }
        var popup = new PopupMessage(PopupKind.Question,
            "Remove the numbers from " + (count == 1 ? "1 sheet?" : count + " sheets?"),
            "The number text at the X spot" + (Set.NeedsY ? " (and the Y spot)" : string.Empty)
            + " is deleted on every sheet in the list."
            + (Set.UsesCombined ? " A 3 OF 5 text is deleted whole." : string.Empty)
            + " Every drawing is backed up first, so Undo Number Sheets can put them back.", null)
            .Button("X", "Remove X", PopupRole.Recommended);
        // The X and Y choice is offered only when the set uses a separate Y.
        if (Set.NeedsY) popup = popup.Button("XY", "Remove X and Y", PopupRole.Normal);
        popup = popup.Button("Cancel", "Cancel", PopupRole.Normal).Cancel("Cancel");
        var choice = Ask(popup);
        // Any answer other than X or XY, including closing the popup, cancels.
        if (choice != "X" && choice != "XY") return;
        var withY = choice == "XY";
        var plan = NumberPlanner.PlanRemoval(Set, _states, withY);
        NumberRunResult result;
        using (WaitCursor.Show())
            result = _host.Apply(plan, true);
        // A Problem means nothing was changed. Failed means the run stopped partway, and the done
        // files are listed. Both keep the dialog open and re-read the files. Success closes the
        // dialog with false.
        if (result.Problem != null)
            Ask(PopupMessage.Ok(PopupKind.Warning, "Nothing was changed", result.Problem, null));
        else if (result.Failed != null)
        {
            var done = result.Done.Count > 0 ? "Done: " + string.Join(", ", result.Done) + ". " : string.Empty;
            Ask(PopupMessage.Ok(PopupKind.Error, "A sheet could not be changed", done + "Stopped at " + result.Failed + " Backups are in " + result.BackupFolder + ".", null));
        }
        else
        {
            var text = NumberSheetsText.Removed(result.Done.Count, withY, result.Skipped);
            Ask(PopupMessage.Ok(PopupKind.Success, "Numbers removed", text + " Backups are in " + result.BackupFolder + ". To put the old numbers back, open Number Sheets again and click Undo last run.", null));
            DialogResult = false;
            return;
        }
        Refresh();
    }

    /// <summary>
    /// Sets enabled state, labels and tooltips of every command from the selection, Set and _plan.
    /// Disabled buttons get a tooltip that says what is missing.
    /// </summary>
    private void UpdateButtons()
    {
        var index = _list.SelectedIndex;
        _remove.IsEnabled = index >= 0;
        _up.IsEnabled = index > 0;
        // Down needs a row above the last. With 3 files, indexes 0 and 1 can move down but index 2
        // cannot.
        _down.IsEnabled = index >= 0 && index < Set.Files.Count - 1;
        _pickX.IsEnabled = Set.Files.Count > 0;
        _pickY.IsEnabled = Set.Files.Count > 0;
        _remove.ToolTip = _remove.IsEnabled
            ? "Takes the selected drawing out of the list. The drawing itself is not changed."
            : "Click a drawing in the list first.";
        _up.ToolTip = _up.IsEnabled ? "Moves the selected drawing one place up the sheet order."
            : Set.Files.Count == 0 ? "Add drawings first, then click one to move it." : "Click a drawing below the first one to move it up.";
        _down.ToolTip = _down.IsEnabled ? "Moves the selected drawing one place down the sheet order."
            : Set.Files.Count == 0 ? "Add drawings first, then click one to move it." : "Click a drawing above the last one to move it down.";
        _pickX.ToolTip = _pickX.IsEnabled ? null : "Add the drawings of the set first. Then pick the sheet number text on one of them.";
        _pickY.ToolTip = _pickY.IsEnabled ? null : "Add the drawings of the set first. Then pick the total text on one of them.";
        // Apply needs both the set's own readiness and a plan that can run with the current skip
        // choice.
        _apply.IsEnabled = Set.ReadyToRun && _plan.CanApply(_skip.IsChecked ?? false);
        // The label counts ready sheets, for example "Apply to 4 sheets", and shows only when the
        // set is ready to run.
        _apply.Content = _plan.ReadyCount > 0 && Set.ReadyToRun
            ? _plan.ReadyCount == 1 ? "Apply to 1 sheet" : "Apply to " + _plan.ReadyCount + " sheets"
            : "Apply";
        // Undo checks the stored last-run record or the set folder for a backup on each update.
        _undo.IsEnabled = LastBackup() != null;
        _undo.ToolTip = _undo.IsEnabled
            ? "Puts back the drawings of the last run from their backups."
            : "There is no run to undo yet. After you click Apply, Undo last run can put the drawings back.";

        // The drawings that are open in AutoCAD, taken from the rows just built.
        int open = _plan.Rows.Count(r => r.Status == SheetStatus.OpenInAutoCad);
        _closeOpen.IsEnabled = open > 0;
        _closeOpen.ToolTip = open > 0
            ? "Closes the drawings of the list that are open in AutoCAD, so they can be numbered."
            : "No drawing in the list is open in AutoCAD, so there is nothing to close.";
        _closeOpen.Content = open > 0
            ? "Close open drawings (" + open + ")"
            : "Close open drawings";
        // Remove numbers also needs the plan to report existing numbers.
        _removeNumbers.IsEnabled = Set.X.IsSet && Set.Files.Count > 0 && _plan.HasNumbers;
    }

    /// <summary>
    /// Writes the set as JSON to Set.SetFilePath. With no path, nothing is saved. Only I/O and
    /// access errors are caught, logged and shown as a warning; the set stays usable in memory.
    /// </summary>
    private void SaveSet()
    {
        var path = Set.SetFilePath;
        if (path is null) return;
        try { File.WriteAllText(path, Set.ToJson()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("The Number Sheets set was not saved: " + ex.Message);
            SetStatus("The set could not be saved next to the first drawing (" + ex.Message + "). It still works for now.", Theme.Warning);
        }
    }

    /// <summary>
    /// Adds the chosen .dwg files to the end of the set, sorted by name ignoring case. A file
    /// already listed, compared ordinally ignoring case, is skipped. For example, picking b.dwg and
    /// A.dwg adds A.dwg then b.dwg.
    /// </summary>
    private void AddDrawings()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add the drawings of the set",
            Filter = "Drawings (*.dwg)|*.dwg",
            Multiselect = true,
            CheckFileExists = true,
        };
        if (Set.Folder is not null && Directory.Exists(Set.Folder)) dialog.InitialDirectory = Set.Folder;
        if (dialog.ShowDialog(this) != true) return;
        var first = Set.Files.Count == 0;
        var added = 0;
        foreach (var name in dialog.FileNames.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
            if (!Set.Files.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
            {
                Set.Files.Add(name);
                added++;
            }
        // A saved set is offered only when the list was empty before and at least one file was
        // added, so adding to an existing list never replaces it.
        if (first && added > 0) OfferSavedSet();
        SaveSet();
        Refresh();
    }

    /// <summary>
    /// If the set's folder has a saved set and the user accepts, it loads that set's files and
    /// settings and keeps the just-picked files after them. Saved files that no longer exist are
    /// dropped. Total is not copied and stays as typed.
    /// </summary>
    private void OfferSavedSet()
    {
        var folder = Set.Folder;
        if (folder is null) return;
        var path = NumberSet.SavedSetFile(folder);
        if (path is null) return;
        var saved = NumberSet.FromJson(File.ReadAllText(path), folder);
        if (saved is null) return;
        var popup = new PopupMessage(PopupKind.Question, "Use the saved set?",
            "This folder has a saved set of " + saved.Files.Count + (saved.Files.Count == 1 ? " drawing" : " drawings")
            + " with the places of X and Y. Use it, and add the drawings you just picked to the end?", null)
            .Button("Use", "Use the saved set", PopupRole.Recommended)
            .Button("No", "No, start a new set", PopupRole.Normal)
            .Cancel("No");
        if (Ask(popup) != "Use") return;
        var mine = Set.Files.ToList();
        Set.Files.Clear();
        // Saved drawings come first so their order is kept; the new picks follow unless already
        // present.
        Set.Files.AddRange(saved.Files.Where(File.Exists));
        foreach (var keep in mine)
            if (!Set.Files.Any(x => string.Equals(x, keep, StringComparison.OrdinalIgnoreCase))) Set.Files.Add(keep);
        Set.XOnly = saved.XOnly;
        Set.X = saved.X;
        Set.Y = saved.Y;
        Set.Combined = saved.Combined;
        Set.Look = saved.Look;
        Set.YLook = saved.YLook;
        Set.StartAt = saved.StartAt;
        // Writing the controls raises their Checked and TextChanged handlers. _loading keeps those
        // from saving and refreshing partway; AddDrawings saves and refreshes once afterwards.
        _loading = true;
        _xOnly.IsChecked = Set.XOnly;
        _both.IsChecked = !Set.XOnly;
        _startAt.Text = Set.StartAt.ToString(CultureInfo.InvariantCulture);
        _combined.IsChecked = Set.Combined;
        _separate.IsChecked = !Set.Combined;
        _loading = false;
    }

    /// <summary>
    /// Takes the selected file out of the set only. The drawing on disk is untouched.
    /// </summary>
    private void RemoveSelected()
    {
        var index = _list.SelectedIndex;
        if (index < 0) return;
        Set.Files.RemoveAt(index);
        SaveSet();
        Refresh();
    }

    /// <summary>
    /// Moves the selected file one place by direction, -1 up or +1 down. For example, index 2
    /// moving up goes to 1. Moves past either end are ignored. Selection is set after Refresh
    /// because the rebuild replaces the rows.
    /// </summary>
    private void Move(int direction)
    {
        var index = _list.SelectedIndex;
        var to = index + direction;
        if (index < 0 || to < 0 || to >= Set.Files.Count) return;
        var name = Set.Files[index];
        Set.Files.RemoveAt(index);
        Set.Files.Insert(to, name);
        SaveSet();
        Refresh();
        _list.SelectedIndex = to;
    }

    /// <summary>
    /// Mouse position recorded while the button is up, used to tell a drag from a click.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Row being dragged. It blocks a second drag from starting while DoDragDrop is still running.
    /// </summary>
    private Line? _dragging;

    private void OnDragStart(object sender, MouseEventArgs e)
    {
        // The left button is not down: only remember where the mouse is, so a press starting is measured.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragStart = e.GetPosition(null); return; }
        var delta = e.GetPosition(null) - _dragStart;
        // The mouse must move at least 6 pixels on some axis before a drag starts, so plain clicks
        // still select.
        if (Math.Abs(delta.X) < 6 && Math.Abs(delta.Y) < 6) return;
        if (_list.SelectedItem is not Line line || _dragging != null) return;
        _dragging = line;
        // DoDragDrop blocks until the drop ends, so _dragging is cleared only afterwards.
        DragDrop.DoDragDrop(_list, line, DragDropEffects.Move);
        _dragging = null;
    }

    /// <summary>
    /// Reorders Set.Files by dropping a dragged Line on a row. The dropped Line is found in _lines
    /// by reference, and the drop point gives the target index.
    /// </summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(Line)) is not Line line) return;
        var from = _lines.IndexOf(line);
        var to = TargetIndex(e.GetPosition(_list));
        if (from < 0 || to < 0 || from == to) return;
        var name = Set.Files[from];
        Set.Files.RemoveAt(from);
        Set.Files.Insert(to, name);
        SaveSet();
        Refresh();
        _list.SelectedIndex = to;
    }

    /// <summary>
    /// Finds the row whose container spans the point's height. Rows without a generated container
    /// are skipped. A point below or outside all rows targets the last row, and an empty list gives
    /// -1.
    /// </summary>
    private int TargetIndex(Point p)
    {
        for (int i = 0; i < _lines.Count; i++)
            if (_list.ItemContainerGenerator.ContainerFromIndex(i) is ListViewItem item)
            {
                var top = item.TranslatePoint(new Point(0, 0), _list);
                if (p.Y >= top.Y && p.Y < top.Y + item.ActualHeight) return i;
            }
        return _lines.Count - 1;
    }

    /// <summary>
    /// Saves the X and Y versus X only choice and refreshes. Both radio buttons call this, since
    /// only the newly checked one raises Checked.
    /// </summary>
    private void FillChoiceChanged()
    {
        if (_loading) return;
        Set.XOnly = _xOnly.IsChecked ?? false;
        SaveSet();
        Refresh();
    }

    /// <summary>
    /// Saves the two-texts versus one-text choice and refreshes.
    /// </summary>
    private void AddChoiceChanged()
    {
        if (_loading) return;
        Set.Combined = _combined.IsChecked ?? false;
        SaveSet();
        Refresh();
    }

    /// <summary>
    /// Parses start and total as plain digits; NumberStyles.None rejects signs, spaces inside and
    /// separators. For example, "12" gives 12, while "", "-3" or "100000" give -1 for start and 0
    /// for total. These values are what Update reports as invalid or missing.
    /// </summary>
    private void NumbersChanged()
    {
        if (_loading) return;
        int start, total;
        start = int.TryParse(_startAt.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var s) && s < 100000 ? s : -1;
        total = int.TryParse(_total.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var t) && t < 100000 ? t : 0;
        // Only a changed, valid start triggers a save. Total changes are kept in Set for this run
        // without saving here.
        var savedStart = start != Set.StartAt;
        Set.StartAt = start;
        Set.Total = total;
        if (savedStart && start >= 0) SaveSet();
        Refresh();
    }

    /// <summary>
    /// Asks whether to pick from a listed sheet or from another drawing. Either way it closes the
    /// dialog with Action PickX or PickY and SampleFile, for the caller to open that drawing.
    /// Cancel or closing the popup does nothing.
    /// </summary>
    private void ChooseAndPick(NumberSheetsAction action)
    {
        var which = action == NumberSheetsAction.PickY ? "Y" : "X";
        var popup = new PopupMessage(PopupKind.Question, "Pick " + which,
            "Click a sheet number that is already there. Its spot, alignment, size, font, layer and color are copied exactly to every sheet, so make sure it is right first. The tool opens the drawing for you; Esc cancels. Nothing in that drawing is changed.",
            null)
            .Button("Sheet", "A sheet in the list", Set.Files.Count > 0 ? PopupRole.Recommended : PopupRole.Normal)
            .Button("Other", "Another drawing", PopupRole.Normal)
            .Button("Cancel", "Cancel", PopupRole.Normal)
            .Cancel("Cancel");
        var choice = Ask(popup);
        if (choice == "Sheet") { Pick(action); return; }
        if (choice != "Other") return;
        var dialog = new OpenFileDialog
        {
            Title = "Pick the drawing with the " + which + " text",
            Filter = "Drawings (*.dwg)|*.dwg",
            CheckFileExists = true,
        };
        if (Set.Folder is not null && Directory.Exists(Set.Folder)) dialog.InitialDirectory = Set.Folder;
        if (dialog.ShowDialog(this) != true) return;
        SaveSet();
        SampleFile = dialog.FileName;
        Action = action;
        DialogResult = true;
    }

    /// <summary>
    /// Uses the selected sheet, or the first one when none is selected. An empty list returns
    /// without closing.
    /// </summary>
    private void Pick(NumberSheetsAction action)
    {
        var index = _list.SelectedIndex >= 0 ? _list.SelectedIndex : 0;
        if (index >= Set.Files.Count) return;
        SaveSet();
        SampleFile = Set.Files[index];
        Action = action;
        DialogResult = true;
    }

    /// <summary>
    /// Confirms and runs numbering of the ready sheets with the current skip choice. CanApply is
    /// checked again in case the state changed since the button was enabled.
    /// </summary>
    private void ApplyRun()
    {
        if (!_plan.CanApply((_skip.IsChecked ?? false))) return;
        var ready = _plan.ReadyCount;
        var popup = NumberSheetsPopups.ApplyConfirm(
            (Set.XOnly ? "Fill in X on " : "Fill in X and Y on ") + (ready == 1 ? "1 sheet?" : ready + " sheets?"),
            "Every drawing is copied to a backup folder next to the first drawing before any is changed. "
            + (_plan.AddCount > 0 ? "Only the numbers change, and number text is added on " + (_plan.AddCount == 1 ? "1 sheet" : _plan.AddCount + " sheets") + " that have none." : "Only the numbers change.")
            + " You can put everything back with Undo last run."
            + (_plan.AttentionCount > 0 ? " " + _plan.AttentionCount + (_plan.AttentionCount == 1 ? " sheet is" : " sheets are") + " skipped." : string.Empty)
            + NumberSheetsText.NoTitleBlockNote(_plan));
        if (Ask(popup) != "Apply") return;
        NumberRunResult result;
        using (WaitCursor.Show())
            result = _host.Apply(_plan, _skip.IsChecked ?? false);
        if (result.Problem != null)
            Ask(PopupMessage.Ok(PopupKind.Warning, "Nothing was changed", result.Problem, null));
        else if (result.Failed != null)
        {
            var done = result.Done.Count > 0 ? "Done: " + string.Join(", ", result.Done) + ". " : string.Empty;
            var notdone = result.NotReached.Count > 0 ? " Not reached: " + string.Join(", ", result.NotReached) + "." : string.Empty;
            Ask(PopupMessage.Ok(PopupKind.Error, "A sheet could not be numbered", done + "Stopped at " + result.Failed + notdone + " Backups are in " + result.BackupFolder + ".", null));
        }
        else
        {
            var text = NumberSheetsText.Finished(result.Done.Count, _plan.Total, Set.XOnly, result.Skipped, result.Added.Count);
            Ask(PopupMessage.Ok(PopupKind.Success, "Sheets numbered", text + " Backups are in " + result.BackupFolder + ". To put the old numbers back, open Number Sheets again and click Undo last run.", null));
            DialogResult = false;
            return;
        }
        Refresh();
    }

    /// <summary>
    /// Finds the backup to undo. It prefers the last-run record under the app paths, and falls back
    /// to the newest backup in the set folder. Null disables Undo.
    /// </summary>
    private NumberBackup? LastBackup()
    {
        var set = NumberBackup.LastRun(AppPaths.LastRunRecord());
        if (set != null) return set;
        if (Set.Folder == null) return null;
        return NumberBackup.Latest(Set.Folder);
    }

    /// <summary>
    /// Restores every copy in the last backup after confirmation, passing the host's open-drawing
    /// check to the restore.
    /// </summary>
    private void UndoLast()
    {
        var backup = LastBackup();
        if (backup is null) return;
        var files = backup.Copies.Count;

        var popup = new PopupMessage(PopupKind.Question, NumberSheetsText.UndoTitle(files), backup.UndoQuestion(), null)
            .Button("Undo", "Undo last run", PopupRole.Destructive)
            .Button("Keep", "Keep the numbers", PopupRole.Recommended)
            .Cancel("Keep");
        if (Ask(popup) != "Undo") return;

        (int Restored, List<string> NotRestored) restored;
        List<string> notClosed;
        using (WaitCursor.Show())
            restored = backup.RestoreAll(_host.IsOpenInCad, out notClosed);
        // The last-run record is forgotten only when every file came back and none was left open.
        // Otherwise it stays, so Undo can be tried again.
        if (restored.NotRestored.Count == 0 && notClosed.Count == 0)
            NumberBackup.ForgetLastRun(AppPaths.LastRunRecord());
        var kind = restored.NotRestored.Count > 0 || notClosed.Count > 0 ? PopupKind.Warning : PopupKind.Information;
        var text = NumberSheetsText.Undone(restored.Restored, restored.NotRestored, notClosed);
        Ask(PopupMessage.Ok(kind, "Last run undone", text, null));
        Refresh();
    }

    private void HeightChanged(object s, SizeChangedEventArgs e)
    {
        if (e.HeightChanged) _list.MaxHeight = NumberSheetsLayout.ListMaxHeight(e.NewSize.Height);
    }
    private void SelectionChanged(object s, SelectionChangedEventArgs e) { UpdateButtons(); }
    private void RemoveNumbers(object s, RoutedEventArgs e) => RemoveNumbers();
    private void UndoLastClicked(object s, RoutedEventArgs e) => UndoLast();
    private void CancelClicked(object s, RoutedEventArgs e) { DialogResult = false; }
    private void OnApply(object s, RoutedEventArgs e) => ApplyRun();
    private void SeparateChecked(object s, RoutedEventArgs e) => AddChoiceChanged();
    private void CombinedChecked(object s, RoutedEventArgs e) => AddChoiceChanged();
    private void StartAtChanged(object s, TextChangedEventArgs e) => NumbersChanged();
    private void TotalChanged(object s, TextChangedEventArgs e) => NumbersChanged();
    private void AddAnother(object s, RoutedEventArgs e) => AddDrawings();
    private void RemoveClicked(object s, RoutedEventArgs e) => RemoveSelected();
    private void CloseOpenClicked(object s, RoutedEventArgs e) => CloseOpen(_plan.Rows.Where(r => r.Status == SheetStatus.OpenInAutoCad).Select(r => r.Path).ToList());
    private void MoveUp(object s, RoutedEventArgs e) => Move(-1);
    private void MoveDown(object s, RoutedEventArgs e) => Move(1);
    private void PickX(object s, RoutedEventArgs e) => ChooseAndPick(NumberSheetsAction.PickX);
    private void PickY(object s, RoutedEventArgs e) => ChooseAndPick(NumberSheetsAction.PickY);
    private void BothChecked(object s, RoutedEventArgs e) => FillChoiceChanged();
    private void XOnlyChecked(object s, RoutedEventArgs e) => FillChoiceChanged();
    private void SkipChecked(object s, RoutedEventArgs e) => Update();
    private void SkipUnchecked(object s, RoutedEventArgs e) => Update();
    /// <summary>
    /// Clears the construction guard and does the first real read and plan.
    /// </summary>
    private void OnLoaded(object s, RoutedEventArgs e) { _loading = false; Refresh(); }

    /// <summary>
    /// Click handler of the per-row Close drawing button. The button's DataContext is the row's
    /// Line, and only that row's path is closed.
    /// </summary>
    private void CloseOpenDrawing(object s, RoutedEventArgs e)
    {
        var line = (s as FrameworkElement)?.DataContext as Line;
        if (line != null) CloseOpen(new List<string> { line.Row.Path });
    }

    /// <summary>
    /// Read-only display row for the ListView, built from a SheetRow. Its property names match the
    /// column bindings. Values after the run show only once the picks are done.
    /// </summary>
    private sealed class Line
    {
        public Line(SheetRow row, bool picksDone, bool xOnly, string waiting)
        {
            Row = row;
            Position = row.Position.ToString();
            File = row.FileName;
            // In add mode a sheet with no X text shows "none" rather than a value.
            XNow = row.AddMode && row.XNew ? "none" : row.XNow;
            XAfter = picksDone ? row.XAfter.ToString() : string.Empty;
            // With one combined text, Y lives in the same text as X, so whether it exists depends
            // on XNew rather than YNew.
            var numberThere = row.AddMode && (row.Combined ? row.XNew : row.YNew) ? "none" : row.YNow;
            YNow = numberThere;
            YAfter = picksDone && !xOnly ? row.YAfter.ToString() : string.Empty;
            // Until the picks are done, the row shows the waiting text passed in instead of the
            // plan's status.
            Status = picksDone ? row.StatusText : waiting;
            CloseVisibility = row.Status == SheetStatus.OpenInAutoCad ? Visibility.Visible : Visibility.Collapsed;
        }

        public Visibility CloseVisibility { get; }
        public SheetRow Row { get; }
        public string Position { get; }
        public string File { get; }
        public string XNow { get; }
        public string XAfter { get; }
        public string YNow { get; }
        public string YAfter { get; }
        public string Status { get; }
    }
}
