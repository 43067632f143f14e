/*
 * Builds a window where the user picks a scope and two limits, hands them to the host as one
 * request, and lists the ducts the host returns as over either limit. The limits are read from the
 * settings file when the window opens and written back before each run, so the boxes show the last
 * values used. A run goes through StartRun: licence, limits, save, busy state, then the host
 * callback fills the summary, notes and grid. Zoom, select and copy act on the last finished
 * result held in _result, and UpdateButtons keeps each button in step with the grid selection and
 * with any run in progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.DuctCheck;
using RevitTools.Core.Json;
using RevitTools.Core.Licensing;
using RevitTools.Ui.Hosting;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace RevitTools.Ui.Windows;

/// <summary>
/// Check duct velocity and friction against limits the user types in.
/// Reads only, and only on a click of Run; never places, moves or renames
/// a duct. The velocity and friction shown are the values Revit holds for
/// each duct, worked out by its own run of a calculation. A fast pass for
/// the engineer, never a substitute for the design calculation.
/// </summary>
public sealed class DuctCheckWindow : ToolWindow
{
    /// <summary>
    /// Key of the settings section that is read when the window opens and written before each run;
    /// both must use the same key for the limits to carry over.
    /// </summary>
    private const string SettingsSection = "ductCheck";

    private readonly IDuctCheckHost _host;
    private readonly ReportChrome _chrome;
    private readonly SettingsFile _settingsFile;
    private readonly System.Windows.Controls.RadioButton _scopeSelection;
    private readonly System.Windows.Controls.RadioButton _scopeView;
    private readonly System.Windows.Controls.RadioButton _scopeModel;
    internal const double LimitBoxWidth = 140;
    private readonly TextBox _velocity;
    private readonly TextBox _friction;
    private readonly StackPanel _notes;
    private readonly DataGrid _grid;
    private readonly Button _run;
    /// <summary>
    /// Assigned in BuildMain, which the constructor calls before any use; null! only covers the gap
    /// until then.
    /// </summary>
    private Button _zoom = null!;
    private Button _select = null!;
    private Button _copy = null!;
    /// <summary>
    /// Result of the last run that finished; it stays set when a later run is cancelled or fails,
    /// so zoom, select and copy still act on it.
    /// </summary>
    private DuctResult? _result;

    public DuctCheckWindow(nint owner, IDuctCheckHost host, SettingsFile? settings = null)
        : base(owner, "Duct Velocity and Friction", "Lists the ducts whose velocity or friction, as Revit holds them, is over limits you set. Reads the model only; never changes it.",
              IconKind.DuctCheck, leftWidth: 330, helpAnchor: "duct-velocity")
    {
        _scopeSelection = ReportChrome.Radio("Current selection", "dv-scope");
        _scopeView = ReportChrome.Radio("Visible in this view", "dv-scope");
        _scopeModel = ReportChrome.Radio("Whole model", "dv-scope");
        _velocity = new TextBox
        {
            Width = LimitBoxWidth, Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        _friction = new TextBox
        {
            Width = LimitBoxWidth, Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        _notes = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        _grid = ReportChrome.Grid();

        _host = host ?? throw new ArgumentNullException(nameof(host));
        WatchModel(_host, _host.ModelName);
        _settingsFile = settings ?? SettingsFile.Default;
        // The chrome gets the Dispatcher and StartRun, so it can start a run on its own as well as
        // through the Run button.
        _chrome = new ReportChrome(Dispatcher, StartRun);

        // last limits used
        var remembered = DuctLimits.FromJson(_settingsFile.ReadSection(SettingsSection));
        // Written with "0.###" in the current culture, the same culture TryRead parses with, so a
        // saved 0.08 shows as 0.08 or 0,08 and reads back the same; a value such as 0.12345 shows
        // rounded to 0.123.
        _velocity.Text = remembered.MaxVelocityFpm.ToString("0.###", CultureInfo.CurrentCulture);
        _friction.Text = remembered.MaxFrictionInWg.ToString("0.###", CultureInfo.CurrentCulture);
        // Whole model is checked at open; Scope also falls back to it when no radio is checked.
        _scopeModel.IsChecked = true;

        var panel = new StackPanel();
        panel.Children.Add(Theme.Section("What to read"));
        foreach (var radio in new[] { _scopeSelection, _scopeView, _scopeModel })
            panel.Children.Add(radio);
        panel.Children.Add(Theme.Section("Limits"));
        panel.Children.Add(new TextBlock { Text = "Highest velocity (FPM)", Foreground = Theme.Text });
        panel.Children.Add(_velocity);
        panel.Children.Add(new TextBlock { Text = "Highest friction (in. w.c. per 100 ft)", Foreground = Theme.Text });
        panel.Children.Add(_friction);
        panel.Children.Add(Theme.Hint("These start at general values. Set the limits your project uses; they are saved on this computer. A duct over either limit is listed."));
        panel.Children.Add(Theme.Hint("The velocity and friction are the values Revit holds for each duct. Nothing is worked out here."));
        SetSettings(panel);

        SetMain(BuildMain());
        // _run is set only here, after BuildMain has wired the grid events, so UpdateButtons must
        // cope with it being null before this line.
        _run = AddButton("Run", (_, _) => StartRun(), isDefault: true);
        AddButton("Close", (_, _) => Close(), isCancel: true);

        UpdateButtons();
        SetStatus("Pick what to read and set the limits, then click Run.");

        // Only flags the list as stale, and only when there is a result to be stale; nothing is
        // read again until the next run.
        _host.ModelChanged += (_, _) => _chrome.MarkStale(_result is not null);
        Closing += (_, e) =>
        {
            // While a run is going the window stays open; the close is refused and turned into a
            // request to cancel the run.
            if (_chrome.Running) { e.Cancel = true; _chrome.RequestCancel(); }
        };
        // handler too, for a window closed without the check's own Close button
        Closed += (_, _) => _host.Detach();
    }

    private UIElement BuildMain()
    {
        var root = new DockPanel();

        var legend = new Border
        {
            Background = Theme.Surface,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new TextBlock
            {
                Text = "Quick check only. Duct sizing must still be run for design. Check every number, and the limits behind it, before you rely on it.",
                Foreground = Theme.Warning, TextWrapping = System.Windows.TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
            },
        };
        DockPanel.SetDock(legend, Dock.Top);
        root.Children.Add(legend);
        DockPanel.SetDock(_chrome.Summary, Dock.Top);
        root.Children.Add(_chrome.Summary);
        DockPanel.SetDock(_chrome.Stale, Dock.Top);
        root.Children.Add(_chrome.Stale);
        DockPanel.SetDock(_notes, Dock.Top);
        root.Children.Add(_notes);

        // actions under the list, with local labels a senior engineer reads
        // without guessing: zoom to one duct, select the picked rows, copy
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var rowButtons = new List<Button>();
        _zoom = ReportChrome.RowButton(actions, rowButtons, "Zoom to",
            "Open a view that shows the duct, zoom to it and select it. View settings are never changed.",
            ZoomToSelected);
        _select = ReportChrome.RowButton(actions, rowButtons, "Select in model",
            "Select the ducts of the picked rows in Revit.", SelectRows);
        _copy = Theme.SmallButton("Copy table");
        // only the last action button of the row gets this gap to its left
        _copy.Margin = new Thickness(actions.Children.Count == 0 ? 0 : 4, 0, 0, 0);
        _copy.ToolTip = "Copy the whole list to the clipboard as tab-separated text. Paste it into Excel.";
        _copy.Click += (_, _) => CopyTable();
        actions.Children.Add(_copy);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        ReportChrome.Column(_grid, "System", nameof(DuctRowView.System), 130);
        ReportChrome.Column(_grid, "Size", nameof(DuctRowView.Size), 90);
        ReportChrome.Column(_grid, "CFM", nameof(DuctRowView.Cfm), 70);
        ReportChrome.Column(_grid, "FPM", nameof(DuctRowView.Fpm), 70);
        ReportChrome.Column(_grid, "Friction", nameof(DuctRowView.Friction), 80);
        ReportChrome.Column(_grid, "Over", nameof(DuctRowView.Over), 150);
        _grid.Margin = new Thickness(0, 8, 0, 0);
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        ReportChrome.ZoomShortcuts(_grid, ZoomToSelected, doubleClick: true);

        root.Children.Add(_grid);
        return root;
    }

    /// <summary>
    /// Checked in the order selection, view, model; with no radio checked the whole model is read.
    /// </summary>
    private DuctScope Scope => _scopeSelection.IsChecked == true ? DuctScope.Selection
        : _scopeView.IsChecked == true ? DuctScope.ActiveView
        : DuctScope.WholeModel;

    /// <summary>
    /// Returns false after telling the user; the limits are then not saved and no run starts.
    /// </summary>
    private bool ReadLimits(out DuctLimits limits)
    {
        if (
            DuctLimits.TryRead(_velocity.Text, _friction.Text, CultureInfo.CurrentCulture, out limits, out var wrong))
            return true;

        // The title depends only on whether the text from TryRead contains "velocity"
        // (case-sensitive); any other text is titled as a friction problem.
        Tell(wrong.Contains("velocity") ? "Check the velocity limit" : "Check the friction limit", wrong);
        return false;
    }

    private void StartRun()
    {
        // A second click or Enter during a run is ignored.
        if (_chrome.Running) return;
        // The licence is checked before the limits are read, so an unlicensed click neither saves
        // limits nor reaches the host.
        var licence = License.Current.Check(LicenseCheckPoint.Run, "Duct Velocity and Friction");
        if (!licence.Allowed)
        {
            TellUnlicensed(licence.Message);
            return;
        }

        if (!ReadLimits(out var limits)) return;

        // save the limits used before each run
        try { _settingsFile.WriteSection(SettingsSection, limits.ToJson()); }
        catch (Exception e) { Log.Error("Duct check limits not saved", e); }

        // Busy is set before UpdateButtons so Run, zoom, select and copy are all disabled while
        // the host works.
        _chrome.SetBusy(true, "Reading the model...");
        UpdateButtons();
        _host.Run(new DuctCheckRequest { Scope = Scope, Limits = limits, Progress = _chrome.OnProgress }, outcome =>
        {
            // Busy is cleared first on every outcome, whether cancelled, failed or done, so the
            // buttons come back in each case.
            _chrome.SetBusy(false);
            UpdateButtons();
            if (outcome.Cancelled)
            {
                SetStatus("Cancelled. The model was not changed.", Theme.Warning);
                return;
            }
            // A missing result counts as a failure even without an error text; the status then
            // falls back to a fixed message.
            if (outcome.Error is not null || outcome.Result is null)
            {
                SetStatus(outcome.Error ?? "The check did not finish.", Theme.Bad);
                TellFailed("Check did not finish", outcome.Error, "The check did not finish.");
                return;
            }

            _result = outcome.Result;
            ShowResult(_result);
            // Row count with grouping and a singular form: 1 row gives "1 duct", 1234 rows give
            // "1,234 ducts" in an English culture; Seconds is shown to one decimal place.
            SetStatus(_result.Rows.Count.ToString("#,0", CultureInfo.CurrentCulture)
                      + (_result.Rows.Count == 1 ? " duct" : " ducts")
                      + " over a limit, found in " + outcome.Seconds.ToString("0.0", CultureInfo.CurrentCulture)
                      + " s. Check each one in the model before you rely on this list.");
            Log.Info("Duct Velocity and Friction: " + DuctCheckEngine.Summary(_result));
        });
    }

    /// <summary>
    /// Rebuilds the summary, notes and grid from r, and hides the stale banner because the list now
    /// matches the model just read.
    /// </summary>
    private void ShowResult(DuctResult r)
    {
        _chrome.Summary.Text = DuctCheckEngine.Summary(r);
        _chrome.Stale.Visibility = Visibility.Collapsed;

        _notes.Children.Clear();
        foreach (var note in DuctCheckEngine.Notes(r))
            _notes.Children.Add(new TextBlock
                { Text = note, Foreground = Theme.Warning, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0) });
        // The all-clear note needs at least one duct checked; a scope in which nothing was checked
        // gets no such note.
        if (r.Rows.Count == 0 && r.Checked > 0)
            _notes.Children.Add(new TextBlock { Text = "No duct is over a limit.", Foreground = Theme.Good, Margin = new Thickness(0) });

        // Each result row is wrapped in a DuctRowView; the grid columns bind to its properties by
        // name.
        _grid.ItemsSource = r.Rows.Select(x => new DuctRowView(x)).ToList();
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Grid selection events can arrive before _run exists, so this returns until both _run and
        // _copy are set.
        if (_run is null || _copy is null) return;
        _run.IsEnabled = !_chrome.Running;
        // Zoom and select need at least one picked row and no run in progress.
        var any = _grid.SelectedItems.Count > 0 && !_chrome.Running;
        _zoom.IsEnabled = any;
        _select.IsEnabled = any;
        // Copy needs a result with at least one row and no run in progress.
        _copy.IsEnabled = _result is not null && _result.Rows.Count > 0 && !_chrome.Running;
    }

    private IEnumerable<DuctRowView> Picked() => _grid.SelectedItems.OfType<DuctRowView>();

    private void ZoomToSelected()
    {
        // Only the first picked row is zoomed to, even when several are selected.
        var row = Picked().FirstOrDefault();
        if (row is null) return;
        var id = row.Source.Item.Id;
        // Joins System and Size, dropping blank parts; for example "Supply 1" and "24x12" give
        // "Supply 1 24x12".
        var what = string.Join(" ", new[] { row.System, row.Size }.Where(t => !string.IsNullOrWhiteSpace(t)));
        _host.ZoomTo(id, message =>
        {
            // A null message means the zoom worked; only then is the window stepped aside and the
            // status names the duct, falling back to the id alone when both parts are blank. Any
            // other message is shown as a warning.
            if (message is null) NativeWindows.StepAside(this);
            SetStatus(message
                      ?? "Zoomed to duct " + (what.Length > 0 ? what + " (id " + id + ")" : id.ToString(CultureInfo.InvariantCulture)) + ".",
                message is null ? null : Theme.Warning);
        });
    }

    private void SelectRows()
    {
        // Ids are de-duplicated, so several rows of the same duct count once in the status.
        var ids = Picked().Select(r => r.Source.Item.Id).Distinct().ToList();
        if (ids.Count == 0) return;
        // As with zoom, a null message means success; for example 3 ids give "Selected 3 ducts in
        // Revit."
        _host.Select(ids, message =>
            SetStatus(message ?? "Selected " + ids.Count + " duct" + (ids.Count == 1 ? string.Empty : "s") + " in Revit.",
                message is null ? null : Theme.Warning));
    }

    private void CopyTable()
    {
        // Copies the whole last result, not only the picked rows; CopyText returns false when the
        // clipboard refuses the text.
        if (_result is null) return;
        SetStatus(CopyText(DuctCheckEngine.TableText(_result))
            ? "Copied the list. Paste it into Excel."
            : "Windows would not let the list be copied; try again.");
    }

}
