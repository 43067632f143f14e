#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using ZalveRix.Core.NumberSheets;
using ZalveRix.Core.PageSetup;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;
using UiOrientation = System.Windows.Controls.Orientation;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// Batch Page Setup: give several drawings one of their own page setups at once.
/// </summary>
///
/// <remarks>
/// <para>
/// The dialog does no AutoCAD work itself. It asks the host to look at the drawings on
/// the list, and after every change the user makes the plan is redrawn, so the window
/// always shows what is on the list.
/// </para>
/// <para>
/// Pressing Apply hands the plan to the host, which changes the files and keeps backups;
/// the last run can be put back from those backups.
/// </para>
/// </remarks>
public sealed class BatchPageSetupWindow : SetwiseWindow
{
    private readonly IBatchPageSetupHost _host;
    private readonly PageSetupJob _job;

    // The page setups the dropdown offers: the ones in this drawing and the ones brought
    // in from another drawing or template.
    private readonly ObservableCollection<SetupChoice> _choices = new();

    // One inspection per drawing, the open drawing first.
    private List<PageSetupFileState> _states = new();

    // The last plan made from the job and the inspections.
    private PageSetupPlan _plan = PageSetupPlanner.Plan(new PageSetupJob(null), new PageSetupFileState[0]);

    private readonly ComboBox _setup;
    private readonly Button _fromFile;
    private readonly Grid _facts;
    private readonly TextBlock _count;
    private readonly ObservableCollection<Line> _lines = new();
    private readonly ListView _list;
    private readonly Button _add;
    private readonly Button _remove;
    private readonly Button _tickAll;
    private readonly Button _untickAll;
    private readonly Button _closeOpen;
    private readonly CheckBox _skip;
    private readonly TextBlock _replaceHint;
    private readonly Button _undo;
    private readonly Button _apply;

    // Set until the window has loaded and while the dropdown is being filled.
    private bool _loading = true;

    public BatchPageSetupWindow(nint owner, IBatchPageSetupHost host, PageSetupJob job)
        : base(owner, "Batch Page Setup", "Gives the layouts of several drawings one page setup at once. Every drawing is backed up first.", IconKind.BatchPageSetup)
    {
        _host = host;
        _job = job;

        var left = new StackPanel();
        left.Children.Add(Theme.Section("Page setup to give"));
        _setup = new ComboBox { ItemsSource = _choices, MinHeight = 28 };
        _setup.SelectionChanged += SetupSelectionChanged;
        left.Children.Add(_setup);
        _fromFile = Theme.SmallButton("From another file...");
        _fromFile.Margin = new Thickness(0, 8, 0, 0);
        _fromFile.HorizontalAlignment = HorizontalAlignment.Left;
        _fromFile.Click += FromFileClick;
        left.Children.Add(_fromFile);
        _facts = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        left.Children.Add(_facts);
        _replaceHint = Theme.Hint(string.Empty);
        left.Children.Add(_replaceHint);
        _skip = new CheckBox { Content = "Skip the layouts that need attention", Margin = new Thickness(0, 16, 0, 0) };
        _skip.Checked += SkipChecked;
        _skip.Unchecked += SkipUnchecked;
        left.Children.Add(_skip);
        SetSettings(left);

        var main = new DockPanel();
        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        Button Tool(string text, RoutedEventHandler click)
        {
            var b = Theme.SmallButton(text);
            b.Margin = new Thickness(0, 0, 8, 0);
            b.Click += click;
            tools.Children.Add(b);
            return b;
        }
        _add = Tool("Add drawings...", AddClick);
        _remove = Tool("Take out", RemoveClick);
        _tickAll = Tool("Tick all", TickAllClick);
        _untickAll = Tool("Untick all", UntickAllClick);
        _closeOpen = Tool("Close open drawings", CloseOpenClick);
        DockPanel.SetDock(tools, Dock.Top);
        main.Children.Add(tools);
        _count = Theme.Hint(string.Empty);
        DockPanel.SetDock(_count, Dock.Bottom);
        main.Children.Add(_count);
        var columns = new GridView();
        columns.Columns.Add(new GridViewColumn { CellTemplate = TickCell(), Width = 32 });
        columns.Columns.Add(new GridViewColumn { Header = "Layout", DisplayMemberBinding = new Binding("Layout"), Width = 140 });
        columns.Columns.Add(new GridViewColumn { Header = "Now", DisplayMemberBinding = new Binding("Now"), Width = 150 });
        columns.Columns.Add(new GridViewColumn { Header = "After", DisplayMemberBinding = new Binding("After"), Width = 150 });
        columns.Columns.Add(new GridViewColumn { Header = "Status", CellTemplate = StatusCell(), Width = 260 });
        var view = new CollectionViewSource { Source = _lines };
        view.GroupDescriptions.Add(new PropertyGroupDescription("Drawing"));
        _list = new ListView { ItemsSource = view.View, View = columns, SelectionMode = SelectionMode.Single };
        _list.GroupStyle.Add(new GroupStyle { HeaderTemplate = GroupHeader() });
        _list.SelectionChanged += ListSelectionChanged;
        main.Children.Add(_list);
        SetMain(main);

        _undo = AddButton("Undo last run", UndoClick);
        AddButton("Cancel", CancelClick, isCancel: true);
        _apply = AddButton("Apply", ApplyClick, isDefault: true);
        Loaded += WindowLoaded;
    }

    /// <summary>What was chosen, or nothing when the dialog was left.</summary>
    public BatchPageSetupAction Action { get; private set; } = BatchPageSetupAction.None;

    /// <summary>The drawings the user asked to close; valid when <see cref="Action"/> is <see cref="BatchPageSetupAction.CloseDrawings"/>.</summary>
    public IReadOnlyList<string> ClosePaths { get; private set; } = Array.Empty<string>();

    /// <summary>Looks at every drawing on the list, the open one first.</summary>
    /// <remarks>
    /// Called when the dialog opens and after drawings are added, removed or changed, so
    /// what the window shows always matches what is on the list.
    /// </remarks>
    private void Refresh()
    {
        if (_loading)
        {
            return;
        }

        var states = new List<PageSetupFileState>();
        using (WaitCursor.Show())
        {
            // The drawing in front first.
            states.Add(Safe(_job.CurrentPath, () => _host.InspectCurrent(), current: true));
            foreach (var path in _job.Files)
            {
                states.Add(Safe(path, () => _host.Inspect(path), current: false));
            }
        }

        _states = states;
        FillChoices();
        Replan();
    }

    // A drawing that cannot be looked at becomes a note against its own row, so nothing
    // else is held back. Running out of memory is not caught.
    private static PageSetupFileState Safe(string path, Func<PageSetupFileState> read, bool current)
    {
        try
        {
            return read();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Warn("Batch Page Setup could not look at " + path + ": " + e.Message);
            return new PageSetupFileState
            {
                Path = path,
                IsCurrent = current,
                Read = new DrawingSetupRead { Problem = e.Message },
            };
        }
    }

    // ---------------------------------------------------------------
    // Which page setup to give.
    // ---------------------------------------------------------------
    private void FillChoices()
    {
        var keep = _job.Setup;
        _loading = true;
        _choices.Clear();
        var current = _states[0].Read?.Setups ?? new List<PageSetupInfo>();
        var every = current.Concat(_job.Imported).ToList();
        foreach (var s in current)
        {
            _choices.Add(new SetupChoice(s, "In this drawing", PageSetupText.ChoiceName(s, every)));
        }

        foreach (var s in _job.Imported)
        {
            _choices.Add(new SetupChoice(s, "From " + Path.GetFileName(_job.ImportedFrom), PageSetupText.ChoiceName(s, every)));
        }

        SetupChoice? choice = null;
        if (keep != null)
        {
            // The setup chosen before, if it is still offered.
            choice = _choices.FirstOrDefault(c =>
                string.Equals(c.Info.Name, keep.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Info.SourceFile, keep.SourceFile, StringComparison.OrdinalIgnoreCase));
        }

        if (choice is null)
        {
            // Otherwise the setup of this drawing's first layout; then the first choice.
            var first = _states[0].Read?.Layouts.FirstOrDefault()?.SetupName;
            choice = _choices.FirstOrDefault(c => c.Info.FromThisDrawing
                     && string.Equals(c.Info.Name, first, StringComparison.OrdinalIgnoreCase))
                 ?? _choices.FirstOrDefault();
        }

        _setup.SelectedItem = choice;
        _job.Setup = choice?.Info;
        _loading = false;
        ShowFacts();
    }

    private void SetupChanged()
    {
        if (_loading)
        {
            return;
        }
        _job.Setup = (_setup.SelectedItem as SetupChoice)?.Info;
        ShowFacts();
        Replan();
    }

    /// <summary>Fills in the facts grid of the selected setup.</summary>
    private void ShowFacts()
    {
        _facts.Children.Clear();
        _facts.ColumnDefinitions.Clear();
        _facts.RowDefinitions.Clear();
        var setup = _job.Setup;
        var centres = setup == null
            ? [("Page setup", _choices.Count == 0
                ? "This drawing has no saved page setups. Click From another file... to bring some in."
                : "Choose one above.")]
            : new[]
            {
                ("Printer", setup.Printer),
                ("Paper", setup.Paper),
                ("Plot style", setup.PlotStyle),
                ("Scale", setup.Scale),
                ("Plot area", setup.PlotArea),
                ("Comes from", setup.ComesFrom),
            };
        for (var i = 0; i < 4; i++)
        {
            _facts.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        }

        for (var i = 0; i < centres.Length; i++)
        {
            var row = i / 2;
            var column = i % 2 * 2;
            while (_facts.RowDefinitions.Count <= row)
            {
                _facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var label = new TextBlock { Text = centres[i].Item1, Foreground = Theme.Muted, Margin = new Thickness(0, 0, 16, 4) };
            var value = new TextBlock { Text = centres[i].Item2, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 0, 16, 4) };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, column + 1);
            if (setup is null)
            {
                Grid.SetColumnSpan(value, 3);
            }

            _facts.Children.Add(label);
            _facts.Children.Add(value);
        }
    }

    // ---------------------------------------------------------------
    // The list.
    // ---------------------------------------------------------------
    /// <summary>Re-plans from the current inspection results: what a tick or setup change needs, with no look at any drawing.</summary>
    private void Replan()
    {
        if (_loading)
        {
            return;
        }

        _plan = PageSetupPlanner.Plan(_job, _states);
        Update();
    }

    private void Update()
    {
        if (_loading)
        {
            return;
        }
        var index = _list.SelectedIndex;
        _lines.Clear();
        foreach (var row in _plan.Rows)
        {
            _lines.Add(new Line(row));
        }

        if (index >= 0 && index < _lines.Count)
        {
            _list.SelectedIndex = index;
        }

        _count.Text = PageSetupText.CountLine(_plan);
        _replaceHint.Text = _plan.Setup is not null && _plan.Replaces.Count > 0
            ? PageSetupText.ReplaceHint(_plan.Setup.Name)
            : string.Empty;
        _replaceHint.Visibility = _replaceHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var skip = _skip.IsChecked == true;
        SetStatus(_plan.Summary(skip), _plan.AttentionCount > 0 ? Theme.Warning : null);
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var skip = _skip.IsChecked == true;
        _apply.IsEnabled = _plan.CanApply(skip);
        _apply.Content = PageSetupText.ApplyButton(_plan.ReadyCount);
        _apply.ToolTip = _apply.IsEnabled ? null : "Apply is not ready yet. " + _plan.Summary(skip);
        _undo.IsEnabled = LastBackup() is not null;
        _undo.ToolTip = _undo.IsEnabled
            ? "Puts back the drawings of the last run from their backups."
            : "There is no run to undo yet. After you click Apply, Undo last run can put the drawings back.";
        var row = (_list.SelectedItem as Line)?.Row;
        _remove.IsEnabled = row is { IsCurrent: false };
        _remove.ToolTip = _remove.IsEnabled
            ? "Takes the selected drawing out of the list. The drawing itself is not changed."
            : row is null ? "Click a layout of a drawing you added first." : "The drawing open now stays in the list. Untick its layouts to leave them as they are.";
        var open = _plan.Rows
            .Where(r => r.Status == PageSetupStatus.OpenInAutoCad)
            .Select(r => r.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        _closeOpen.IsEnabled = open > 0;
        _closeOpen.ToolTip = open > 0
            ? "Closes the drawings of the list that are open in AutoCAD, so their page setups can be changed."
            : "No drawing in the list is open in AutoCAD, so there is nothing to close.";
        _closeOpen.Content = open > 0 ? "Close open drawings (" + open + ")" : "Close open drawings";
    }

    /// <summary>The text at the head of a group of layouts from one drawing.</summary>
    private static DataTemplate GroupHeader()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        text.SetValue(TextBlock.ForegroundProperty, Theme.Muted);
        text.SetValue(MarginProperty, new Thickness(8, 8, 8, 4));
        return new DataTemplate { VisualTree = text };
    }

    private static readonly DependencyProperty ToggleButtonChecked = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty;

    /// <summary>The tick box of a row: a click ticks or unticks just that layout and re-plans.</summary>
         private DataTemplate TickCell()
    {
        var box = new FrameworkElementFactory(typeof(CheckBox));
        // Read only, and only a click changes it: the ticking buttons change the list
        // through the job and then re-plan.
        box.SetBinding(ToggleButtonChecked, new Binding("Ticked") { Mode = BindingMode.OneWay });
        box.SetBinding(VisibilityProperty, new Binding("TickVisibility"));
        box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        box.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((s, e) =>
        {
            if (s is not CheckBox cb || cb.DataContext is not Line line)
            {
                return;
            }

            _job.SetTicked(line.Row.Path, line.Row.Layout, cb.IsChecked == true);
            Replan();
        }));
        return new DataTemplate { VisualTree = box };
    }

    /// <summary>The status text and its Close drawing button together, so a changed status does not push one of them out of its column.</summary>
    private DataTemplate StatusCell()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, UiOrientation.Horizontal);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("Status"));
        text.SetBinding(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(text);
        var close = new FrameworkElementFactory(typeof(Button));
        close.SetValue(ContentProperty, "Close drawing");
        close.SetValue(StyleProperty, Theme.SmallButton(string.Empty).Style);
        close.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
        close.SetBinding(VisibilityProperty, new Binding("CloseVisibility"));
        close.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(CloseDrawing));
        panel.AppendChild(close);
        return new DataTemplate { VisualTree = panel };
    }

    // ---------------------------------------------------------------
    // Where the setups come from, and what is on the list.
    // ---------------------------------------------------------------
    /// <summary>Reads another drawing's (or a template's) page setups so this one can give them.</summary>
    private void FromFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Bring in the page setups of a drawing or template",
            Filter = "Drawings and templates (*.dwg;*.dwt)|*.dwg;*.dwt",
            CheckFileExists = true,
        };
        // The dialog starts in the folder of the drawing open now.
        var folder = Path.GetDirectoryName(_job.CurrentPath);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            dialog.InitialDirectory = folder;
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        DrawingSetupRead read;
        using (WaitCursor.Show())
        {
            read = _host.ReadSetupsFrom(dialog.FileName);
        }

        if (read.Problem != null)
        {
            Ask(PopupMessage.Ok(PopupKind.Warning, "The file could not be read", Path.GetFileName(dialog.FileName) + ": " + read.Problem));
            return;
        }

        if (read.Setups.Count == 0)
        {
            Ask(PopupMessage.Ok(PopupKind.Information, "No page setups in that file", Path.GetFileName(dialog.FileName) + " has no saved page setups for layouts. Pick a drawing or template that has them."));
            return;
        }

        _job.Imported.Clear();
        _job.Imported.AddRange(read.Setups);
        _job.ImportedFrom = dialog.FileName;
        _job.Setup = read.Setups[0];
        FillChoices();
        Replan();
    }

    private void AddDrawings()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add drawings",
            Filter = "Drawings (*.dwg)|*.dwg",
            Multiselect = true,
            CheckFileExists = true,
        };
        var folder = Path.GetDirectoryName(_job.CurrentPath);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            dialog.InitialDirectory = folder;
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var added = _job.Add(dialog.FileNames.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase));
        if (added > 0)
        {
            Refresh();
        }
    }

    private void RemoveSelected()
    {
        if ((_list.SelectedItem as Line)?.Row is not { IsCurrent: false } row)
        {
            // Nothing selected, or the drawing open right now: it cannot be taken out,
            // and the button says why.
            return;
        }

        if (_job.Remove(row.Path))
        {
            Refresh();
        }
    }

    // ---------------------------------------------------------------
    // Closing drawings, leaving, Apply, and undo.
    // ---------------------------------------------------------------
    /// <summary>Leaves the dialog asking the host to close the given drawings, so their page setups can be changed afterwards.</summary>
    private void CloseOpen(List<string> paths)
    {
        if (paths.Count == 0)
        {
            return;
        }

        ClosePaths = paths;
        Action = BatchPageSetupAction.CloseDrawings;
        DialogResult = true;
    }

    private void ApplyRun()
    {
        var skip = _skip.IsChecked == true;
        if (!_plan.CanApply(skip) || _plan.Setup is null)
        {
            return;
        }

        var popup = new PopupMessage(
                PopupKind.Question,
                "Give " + PageSetupText.Layouts(_plan.ReadyCount) + " the page setup " + _plan.Setup.Name + "?",
                PageSetupText.ConfirmText(_plan))
            .Button("Apply", "Apply", PopupRole.Recommended)
            .Button("Back", "Go back", PopupRole.Normal)
            .Cancel("Back");
        if (Ask(popup) != "Apply")
        {
            return;
        }

        PageSetupRunResult result;
        using (WaitCursor.Show())
        {
            result = _host.Apply(_plan, skip);
        }

        foreach (var line in PageSetupText.LogLines(result, _plan.Setup.Name))
        {
            Log.Info(line);
        }

        if (result.Problem != null)
        {
            // Nothing was changed.
            Ask(PopupMessage.Ok(PopupKind.Warning, "Nothing was changed", result.Problem));
            Refresh();
            return;
        }

        if (result.Failed != null)
        {
            var so_far = result.ChangedDrawings.Count > 0
                ? "Done: " + string.Join(", ", result.ChangedDrawings) + ". "
                : string.Empty;
            var left = result.NotReached.Count > 0
                ? " Not reached: " + string.Join(", ", result.NotReached) + "."
                : string.Empty;
            Ask(PopupMessage.Ok(
                PopupKind.Error,
                "A drawing could not be changed",
                so_far + "Stopped at " + result.Failed + left
                + (result.BackupFolder != null ? " Backups are in " + result.BackupFolder + "." : string.Empty)));
            Refresh();
            return;
        }

        ShowReport(result, _plan.Setup.Name);
        // The run is done, so the window closes.
        DialogResult = false;
    }

    /// <summary>
    /// Says what happened. Whole-batch problems already stopped the run, so what reaches
    /// here is per-layout: changed or skipped.
    /// </summary>
    private void ShowReport(PageSetupRunResult result, string setupName)
    {
        var body = string.Join("\n", PageSetupText.ReportLines(result, setupName));
        while (true)
        {
            var kind = result.Skipped.Count > 0 ? PopupKind.Warning : PopupKind.Information;
            var report = new PopupMessage(kind, PageSetupText.ReportHeading(result), body);
            if (!PopupRules.ShowsCopy(kind))
            {
                report = report.Button("Copy", "Copy report", PopupRole.Normal);
            }

            if (result.BackupFolder != null)
            {
                report = report.Button("Undo", "Undo this run", PopupRole.Normal);
            }

            report = report.Button("OK", "OK", PopupRole.Recommended).Cancel("OK");
            var answer = Ask(report);
            if (answer != "Copy")
            {
                if (answer == "Undo")
                {
                    UndoLast();
                }

                return;
            }

            try
            {
                System.Windows.Clipboard.SetText(PageSetupText.ReportText(result, setupName));
            }
            catch (System.Runtime.InteropServices.ExternalException e)
            {
                Log.Warn("Batch Page Setup: the report could not be copied: " + e.Message);
            }
        }
    }

    /// <summary>The last run that backed files up, if there is one.</summary>
    private static NumberBackup? LastBackup()
        => NumberBackup.LastRun(AppPaths.PageSetupLastRun);

    private void UndoLast()
    {
        var backup = LastBackup();
        if (backup is null)
        {
            return;
        }

        var count = backup.Copies.Count;
        var popup = new PopupMessage(
                PopupKind.Question,
                "Put back " + PageSetupText.Drawings(count) + " from the last run?",
                backup.UndoQuestion())
            .Button("Undo", "Undo last run", PopupRole.Recommended)
            .Button("Keep", "Keep the page setups", PopupRole.Normal)
            .Cancel("Keep");
        if (Ask(popup) != "Undo")
        {
            return;
        }

        (int restored, List<string> closed) result;
        List<string> failed;
        using (WaitCursor.Show())
        {
            result = backup.RestoreAll(_host.IsOpenInCad, out failed);
        }

        Log.Info(PageSetupText.UndoLogLine(backup.Folder, result.restored, result.closed, failed));
        if (result.closed.Count == 0 && failed.Count == 0)
        {
            // Everything was put back, so the record of the run is dropped.
            NumberBackup.ForgetLastRun(AppPaths.PageSetupLastRun);
        }

        Ask(PopupMessage.Ok(
            result.closed.Count > 0 || failed.Count > 0 ? PopupKind.Warning : PopupKind.Information,
            "Last run undone",
            PageSetupText.Undone(result.restored, result.closed, failed)));

        // The restored drawings may be on the list, so it is looked at again once the
        // window has loaded; before that, the list is looked at when it first opens.
        if (IsLoaded)
        {
            Refresh();
        }
    }

    private void ListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
    }

    private void UndoClick(object sender, RoutedEventArgs e)
    {
        UndoLast();
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ApplyClick(object sender, RoutedEventArgs e)
    {
        ApplyRun();
    }

    private void SetupSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SetupChanged();
    }

    private void FromFileClick(object sender, RoutedEventArgs e)
    {
        FromFile();
    }

    private void AddClick(object sender, RoutedEventArgs e)
    {
        AddDrawings();
    }

    private void RemoveClick(object sender, RoutedEventArgs e)
    {
        RemoveSelected();
    }

    private void TickAllClick(object sender, RoutedEventArgs e)
    {
        _job.TickAll();
        Replan();
    }

    private void UntickAllClick(object sender, RoutedEventArgs e)
    {
        _job.UntickAll(_states);
        Replan();
    }

    private void CloseOpenClick(object sender, RoutedEventArgs e)
    {
        CloseOpen(_plan.Rows
            .Where(r => r.Status == PageSetupStatus.OpenInAutoCad)
            .Select(r => r.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList());
    }

    private void SkipChecked(object sender, RoutedEventArgs e)
    {
        Update();
    }

    private void SkipUnchecked(object sender, RoutedEventArgs e)
    {
        Update();
    }

    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
        _loading = false;
        Refresh();
    }

    /// <summary>The Close drawing button of a row: closes just that row's drawing.</summary>
    private void CloseDrawing(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Line line)
        {
            CloseOpen(new List<string> { line.Row.Path });
        }
    }

    /// <summary>One page setup to give: an identity plus the group it is grouped under in the list.</summary>
    private sealed class SetupChoice
    {
        public SetupChoice(PageSetupInfo info, string group, string name)
        {
            Info = info;
            Group = group;
            Name = name;
        }

        public PageSetupInfo Info { get; }
        public string Group { get; }

        /// <summary>The text in the dropdown.</summary>
        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// One row of the list: a drawing's layout, or on its own line the note for a drawing
    /// that could not be looked at.
    /// </summary>
    private sealed class Line
    {
        public Line(PageSetupRow row)
        {
            Row = row;
            Drawing = row.FileName + (row.IsCurrent ? " (this drawing)" : string.Empty);
            Layout = row.Layout;
            Now = row.Layout.Length > 0 ? row.Now : string.Empty;
            After = row.Layout.Length > 0 ? row.After : string.Empty;
            Status = row.StatusText;
            Ticked = row.Ticked;
            TickVisibility = row.Layout.Length > 0 ? Visibility.Visible : Visibility.Hidden;
            CloseVisibility = row.Status == PageSetupStatus.OpenInAutoCad ? Visibility.Visible : Visibility.Collapsed;
            StatusBrush = row.NeedsAttention ? Theme.Bad : row.Status == PageSetupStatus.WillChange ? Theme.Warning : row.Status == PageSetupStatus.AlreadySame ? Theme.Muted : Theme.Text;
        }

        public PageSetupRow Row { get; }
        public string Drawing { get; }
        public string Layout { get; }

        /// <summary>Empty on a row that names no layout.</summary>
        public string Now { get; }

        /// <summary>Empty there too, for the same reason as <see cref="Now"/>.</summary>
        public string After { get; }
        public string Status { get; }
        public bool Ticked { get; }
        public Visibility TickVisibility { get; }

        /// <summary>Visible on the row of a drawing that must be closed before its page setup can be changed.</summary>
        public Visibility CloseVisibility { get; }
        public System.Windows.Media.Brush StatusBrush { get; }
    }
}
