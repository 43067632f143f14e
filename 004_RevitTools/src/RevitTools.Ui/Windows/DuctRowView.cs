namespace RevitTools.Ui.Windows;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitTools.Core.DuctCheck;
using RevitTools.Ui.Hosting;

#if DUCTCHECKWINDOW_COPY // the older Duct Check window: the newer copy in src/RevitTools.Ui/Windows/DuctCheckWindow.cs is built
/// <summary>
/// Checks the sized ducts in the model against velocity limits by system.
/// Reads only; never changes a size, a route or a fitting.
/// A window rather than a ribbon form: a check is a table to read, and the
/// window can stay open while the designer changes a size in Revit and reruns.
/// </summary>
public sealed class DuctCheckWindow : ToolWindow
{
    private readonly IDuctCheckHost _host;
    private readonly ReportChrome _chrome;

    private readonly RadioButton _scopeSelection;
    private readonly RadioButton _scopeView;
    private readonly RadioButton _scopeModel;
    private readonly ComboBox _limits = new() { Width = 200 };

    private readonly DataGrid _grid = ReportChrome.Grid();
    private readonly Button _run;
    private readonly List<Button> _rowButtons = new();

    private DuctCheckResult? _result;
    private Button _copyButton = null!;

    public DuctCheckWindow(nint owner, IDuctCheckHost host)
        : base(owner, "Duct Check",
            "Checks the sized ducts in the model against your velocity limits, by system. Reads the model only; never changes it.",
            IconKind.DuctCheck, helpTopic: "duct-check")
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));

        // The title names the model behind the results, and the shell warns the
        // designer when Revit has moved on since the last check.
        WatchModel(_host, _host.ModelName);

        _chrome = new ReportChrome(Dispatcher, StartRun);

        _scopeSelection = ReportChrome.Radio("Current selection", "dc-scope");
        _scopeView = ReportChrome.Radio("Visible in this view", "dc-scope");
        _scopeModel = ReportChrome.Radio("Whole model", "dc-scope");
        _scopeModel.IsChecked = true;

        var settings = new StackPanel();
        settings.Children.Add(Theme.Section("What to check"));
        foreach (var r in new[] { _scopeSelection, _scopeView, _scopeModel }) settings.Children.Add(r);

        settings.Children.Add(Theme.Section("Limits per system"));
        _limits.ItemsSource = DuctCheckEngine.Presets.Select(t => t.Name).ToList();
        _limits.SelectedIndex = 0;
        settings.Children.Add(_limits);

        settings.Children.Add(Theme.Hint("Supply ducts are checked against the supply limit, return and exhaust against the return limit, and an outside air duct against the outside limit. Only duct placed in the current scope is checked. The sizes shown are the duct's area and perimeter converted to a width and a depth, so a round duct is shown as its equivalent, and a duct whose sections differ along the run shows '-'."));
        SetSettings(settings);

        SetMain(BuildMain());

        _run = AddButton("Run", (_, _) => StartRun(), primary: true);
        AddButton("Close", (_, _) => Close(), cancel: true);

        _limits.SelectionChanged += (_, _) =>
        {
            // A limit change does not need a fresh pass: the model is unchanged.
            if (_result != null) ShowResult(_result);
        };

        _grid.SelectionChanged += (_, _) => UpdateButtons();
        UpdateButtons();
        SetStatus("Pick what to check, then click Run.");

        _host.ModelChanged += (_, _) => _chrome.MarkStale(_result != null);

        Closing += (_, e) =>
        {
            if (_chrome.Running)
            {
                e.Cancel = true;
                _chrome.RequestCancel();
            }
        };

        Closed += (_, __) => _host.Detach();
    }

    private UIElement BuildMain()
    {
        var panel = new DockPanel();

        DockPanel.SetDock(_chrome.Summary, Dock.Top);
        panel.Children.Add(_chrome.Summary);

        DockPanel.SetDock(_chrome.Stale, Dock.Top);
        panel.Children.Add(_chrome.Stale);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        ReportChrome.RowButton(buttons, _rowButtons, "Select in model",
            "Select the ducts of the picked rows in Revit.", SelectRows);
        _copyButton = Theme.SmallButton("Copy table");
        _copyButton.Margin = new Thickness(buttons.Children.Count == 0 ? 0 : 4, 0, 0, 0);
        _copyButton.ToolTip = "Copy the whole table to the clipboard as tab-separated text. Paste it into Excel.";
        _copyButton.Click += (_, _) => CopyTable();
        buttons.Children.Add(_copyButton);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);

        ReportChrome.Column(_grid, "System", nameof(DuctRowView.System), 120);
        ReportChrome.Column(_grid, "Size", nameof(DuctRowView.Size), 80);
        ReportChrome.Column(_grid, "CFM", nameof(DuctRowView.Cfm), 70);
        ReportChrome.Column(_grid, "FPM", nameof(DuctRowView.Fpm), 60);
        ReportChrome.Column(_grid, "in WG/100 ft", nameof(DuctRowView.Friction), 95);
        ReportChrome.Column(_grid, "Over limit", nameof(DuctRowView.Over), 190);
        _grid.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(_grid);

        return panel;
    }

    // ---------------------------------------------------------------- run ---

    private DuctCheckScope Scope =>
        _scopeSelection.IsChecked == true ? DuctCheckScope.Selection :
        _scopeView.IsChecked == true ? DuctCheckScope.ActiveView : DuctCheckScope.WholeModel;

    private void StartRun()
    {
        if (_chrome.Running) return;

        var gate = RevitTools.Core.Licensing.License.Current.Check(RevitTools.Core.Licensing.LicenseCheckPoint.Ready, "Duct Check");
        if (!gate.Allowed) { TellUnlicensed(gate.Message); return; }

        _chrome.SetBusy(true, "Reading ducts...");
        UpdateButtons();

        _host.Run(new DuctCheckRequest { Scope = Scope, Progress = _chrome.OnProgress },
            outcome =>
            {
                _chrome.SetBusy(false, string.Empty);
                UpdateButtons();

                if (outcome.Cancelled)
                {
                    SetStatus("Cancelled. The model was not changed.", Theme.Warning);
                    return;
                }

                if (outcome.Error != null)
                {
                    SetStatus(outcome.Error, Theme.Bad);
                    TellFailed("Check did not finish", outcome.Error, "Check did not finish.");
                    return;
                }

                if (outcome.Result == null)
                {
                    SetStatus("Check did not finish.", Theme.Bad);
                    return;
                }

                _result = outcome.Result;
                ShowResult(_result);
                SetStatus($"{_result.Checked.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture)} ducts checked in {outcome.Seconds.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} s. Check the sizes against the model before you rely on them.");
            });
    }

    // ------------------------------------------------------------- result ---

    private void ShowResult(DuctCheckResult result)
    {
        var limits = DuctCheckEngine.Presets[Math.Max(0, _limits.SelectedIndex)];

        _chrome.Summary.Text = result.Checked == 0
            ? DuctCheckEngine.Summary(result, limits)
            : DuctCheckEngine.Caption(limits) + "  " + DuctCheckEngine.Summary(result, limits);
        _chrome.Stale.Visibility = Visibility.Collapsed;

        var rows = new List<DuctRowView>();
        foreach (var row in result.Rows)
        {
            rows.Add(new DuctRowView(row));
        }

        _grid.ItemsSource = rows;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        if (_run == null) return;

        _run.IsEnabled = !_chrome.Running;

        bool hasRows = _grid.SelectedItems.Count > 0;
        foreach (var row in _rowButtons) row.IsEnabled = hasRows && !_chrome.Running;
        _copyButton.IsEnabled = _result != null && !_chrome.Running && _result.Rows.Count > 0;
    }

    // ------------------------------------------------------------ actions ---

    private void SelectRows()
    {
        var ids = _grid.SelectedItems.OfType<DuctRowView>()
            .SelectMany(r => r.Source.ElementIds)
            .Distinct()
            .ToList();

        if (ids.Count == 0) return;

        _host.Select(ids, message => SetStatus(message ?? $"Selected {ids.Count} duct{(ids.Count == 1 ? "" : "s")} in Revit.", message == null ? null : Theme.Warning));
    }

    private void CopyTable()
    {
        if (_result == null || _result.Rows.Count == 0) return;

        bool copied = CopyText(DuctCheckEngine.TableText(_result));

        SetStatus(copied
            ? "Copied the table. Paste it into Excel."
            : "Windows would not let the table be copied; try again.");
    }
}
#endif

/// <summary>One checked duct as a line of the on-screen table.</summary>
public sealed class DuctRowView
{
    internal DuctRowView(DuctRow row)
    {
        Source = row;
        System = DuctCheckEngine.SystemText(row.Item);
        Size = row.Item.Size;
        Cfm = row.Item.Cfm.HasValue
            ? Math.Round(row.Item.Cfm.Value, MidpointRounding.AwayFromZero).ToString("#,0", CultureInfo.CurrentCulture)
            : "-";
        Fpm = DuctCheckEngine.FpmText(row.Item.VelocityFpm);
        Friction = DuctCheckEngine.FrictionText(row.Item.FrictionInWg);
        Over = DuctCheckEngine.Over(row);
    }

    internal DuctRow Source { get; }

    public string System { get; }

    public string Size { get; }

    public string Cfm { get; }

    public string Fpm { get; }

    public string Friction { get; }

    public string Over { get; }
}
