/*
 * Shows a window that reads duct, pipe and other components through the host once per run. From
 * that stored input, it rebuilds the takeoff table, the counts and the element list each time the
 * user changes a grouping or count control. ReadControls copies the controls into _settings before
 * each rebuild, run and export, and the settings are saved after a run, after an export and on
 * close. The weight rules come from an office file when one exists, else from this computer's
 * settings, else the starter values. WeightRulesEditor works on the rules through the callbacks
 * given in the constructor, and every row view is told whether the rules are confirmed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.Licensing;
using RevitTools.Core.Reports;
using RevitTools.Core.Takeoff;
using RevitTools.Ui.Hosting;

namespace RevitTools.Ui.Windows;

// Takeoff: length, surface area and estimated weight of duct and pipe grouped by system, size or level, and counts of the other components by model, level or sheet. Weights come from the weight rules and stay off until a person has reviewed them.
public sealed class TakeoffWindow : ToolWindow
{
    /// <summary>
    /// Section names in the settings file. CopyRules writes the same rules section that the
    /// constructor reads from the office file.
    /// </summary>
    private const string SettingsSection = "takeoff";
    private const string RulesSection = "weightRules";

    private readonly ITakeoffHost _host;
    private readonly ReportChrome _chrome;
    private readonly SettingsFile _settingsFile;
    private readonly TakeoffSettings _settings;
    /// <summary>
    /// True when the rules came from the office file; UseRules then does not save them on this
    /// computer.
    /// </summary>
    private readonly bool _office;
    /// <summary>
    /// Not readonly because ResetRules replaces the object. The editor reads it through a lambda,
    /// so it sees the new one.
    /// </summary>
    private WeightRules _rules;
    private readonly WeightRulesEditor _editor;

    private readonly Dictionary<TakeoffScopeChoice, RadioButton> _scope = new();
    private readonly List<ComboBox> _groups = new();
    private readonly Dictionary<TakeoffKind, CheckBox> _kinds = new();
    private readonly Dictionary<CountBy, RadioButton> _countBy = new();
    private readonly CheckBox _bySize = ReportChrome.Check("Split each type by size");
    private readonly TabControl _tabs = new();
    private readonly TabItem _rulesTab = new() { Header = "Weight rules" };
    private readonly DataGrid _table = ReportChrome.Grid();
    private readonly DataGrid _pieces = ReportChrome.Grid();
    private readonly DataGrid _counts = ReportChrome.Grid();
    private readonly List<Button> _rowButtons = new();
    private readonly Button _run;
    private readonly Button _export;

    /// <summary>
    /// The last successful read. It is null until a run succeeds, and until then Recompute and
    /// export do nothing.
    /// </summary>
    private ReportOutcome<TakeoffInput>? _outcome;

    public TakeoffWindow(nint owner, ITakeoffHost host, SettingsFile? settings = null)
        : base(owner, "Takeoff",
            "Length, surface area and estimated weight of duct and pipe, and counts of fittings, air terminals and equipment. Weights are estimates from your weight rules. Reads the model only; never changes it.",
            IconKind.Takeoff, 330, "takeoff")
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        WatchModel(_host, _host.ModelName);
        _settingsFile = settings ?? SettingsFile.Default;
        _settings = TakeoffSettings.FromJson(_settingsFile.ReadSection(SettingsSection));
        _chrome = new ReportChrome(Dispatcher, StartRun);

        // The office's rules, when IT placed a file for every seat, win over this computer's own.
        var officeFile = Environment.ExpandEnvironmentVariables(WeightRules.OfficeFile);
        // If the office file exists but its rules section reads as null, _office stays false and
        // this computer's own rules are used.
        var officeRules = File.Exists(officeFile) ? WeightRules.FromJson(new SettingsFile(officeFile).ReadSection(RulesSection)) : null;
        _office = officeRules is not null;
        // Trace: with no office file and no saved rules section, the chain ends at
        // WeightRules.Starter().
        _rules = officeRules ?? WeightRules.FromJson(_settingsFile.ReadSection(RulesSection)) ?? WeightRules.Starter();
        _editor = new WeightRulesEditor(this, () => _rules, _office, Recompute, UseRules, SaveRules, ResetRules, CopyRules);

        var left = new StackPanel();
        left.Children.Add(Theme.Section("What to read"));
        foreach (var (choice, text) in new[] { (TakeoffScopeChoice.Selection, "Current selection"), (TakeoffScopeChoice.ActiveView, "Visible in this view"), (TakeoffScopeChoice.WholeModel, "Whole model") })
        {
            _scope[choice] = ReportChrome.Radio(text, "to-scope");
            // Each radio is checked when it matches the saved scope.
            _scope[choice].IsChecked = _settings.Scope == choice;
            left.Children.Add(_scope[choice]);
        }
        left.Children.Add(Theme.Section("Group duct and pipe by"));
        for (var i = 0; i < 3; i++)
        {
            var box = new ComboBox { Margin = new Thickness(0, 0, 0, 4), DisplayMemberPath = "Value", SelectedValuePath = "Key",
                ItemsSource = Enum.GetValues(typeof(TakeoffGroup)).Cast<TakeoffGroup>().Where(g => i > 0 || g != TakeoffGroup.None)
                    .Select(g => new KeyValuePair<TakeoffGroup, string>(g, TakeoffEngine.GroupName(g))).ToList() };
            // A saved list shorter than three leaves the remaining boxes on None. A value not in a
            // box's list, such as None in the first box, leaves nothing selected, and ReadControls
            // reads that as None.
            box.SelectedValue = i < _settings.Groups.Count ? _settings.Groups[i] : TakeoffGroup.None;
            // Handlers here and below are attached after the saved value is set, so setup raises
            // no recompute.
            box.SelectionChanged += (_, _) => Recompute();
            _groups.Add(box);
            left.Children.Add(box);
        }
        left.Children.Add(Theme.Section("What to count"));
        foreach (var kind in TakeoffEngine.CountKinds)
        {
            _kinds[kind] = ReportChrome.Check(TakeoffText.KindName(kind));
            _kinds[kind].IsChecked = _settings.CountKinds.Contains(kind);
            _kinds[kind].Click += (_, _) => Recompute();
            left.Children.Add(_kinds[kind]);
        }
        left.Children.Add(Theme.Label("Count by"));
        foreach (var (by, text) in new[] { (CountBy.Sheet, "Sheet (read when you click Run)"), (CountBy.Level, "Level"), (CountBy.Model, "Whole scope") })
        {
            _countBy[by] = ReportChrome.Radio(text, "to-count");
            _countBy[by].IsChecked = _settings.CountBy == by;
            // Checked fires only on the radio being turned on, so switching gives one recompute.
            _countBy[by].Checked += (_, _) => Recompute();
            left.Children.Add(_countBy[by]);
        }
        _bySize.IsChecked = _settings.CountBySize;
        _bySize.Click += (_, _) => Recompute();
        left.Children.Add(_bySize);
        left.Children.Add(Theme.Section("Weights"));
        var rules = Theme.Button("Weight rules...", false);
        rules.HorizontalAlignment = HorizontalAlignment.Left;
        rules.ToolTip = "The duct gauge tables, the pipe weight tables and the fitting rule the weights are worked out with.";
        // This button only switches to the rules tab; the rules are edited there.
        rules.Click += (_, _) => _tabs.SelectedItem = _rulesTab;
        left.Children.Add(rules);
        left.Children.Add(Theme.Hint("Weights stay off until the weight rules have been reviewed. Lengths, areas and counts do not depend on them."));
        SetSettings(left);

        SetMain(BuildMain());
        _run = AddButton("Run", (_, _) => StartRun(), true);
        _export = AddExport("Export to Excel...", (_, _) => Export(csv: false));
        AddExport("Export to CSV...", (_, _) => Export(csv: true));
        AddButton("Close", (_, _) => Close(), false, true);

        UpdateButtons();
        SetStatus("Pick what to read and how to group it, then click Run.");
        _host.ModelChanged += (_, _) => _chrome.MarkStale(_outcome is not null);
        Closing += (_, e) =>
        {
            if (_chrome.Running) { e.Cancel = true; _chrome.RequestCancel(); }
        };
        Closed += (_, _) =>
        {
            // Settings are saved on close from the controls as they then stand.
            SaveSettings();
            _host.Detach();
        };
    }

    private UIElement BuildMain()
    {
        var outer = new DockPanel();
        DockPanel.SetDock(_chrome.Summary, Dock.Top);
        outer.Children.Add(_chrome.Summary);
        DockPanel.SetDock(_chrome.Stale, Dock.Top);
        outer.Children.Add(_chrome.Stale);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        ReportChrome.RowButton(actions, _rowButtons, "Zoom to", "Open a view that shows the first element of the picked line, zoom to it and select it.", ZoomToSelected);
        ReportChrome.RowButton(actions, _rowButtons, "Select in model", "Select every element of the picked lines in Revit.", SelectRows);
        ReportChrome.RowButton(actions, _rowButtons, "Copy table", "Copy the table on screen, with its headings, to the clipboard. Paste it into Excel.", CopyTable);
        DockPanel.SetDock(actions, Dock.Bottom);
        outer.Children.Add(actions);

        // The paths bind to properties of the row views that Recompute and ShowPieces put into the
        // grids.
        foreach (var (header, path, width) in new[] { ("Group", "Label", 220.0), ("Length", "Length", 80), ("Surface", "Area", 80), ("Insulation", "Insulation", 80), ("Weight", "Weight", 90), ("Pieces", "Pieces", 60) })
            ReportChrome.Column(_table, header, path, width);
        foreach (var (header, path, width) in new[] { ("Element", "What", 220.0), ("Level", "Level", 90), ("Size", "Size", 90), ("Length", "Length", 80), ("Weight", "Weight", 90) })
            ReportChrome.Column(_pieces, header, path, width);
        // Only the table and the counts hold group and total rows, so only they get the bold
        // style.
        foreach (var grid in new[] { _table, _counts }) BoldRows(grid);
        // Picking lines in the table fills the element list below it.
        _table.SelectionChanged += (_, _) => ShowPieces();
        _pieces.MaxHeight = 200;
        foreach (var grid in new[] { _table, _pieces, _counts })
        {
            grid.SelectionChanged += (_, _) => UpdateButtons();
            ReportChrome.ZoomShortcuts(grid, ZoomToSelected, false);
        }
        var takeoff = new DockPanel();
        var pieces = new Expander { Header = "Elements of the picked lines", Content = _pieces, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(pieces, Dock.Bottom);
        takeoff.Children.Add(pieces);
        // The element list is docked at the bottom first, so the table added last fills the rest.
        takeoff.Children.Add(_table);
        _tabs.Items.Add(new TabItem { Header = "Duct and pipe", Content = takeoff });
        _tabs.Items.Add(new TabItem { Header = "Component counts", Content = _counts });
        _rulesTab.Content = _editor.Root;
        _tabs.Items.Add(_rulesTab);
        _tabs.SelectedIndex = 0;
        // SelectionChanged bubbles up from the data grids inside the tabs; only the tab control's
        // own change is acted on here.
        _tabs.SelectionChanged += (_, e) => { if (e.OriginalSource == _tabs) UpdateButtons(); };

        var center = new Grid();
        center.Children.Add(_tabs);
        center.Children.Add(_chrome.Busy);
        outer.Children.Add(center);
        return outer;
    }

    // Group and total rows stand out from the lines under them.
    private static void BoldRows(DataGrid grid)
    {
        // The style is based on the theme's row style, so the theme's look is kept; the trigger
        // reads the row view's Bold.
        var style = new Style(typeof(DataGridRow), Theme.StyleFor(typeof(DataGridRow)));
        var bold = new DataTrigger { Binding = new Binding("Bold"), Value = true };
        bold.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(bold);
        grid.RowStyle = style;
    }

    /// <summary>
    /// Takes the checked radio of the scope group; one of them is expected to be checked.
    /// </summary>
    private TakeoffScopeChoice Scope => _scope.First(s => s.Value.IsChecked == true).Key;

    // The controls as the settings they stand for.
    private void ReadControls()
    {
        _settings.Scope = Scope;
        // A box with nothing selected counts as None.
        _settings.Groups = _groups.Select(g => g.SelectedValue is TakeoffGroup v ? v : TakeoffGroup.None).ToList();
        _settings.CountKinds = _kinds.Where(k => k.Value.IsChecked == true).Select(k => k.Key).ToList();
        _settings.CountBy = _countBy.First(c => c.Value.IsChecked == true).Key;
        _settings.CountBySize = _bySize.IsChecked == true;
    }

    private void SaveSettings()
    {
        ReadControls();
        // A failed write is only logged, so the window still closes.
        try { _settingsFile.WriteSection(SettingsSection, _settings.ToJson()); }
        catch (Exception ex) { Log.Error("Takeoff settings not saved", ex); }
    }

    private void StartRun()
    {
        if (_chrome.Running) return;
        var gate = License.Current.Check(LicenseCheckPoint.Run, TakeoffReport.ToolName);
        if (!gate.Allowed)
        {
            TellUnlicensed(gate.Message);
            return;
        }
        // Controls are read first, so the request uses the scope on screen. Sheets are read only
        // when counting by sheet, the one case that needs them.
        ReadControls();
        _chrome.SetBusy(true, "Reading the model...");
        UpdateButtons();
        _host.Run(new TakeoffRequest { Scope = _settings.Scope, ReadSheets = _settings.CountBy == CountBy.Sheet, Progress = _chrome.OnProgress }, outcome =>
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
                SetStatus(outcome.Error ?? "The takeoff did not finish.", Theme.Bad);
                TellFailed("Takeoff did not finish", outcome.Error, "The takeoff did not finish.");
                return;
            }
            _outcome = outcome;
            _chrome.Stale.Visibility = Visibility.Collapsed;
            // The editor is refreshed with the new input before Recompute.
            _editor.Refresh(outcome.Result);
            Recompute();
            // Saves the controls that gave this run.
            SaveSettings();
            SetStatus($"{outcome.Result.Items.Count.ToString("#,0", CultureInfo.CurrentCulture)} elements read in {outcome.Seconds.ToString("0.0", CultureInfo.CurrentCulture)} s."
                + (_rules.Confirmed ? " Weights are estimates: check them against your project specification." : " Weights are off until the weight rules are reviewed."));
            Log.Info("Takeoff: " + _chrome.Summary.Text);
        });
    }

    private void Recompute()
    {
        var input = _outcome?.Result;
        // Nothing is shown before a run. Calls made before the constructor has set _run return at
        // once.
        if (input is null || _run is null) return;
        ReadControls();
        // Confirmed is read once, so the table, counts and elements all agree.
        var weightsOn = _rules.Confirmed;
        _chrome.Summary.Text = TakeoffEngine.Summary(input, _rules, _settings.CountKinds);
        _table.ItemsSource = TakeoffEngine.Table(input, _settings.Groups, _rules).Select(r => new TakeoffRowView(r, weightsOn)).ToList();

        var counts = TakeoffEngine.Counts(input, _settings.CountKinds, _settings.CountBy, _settings.CountBySize);
        // The count columns are rebuilt every time, since their number follows the levels, sheets
        // or scope the counts are split by. Column i binds to Counts[i] of each row.
        _counts.Columns.Clear();
        ReportChrome.Column(_counts, "Component", "Label", 220);
        for (var i = 0; i < counts.Columns.Count; i++) ReportChrome.Column(_counts, counts.Columns[i], $"Counts[{i}]", 50);
        ReportChrome.Column(_counts, "Total", "Total", 60);
        ReportChrome.Column(_counts, "Known weight", "Weight", 100);
        _counts.ItemsSource = counts.Rows.Select(r => new CountRowView(r, weightsOn)).ToList();
        // Counting by sheet needs a run that read the sheets; until then the user is told to run
        // again.
        if (_settings.CountBy == CountBy.Sheet && !input.SheetsRead)
            SetStatus("Click Run to read the sheets the counts are split by.", Theme.Warning);
        // The element list is made again so it follows the table rows now shown.
        ShowPieces();
    }

    private void ShowPieces()
    {
        var weightsOn = _rules.Confirmed;
        // Collects the elements of all picked lines, listing an element that sits in two picked
        // lines once, and measures each with the current rules.
        _pieces.ItemsSource = _table.SelectedItems.OfType<TakeoffRowView>().SelectMany(r => r.Source.Items).Distinct()
            .Select(i => new TakeoffElementView(i, TakeoffEngine.Measure(i, _rules), weightsOn)).ToList();
    }

    /// <summary>
    /// On the first tab the element list wins when something is picked in it. The rules tab has no
    /// grid, so the row buttons go off there.
    /// </summary>
    private DataGrid? ShownGrid => _tabs.SelectedIndex switch { 0 => _pieces.SelectedItems.Count > 0 ? _pieces : _table, 1 => _counts, _ => null };

    // The elements behind what is picked on the tab in view.
    private List<long> PickedIds()
    {
        var grid = ShownGrid;
        if (grid is null) return new List<long>();
        // Each kind of row gives its elements: one for an element row, all of its items for a
        // table or count row.
        var items = grid.SelectedItems.Cast<object>().SelectMany(o => o switch
        {
            TakeoffElementView e => new[] { e.Item },
            TakeoffRowView r => r.Source.Items,
            CountRowView c => c.Source.Items,
            _ => Enumerable.Empty<TakeoffItem>()
        });
        // An element under several picked rows gives one id.
        return items.Select(i => i.Id).Distinct().ToList();
    }

    private void UpdateButtons()
    {
        // Calls made before the constructor has set _run are skipped.
        if (_run is null) return;
        _run.IsEnabled = !_chrome.Running;
        var picked = !_chrome.Running && ShownGrid is { SelectedItems.Count: > 0 };
        _rowButtons[0].IsEnabled = _rowButtons[1].IsEnabled = picked;
        // Copy table needs rows on the shown grid, not a pick.
        _rowButtons[2].IsEnabled = !_chrome.Running && ShownGrid is { Items.Count: > 0 };
        // Export needs only a successful run.
        _export.IsEnabled = !_chrome.Running && _outcome is not null;
    }

    private void ZoomToSelected()
    {
        var ids = PickedIds();
        if (ids.Count == 0) return;
        // Only the first element is zoomed to; a null message means it worked.
        _host.ZoomTo(ids[0], message => SetStatus(message ?? "Zoomed to the element.", message is null ? null : Theme.Warning));
    }

    private void SelectRows()
    {
        var ids = PickedIds();
        if (ids.Count == 0) return;
        _host.Select(ids, message => SetStatus(message ?? $"Selected {ids.Count} {(ids.Count == 1 ? "element" : "elements")} in Revit.", message is null ? null : Theme.Warning));
    }

    private void CopyTable()
    {
        var grid = ShownGrid;
        if (grid is null) return;
        var picked = grid.SelectedItems.Cast<object>().ToList();
        // Every row is selected for the copy so the whole table goes; the user's own selection is
        // put back afterwards.
        grid.SelectAll();
        var copied = ReportChrome.Copy(grid);
        grid.UnselectAll();
        foreach (var item in picked) grid.SelectedItems.Add(item);
        SetStatus(copied ? "Copied the table. Paste it into Excel." : "Windows would not let the table be copied; try again.");
    }

    private void Export(bool csv)
    {
        var input = _outcome?.Result;
        if (input is null) return;
        // Controls are read so the file matches what is on screen.
        ReadControls();
        var context = _outcome!.Context;
        var dialog = new SaveFileDialog
        {
            Title = csv ? "Export to CSV" : "Export to Excel",
            Filter = csv ? "CSV (*.csv)|*.csv" : "Excel workbook (*.xlsx)|*.xlsx",
            FileName = ReportFiles.DefaultName(TakeoffReport.ToolName, context.ModelName, context.When, csv ? ".csv" : ".xlsx"),
            OverwritePrompt = true, AddExtension = true
        };
        // The last export folder is used only if it still exists.
        if (_settings.LastExportFolder.Length > 0 && Directory.Exists(_settings.LastExportFolder))
            dialog.InitialDirectory = _settings.LastExportFolder;
        if (dialog.ShowDialog(this) != true) return;
        // The report is built from the stored input, not from a fresh read.
        var report = TakeoffReport.Build(input, _settings.Groups, _settings.CountKinds, _settings.CountBy, _settings.CountBySize, _rules, context);
        try
        {
            if (csv) CsvReportWriter.Write(report, dialog.FileName);
            else XlsxReportWriter.Write(report, dialog.FileName);
            // The folder is remembered only after a successful write.
            _settings.LastExportFolder = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
            SaveSettings();
            SetExported(dialog.FileName);
            Log.Info($"Takeoff exported: {dialog.FileName}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus("The export was not written: " + error.Message, Theme.Bad);
            TellExportFailed(error);
        }
    }

    // ---- the weight rules editor's buttons ----

    private void UseRules()
    {
        // Nothing changes unless the user agrees.
        if (!ConfirmApply("Use these weight rules?",
                "Weights are worked out from these tables and allowances. Check them against your project specification first: the weights are estimates, not a bid.",
                "Use these values"))
            return;
        _rules.Confirmed = true;
        // The note records the Windows user name and today's date.
        _rules.ConfirmedNote = $"reviewed by {Environment.UserName} on {LicenseData.FriendlyDate(DateTime.Today)}";
        // Office rules are turned on for this window only; IT marks the office file reviewed.
        if (!_office) SaveRules();
        // keepTypes is passed as true here and by no other refresh in this window.
        _editor.Refresh(_outcome?.Result, keepTypes: true);
        Recompute();
    }

    private void SaveRules()
    {
        try
        {
            // Writes the rules as they stand, confirmed or not; ResetRules saves the unconfirmed
            // starter values this way.
            _settingsFile.WriteSection(RulesSection, _rules.ToJson());
            SetStatus("Weight rules saved on this computer.", Theme.Good);
        }
        catch (Exception ex)
        {
            Log.Error("Weight rules not saved", ex);
            SetStatus("The weight rules were not saved: " + ex.Message, Theme.Bad);
        }
    }

    private void ResetRules()
    {
        if (!Confirm("Go back to the starter values?", "Your changes to the weight rules are replaced by the starter values, and weights are off until they are reviewed again.", "Reset", "Go back", destructive: true))
            return;
        // The starter rules are saved at once. With office rules in use they are still written to
        // this computer, but the next window opens with the office file again, because it is read
        // first.
        _rules = WeightRules.Starter();
        SaveRules();
        _editor.Refresh(_outcome?.Result);
        Recompute();
    }

    // A copy in the office file's own form: IT can place it for every seat.
    private void CopyRules()
    {
        // The suggested name is the office file's own name, so the copy can be placed as it is.
        var dialog = new SaveFileDialog { Title = "Save a copy of the weight rules", Filter = "Weight rules (*.json)|*.json", FileName = Path.GetFileName(WeightRules.OfficeFile), OverwritePrompt = true, AddExtension = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The copy is written under the same rules section that the constructor reads from the
            // office file.
            new SettingsFile(dialog.FileName).WriteSection(RulesSection, _rules.ToJson());
            SetExported(dialog.FileName, $"Saved the weight rules to {dialog.FileName}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            SetStatus("The weight rules were not saved: " + ex.Message, Theme.Bad);
        }
    }
}
