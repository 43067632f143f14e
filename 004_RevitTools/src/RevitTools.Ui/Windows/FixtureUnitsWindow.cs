/*
 * Reads plumbing fixtures from the host model in a picked scope, totals them by level or by
 * sanitary or cold water system, and shows the totals, notes and per-kind counts, with two small
 * classes that let editable grids bind to fixture value rows and demand curve rows. The
 * constructor loads the fixture values from the "fixtureUnits" settings section and builds the
 * settings panel and the result panel. Run checks the licence, insists on approved values, then
 * asks the host to read the model. The callback keeps the raw reading and calls Recompute, which
 * feeds it through FixtureEngine with the current values and grouping. Later changes to the
 * grouping or to the values rerun only Recompute on that kept reading and do not read the model
 * again. The row views write each edit straight into their wrapped row, call a change callback,
 * and rely on Refresh to announce the validation properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Fixtures;
using RevitTools.Core.Json;
using RevitTools.Core.Licensing;
using RevitTools.Ui.Hosting;

namespace RevitTools.Ui.Windows;

// Fixture Unit Totals: counts the fixtures in the picked scope and their drainage fixture units and water supply fixture units at the fixtures, then reads the gallons per minute off the project's demand curve. A quick read of the totals, never a substitute for a designer's calculation.
public sealed class FixtureUnitsWindow : ToolWindow
{
    /// <summary>
    /// The model source. It does the reading, zooming and selecting, raises ModelChanged, and is
    /// detached when the window closes.
    /// </summary>
    private readonly IFixtureHost _host;
    private readonly ReportChrome _chrome;
    private readonly SettingsFile _settingsFile;

    private readonly RadioButton _scopeSelection;
    private readonly RadioButton _scopeView;
    private readonly RadioButton _scopeModel;

    private readonly RadioButton _byLevel;
    private readonly RadioButton _bySanitary;
    private readonly RadioButton _byCold;

    private readonly TextBlock _valuesStatus;
    /// <summary>
    /// Keyed by "count", "dfu", "wsfu" and "gpm". BuildMain fills it and Tile looks entries up with
    /// the same keys, so a key that BuildMain never added would throw.
    /// </summary>
    private readonly Dictionary<string, (TextBlock Figure, TextBlock Label)> _tiles = new();
    private readonly StackPanel _notes = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly DataGrid _grid = ReportChrome.Grid();
    private readonly DataGrid _kinds = ReportChrome.Grid();
    private readonly Button _run;
    private readonly Button _zoom;
    private readonly Button _select;
    private readonly Button _copy;

    /// <summary>
    /// Readonly, so FixtureValuesDialog works on this same object. After a confirmed edit, ToJson
    /// saves whatever state the dialog left in it.
    /// </summary>
    private readonly FixtureValues _values;
    /// <summary>
    /// Raw reading from the last successful run, null until then. Its null check decides whether
    /// grouping changes, value edits and ModelChanged have any data to act on.
    /// </summary>
    private FixtureInput? _input;
    /// <summary>
    /// Latest engine output, replaced on every Recompute. Copying and the run status line read it.
    /// </summary>
    private FixtureResult? _result;

    public FixtureUnitsWindow(nint owner, IFixtureHost host, SettingsFile? settings = null)
        : base(owner, "Fixture Unit Totals",
            "Drainage and water supply fixture units, and the gallons per minute from your demand curve. A quick check, not a design calculation. Reads the model only; never changes it.",
            IconKind.FixtureUnits, 330, "fixture-units")
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        WatchModel(_host, _host.ModelName);

        _settingsFile = settings ?? SettingsFile.Default;
        // The same "fixtureUnits" section is written back in EditValues, so confirmed edits come
        // back on the next open unless the save failed.
        _values = FixtureValues.FromJson(_settingsFile.ReadSection("fixtureUnits"));
        _chrome = new ReportChrome(Dispatcher, StartRun);

        _scopeSelection = ReportChrome.Radio("Current selection", "fu-scope");
        _scopeView = ReportChrome.Radio("Visible in this view", "fu-scope");
        _scopeModel = ReportChrome.Radio("Whole model", "fu-scope");
        // Whole model is also what Scope falls back to when neither of the other two options is
        // checked.
        _scopeModel.IsChecked = true;

        _byLevel = ReportChrome.Radio("Level", "fu-group");
        _bySanitary = ReportChrome.Radio("Sanitary system", "fu-group");
        _byCold = ReportChrome.Radio("Cold water system", "fu-group");
        // Level matches the fallback in GroupBy.
        _byLevel.IsChecked = true;

        var settingsBody = new StackPanel();
        settingsBody.Children.Add(Theme.Section("What to read"));
        foreach (var radio in new[] { _scopeSelection, _scopeView, _scopeModel })
        {
            settingsBody.Children.Add(radio);
        }

        settingsBody.Children.Add(Theme.Section("Total by"));
        foreach (var radio in new[] { _byLevel, _bySanitary, _byCold })
        {
            settingsBody.Children.Add(radio);
        }

        settingsBody.Children.Add(Theme.Section("Fixture values and curve"));
        _valuesStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        settingsBody.Children.Add(_valuesStatus);
        var editValues = Theme.Button("Fixture values...", false);
        editValues.HorizontalAlignment = HorizontalAlignment.Left;
        editValues.ToolTip = "Enter, paste or import the fixture units and the demand curve from your copy of the plumbing code, and approve them.";
        editValues.Click += (_, _) => EditValues();
        settingsBody.Children.Add(editValues);
        settingsBody.Children.Add(Theme.Hint("Setwise includes no values of its own. The values are checked and approved by you before they are used."));

        var how = new Expander { Header = "How it is worked out", Margin = new Thickness(0, 12, 0, 0) };
        settingsBody.Children.Add(how);
        how.Content = Theme.Hint("Each fixture picks its values from words in its family and type name. Gallons per minute are read from your demand curve at the total water supply fixture units of each line: the flush valve column when any fixture in the line is a flush valve fixture, otherwise the flush tank column. A fixture with no matching value is left out and listed.");

        SetSettings(settingsBody);

        // The three buttons come back through out parameters because readonly fields can only be
        // assigned in the constructor.
        SetMain(BuildMain(out _zoom, out _select, out _copy));
        // _run is assigned only here, after BuildMain. UpdateButtons returns early while it is
        // still null.
        _run = AddButton("Run", (_, _) => StartRun(), isDefault: true);
        AddButton("Close", (_, _) => Close(), isCancel: true);

        foreach (var radio in new[] { _byLevel, _bySanitary, _byCold })
        {
            radio.Checked += (_, _) =>
            {
                // Before the first run there is nothing to regroup. The new grouping is then only
                // read by the next Run.
                if (_input is not null)
                {
                    Recompute();
                }
            };
        }

        ShowValuesStatus();
        UpdateButtons();
        SetStatus("Pick what to count, then click Run.");

        // A model change does not clear the shown totals. It only marks them stale, and passes
        // whether there is any data to mark.
        _host.ModelChanged += (_, _) => _chrome.MarkStale(_input is not null);
        Closing += (_, e) =>
        {
            // Closing during a read cancels the close and asks the read to stop, so the window
            // stays open until it is closed again.
            if (_chrome.Running)
            {
                e.Cancel = true;
                _chrome.RequestCancel();
            }
        };
        Closed += (_, _) => _host.Detach();
    }

    private UIElement BuildMain(out Button zoom, out Button select, out Button copy)
    {
        var outer = new DockPanel();

        var caution = new Border
        {
            Background = Theme.Surface,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new TextBlock
            {
                Text = "Quick check only. Plumbing sizing must still be run for design. Check every number, and the fixture values and demand curve behind it, before you rely on it.",
                Foreground = Theme.Warning,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
            },
        };
        DockPanel.SetDock(caution, Dock.Top);
        outer.Children.Add(caution);

        DockPanel.SetDock(_chrome.Summary, Dock.Top);
        outer.Children.Add(_chrome.Summary);
        DockPanel.SetDock(_chrome.Stale, Dock.Top);
        outer.Children.Add(_chrome.Stale);

        // Four columns, one for each entry in cells below.
        var totals = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(0, 4, 0, 0) };
        (string Name, string Title, string Sub)[] cells =
        {
            ("count", "Fixtures", "counted"),
            ("dfu", "DFU", "drainage fixture units"),
            ("wsfu", "WSFU", "water supply fixture units"),
            ("gpm", "GPM", "from your curve"),
        };
        foreach (var (name, title, sub) in cells)
        {
            var figure = new TextBlock { Text = "-", FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text };
            var label = new TextBlock { Text = sub, Foreground = Theme.Muted };
            _tiles[name] = (figure, label);
            var tile = new StackPanel();
            tile.Children.Add(new TextBlock { Text = title, Foreground = Theme.Muted });
            tile.Children.Add(figure);
            tile.Children.Add(label);
            totals.Children.Add(new Border
            {
                Background = Theme.Surface,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 8, 0),
                Child = tile,
            });
        }

        // Top-docked children stack in the order they are added: caution, summary, stale notice,
        // tiles, curve note, then notes.
        DockPanel.SetDock(totals, Dock.Top);
        outer.Children.Add(totals);

        // These numbers are read off a curve. They do not add up because of that, and that is not an error.
        var curveNote = new TextBlock
        {
            Text = "GPM is read from your curve for each group's WSFU, so the group GPMs do not add up to the total.",
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };
        DockPanel.SetDock(curveNote, Dock.Top);
        outer.Children.Add(curveNote);

        DockPanel.SetDock(_notes, Dock.Top);
        outer.Children.Add(_notes);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var buttons = new List<Button>();
        zoom = ReportChrome.RowButton(actions, buttons, "Zoom to", "Open a view that shows the first fixture of the picked line, zoom to it and select it. View settings are never changed.", ZoomToSelected);
        select = ReportChrome.RowButton(actions, buttons, "Select in model", "Select every fixture of the picked lines in Revit.", SelectRows);

        var copyButton = Theme.SmallButton("Copy table");
        // The copy button gets a left gap of 4 only when the row buttons are already in the row
        // ahead of it.
        copyButton.Margin = new Thickness(actions.Children.Count == 0 ? 0 : 4, 0, 0, 0);
        copyButton.ToolTip = "Copy the lines, with the total, to the clipboard as tab-separated text. Paste it into Excel.";
        copyButton.Click += (_, _) => CopyTable();
        actions.Children.Add(copyButton);
        copy = copyButton;

        // Bottom-docked children stack upward in add order, so the action row sits at the very
        // bottom with the counted expander above it.
        DockPanel.SetDock(actions, Dock.Bottom);
        outer.Children.Add(actions);

        var counted = new Expander { Header = "What was counted", Margin = new Thickness(0, 8, 0, 0), Content = _kinds };
        // Caps the kinds grid height so a long list cannot push the main grid out of view.
        _kinds.MaxHeight = 190;
        ReportChrome.Column(_kinds, "Fixture", "Fixture", 240);
        ReportChrome.Column(_kinds, "Count", "Count", 60);
        ReportChrome.Column(_kinds, "DFU each", "DfuEach", 80);
        ReportChrome.Column(_kinds, "WSFU each", "WsfuEach", 80);
        ReportChrome.Column(_kinds, "Note", "Note", 280);
        DockPanel.SetDock(counted, Dock.Bottom);
        outer.Children.Add(counted);

        ReportChrome.Column(_grid, "Group", "Group", 190);
        ReportChrome.Column(_grid, "Count", "Count", 60);
        ReportChrome.Column(_grid, "DFU", "Dfu", 70);
        ReportChrome.Column(_grid, "WSFU", "Wsfu", 70);
        ReportChrome.Column(_grid, "GPM", "Gpm", 70);
        ReportChrome.Column(_grid, "Curve", "Curve", 100);
        ReportChrome.Column(_grid, "Note", "Note", 200);
        _grid.Margin = new Thickness(0, 8, 0, 0);
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        ReportChrome.ZoomShortcuts(_grid, ZoomToSelected, doubleClick: true);
        // Added last and left undocked, so with the DockPanel's default last-child fill the totals
        // grid takes the remaining space.
        outer.Children.Add(_grid);

        return outer;
    }

    /// <summary>
    /// Selection wins over the view, which wins over the whole model. With nothing checked the
    /// result is WholeModel.
    /// </summary>
    private FixtureScope Scope =>
        _scopeSelection.IsChecked == true
            ? FixtureScope.Selection
            : _scopeView.IsChecked == true ? FixtureScope.ActiveView : FixtureScope.WholeModel;

    /// <summary>
    /// Sanitary system is checked first, then cold water, and anything else gives Level.
    /// </summary>
    private FixtureGroup GroupBy =>
        _bySanitary.IsChecked == true
            ? FixtureGroup.SanitarySystem
            : _byCold.IsChecked == true ? FixtureGroup.ColdSystem : FixtureGroup.Level;

    private void ShowValuesStatus()
    {
        // Approved: a green count line. With 1 fixture row and 12 curve points it reads "1 fixture
        // and 12 curve points, approved by …".
        if (_values.IsApproved)
        {
            _valuesStatus.Text = $"{_values.Fixtures.Rows.Count} " + (_values.Fixtures.Rows.Count == 1 ? "fixture" : "fixtures") +
                $" and {_values.Curve.Rows.Count} curve points, approved by {_values.ApprovedBy} on {_values.ApprovedOnText}.";
            _valuesStatus.Foreground = Theme.Good;
        }
        else
        {
            // An empty fixture list and unapproved values get different prompts, both in the
            // warning colour.
            _valuesStatus.Text = _values.Fixtures.Rows.Count == 0
                ? "No values yet. Add and approve them before you run."
                : "Not approved yet. Approve them before you run.";
            _valuesStatus.Foreground = Theme.Warning;
        }
    }

    // Returns true when the dialog was confirmed.
    private bool EditValues()
    {
        // The dialog is modal, so everything below runs only after it closes.
        var confirmed = new FixtureValuesDialog(this, _values).ShowDialog() == true;
        if (confirmed)
        {
            try
            {
                _settingsFile.WriteSection("fixtureUnits", _values.ToJson());
            }
            catch (Exception ex)
            {
                Log.Error("Fixture values not saved", ex);
                Warn("The values were not saved", "They will be used now but are not kept for next time. (" + ex.Message + ")");
            }

            // Reapplies the edited values to the kept reading so the shown totals match them at
            // once.
            if (_input is not null)
            {
                Recompute();
            }
        }

        // Runs on cancel too, so the status line always reflects the current state of _values.
        ShowValuesStatus();
        return confirmed;
    }

    private void StartRun()
    {
        // Ignores a second start while a read is still running.
        if (_chrome.Running)
        {
            return;
        }

        var gate = License.Current.Check(LicenseCheckPoint.ToolStart, "Fixture Unit Totals");
        if (!gate.Allowed)
        {
            TellUnlicensed(gate.Message);
            return;
        }

        if (!_values.IsApproved)
        {
            // Short-circuits. A cancelled dialog stops at once, and a confirmed dialog that still
            // leaves the values unapproved stops too.
            if (!EditValues() || !_values.IsApproved)
            {
                return;
            }
        }

        // Set before the read starts, so UpdateButtons disables Run and the row actions for the
        // whole read.
        _chrome.SetBusy(true, "Reading the model...");
        UpdateButtons();

        _host.Read(
            new FixtureRequest { Scope = Scope, Progress = _chrome.OnProgress },
            outcome =>
            {
                // Busy is cleared first so the buttons come back for every outcome, including
                // cancel and failure.
                _chrome.SetBusy(false, string.Empty);
                UpdateButtons();

                if (outcome.Cancelled)
                {
                    SetStatus("Cancelled. The model was not changed.", Theme.Warning);
                    return;
                }

                // An error or a missing result both count as failure. The status falls back to a
                // fixed text when no error message was given.
                if (outcome.Error is not null || outcome.Result is null)
                {
                    SetStatus(outcome.Error ?? "The count did not finish.", Theme.Bad);
                    TellFailed("Count did not finish", outcome.Error, "The count did not finish.");
                    return;
                }

                // The stale notice is hidden because the totals now match a fresh read.
                _input = outcome.Result;
                _chrome.Stale.Visibility = Visibility.Collapsed;
                Recompute();
                // _result is set, because Recompute has just run with a non-null _input. "#,0"
                // adds group separators in the current culture, so 1234 shows as "1,234" in
                // English.
                SetStatus($"{_result!.Counted.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture)} fixtures counted in {outcome.Seconds.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} s. Check the numbers, and the values behind them, before you rely on them.");
                Log.Info("Fixture Unit Totals: " + FixtureEngine.Summary(_result));
            });
    }

    /// <summary>
    /// Works only from the kept reading and the current values and grouping, so it can be called as
    /// often as needed without touching the model.
    /// </summary>
    private void Recompute()
    {
        if (_input is null)
        {
            return;
        }

        var result = FixtureEngine.Run(_input, _values, GroupBy);
        _result = result;

        _chrome.Summary.Text = FixtureEngine.Summary(result);

        // With 3 fixtures left out, the sub-label reads "counted, 3 left out". With none left out
        // it reads just "counted".
        Tile("count", result.Counted.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture), result.LeftOut > 0 ? $"counted, {result.LeftOut} left out" : "counted");
        Tile("dfu", FixtureEngine.Units(result.Dfu), "drainage fixture units");
        Tile("wsfu", FixtureEngine.Units(result.Wsfu), "water supply fixture units");
        // A null Gpm means the total WSFU lies past the end of the curve. Otherwise the label
        // names the curve column that was used.
        Tile("gpm", FixtureEngine.GpmText(result.Gpm), result.Gpm.HasValue ? "from your curve, " + (result.UsedValve ? "flush valve" : "flush tank") : "past the end of your curve");

        // Notes are rebuilt from scratch so warnings from an earlier result do not linger.
        _notes.Children.Clear();
        foreach (var note in FixtureEngine.Notes(result))
        {
            _notes.Children.Add(new TextBlock { Text = note, Foreground = Theme.Warning, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0) });
        }

        // Fresh view lists each time. The grids never hold engine rows directly.
        _grid.ItemsSource = result.Rows.Select(x => new FixtureTotalView(x)).ToList();
        _kinds.ItemsSource = result.Kinds.Select(x => new FixtureKindView(x)).ToList();
        UpdateButtons();
    }

    private void Tile(string key, string value, string sub)
    {
        _tiles[key].Figure.Text = value;
        _tiles[key].Label.Text = sub;
    }

    private void UpdateButtons()
    {
        // Both fields are still null while the constructor runs before Run is added, so early
        // calls do nothing.
        if (_run is null || _copy is null)
        {
            return;
        }

        _run.IsEnabled = !_chrome.Running;
        // Zoom and select need at least one picked line and no read in progress.
        var picked = _grid.SelectedItems.Count > 0 && !_chrome.Running;
        _zoom.IsEnabled = picked;
        _select.IsEnabled = picked;
        _copy.IsEnabled = FixtureEngine.CanCopy(_result) && !_chrome.Running;
    }

    private IEnumerable<FixtureTotalView> Picked() => _grid.SelectedItems.OfType<FixtureTotalView>();

    private void ZoomToSelected()
    {
        // Only the first picked line is used, and only its first fixture id.
        var row = Picked().FirstOrDefault();
        if (row is null || row.Source.Ids.Count == 0)
        {
            return;
        }

        // A null message from the host means success and shows the default text in the normal
        // colour. Any message is shown as a warning instead.
        _host.ZoomTo(row.Source.Ids[0], message => SetStatus(message ?? $"Zoomed to a fixture of {row.Group}.", message is null ? null : Theme.Warning));
    }

    private void SelectRows()
    {
        // Distinct removes ids shared between lines. Lines holding {1, 2} and {2, 3} select 3
        // fixtures.
        var ids = Picked().SelectMany(r => r.Source.Ids).Distinct().ToList();
        if (ids.Count == 0)
        {
            return;
        }

        _host.Select(ids, message => SetStatus(message ?? $"Selected {ids.Count} " + (ids.Count == 1 ? "fixture" : "fixtures") + " in Revit.", message is null ? null : Theme.Warning));
    }

    private void CopyTable()
    {
        if (_result is null)
        {
            return;
        }

        // CopyText reports whether the clipboard accepted the text, and the status line says which
        // happened.
        SetStatus(CopyText(FixtureEngine.TableText(_result))
            ? "Copied the table. Paste it into Excel."
            : "Windows would not let the table be copied; try again.");
    }
}

// What the editable grid of fixture values binds to.
internal sealed class FixtureRowView : INotifyPropertyChanged
{
    /// <summary>
    /// Called after every edit, so the owner can revalidate and then call Refresh.
    /// </summary>
    private readonly Action _changed;

    public FixtureRowView(FixtureRow row, Action changed)
    {
        Row = row;
        _changed = changed;
    }

    public FixtureRow Row { get; }

    public string Name
    {
        get => Row.Name;
        set
        {
            // Null from the grid is stored as an empty string, and this setter does not raise
            // PropertyChanged itself.
            Row.Name = value ?? string.Empty;
            _changed();
        }
    }

    public string DfuText
    {
        get => Row.DfuText;
        set
        {
            Row.DfuText = value ?? string.Empty;
            _changed();
        }
    }

    public string WsfuText
    {
        get => Row.WsfuText;
        set
        {
            Row.WsfuText = value ?? string.Empty;
            _changed();
        }
    }

    public string ValveText
    {
        get => Row.ValveText;
        set
        {
            Row.ValveText = value ?? string.Empty;
            _changed();
        }
    }

    public string Match
    {
        get => Row.Match;
        set
        {
            Row.Match = value ?? string.Empty;
            _changed();
        }
    }

    /// <summary>
    /// Each flag is true when the row has a problem recorded under that column, for the grid to
    /// highlight the matching cell.
    /// </summary>
    public bool NameBad => Row.Problems.ContainsKey(FixtureColumn.Name);
    public bool DfuBad => Row.Problems.ContainsKey(FixtureColumn.Dfu);
    public bool WsfuBad => Row.Problems.ContainsKey(FixtureColumn.Wsfu);
    public bool ValveBad => Row.Problems.ContainsKey(FixtureColumn.Valve);

    /// <summary>
    /// Problems win and are joined with "; ". With no problems, only the first warning is shown,
    /// prefixed "Check: ". With neither, it shows "OK".
    /// </summary>
    public string Check => Row.Problems.Count > 0
        ? string.Join("; ", Row.Problems.Values)
        : Row.Warnings.Count > 0 ? "Check: " + Row.Warnings[0] : "OK";

    /// <summary>
    /// The flags and Check are derived from Problems and Warnings, which the setters never
    /// announce. This raises change events for them by name, so the strings must match the property
    /// names exactly.
    /// </summary>
    public void Refresh()
    {
        foreach (var name in new[] { "NameBad", "DfuBad", "WsfuBad", "ValveBad", "Check" })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

// What the editable grid of the demand curve binds to.
internal sealed class CurveRowView : INotifyPropertyChanged
{
    /// <summary>
    /// Called after every edit, like in FixtureRowView.
    /// </summary>
    private readonly Action _changed;

    public CurveRowView(CurveRow row, Action changed)
    {
        Row = row;
        _changed = changed;
    }

    public CurveRow Row { get; }

    public string WsfuText
    {
        get => Row.WsfuText;
        set
        {
            // Null becomes an empty string, and no PropertyChanged is raised for the edited value
            // itself.
            Row.WsfuText = value ?? string.Empty;
            _changed();
        }
    }

    public string TankText
    {
        get => Row.TankText;
        set
        {
            Row.TankText = value ?? string.Empty;
            _changed();
        }
    }

    public string ValveText
    {
        get => Row.ValveText;
        set
        {
            Row.ValveText = value ?? string.Empty;
            _changed();
        }
    }

    /// <summary>
    /// One flag for the whole row, unlike the per-column flags on fixture rows.
    /// </summary>
    public bool Bad => !Row.IsOk;

    /// <summary>
    /// All problems are joined with "; ". Curve rows have no warnings, so anything else shows "OK".
    /// </summary>
    public string Check => Row.Problems.Count > 0 ? string.Join("; ", Row.Problems) : "OK";

    /// <summary>
    /// Announces the two derived properties after revalidation. The names must match Bad and Check
    /// exactly.
    /// </summary>
    public void Refresh()
    {
        foreach (var name in new[] { "Bad", "Check" })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
