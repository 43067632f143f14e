/*
 * A WPF tool window asks a host to count air terminals in one of three scopes, then shows the
 * host's result as four totals, warning notes and a per-system table. The constructor builds the
 * settings and main panels. Run (or the chrome) calls StartRun, which checks the licence, marks
 * the chrome busy and hands a request to the host. The host's callback clears the busy state, then
 * either reports a cancel or failure, or stores the result and calls ShowResult. The stored result
 * and the chrome's Running flag decide which buttons are enabled and whether closing is allowed.
 * DiffuserRowView turns each system row into preformatted strings for the grid.
 */
namespace RevitTools.Ui.Windows;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Diffusers;
using RevitTools.Ui.Hosting;

/// <summary>
/// Counts the air terminals in the model and adds up the airflow Revit holds
/// for them, split by kind of air and by system.
///
/// A window rather than a ribbon form: the answer is a table to read and to
/// drive Revit from, and the window can stay open while the designer picks the
/// terminals in Revit and runs the count again.
/// </summary>
public sealed class DiffuserWindow : ToolWindow
{
    /// <summary>
    /// Supplies the model name and change events, runs the count, selects elements and is detached
    /// when the window closes.
    /// </summary>
    private readonly IDiffuserHost _host;
    private readonly ReportChrome _chrome;

    /// <summary>
    /// All three radios share the group "dc-scope", so checking one unchecks the others.
    /// </summary>
    private readonly RadioButton _scopeSelection;
    private readonly RadioButton _scopeView;
    private readonly RadioButton _scopeModel;

    // The four totals the report leads with, as they appear in Revit: the
    // count of terminals and the airflow Revit itself holds on them.
    private readonly Dictionary<AirKind, (TextBlock Value, TextBlock Terminals)> _tiles = new();
    private readonly StackPanel _notes = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly DataGrid _grid = ReportChrome.Grid();
    private readonly Button _run;
    private readonly List<Button> _rowButtons = new();

    /// <summary>
    /// Stays null until the first successful run and is only replaced on success, so a cancelled or
    /// failed run keeps the previous table and totals.
    /// </summary>
    private DiffuserResult? _result;
    /// <summary>
    /// Assigned inside BuildMain, which the constructor calls before anything reads it;
    /// UpdateButtons still checks it for null.
    /// </summary>
    private Button _copyButton = null!;

    public DiffuserWindow(nint owner, IDiffuserHost host)
        : base(owner, "Diffuser Count",
            "Counts air terminals and adds up the airflow Revit holds for them, by kind of air and by system. Reads the model only; never changes it.",
            IconKind.DiffuserCount, leftWidth: 330, helpAnchor: "diffuser-count")
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));

        // The title names the model behind the data shown, and the shell says
        // out loud when Revit has moved on since the last run.
        WatchModel(_host, _host.ModelName);

        // Created before BuildMain because BuildMain places the chrome's Summary and Stale
        // elements; StartRun is passed so the chrome can start a run too.
        _chrome = new ReportChrome(Dispatcher, StartRun);

        _scopeSelection = ReportChrome.Radio("Current selection", "dc-scope");
        _scopeView = ReportChrome.Radio("Visible in this view", "dc-scope");
        _scopeModel = ReportChrome.Radio("Whole model", "dc-scope");
        // Whole model is the default scope.
        _scopeModel.IsChecked = true;

        var settings = new StackPanel();
        settings.Children.Add(Theme.Section("What to read"));
        foreach (var r in new[] { _scopeSelection, _scopeView, _scopeModel }) settings.Children.Add(r);
        settings.Children.Add(Theme.Hint("Air terminals are the diffusers, grilles and registers in the model. The airflow is the value Revit holds for each one; nothing is worked out here."));
        settings.Children.Add(Theme.Section("How the air is sorted"));
        settings.Children.Add(Theme.Hint("Supply, return and exhaust come from the system type Revit holds. A system whose name or abbreviation says OA, OSA or outside air is counted as outside air."));
        SetSettings(settings);

        SetMain(BuildMain());

        // _run is only set here, so any UpdateButtons call before this line returns early.
        _run = AddButton("Run", (_, _) => StartRun(), isDefault: true);
        AddButton("Close", (_, _) => Close(), isCancel: true);

        _grid.SelectionChanged += (_, _) => UpdateButtons();
        UpdateButtons();
        SetStatus("Pick what to read, then click Run.");

        // Passes whether a result is on screen, so the chrome knows if there is data to call out
        // of date.
        _host.ModelChanged += (_, _) => _chrome.MarkStale(_result != null);

        // Closing during a run is refused and turned into a cancel request; the window stays open,
        // and the user closes it again once the run ends.
        Closing += (_, e) =>
        {
            if (_chrome.Running)
            {
                e.Cancel = true;
                _chrome.RequestCancel();
            }
        };

        // Detaching on Closed rather than Closing means a refused close never detaches the host.
        Closed += (_, __) => _host.Detach();
    }

    private UIElement BuildMain()
    {
        var panel = new DockPanel();

        var scope = new Border
        {
            Background = Theme.Surface,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new TextBlock
            {
                Text = "Quick check only. Air balance must still be run for design. Check every number, and the airflows behind it, before you rely on it.",
                Foreground = Theme.Warning,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold
            }
        };
        DockPanel.SetDock(scope, Dock.Top);
        panel.Children.Add(scope);

        DockPanel.SetDock(_chrome.Summary, Dock.Top);
        panel.Children.Add(_chrome.Summary);

        DockPanel.SetDock(_chrome.Stale, Dock.Top);
        panel.Children.Add(_chrome.Stale);

        // The four (terminal count + Revit's airflow) answers.
        var tiles = new UniformGrid { Columns = 4, Margin = new Thickness(0, 4, 0, 0) };
        // Tiles are laid out in this fixed order; _tiles holds exactly these four kinds, and
        // ShowResult fills each one from the result.
        foreach (var kind in new[] { AirKind.Supply, AirKind.Return, AirKind.Exhaust, AirKind.Outside })
        {
            var value = new TextBlock { Text = "-", FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text };
            var detail = new TextBlock { Text = string.Empty, Foreground = Theme.Muted };
            _tiles[kind] = (value, detail);

            var inside = new StackPanel();
            inside.Children.Add(new TextBlock { Text = DiffuserEngine.Label(kind) + " (" + DiffuserEngine.Code(kind) + ")", Foreground = Theme.Muted });
            inside.Children.Add(value);
            inside.Children.Add(new TextBlock { Text = "CFM", Foreground = Theme.Muted });
            inside.Children.Add(detail);

            tiles.Children.Add(new Border
            {
                Background = Theme.Surface,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 8, 0),
                Child = inside
            });
        }
        DockPanel.SetDock(tiles, Dock.Top);
        panel.Children.Add(tiles);

        DockPanel.SetDock(_notes, Dock.Top);
        panel.Children.Add(_notes);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        ReportChrome.RowButton(buttons, _rowButtons, "Select in model",
            "Select the air terminals of the picked rows in Revit.", SelectRows);
        _copyButton = Theme.SmallButton("Copy table");
        // The left gap applies only if RowButton put a button into the row first, so the copy
        // button never starts with a stray gap.
        _copyButton.Margin = new Thickness(buttons.Children.Count == 0 ? 0 : 4, 0, 0, 0);
        _copyButton.ToolTip = "Copy the whole table, with the totals, to the clipboard as tab-separated text. Paste it into Excel.";
        _copyButton.Click += (_, _) => CopyTable();
        buttons.Children.Add(_copyButton);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);

        // Bindings use nameof, so renaming a DiffuserRowView property breaks the build here
        // instead of silently leaving a blank column.
        ReportChrome.Column(_grid, "System", nameof(DiffuserRowView.System), 160);
        ReportChrome.Column(_grid, "Air", nameof(DiffuserRowView.Air), 60);
        ReportChrome.Column(_grid, "Terminals", nameof(DiffuserRowView.Terminals), 90);
        ReportChrome.Column(_grid, "CFM", nameof(DiffuserRowView.Cfm), 90);
        ReportChrome.Column(_grid, "Note", nameof(DiffuserRowView.Note), 200);
        _grid.Margin = new Thickness(0, 8, 0, 0);
        // Added last and undocked, the grid takes the remaining space, because a DockPanel fills
        // with its last child by default.
        panel.Children.Add(_grid);

        return panel;
    }

    // ---------------------------------------------------------------- run ---

    private DiffuserScope Scope =>
        _scopeSelection.IsChecked == true ? DiffuserScope.Selection :
        _scopeView.IsChecked == true ? DiffuserScope.ActiveView : DiffuserScope.WholeModel;

    private void StartRun()
    {
        // Guards against a second run, since the chrome can also call StartRun while the Run
        // button is disabled.
        if (_chrome.Running) return;

        // A refused licence returns before any busy state is set, so nothing needs undoing.
        var gate = RevitTools.Core.Licensing.License.Current.Check(RevitTools.Core.Licensing.LicenseCheckPoint.Ready, "Diffuser Count");
        if (!gate.Allowed) { TellUnlicensed(gate.Message); return; }

        _chrome.SetBusy(true, "Reading the model...");
        UpdateButtons();

        // The scope is read once here; changing the radios mid-run does not affect this run.
        _host.Run(new DiffuserRequest { Scope = Scope, Progress = _chrome.OnProgress },
            outcome =>
            {
                // Busy is cleared before the outcome is checked, so every path re-enables the
                // buttons.
                _chrome.SetBusy(false, string.Empty);
                UpdateButtons();

                if (outcome.Cancelled)
                {
                    SetStatus("Cancelled. The model was not changed.", Theme.Warning);
                    return;
                }

                // A missing result counts as a failure even without an error text, and the status
                // falls back to a fixed message.
                if (outcome.Error != null || outcome.Result == null)
                {
                    SetStatus(outcome.Error ?? "The count did not finish.", Theme.Bad);
                    TellFailed("Count did not finish", outcome.Error, "The count did not finish.");
                    return;
                }

                _result = outcome.Result;
                ShowResult(_result);
                // "#,0" groups thousands and "0.0" keeps one decimal; in an en-US culture, 1234
                // terminals in 12.34 s reads "1,234 air terminals counted in 12.3 s".
                SetStatus($"{_result.TerminalCount.ToString("#,0", CultureInfo.CurrentCulture)} air terminals counted in {outcome.Seconds.ToString("0.0", CultureInfo.CurrentCulture)} s. Check the numbers against the model before you rely on them.");
                Log.Info("Diffuser Count: " + DiffuserEngine.Summary(_result));
            });
    }

    // ------------------------------------------------------------- result ---

    private void ShowResult(DiffuserResult result)
    {
        _chrome.Summary.Text = DiffuserEngine.Summary(result);
        // A fresh result clears any stale notice left from a model change.
        _chrome.Stale.Visibility = Visibility.Collapsed;

        foreach (var (kind, tile) in _tiles)
        {
            var total = result.Total(kind);
            tile.Value.Text = DiffuserEngine.CfmText(total.Cfm);
            // Kinds with no terminals are drawn muted so a zero total stands out.
            tile.Value.Foreground = total.Terminals > 0 ? Theme.Text : Theme.Muted;
            // Only exactly one gets the singular: 1 gives "1 terminal", while 0 gives "0
            // terminals".
            tile.Terminals.Text = total.Terminals.ToString("#,0", CultureInfo.CurrentCulture) + (total.Terminals == 1 ? " terminal" : " terminals");
        }

        // Cleared first so notes from an earlier run do not pile up.
        _notes.Children.Clear();
        foreach (var note in DiffuserEngine.Notes(result))
        {
            _notes.Children.Add(new TextBlock
            {
                Text = note,
                Foreground = Theme.Warning,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0)
            });
        }

        // Replacing ItemsSource drops the old row selection, so the buttons are refreshed after
        // it.
        _grid.ItemsSource = result.Systems.Select(s => new DiffuserRowView(s)).ToList();
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Returns while the constructor is still building and _run is unset.
        if (_run == null) return;

        _run.IsEnabled = !_chrome.Running;

        // Row actions need at least one picked row and no run in progress.
        bool hasRows = _grid.SelectedItems.Count > 0;
        foreach (var row in _rowButtons) row.IsEnabled = hasRows && !_chrome.Running;
        // Copy depends on a stored result, not on the grid selection.
        if (_copyButton != null) _copyButton.IsEnabled = _result != null && !_chrome.Running;
    }

    // ------------------------------------------------------------ actions ---

    private void SelectRows()
    {
        // Ids from all picked rows are merged without duplicates: rows of 3 and 2 terminals that
        // share one id select 4.
        var ids = _grid.SelectedItems.OfType<DiffuserRowView>()
            .SelectMany(r => r.Source.ElementIds)
            .Distinct()
            .ToList();

        // Picked rows with no element ids leave Revit untouched.
        if (ids.Count == 0) return;

        // A null message from the host means success and shows the count in the default colour;
        // any message is shown as a warning.
        _host.Select(ids, message => SetStatus(message ?? $"Selected {ids.Count} air terminal{(ids.Count == 1 ? "" : "s")} in Revit.", message == null ? null : Theme.Warning));
    }

    private void CopyTable()
    {
        if (_result == null) return;

        // The text comes from the stored result, not the grid, so the whole table is copied
        // whatever rows are picked.
        bool copied = CopyText(DiffuserEngine.TableText(_result));

        SetStatus(copied
            ? "Copied the table. Paste it into Excel."
            : "Windows would not let the table be copied; try again.");
    }
}

/// <summary>One system as a line of the on-screen table.</summary>
public sealed class DiffuserRowView
{
    /// <summary>
    /// Every cell is formatted once here, so the grid binds to plain strings and shows no live
    /// values.
    /// </summary>
    public DiffuserRowView(SystemRow row)
    {
        Source = row;
        System = DiffuserEngine.SystemText(row.System);
        // Air that fits none of the four kinds shows as "-" rather than a code.
        Air = row.Kind == AirKind.Other ? "-" : DiffuserEngine.Code(row.Kind);
        Terminals = row.Terminals.ToString("#,0", CultureInfo.CurrentCulture);
        Cfm = DiffuserEngine.CfmText(row.Cfm);
        Note = DiffuserEngine.SystemNote(row);
    }

    /// <summary>
    /// Keeps the underlying row so SelectRows can reach its element ids.
    /// </summary>
    internal SystemRow Source { get; }

    public string System { get; }

    public string Air { get; }

    public string Terminals { get; }

    public string Cfm { get; }

    public string Note { get; }
}
