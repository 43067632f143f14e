/*
 * Shows the rooms of a RoomLog with their area and exterior exposure by direction, and passes user
 * choices on as Requested events that carry an ExposurePanelAction; the log itself is only read
 * here. Fill must be called to build the display. Entry 0 gets a detailed card with a direction
 * table, notes and warnings, and, when its name is a suggestion, a box to accept or rename it.
 * Later entries go into a list. Renames go through NameWindow and are handed over through
 * PendingName before the Rename request, and closing the window raises TurnOff unless
 * CloseFromCommand started the close.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Ui.Windows
{
    /// <summary>
    /// The Area and Exterior Exposure palette.
    /// </summary>
    public sealed class ExposurePanel : Window
    {
        /// <summary>
        /// Holds the card for entry 0 of the log, plus its suggestion box when it has one; Fill
        /// clears and rebuilds it on every call.
        /// </summary>
        private readonly StackPanel _latest;
        /// <summary>
        /// Lists entries from index 1 onward; its columns bind to Name, Area and Lf, which must
        /// match the property names of the anonymous rows built in Fill.
        /// </summary>
        private readonly ListView _earlier;
        private readonly Button _log;
        /// <summary>
        /// Kept from the last Fill so Copy and Latest can read the log and setup after that call
        /// returns; both are null until the first Fill.
        /// </summary>
        private RoomLog _roomLog;
        private ExposureSetup _setup;
        private UnitsInUse _units;
        private readonly TextBlock _unitsLine;

        public event EventHandler<ExposurePanelAction> Requested;
        /// <summary>
        /// Set by AskRename just before the Rename request is raised, so a Requested handler reads
        /// the new name here; it keeps the last value afterwards.
        /// </summary>
        public string PendingName { get; private set; }
        /// <summary>
        /// True once CloseFromCommand starts closing, which makes OnClosed skip raising TurnOff, so
        /// a close ordered from outside does not come back as a request; it is never reset.
        /// </summary>
        private bool _closingFromCommand;
        public void CloseFromCommand() { _closingFromCommand = true; Close(); }

        public ExposurePanel(nint owner)
        {
            Title = SetwiseWindow.ProductName + ": Area and Exterior Exposure";
            Theme.Apply(this);
            ShowInTaskbar = false;
            Width = 380;
            SizeToContent = SizeToContent.Height;
            NativeWindows.CentreOnOwner(this, owner);

            StackPanel body = new StackPanel { Margin = new Thickness(16) };
            body.Children.Add(Notice());
            _unitsLine = Theme.Hint(string.Empty);
            body.Children.Add(_unitsLine);
            _latest = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            body.Children.Add(_latest);
            body.Children.Add(Theme.Section("Earlier rooms"));
            GridView columns = new GridView();
            columns.Columns.Add(new GridViewColumn { Header = "Room", Width = 170, DisplayMemberBinding = new System.Windows.Data.Binding("Name") });
            columns.Columns.Add(new GridViewColumn { Header = "SF", Width = 70, DisplayMemberBinding = new System.Windows.Data.Binding("Area") });
            columns.Columns.Add(new GridViewColumn { Header = "Exposure", Width = 90, DisplayMemberBinding = new System.Windows.Data.Binding("Lf") });
            _earlier = new ListView { View = columns, MaxHeight = 220 };
            body.Children.Add(_earlier);

            WrapPanel buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            _log = Theme.SmallButton("Room log");
            _log.Click += delegate { Ask(ExposurePanelAction.Log); };
            Button setup = Theme.SmallButton("Setup...");
            setup.Click += OnSetup;
            Button copy = Theme.SmallButton("Copy");
            copy.Click += OnCopy;
            Button done = Theme.Button("Done", primary: true);
            done.Click += OnClose;
            foreach (Button b in new[] { _log, setup, copy, done }) { b.Margin = new Thickness(0, 0, 8, 0); buttons.Children.Add(b); }
            body.Children.Add(buttons);
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // Esc on the panel ends the tool, as closing it does.
            KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) OnCloseWindow(s, e); };
            // Closing the window by its frame raises TurnOff through OnClosed; the close itself is
            // not cancelled.
            Closing += OnClosed;
        }

        /// <summary>The caution that goes with the panel's numbers.</summary>
        internal static Border Notice()
        {
            Border box = new Border { Background = Theme.Surface2, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8) };
            box.Child = new TextBlock { Text = "Quick check only. Not a load calculation. Check every area and length before you rely on it.", TextWrapping = TextWrapping.Wrap };
            return box;
        }

        /// <summary>
        /// Raises Requested only when a handler is subscribed; with no subscriber a click is
        /// dropped with no effect.
        /// </summary>
        private void Ask(ExposurePanelAction action) { if (Requested != null) Requested(this, action); }

        /// <summary>
        /// Replaces the whole display from the given log. units must not be null, and setup is read
        /// by Latest for its north angle, so it must be set whenever the log has entries. The log
        /// and setup fields are assigned before the null check on units.
        /// </summary>
        public void Fill(RoomLog log, ExposureSetup setup, UnitsInUse units)
        {
            _roomLog = log;
			_setup = setup;
			_units = units ?? throw new ArgumentNullException("units");

			_unitsLine.Text = DrawingUnits.Line(_units) + ".";
			// A NotSet source means the drawing's units were not known, so the line takes the
			// warning colour.
			_unitsLine.Foreground = _units.Source == UnitSource.NotSet ? Theme.Warning : Theme.Muted;

			// Example: a log with three entries gives the button text "Room log (3)".
			_log.Content = "Room log (" + log.Entries.Count.ToString(CultureInfo.InvariantCulture) + ")";
            _latest.Children.Clear();
            if (log.Entries.Count == 0) _latest.Children.Add(Theme.Hint("Click inside a room in the drawing. Its area and exterior exposure show here."));
			else
			{
				_latest.Children.Add(Latest(log.Entries[0]));
				// The suggestion box appears only while the name is still the suggested one and
				// the suggestion text is not null or empty.
				if (log.Entries[0].NameSource == RoomNameSource.Suggested && !string.IsNullOrEmpty(log.Entries[0].Suggestion)) _latest.Children.Add(SuggestionBox(log.Entries[0]));
			}
            // Skip(1) leaves out the entry already shown in the card, so with one entry or none
            // the list is empty.
            _earlier.ItemsSource = log.Entries.Skip(1).Select(e => new { e.Name, Area = ExposureText.Area(e.AreaSf), Lf = ExposureText.ShortExposure(e.Lf) }).ToList();
        }

        /// <summary>
        /// Builds the card for one entry: the name with its own Rename button, the area, source
        /// notes, a direction table and any warnings that come from the setup and the units.
        /// </summary>
        private Border Latest(RoomLogEntry e)
        {
            StackPanel box = new StackPanel();
            DockPanel heading = new DockPanel();
            TextBlock area = new TextBlock { Text = ExposureText.Area(e.AreaSf) + " SF", FontSize = 18, FontWeight = FontWeights.SemiBold };
            DockPanel.SetDock(area, Dock.Right);
            heading.Children.Add(area);
            StackPanel nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock { Text = e.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Bottom });
            Button renameThis = Theme.SmallButton("Rename...");
            renameThis.Margin = new Thickness(8, 0, 0, 0);
            renameThis.Click += delegate { AskRename(e.Name); };
            nameRow.Children.Add(renameThis);
            heading.Children.Add(nameRow);
            box.Children.Add(heading);
            box.Children.Add(Theme.Hint(ExposureText.SourceNote(e.Source) + "."
                + (e.Source == RoomSource.Space ? " Spaces can be drawn to the wall centerline or as gross areas. Check one against the walls before you rely on it." : string.Empty)));
            // Singular and plural wording: 1 gives "1 door gap was closed…", 3 gives "3 door gaps
            // were closed…".
            if (e.GapsClosed > 0)
                box.Children.Add(Theme.Hint(e.GapsClosed == 1 ? "1 door gap was closed to find this room." : e.GapsClosed.ToString(CultureInfo.InvariantCulture) + " door gaps were closed to find this room."));

            Grid grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            AddRow(grid, true, "Exposure", "LF", "SF");
            // A row appears only for each of the eight directions whose length is at least 0.05;
            // for example, an Lf[i] of 0.04 gets no row. Text from NoExposure is added below only
            // when it is not empty.
            for (int i = 0; i < 8; i++)
                if (e.Lf[i] >= 0.05) AddRow(grid, false, ExposureGeometry.DirectionNames[i], ExposureText.Lf(e.Lf[i]), ExposureText.Area(e.Sf(i)));
            box.Children.Add(grid);
            string none = ExposureText.NoExposure(e.Lf);
            if (none.Length > 0) box.Children.Add(Theme.Hint(none));
            // The room note needs the north angle, so it is left out while north is unset.
            if (_setup.NorthAngle.HasValue) box.Children.Add(Theme.Hint(ExposureText.RoomNote(e.WallHeightFt, _setup.NorthAngle.Value)));
			string doubt = DrawingUnits.RoomDoubt(e.AreaSf, _units);
			// RoomDoubt returns null when the area raises no doubt for these units; otherwise its
			// text is shown in the warning colour.
			if (doubt != null) { TextBlock warning = Theme.Hint(doubt); warning.Foreground = Theme.Warning; box.Children.Add(warning); }

			return new Border { Background = Theme.Field, BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 12, 12, 12), Child = box };
        }

        /// <summary>
        /// Appends one row. The row index is the count taken before adding, so rows stack in call
        /// order, and cells fill columns 0, 1 and 2 by position. header switches the row to the
        /// muted semibold style.
        /// </summary>
        private static void AddRow(Grid grid, bool header, params string[] cells)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < cells.Length; i++)
            {
                TextBlock block = new TextBlock { Text = cells[i], Margin = new Thickness(0, 4, 0, 4), Foreground = header ? Theme.Muted : Theme.Text, FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal };
                Grid.SetRow(block, row);
                Grid.SetColumn(block, i);
                grid.Children.Add(block);
            }
        }

        /// <summary>
        /// Offers the suggested name. Use it raises UseSuggestion, and Rename opens the name prompt
        /// seeded with the suggestion, or with the current name when the suggestion is null.
        /// </summary>
        private Border SuggestionBox(RoomLogEntry e)
        {
            StackPanel box = new StackPanel();
            // SuggestionFeet is read when the box is built, so it must be set before Fill;
            // negative values show as 0, for example -2.5 formats as 0.
            string feet = FeetInches.Format(Math.Max(0, SuggestionFeet));
            box.Children.Add(new TextBlock { Text = ExposureText.Suggestion(e.Name, e.Suggestion, feet), TextWrapping = TextWrapping.Wrap, Foreground = Theme.Warning });
            Button use = Theme.SmallButton("Use it");
            use.Margin = new Thickness(0, 8, 8, 0);
            use.Click += delegate { Ask(ExposurePanelAction.UseSuggestion); };
            Button rename = Theme.SmallButton("Rename...");
            rename.Margin = new Thickness(0, 8, 0, 0);
            rename.Click += delegate { AskRename(e.Suggestion ?? e.Name); };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(use);
            buttons.Children.Add(rename);
            box.Children.Add(buttons);
            return new Border { BorderBrush = Theme.Warning, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 12, 0, 0), Child = box };
        }

        public double SuggestionFeet { get; set; }

        /// <summary>
        /// A null from NameWindow.Ask counts as a cancel: nothing is stored and no request is
        /// raised.
        /// </summary>
        private void AskRename(string current)
        {
            string next = NameWindow.Ask(this, current);
            if (next == null) return;
            PendingName = next;
            Ask(ExposurePanelAction.Rename);
        }

        /// <summary>
        /// Puts the caution text followed by the log table in LF on the clipboard. A clipboard
        /// ExternalException is only logged, and the Copy request is raised either way.
        /// </summary>
        private void Copy()
        {
            try { Clipboard.SetText("Quick check only. Not a load calculation. Check every area and length before you rely on it." + Environment.NewLine + ExposureText.CopyTable(_roomLog, ExposureUnits.Lf)); }
            catch (System.Runtime.InteropServices.ExternalException e)
            {
                ZalveRix.Ui.Diagnostics.Log.Warn("Area and Exterior Exposure copy: " + e.Message);
            }
            Ask(ExposurePanelAction.Copy);
        }

        private void OnCopy(object s, RoutedEventArgs e) { Copy(); }
        /// <summary>
        /// Escape comes here too: it asks for TurnOff but leaves closing the window to whoever
        /// handles the request, as Done does.
        /// </summary>
        private void OnCloseWindow(object s, RoutedEventArgs e) { Ask(ExposurePanelAction.TurnOff); }
        private void OnSetup(object s, RoutedEventArgs e) { Ask(ExposurePanelAction.Setup); }
        private void OnClose(object s, RoutedEventArgs e) { Ask(ExposurePanelAction.TurnOff); }
        private void OnClosed(object s, System.ComponentModel.CancelEventArgs e) { if (!_closingFromCommand) Ask(ExposurePanelAction.TurnOff); }
    }
}
