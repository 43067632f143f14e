/*
 * Lets the user tick unplaced views, pick an existing or new sheet, preview where the views would
 * land, drag them in the preview, and then place them through the host. Read fetches an inventory
 * from the host; FillOptions, FillViews and Recommend then fill the controls, and Recommend
 * refills the sheet list and calls Preview. Preview builds a request from the shared state
 * (_ticked, _moves, the chosen sheet, gap and viewport type) and drafts a plan through the host,
 * one at a time via _queue; ShowPlan then draws the plan. Apply hands the plan's job and
 * fingerprint to the host, and if the host replans, Confirm asks again with the new plan. The
 * _filling flag must be set whenever code changes a selection, so that the change handlers do not
 * treat it as the user's choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitTools.Core.Marks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RevitTools.Core.Layout;
using RevitTools.Core.Placement;
using RevitTools.Ui.Hosting;

namespace RevitTools.Ui.Windows {
    /// <summary>Place unplaced views on existing or new sheets.</summary>
    public sealed class PlaceViewsWindow : ToolWindow {
        /// <summary>
        /// Every read, preview, apply and reload goes through this host. The Closed handler
        /// detaches it.
        /// </summary>
        private readonly IViewPlacerHost _host;
        /// <summary>
        /// Holds the busy overlay, progress, cancel request and stale banner. Its callback re-reads
        /// the model with no done status.
        /// </summary>
        private readonly ReportChrome _chrome;
        /// <summary>
        /// Ids of the ticked views, kept apart from the checkboxes so picks survive filtering and
        /// searching. FillViews rebuilds each checkbox's state from this list. Read drops ids that
        /// are gone from the model, and ids of placed views other than legends.
        /// </summary>
        private readonly List<long> _ticked = new List<long>();
        /// <summary>
        /// User drags, keyed by view id, holding the corner reported by the preview. Anything that
        /// changes the layout clears it: ticking, the sheet, the gap, viewport type, title block,
        /// Reset and re-reading. A drag only makes sense against the plan it was made on.
        /// </summary>
        private readonly Dictionary<long, Vec2> _moves = new Dictionary<long, Vec2>();

        private readonly StackPanel _viewRows = new StackPanel();
        /// <summary>
        /// Also handed to the base window as its SearchBox. Each change of its text rebuilds the
        /// view list.
        /// </summary>
        private readonly TextBox _search = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        /// <summary>
        /// Shows how many views are ticked.
        /// </summary>
        private readonly TextBlock _picked = new TextBlock { Foreground = Theme.Muted, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// The banner heading, for example RECOMMENDED or YOUR SHEET; ShowChosenSheetBanner can
        /// overwrite what Recommend wrote.
        /// </summary>
        private readonly TextBlock _recHead = new TextBlock { Foreground = Theme.Muted, FontWeight = FontWeights.SemiBold };
        private readonly TextBlock _recText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Theme.Text, Margin = new Thickness(0) };
        /// <summary>
        /// Holds SheetChoice items. Text search matches typed letters against each item's Text,
        /// which BuildBody sets up.
        /// </summary>
        private readonly ComboBox _sheets = new ComboBox {
            Margin = new Thickness(0, 8, 0, 0),
            MinWidth = 280,
            IsTextSearchEnabled = true,
            MaxDropDownHeight = SheetListHeight
        };
        /// <summary>
        /// The fixed height of the preview control.
        /// </summary>
        internal const double PreviewHeight = 300;
        /// <summary>
        /// Shared cap for the sheet drop-down and the scrolling view list.
        /// </summary>
        private const double SheetListHeight = 420;
        private readonly SheetPreview _preview = new SheetPreview { Height = PreviewHeight };
        // A plan may span more than one sheet; this chooses which to show.
        private readonly ComboBox _showSheet = new ComboBox {
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 160,
            Visibility = Visibility.Collapsed
        };
        /// <summary>
        /// Shows the plan summary, a problem, or a prompt telling the user what to pick next.
        /// </summary>
        private readonly TextBlock _planText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Theme.Muted };
        /// <summary>
        /// Lists moved views whose spot conflicts, rebuilt by each ShowPlan.
        /// </summary>
        private readonly StackPanel _issues = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        private readonly StackPanel _notPlaced = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        /// <summary>
        /// Created in BuildBody, so it stays null until then; ShowNotPlaced checks for that.
        /// </summary>
        private ScrollViewer _notPlacedBox;
        internal const double NotPlacedMaxHeight = 88;
        /// <summary>
        /// Typed in inches. BuildRequest parses it and divides it by 12.
        /// </summary>
        private readonly TextBox _gap = new TextBox { Width = 60, Text = "0.25", Margin = new Thickness(0, 0, 8, 0) };
        /// <summary>
        /// Index 0 is "Revit's default", which BuildRequest sends as an empty type name.
        /// </summary>
        private readonly ComboBox _viewportType = new ComboBox { MinWidth = 220, Margin = new Thickness(0) };
        private readonly ComboBox _titleBlock = new ComboBox { MinWidth = 220, Margin = new Thickness(0) };
        /// <summary>
        /// Holds the four kind radio buttons built in BuildBody.
        /// </summary>
        private readonly List<System.Windows.Controls.RadioButton> _kindFilters = new List<System.Windows.Controls.RadioButton>();

        /// <summary>
        /// The four buttons are assigned in the constructor or BuildBody. UpdateButtons checks
        /// _place and the two BuildBody buttons for null.
        /// </summary>
        private Button _place;
        private Button _reset;
        private Button _newSheet;
        private Button _reload;

        /// <summary>
        /// Null until the first successful Read. Most fill, preview and new-sheet steps return
        /// early while it is null.
        /// </summary>
        private PlacerInventory _inventory;
        /// <summary>
        /// The current plan and the job that drafted it. They are set together on a successful
        /// preview and cleared together, and Apply needs both.
        /// </summary>
        private PlacementPlan _plan;
        private PlacerJob _job;
        /// <summary>
        /// Latest recommendation. Recommend replaces it, and ShowChosenSheetBanner replaces it
        /// again when some views cannot go anywhere.
        /// </summary>
        private SheetRecommendation _rec;
        /// <summary>
        /// Rule from the New sheet dialog. While it is set, the sheet list ends with a "New sheet:"
        /// entry. It is cleared after a successful place.
        /// </summary>
        private NewSheetRule _newRule;
        /// <summary>
        /// Null means the "Not on a sheet" choice, so no kind filter applies.
        /// </summary>
        private SheetKind? _kindFilter;
        /// <summary>
        /// True while code changes a list or selection itself. Selection handlers, Preview and
        /// ShowChosenSheet return early while it is set.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// True once the user picks a sheet or makes a new one. Recommend then keeps their
        /// selection, and only then can the banner read YOUR SHEET.
        /// </summary>
        private bool _userChoseSheet;
        /// <summary>
        /// Tickets keep one preview in flight. Start returns 0 while one is already running, and
        /// Finish says whether a result is current and whether a newer request is waiting.
        /// </summary>
        private readonly PreviewQueue _queue = new PreviewQueue();
        /// <summary>
        /// Last gap text that triggered a redraft, so leaving the box without editing keeps the
        /// user's moves.
        /// </summary>
        private string _lastGap = "0.25";

        public PlaceViewsWindow(IntPtr owner, IViewPlacerHost host)
            : base(owner, "Place Views",
                "Pick views, pick a sheet, check where they go, then place them. Viewport titles are placed with the views.",
                IconKind.ViewPlacer, 330, "place-views") {
            // A null host throws at once, before any control is wired to it.
            _host = host ?? throw new ArgumentNullException("host");
            WatchModel(_host, _host.Setup.ModelName);
            SearchBox = _search;
            // The delegate lets the chrome start a fresh Read with the default done status.
            _chrome = new ReportChrome(Dispatcher, delegate { Read(); });

            Grid page = new Grid();
            ScrollViewer scroll = new ScrollViewer {
                Content = BuildBody(),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(16, 12, 16, 12)
            };
            WheelScroll.Attach(scroll);
            page.Children.Add(scroll);
            // Added after the scroller, so in the same Grid cell the busy overlay draws on top of
            // the page.
            page.Children.Add(_chrome.Busy);
            SetBody(page);

            _place = AddButton("Place", delegate { Apply(); }, true, false);
            _reload = AddButton("Reload Latest", delegate { ReloadLatest(); }, false, false);
            AddButton("Close", delegate { Close(); }, false, true);
            // Reload Latest only makes sense for a workshared model, so it is hidden otherwise.
            _reload.Visibility = _host.Setup.Workshared ? Visibility.Visible : Visibility.Collapsed;
            // Nothing has been read yet, so this leaves Place disabled because _plan is null.
            UpdateButtons();

            SetStatus("Reading views, sheets and title blocks...", null);

            _search.TextChanged += delegate { FillViews(); };
            _sheets.SelectionChanged += delegate { OnSheetChosen(); };
            _showSheet.SelectionChanged += delegate { ShowChosenSheet(); };
            // Records the dragged corner and redrafts, so the next request carries the move in
            // request.Moves.
            _preview.ViewMoved += delegate(long id, Vec2 corner) { _moves[id] = corner; Preview(); };
            // Acts on LostFocus, not on each keystroke, so a half-typed number does not redraft or
            // clear moves. Text that is unchanged after trimming, for example " 0.25 " after
            // "0.25", keeps the moves.
            _gap.LostFocus += delegate {
                if (string.Equals(_gap.Text.Trim(), _lastGap, StringComparison.Ordinal)) return;
                _lastGap = _gap.Text.Trim();
                _moves.Clear();
                Preview();
            };
            // The viewport type decides whether a view shows its title.
            // FillOptions clears the list to refill it, so those changes are not
            // treated as the user choosing.
            _viewportType.SelectionChanged += delegate { if (!_filling) { _moves.Clear(); Preview(); } };
            // The title block feeds the request for a new sheet, so a real change clears moves and
            // redrafts, as a viewport type change does.
            _titleBlock.SelectionChanged += delegate { if (!_filling) { _moves.Clear(); Preview(); } };
            // The model can change while kept open (another user, Revit, an add-in).
            // A plan read before that is stale, so flag it rather than letting Place
            // act on it: the writer re-plans and re-confirms as the final guard.
            _host.ModelChanged += OnModelChanged;
            // While a job runs, closing is refused and a cancel is requested instead, so the user
            // has to close again once it stops.
            Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
                if (_chrome.Running) { e.Cancel = true; _chrome.RequestCancel(); return; }
                // Unsaved placements are the user's work: ask rather than
                // silently discard them.
                if (ModelGone || _moves.Count == 0) return;
                if (!Confirm("Close without placing?",
                        RevitTools.Core.Placement.PlacerText.CloseAfterMoveText(_moves.Count),
                        "Close", "Keep placing", true, false, false)) e.Cancel = true;
            };
            // Unsubscribing stops the host from raising ModelChanged into a closed window, then
            // the host is detached.
            Closed += delegate {
                _host.ModelChanged -= OnModelChanged;
                _host.Detach();
            };
            // Reads on Loaded, not in the constructor, so the busy overlay and progress show in a
            // visible window.
            Loaded += delegate { Read(); };
        }

        // ---- the screen -------------------------------------------------

        // Two columns with a gap: the views, then the sheet and where they go.
        private UIElement BuildBody() {
            // Space beyond the minimum widths is shared 0.85 to 1.4. For example, 900 spare pixels
            // give the left column 340 and the right column 560, with a fixed 18-pixel gap between
            // them.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(0.85, GridUnitType.Star), MinWidth = 280
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1.4, GridUnitType.Star), MinWidth = 360
            });

            StackPanel left = new StackPanel();
            left.Children.Add(Step("1", "Pick the views"));
            WrapPanel kinds = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The null choice is checked first, which matches _kindFilter's starting value of
            // null, so all offered views show at first.
            foreach (Tuple<string, SheetKind?> k in new[] {
                Tuple.Create("Not on a sheet", (SheetKind?)null),
                Tuple.Create("Plans", (SheetKind?)SheetKind.FloorPlan),
                Tuple.Create("Details", (SheetKind?)SheetKind.Details),
                Tuple.Create("Schedules", (SheetKind?)SheetKind.Schedules)
            }) {
                // Copied to locals that the Checked handler captures, so each button sets its own
                // kind.
                string label = k.Item1;
                SheetKind? kind = k.Item2;
                RadioButton b = new RadioButton {
                    Content = label, GroupName = "pv-kind",
                    IsChecked = !kind.HasValue,
                    Margin = new Thickness(0, 0, 8, 4)
                };
                // Checked fires only for the button that becomes checked, so the filter always
                // follows the selected radio button.
                b.Checked += delegate { _kindFilter = kind; FillViews(); };
                _kindFilters.Add(b);
                kinds.Children.Add(b);
            }
            left.Children.Add(kinds);
            left.Children.Add(_search);
            left.Children.Add(_picked);
            left.Children.Add(new Border {
                BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Child = new ScrollViewer { Content = _viewRows, MaxHeight = SheetListHeight, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            });
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            StackPanel right = new StackPanel();
            right.Children.Add(Step("2", "Pick the sheet"));
            right.Children.Add(new Border {
                Background = Theme.Surface, CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8, 12, 8),
                Child = new StackPanel { Children = { _recHead, _recText } }
            });
            WrapPanel pick = new WrapPanel();
            // Typing in the closed drop-down jumps to the sheet whose Text starts with those
            // letters, such as a sheet number.
            TextSearch.SetTextPath(_sheets, "Text");
            pick.Children.Add(_sheets);
            _newSheet = Theme.Button("New sheet...");
            _newSheet.Margin = new Thickness(8, 8, 0, 0);
            _newSheet.Click += delegate { MakeNewSheet(); };
            pick.Children.Add(_newSheet);
            right.Children.Add(pick);

            // The view list is tall, so where they go is reached by scrolling
            // the right column rather than clipped at the window's edge.
            Border previewBox = new Border {
                BorderBrush = Theme.BorderStrong, BorderThickness = new Thickness(1),
                Child = _preview
            };
            FrameworkElement where = Step("3", "Check where they go");
            where.Margin = new Thickness(0, 12, 0, 4);
            DockPanel whereRow = new DockPanel();
            // Docked right and added first, so the step heading, added last, fills the rest of the
            // row.
            DockPanel.SetDock(_showSheet, Dock.Right);
            // Above the preview so the sheet it names is the one on show.
            whereRow.Children.Add(_showSheet);
            whereRow.Children.Add(where);
            right.Children.Add(whereRow);

            // A capped scroller: rows are short (there are many views), and a
            // small model would otherwise leave this box taller than it needs.
            _notPlacedBox = new ScrollViewer {
                Content = _notPlaced,
                MaxHeight = NotPlacedMaxHeight,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Visibility = Visibility.Collapsed
            };
            // Placed above the preview, so warnings about views left out are seen before the
            // drawing.
            right.Children.Add(_notPlacedBox);
            right.Children.Add(previewBox);
            DockPanel moveRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            _reset = Theme.Button("Reset to best fit");
            _reset.ToolTip = "Put every view back where the tool placed it.";
            _reset.Click += delegate { _moves.Clear(); Preview(); };
            // Docked right and added before the hint text, so the hint takes the remaining width
            // and wraps.
            DockPanel.SetDock(_reset, Dock.Right);
            moveRow.Children.Add(_reset);
            moveRow.Children.Add(new TextBlock {
                Text = "Drag a view and it snaps to the dashed guides. Hold Alt to move it freely.",
                Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            right.Children.Add(moveRow);
            right.Children.Add(_planText);
            right.Children.Add(_issues);

            // Gap, viewport type and title block are folded away, because their defaults usually
            // serve.
            Expander advanced = new Expander {
                Header = "More options", Margin = new Thickness(0, 12, 0, 0)
            };
            StackPanel advancedBody = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            StackPanel gapRow = new StackPanel { Orientation = Orientation.Horizontal };
            gapRow.Children.Add(new TextBlock { Text = "Space between views (inches)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            gapRow.Children.Add(_gap);
            advancedBody.Children.Add(gapRow);
            advancedBody.Children.Add(new TextBlock { Text = "Viewport type (decides whether a title shows)", Margin = new Thickness(0, 8, 0, 0) });
            advancedBody.Children.Add(_viewportType);
            advancedBody.Children.Add(new TextBlock { Text = "Title block for a new sheet", Margin = new Thickness(0, 8, 0, 0) });
            advancedBody.Children.Add(_titleBlock);
            advanced.Content = advancedBody;
            right.Children.Add(advanced);

            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
            return grid;
        }

        /// <summary>A numbered step heading, so the order is clear.</summary>
        private static FrameworkElement Step(string number, string title) {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new Border {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Theme.Accent,
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock {
                    Text = number, Foreground = Theme.OnAccent, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            });
            row.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            return row;
        }

        // ---- data the screen shows ---------------------------------------

        private bool Licensed() {
            // Checked at the Execute point. Both Read and Apply stop when this returns false,
            // after the user is told why.
            RevitTools.Core.Licensing.LicenseResult result = RevitTools.Core.Licensing.License.Current.Check(RevitTools.Core.Licensing.LicenseCheckPoint.Execute, "Place Views");
            if (result.Allowed) return true;
            TellUnlicensed(result.Message);
            return false;
        }

        /// <summary>
        /// doneStatus lets the re-read after a successful place keep its "placed" message instead
        /// of the default prompt.
        /// </summary>
        private void Read(string doneStatus = null) {
            // A read, place or other chrome job already running makes this a no-op, so two jobs
            // never overlap.
            if (_chrome.Running) return;
            if (!Licensed()) return;
            _chrome.SetBusy(true, "Reading views, sheets and title blocks...");
            UpdateButtons();
            _host.Read(_chrome.OnProgress, delegate(ReportOutcome<PlacerInventory> outcome) {
                _chrome.SetBusy(false, string.Empty);
                // No result means cancelled or failed. A warning dialog is added only for a real
                // error, not for a cancel.
                if (outcome.Result == null) {
                    SetStatus(outcome.Cancelled ? "Cancelled. The model was not changed." : (outcome.Error ?? "The model was not read."), Theme.Bad);
                    if (!outcome.Cancelled && outcome.Error != null) Warn("Model not read", outcome.Error);
                } else {
                    _inventory = outcome.Result;
                    // A fresh inventory matches the model, so the stale banner is hidden.
                    _chrome.Stale.Visibility = Visibility.Collapsed;
                    // Drops ticks for views gone from the model, and for views now on a sheet
                    // unless they are legends, which Revit lets appear on more than one sheet.
                    _ticked.RemoveAll(delegate(long id) {
                        return _inventory.View(id) == null || (_inventory.View(id).Placed && _inventory.View(id).Kind != RevitTools.Core.Placement.PlaceableKind.Legend);
                    });
                    // Moves were made against the old inventory's plan.
                    _moves.Clear();
                    // The order matters: FillOptions sets the title block that Recommend reads,
                    // and Recommend refills the sheets and finally calls Preview.
                    FillOptions();
                    FillViews();
                    Recommend();
                    SetStatus(doneStatus ?? "Pick the views to place.", null);
                }
                UpdateButtons();
            });
        }

        private void FillOptions() {
            PlacerInventory i = _inventory;
            // Guards the refill, so the SelectionChanged handlers do not clear moves or redraft
            // for each item.
            _filling = true;
            // The first entry means Revit's default and stands for "no choice".
            _viewportType.Items.Clear();
            _viewportType.Items.Add("Revit's default");
            foreach (ViewportTypeInfo type in i.ViewportTypes) _viewportType.Items.Add(type.Name);
            _viewportType.SelectedIndex = 0;

            _titleBlock.Items.Clear();
            foreach (PlacerTitleBlock tb in i.TitleBlocks) _titleBlock.Items.Add(tb.Name);
            // Start on the sheets' common title block when there is one.
            string common = i.Sheets.Where(delegate(PlacerSheet s) { return s.TitleBlockType.Length > 0; })
                .GroupBy(delegate(PlacerSheet s) { return s.TitleBlockType; }, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(delegate(IGrouping<string, PlacerSheet> g) { return g.Count(); })
                .Select(delegate(IGrouping<string, PlacerSheet> g) { return g.Key; }).FirstOrDefault();
            // Selects the title block whose name matches the common one; otherwise the first in
            // the list, or null when the model has none.
            _titleBlock.SelectedItem = i.TitleBlocks.Select(delegate(PlacerTitleBlock t) { return t.Name; })
                .FirstOrDefault(delegate(string n) { return string.Equals(n, common, StringComparison.OrdinalIgnoreCase); })
                ?? (_titleBlock.Items.Count > 0 ? _titleBlock.Items[0] : null);
            _filling = false;
        }

        private void FillViews() {
            // The rows are rebuilt from scratch on every filter, search or read.
            _viewRows.Children.Clear();
            if (_inventory == null) return;
            string text = _search.Text.Trim();
            // Keeps offered views that match the kind filter and contain the search text ignoring
            // case, then groups them by sheet kind and orders each group by name with the marks
            // comparer.
            List<PlaceableView> shown = _inventory.Offered()
                .Where(delegate(PlaceableView v) { return !_kindFilter.HasValue || SheetKinds.ForView(v.Kind) == _kindFilter.Value; })
                .Where(delegate(PlaceableView v) { return text.Length == 0 || v.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0; })
                // Grouped by what the views are: all the plans together, then
                // the details, then the schedules.
                .OrderBy(delegate(PlaceableView v) { return SheetKinds.ForView(v.Kind); })
                .ThenBy(delegate(PlaceableView v) { return v.Name; }, RevitTools.Core.Marks.NaturalComparer.Instance)
                .ToList();
            foreach (PlaceableView v in shown) {
                CheckBox check = new CheckBox {
                    IsChecked = _ticked.Contains(v.Id),
                    Margin = new Thickness(8, 4, 8, 4)
                };
                DockPanel row = new DockPanel();
                // Docked right as the first child, so the kind and size stay visible while a long
                // name trims with an ellipsis and shows in full in its tooltip.
                row.Children.Add(new TextBlock { Text = v.KindText + (v.SizeText.Length > 0 ? ", " + v.SizeText : string.Empty), Foreground = Theme.Muted, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                DockPanel.SetDock(row.Children[0], Dock.Right);
                row.Children.Add(new TextBlock { Text = v.Name, ToolTip = v.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                check.Content = row;
                long id = v.Id;
                check.Checked += delegate { Tick(id, true); };
                check.Unchecked += delegate { Tick(id, false); };
                // Views Revit cannot place are shown but disabled, with a tooltip saying why.
                if (!v.CanPlace) {
                    check.IsEnabled = false;
                    check.ToolTip = "Revit cannot place this view on a sheet.";
                }
                _viewRows.Children.Add(check);
            }
            // Empty after filtering shows a hint, not a blank box.
            if (shown.Count == 0) {
                _viewRows.Children.Add(new TextBlock { Text = "No views here. Views already on a sheet are left out.", Foreground = Theme.Muted, Margin = new Thickness(8) });
            }
            ShowPicked();
        }

        private void Tick(long id, bool on) {
            // The Contains check keeps each id at most once, even if Checked fires again for an id
            // already ticked.
            if (on && !_ticked.Contains(id)) _ticked.Add(id);
            if (!on) _ticked.Remove(id);
            // A different set of views gives a different layout, so earlier drags no longer apply.
            _moves.Clear();
            ShowPicked();
            // Recommend refills the sheets and then calls Preview, so ticking redrafts.
            Recommend();
        }

        private void ShowPicked() {
            _picked.Text = _ticked.Count == 0 ? "No views picked yet." : PlacerText.Views(_ticked.Count) + " picked. Views already on a sheet are left out.";
        }

        private void Recommend() {
            if (_inventory == null) return;
            // Recommends from the whole inventory, the ticked ids and the chosen title block name.
            _rec = SheetRecommender.Recommend(_inventory, _ticked, TitleBlockForRecommendation());
            // Nothing ticked gives an empty heading. NotSure wins over NewSheet, so an unsure
            // recommendation never claims a new sheet.
            _recHead.Text = _ticked.Count == 0 ? string.Empty
                : _rec.NotSure ? "NO RECOMMENDATION"
                : _rec.NewSheet ? "RECOMMENDED: A NEW SHEET"
                : "RECOMMENDED";
            _recText.Text = _ticked.Count == 0
                ? "Pick the views first. The tool then suggests a sheet when it is sure, and says why."
                : (_rec.Sheet != null ? _rec.Sheet.Number + " " + _rec.Sheet.Name + "\n" : string.Empty) + _rec.Message;
            // Refilled so the "(recommended)" mark follows the new recommendation.
            FillSheets();
            // Follows the recommendation unless the user chose a sheet that is still selected.
            // With no recommended sheet the selection becomes null, and Preview then asks the user
            // to pick a sheet.
            if (!_userChoseSheet || _sheets.SelectedItem == null) {
                // Set so that OnSheetChosen does not count this automatic choice as the user's.
                _filling = true;
                _sheets.SelectedItem = _rec.Sheet == null ? null
                    : _sheets.Items.OfType<SheetChoice>().FirstOrDefault(delegate(SheetChoice c) { return c.Sheet != null && c.Sheet.Id == _rec.Sheet.Id; });
                _filling = false;
            }
            Preview();
        }

        private string TitleBlockForRecommendation() {
            return _titleBlock.SelectedItem as string ?? string.Empty;
        }

        private void FillSheets() {
            // The items are rebuilt as new objects, so the old selection is found again by sheet
            // id, or as the new-sheet entry, further down.
            SheetChoice keep = _sheets.SelectedItem as SheetChoice;
            _filling = true;
            _sheets.Items.Clear();
            // Only sheets with a title block type are offered.
            foreach (PlacerSheet s in _inventory.Sheets.Where(delegate(PlacerSheet s) { return s.TitleBlockType.Length > 0; })) {
                _sheets.Items.Add(new SheetChoice(s, s.Number + " " + s.Name + (_rec != null && _rec.Sheet != null && _rec.Sheet.Id == s.Id ? " (recommended)" : string.Empty)));
            }
            if (_newRule != null) {
                // The new-sheet entry has a null Sheet and comes last.
                _sheets.Items.Add(new SheetChoice(null, "New sheet: " + _newRule.FirstNumber + " " + _newRule.Name));
            }
            // When the kept choice is no longer listed, for example the new-sheet rule is gone,
            // nothing ends up selected.
            if (keep != null) {
                _sheets.SelectedItem = _sheets.Items.OfType<SheetChoice>().FirstOrDefault(delegate(SheetChoice c) {
                    return keep.IsNew ? c.IsNew : (c.Sheet != null && keep.Sheet != null && c.Sheet.Id == keep.Sheet.Id);
                });
            }
            _filling = false;
        }

        private void OnSheetChosen() {
            if (_filling) return;
            // Only a real selection counts as the user's choice; a cleared list resets the flag.
            _userChoseSheet = _sheets.SelectedItem != null;
            _moves.Clear();
            Preview();
        }

        // ---- a new sheet ------------------------------------------------

        private void MakeNewSheet() {
            if (_inventory == null) return;
            // A number that does not collide with a sheet already in the model.
            string suggested = NewSheetNumber.Next(
                _rec != null && _rec.Kind != SheetKind.Unknown
                    ? _inventory.Sheets.Where(delegate(PlacerSheet s) { return SheetKinds.Classify(s, _inventory) == _rec.Kind; }).Select(delegate(PlacerSheet s) { return s.Number; }).ToList()
                    : _inventory.Sheets.Select(delegate(PlacerSheet s) { return s.Number; }).ToList(),
                _inventory.SheetNumbers);
            // The kind label passed to the dialog, and left empty when the kind is not known.
            string kindText = _rec == null || _rec.Kind == SheetKind.Unknown ? string.Empty
                : _rec.Kind == SheetKind.FloorPlan ? "PLANS"
                : _rec.Kind == SheetKind.Details ? "DETAILS" : "SCHEDULES";
            NewSheetDialog dialog = new NewSheetDialog(this, suggested, kindText);
            // A cancelled dialog or one with no rule leaves the list, the selection and the moves
            // as they were.
            if (dialog.ShowDialog() != true || dialog.Rule == null) return;
            _newRule = dialog.Rule;
            // Counts as the user's choice, so a later Recommend does not replace the new sheet
            // with the recommended one.
            _userChoseSheet = true;
            FillSheets();
            _filling = true;
            _sheets.SelectedItem = _sheets.Items.OfType<SheetChoice>().FirstOrDefault(delegate(SheetChoice c) { return c.IsNew; });
            _filling = false;
            _moves.Clear();
            Preview();
        }

        // ---- preview and apply ------------------------------------------

        private PlacerRequest BuildRequest(out string problem) {
            problem = null;
            SheetChoice choice = _sheets.SelectedItem as SheetChoice;
            PlacerSheet sheet = choice == null ? null : choice.Sheet;
            // Place only the picked views the recommendation said belong together.
            // The rest cannot be forced onto one sheet.
            bool pick = _rec != null && !_rec.NotSure && sheet != null && _rec.Sheet != null && sheet.Id == _rec.Sheet.Id && _rec.OtherViewIds.Count > 0;
            List<long> ids = pick
                ? _ticked.Where(delegate(long id) { return _rec.ViewIds.Contains(id); }).ToList()
                : new List<long>(_ticked);
            double gap;
            // Tries the user's culture first and then the invariant culture, so a dot decimal such
            // as 0.5 still parses where the comma is the decimal mark. Anything outside 0 to 6
            // inches is rejected.
            if ((!double.TryParse(_gap.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out gap)
                    && !double.TryParse(_gap.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out gap))
                    || gap < 0 || gap > 6) {
                problem = "Type the space between views in inches, from 0 to 6.";
                gap = 0.25;
            }
            // Index 0 or no selection sends an empty type, meaning Revit's default.
            string type = _viewportType.SelectedIndex <= 0 ? string.Empty : _viewportType.SelectedItem as string ?? string.Empty;
            // A new-sheet choice sends no sheet ids and sets CreateSheets. The title block comes
            // from the chosen sheet when there is one, else from the title block list. The gap is
            // divided by 12, so 0.25 inches becomes about 0.0208.
            PlacerRequest request = new PlacerRequest {
                ViewIds = ids,
                Order = PlacerOrder.LongestFirst,
                SheetIds = new List<long>(sheet == null ? new long[0] : new[] { sheet.Id }),
                TitleBlockType = (sheet != null ? sheet.TitleBlockType : null) ?? (_titleBlock.SelectedItem as string ?? string.Empty),
                CreateSheets = choice != null && choice.IsNew,
                NewSheets = (_newRule ?? new NewSheetRule()).Clone(),
                Gap = gap / 12,
                ViewportType = type
            };
            // A move only ever applies to a view still being placed this time.
            foreach (KeyValuePair<long, Vec2> m in _moves.Where(delegate(KeyValuePair<long, Vec2> m) { return ids.Contains(m.Key); })) {
                // Moves for views dropped from this request, for example by the recommendation
                // filter, stay in _moves but are not sent.
                request.Moves[m.Key] = m.Value;
            }
            return request;
        }

        /// <summary>
        /// Drafts a plan and shows it when it arrives.
        /// </summary>
        private void Preview() {
            // Ignored while code fills controls, so one redraft follows the fill instead of one
            // per change.
            if (_inventory == null || _filling) return;
            // With nothing to draft, the plan, job and queued work are cleared, so Place turns off
            // and no old drawing stays on screen.
            if (_ticked.Count == 0 || _sheets.SelectedItem == null) {
                _queue.Clear();
                _plan = null;
                _job = null;
                _preview.Show(null, null);
                // Clear the issues list so an old warning does not stay on the
                // screen.
                _issues.Children.Clear();
                ShowNotPlaced(null);
                _planText.Text = _ticked.Count == 0 ? "Pick the views to see where they go." : "Pick a sheet to see where the views go.";
                _showSheet.Visibility = Visibility.Collapsed;
                UpdateButtons();
                return;
            }
            string problem;
            PlacerRequest request = BuildRequest(out problem);
            // An invalid gap clears the plan the same way and shows the problem in place of a
            // summary.
            if (problem != null) {
                _queue.Clear();
                _plan = null;
                _job = null;
                _preview.Show(null, null);
                _issues.Children.Clear();
                ShowNotPlaced(null);
                _showSheet.Visibility = Visibility.Collapsed;
                _planText.Text = problem;
                UpdateButtons();
                return;
            }
            // A ticket of 0 means a draft is already running; the queue remembers that another is
            // wanted.
            int ticket = _queue.Start();
            if (ticket == 0) {
                // A plan is already being drafted. Say so instead of leaving the
                // previous plan standing as if it were current; when the running
                // one finishes the screen asks once more.
                _planText.Text = "Updating the preview...";
                UpdateButtons();
                return;
            }
            // Each draft gets fresh settings objects; this job is kept only if its result is
            // current.
            PlacerJob job = new PlacerJob {
                Request = request,
                Settings = new ViewPlacerSettings(),
                Align = new ViewportAlignSettings()
            };
            UpdateButtons();
            _host.Preview(job, delegate(ReportOutcome<PlacementPlan> outcome) {
                bool wanted;
                // Finish rejects results from older tickets. wanted says a newer request arrived
                // while this one ran, so it is drafted now.
                if (!_queue.Finish(ticket, out wanted)) {
                    // This result is out of date: draft again if a newer
                    // request is waiting.
                    if (wanted) Preview();
                    else UpdateButtons();
                    return;
                }
                // A failed or cancelled draft clears both plan and job, so Place cannot act on an
                // older plan.
                if (outcome.Result == null) {
                    _plan = null;
                    _job = null;
                    _preview.Show(null, null);
                    ShowNotPlaced(null);
                    _planText.Text = outcome.Cancelled ? "Cancelled." : (outcome.Error ?? "The preview did not finish.");
                    UpdateButtons();
                    return;
                }
                // The job is stored only with a plan it produced, so Apply sends the same request
                // that was previewed.
                _job = job;
                ShowPlan(outcome.Result);
                UpdateButtons();
            });
        }

        private void ShowPlan(PlacementPlan plan) {
            _plan = plan;
            // Shows sheets that take views, plus new sheets even when empty, and leaves out
            // skipped ones.
            List<PlannedSheet> sheets = plan.Sheets.Where(delegate(PlannedSheet s) { return !s.Skipped && (s.Placements.Count > 0 || s.New); }).ToList();
            // Keep showing the same sheet when it is still in the plan.
            _filling = true;
            PlannedSheet keep = _showSheet.SelectedItem as PlannedSheet;
            _showSheet.Items.Clear();
            foreach (PlannedSheet s in sheets) _showSheet.Items.Add(s);
            _showSheet.DisplayMemberPath = "Label";
            PlannedSheet match = sheets.FirstOrDefault(delegate(PlannedSheet s) { return s.IsSameSheetAs(keep); });
            // Falls back to the first sheet when the one on show is no longer in the plan.
            _showSheet.SelectedItem = match != null ? match : sheets.FirstOrDefault();
            // The picker is shown only when the plan spans more than one sheet.
            _showSheet.Visibility = sheets.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            _filling = false;
            ShowChosenSheet();

            _issues.Children.Clear();
            // Views the plan could not place.
            ShowNotPlaced(plan);
            // Lists each placed view whose moved spot conflicts, asking the user to move it again.
            foreach (PlacementRow row in plan.Rows.Where(delegate(PlacementRow r) { return r.Status == PlacementStatus.Place && r.Conflict.Length > 0; })) {
                _issues.Children.Add(new TextBlock {
                    Text = row.ViewName + " (moved): " + row.Conflict + ". Move it again before you place.",
                    Foreground = Theme.Bad, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0)
                });
            }
            // A plan problem replaces the summary. Otherwise the summary notes that picks left out
            // by the recommendation need another sheet, but only when the recommended sheet is the
            // one chosen.
            _planText.Text = plan.Problem.Length > 0 ? plan.Problem
                : plan.Summary() + " Nothing is placed until you click Place."
                  + ((_rec != null && _rec.OtherViewIds.Count > 0 && (_sheets.SelectedItem as SheetChoice) != null
                      && (_sheets.SelectedItem as SheetChoice).Sheet != null && _rec.Sheet != null && (_sheets.SelectedItem as SheetChoice).Sheet.Id == _rec.Sheet.Id)
                      ? " The other " + PlacerText.Views(_rec.OtherViewIds.Count) + " you picked need another sheet." : string.Empty);
            string clash = PlacerText.ConflictText(plan);
            // A conflict text goes first, so it is read before the summary.
            if (clash.Length > 0) _planText.Text = clash + " " + _planText.Text;
            ShowChosenSheetBanner(plan);
        }

        /// <summary>
        /// The banner says "YOUR SHEET" when the sheet the user picked takes the
        /// views. Otherwise it shows the recommendation, redone without the views
        /// that cannot go anywhere.
        /// </summary>
        private void ShowChosenSheetBanner(PlacementPlan plan) {
            // Without a recommendation or ticks the banner is left as Recommend set it.
            if (_rec == null || _ticked.Count == 0) return;
            // Views the plan could not put anywhere are excluded from a fresh recommendation,
            // which replaces _rec.
            HashSet<long> beaten = RevitTools.Core.Placement.PlacerText.CannotGoAnywhere(plan);
            if (beaten.Count > 0 && _inventory != null) {
                _rec = SheetRecommender.Recommend(_inventory, _ticked, TitleBlockForRecommendation(), beaten);
            }
            string text = (_rec.Sheet != null ? _rec.Sheet.Number + " " + _rec.Sheet.Name + "\n" : string.Empty) + _rec.Message;
            string head = _rec.NotSure ? "NO RECOMMENDATION" : _rec.NewSheet ? "RECOMMENDED: A NEW SHEET" : "RECOMMENDED";
            // Only a sheet the user picked is named as theirs.
            SheetChoice choice;
            // The assignment inside the condition runs only when the user chose a sheet, so a
            // recommended sheet picked automatically is never named as theirs.
            PlacerSheet sheet = _userChoseSheet && (choice = _sheets.SelectedItem as SheetChoice) != null ? choice.Sheet : null;
            // A null note falls back to the recommendation heading and text.
            string note = sheet == null ? null : RevitTools.Core.Placement.PlacerText.ChosenSheetFits(plan, sheet.Number, sheet.Name, _ticked.Count);
            _recHead.Text = note == null ? head : "YOUR SHEET";
            _recText.Text = note == null ? text : note;
        }

        private void ShowNotPlaced(PlacementPlan plan) {
            // Cleared first; the box is shown only when lines were added, so a null plan leaves it
            // hidden.
            _notPlaced.Children.Clear();
            foreach (string line in RevitTools.Core.Placement.PlacerText.NotPlacedLines(plan)) {
                _notPlaced.Children.Add(new TextBlock {
                    Text = line, Foreground = Theme.Warning,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0)
                });
            }
            if (_notPlacedBox != null) _notPlacedBox.Visibility = _notPlaced.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowChosenSheet() {
            // Skipped during fills and when no plan is drafted, which leaves the preview as it is.
            if (_filling || _plan == null) return;
            _preview.Show(_plan, _showSheet.SelectedItem as PlannedSheet);
        }

        /// <summary>
        /// While anything is working or a preview is being drafted, the buttons
        /// are off; Place also waits for a current plan that can be applied.
        /// </summary>
        private void UpdateButtons() {
            // Called before all buttons exist; once _place is set, _reload is set too.
            if (_place == null) return;
            bool busy = _chrome.Running || _queue.Running;
            // While the queue is stale, the label stays plain "Place" rather than counting views
            // from a plan that is out of date.
            _place.Content = _queue.Stale ? "Place"
                : RevitTools.Core.Placement.PlacerText.PlaceButton(_plan);
            // Place needs an idle window, a current queue and a plan that can apply.
            _place.IsEnabled = !busy && !_queue.Stale && _plan != null && _plan.CanApply;
            // Reset only helps when there are moves to undo.
            if (_reset != null) _reset.IsEnabled = !busy && _moves.Count > 0;
            if (_newSheet != null) _newSheet.IsEnabled = !busy && _inventory != null;
            _reload.IsEnabled = !busy;
        }

        private void Apply() {
            // Needs both the plan and the job that drafted it, and no other job running.
            if (_chrome.Running || _plan == null || _job == null) return;
            if (!Licensed()) return;
            Confirm(_plan, _job, null);
        }

        /// <summary>
        /// Asked with the words of what it is about to do, not the tool's name.
        /// </summary>
        private void Confirm(PlacementPlan plan, PlacerJob job, string replanned) {
            // A replan reason, when given, is put before the plan's own confirm text.
            string text = ReplanText(replanned) + plan.ConfirmText();
            // A plan that cannot apply is explained and redrawn instead of asked about. Its own
            // problem comes first, then a conflict with a moved view, then the confirm text
            // without a continue prompt.
            if (!plan.CanApply) {
                Tell("Nothing to place", plan.Problem.Length > 0 ? plan.Problem
                    : plan.HasConflict ? "A view you moved overlaps something or leaves the sheet. Move it again first."
                    : RevitTools.Core.Popups.PopupText.WithoutContinue(text));
                ShowPlan(plan);
                UpdateButtons();
                return;
            }
            // Declining leaves the model and the window untouched.
            if (!ConfirmApply("Place these views?", text, RevitTools.Core.Placement.PlacerText.PlaceButton(plan))) return;

            job.Progress = _chrome.OnProgress;
            _chrome.SetBusy(true, "Placing...");
            UpdateButtons();
            // The fingerprint lets the host tell whether the model still matches this plan before
            // it writes.
            _host.Apply(job, plan.Fingerprint(), delegate(ReportOutcome<PlacerApplyResult> outcome) {
                _chrome.SetBusy(false, string.Empty);
                UpdateButtons();
                // No result or no plan means nothing was written, and an error dialog follows
                // unless the user cancelled.
                if (outcome.Result == null || outcome.Result.Plan == null) {
                    SetStatus(outcome.Cancelled ? "Cancelled: nothing was changed." : (outcome.Error ?? "Place did not finish; nothing was changed."), Theme.Bad);
                    if (!outcome.Cancelled) TellFailed("Place did not finish", outcome.Error, "Place did not finish; nothing was changed.");
                    return;
                }
                PlacerApplyResult result = outcome.Result;
                // A replanned result was not applied. The fresh plan is drawn and the user is
                // asked again with the same job.
                if (result.Replanned) {
                    // The model changed while the dialog was open: show a fresh
                    // plan and ask again rather than applying the old one.
                    ShowPlan(result.Plan);
                    PlacementPlan again = result.Plan;
                    string reason = result.ReplanReason;
                    // Posted to the dispatcher, so the new confirm dialog opens after this
                    // callback has returned.
                    Dispatcher.BeginInvoke((Action)(delegate { Confirm(again, job, reason); }));
                    return;
                }
                PlacerApplyOutcome done = result.Outcome;
                if (done.Applied) {
                    List<string> notes = new List<string>();
                    // Reports a shortfall when fewer views were verified than planned, for example
                    // 4 of 5.
                    if (done.Verified < result.Plan.PlaceCount) notes.Add(PlacerText.Placed(done.Verified, result.Plan.PlaceCount, 0));
                    if (done.Larger.Count > 0) notes.Add(done.Larger.Count + " read back larger than planned: check those sheets for overlaps.");
                    // At most four host messages are added to the notice.
                    notes.AddRange(done.Messages.Take(4));
                    Notify(notes.Count > 0 ? RevitTools.Core.Popups.NoticeKind.DoneWithNotes : RevitTools.Core.Popups.NoticeKind.Done,
                        RevitTools.Core.Popups.ResultText.Placed(done.Verified,
                            result.Plan.Rows.Where(delegate(PlacementRow r) { return r.Status == PlacementStatus.Place; }).Select(delegate(PlacementRow r) { return r.SheetNumber; })),
                        new[] { "One Ctrl+Z in Revit undoes it." }.Concat(notes));
                    HashSet<long> placed = new HashSet<long>(
                        result.Plan.Rows.Where(delegate(PlacementRow r) { return r.Status == PlacementStatus.Place; }).Select(delegate(PlacementRow r) { return r.ViewId; }));
                    // Placed views are unticked now; the Read below prunes again from the fresh
                    // inventory.
                    _ticked.RemoveAll(placed.Contains);
                    _moves.Clear();
                    // After a place the next pick starts clean, so the recommendation can choose
                    // the sheet again.
                    _userChoseSheet = false;
                    _newRule = null;
                    // The status says what was placed and that the views left
                    // behind can still be picked.
                    string placedTitle = RevitTools.Core.Popups.ResultText.Placed(done.Verified,
                        result.Plan.Rows.Where(delegate(PlacementRow r) { return r.Status == PlacementStatus.Place; }).Select(delegate(PlacementRow r) { return r.SheetNumber; }));
                    string placedText = placedTitle + " Pick more views if there are others to place.";
                    SetStatus(placedText, null);
                    // Re-reads the model so placed views leave the list, keeping the placed
                    // message as the status.
                    Read(placedText);
                } else {
                    // Not applied: the host's reasons are shown and the status says nothing
                    // changed.
                    Notify(RevitTools.Core.Popups.NoticeKind.Problem, "Nothing was changed",
                        RevitTools.Core.Popups.ResultText.Reasons(done.Messages),
                        RevitTools.Core.Popups.PopupKind.Error);
                    SetStatus(ReportChrome.NothingChanged(done.Messages), Theme.Bad);
                }
                UpdateButtons();
            });
        }

        private void ReloadLatest() {
            // A declined confirm does nothing. A null message from the host means the reload
            // worked, and only then is the model read again.
            if (!ConfirmReloadLatest()) return;
            _host.ReloadLatest(delegate(string message) {
                ReloadedLatest(message, "The model is read again.");
                if (message == null) Read();
            });
        }

        /// <summary>
        /// The model changed while the window is kept open. The plan on screen
        /// was read from a model that no longer matches, so say so. The writer
        /// re-plans before it applies, so acting anyway cannot place a stale
        /// plan: the dialog asks again with what changed.
        /// </summary>
        private void OnModelChanged(object sender, EventArgs e) {
            // Captured when the event fires, so changes made by this window's own running job,
            // such as its own Place, are not flagged as stale.
            bool own = _chrome.Running;
            try {
                // Posted to the dispatcher so the controls are touched on their own thread.
                // Running and inventory are checked again when the post runs.
                Dispatcher.BeginInvoke((Action)(delegate {
                    if (own || _chrome.Running || _inventory == null) return;
                    _chrome.Stale.Visibility = Visibility.Visible;
                    SetStatus("The model changed since it was read. Place checks again and asks you to confirm if anything changed.", Theme.Warning);
                }));
            } catch (Exception ex) {
                // A failure to post is logged, not thrown back into the host's event.
                RevitTools.Core.Diagnostics.Log.Error("Place Views stale flag", ex);
            }
        }
    }
}
