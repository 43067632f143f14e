/*
 * Reads a model's text and dimension types through IStyleCleanupHost, compares them with a
 * standard file and retypes instances to chosen standard types. On load it quietly reopens the
 * remembered standard, lists open documents and runs Analyze, which stores the inventory;
 * Reanalyze builds the analysis and per-type choices. Preview sends the choices and shows the
 * plan; Apply confirms and resends that request with the plan's fingerprint, asking again whenever
 * the result comes back replanned. Copy-in previews and copies missing standard types from another
 * open document the same way. Any change of choice or standard drops the plan, and _chrome.Running
 * blocks overlapping host calls.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Editing;
using RevitTools.Core.Json;
using RevitTools.Core.Licensing;
using RevitTools.Core.Popups;
using RevitTools.Core.Reports;
using RevitTools.Core.Styles;
using RevitTools.Core.Xlsx;
using RevitTools.Ui.Hosting;

namespace RevitTools.Ui.Windows;

/// <summary>Text and dimension types: map the non-standard ones to the office standard, preview, one undo step.</summary>
public sealed class StyleCleanupWindow : ToolWindow
{
    /// <summary>
    /// Sentinel first entry of the target list; SetTarget turns it into a null target with the
    /// UserLeaveAsIs rule, and PickedChanged falls back to it when the current target is not among
    /// the offered names.
    /// </summary>
    const string Leave = "(leave as is)";

    /// <summary>
    /// Does the model work (read, preview, apply, copy-in, select, zoom, reload) and hands results
    /// back through callbacks; its ModelChanged event is unsubscribed and Detach is called when the
    /// window closes.
    /// </summary>
    readonly IStyleCleanupHost _host;
    readonly SettingsFile _settingsFile;
    /// <summary>
    /// Read once from the styleCleanup section of the settings file; StandardFile and
    /// LastExportFolder change while the window is open and TrySaveSettings writes the whole object
    /// back to that section.
    /// </summary>
    readonly StyleCleanupSettings _settings;
    /// <summary>
    /// Shared report pieces: summary text, stale banner, busy overlay, progress sink and the
    /// Running flag that the analyze, preview, apply, copy and source actions check before
    /// starting.
    /// </summary>
    readonly ReportChrome _chrome;
    readonly Button _analyze;
    readonly Button _preview;
    readonly Button _apply;
    readonly Button _exportAnalysis;
    readonly Button _exportDry;
    readonly Button _exportResult;
    readonly Button _reload;
    readonly ComboBox _target = new() { Margin = new Thickness(0, 0, 0, 4) };
    readonly TextBlock _pickText = Theme.Hint("Pick non-standard types in the Types grid to change their target.");
    readonly TabControl _tabs = new();
    readonly TabItem _typesTab = new() { Header = "Types" };
    readonly TabItem _previewTab = new() { Header = "Preview" };
    readonly TabItem _viewsTab = new() { Header = "Per view" };
    readonly TabItem _copyTab = new() { Header = "Copy in" };
    readonly DataGrid _typesGrid = ReportChrome.Grid();
    readonly DataGrid _mapGrid = ReportChrome.Grid();
    readonly DataGrid _changeGrid = ReportChrome.Grid();
    readonly DataGrid _viewGrid = ReportChrome.Grid();
    readonly DataGrid _copyGrid = ReportChrome.Grid();
    readonly ComboBox _statusFilter = new() { MinWidth = 120, Margin = new Thickness(0, 0, 8, 4) };
    readonly ComboBox _kindFilter = new() { MinWidth = 150, Margin = new Thickness(0, 0, 8, 4) };
    readonly TextBox _textFilter = new() { MinWidth = 140, Margin = new Thickness(0, 0, 8, 4) };
    readonly ComboBox _changeFilter = new() { MinWidth = 120, Margin = new Thickness(0, 0, 8, 4) };
    readonly ComboBox _sources = new() { Margin = new Thickness(0, 0, 0, 4) };
    readonly TextBlock _copyText = Theme.Hint(string.Empty);
    readonly TextBlock _standardText = Theme.Hint("No standard loaded.");
    /// <summary>
    /// Empty until a file loads; with no types in it ShowTypes notes that nothing is proposed and
    /// CopyIn refuses to run.
    /// </summary>
    StyleStandard _standard = new();
    /// <summary>
    /// An empty string means no file is loaded; AddSelected, SaveMappings and ShowStandardText test
    /// its length, and its extension decides whether SaveTarget needs a new JSON path.
    /// </summary>
    string _standardPath = "";
    /// <summary>
    /// Inventory from the last successful Analyze; the analysis below is rebuilt from it by
    /// Reanalyze and SaveMappings without another model read.
    /// </summary>
    StyleInventory? _inventory;
    StyleAnalysis? _analysis;
    /// <summary>
    /// Run metadata from the latest host outcome; Save uses its model name and time for the default
    /// export file name.
    /// </summary>
    RunContext _context = new();
    /// <summary>
    /// Current target per source type id, holding both the planner's proposals and user picks; only
    /// UserChoice and UserLeaveAsIs entries survive Reanalyze.
    /// </summary>
    Dictionary<long, MappingChoice> _choices = [];
    /// <summary>
    /// _plan and _request come from the same successful Preview; _result is set only once Apply
    /// returns, and while it is set Apply stays disabled until a new Preview replaces the plan.
    /// </summary>
    StylePlan? _plan;
    StyleRequest? _request;
    StyleApplyResult<StylePlan>? _result;
    /// <summary>
    /// Copy-in state mirrors the plan fields above: CopyIn only applies a previewed, not yet
    /// applied plan whose request names the source picked now.
    /// </summary>
    CopyInPlan? _copyPlan;
    CopyInRequest? _copyRequest;
    StyleApplyResult<CopyInPlan>? _copyResult;
    RunContext _copyContext = new();
    /// <summary>
    /// Collapsed, the summary shows three lines of 18 units each (54 in all) until Show all lifts
    /// its MaxHeight; UpdateSummaryMore and the toggle in BuildMain both use these values.
    /// </summary>
    const int SummaryLines = 3;
    const string ShowAll = "Show all";
    const string ShowLess = "Show less";
    readonly Button _summaryMore = Theme.SmallButton(ShowAll);
    const double SummaryLineHeight = 18;

    public StyleCleanupWindow(nint owner, IStyleCleanupHost host, SettingsFile? settings = null)
        : base(owner, "Style Cleanup",
            "Maps non-standard text and dimension types to the office standard. Every change is previewed and "
            + "confirmed, runs as one undo step and skips what other users own. No type is ever deleted: purge "
            + "unused types with Revit's Purge Unused.",
            IconKind.StyleCleanup, 340.0, "style-cleanup")
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        WatchModel(_host, _host.Setup.ModelName);
        SearchBox = _textFilter;
        _settingsFile = settings ?? SettingsFile.Default;
        _settings = StyleCleanupSettings.FromJson(_settingsFile.ReadSection("styleCleanup"));
        _chrome = new ReportChrome(Dispatcher, Analyze);

        // Both panels are built before the button fields are assigned; UpdateButtons reads every
        // button field, so it is called only at the end of the constructor.
        SetSettings(BuildSettings());
        SetMain(BuildMain());
        _analyze = AddButton("Analyze", (_, _) => Analyze(), false);
        _preview = AddButton("Preview", (_, _) => Preview(), true);
        _apply = AddButton("Apply...", (_, _) => Apply(), false);
        _exportAnalysis = AddExport("Export analysis...", (_, _) => ExportAnalysis());
        _exportDry = AddExport("Export dry run...", (_, _) => ExportPlan(false));
        _exportResult = AddExport("Export result...", (_, _) => ExportPlan(true));
        _reload = AddButton("Reload Latest", (_, _) => ReloadLatest(), false);
        AddButton("Close", (_, _) => Close(), false, isCancel: true);
        _reload.ToolTip = "Reload Latest from central (only when you click it). Text and dimensions out of date "
            + "with central are skipped until then.";
        // Shown only when the host reports a workshared model.
        _reload.Visibility = _host.Setup.Workshared ? Visibility.Visible : Visibility.Collapsed;
        _host.ModelChanged += OnModelChanged;
        Closing += (_, e) =>
        {
            // Closing during a run is refused and the run is asked to cancel instead, so the
            // window stays open until it is closed again.
            if (_chrome.Running) { e.Cancel = true; _chrome.RequestCancel(); }
        };
        // Order on close: stop listening to model changes, persist settings, then release the
        // host.
        Closed += (_, _) => { _host.ModelChanged -= OnModelChanged; TrySaveSettings(); _host.Detach(); };
        // Opening is quiet: an unreadable remembered standard shows its problem in the standard
        // text instead of a popup. Analyze then runs, so the Types grid fills without a click.
        Loaded += (_, _) => { LoadStandardFrom(_settings.StandardFile, quiet: true); RefreshSources(); Analyze(); };
        // Sets the initial enabled state now that every button field is assigned.
        UpdateButtons();
    }

    // ---- settings: everything configured before a run ----

    UIElement BuildSettings()
    {
        // stack holds what is always visible (standard, target picking); more holds the editing,
        // copy-in and help sections, placed in the Expander added at the end.
        var stack = new StackPanel();
        var more = new StackPanel();
        stack.Children.Add(Theme.Section("Your office standard"));
        stack.Children.Add(_standardText);
        var standard = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        SmallButton(standard, "Open standard...", "Open the office standard file (JSON, or an .xlsx with Kind, Name, "
            + "Font, Size... columns). It can be on a shared network path.", OpenStandard);
        stack.Children.Add(standard);

        // The target list and its hint are filled by PickedChanged whenever the Types grid
        // selection changes.
        stack.Children.Add(Theme.Section("Change the picked types to"));
        stack.Children.Add(_pickText);
        stack.Children.Add(_target);
        var targetRow = new WrapPanel();
        SmallButton(targetRow, "Set target", "Map the picked types to the standard type chosen above.", SetTarget);
        // Stores a null target with UserLeaveAsIs, which Reanalyze keeps and SaveMappings writes
        // as a null mapping.
        SmallButton(targetRow, "Leave as is", "Do not change the picked types.", () => SetChoice(null, ProposalRule.UserLeaveAsIs));
        // Recomputes the planner's default for each picked type (ResetChoice), replacing a user
        // pick.
        SmallButton(targetRow, "Use the suggestion", "Go back to the standard type Setwise suggested.", ResetChoice);
        stack.Children.Add(targetRow);
        stack.Children.Add(Theme.Hint(
            "How Setwise suggests a standard type: a mapping you saved first, then the same name (ignoring "
            + "\"Copy 1\" and the order of the words), then the same settings, then the closest font and size of the "
            + "same kind. A linear dimension type is only ever offered linear types, a spot elevation type only spot "
            + "elevation types."));

        var make = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        SmallButton(make, "New from selected types...", "Make a new standard from the types picked in the Types "
            + "grid (for example the types of this model that are your standard).", NewFromSelected);
        SmallButton(make, "Add selected to standard", "Add the picked types to the loaded standard file and save it.", AddSelected);
        SmallButton(make, "Save mappings to standard", "Save the current target of every non-standard type in the "
            + "standard file, so the next project reuses it.", SaveMappings);
        // These edits go through LoadForEdit and SaveTarget, so a workbook standard is saved as a
        // separate JSON file.
        more.Children.Add(Theme.Section("Edit the standard"));
        more.Children.Add(make);
        more.Children.Add(Theme.Hint(
            "The standard lists the office's text and dimension types by name and key properties (font, size, "
            + "width factor, bold, italic, underline, background, arrowhead; for dimensions the style kind, "
            + "tick mark and units format). It is a file outside the model, never stored in it."));

        more.Children.Add(Theme.Section("Copy standard types in"));
        more.Children.Add(Theme.Label("From an open template or project"));
        more.Children.Add(_sources);
        var copyRow = new WrapPanel();
        SmallButton(copyRow, "Refresh list", "List the projects and templates open in this Revit session.", RefreshSources);
        // Both copy buttons go through CopyIn: the first computes a preview, the second only
        // confirms a preview already made for the same source.
        SmallButton(copyRow, "Preview copy", "Show which missing standard types would be copied in, and which are "
            + "skipped because the name exists here.", () => CopyIn(apply: false));
        SmallButton(copyRow, "Copy in...", "Copy the missing standard types in (new types only; an existing type of "
            + "the same name is never overwritten).", () => CopyIn(apply: true));
        SmallButton(copyRow, "New standard from it...", "Make a new standard from every text and dimension type of "
            + "the picked document.", NewFromSource);
        more.Children.Add(copyRow);
        more.Children.Add(_copyText);
        more.Children.Add(Theme.Hint(
            "Creates types only. A type whose name is already in this model is listed and skipped, "
            + "never changed."));

        more.Children.Add(Theme.Section("Preview, then Apply"));
        more.Children.Add(Theme.Hint(
            "Preview lists every text note and dimension that changes type, per view and sheet, and every skip: owned "
            + "by another user, out of date with central (Reload Latest), or inside a group (edit the group). "
            + "Apply asks to confirm, re-checks the model and runs as one undo step. Old types stay in the model "
            + "with no instances; remove them with Revit's Purge Unused if you want."));

        var moreHeader = new StackPanel();
        moreHeader.Children.Add(new TextBlock { Text = "More options", FontWeight = FontWeights.SemiBold });
        moreHeader.Children.Add(new TextBlock
        {
            Text = "Copy standard types in from another model or template, edit the standard, what Preview and Apply do",
            Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new Expander
        {
            Header = moreHeader,
            Content = more,
            Margin = new Thickness(0, 12, 0, 0),
        });
        return stack;
    }

    static void SmallButton(Panel panel, string text, string tip, Action click)
    {
        // Shared factory for the small settings buttons: tooltip, right margin of 4 and a click
        // handler that ignores the event arguments.
        var button = Theme.SmallButton(text);
        button.ToolTip = tip;
        button.Margin = new Thickness(0, 0, 4, 0);
        button.Click += (_, _) => click();
        panel.Children.Add(button);
    }

    void UpdateSummaryMore()
    {
        // Decides whether the Show all / Show less button is needed. It stays visible while the
        // summary is expanded (MaxHeight infinite) so it can be collapsed again; otherwise it
        // shows only when the text needs more than three lines.
        var s = _chrome.Summary;
        var full = s.Text ?? string.Empty;
        var showingAll = double.IsInfinity(s.MaxHeight);
        // Measure the un-clipped text using the same font/width as the live TextBlock.
        var measure = new TextBlock
        {
            Text = full, FontFamily = s.FontFamily, FontSize = s.FontSize,
            FontWeight = s.FontWeight, FontStyle = s.FontStyle,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = s.LineHeight, LineStackingStrategy = s.LineStackingStrategy,
        };
        // The throwaway TextBlock copies the live summary's font, line and formatting settings so
        // its measured height matches what the summary would need without the MaxHeight clip.
        TextOptions.SetTextFormattingMode(measure, TextOptions.GetTextFormattingMode(s));
        // Measured at the live width with unbounded height; Math.Max keeps the width at least 1
        // before the first layout, when ActualWidth is 0.
        measure.Measure(new Size(Math.Max(1, s.ActualWidth), double.PositiveInfinity));
        // Two tests: more than three explicit lines (text with three newlines splits into 4
        // parts), or, once laid out, a wrapped height above 54 plus 0.5 for rounding. At width 0
        // the height test is skipped, since a width-1 measure would report a far taller block.
        var wrapped = full.Split('\n').Length > SummaryLines
            || (s.ActualWidth > 0 && measure.DesiredSize.Height > SummaryLines * SummaryLineHeight + 0.5);
        _summaryMore.Visibility = showingAll || wrapped ? Visibility.Visible : Visibility.Collapsed;
    }

    UIElement BuildMain()
    {
        // Main area: summary with its toggle and the stale banner on top, then the four tabs, with
        // the busy overlay placed over everything.
        var grid = new Grid();
        var block = new DockPanel();
        // 54 units: the collapsed height the toggle below switches back to.
        var summaryLine = SummaryLines * SummaryLineHeight;
        _chrome.Summary.LineHeight = SummaryLineHeight;
        // BlockLineHeight makes every line exactly 18 units, so a MaxHeight of 54 cuts after the
        // third line and the ellipsis marks the cut.
        _chrome.Summary.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        _chrome.Summary.MaxHeight = summaryLine;
        _chrome.Summary.TextTrimming = TextTrimming.CharacterEllipsis;
        _summaryMore.HorizontalAlignment = HorizontalAlignment.Left;
        _summaryMore.Margin = new Thickness(0, 0, 0, 4);
        _summaryMore.Visibility = Visibility.Collapsed;
        _summaryMore.Click += (_, _) =>
        {
            // Flips between the 54-unit cap and no cap, with the label to match; the button's
            // visibility is re-tested on the next SizeChanged.
            var showingAll = double.IsInfinity(_chrome.Summary.MaxHeight);
            _chrome.Summary.MaxHeight = showingAll ? summaryLine : double.PositiveInfinity;
            _summaryMore.Content = showingAll ? ShowAll : ShowLess;
        };
        // Wrapping depends on width, so every resize of the summary re-tests whether the toggle is
        // needed.
        _chrome.Summary.SizeChanged += (_, _) => UpdateSummaryMore();

        var summaryWrap = new StackPanel();
        summaryWrap.Children.Add(_chrome.Summary);
        summaryWrap.Children.Add(_summaryMore);
        DockPanel.SetDock(summaryWrap, Dock.Top);
        block.Children.Add(summaryWrap);
        // Made visible by OnModelChanged and hidden again by a successful Analyze or by ShowPlan.
        DockPanel.SetDock(_chrome.Stale, Dock.Top);
        block.Children.Add(_chrome.Stale);

        var filters = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var bar = new WrapPanel();
        bar.Children.Add(new TextBlock { Text = "Status", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Muted, Margin = new Thickness(0, 0, 4, 0) });
        bar.Children.Add(_statusFilter);
        bar.Children.Add(new TextBlock { Text = "Kind", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Muted, Margin = new Thickness(0, 0, 4, 0) });
        bar.Children.Add(_kindFilter);
        bar.Children.Add(new TextBlock { Text = "Text", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Muted, Margin = new Thickness(0, 0, 4, 0) });
        bar.Children.Add(_textFilter);
        // These exact strings are what ShowTypes compares: status against each row's StatusText,
        // kind as Text versus any other kind.
        ReportChrome.Fill(_statusFilter, ["All", "Standard", "Non-standard", "Unused"]);
        ReportChrome.Fill(_kindFilter, ["All", "Text", "Dimension"]);
        // Every filter change rebuilds the grid rows; ShowTypes restores the selection by type id
        // afterwards.
        _statusFilter.SelectionChanged += (_, _) => ShowTypes();
        _kindFilter.SelectionChanged += (_, _) => ShowTypes();
        _textFilter.TextChanged += (_, _) => ShowTypes();
        DockPanel.SetDock(bar, Dock.Top);
        filters.Children.Add(bar);

        var rowActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var typesButtons = new List<Button>();
        // The row count comes from the grid's selection; CopyTypeRows returns false when the
        // clipboard text was not set.
        ReportChrome.RowButton(rowActions, typesButtons, "Copy rows", "Copy the picked rows (tab-separated).",
            () => SetStatus(CopyTypeRows()
                ? "Copied " + _typesGrid.SelectedItems.Count + " rows." : "The clipboard is busy; try again."));
        ReportChrome.RowButton(rowActions, typesButtons, "Select instances", "Add every text note or dimension of the "
            + "picked types to the Revit selection.", SelectTypeInstances);
        DockPanel.SetDock(rowActions, Dock.Bottom);
        filters.Children.Add(rowActions);

        // Type columns share the width by star weights 0.7, 1.2, 1.3, 1.1 and 1.5 (5.8 in all), so
        // Why gets about 26% of the star width; Status never shrinks below the width of the
        // non-standard status title.
        FitColumn(ReportChrome.Column(_typesGrid, "Status", nameof(StyleTypeGridRow.Status), 0), 0.7,
            ColumnRules.TextWidth(StyleAnalysisRow.StatusTitle(StyleStatus.NonStandard)));
        FitColumn(ReportChrome.Column(_typesGrid, "Type", nameof(StyleTypeGridRow.Name), 0), 1.2, 64);
        FitColumn(ReportChrome.Column(_typesGrid, "Properties", nameof(StyleTypeGridRow.Properties), 0), 1.3, 64);
        FitColumn(ReportChrome.Column(_typesGrid, "Target", nameof(StyleTypeGridRow.Target), 0), 1.1, 64);
        FitColumn(ReportChrome.Column(_typesGrid, "Why", nameof(StyleTypeGridRow.Why), 0), 1.5, 64);

        // The why is long and the grid does not wrap a cell, so each picked type's full reason shows below it.
        var details = new FrameworkElementFactory(typeof(TextBlock));
        // Bound by name to StyleTypeGridRow.Details; with VisibleWhenSelected below, only picked
        // rows grow to show it.
        details.SetBinding(TextBlock.TextProperty, new Binding(nameof(StyleTypeGridRow.Details)));
        details.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        details.SetValue(TextBlock.ForegroundProperty, Theme.Muted);
        details.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 6));
        _typesGrid.RowDetailsTemplate = new DataTemplate { VisualTree = details };
        _typesGrid.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
        // Copy command sources such as Ctrl+C are caught in the preview phase and marked handled,
        // so the grid's own copy never runs and the clipboard gets the same tab-separated layout
        // as Copy rows, headers included.
        CommandManager.AddPreviewExecutedHandler(_typesGrid, (_, e) =>
        {
            if (e.Command == ApplicationCommands.Copy) { if (!CopyTypeRows()) SetStatus("The clipboard is busy; try again."); e.Handled = true; }
        });
        // Each selection change re-fills the target list for the new pick.
        _typesGrid.SelectionChanged += (_, _) => PickedChanged();
        filters.Children.Add(_typesGrid);
        _typesTab.Content = filters;

        var planArea = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        // Map grid and change grid split the height 2:3 around the auto-height filter bar, e.g.
        // 500 spare units give 200 and 300.
        planArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        planArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        planArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        // The map Status column width is measured from this string.
        var mapWidth = ColumnRules.TextWidth("Map (nothing can change)");
        ReportChrome.Column(_mapGrid, "Status", nameof(StyleMappingRow.Status), mapWidth);
        ReportChrome.Column(_mapGrid, "Kind", nameof(StyleMappingRow.KindText), 130);
        ReportChrome.Column(_mapGrid, "From type", nameof(StyleMappingRow.FromName), 170);
        ReportChrome.Column(_mapGrid, "To standard type", nameof(StyleMappingRow.TargetName), 170);
        ReportChrome.Column(_mapGrid, "Instances", nameof(StyleMappingRow.Instances), 66);
        ReportChrome.Column(_mapGrid, "Change", nameof(StyleMappingRow.Changes), 60);
        ReportChrome.Column(_mapGrid, "Skipped", nameof(StyleMappingRow.Skipped), 60);
        ReportChrome.Column(_mapGrid, "Refused", nameof(StyleMappingRow.Refused), 60);
        ReportChrome.Column(_mapGrid, "Views", nameof(StyleMappingRow.Views), 64);
        ReportChrome.Column(_mapGrid, "Problem", nameof(StyleMappingRow.Problem), 300);
        Grid.SetRow(_mapGrid, 0);
        planArea.Children.Add(_mapGrid);

        var showBar = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        showBar.Children.Add(new TextBlock { Text = "Show", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Muted, Margin = new Thickness(0, 0, 4, 0) });
        showBar.Children.Add(_changeFilter);
        // These strings must match the change status names, since ShowChanges compares them with
        // Status.ToString().
        ReportChrome.Fill(_changeFilter, ["All", "Change", "Skipped", "Refused"]);
        _changeFilter.SelectionChanged += (_, _) => ShowChanges();
        var changeButtons = new List<Button>();
        var changeActions = new StackPanel { Orientation = Orientation.Horizontal };
        ReportChrome.RowButton(changeActions, changeButtons, "Zoom to", "Open an existing view that shows the "
            + "element, zoom and select it.", ZoomToChange);
        // Double-click and the zoom shortcuts on the change grid run the same ZoomToChange as the
        // button.
        ReportChrome.ZoomShortcuts(_changeGrid, ZoomToChange, doubleClick: true);
        ReportChrome.RowButton(changeActions, changeButtons, "Select in model", "Add the picked rows' elements "
            + "to the Revit selection.", SelectChanges);
        ReportChrome.RowButton(changeActions, changeButtons, "Copy rows", "Copy the picked rows (tab-separated).",
            () => SetStatus(ReportChrome.Copy(_changeGrid)
                ? "Copied " + _changeGrid.SelectedItems.Count + " rows." : "The clipboard is busy; try again."));
        showBar.Children.Add(changeActions);
        Grid.SetRow(showBar, 1);
        planArea.Children.Add(showBar);
        var changeWidth = ColumnRules.TextWidth("Not applied");
        ReportChrome.Column(_changeGrid, "Status", nameof(StyleChangeGridRow.Status), changeWidth);
        ReportChrome.Column(_changeGrid, "Element id", nameof(StyleChangeGridRow.Id), 80);
        ReportChrome.Column(_changeGrid, "Element", nameof(StyleChangeGridRow.What), 80);
        ReportChrome.Column(_changeGrid, "Old type", nameof(StyleChangeGridRow.From), 160);
        ReportChrome.Column(_changeGrid, "New type", nameof(StyleChangeGridRow.To), 160);
        ReportChrome.Column(_changeGrid, "View", nameof(StyleChangeGridRow.View), 170);
        ReportChrome.Column(_changeGrid, "View kind", nameof(StyleChangeGridRow.ViewKind), 90);
        ReportChrome.Column(_changeGrid, "Sheets", nameof(StyleChangeGridRow.Sheets), 90);
        ReportChrome.Column(_changeGrid, "Reason", nameof(StyleChangeGridRow.Reason), 260);
        ReportChrome.Column(_changeGrid, "Owner", nameof(StyleChangeGridRow.Owner), 100);
        Grid.SetRow(_changeGrid, 2);
        planArea.Children.Add(_changeGrid);
        _previewTab.Content = planArea;

        ReportChrome.Column(_viewGrid, "View", nameof(StyleViewRow.ViewName), 220);
        ReportChrome.Column(_viewGrid, "View kind", nameof(StyleViewRow.ViewKind), 110);
        ReportChrome.Column(_viewGrid, "Sheets", nameof(StyleViewRow.Sheets), 140);
        ReportChrome.Column(_viewGrid, "Change", nameof(StyleViewRow.Changes), 70);
        ReportChrome.Column(_viewGrid, "Skipped", nameof(StyleViewRow.Skipped), 70);
        ReportChrome.Column(_viewGrid, "Refused", nameof(StyleViewRow.Refused), 70);
        _viewsTab.Content = new Border { Margin = new Thickness(0, 4, 0, 0), Child = _viewGrid };

        ReportChrome.Column(_copyGrid, "Action", nameof(CopyInRow.ActionText), 140);
        ReportChrome.Column(_copyGrid, "Kind", nameof(CopyInRow.KindText), 140);
        ReportChrome.Column(_copyGrid, "Standard type", nameof(CopyInRow.Name), 200);
        ReportChrome.Column(_copyGrid, "Reason", nameof(CopyInRow.Reason), 480);
        _copyTab.Content = new Border { Margin = new Thickness(0, 4, 0, 0), Child = _copyGrid };

        _tabs.Items.Add(_typesTab);
        _tabs.Items.Add(_previewTab);
        _tabs.Items.Add(_viewsTab);
        _tabs.Items.Add(_copyTab);
        block.Children.Add(_tabs);

        grid.Children.Add(block);
        // The busy overlay is added to the same grid cell after the content, so it is drawn on top
        // of it.
        grid.Children.Add(_chrome.Busy);
        return grid;
    }

    // ---- standard ----

    /// <summary>Load a standard file for use: tolerant of bad rows, but stops on a bad standard.</summary>
    void LoadStandardFrom(string path, bool quiet)
    {
        // A blank path leaves the current standard and choices as they are and only refreshes the
        // standard text.
        if (string.IsNullOrWhiteSpace(path)) { ShowStandardText(); return; }
        try
        {
            // LoadForUse keeps going past bad rows, listing them in RowProblems, but throws
            // StandardRefusedException for a standard it will not use; nothing below runs unless
            // it returns.
            var loaded = StyleStandard.LoadForUse(path);
            _standard = loaded;
            _standardPath = path;
            // The remembered path changes only after a successful load, so a file that fails
            // leaves the previous one in settings.
            _settings.StandardFile = path;
            TrySaveSettings();
            // Choices made against the old standard are dropped; AddSelected and SaveMappings hold
            // the old dictionary and put it back afterwards.
            ResetChoices();
            ShowStandardText();
            // Row problems become a popup only when the user opened the file; quiet loads show
            // them through ShowStandardText.
            if (!quiet && loaded.RowProblems.Count > 0)
            {
                Warn((loaded.RowProblems.Count == 1
                    ? "1 row of the standard was left out"
                    : loaded.RowProblems.Count + " rows of the standard were left out"),
                    "The other rows loaded. Fix these rows in Excel, then open the standard again.",
                    string.Join("\n", loaded.RowProblems));
            }
        }
        catch (StandardRefusedException ex)
        {
            Log.Warn("Style standard refused (" + ex.Problems.Count + " problems): " + path);
            if (!quiet)
            {
                Tell("Standard not opened", "It lists a type twice or maps a type twice. Fix these in the file, "
                    + "then open it again. Nothing was changed.", PopupKind.Warning,
                    string.Join("\n", ex.Problems) + "\n" + path);
            }
            // Refused: _standard and _standardPath are untouched, so the problem line is shown
            // above the description of the standard still in use.
            ShowStandardText($"The standard {Path.GetFileName(path)} was not opened: " + string.Join(" ", ex.Problems));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or XlsxException)
        {
            Log.Warn("Style standard not loaded (" + ex.Message + "): " + path);
            if (!quiet)
            {
                Tell("Standard file not loaded", "Check the file, then open it again.", PopupKind.Warning,
                    ex.Message + "\n" + path);
            }
            // In a quiet load the read error becomes the standard text; after a popup the text
            // only describes the standard still in use.
            ShowStandardText(quiet ? $"The last standard file ({path}) could not be read: {ex.Message}" : null);
        }
    }

    /// <summary>
    /// Caps a note at 180 characters: a 200-character note keeps its first 177, trailing spaces
    /// trimmed, plus "...".
    /// </summary>
    static string Short(string note) => note.Length <= 180 ? note : note[..177].TrimEnd() + "...";

    void ShowStandardText(string? problem = null)
    {
        // A prompt when no file is loaded; otherwise the office name (or file name without
        // extension when Office is empty) with text, dimension and mapping counts. A given problem
        // goes first; a loaded file's left-out rows go first only when no problem is given.
        var text = _standardPath.Length == 0
            ? "No standard loaded. Open your office standard file, or make one: pick this model's standard types "
              + "in the Types grid and click New from selected types."
            : $"\"{(_standard.Office.Length > 0 ? _standard.Office : Path.GetFileNameWithoutExtension(_standardPath))}\": "
              + $"{_standard.Types.Count(t => t.Kind == StyleKind.Text)} text and "
              + $"{_standard.Types.Count(t => t.Kind == StyleKind.Dimension)} dimension types, "
              + $"{_standard.Mappings.Count} saved mappings.\nFile: " + Path.GetFileName(_standardPath);
        if (problem is not null) text = problem + "\n" + text;
        var skipped = _standardPath.Length > 0 ? _standard.RowProblems.Count : 0;
        if (problem is null && skipped > 0)
        {
            text = skipped + (skipped == 1 ? " row left out: " : " rows left out: ")
                + string.Join(" ", _standard.RowProblems) + "\n" + text;
        }
        _standardText.Text = text;
        _standardText.ToolTip = _standardPath.Length > 0 ? _standardPath : null;
        // Muted only with neither a problem nor a left-out row; either one turns the text to the
        // bad colour.
        _standardText.Foreground = problem is null && skipped == 0 ? Theme.Muted : Theme.Bad;
    }

    void OpenStandard()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open office standard",
            Filter = "Style standard (*.json;*.xlsx)|*.json;*.xlsx|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        // Starts in the current file's folder, else the default standards folder, and only when
        // that folder exists.
        var folder = _standardPath.Length > 0 ? Path.GetDirectoryName(_standardPath) : StyleStandard.DefaultFolder;
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) dialog.InitialDirectory = folder;
        if (dialog.ShowDialog(this) != true) return;
        LoadStandardFrom(dialog.FileName, quiet: false);
        // Reanalyze runs even when the load failed; with no inventory yet it only updates buttons.
        Reanalyze();
    }

    /// <summary>
    /// Turns a column into a star column with the given share and minimum, lifting any maximum
    /// width.
    /// </summary>
    static void FitColumn(DataGridColumn column, double share, double min)
    {
        column.MinWidth = min;
        column.MaxWidth = double.PositiveInfinity;
        column.Width = new DataGridLength(share, DataGridLengthUnitType.Star);
    }

    bool CopyTypeRows()
    {
        // Tab-separated text with a header line, then one line per picked row in grid order; lines
        // end in CRLF, including the last.
        string[] headers = ["Status", "Kind", "Type", "Properties", "Instances", "Views", "Where used", "Target",
            "Chosen by", "Why", "Differs from standard"];
        var lines = new List<string> { string.Join("\t", headers) };
        var rows = _typesGrid.SelectedItems.OfType<StyleTypeGridRow>().ToList();
        var order = (_typesGrid.ItemsSource as IEnumerable<StyleTypeGridRow>)?.ToList();
        if (order is not null)
        {
            // SelectedItems lists rows in picking order; sorting by position in ItemsSource
            // restores grid order, so rows picked 5th then 2nd are copied as 2nd then 5th.
            rows = [.. rows.OrderBy(r => order.IndexOf(r))];
        }
        foreach (var row in rows)
        {
            object?[] cells = [row.Status, row.Kind, row.Name, row.Properties, row.Instances, row.Views,
                row.WhereUsed, row.Target, row.ChosenBy, row.Why, row.Differs];
            // Cells are formatted with the invariant culture, and tabs and line breaks become
            // spaces, so no cell splits a column or a line when pasted.
            lines.Add(string.Join("\t", cells.Select(c => (Convert.ToString(c, CultureInfo.InvariantCulture) ?? string.Empty)
                .Replace("\t", " ").Replace("\r", " ").Replace("\n", " "))));
        }
        return CopyText(string.Join("\r\n", lines) + "\r\n");
    }

    /// <summary>
    /// Includes standard types too; PickedChanged and SetChoice filter those out themselves.
    /// </summary>
    List<StyleType> PickedTypes() => [.. _typesGrid.SelectedItems.OfType<StyleTypeGridRow>().Select(r => r.Row.Type)];

    string? AskSavePath(string title, string name)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = "Style standard (*.json)|*.json",
            FileName = name,
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = ".json",
        };
        try
        {
            // The default standards folder is created first so the dialog can open there; a
            // failure is only logged and the dialog keeps its own start folder.
            Directory.CreateDirectory(StyleStandard.DefaultFolder);
            dialog.InitialDirectory = StyleStandard.DefaultFolder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("Standards folder: " + ex.Message); }
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>The standard file to save to: the loaded JSON, or a new JSON beside the loaded workbook.</summary>
    string? SaveTarget()
    {
        // A JSON standard saves back to its own path. A workbook is never written, so the user
        // picks a JSON path proposed from the workbook's base name (Office.xlsx becomes
        // Office.json); cancelling returns null and nothing is saved.
        if (!_standardPath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) return _standardPath;
        Tell("Save the standard as a JSON file", "This standard was imported from a workbook, which Setwise never "
            + "writes to. Pick a name for the JSON standard file to save it as.", PopupKind.Info);
        return AskSavePath("Save the office standard", Path.GetFileNameWithoutExtension(_standardPath) + ".json");
    }

    bool TrySave(StyleStandard standard, string path)
    {
        try
        {
            // A write failure becomes a popup and false, and callers stop before reloading, so the
            // loaded standard stays as it was.
            standard.Save(path);
            Log.Info("Style standard saved: " + path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Tell("Standard file not saved", "It may be read-only on the network. Pick another place, or ask for "
                + "write access.", PopupKind.Warning, ex.Message);
            return false;
        }
    }

    /// <summary>Re-read the standard file for editing, so a concurrent change is not overwritten.</summary>
    StyleStandard? LoadForEdit()
    {
        // Uses Load rather than LoadForUse; a read failure returns null and the caller saves
        // nothing.
        try { return StyleStandard.Load(_standardPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or XlsxException)
        {
            Tell("Standard file not saved", "The standard file could not be read again, so nothing was saved.",
                PopupKind.Warning, ex.Message);
            return null;
        }
    }

    void NewFromSelected()
    {
        // Any picked types, standard or not, become the new standard, named after the chosen file
        // name without extension. Save, load (which resets choices) and Reanalyze run in that
        // order, so proposals are made against the new standard.
        var types = PickedTypes();
        if (types.Count == 0)
        {
            Tell("No types picked", "Pick the types that are your office standard in the Types grid first "
                + "(Ctrl or Shift for several).", PopupKind.Info);
            return;
        }
        var path = AskSavePath("Save the new office standard", "Office standard.json");
        if (path is null) return;
        var standard = StyleStandard.FromTypes(types, Path.GetFileNameWithoutExtension(path));
        if (!TrySave(standard, path)) return;
        LoadStandardFrom(path, quiet: false);
        Reanalyze();
        Notify(NoticeKind.Done, "Saved a new standard with " + PopupText.Count(standard.Types.Count, "type") + ".",
            [path]);
        SetStatus(string.Empty);
    }

    void AddSelected()
    {
        // With no loaded file there is nothing to add to, so a new standard is made instead.
        if (_standardPath.Length == 0) { NewFromSelected(); return; }
        var types = PickedTypes();
        if (types.Count == 0)
        {
            Tell("No types picked", "Pick the types to add in the Types grid first.", PopupKind.Info);
            return;
        }
        var standard = LoadForEdit();
        if (standard is null) return;
        // AddTypes returns how many were new; zero means every picked type was already listed and
        // nothing is saved.
        var added = standard.AddTypes(types);
        if (added == 0)
        {
            Tell("Already in the standard", "The picked types are already in the standard.", PopupKind.Info);
            return;
        }
        if (!Confirm("Add " + PopupText.Count(added, "type") + " to the standard?",
            "They are added to the standard file " + _standardPath + ".", "Add to standard", "Go back", recommended: true)) return;
        // The confirm text names the loaded file, but a workbook standard is saved to the JSON
        // path chosen here instead.
        var path = SaveTarget();
        if (path is null || !TrySave(standard, path)) return;
        // Held before the reload: ResetChoices assigns a new empty dictionary, so this reference
        // still has every choice. The added types' entries are removed so they get fresh proposals
        // now that they are standard.
        var kept = _choices;
        LoadStandardFrom(path, quiet: false);
        foreach (var type in types) kept.Remove(type.Id);
        _choices = kept;
        Reanalyze();
    }

    void SaveMappings()
    {
        if (_standardPath.Length == 0 || _analysis is null)
        {
            Tell("Analyze first", "Open a standard file and click Analyze first.", PopupKind.Info);
            return;
        }
        var standard = LoadForEdit();
        if (standard is null) return;
        // Keyed by kind, dimension style and name, case-insensitive, so rows with the same key
        // count as one saved mapping.
        var saved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var skipped = 0;
        // Only non-standard rows count. Rows without a choice, or whose rule found no candidate,
        // are passed over; so is a leave-as-is that came from neither the user nor a same-name
        // match.
        foreach (var row in _analysis.Rows.Where(r => r.Status != StyleStatus.Standard))
        {
            if (!_choices.TryGetValue(row.Type.Id, out var choice) || choice.Rule == ProposalRule.NoCandidate) continue;
            if (choice.LeaveAsIs && choice.Rule != ProposalRule.UserLeaveAsIs && choice.Rule != ProposalRule.SameName) continue;
            // Rules SavedMappingRule does not keep are counted so the message can say how many
            // guesses were left out.
            if (!SavedMappingRule.WorthSaving(choice.Rule)) { skipped++; continue; }
            // A leave-as-is choice is saved with a null target.
            standard.SetMapping(row.Type.Kind, row.Type.DimensionStyle, row.Type.Name, choice.LeaveAsIs ? null : choice.TargetName);
            saved.Add(row.Type.Kind + "|" + row.Type.DimensionStyle + "|" + row.Type.Name);
        }
        var count = saved.Count;
        // One skip gives "1 closest-match guess is not saved", two give "2 closest-match guesses
        // are not saved".
        var guess = skipped == 0 ? string.Empty : " " + skipped + " closest-match guess" + (skipped == 1 ? " is" : "es are")
            + " not saved: pick a target for a type (Set target) to save it.";
        if (count == 0)
        {
            Tell("No mappings to save", "There are no mappings to save." + guess, PopupKind.Info);
            return;
        }
        if (!Confirm("Save " + PopupText.Count(count, "mapping") + " to the standard?", "Your choices, leave as is, same name "
            + "and same properties go into " + _standardPath + ". The next project with these type names maps them the "
            + "same way." + guess, "Save mappings", "Go back", recommended: true)) return;
        var path = SaveTarget();
        if (path is null || !TrySave(standard, path)) return;
        // Choices are put back after the reload and the analysis is re-run directly instead of
        // through Reanalyze, so the choices stay exactly as they were and the plan is not cleared.
        var kept = _choices;
        LoadStandardFrom(path, quiet: false);
        _choices = kept;
        if (_inventory is not null) _analysis = StyleAnalysis.Analyze(_inventory, _standard);
        ShowTypes();
        Notify(NoticeKind.Done, "Saved " + PopupText.Count(count, "mapping") + " to the standard.", null);
        SetStatus(string.Empty);
    }

    void RefreshSources()
    {
        // Skipped during a run. The previous pick is kept by Key when that document is still open,
        // else the first document is picked; an empty list shows a hint.
        if (_chrome.Running) return;
        _host.OpenDocuments(outcome =>
        {
            var documents = outcome.Result ?? [];
            var old = (_sources.SelectedItem as OpenDocumentChoice)?.Key;
            _sources.ItemsSource = documents;
            _sources.SelectedItem = documents.FirstOrDefault(d => d.Key == old) ?? documents.FirstOrDefault();
            _copyText.Text = documents.Count == 0
                ? "Open your office template (File > Open, as a project or template) next to this model to copy types from it." : string.Empty;
        });
    }

    void NewFromSource()
    {
        // Nothing happens during a run or without a picked source; the busy state ends before the
        // save dialog opens.
        if (_chrome.Running || _sources.SelectedItem is not OpenDocumentChoice source) return;
        _chrome.SetBusy(true, "Reading " + source.Title + "...");
        UpdateButtons();
        _host.ReadOther(source.Key, outcome =>
        {
            _chrome.SetBusy(false);
            UpdateButtons();
            if (outcome.Result is null) { TellFailed("Document not read", outcome.Error, "The document could not be read."); return; }
            var path = AskSavePath("Save the new office standard", source.Title + " standard.json");
            if (path is null) return;
            // Every type read from the source becomes the standard, named after the source title.
            var standard = StyleStandard.FromTypes(outcome.Result.Types, source.Title);
            if (!TrySave(standard, path)) return;
            LoadStandardFrom(path, quiet: false);
            Reanalyze();
            Notify(NoticeKind.Done, "Saved a new standard with " + PopupText.Count(standard.Types.Count, "type") + ".",
                ["Every type of " + source.Title + ", saved to " + path]);
            SetStatus(string.Empty);
        });
    }

    /// <summary>Preview or apply copying the standard's missing types in from the picked open document. Licensed.</summary>
    void CopyIn(bool apply)
    {
        // Checks run in order: no run going, licence, a picked source, a standard with types; only
        // then does it preview or apply.
        if (_chrome.Running || !Licensed()) return;
        if (_sources.SelectedItem is not OpenDocumentChoice source)
        {
            Tell("No source model picked", "Open the template or project that has the standard types, click "
                + "Refresh list and pick it.", PopupKind.Info);
            return;
        }
        if (_standard.Types.Count == 0)
        {
            Tell("No standard file open", "Open a standard file first: it names the types to copy.", PopupKind.Info);
            return;
        }
        if (apply)
        {
            // Apply needs a shown copy preview that is not yet applied and was made for the source
            // picked now; otherwise the user is sent back to preview.
            if (_copyPlan is null || _copyRequest is null || _copyResult is not null || _copyRequest.SourceKey != source.Key)
            {
                Tell("Preview the copy first", "Click Preview copy first, so you see what will be created and what is skipped.", PopupKind.Info);
                return;
            }
            ConfirmCopy(_copyPlan, _copyRequest);
            return;
        }
        // Progress reports go to the chrome; the request is kept with the shown plan so Copy in...
        // can send the same one.
        var request = new CopyInRequest { Standard = _standard, SourceKey = source.Key, Progress = _chrome.OnProgress };
        _chrome.SetBusy(true, "Comparing with " + source.Title + "...");
        UpdateButtons();
        _host.PreviewCopyIn(request, outcome =>
        {
            _chrome.SetBusy(false);
            UpdateButtons();
            if (outcome.Result is null) { if (!outcome.Cancelled) TellFailed("Preview did not finish", outcome.Error, "The preview did not finish."); return; }
            ShowCopy(outcome.Result, null, request, outcome.Context);
            SetStatus("Copy preview only: nothing has been changed. " + (outcome.Result.CopyCount > 0
                ? "Click Copy in... to create them." : "Nothing to copy."));
        });
    }

    void ShowCopy(CopyInPlan plan, StyleApplyResult<CopyInPlan>? result, CopyInRequest? request, RunContext context)
    {
        // Plan, request, result and context are recorded together, so the apply check in CopyIn
        // and the exports see one matching set.
        _copyPlan = plan;
        _copyRequest = request;
        _copyResult = result;
        _copyContext = context;
        _copyGrid.ItemsSource = plan.Rows.ToList();
        _tabs.SelectedItem = _copyTab;
        // Counts read like "5 to copy, 2 skipped (name exists), 1 not in" the source's name.
        var text = plan.CopyCount + " to copy, " + plan.Rows.Count(r => r.Action == CopyInAction.SkipExists) + " skipped (name exists), "
            + plan.Rows.Count(r => r.Action == CopyInAction.NotInSource) + " not in \"" + plan.Source + "\".";
        if (result is not null)
        {
            // With a result, the line starts with whether anything was copied and adds up to 8
            // created names and 4 messages.
            text = (result.Outcome.Applied ? "Copied as one undo step. " : "Nothing was copied. ") + text
                + (result.Outcome.Created.Count > 0 ? " Created: " + string.Join(", ", result.Outcome.Created.Take(8)) + "." : "")
                + (result.Outcome.Messages.Count > 0 ? " " + string.Join(" ", result.Outcome.Messages.Take(4)) : "");
        }
        _copyText.Text = text;
    }

    void ConfirmCopy(CopyInPlan plan, CopyInRequest request, string? replanned = null)
    {
        // Zero types to copy ends here; after a replan the message adds that the models changed
        // since the preview.
        if (plan.CopyCount == 0)
        {
            Tell("Nothing to copy", (replanned is null ? string.Empty : "The models changed since the preview. ")
                + "Every standard type is here already or not in the source.", PopupKind.Info);
            ShowCopy(plan, null, request, _copyContext);
            return;
        }
        // The replan reason, when given, becomes a prefix through ReplanText ahead of the plan's
        // own confirmation text.
        var message = ReplanText(replanned) + plan.ConfirmText();
        if (!ConfirmApply("Copy these standard types in?", message, "Copy in")) return;
        // Progress is pointed at the chrome again before the request is resent.
        request.Progress = _chrome.OnProgress;
        _chrome.SetBusy(true, "Copying standard types in...");
        UpdateButtons();
        // The previewed plan's fingerprint goes with the request. A Replanned result carries a new
        // plan: it is shown and confirmation is asked again through BeginInvoke, after this
        // callback returns, so each replan gets its own confirmation.
        _host.ApplyCopyIn(request, plan.Fingerprint(), outcome =>
        {
            _chrome.SetBusy(false);
            UpdateButtons();
            if (outcome.Result?.Plan is null)
            {
                SetStatus(outcome.Cancelled ? "Cancelled: nothing was copied." : outcome.Error ?? "Copy in did not finish; nothing was copied.", Theme.Bad);
                if (!outcome.Cancelled) TellFailed("Copy in did not finish", outcome.Error, "Copy in did not finish; nothing was copied.");
                return;
            }
            if (outcome.Result.Replanned)
            {
                ShowCopy(outcome.Result.Plan, null, request, outcome.Context);
                var again = outcome.Result.Plan;
                var reason = outcome.Result.ReplanReason;
                Dispatcher.BeginInvoke(new Action(() => ConfirmCopy(again, request, reason)));
                return;
            }
            var applied = outcome.Result;
            ShowCopy(applied.Plan, applied, request, outcome.Context);
            if (applied.Outcome.Applied)
            {
                Notify(NoticeKind.Done, ResultText.Done("Copied in", applied.Plan.CopyCount, "standard type", "standard types"),
                    ["One Ctrl+Z in Revit undoes it."]);
                SetStatus("Analyze runs again.");
            }
            else
            {
                Notify(NoticeKind.Problem, "Nothing was copied", applied.Outcome.Messages, PopupKind.Warning);
                SetStatus("Nothing was copied. " + string.Join(" ", applied.Outcome.Messages.Take(2)), Theme.Bad);
            }
            // Only an applied copy re-runs Analyze, since the model now has new types.
            if (applied.Outcome.Applied) Analyze();
        });
    }

    bool Licensed()
    {
        // Checked at the Run checkpoint for this tool; a refusal shows its message and stops the
        // caller.
        var license = License.Current.Check(LicenseCheckPoint.Run, "Style Cleanup");
        if (license.Allowed) return true;
        TellUnlicensed(license.Message);
        return false;
    }

    // ---- analyze ----

    void Analyze()
    {
        // Refused during a run or without a licence; progress goes to the chrome and the inventory
        // comes back through the callback.
        if (_chrome.Running || !Licensed()) return;
        _chrome.SetBusy(true, "Reading text and dimension types...");
        UpdateButtons();
        _host.Read(_chrome.OnProgress, outcome =>
        {
            _chrome.SetBusy(false);
            // Failure keeps the previous inventory and analysis; a cancel sets a warning status
            // only, any other failure also shows a popup.
            if (outcome.Result is null)
            {
                SetStatus(outcome.Cancelled ? "Cancelled. The model was not changed." : outcome.Error ?? "Analyze did not finish.",
                    outcome.Cancelled ? Theme.Warning : Theme.Bad);
                if (!outcome.Cancelled) TellFailed("Analyze did not finish", outcome.Error, "Analyze did not finish.");
                UpdateButtons();
                return;
            }
            // A new inventory replaces the old one, hides the stale banner and runs Reanalyze,
            // which also clears any plan.
            _inventory = outcome.Result;
            _chrome.Stale.Visibility = Visibility.Collapsed;
            _context = outcome.Context;
            Reanalyze();
            SetStatus("Analysis only: nothing has been changed. Check the targets, then click Preview."
                + (outcome.Seconds > 0 ? " (" + outcome.Seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s)" : string.Empty), null);
        });
    }

    /// <summary>Re-scan and re-propose after the standard or a target changes. Instant (no Revit work).</summary>
    void Reanalyze()
    {
        // Without an inventory there is nothing to analyze, so only the buttons are updated.
        if (_inventory is null) { UpdateButtons(); return; }
        _analysis = StyleAnalysis.Analyze(_inventory, _standard);
        // Keep picks that still apply, add proposals for types that are new.
        var fresh = StylePlanner.DefaultChoices(_analysis);
        // User picks overwrite the fresh defaults for types the defaults still cover; a pick for a
        // type absent from them is dropped, and earlier planner proposals are always replaced. A
        // user target for type 42 survives only if the new defaults have an entry for 42.
        foreach (var choice in _choices.Values.Where(c => c.Rule is ProposalRule.UserLeaveAsIs or ProposalRule.UserChoice)
            .Where(c => fresh.ContainsKey(c.FromTypeId)))
        {
            fresh[choice.FromTypeId] = choice;
        }
        _choices = fresh;
        // Targets may have changed, so the old plan is dropped and the Types tab comes forward.
        InvalidatePlan();
        _tabs.SelectedItem = _typesTab;
        ShowTypes();
    }

    void ResetChoices() => _choices = [];

    void ShowTypes()
    {
        // Rows are rebuilt from the analysis through the status, kind and text filters, the text
        // matched case-insensitively against type name or font. Each row gets its current choice,
        // a flag for a target no longer in the model, and the inventory's metric setting.
        if (_analysis is null || _inventory is null) { _typesGrid.ItemsSource = null; return; }
        var status = _statusFilter.SelectedItem as string ?? "All";
        var kind = _kindFilter.SelectedItem as string ?? "All";
        var text = _textFilter.Text.Trim();
        // Picked ids are taken before ItemsSource changes, because new row objects replace the old
        // ones and the selection is restored by id.
        var picked = new HashSet<long>(_typesGrid.SelectedItems.OfType<StyleTypeGridRow>().Select(r => r.Id));
        var rows = _analysis.Rows
            .Where(r => status == "All" || r.StatusText == status)
            .Where(r => kind == "All" || (kind == "Text") == (r.Type.Kind == StyleKind.Text))
            .Where(r => text.Length == 0 || r.Type.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                || (r.Type.Properties.Font ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(r => { _choices.TryGetValue(r.Type.Id, out var choice); return new StyleTypeGridRow(r, choice, Missing(r, choice), _inventory.Metric); })
            .ToList();
        _typesGrid.ItemsSource = rows;
        foreach (var row in rows.Where(r => picked.Contains(r.Id))) _typesGrid.SelectedItems.Add(row);
        var summary = _analysis.Summary();
        // The summary lists up to 6 missing standard type names (then ", ...") and up to 4
        // shortened notes; the tooltip keeps all notes in full.
        if (_analysis.MissingStandardTypes.Count > 0)
        {
            summary += " Missing: " + string.Join(", ", _analysis.MissingStandardTypes.Take(6).Select(m => m.Name))
                + (_analysis.MissingStandardTypes.Count > 6 ? ", ..." : string.Empty) + " (Copy standard types in).";
        }
        if (_standard.Types.Count == 0) summary += " No standard is loaded, so nothing is proposed.";
        if (_analysis.Notes.Count > 0) summary += "\n" + string.Join("\n", _analysis.Notes.Take(4).Select(Short));
        _chrome.Summary.Text = summary;
        _chrome.Summary.ToolTip = _analysis.Notes.Count > 0 ? string.Join("\n", _analysis.Notes) : null;
        UpdateSummaryMore();
        UpdateButtons();
    }

    /// <summary>A proposed target that no longer exists in the model (the standard in the model changed).</summary>
    bool Missing(StyleAnalysisRow row, MappingChoice? choice) => choice is { LeaveAsIs: false }
        && _inventory is not null
        && !_inventory.Types.Any(t => t.FamilyKey == row.Type.FamilyKey
            && string.Equals(t.Name, choice.TargetName, StringComparison.OrdinalIgnoreCase));

    void PickedChanged()
    {
        // Standard types in the pick are ignored. A target is offered only when the rest share one
        // family key; none or a mix disables the list.
        var picked = PickedTypes().Where(t => _analysis?.Row(t.Id)?.Status != StyleStatus.Standard).ToList();
        var families = picked.Select(t => t.FamilyKey).Distinct().ToList();
        if (picked.Count == 0 || families.Count != 1)
        {
            _target.ItemsSource = null;
            _target.IsEnabled = false;
            _pickText.Text = picked.Count == 0
                ? "Pick non-standard types in the Types grid to change their target."
                : "The picked types are of different kinds; pick types of one kind to set a target.";
            return;
        }
        // Only the picked type's own kind of standard type: a text style is never shown for a linear dimension.
        var candidates = StyleMatcher.Candidates(picked[0], _standard);
        // Leave as is comes first, then only the candidates for the first picked type.
        var names = new List<string> { Leave };
        foreach (var candidate in candidates) names.Add(candidate.Name);
        _target.ItemsSource = names;
        _target.IsEnabled = true;
        // Shows the first picked type's current target, matched case-insensitively; with no
        // choice, a leave-as-is choice, or a target not among the candidates, it shows Leave.
        var current = _choices.TryGetValue(picked[0].Id, out var choice) ? choice.TargetName : Leave;
        _target.SelectedItem = choice is null || choice.LeaveAsIs ? Leave
            : names.FirstOrDefault(n => string.Equals(n, current, StringComparison.OrdinalIgnoreCase)) ?? Leave;
        // Two picked types of one kind give a message counting 2 types and naming their kind title
        // in lower case.
        _pickText.Text = picked.Count + " " + StyleText.KindTitle(picked[0].Kind, picked[0].DimensionStyle).ToLowerInvariant()
            + " type" + (picked.Count == 1 ? string.Empty : "s") + " picked. Only standard "
            + StyleText.KindTitle(picked[0].Kind, picked[0].DimensionStyle).ToLowerInvariant() + " types are offered.";
    }

    void SetTarget()
    {
        // Does nothing without a selection in the list; the Leave entry becomes a null target with
        // UserLeaveAsIs, any other name a UserChoice.
        if (_target.SelectedItem is not string name) return;
        SetChoice(name == Leave ? null : name, name == Leave ? ProposalRule.UserLeaveAsIs : ProposalRule.UserChoice);
    }

    void SetChoice(string? target, ProposalRule rule)
    {
        // Writes one choice to every picked non-standard type, overwriting what was there, then
        // drops the plan and refreshes the grid.
        var picked = PickedTypes().Where(t => _analysis?.Row(t.Id)?.Status != StyleStatus.Standard).ToList();
        if (picked.Count == 0)
        {
            Tell("No types picked", "Pick non-standard types in the Types grid first.", PopupKind.Info);
            return;
        }
        foreach (var type in picked)
        {
            _choices[type.Id] = new MappingChoice { FromTypeId = type.Id, TargetName = target, Rule = rule };
        }
        InvalidatePlan();
        ShowTypes();
        SetStatus(picked.Count + " target" + (picked.Count == 1 ? string.Empty : "s") + " set. Click Preview to see what changes.");
    }

    void ResetChoice()
    {
        // Puts back the planner's default for each picked type that has one; a type without a
        // default keeps its current choice.
        if (_analysis is null) return;
        var suggested = StylePlanner.DefaultChoices(_analysis);
        foreach (var type in PickedTypes())
        {
            if (suggested.TryGetValue(type.Id, out var choice)) _choices[type.Id] = choice;
        }
        InvalidatePlan();
        ShowTypes();
    }

    void InvalidatePlan()
    {
        // Warns only when an unapplied plan is thrown away, not after an Apply result.
        if (_plan is not null && _result is null) SetStatus("The targets or the standard changed: click Preview again before Apply.", Theme.Warning);
        _plan = null;
        _result = null;
        // All three plan grids are emptied so no rows of the dropped plan stay visible.
        _mapGrid.ItemsSource = null;
        _changeGrid.ItemsSource = null;
        _viewGrid.ItemsSource = null;
        UpdateButtons();
    }

    void UpdateButtons()
    {
        // Every button but Close is off during a run. Apply also needs a plan that can apply and
        // has not been applied; Export dry run needs either plan, Export result either result.
        var busy = _chrome.Running;
        _analyze.IsEnabled = !busy;
        _preview.IsEnabled = !busy && _analysis is not null;
        _apply.IsEnabled = !busy && _plan is not null && _plan.CanApply && _result is null;
        // The counted Change label describes the current unapplied plan; otherwise the button
        // reads Apply....
        _apply.Content = _plan is not null && _result is null
            ? ActionText.Button("Change", _plan.ChangeCount, "note or dimension", "notes and dimensions") : "Apply...";
        _exportAnalysis.IsEnabled = !busy && _analysis is not null;
        _exportDry.IsEnabled = !busy && (_plan is not null || _copyPlan is not null);
        _exportResult.IsEnabled = !busy && (_result is not null || _copyResult is not null);
        _reload.IsEnabled = !busy;
    }

    /// <summary>
    /// Snapshot of the current standard and choices with progress to the chrome; Preview keeps it
    /// so Apply sends what was previewed.
    /// </summary>
    StyleRequest Request() => new()
    {
        Standard = _standard,
        Choices = _choices.Values.ToList(),
        Progress = _chrome.OnProgress,
    };

    void Preview()
    {
        // Needs an analysis and a licence; _request is stored only on success, together with the
        // context and the shown plan.
        if (_chrome.Running || _analysis is null || !Licensed()) return;
        var request = Request();
        _chrome.SetBusy(true, "Planning...");
        UpdateButtons();
        _host.Preview(request, outcome =>
        {
            _chrome.SetBusy(false);
            if (outcome.Result is null)
            {
                SetStatus(outcome.Cancelled ? "Cancelled. The model was not changed." : outcome.Error ?? "The preview did not finish.", Theme.Bad);
                if (!outcome.Cancelled) TellFailed("Preview did not finish", outcome.Error, "The preview did not finish.");
            }
            else
            {
                _request = request;
                _context = outcome.Context;
                ShowPlan(outcome.Result);
                SetStatus(ActionText.PreviewDone(ActionText.Confirm("Change", outcome.Result.ChangeCount, "note or dimension", "notes and dimensions"),
                    outcome.Result.CanApply));
            }
            UpdateButtons();
        });
    }

    void ShowPlan(StylePlan plan, StyleApplyResult<StylePlan>? result = null)
    {
        // Fills the map and per-view grids and the filtered change list. With a result the summary
        // leads with applied or not and, when applied, adds the read-back count, type counts
        // before and after and up to 8 now-unused types, then up to 6 messages.
        _plan = plan;
        _result = result;
        _mapGrid.ItemsSource = plan.Mappings.ToList();
        _viewGrid.ItemsSource = plan.Views.ToList();
        ShowChanges();
        var lines = plan.Summary();
        if (plan.Notes.Count > 0) lines += "\n" + string.Join("\n", plan.Notes.Take(4).Select(Short));
        if (result is not null)
        {
            lines = (result.Outcome.Applied ? "Applied as one undo step (Ctrl+Z undoes all of it). " : "Nothing was changed. The plan was: ") + lines
                + (result.Outcome.Applied
                    ? "\n" + result.Outcome.Verified + " read back with the new type. Types before " + result.Outcome.TypesBefore
                      + ", after " + result.Outcome.TypesAfter + " (none deleted)."
                      + (result.Outcome.NowUnused.Count > 0 ? " Now unused: "
                          + string.Join(", ", result.Outcome.NowUnused.Take(8)) + (result.Outcome.NowUnused.Count > 8 ? ", ..." : string.Empty)
                          + " (remove them with Revit's Purge Unused if you want)." : string.Empty)
                    : string.Empty)
                + (result.Outcome.Messages.Count > 0 ? "\n" + string.Join("\n", result.Outcome.Messages.Take(6)) : string.Empty);
        }
        _chrome.Summary.Text = lines;
        UpdateSummaryMore();
        // Showing a plan hides the stale banner and brings the Preview tab forward.
        _chrome.Stale.Visibility = Visibility.Collapsed;
        _tabs.SelectedItem = _previewTab;
    }

    void ShowChanges()
    {
        // The filter strings are compared with the change status names, so "Change" shows only
        // planned changes; each row also gets the apply outcome when there is one.
        if (_plan is null) { _changeGrid.ItemsSource = null; return; }
        var show = _changeFilter.SelectedItem as string ?? "All";
        _changeGrid.ItemsSource = _plan.Changes
            .Where(c => show == "All" || c.Status.ToString() == show)
            .Select(c => new StyleChangeGridRow(c, _result?.Outcome)).ToList();
    }

    void Apply()
    {
        // Needs a plan, the request that produced it, and a licence check on each click.
        if (_chrome.Running || _plan is null || _request is null || !Licensed()) return;
        Confirm(_plan, _request);
    }

    void Confirm(StylePlan plan, StyleRequest request, string? replanned = null)
    {
        var message = ReplanText(replanned) + plan.ConfirmText();
        // A plan that cannot apply is shown with an info popup built from the reworded
        // confirmation text, and nothing is sent.
        if (!plan.CanApply)
        {
            Tell("Nothing to apply", PopupText.WithoutContinue(message), PopupKind.Info);
            ShowPlan(plan);
            UpdateButtons();
            return;
        }
        if (!ConfirmApply("Change these types?", message, ActionText.Confirm("Change", plan.ChangeCount, "note or dimension", "notes and dimensions"))) return;
        request.Progress = _chrome.OnProgress;
        _chrome.SetBusy(true, "Applying...");
        UpdateButtons();
        // Same fingerprint and replan loop as copy-in: a Replanned result is shown and confirmed
        // again with its reason through BeginInvoke.
        _host.Apply(request, plan.Fingerprint(), outcome =>
        {
            _chrome.SetBusy(false);
            UpdateButtons();
            if (outcome.Result?.Plan is null)
            {
                SetStatus(outcome.Cancelled ? "Cancelled: nothing was changed." : outcome.Error ?? "Apply did not finish; nothing was changed.", Theme.Bad);
                if (!outcome.Cancelled) TellFailed("Apply did not finish", outcome.Error, "Apply did not finish; nothing was changed.");
                return;
            }
            var result = outcome.Result;
            // The context is updated before replan handling, so exports name the latest run.
            _context = outcome.Context;
            if (result.Replanned)
            {
                ShowPlan(result.Plan);
                var again = result.Plan;
                var reason = result.ReplanReason;
                Dispatcher.BeginInvoke(new Action(() => Confirm(again, request, reason)));
                return;
            }
            ShowPlan(result.Plan, result);
            var applied = result.Outcome;
            if (applied.Applied)
            {
                var extras = new List<string>();
                // Fewer read-backs than planned changes becomes a note such as "98 of 100 read
                // back with the new type."; any note turns the notice into DoneWithNotes.
                if (applied.Verified < result.Plan.ChangeCount)
                {
                    extras.Add(applied.Verified + " of " + result.Plan.ChangeCount + " read back with the new type.");
                }
                if (applied.NowUnused.Count > 0)
                {
                    extras.Add("Now unused: " + string.Join(", ", applied.NowUnused.Take(8))
                        + (applied.NowUnused.Count > 8 ? ", ..." : string.Empty) + " (remove them with Revit's Purge Unused if you want).");
                }
                extras.AddRange(applied.Messages.Take(4));
                Notify(extras.Count > 0 ? NoticeKind.DoneWithNotes : NoticeKind.Done,
                    ResultText.Done("Changed the type of", result.Plan.ChangeCount, "note or dimension", "notes and dimensions"),
                    ["One Ctrl+Z in Revit undoes it.", .. extras]);
                SetStatus("To keep a record, click Export result... (an Excel list of the old and new types). Click Analyze to see the model now.");
            }
            else
            {
                // Not applied: the messages become the notice's reasons and a bad status.
                Notify(NoticeKind.Problem, "Nothing was changed", ResultText.Reasons(applied.Messages), PopupKind.Warning);
                SetStatus(ReportChrome.NothingChanged(applied.Messages), Theme.Bad);
            }
            UpdateButtons();
        });
    }

    IEnumerable<KeyValuePair<string, string>> SettingsText()
    {
        // Settings rows passed to the analysis and plan reports, computed on each enumeration;
        // user picks count both UserChoice and UserLeaveAsIs entries.
        yield return new KeyValuePair<string, string>("Standard file", _standardPath.Length > 0 ? _standardPath : "(none)");
        yield return new KeyValuePair<string, string>("Standard", _standard.Office);
        yield return new KeyValuePair<string, string>("Standard types", _standard.Types.Count.ToString(CultureInfo.InvariantCulture));
        yield return new KeyValuePair<string, string>("Saved mappings", _standard.Mappings.Count.ToString(CultureInfo.InvariantCulture));
        yield return new KeyValuePair<string, string>("Targets picked by you",
            _choices.Values.Count(c => c.Rule == ProposalRule.UserChoice || c.Rule == ProposalRule.UserLeaveAsIs).ToString(CultureInfo.InvariantCulture));
    }

    void ExportAnalysis()
    {
        if (_analysis is null || _inventory is null) return;
        Save(StyleReport.Analysis(_analysis, _inventory, _context, SettingsText()), "analysis");
    }

    void ExportPlan(bool result)
    {
        // On the Copy in tab with a copy plan, the copy-in report is exported; anywhere else, the
        // style plan. Exporting a result needs a result of that kind, otherwise nothing happens.
        if (_tabs.SelectedItem == _copyTab && _copyPlan is not null)
        {
            if (result && _copyResult is null) return;
            Save(StyleReport.CopyIn(_copyPlan, _copyContext, result ? _copyResult!.Outcome : null),
                result ? "copy-in result" : "copy-in dry run");
            return;
        }
        if (_plan is null || (result && _result is null)) return;
        Save(StyleReport.Build(_plan, _context, SettingsText(), result ? _result!.Outcome : null), result ? "result" : "dry run");
    }

    void Save(ReportDocument report, string what)
    {
        // The default file name uses the last run's model name and time, falling back to the
        // host's model name and the current time.
        var defaultName = ReportFiles.DefaultName("Style Cleanup " + what, _context.ModelName.Length > 0 ? _context.ModelName : _host.Setup.ModelName,
            _context.When == default ? DateTime.Now : _context.When);
        var dialog = new SaveFileDialog { Title = "Export to Excel", Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = defaultName, OverwritePrompt = true, AddExtension = true };
        // Starts in the last export folder if it still exists; a successful write records the new
        // folder and saves settings, and a write failure shows in the status and a popup.
        if (_settings.LastExportFolder.Length > 0 && Directory.Exists(_settings.LastExportFolder)) dialog.InitialDirectory = _settings.LastExportFolder;
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            XlsxReportWriter.Write(report, dialog.FileName);
            _settings.LastExportFolder = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
            TrySaveSettings();
            SetExported(dialog.FileName);
            Log.Info(report.ToolName + " exported: " + dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus("The export was not written: " + ex.Message, Theme.Bad);
            TellExportFailed(ex);
        }
    }

    void SelectTypeInstances()
    {
        // Collects the inventory's instances of the picked types; a null message from the host
        // means success.
        if (_inventory is null) return;
        var types = new HashSet<long>(PickedTypes().Select(t => t.Id));
        var ids = _inventory.Instances.Where(i => types.Contains(i.TypeId)).Select(i => i.Id).ToList();
        if (ids.Count == 0)
        {
            SetStatus("The picked types have no text notes or dimensions.", Theme.Warning);
            return;
        }
        _host.Select(ids, message => SetStatus(message ?? "Added " + ids.Count + " to the Revit selection.", message is null ? null : Theme.Warning));
    }

    void ZoomToChange()
    {
        // Only the first picked row is zoomed to.
        var row = _changeGrid.SelectedItems.OfType<StyleChangeGridRow>().FirstOrDefault();
        if (row is null) return;
        _host.ZoomTo(row.Id, message => SetStatus(message ?? "Zoomed to element " + row.Id + ".", message is null ? null : Theme.Warning));
    }

    void SelectChanges()
    {
        var ids = _changeGrid.SelectedItems.OfType<StyleChangeGridRow>().Select(r => r.Id).ToList();
        if (ids.Count == 0) return;
        _host.Select(ids, message => SetStatus(message ?? "Added " + ids.Count + " to the Revit selection.", message is null ? null : Theme.Warning));
    }

    void ReloadLatest()
    {
        // Re-reads the model with Analyze only when the reload reports no message.
        if (!ConfirmReloadLatest()) return;
        _host.ReloadLatest(message =>
        {
            ReloadedLatest(message, "Analyze runs again.");
            if (message is null) Analyze();
        });
    }

    void OnModelChanged(object? sender, EventArgs e)
    {
        // Running is captured when the event arrives, so changes made during this window's own run
        // do not mark the analysis stale; it is checked again on the dispatcher in case a run
        // started since. Without an analysis there is nothing to mark.
        var own = _chrome.Running;
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (own || _chrome.Running || _analysis is null) return;
                _chrome.Stale.Visibility = Visibility.Visible;
                // An unapplied plan is kept, but the status warns that Apply will re-plan.
                if (_plan is not null && _result is null) SetStatus("The model changed since Preview. Apply re-plans and asks again if anything changed.", Theme.Warning);
            }));
        }
        catch (Exception ex) { Log.Error("Style Cleanup stale flag", ex); }
    }

    void TrySaveSettings()
    {
        // Failures are only logged, so a settings write never interrupts loading, export or
        // closing.
        try { _settingsFile.WriteSection("styleCleanup", _settings.ToJson()); }
        catch (Exception ex) { Log.Error("Style Cleanup settings not saved", ex); }
    }
}
