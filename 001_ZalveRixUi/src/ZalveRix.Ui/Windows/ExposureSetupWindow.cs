/*
 * Edits an ExposureSetup draft in place through a dialog that covers the units row, north, wall
 * height and building outline, plus a checklist of wall layers; north, height and outline are left
 * out in room schedule mode. Each pick button ends the dialog through Close with an
 * ExposureSetupAction and DialogResult true, leaving the pick in the drawing to the caller, while
 * Cancel ends it with false. Unit choices, height typing and layer ticks all end in Refresh, which
 * reruns ShowUnits and recomputes the Save button, its tooltip and the status line. Save closes
 * only when the draft reports it is ready, and the window's height is remembered between openings
 * through SetupHeightMemory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Ui.Windows
{
    /// <summary>
	    /// First time setup for Area and Exterior Exposure. Nothing here invents a north, a wall height, a building outline
	    /// or a wall layer, because each of those changes the answer. The Units row is the one exception: there the tool
	    /// makes a guess and shows you what it made.
    /// </summary>
    public sealed class ExposureSetupWindow : SetwiseWindow
    {
        /// <summary>The window's height when it cannot be read back.</summary>
		internal const double SetupOpeningHeight = 900;

		/// <summary>
		/// The setup being edited. Units, WallLayers and WallHeightFt are written straight into
		/// this object as they change, so the caller sees those changes even after Cancel.
		/// </summary>
		private readonly ExposureSetup _draft;
        private readonly TextBox _height;
        private readonly Button _save;
        /// <summary>
        /// Layer names read from the drawing; FillLayers lists them first.
        /// </summary>
        private readonly IReadOnlyList<string> _layers;
        private readonly StackPanel _layerList;
        private readonly TextBlock _layerCount;
        private readonly Button _onlyTicked;
        private bool _showOnlyTicked;
        private readonly TextBox _layerFilter;
        private readonly int _insunits;
        private readonly DrawingUnitsRow _units;
        /// <summary>
        /// When true the window asks only for units and wall layers, and Refresh enables Save as
        /// soon as a wall layer is ticked.
        /// </summary>
        private readonly bool _roomScheduleOnly;
        private readonly TextBlock _outlineState;
        private readonly Border _outlineChip;
        /// <summary>
        /// Resolved on every read from the drawing's insunits and the draft's chosen units, so a
        /// pick in the Units row takes effect on the next Refresh.
        /// </summary>
        private UnitsInUse Units { get { return DrawingUnits.Resolve(_insunits, _draft.Units); } }

        public ExposureSetupWindow(nint owner, ExposureSetup draft, string fileName, IReadOnlyList<string> layers, int insunits, bool roomScheduleOnly)
            : base(owner, roomScheduleOnly ? "Room Schedule setup" : "Area and Exterior Exposure setup",
                  "Kept in " + fileName + ". Each button closes this window while you pick in the drawing.", IconKind.AreaExposure)
        {
            _draft = draft;
            _layers = layers;
            _insunits = insunits;
            _roomScheduleOnly = roomScheduleOnly;
            UseOnePane();
            // Reopens at the last remembered height, or at 900 when none can be read.
            Height = SetupHeightMemory.Read() ?? SetupOpeningHeight;

            StackPanel main = new StackPanel();
            _units = new DrawingUnitsRow(insunits, draft.Units);
            _units.Changed += OnUnitsPicked;
            main.Children.Add(_units);
            // The text is set before the TextChanged handler is attached, so filling it in does
            // not trigger Refresh.
            _height = new TextBox { Width = 90, MinHeight = 26, Text = draft.WallHeightFt.HasValue ? FeetInches.Format(draft.WallHeightFt.Value) : string.Empty };
            _height.TextChanged += OnUnits;
            _outlineState = new TextBlock { FontSize = 12 };
            // The outline chip is built in both modes but added to the window only when north and
            // the outline are asked for; ShowUnits updates it either way.
            _outlineChip = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Child = _outlineState };
            if (!roomScheduleOnly)
            {
                main.Children.Add(Step("North"));
                Button north = Theme.Button("Click the north arrow...");
                north.Click += OnPickNorth;
                main.Children.Add(Row(north, draft.NorthAngle.HasValue ? "Set" : "Not set"));
                main.Children.Add(Step("Wall height (feet)"));
                main.Children.Add(_height);
                main.Children.Add(Step("Building outline"));
                StackPanel outline = new StackPanel { Orientation = Orientation.Horizontal };
                Button pick = Theme.Button("Pick a closed polyline...");
                pick.Click += OnPickOutline;
                Button corners = Theme.Button("Click the corners...");
                corners.Click += OnClickOutline;
                pick.Margin = corners.Margin = new Thickness(0, 0, 8, 0);
                outline.Children.Add(pick);
                outline.Children.Add(corners);
                outline.Children.Add(_outlineChip);
                main.Children.Add(outline);
            }
            main.Children.Add(Step("Wall layers"));
            StackPanel tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            Button wall = Theme.Button("Click a wall...");
            wall.Click += OnPickWall;
            _onlyTicked = Theme.SmallButton("Show only ticked");
            _onlyTicked.Click += OnShowTicked;
            _layerFilter = new TextBox { Width = 180, MinHeight = 26 };
            _layerFilter.TextChanged += OnFilter;
            wall.Margin = _onlyTicked.Margin = new Thickness(0, 0, 8, 0);
            tools.Children.Add(wall);
            tools.Children.Add(_onlyTicked);
            tools.Children.Add(Placeholder.Wrap(_layerFilter, "Filter layers"));
            main.Children.Add(tools);
            _layerList = new StackPanel();
            main.Children.Add(new Border { BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), Background = Theme.Field, Child = new ScrollViewer { Content = _layerList, MaxHeight = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            _layerCount = Theme.Hint(string.Empty);
            main.Children.Add(_layerCount);
            SetMain(new ScrollViewer { Content = main, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            AddButton("Cancel", OnCancel, isCancel: true);
            _save = AddButton("Save", OnSave, isDefault: true);
            Closing += OnClosing;
            // The first full Refresh happens here, through FillLayers, once the Save button
            // exists.
            FillLayers();
        }

        /// <summary>Shows what the drawing's units are being read as and checks the saved outline against them.</summary>
        private void ShowUnits()
        {
            UnitsInUse units = Units;
            // An outline counts only with three or more corners; with fewer, the chip shows "Not
            // set" in the warning colour and no doubt check is run.
            bool hasOutline = _draft.Outline.Count >= 3;
            string doubt = hasOutline ? DrawingUnits.OutlineDoubt(_draft.Outline, units) : null;

            _outlineState.Text = hasOutline ? "Set: " + _draft.Outline.Count.ToString(CultureInfo.InvariantCulture) + " corners, " + DrawingUnits.SizeText(_draft.Outline, units.UnitsPerFoot) : "Not set";
			// The chip is marked good only when an outline exists and OutlineDoubt found nothing;
			// any doubt text becomes the chip's tooltip.
			Brush tone = hasOutline && doubt == null ? Theme.Good : Theme.Warning;
			_outlineState.Foreground = tone;
			_outlineChip.BorderBrush = tone;
			_outlineChip.ToolTip = doubt;
		}

		public ExposureSetupAction Action { get; private set; }

        private static TextBlock Step(string text)
        {
            TextBlock block = Theme.Section(text);
            block.Margin = new Thickness(0, 16, 0, 8);
            return block;
        }

        /// <summary>Puts the state beside the picker that caused it, so the result of a pick is where the user just clicked.</summary>
        private static StackPanel Row(Button button, string state)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            button.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(button);

            // Any state that begins with "Not" is shown in the warning colour, so "Not set" reads
            // as a warning and "Set" as good.
            bool good = state.StartsWith("Not", StringComparison.Ordinal) == false;
			row.Children.Add(new Border
			{
				CornerRadius = new CornerRadius(10),
				BorderThickness = new Thickness(1),
				BorderBrush = good ? Theme.Good : Theme.Warning,
				Padding = new Thickness(8, 0, 8, 0),
				VerticalAlignment = VerticalAlignment.Center,
				Child = new TextBlock { Text = state, Foreground = good ? Theme.Good : Theme.Warning, FontSize = 12 }
			});
            return row;
        }

        /// <summary>Shows the drawing's layers as ticking checkboxes, so nothing has to be typed and the choice never depends on which layer the cursor happens to be on.</summary>
        private void FillLayers()
        {
            _layerList.Children.Clear();
            // Drawing layers come first, then saved wall layers that no drawing layer matches by
            // base name, ignoring case, so a ticked layer missing from the drawing can still be
            // unticked.
            List<string> current = _draft.WallLayers ?? new List<string>();
            List<string> all = _layers.Concat(current.Where(t => !_layers.Any(l => string.Equals(WallLayers.BaseName(l), t, StringComparison.OrdinalIgnoreCase)))).ToList();

            int shown = 0;
            foreach (string layer in all)
            {
                bool on = WallLayers.IsWall(current, layer);
                // shown counts ticked layers before the ticked-only and text filters apply, and is
                // passed with the full total to WallLayers.Count.
                if (on) shown++;
                if (_showOnlyTicked && !on) continue;
                if (!WallLayers.MatchesFilter(layer, _layerFilter.Text)) continue;

                CheckBox box = new CheckBox { Content = layer, IsChecked = on, Margin = new Thickness(8, 4, 8, 4) };
                string name = layer;
                // Each handler keeps its own layer name and checkbox, so a click updates only that
                // layer.
                box.Click += delegate { SetWall(name, box.IsChecked == true); };
                _layerList.Children.Add(box);
            }
            // Empty-list message: a non-blank filter on a drawing with layers gives NoMatch;
            // otherwise ticked-only mode says no layer is ticked; otherwise the drawing has no
            // layers.
            if (_layerList.Children.Count == 0)
                _layerList.Children.Add(new TextBlock { Text = _layerFilter.Text.Trim().Length > 0 && all.Count > 0 ? WallLayers.NoMatch(_layerFilter.Text) : _showOnlyTicked ? "No layer is ticked." : "This drawing has no layers to list.", Margin = new Thickness(8, 4, 8, 4), Foreground = Theme.Muted });
            _layerCount.Text = WallLayers.Count(shown, all.Count);
            _layerCount.Foreground = Theme.Muted;
            // Every rebuild ends in Refresh, so ticking or filtering also updates the Save button
            // and the status line.
            Refresh();
        }

        /// <summary>
        /// Stores the layer's base name. Any entry equal to it, ignoring case, is removed first and
        /// added back only when ticked, so ticking twice never gives a duplicate. The list then
        /// passes through WallLayers.Clean and the checklist is rebuilt.
        /// </summary>
        private void SetWall(string layer, bool on)
        {
            string name = WallLayers.BaseName(layer);
            List<string> next = (_draft.WallLayers ?? new List<string>()).Where(w => !string.Equals(w, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (on) next.Add(name);
            _draft.WallLayers = WallLayers.Clean(next);
            FillLayers();
        }

        /// <summary>
        /// Only a height that parses is written; blank or unreadable text leaves the draft's
        /// earlier height in place, so clearing the box does not clear a saved height.
        /// </summary>
        private void KeepHeight()
        {
            double? height = FeetInches.Parse(_height.Text);
            if (height.HasValue) _draft.WallHeightFt = height;
        }

        /// <summary>
        /// Action is set before DialogResult, which ends the dialog, so the caller can read it once
        /// the window returns. Every action but Cancel gives true, and KeepHeight runs for Cancel
        /// as well.
        /// </summary>
        private void Close(ExposureSetupAction action)
        {
            KeepHeight();
            Action = action;
            DialogResult = action != ExposureSetupAction.Cancel;
        }

        private void Refresh()
        {
            // There is nothing to update until the Save button exists; the constructor's
            // FillLayers call makes the first full pass.
            if (_save == null) return;
			ShowUnits();

			double? height = FeetInches.Parse(_height.Text);
			bool hasWalls = _draft.WallLayers != null && _draft.WallLayers.Count > 0;
			// Only non-blank unreadable text is flagged; an empty box is not marked, though it
			// still keeps Save disabled outside room schedule mode.
			bool badHeight = _height.Text.Trim().Length > 0 && !height.HasValue;
			if (badHeight) _height.BorderBrush = Theme.Bad; else _height.ClearValue(Control.BorderBrushProperty);
			_height.ToolTip = badHeight ? "Type the wall height in feet, for example 10 or 9.5. 10'-6\" also works." : null;

			// In room schedule mode only a wall layer is needed. Otherwise north, an outline of
			// three or more corners, a readable height and a wall layer must all be present. An
			// outline doubt warns but does not disable Save.
			_save.IsEnabled = _roomScheduleOnly
				? hasWalls
				: _draft.NorthAngle.HasValue && _draft.Outline.Count >= 3 && height.HasValue && hasWalls;
			_save.ToolTip = ExposureText.SetupMissing(_draft.NorthAngle.HasValue, height.HasValue, _draft.Outline.Count >= 3, hasWalls, _roomScheduleOnly);

            if (_roomScheduleOnly)
            {
                if (!hasWalls) SetStatus("Click a wall in the drawing to tell the tool which layer the walls are on.", Theme.Warning);
                else SetStatus("Save the drawing afterwards to keep this setup.");
                return;
            }

            string doubt = _draft.Outline.Count >= 3 ? DrawingUnits.OutlineDoubt(_draft.Outline, Units) : null;

            // Status follows a fixed order: unreadable height, then missing walls, then outline
            // doubt, then anything else missing, then the ready message. Example: with a bad
            // height and no walls, only the height message shows.
            if (badHeight) SetStatus("Type the wall height in feet, for example 10 or 9.5. 10'-6\" also works.", Theme.Warning);
            else if (!hasWalls) SetStatus("Click a wall in the drawing to tell the tool which layer the walls are on.", Theme.Warning);
            else if (doubt != null) SetStatus(doubt, Theme.Warning);
            else if (!_save.IsEnabled) SetStatus("Set north, the wall height, the building outline and the wall layers first. They are saved in this drawing.");
            else SetStatus("Save the drawing afterwards to keep this setup. You can change it later with Setup on the panel.");
        }

        private void Save()
        {
            KeepHeight();
            // Readiness is checked again by the draft itself; when it is not ready, the window
            // stays open and Action is left unchanged.
            if (!_draft.IsReadyFor(_roomScheduleOnly)) return;
            Close(ExposureSetupAction.Save);
        }

		/// <summary>
		/// The height is kept only while the window is in its normal state, so a maximised or
		/// minimised size is not remembered.
		/// </summary>
		private void OnClosing(object s, System.ComponentModel.CancelEventArgs e) { if (WindowState == WindowState.Normal) SetupHeightMemory.Write(ActualHeight); }

		private void OnPickNorth(object s, RoutedEventArgs e) { Close(ExposureSetupAction.PickNorth); }
        private void OnPickOutline(object s, RoutedEventArgs e) { Close(ExposureSetupAction.PickOutline); }
        private void OnClickOutline(object s, RoutedEventArgs e) { Close(ExposureSetupAction.ClickOutline); }
        private void OnFilter(object s, TextChangedEventArgs e) { FillLayers(); }
        private void OnPickWall(object s, RoutedEventArgs e) { Close(ExposureSetupAction.PickWallLayer); }
        /// <summary>
        /// Toggles ticked-only mode, flips the button text to match and rebuilds the list.
        /// </summary>
        private void OnShowTicked(object s, RoutedEventArgs e) { _showOnlyTicked = !_showOnlyTicked; _onlyTicked.Content = _showOnlyTicked ? "Show all layers" : "Show only ticked"; FillLayers(); }
        private void OnCancel(object s, RoutedEventArgs e) { Close(ExposureSetupAction.Cancel); }
        private void OnSave(object s, RoutedEventArgs e) { Save(); }
        /// <summary>
        /// Handles typing in the wall height box.
        /// </summary>
        private void OnUnits(object s, TextChangedEventArgs e) { Refresh(); }

        private void OnUnitsPicked()
        {
            // Copies the Units row's code into the draft; Refresh then resolves Units again and
            // rechecks the outline against them.
            _draft.Units = _units.Code;
            Refresh();
        }
	}
}
