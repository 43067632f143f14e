/*
 * Drives a report window that lists unconnected duct, pipe, cable tray and conduit ends, and
 * terminals or fixtures on no system, then lets the user zoom to, select, accept or export them.
 * The constructor reads the saved "openEnds" settings section, builds the option and result
 * panels, and copies those settings into the controls. Run copies the controls back into the
 * settings, validates and saves them, keeps a JSON copy of the options it ran with, and hands a
 * request to the host. The host's callback stores the outcome, applies the accepted marks from the
 * per-model profile file, and rebuilds the filtered grid. Accepting or un-accepting reloads that
 * file, changes it, saves it and rebuilds the grid, while export builds its report from the stored
 * outcome and the copied options.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using RevitTools.Core.Licensing;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Json;
using RevitTools.Core.OpenEnds;
using RevitTools.Core.Popups;
using RevitTools.Core.Reports;
using RevitTools.Core.Xlsx;
using RevitTools.Ui.Hosting;

namespace RevitTools.Ui.Windows;

/// <summary>
/// Open Ends: every duct and pipe end that connects to nothing and every terminal or plumbing
/// fixture on no system, model-wide or for the current view, with report-only zoom and select
/// and the accepted-pattern memory (kept in the profile, never in the model). Same modeless
/// frame as every other report window; the check and the selection commands run on the Revit
/// thread through the host.
/// </summary>
public sealed class OpenEndsWindow : ToolWindow
{
    /// <summary>
    /// Key of the settings section read in the constructor and written by TrySaveSettings.
    /// </summary>
    private const string SettingsSection = "openEnds";
    /// <summary>
    /// These three labels are both the items of the Show combo and the values Filter compares
    /// against, so the two must stay identical.
    /// </summary>
    private const string ShowOpen = "Open ends";
    private const string ShowAccepted = "Accepted";
    private const string ShowAll = "Open and accepted";

    private readonly IOpenEndsHost _host;
    private readonly SettingsFile _settingsFile;
    private readonly OpenEndsSettings _settings;
    private readonly ReportChrome _chrome;
    /// <summary>
    /// Built from the model id, so each model gets its own accepted-ends file.
    /// </summary>
    private readonly string _acceptedPath;

    // Normal-width rows resize; only this column has a deliberate ceiling.
    internal const double SystemColumnMaxWidth = 320;

    // Options
    private readonly List<CheckBox> _levelBoxes;
    private readonly List<CheckBox> _worksetBoxes;
    private readonly Border _levelList;
    private readonly Border _worksetList;
    private readonly System.Windows.Controls.CheckBox _duct = ReportChrome.Check("Duct", null);
    private readonly System.Windows.Controls.CheckBox _pipe = ReportChrome.Check("Pipe", null);
    private readonly System.Windows.Controls.CheckBox _trayConduit = ReportChrome.Check(
        "Cable tray and conduit", null);
    private readonly System.Windows.Controls.CheckBox _fabrication = ReportChrome.Check(
        "Fabrication parts", null);
    /// <summary>
    /// Filled by BuildSettingsPanel with one box per element kind, so it must run before
    /// ApplySettingsToControls or ReadControlsIntoSettings iterate it.
    /// </summary>
    private readonly Dictionary<EndElementKind, System.Windows.Controls.CheckBox> _kinds = [];
    private readonly System.Windows.Controls.RadioButton _scopeModel = ReportChrome.Radio(
        "Whole model", "oe-scope");
    private readonly System.Windows.Controls.RadioButton _scopeView = ReportChrome.Radio(
        "Visible in this view", "oe-scope");
    private readonly System.Windows.Controls.RadioButton _scopeLevels = ReportChrome.Radio(
        "Selected levels and worksets", "oe-scope");
    private readonly System.Windows.Controls.CheckBox _nearMiss = ReportChrome.Check(
        "List ends near another open end as \"near miss\"", null);
    /// <summary>
    /// Shows the near-miss tolerance in millimetres or inches; the settings store it in feet.
    /// </summary>
    private readonly TextBox _tolerance = new() { MinWidth = 70, Margin = new Thickness(4, 0, 4, 0) };
    private readonly System.Windows.Controls.CheckBox _demolished = ReportChrome.Check(
        "Include demolished elements", null);
    private readonly System.Windows.Controls.CheckBox _options = ReportChrome.Check(
        "Include secondary design options", null);

    // Results
    private readonly ComboBox _show;
    private readonly TextBox _filterText = new() { MinWidth = 140, Margin = new Thickness(0, 0, 0, 4) };
    private readonly ComboBox _filterReason;
    private readonly ComboBox _filterLevel;
    private readonly ComboBox _filterSystem;
    private readonly ComboBox _filterWorkset;
    private readonly Button _run;
    private readonly Button _exportXlsx;
    private readonly Button _exportCsv;
    private readonly DataGrid _grid = ReportChrome.Grid();
    private readonly TextBlock _detail = Theme.Hint("Pick a row to see its details.");
    private readonly List<Button> _rowButtons = [];

    /// <summary>
    /// Last completed, non-cancelled, error-free outcome. It is null until then, which keeps
    /// export, accepting and the stale marker inactive.
    /// </summary>
    private ReportOutcome<OpenEndsResult>? _outcome;
    /// <summary>
    /// Independent copy of the settings at the moment Run started, made by a JSON round trip.
    /// Export describes these options, so the report matches the results even if the controls were
    /// changed afterwards.
    /// </summary>
    private OpenEndsSettings? _ranWith;
    private List<OpenEndRow> _rows = [];
    /// <summary>
    /// Default view over _rows that carries the Filter predicate. It is null before the first
    /// result, so Refilter does nothing then.
    /// </summary>
    private ICollectionView? _view;

    public OpenEndsWindow(nint owner, IOpenEndsHost host, SettingsFile? settings = null)
        : base(owner, "Open Ends",
        "A model-wide list of duct and pipe ends that connect to nothing, and terminals on no " +
        "system. A report: it never connects, caps, moves or deletes anything.", IconKind.OpenEnds,
        leftWidth: 330, helpAnchor: "open-ends")
    {
        // A null host throws immediately, because every run, zoom, select and close step goes
        // through it.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        WatchModel(_host, _host.Setup.ModelName);
        SearchBox = _filterText;
        _settingsFile = settings ?? SettingsFile.Default;
        _settings = OpenEndsSettings.FromJson(_settingsFile.ReadSection(SettingsSection));
        _acceptedPath = AcceptedEnds.DefaultPath(_host.Setup.ModelId);
        _chrome = new ReportChrome(Dispatcher, () => StartRun());

        // Option pickers (levels and worksets the host read off the model).
        (Border levelList, _levelBoxes) = ReportChrome.CheckList(
            _host.Setup.Levels.Concat(["No level"]), 120);
        (Border worksetList, _worksetBoxes) = ReportChrome.CheckList(_host.Setup.Worksets, 120);
        _levelList = levelList;
        _worksetList = worksetList;
        // Any scope change re-enables or disables the level and workset pickers, which only apply
        // to the levels-and-worksets scope.
        foreach (RadioButton scope in new[] { _scopeModel, _scopeView, _scopeLevels })
        {
            scope.Checked += (_, _) => UpdateScopePanels();
        }

        // Results filters.
        WrapPanel primary = new() { Margin = new Thickness(0) };
        WrapPanel more = new() { Margin = new Thickness(0, 4, 0, 0) };
        // The Show combo is built with an empty label. Like the other filter boxes, it re-runs the
        // filter when its choice changes.
        _show = ReportChrome.FilterBox(primary, string.Empty, Refilter, 130);
        _filterReason = ReportChrome.FilterBox(more, "Reason", Refilter, 90);
        _filterLevel = ReportChrome.FilterBox(more, "Level", Refilter, 110);
        _filterSystem = ReportChrome.FilterBox(more, "System", Refilter, 130);
        _filterWorkset = ReportChrome.FilterBox(more, "Workset", Refilter, 110);
        primary.Children.Add(new TextBlock
        {
            Text = "Find", VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Muted, Margin = new Thickness(0, 0, 4, 0),
        });
        primary.Children.Add(_filterText);
        UIElement filters = new StackPanel
        {
            Children =
            {
                primary,
                new Expander
                {
                    Header = "More filters (reason, level, system, workset)",
                    Content = more,
                },
            },
        };
        // Every keystroke in Find refreshes the view, which re-evaluates Filter for each row.
        _filterText.TextChanged += (_, _) => Refilter();
        // The Show combo may start with no selection; Filter then treats it as "Open ends".
        ReportChrome.Fill(_show, [ShowOpen, ShowAccepted, ShowAll]);

        // The settings panel has to be built here, before ApplySettingsToControls below, because
        // building it creates the element-kind boxes in _kinds.
        SetSettings(BuildSettingsPanel());
        SetMain(BuildMainPanel(filters));

        _run = AddButton("Run", (_, _) => StartRun(), isDefault: true);
        _exportXlsx = AddExport("Export to Excel...", (_, _) => Export(csv: false));
        _exportCsv = AddExport("Export to CSV...", (_, _) => Export(csv: true));
        AddButton("Close", (_, _) => Close(), isCancel: true);
        // Exports stay off until a run produces a result; UpdateButtons turns them on.
        _exportXlsx.IsEnabled = _exportCsv.IsEnabled = false;

        ApplySettingsToControls();
        // A non-empty model-id note from the host replaces the usual starting prompt.
        SetStatus(_host.Setup.ModelIdNote.Length > 0
            ? _host.Setup.ModelIdNote
            : "Pick what to read, then click Run. More options chooses duct, pipe or cable tray, " +
              "and the kinds of element.");

        _host.ModelChanged += OnModelChanged;
        // While a run is in progress the close is refused and a cancel is requested instead. The
        // window stays open, and the user closes it again once the run has stopped.
        Closing += (_, e) =>
        {
            if (_chrome.Running)
            {
                e.Cancel = true;
                _chrome.RequestCancel();
            }
        };
        // Unsubscribes from model changes, saves the current settings and detaches from the host
        // once the window is really gone.
        Closed += (_, _) =>
        {
            _host.ModelChanged -= OnModelChanged;
            TrySaveSettings();
            _host.Detach();
        };
    }

    /// <summary>
    /// Unit label for the tolerance. It is read when the settings panel is built, so it reflects
    /// the model's units at that moment.
    /// </summary>
    private string Unit => _host.Setup.Metric ? "mm" : "in";

    private UIElement BuildSettingsPanel()
    {
        // What to read: the scope choice and the two optional level/workset pickers.
        StackPanel scope = new();
        scope.Children.Add(Theme.Section("What to read"));
        scope.Children.Add(_scopeView);
        scope.Children.Add(_scopeModel);
        scope.Children.Add(_scopeLevels);
        scope.Children.Add(new TextBlock
        {
            Text = "Levels (none ticked: all)",
            Margin = new Thickness(16, 0, 0, 0),
            Foreground = Theme.Muted,
        });
        scope.Children.Add(_levelList);
        scope.Children.Add(new TextBlock
        {
            Text = "Worksets (none ticked: all)",
            Margin = new Thickness(16, 0, 0, 0),
            Foreground = Theme.Muted,
        });
        scope.Children.Add(_worksetList);

        // More options: disclosed, persisted.
        StackPanel advanced = new();
        advanced.Children.Add(Theme.Section("Domains"));
        // The four domain boxes are placed in a fixed order; their states come from the settings
        // in ApplySettingsToControls.
        foreach (System.Windows.Controls.CheckBox domain in new[]
        {
            _duct, _pipe, _trayConduit, _fabrication,
        })
        {
            advanced.Children.Add(domain);
        }
        advanced.Children.Add(Theme.Hint(
            "Electrical connectors (power, data) are never checked, so unused electrical " +
            "connectors on equipment are not listed."));
        advanced.Children.Add(Theme.Section("Element kinds"));
        // Each kind gets one box keyed by its enum value. Settings map to boxes by key, so
        // reordering this list only changes the layout.
        foreach ((EndElementKind kind, string label) in new[]
        {
            (EndElementKind.Curve, "Ducts, pipes, flex, placeholders"),
            (EndElementKind.Fitting, "Fittings"),
            (EndElementKind.Accessory, "Accessories"),
            (EndElementKind.AirTerminal, "Air terminals"),
            (EndElementKind.PlumbingFixture, "Plumbing fixtures and sprinklers"),
            (EndElementKind.Equipment, "Equipment"),
        })
        {
            _kinds[kind] = ReportChrome.Check(label, null);
            advanced.Children.Add(_kinds[kind]);
        }
        advanced.Children.Add(Theme.Hint(
            "Equipment is off by default: equipment often has deliberate unused ports. " +
            "Terminals and fixtures on no system are listed once as \"No system\"."));

        advanced.Children.Add(Theme.Section("Options"));
        advanced.Children.Add(_nearMiss);
        // Indented row that reads "Within [value] mm" or "... in" beneath the near-miss box.
        StackPanel toleranceRow = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 0) };
        toleranceRow.Children.Add(new TextBlock
        {
            Text = "Within",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Muted,
        });
        toleranceRow.Children.Add(_tolerance);
        toleranceRow.Children.Add(new TextBlock
        {
            Text = Unit,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Muted,
        });
        advanced.Children.Add(toleranceRow);
        advanced.Children.Add(Theme.Hint(
            "The gap is a measured distance in model units, not a judgment. Ends near a linked " +
            "model's connector get a \"near link boundary\" hint."));
        advanced.Children.Add(_demolished);
        advanced.Children.Add(_options);

        advanced.Children.Add(Theme.Section("Accepted ends"));
        TextBlock memory = Theme.Hint(
            "Accepted marks are kept for this model in a file in your profile " +
            "(Files and Logs, Open Ends accepted lists), never in the model, so accepting needs " +
            "no ownership and does not modify the model.");
        // The tooltip gives the exact accepted-list file path for this model.
        memory.ToolTip = _acceptedPath;
        advanced.Children.Add(memory);

        StackPanel panel = new();
        panel.Children.Add(scope);
        // The header has a bold title plus a muted summary; the options themselves sit inside the
        // collapsed Expander.
        panel.Children.Add(new Expander
        {
            Header = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "More options", FontWeight = FontWeights.SemiBold },
                    new TextBlock
                    {
                        Text = "Which kinds to check (duct, pipe, cable tray and conduit, " +
                            "fabrication parts), near misses, demolished and secondary design " +
                            "options",
                        Foreground = Theme.Muted,
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            },
            Content = advanced,
            Margin = new Thickness(0, 12, 0, 0),
        });
        return panel;
    }

    private UIElement BuildMainPanel(UIElement filters)
    {
        DockPanel main = new();
        // DockPanel stacks these top-docked children in order: summary, stale warning, then
        // filters. The center grid, added last, fills the remaining space.
        DockPanel.SetDock(_chrome.Summary, Dock.Top);
        main.Children.Add(_chrome.Summary);
        DockPanel.SetDock(_chrome.Stale, Dock.Top);
        main.Children.Add(_chrome.Stale);
        DockPanel.SetDock(filters, Dock.Top);
        main.Children.Add(filters);

        StackPanel rowActions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // Row buttons are collected in _rowButtons, so UpdateRowButtons enables or disables them
        // together.
        ReportChrome.RowButton(rowActions, _rowButtons, "Zoom to", "Open a view that shows the element, zoom to the connector point and select it. View settings are never changed.", ZoomToSelected);
        ReportChrome.RowButton(rowActions, _rowButtons, "Select in model", "Add the selected rows' elements to the Revit selection.", SelectRows);
        ReportChrome.RowButton(rowActions, _rowButtons, "Accept...", "Mark the selected ends as intentional (future connection, connects to existing), with a note. Kept outside the model.", AcceptRows);
        ReportChrome.RowButton(rowActions, _rowButtons, "Remove accepted", "Move the selected accepted rows back to the open list.", UnacceptRows);
        // Reports failure when the copy call returns false, meaning the clipboard could not be
        // written.
        ReportChrome.RowButton(rowActions, _rowButtons, "Copy rows", "Copy the selected rows to the clipboard as tab-separated text.",
            () => SetStatus(ReportChrome.Copy(_grid) ? $"Copied {_grid.SelectedItems.Count} rows (tab-separated)." : "The clipboard is busy; try again."));
        DockPanel.SetDock(rowActions, Dock.Bottom);
        main.Children.Add(rowActions);

        ReportChrome.Column(_grid, "Reason", nameof(OpenEndRow.Reason), 80);
        ReportChrome.Column(_grid, "Domain", nameof(OpenEndRow.Domain), 60);
        ReportChrome.Column(_grid, "Element id", nameof(OpenEndRow.ElementId), 80);
        ReportChrome.Column(_grid, "Category", nameof(OpenEndRow.Category), 110);
        ReportChrome.Column(_grid, "Family and type", nameof(OpenEndRow.FamilyType), 170);
        // The System column takes star width, so it absorbs spare space but never grows past
        // SystemColumnMaxWidth.
        var systemColumn = ReportChrome.Column(_grid, "System", nameof(OpenEndRow.System), 130);
        systemColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        systemColumn.MaxWidth = SystemColumnMaxWidth;
        ReportChrome.Column(_grid, "Classification", nameof(OpenEndRow.Classification), 100);
        ReportChrome.Column(_grid, "Level", nameof(OpenEndRow.Level), 80);
        ReportChrome.Column(_grid, "Workset", nameof(OpenEndRow.Workset), 90);
        ReportChrome.Column(_grid, "Connector", nameof(OpenEndRow.Connector), 110);
        ReportChrome.Column(_grid, "X", nameof(OpenEndRow.X), 80);
        ReportChrome.Column(_grid, "Y", nameof(OpenEndRow.Y), 80);
        ReportChrome.Column(_grid, "Z", nameof(OpenEndRow.Z), 80);
        ReportChrome.Column(_grid, "Gap", nameof(OpenEndRow.Gap), 70);
        // The Show label "Accepted" doubles as this column's header.
        ReportChrome.Column(_grid, ShowAccepted, nameof(OpenEndRow.Accepted), 60);
        ReportChrome.Column(_grid, "Accepted note", nameof(OpenEndRow.AcceptedNote), 150);
        ReportChrome.Column(_grid, "Note", nameof(OpenEndRow.Note), 260);
        // Only Reason, Family and type, System and Level start visible; every other column is
        // created but collapsed.
        foreach (DataGridColumn column in _grid.Columns)
        {
            if (column.Header as string is not ("Level" or "Family and type" or "System" or "Reason"))
            {
                column.Visibility = Visibility.Collapsed;
            }
        }

        _detail.Margin = new Thickness(0, 4, 0, 0);
        DockPanel.SetDock(_detail, Dock.Bottom);
        main.Children.Add(_detail);

        // Zooms only when the double-click landed inside a row, whose elements carry an OpenEndRow
        // as DataContext; double-clicks on headers or empty space do nothing.
        _grid.MouseDoubleClick += (_, e) =>
        {
            if ((e.OriginalSource as FrameworkElement)?.DataContext is OpenEndRow) ZoomToSelected();
        };
        _grid.SelectionChanged += (_, _) => UpdateRowButtons();
        ReportChrome.ZoomShortcuts(_grid, ZoomToSelected);

        // The grid and the busy overlay share one cell, with the overlay added second so it draws
        // on top.
        Grid center = new();
        center.Children.Add(_grid);
        center.Children.Add(_chrome.Busy);
        main.Children.Add(center);

        // Sets the row buttons' initial disabled state, since nothing is selected yet.
        UpdateRowButtons();
        return main;
    }

    private void ApplySettingsToControls()
    {
        OpenEndsOptions options = _settings.Options;
        _duct.IsChecked = options.Duct;
        _pipe.IsChecked = options.Pipe;
        _trayConduit.IsChecked = options.CableTrayConduit;
        _fabrication.IsChecked = options.Fabrication;
        foreach (KeyValuePair<EndElementKind, System.Windows.Controls.CheckBox> pair in _kinds)
        {
            pair.Value.IsChecked = options.Kinds.Contains(pair.Key);
        }
        // Exactly one scope radio ends up checked, because Scope holds a single value.
        _scopeModel.IsChecked = options.Scope == EndScope.WholeModel;
        _scopeView.IsChecked = options.Scope == EndScope.ActiveView;
        _scopeLevels.IsChecked = options.Scope == EndScope.LevelsAndWorksets;
        foreach (CheckBox box in _levelBoxes)
        {
            // A saved level name that no longer exists in the model simply matches no box.
            box.IsChecked = options.Levels.Contains((string)box.Tag);
        }
        foreach (CheckBox box in _worksetBoxes)
        {
            box.IsChecked = options.Worksets.Contains((string)box.Tag);
        }
        _nearMiss.IsChecked = options.NearMiss;
        // Shown in the model's own length units.
        double shown = _host.Setup.Metric ? options.ToleranceFeet * 304.8 : options.ToleranceFeet * 12;
        // Metric shows one optional decimal and imperial up to three, in the user's culture.
        _tolerance.Text = shown.ToString(_host.Setup.Metric ? "0.#" : "0.###", System.Globalization.CultureInfo.CurrentCulture);
        _demolished.IsChecked = options.IncludeDemolished;
        _options.IsChecked = options.IncludeSecondaryDesignOptions;
        UpdateScopePanels();
    }

    /// <summary>
    /// Mirror the on-screen controls into the settings. False (with a message) when the
    /// tolerance is not readable.
    /// </summary>
    private bool ReadControlsIntoSettings()
    {
        // Writes into the live settings object, so a later TrySaveSettings persists exactly what
        // the controls show.
        OpenEndsOptions options = _settings.Options;
        options.Duct = _duct.IsChecked == true;
        options.Pipe = _pipe.IsChecked == true;
        options.CableTrayConduit = _trayConduit.IsChecked == true;
        options.Fabrication = _fabrication.IsChecked == true;
        options.Kinds = new HashSet<EndElementKind>(_kinds
            .Where(pair => pair.Value.IsChecked == true)
            .Select(pair => pair.Key));
        // A checked "visible in this view" wins, then levels and worksets; anything else,
        // including no radio checked, falls back to the whole model.
        options.Scope = _scopeView.IsChecked == true ? EndScope.ActiveView
            : _scopeLevels.IsChecked == true ? EndScope.LevelsAndWorksets
            : EndScope.WholeModel;
        options.Levels = _levelBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        options.Worksets = _worksetBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        options.NearMiss = _nearMiss.IsChecked == true;
        options.IncludeDemolished = _demolished.IsChecked == true;
        options.IncludeSecondaryDesignOptions = _options.IsChecked == true;
        // Parsing tries the current culture first, then invariant. In a comma-decimal culture,
        // "2.5" fails the first parse (Float allows no group separators) and succeeds as 2.5 on
        // the second. Text that neither parse accepts becomes NaN.
        string typed = _tolerance.Text.Trim();
        double shown = double.TryParse(typed, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture, out double parsed)
            || double.TryParse(typed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out parsed)
            ? parsed : double.NaN;
        // Converts back to feet. For example, 25 mm gives about 0.082 ft and 1 in about 0.083 ft.
        double feet = _host.Setup.Metric ? shown / 304.8 : shown / 12;
        // The accepted range is 1/256 ft to 10 ft, roughly 1.2 mm to 3048 mm or 0.047 in to 120
        // in. It is enforced only when near miss is ticked, and a failure leaves the other options
        // already written.
        if (options.NearMiss && (double.IsNaN(feet) || feet is < 1.0 / 256 or > 10))
        {
            Warn("Tolerance not read", "Type the near-miss tolerance as a number of " +
                (_host.Setup.Metric ? "millimetres" : "inches") +
                " (for example " + (_host.Setup.Metric ? "25" : "1") + ").");
            return false;
        }
        // With near miss off, an unreadable or out-of-range value is ignored and the previous
        // tolerance kept; a valid one is always stored.
        if (!double.IsNaN(feet) && feet is >= 1.0 / 256 and <= 10)
        {
            options.ToleranceFeet = feet;
        }
        return true;
    }

    private void UpdateScopePanels()
    {
        _levelList.IsEnabled = _worksetList.IsEnabled = _scopeLevels.IsChecked == true;
    }

    private void UpdateRowButtons()
    {
        // Row actions need at least one selected row and are disabled while a run is busy.
        bool any = _grid.SelectedItems.Count > 0 && !_chrome.Running;
        foreach (Button button in _rowButtons) button.IsEnabled = any;
        // For a single row, the detail line joins only the non-empty parts, for example "Duct,
        // element 123, workset A. At x, y, z".
        if (_grid.SelectedItems.Count == 1 && _grid.SelectedItem is OpenEndRow row)
        {
            _detail.Text = $"{row.Category}, element {row.ElementId}" +
                (row.Classification.Length > 0 ? $", {row.Classification}" : string.Empty) +
                (row.Workset.Length > 0 ? $", workset {row.Workset}" : string.Empty) +
                (row.Connector.Length > 0 ? $". Connector {row.Connector}" : string.Empty) +
                $". At {row.X}, {row.Y}, {row.Z}" +
                (row.Gap.Length > 0 ? $" (gap {row.Gap})" : string.Empty) +
                (row.AcceptedNote.Length > 0 ? $". Accepted: {row.AcceptedNote}" : string.Empty) +
                (row.Note.Length > 0 ? $". {row.Note}" : string.Empty);
        }
        else
        {
            _detail.Text = _grid.SelectedItems.Count > 1
                ? $"{_grid.SelectedItems.Count} rows picked."
                : "Pick a row to see its details.";
        }
    }

    /// <summary>
    /// Copies the selection into an array, so later grid changes don't alter the list being acted
    /// on.
    /// </summary>
    private IReadOnlyList<OpenEndRow> SelectedRows() =>
        [.. _grid.SelectedItems.OfType<OpenEndRow>()];

    // ------------------------------------------------------------------
    // Run, export, results
    // ------------------------------------------------------------------

    private void StartRun()
    {
        // Ignores a second Run while one is in progress.
        if (_chrome.Running)
        {
            return;
        }
        // The license is checked before the controls are read, so an unlicensed click changes no
        // settings.
        LicenseResult license = License.Current.Check(LicenseCheckPoint.BeforeRunReport, "Open Ends");
        if (!license.Allowed)
        {
            TellUnlicensed(license.Message);
            return;
        }
        // A failed read has already shown its warning, so Run just stops.
        if (!ReadControlsIntoSettings())
        {
            return;
        }
        // Fabrication parts alone do not pass this check; one of Duct, Pipe or Cable tray and
        // conduit must be ticked.
        if (!_settings.Options.Duct && !_settings.Options.Pipe && !_settings.Options.CableTrayConduit)
        {
            Tell(
                "Nothing to read",
                "Tick at least one of Duct, Pipe, or Cable tray and conduit under More options.",
                PopupKind.Warning);
            return;
        }
        if (_settings.Options.Kinds.Count == 0)
        {
            Tell("No element kind ticked", "Tick at least one element kind.", PopupKind.Warning);
            return;
        }
        // Settings are saved before the host is called, so they persist even if the run later
        // fails or is cancelled.
        TrySaveSettings();
        _ranWith = OpenEndsSettings.FromJson(_settings.ToJson());

        _chrome.SetBusy(true, "Reading the model...");
        UpdateButtons();
        // The host receives the copied options and the chrome's progress handler; the lambda below
        // handles the outcome it reports.
        _host.Run(new OpenEndsRequest { Options = _ranWith.Options, Progress = _chrome.OnProgress },
            outcome =>
        {
            _chrome.SetBusy(false);
            UpdateButtons();
            if (outcome.Cancelled)
            {
                SetStatus("Cancelled. The model was not changed.", Theme.Warning);
                return;
            }
            // A missing result with no error text still counts as a failure and gets a generic
            // message.
            if (outcome.Error is not null || outcome.Result is null)
            {
                SetStatus(outcome.Error ?? "The check did not finish.", Theme.Bad);
                TellFailed("Check did not finish", outcome.Error, "The check did not finish.");
                return;
            }
            // Only a successful outcome replaces _outcome, so a cancelled or failed run keeps the
            // previous results and the stale marker.
            _outcome = outcome;
            _chrome.Stale.Visibility = Visibility.Collapsed;
            // Accepted marks are applied to the fresh result before the rows are built, so the
            // Show filter sees them.
            OpenEndsEngine.ApplyAccepted(outcome.Result, LoadAccepted());
            ShowResult();
            SetStatus(
                $"{outcome.Result.ElementCount} elements and {outcome.Result.ConnectorCount} " +
                $"connectors checked in {outcome.Seconds.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} s. The " +
                "check itself does not change the model.");
        });
    }

    private void UpdateButtons()
    {
        _run.IsEnabled = !_chrome.Running;
        // Export needs both an idle window and a stored outcome.
        _exportXlsx.IsEnabled = _exportCsv.IsEnabled = !_chrome.Running && _outcome is not null;
        UpdateRowButtons();
    }

    private void ShowResult()
    {
        // The null-forgiving operators rely on callers: this runs only after a successful outcome
        // has been stored.
        OpenEndsResult result = _outcome!.Result!;
        // Rows are rebuilt from the result each time, and a new default view is created over the
        // new list, so its filter is assigned again.
        _rows = [.. result.Rows.Select(r => new OpenEndRow(r))];
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = Filter;
        _grid.ItemsSource = _view;
        _chrome.Summary.Text = OpenEndsEngine.Summary(result);
        // Filter choices are refilled from the current rows, so each list offers only values
        // present in the result.
        ReportChrome.Fill(_filterReason, RowFilter.Choices(_rows.Select(r => r.Reason)));
        ReportChrome.Fill(_filterLevel, RowFilter.Choices(_rows.Select(r => r.Level)));
        ReportChrome.Fill(_filterSystem, RowFilter.Choices(_rows.Select(r => r.System)));
        ReportChrome.Fill(_filterWorkset, RowFilter.Choices(_rows.Select(r => r.Workset)));
        UpdateButtons();
    }

    private void Refilter() => _view?.Refresh();

    private bool Filter(object item)
    {
        if (item is not OpenEndRow row)
        {
            return false;
        }
        // No selection in Show counts as "Open ends"; "Open and accepted" passes both kinds
        // through to the field filters.
        string who = (_show.SelectedItem as string) ?? ShowOpen;
        if (who == ShowOpen && row.Source.Accepted)
        {
            return false;
        }
        if (who == ShowAccepted && !row.Source.Accepted)
        {
            return false;
        }
        // A RowFilter is built per row on each refresh from the current Find text and the four
        // picked values.
        RowFilter filter = new() { Text = _filterText.Text };
        filter.Pick("Reason", _filterReason.SelectedItem as string);
        filter.Pick("Level", _filterLevel.SelectedItem as string);
        filter.Pick("System", _filterSystem.SelectedItem as string);
        filter.Pick("Workset", _filterWorkset.SelectedItem as string);
        // Keys map to row fields, with any key other than the first three read as Workset. The
        // array lists the fields the free text is searched in, with the element id written in
        // invariant form.
        return filter.Matches(key => key switch
            {
                "Reason" => row.Reason,
                "Level" => row.Level,
                "System" => row.System,
                _ => row.Workset,
            },
            new[] { row.Category, row.FamilyType, row.System, row.Note, row.AcceptedNote,
            row.ElementId.ToString(System.Globalization.CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// The flag tells the chrome whether a result exists that the model change could have outdated.
    /// </summary>
    private void OnModelChanged(object? sender, EventArgs e) =>
        _chrome.MarkStale(_outcome is not null);

    // ------------------------------------------------------------------
    // Report-only actions
    // ------------------------------------------------------------------

    private void ZoomToSelected()
    {
        // Only the first selected row is zoomed to.
        OpenEndRow? row = SelectedRows().FirstOrDefault();
        if (row is null)
        {
            return;
        }
        // A null message from the host means success; any message is shown as a warning.
        _host.ZoomTo(row.Source, message =>
            SetStatus(message ?? $"Zoomed to element {row.ElementId}" +
                (row.Source.X is not null ? " at its connector." : "."),
                message is null ? null : Theme.Warning));
    }

    private void SelectRows()
    {
        // Several rows can belong to one element (one per connector), so ids are de-duplicated
        // before selection.
        List<long> ids = [.. SelectedRows().Select(r => r.ElementId).Distinct()];
        if (ids.Count == 0)
        {
            return;
        }
        _host.Select(ids, message =>
            SetStatus(message ?? $"Added {ids.Count} element" + (ids.Count == 1 ? string.Empty : "s") +
                " to the Revit selection.", message is null ? null : Theme.Warning));
    }

    // ------------------------------------------------------------------
    // Accepting (model memory only)
    // ------------------------------------------------------------------

    private AcceptedEnds LoadAccepted()
        => AcceptedEnds.Load(_acceptedPath, _host.Setup.ModelId, _host.Setup.ModelName);

    private void AcceptRows()
    {
        IReadOnlyList<OpenEndRow> rows = SelectedRows();
        // Accepting needs a result to re-apply the marks to.
        if (rows.Count == 0 || _outcome?.Result is null)
        {
            return;
        }
        // The note box is pre-filled with the first row's existing note, if it has one.
        NoteDialog dialog = new(this, "Accept open ends",
            $"Accept {rows.Count}" + (rows.Count == 1 ? " row" : " rows") +
            " as intentional. Optional note (for example \"future connection\" or " +
            "\"connects to existing\"):", rows[0].Source.AcceptedNote);
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        UpdateAccepted(store =>
        {
            foreach (OpenEndRow row in rows)
            {
                // Every selected row gets the same note, the Windows user name and the local time,
                // keyed by its row key.
                store.Accept(row.Source.Key, dialog.Value, Environment.UserName, DateTime.Now);
            }
        }, $"{rows.Count} accepted. Kept in your profile, not in the model.");
    }

    private void UnacceptRows()
    {
        // Only rows already accepted are un-accepted; if none are, a warning is shown and nothing
        // is written.
        List<OpenEndRow> rows = SelectedRows().Where(r => r.Source.Accepted).ToList();
        if (rows.Count == 0)
        {
            SetStatus("None of the selected rows is accepted.", Theme.Warning);
            return;
        }
        UpdateAccepted(store =>
        {
            foreach (OpenEndRow row in rows)
            {
                store.Unaccept(row.Source.Key);
            }
        }, $"{rows.Count} moved back to the open list.");
    }

    /// <summary>
    /// The file is reloaded for every change rather than kept in memory, and the model name is
    /// refreshed before saving. Marks are re-applied only after Save succeeds, so a failed write
    /// leaves the grid unchanged.
    /// </summary>
    private void UpdateAccepted(Action<AcceptedEnds> change, string done)
    {
        try
        {
            AcceptedEnds store = LoadAccepted();
            store.ModelName = _host.Setup.ModelName;
            change(store);
            store.Save(_acceptedPath);
            OpenEndsEngine.ApplyAccepted(_outcome!.Result!, store);
            ShowResult();
            SetStatus(done, Theme.Good);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus("The accepted list was not saved: " + error.Message, Theme.Bad);
        }
    }

    // ------------------------------------------------------------------
    // Export
    // ------------------------------------------------------------------

    private void Export(bool csv)
    {
        // Export needs both the result and the options copied when the run started.
        if (_outcome?.Result is null || _ranWith is null)
        {
            return;
        }
        // The outcome's run context supplies the model name and time for the default file name and
        // the report.
        RunContext context = _outcome.Context;
        SaveFileDialog dialog = new()
        {
            Title = csv ? "Export to CSV" : "Export to Excel",
            Filter = csv ? "CSV (*.csv)|*.csv" : "Excel workbook (*.xlsx)|*.xlsx",
            FileName = ReportFiles.DefaultName("Open Ends", context.ModelName, context.When, csv ? ".csv" : ".xlsx"),
            OverwritePrompt = true,
            AddExtension = true,
        };
        // The last export folder is suggested only if it still exists.
        if (_settings.LastExportFolder.Length > 0 && Directory.Exists(_settings.LastExportFolder))
        {
            dialog.InitialDirectory = _settings.LastExportFolder;
        }
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // The report describes the options the results came from, with lengths formatted by the
        // host.
        ReportDocument document = OpenEndsReport.Build(_outcome.Result, context,
            _ranWith.Describe(_host.Setup.FormatLength));
        try
        {
            if (csv)
            {
                CsvReportWriter.Write(document, dialog.FileName);
            }
            else
            {
                XlsxReportWriter.Write(document, dialog.FileName);
            }
            // The folder is remembered only after a successful write.
            _settings.LastExportFolder = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
            TrySaveSettings();
            SetExported(dialog.FileName);
            Log.Info($"Open Ends exported: {dialog.FileName}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus("The export was not written: " + error.Message, Theme.Bad);
            TellExportFailed(error);
        }
    }

    /// <summary>
    /// Any save failure is logged and swallowed, so Run, Export and closing carry on without saved
    /// settings.
    /// </summary>
    private void TrySaveSettings()
    {
        try
        {
            _settingsFile.WriteSection(SettingsSection, _settings.ToJson());
        }
        catch (Exception error)
        {
            Log.Error("Settings not saved", error);
        }
    }
}
