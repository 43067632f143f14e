/*
 * Shows a window that reads rooms through the host and works out each room's outdoor air from the
 * user's approved space type rates. It also lets the user correct a room's space type or people
 * count. A run asks the host for the rooms; the callback keeps the outcome, drops earlier picks
 * and calls Recompute. Recompute passes the rooms, the rate table and the per-room picks to
 * OutsideAirEngine, then rebuilds the totals, notes and grid. Grid edits store a pick in _choices,
 * keyed by room id, and queue another Recompute, so picks outlive each rebuild of the rows until
 * the next run. Copy table and both exports use the engine's table text for the last result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.Licensing;
using RevitTools.Core.OutsideAir;
using RevitTools.Core.Reports;
using RevitTools.Ui.Hosting;

namespace RevitTools.Ui.Windows;

// Outside Air Check: the outdoor air each room needs, from space type rates the user enters and approves (ASHRAE 62.1: Rp x people + Ra x area). A quick check, never a substitute for a ventilation calculation.
public sealed class OutsideAirWindow : ToolWindow
{
    private readonly IOutsideAirHost _host;
    private readonly ReportChrome _chrome;
    private readonly SettingsFile _settingsFile;
    private readonly OutsideAirRates _rates;
    /// <summary>
    /// Per-room overrides of space type and people, keyed by room id. The dictionary is cleared on
    /// each successful run, so picks never carry into a new set of rooms.
    /// </summary>
    private readonly Dictionary<long, RoomChoice> _choices = new();

    private readonly RadioButton _scopeSelection;
    private readonly RadioButton _scopeView;
    private readonly RadioButton _scopeModel;
    private readonly TextBlock _ratesStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBlock _totals = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) };
    private readonly StackPanel _notes = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly DataGrid _grid = ReportChrome.Grid();
    private readonly DataGridComboBoxColumn _typeColumn = new() { Header = "Space type" };
    private readonly List<Button> _rowButtons = new();
    private readonly Button _run;
    private readonly Button _copy;
    private readonly Button _export;

    /// <summary>
    /// _outcome holds the last successful read and _result the last computed result. Both stay null
    /// until a run succeeds, and while they are null Recompute, Copy table and export do nothing.
    /// </summary>
    private ReportOutcome<RoomInput>? _outcome;
    private OutsideAirResult? _result;

    public OutsideAirWindow(nint owner, IOutsideAirHost host, SettingsFile? settings = null)
        : base(owner, "Outside Air Check",
            "The outdoor air each room needs, from space type rates you enter and approve. A quick check, not a design calculation. Reads the model only; never changes it.",
            IconKind.OutsideAir, 330, "outside-air")
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        WatchModel(_host, _host.ModelName);
        _settingsFile = settings ?? SettingsFile.Default;
        // The rates are read from their settings section once. The dialog is handed this same
        // object, and it is written back only when the user approves.
        _rates = OutsideAirRates.FromJson(_settingsFile.ReadSection(OutsideAirRates.Section));
        // The chrome is given StartRun, so it can start a run as well as the Run button can.
        _chrome = new ReportChrome(Dispatcher, StartRun);

        _scopeSelection = ReportChrome.Radio("Current selection", "oa-scope");
        _scopeView = ReportChrome.Radio("Visible in this view", "oa-scope");
        _scopeModel = ReportChrome.Radio("Whole model", "oa-scope");
        // Whole model is the default, and Scope falls back to it when neither other radio is
        // checked.
        _scopeModel.IsChecked = true;

        var left = new StackPanel();
        left.Children.Add(Theme.Section("What to read"));
        foreach (var radio in new[] { _scopeSelection, _scopeView, _scopeModel }) left.Children.Add(radio);
        left.Children.Add(Theme.Section("Space types and rates"));
        left.Children.Add(_ratesStatus);
        var edit = Theme.Button("Space types and rates...", false);
        edit.HorizontalAlignment = HorizontalAlignment.Left;
        edit.ToolTip = "Enter, paste or import (Excel or CSV) the space types with their Rp, Ra and people per 1,000 sq ft from your copy of ASHRAE 62.1, and approve them.";
        edit.Click += (_, _) => EditRates();
        left.Children.Add(edit);
        left.Children.Add(Theme.Hint("Setwise includes no rates of its own. The rates are checked and approved by you before they are used."));
        left.Children.Add(new Expander
        {
            Header = "How it is worked out", Margin = new Thickness(0, 12, 0, 0),
            Content = Theme.Hint("Each room takes the space type whose match words are the longest part of its name; pick another in the list when that is wrong. OA CFM = Rp x people + Ra x area, with Ez taken as 1.0. People come from the rate per 1,000 sq ft unless you type a number. A room with no type, or two types that match equally well, is left out and listed.")
        });
        SetSettings(left);

        SetMain(BuildMain());
        // BuildMain must run first: it fills _rowButtons through RowButton, and the third button
        // made there is Copy table. That button is enabled together with export.
        _copy = _rowButtons[2];
        _run = AddButton("Run", (_, _) => StartRun(), true);
        _export = AddExport("Export to Excel...", (_, _) => Export(csv: false));
        AddExport("Export to CSV...", (_, _) => Export(csv: true));
        AddButton("Close", (_, _) => Close(), false, true);

        // ShowRatesStatus also fills the space type list of the grid's combo column, so it runs
        // before any rows can show.
        ShowRatesStatus();
        UpdateButtons();
        SetStatus("Approve the rates, pick what to read, then click Run.");

        // A model change after a run marks the shown numbers stale; whether a result exists is
        // passed on.
        _host.ModelChanged += (_, _) => _chrome.MarkStale(_outcome is not null);
        Closing += (_, e) =>
        {
            // While a read is running, closing is refused and a cancel is asked for instead; the
            // user closes again once it has stopped.
            if (_chrome.Running) { e.Cancel = true; _chrome.RequestCancel(); }
        };
        Closed += (_, _) => _host.Detach();
    }

    private UIElement BuildMain()
    {
        var outer = new DockPanel();
        var caution = new Border
        {
            Background = Theme.Surface, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8),
            Child = new TextBlock { Text = OutsideAirEngine.QuickCheckNotice, Foreground = Theme.Warning, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold }
        };
        // Each top element is docked in turn, so they stack in this order; the grid area added
        // last fills what is left.
        foreach (var top in new UIElement[] { caution, _chrome.Summary, _chrome.Stale, _totals, _notes })
        {
            DockPanel.SetDock(top, Dock.Top);
            outer.Children.Add(top);
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        ReportChrome.RowButton(actions, _rowButtons, "Zoom to", "Open a view that shows the picked room, zoom to it and select it.", ZoomToSelected);
        ReportChrome.RowButton(actions, _rowButtons, "Select in model", "Select the picked rooms in Revit.", SelectRows);
        ReportChrome.RowButton(actions, _rowButtons, "Copy table", "Copy the rooms, with the total, to the clipboard as tab-separated text. Paste it into Excel.", CopyTable);
        DockPanel.SetDock(actions, Dock.Bottom);
        outer.Children.Add(actions);

        // Only the space type and the people can be changed; each change works the totals out again.
        _grid.IsReadOnly = false;
        ReportChrome.Column(_grid, "Room", nameof(RoomRowView.Room), 180).IsReadOnly = true;
        ReportChrome.Column(_grid, "Level", nameof(RoomRowView.Level), 90).IsReadOnly = true;
        ReportChrome.Column(_grid, "Area (sq ft)", nameof(RoomRowView.Area), 80).IsReadOnly = true;
        // The pick is pushed to the row as soon as it changes, so TypePicked runs before the cell
        // loses focus. The list of choices comes from ShowRatesStatus.
        _typeColumn.SelectedItemBinding = new Binding(nameof(RoomRowView.TypeName)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
        ReportChrome.Size(_typeColumn, "Space type", 160);
        _grid.Columns.Add(_typeColumn);
        // People are taken only when the cell loses focus, so a half-typed number is not checked
        // on every key.
        var people = new DataGridTextColumn
        {
            Header = "People",
            Binding = new Binding(nameof(RoomRowView.People)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }
        };
        ReportChrome.Size(people, "People", 70);
        _grid.Columns.Add(people);
        ReportChrome.Column(_grid, "Rp", nameof(RoomRowView.Rp), 50).IsReadOnly = true;
        ReportChrome.Column(_grid, "Ra", nameof(RoomRowView.Ra), 50).IsReadOnly = true;
        ReportChrome.Column(_grid, "OA CFM", nameof(RoomRowView.OaCfm), 70).IsReadOnly = true;
        ReportChrome.Column(_grid, "Note", nameof(RoomRowView.Note), 200).IsReadOnly = true;
        _grid.Margin = new Thickness(0, 8, 0, 0);
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        ReportChrome.ZoomShortcuts(_grid, ZoomToSelected, false);

        var center = new Grid();
        center.Children.Add(_grid);
        // Busy shares the grid's cell, so it lies over the grid while a run is going.
        center.Children.Add(_chrome.Busy);
        outer.Children.Add(center);
        return outer;
    }

    /// <summary>
    /// Selection is tested first, then the view; with neither checked, the whole model is read.
    /// </summary>
    private RoomScope Scope =>
        _scopeSelection.IsChecked == true ? RoomScope.Selection
        : _scopeView.IsChecked == true ? RoomScope.ActiveView : RoomScope.WholeModel;

    private void ShowRatesStatus()
    {
        var rows = _rates.Table.Rows.Count;
        if (_rates.IsApproved)
        {
            _ratesStatus.Text = $"{rows} space {(rows == 1 ? "type" : "types")}, approved by {_rates.ApprovedBy} on {_rates.ApprovedOnText}.";
            _ratesStatus.Foreground = Theme.Good;
        }
        else
        {
            _ratesStatus.Text = rows == 0 ? "No rates yet. Add and approve them before you run." : "Not approved yet. Approve them before you run.";
            _ratesStatus.Foreground = Theme.Warning;
        }
        // Only trimmed, non-blank names are offered: rows named "Office " and "" give the list
        // ["Office"].
        _typeColumn.ItemsSource = _rates.Table.Rows.Select(r => r.Name.Trim()).Where(n => n.Length > 0).ToList();
    }

    // True when the rates were approved in the dialog.
    private bool EditRates()
    {
        var approved = new SpaceTypesDialog(this, _rates).ShowDialog() == true;
        if (approved)
        {
            // Only approved rates are saved. If the write fails, the approved rates stay in this
            // object and Recompute uses them; only the copy kept for next time is lost.
            try { _settingsFile.WriteSection(OutsideAirRates.Section, _rates.ToJson()); }
            catch (Exception ex)
            {
                Log.Error("Outside air rates not saved", ex);
                Warn("The rates were not saved", "They will be used now but are not kept for next time. (" + ex.Message + ")");
            }
            Recompute();
        }
        // Refreshes the status and the type list whether or not the user approved.
        ShowRatesStatus();
        return approved;
    }

    private void StartRun()
    {
        // A second Run while one is going is ignored.
        if (_chrome.Running) return;
        var gate = License.Current.Check(LicenseCheckPoint.Run, OutsideAirEngine.ToolName);
        if (!gate.Allowed)
        {
            TellUnlicensed(gate.Message);
            return;
        }
        // With unapproved rates the dialog opens first. The run stops if the user does not
        // approve, or if the rates are still not approved afterwards.
        if (!_rates.IsApproved && (!EditRates() || !_rates.IsApproved)) return;

        _chrome.SetBusy(true, "Reading the rooms...");
        UpdateButtons();
        // The callback gets the outcome of the read. Busy is cleared first, so the buttons are
        // right on every path out.
        _host.Read(new RoomRequest { Scope = Scope, Progress = _chrome.OnProgress }, outcome =>
        {
            _chrome.SetBusy(false, string.Empty);
            UpdateButtons();
            if (outcome.Cancelled)
            {
                SetStatus("Cancelled. The model was not changed.", Theme.Warning);
                return;
            }
            if (outcome.Error is not null || outcome.Result is null)
            {
                SetStatus(outcome.Error ?? "The check did not finish.", Theme.Bad);
                TellFailed("Check did not finish", outcome.Error, "The check did not finish.");
                return;
            }
            _outcome = outcome;
            _chrome.Stale.Visibility = Visibility.Collapsed;
            // Picks from the earlier run are dropped before Recompute, since the rooms read this
            // time may differ.
            _choices.Clear();
            Recompute();
            SetStatus($"{outcome.Result.Rooms.Count.ToString("#,0", CultureInfo.CurrentCulture)} rooms read in {outcome.Seconds.ToString("0.0", CultureInfo.CurrentCulture)} s. Check the numbers, and the rates behind them, before you rely on them.");
            // _result is set at this point: Recompute has just run with a non-null outcome.
            Log.Info("Outside Air Check: " + OutsideAirEngine.Summary(_result!));
        });
    }

    private void Recompute()
    {
        // Does nothing before the first successful run, which is why EditRates can call it at any
        // time.
        if (_outcome?.Result is null) return;
        var result = OutsideAirEngine.Run(_outcome.Result, _rates.Table, _choices);
        _result = result;
        _chrome.Summary.Text = OutsideAirEngine.Summary(result);
        _totals.Text = $"{OutsideAirEngine.Whole(OutsideAirEngine.ShownOaCfm(result))} OA CFM for {OutsideAirEngine.Whole(OutsideAirEngine.ShownAreaSf(result))} sq ft and {OutsideAirEngine.PeopleText(result.People)} people";
        _notes.Children.Clear();
        foreach (var note in OutsideAirEngine.Notes(result))
            _notes.Children.Add(new TextBlock { Text = note, Foreground = Theme.Warning, TextWrapping = TextWrapping.Wrap });
        // Each row gets TypePicked and PeopleTyped to call back with its edits.
        _grid.ItemsSource = result.Rows.Select(r => new RoomRowView(r, TypePicked, PeopleTyped)).ToList();
        // Buttons are updated afterwards, because copy and export depend on the new result.
        UpdateButtons();
    }

    private RoomChoice Choice(RoomRowView row)
    {
        // Creates the room's choice on first use, so only rooms the user has edited have an entry.
        if (!_choices.TryGetValue(row.Source.Room.Id, out var choice))
            _choices[row.Source.Room.Id] = choice = new RoomChoice();
        return choice;
    }

    // The grid is still committing the edit: the rows are made again once it has.
    private void Later() => Dispatcher.BeginInvoke(new Action(() =>
    {
        // Background priority is below input and rendering, so this runs after the grid's own
        // handling of the edit. The commit ends any edit still open before the rows are replaced.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        Recompute();
    }), DispatcherPriority.Background);

    private void TypePicked(RoomRowView row, string type)
    {
        // A blank or whitespace pick is stored as null, not as an empty type name.
        Choice(row).TypeName = string.IsNullOrWhiteSpace(type) ? null : type;
        Later();
    }

    private bool PeopleTyped(RoomRowView row, string text)
    {
        double? people = null;
        // Empty text clears the typed number: people is stored as null.
        if (text.Trim().Length > 0)
        {
            people = RateTable.ParseNumber(text, out var problem);
            // Zero is accepted. For "-3" the parse gives -3, and the message says a room cannot
            // have fewer than no people. For text that does not parse, people is null, null < 0 is
            // false, and the parser's problem is shown instead.
            if (people is null || people < 0)
            {
                SetStatus($"People for {row.Room}: {(people < 0 ? "a room cannot have fewer than no people" : problem)}", Theme.Warning);
                // Returning false leaves the choice as it was and queues no recompute.
                return false;
            }
        }
        Choice(row).People = people;
        Later();
        return true;
    }

    private void UpdateButtons()
    {
        // Selection changes raised while the constructor is still building reach this before _run
        // is set; the null check skips them.
        if (_run is null) return;
        _run.IsEnabled = !_chrome.Running;
        var picked = _grid.SelectedItems.Count > 0 && !_chrome.Running;
        // Zoom to and Select in model need a picked row; Copy table and export need a result the
        // engine says can be copied.
        _rowButtons[0].IsEnabled = _rowButtons[1].IsEnabled = picked;
        _copy.IsEnabled = _export.IsEnabled = OutsideAirEngine.CanCopy(_result) && !_chrome.Running;
    }

    /// <summary>
    /// Several picked rows of one room give a single id.
    /// </summary>
    private List<long> Picked() => _grid.SelectedItems.OfType<RoomRowView>().Select(r => r.Source.Room.Id).Distinct().ToList();

    private void ZoomToSelected()
    {
        var ids = Picked();
        if (ids.Count == 0) return;
        // Only the first picked room is zoomed to. A null message means it worked; any other
        // message is shown as a warning.
        _host.ZoomTo(ids[0], message => SetStatus(message ?? "Zoomed to the room.", message is null ? null : Theme.Warning));
    }

    private void SelectRows()
    {
        var ids = Picked();
        if (ids.Count == 0) return;
        _host.Select(ids, message => SetStatus(message ?? $"Selected {ids.Count} {(ids.Count == 1 ? "room" : "rooms")} in Revit.", message is null ? null : Theme.Warning));
    }

    private void CopyTable()
    {
        if (_result is null) return;
        // CopyText returns false when the clipboard could not be set.
        SetStatus(CopyText(OutsideAirEngine.TableText(_result))
            ? "Copied the table. Paste it into Excel."
            : "Windows would not let the table be copied; try again.");
    }

    // The same rows as Copy table, with the run's header, as a workbook or CSV file.
    private void Export(bool csv)
    {
        // Both are needed: the result for the rows, and the outcome for the model name and time of
        // the run.
        if (_result is null || _outcome is null) return;
        var context = _outcome.Context;
        var dialog = new SaveFileDialog
        {
            Title = csv ? "Export to CSV" : "Export to Excel",
            Filter = csv ? "CSV (*.csv)|*.csv" : "Excel workbook (*.xlsx)|*.xlsx",
            FileName = ReportFiles.DefaultName(OutsideAirEngine.ToolName, context.ModelName, context.When, csv ? ".csv" : ".xlsx"),
            OverwritePrompt = true, AddExtension = true
        };
        if (dialog.ShowDialog(this) != true) return;

        var report = new ReportDocument(OutsideAirEngine.ToolName);
        ReportContext.AddHeader(report, context, new[] { new KeyValuePair<string, string>("Scope", _result.ScopeText) });
        report.AddSummary("Notice", OutsideAirEngine.QuickCheckNotice);
        report.AddSummary("Rates approved", $"{_rates.ApprovedBy}, {_rates.ApprovedOnText}");
        foreach (var note in OutsideAirEngine.Notes(_result)) report.AddSummary("Note", note);
        // The trailing newline is trimmed so the split gives no empty last line; the first line
        // holds the headings.
        var lines = OutsideAirEngine.TableText(_result).TrimEnd('\n').Split('\n');
        // The column count comes from the heading line. Any line that splits into another number
        // of cells is left out below; for example, a two-cell line under nine headings is skipped.
        var table = new ReportTable("Rooms", lines[0].Split('\t').Select(h => new ReportColumn(h)));
        // The rounding line under the total is one of the notes above.
        foreach (var cells in lines.Skip(1).Select(l => l.Split('\t')).Where(c => c.Length == table.Columns.Count))
            table.Add(cells.Cast<object>().ToArray());
        report.Tables.Add(table);
        try
        {
            if (csv) CsvReportWriter.Write(report, dialog.FileName);
            else XlsxReportWriter.Write(report, dialog.FileName);
            SetExported(dialog.FileName);
            Log.Info($"Outside Air Check exported: {dialog.FileName}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus("The export was not written: " + error.Message, Theme.Bad);
            TellExportFailed(error);
        }
    }
}
