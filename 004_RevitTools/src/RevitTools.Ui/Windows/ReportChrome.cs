/*
 * Builds the parts every report dialog shares and tracks the state of one report run at a time.
 * The constructor makes the Summary line, a Stale band with a Refresh button, and a Busy overlay
 * holding a progress text, a 0-to-1 progress bar and a Cancel button; the caller places these in
 * its own layout. A run goes SetBusy(true), repeated OnProgress calls whose result says whether to
 * go on, then SetBusy(false). The Running and CancelRequested flags tie the Cancel button,
 * RequestCancel and MarkStale to that run. The static helpers build grids, columns, filters,
 * buttons and check lists, and copy grid cells.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RevitTools.Ui.Hosting;

namespace RevitTools.Ui.Windows
{
    // Shared pieces of the report dialogs: the stale notice, the busy overlay,
    // the column layout rules, cell copying, and the simple building blocks used
    // while laying out a dialog.
    //
    // The progress bar and its stop button live in a busy overlay that covers the
    // grid's entire width, not inside the Refresh row.
    internal sealed class ReportChrome
    {
        /// <summary>
        /// Band text for a model change that came from outside this report's own run.
        /// </summary>
        public const string StaleText = "Stale: the model changed after this report ran.";
        /// <summary>
        /// Band text for a change made while this report was running.
        /// </summary>
        public const string FixedText = "Fixed. Click Refresh to read the model again and update the list.";

        /// <summary>
        /// Dispatcher of the thread that owns these controls, used to pump it during a scan and to
        /// post band updates.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Maximum is 1, so progress is set as the fraction done over total.
        /// </summary>
        private readonly ProgressBar _progress = new ProgressBar { Height = 14, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 8, 0, 8) };
        private readonly TextBlock _progressText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _staleText;
        /// <summary>
        /// Time of the last UI update in OnProgress; MinValue makes the first call update at once.
        /// </summary>
        private System.DateTime _lastPump = System.DateTime.MinValue;

        /// <summary>
        /// refresh runs on each Refresh click; the band and the overlay both start collapsed.
        /// </summary>
        public ReportChrome(Dispatcher dispatcher, System.Action refresh)
        {
            _dispatcher = dispatcher;
            Summary = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4), Text = "Not run yet." };

            DockPanel strip = new DockPanel();
            Button refreshButton = Theme.SmallButton("Refresh");
            refreshButton.Click += (s, e) => refresh();
            DockPanel.SetDock(refreshButton, Dock.Right);
            strip.Children.Add(refreshButton);
            _staleText = new TextBlock { Text = StaleText, Foreground = Theme.Warning, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            strip.Children.Add(_staleText);
            Stale = new Border { Background = Theme.Band, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 4), Visibility = Visibility.Collapsed, Child = strip };

            StackPanel content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Width = 360 };
            content.Children.Add(_progressText);
            content.Children.Add(_progress);
            Button cancel = Theme.Button("Cancel", false);
            cancel.HorizontalAlignment = HorizontalAlignment.Right;
            // Cancel only sets a flag; the scan stops when it next gets false from OnProgress.
            cancel.Click += (s, e) => { CancelRequested = true; };
            content.Children.Add(cancel);

            Border card = new Border { BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), Padding = new Thickness(16),
                Background = Theme.Background, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = content };
            // The overlay has the window background, so whatever it is laid over is hidden while
            // it shows, with the card centred on it.
            Grid grid = new Grid { Visibility = Visibility.Collapsed, Background = Theme.Background };
            grid.Children.Add(card);
            Busy = grid;
        }

        public TextBlock Summary { get; }
        public Border Stale { get; }
        public Grid Busy { get; }
        /// <summary>
        /// True between SetBusy(true) and SetBusy(false); MarkStale reads it to tell this run's
        /// changes from others.
        /// </summary>
        public bool Running { get; private set; }
        /// <summary>
        /// Set by the Cancel button or RequestCancel and cleared by every SetBusy call.
        /// </summary>
        public bool CancelRequested { get; private set; }

        // Stop the scan in progress.
        public void RequestCancel()
        {
            CancelRequested = true;
        }

        public void SetBusy(bool busy, string text = "")
        {
            Running = busy;
            // Clearing here keeps a cancel left over from an earlier run from stopping the next
            // one.
            CancelRequested = false;
            Busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            _progressText.Text = text;
            _progress.Value = 0;
        }

        /// <summary>
        /// Called by the scan with a label and counts; returns true to go on and false once cancel
        /// was asked. The UI is updated at most once per 100 ms, so a scan that reports every item
        /// does not spend its time redrawing.
        /// </summary>
        public bool OnProgress(string what, int done, int total)
        {
            // While ModelEditScope.Active is set, the UI is neither updated nor pumped; only the
            // cancel state is returned.
            if (ModelEditScope.Active) return !CancelRequested;
            try
            {
                System.DateTime now = System.DateTime.UtcNow;
                if ((now - _lastPump).TotalMilliseconds >= 100)
                {
                    _lastPump = now;
                    _progressText.Text = what;
                    // Example: done 30 of total 120 gives 0.25; done above total is held at 1, and
                    // total 0 shows 0 instead of dividing by zero.
                    _progress.Value = total > 0 ? System.Math.Min(1.0, (double)done / total) : 0;
                    // Invoking an empty delegate at Background priority makes the dispatcher first
                    // run its pending higher-priority work, such as layout, rendering and input,
                    // so the bar repaints and a Cancel click is seen during a scan on this thread.
                    _dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(delegate { }));
                }
            }
            catch (System.Exception ex)
            {
                // A failed update is logged and ignored; the scan goes on and the cancel state is
                // still returned.
                RevitTools.Core.Diagnostics.Log.Error("Progress", ex);
            }
            return !CancelRequested;
        }

        // The band is shown on the UI thread; a change made while this report was
        // running reads as fixed, any other change as stale.
        public void MarkStale(bool hasReport)
        {
            // Running is read now, at the moment of the change, because the run may have ended by
            // the time the posted delegate runs.
            bool own = Running;
            try
            {
                // Posted rather than invoked, so the caller does not wait on the UI thread.
                _dispatcher.BeginInvoke(new System.Action(delegate
                {
                    if (!hasReport) return;
                    // A change during a run shows Fixed; one from outside a run shows Stale only
                    // if no run has started since; an outside change while another run is now
                    // going shows nothing.
                    if (own) ShowBand(FixedText, Theme.Good);
                    else if (!Running) ShowBand(StaleText, Theme.Warning);
                }));
            }
            catch (System.Exception ex)
            {
                RevitTools.Core.Diagnostics.Log.Error("Stale flag", ex);
            }
        }

        // Enter zooms to the selected rows; where the caller asks for it, a double
        // click on a row does the same.
        public static void ZoomShortcuts(DataGrid grid, System.Action zoom, bool doubleClick = true)
        {
            grid.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                // Only plain Enter counts; Enter with Shift, Ctrl or Alt keeps its normal
                // handling.
                if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
                // Nothing happens with no selection, or when Enter comes from a text box inside
                // the grid.
                if (grid.SelectedItems.Count == 0 || e.OriginalSource is TextBox) return;
                zoom();
                // Marking it handled stops the grid's own Enter handling, which would move the
                // selection to the next row.
                e.Handled = true;
            };
            if (!doubleClick) return;
            grid.MouseDoubleClick += delegate(object s, MouseButtonEventArgs e)
            {
                DependencyObject d = e.OriginalSource as DependencyObject;
                // Only double clicks inside a row zoom; headers and empty space have no row
                // container and are ignored.
                if (d != null && ItemsControl.ContainerFromElement(grid, d) is DataGridRow) zoom();
            };
        }

        // Shows a message in the band, in the given colour.
        public void ShowBand(string text, Brush brush)
        {
            // Nothing in this class collapses Stale again, so the message stays until the caller
            // hides it.
            _staleText.Text = text;
            _staleText.Foreground = brush;
            Stale.Visibility = Visibility.Visible;
        }

        public static DataGrid Grid()
        {
            // Read-only with whole-row, multi-row selection; copying includes the headers, and
            // virtualization builds containers only for visible rows and columns.
            return new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
                EnableRowVirtualization = true,
                EnableColumnVirtualization = true
            };
        }

        public static DataGridTextColumn Column(DataGrid grid, string header, string path, double width)
        {
            // The same path drives the cell text, sorting and the tooltip.
            DataGridTextColumn column = new DataGridTextColumn { Header = header, Binding = new Binding(path), SortMemberPath = path };
            Size(column, header, width);
            FullTextTip(column, path);
            grid.Columns.Add(column);
            return column;
        }

        // Elided text shows its complete value in a tooltip.
        public static void FullTextTip(DataGridTextColumn column, string path)
        {
            // The tooltip binds to the same path as the cell, so it shows the full value whatever
            // is trimmed.
            Style style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ToolTipProperty, new Binding(path)));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            column.ElementStyle = style;
        }

        // The header sets the floor of a column's width. A column that fills spare
        // width takes a star share and may wrap its text; the others size to their
        // cells up to a cap.
        public static void Size(DataGridColumn column, string header, double width)
        {
            // ColumnRules decides from the header text alone; example: width 80 with a header
            // floor of 120 gives MinWidth 120.
            double floor = RevitTools.Core.Reports.ColumnRules.HeaderWidth(header);
            column.MinWidth = System.Math.Max(width, floor);
            if (RevitTools.Core.Reports.ColumnRules.FillsSpareWidth(header))
            {
                // A star width of 1 shares the leftover width equally with other star columns.
                column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                if (RevitTools.Core.Reports.ColumnRules.Wraps(header))
                {
                    DataGridTextColumn text = column as DataGridTextColumn;
                    if (text != null)
                    {
                        // Wrapping text columns get a floor of 160, or the header floor if larger;
                        // other column types skip this step.
                        column.MinWidth = System.Math.Max(160, floor);
                        Style wrap = new Style(typeof(TextBlock));
                        wrap.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
                        text.ElementStyle = wrap;
                    }
                }
            }
            else
            {
                column.Width = DataGridLength.SizeToCells;
                // MaxWidth is 480 unless MinWidth is already wider, so it never falls below
                // MinWidth; a header floor of 520 gives both 520.
                column.MaxWidth = System.Math.Max(column.MinWidth, 480);
            }
        }

        public static ComboBox FilterBox(WrapPanel panel, string label, System.Action changed, double width = 110)
        {
            // An empty label adds no caption.
            if (label.Length > 0)
            {
                panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Muted, Margin = new Thickness(0, 0, 4, 0) });
            }
            ComboBox box = new ComboBox { MinWidth = width, Margin = new Thickness(0, 0, 8, 4) };
            // changed runs on every selection change, including those Fill makes.
            box.SelectionChanged += delegate { changed(); };
            panel.Children.Add(box);
            return box;
        }

        public static void Fill(ComboBox box, System.Collections.Generic.List<string> choices)
        {
            // The current choice is read before ItemsSource is replaced, then restored if still
            // offered.
            string keep = box.SelectedItem as string;
            box.ItemsSource = choices;
            // Example: with B selected and choices A, B, C, B stays; with A, C the first, A, is
            // chosen; an empty list selects nothing.
            box.SelectedItem = keep != null && choices.Contains(keep) ? (object)keep : (choices.Count > 0 ? (object)choices[0] : null);
        }

        public static Button RowButton(Panel panel, System.Collections.Generic.List<Button> list, string text, string tip, System.Action action)
        {
            Button button = Theme.SmallButton(text);
            button.ToolTip = tip;
            // The first button in the panel gets no left gap, later ones 4.
            button.Margin = new Thickness(panel.Children.Count == 0 ? 0 : 4, 0, 0, 0);
            button.Click += delegate { action(); };
            panel.Children.Add(button);
            // Also recorded in list, so the caller holds every row button it made.
            list.Add(button);
            return button;
        }

        // A change that altered nothing says so, with the first reasons given.
        public static string NothingChanged(System.Collections.Generic.IEnumerable<string> messages)
        {
            // Example: messages 'A is pinned.' and 'B is locked.' give 'Nothing was changed. A is
            // pinned. B is locked.'; a third message is dropped, and text already starting with
            // 'Nothing was changed' is not prefixed twice.
            string reason = string.Join(" ", System.Linq.Enumerable.Take(messages, 2));
            return reason.StartsWith("Nothing was changed", System.StringComparison.Ordinal)
                ? reason : "Nothing was changed. " + reason;
        }

        public static bool Copy(DataGrid grid)
        {
            try
            {
                // Runs the grid's Copy command on its selection; with IncludeHeader the header row
                // goes into the copied text too.
                ApplicationCommands.Copy.Execute(null, grid);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Either failure from the copy comes back as false instead of propagating to the
                // caller.
                return false;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }

        public static CheckBox Check(string text, string tip = null)
        {
            return new CheckBox { Content = text, Margin = new Thickness(0), ToolTip = tip };
        }

        public static RadioButton Radio(string text, string group)
        {
            // Radio buttons sharing a GroupName exclude each other even across different panels.
            return new RadioButton { Content = text, GroupName = group, Margin = new Thickness(0) };
        }

        public static (Border host, List<CheckBox> boxes) CheckList(IEnumerable<string> names, double maxHeight = 120)
        {
            // Each name serves as both key and caption.
            return CheckList(names.Select(n => (n, n)), maxHeight);
        }

        // A box may carry a caption and a key of its own.
        public static (Border host, List<CheckBox> boxes) CheckList(IEnumerable<(string Key, string Caption)> entries, double maxHeight = 120)
        {
            StackPanel panel = new StackPanel();
            List<CheckBox> boxes = new List<CheckBox>();
            foreach ((string key, string caption) in entries)
            {
                // Tag keeps the key, so callers can read Tag from checked boxes instead of the
                // caption.
                CheckBox box = new CheckBox { Content = caption, Tag = key, Margin = new Thickness(0) };
                boxes.Add(box);
                panel.Children.Add(box);
            }
            if (boxes.Count == 0)
            {
                // With no entries a muted placeholder is shown and the returned list is empty.
                panel.Children.Add(new TextBlock { Text = "(none in this model)", Foreground = Theme.Muted, Margin = new Thickness(0) });
            }
            Border border = new Border { BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), Margin = new Thickness(16, 0, 0, 4) };
            // The list scrolls once it grows past maxHeight, 120 by default.
            ScrollViewer scroll = new ScrollViewer { Content = panel, MaxHeight = maxHeight, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            border.Child = scroll;
            return (border, boxes);
        }
    }
}
