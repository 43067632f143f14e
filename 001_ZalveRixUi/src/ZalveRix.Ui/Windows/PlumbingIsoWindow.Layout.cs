using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Ui.Windows
{
    public sealed partial class PlumbingIsoWindow
    {
        /// <summary>What the chosen button does next. Read after the dialog closes.</summary>
        public IsoAction Action { get; private set; }

        private static System.Windows.Controls.TextBlock Step(string text)
        {
            var step = Theme.Section(text);
            step.Margin = new Thickness(0, 16, 0, 8);
            return step;
        }

        /// <summary>
        /// The left element at its own width, the right one in the rest of the row.
        /// </summary>
        internal static Grid SideBySide(FrameworkElement left, FrameworkElement right)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            left.VerticalAlignment = VerticalAlignment.Center;
            right.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(left, 0);
            Grid.SetColumn(right, 1);
            grid.Children.Add(left);
            grid.Children.Add(right);
            return grid;
        }

        /// <summary>Asks for no more than the minimum height, then fills whatever room it is given.</summary>
        internal sealed class FillRest : Decorator
        {
            private readonly double _minHeight;
            public FillRest(UIElement child, double minHeight) { Child = child; _minHeight = minHeight; }

            protected override Size MeasureOverride(Size constraint)
            {
                if (Child is null) return new Size();
                // Measured against the minimum height at most, so a long child asks for no more
                // than that and cannot push the rest of the window out of view.
                Child.Measure(new Size(constraint.Width, Math.Min(constraint.Height, _minHeight)));
                return Child.DesiredSize;
            }

            protected override Size ArrangeOverride(Size arrangeSize)
            {
                if (Child is null) return arrangeSize;
                // Measured again at the full size because the first measure used the smaller
                // height. Without this the child would be laid out at that smaller size.
                Child.Measure(arrangeSize);
                Child.Arrange(new Rect(arrangeSize));
                return arrangeSize;
            }
        }

        /// <summary>A vertical-only viewer that does not take the focus itself.</summary>
        internal static ScrollViewer Scrolling(UIElement content) => new()
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };

        private void FillLayers()
        {
            // The heading follows the radio, because it is the sentence that tells you which list below it is yours.
            var kind = _draft.Kind;
            _layersStep.Text = "2  Pipe layers for " + (kind == DiagramKind.Waste ? "waste and vent" : "domestic water");

            _layerList.Children.Clear();
            var ticks = _draft.LayersFor(kind) ?? new List<string>();

            // Keep the ticks visible even when this drawing does not have them, so a setup carried from another
            // drawing is not silently cleared by reopening this one.
            var order = _layers
                .Concat(ticks.Where(t => !_layers.Any(l => string.Equals(WallLayers.BaseName(l), t, StringComparison.OrdinalIgnoreCase))))
                .ToList();

            // The order is kept while layers are ticked, so a row does not move under the mouse.
            var sortedFor = _layerOrder?.Count;
            // Sorted again only when the row count changes. Ticking or unticking a drawing layer
            // keeps the count. Unticking a carried layer drops its row, for example from 12 rows
            // to 11, and that forces a new sort.
            if (_layerOrder is null || sortedFor != order.Count) _layerOrder = WallLayers.TickedFirst(order, l => PipeLayers.IsPicked(ticks, l));

            var picked = 0;
            foreach (var layer in _layerOrder)
            {
                var on = PipeLayers.IsPicked(ticks, layer);
                if (on) picked++;
                if (_showOnlyTicked && !on) continue;
                if (!WallLayers.MatchesFilter(layer, _layerFilter.Text)) continue;

                var box = new CheckBox
                {
                    Content = layer,
                    IsChecked = on,
                    Margin = new Thickness(8, 4, 8, 4),
                };
                var name = layer;
                box.Click += (s, e) => SetLayer(name, box.IsChecked == true);
                _layerList.Children.Add(box);
            }

            if (_layerList.Children.Count == 0)
            {
                _layerList.Children.Add(new TextBlock
                {
                    Text = _layerFilter.Text.Trim().Length > 0 && order.Count > 0
                        ? WallLayers.NoMatch(_layerFilter.Text)
                        : _showOnlyTicked ? "No layer is ticked." : "This drawing has no layers to list.",
                    Margin = new Thickness(8, 8, 8, 8),
                    Foreground = Theme.Muted,
                });
            }

            _layerCount.Text = WallLayers.CountWithMep(picked, order.Count, IsoText.Count(_mepPipes, "AutoCAD MEP pipe"));
            _layerCount.Foreground = Theme.Muted;
            Refresh();
        }

        /// <summary>
        /// Stores the tick under the layer's base name.
        /// </summary>
        private void SetLayer(string layer, bool on)
        {
            var baseName = WallLayers.BaseName(layer);
            // Every entry equal to the base name, in any case, is removed first. A tick then adds
            // one entry and an untick leaves none.
            var current = (_draft.LayersFor(_draft.Kind) ?? new List<string>())
                .Where(w => !string.Equals(w, baseName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (on) current.Add(baseName);
            _draft.SetLayers(_draft.Kind, current);
            FillLayers();
        }

        private double? RiserFeet()
        {
            // Invariant culture, so a dot is the decimal mark whatever the machine's settings.
            // Empty, unreadable or out-of-range text gives null.
            return double.TryParse(_riser.Text.Trim(), System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out var value) &&
                   IsoSetup.ValidRiser(value)
                ? value
                : (double?)null;
        }

        private void Refresh()
        {
            // Text-changed handlers can fire before the button exists. There is nothing to update
            // until then.
            if (_go is null) return;
            var riserOk = RiserFeet().HasValue;
            // The diagram draws from the ticked layers of its kind or from the MEP pipes.
            var pipesOk = (_draft.LayersFor(_draft.Kind)?.Count ?? 0) > 0 || _mepPipes > 0;
            var spacing = SpacingFeet();

            string floorProblem = null;
            if (_draft.SeveralFloors)
            {
                // Only the first floor problem is reported: too few floors, then a floor not
                // ready, then a missing spacing.
                if (_draft.Floors.Count < 2) floorProblem = "Add at least two floors, or pick This floor only.";
                else
                {
                    var unready = _draft.Floors.FirstOrDefault(f => !f.Ready);
                    if (unready is not null) floorProblem = IsoText.FloorNotReady(unready.Name);
                    else if (!spacing.HasValue) floorProblem = "Type the floor to floor space in feet, from 1 to 100, for example 8.";
                }
            }

            // The fixture symbols apply to the waste diagram only.
            var waste = _draft.Kind == DiagramKind.Waste;
            _symbolsPart.Visibility = waste ? Visibility.Visible : Visibility.Collapsed;
            _waterSymbolsHint.Visibility = waste ? Visibility.Collapsed : Visibility.Visible;
            // Checked only when no floor problem is set, so a floor message is never replaced by
            // this one.
            if (floorProblem is null && waste && _symbols.FirmBlocks && !_symbols.HasFile)
            {
                floorProblem = "Set up the fixture symbols, or use the firm's file, or pick a trap at each fixture.";
            }

            var why = IsoText.WhyGreyedOut(riserOk, pipesOk, floorProblem);

            _go.IsEnabled = why is null;
            _go.ToolTip = why;
            // A greyed-out button shows no tooltip, so the reason goes to the status line as well.
            if (why is not null) SetStatus(why, Theme.Warning);
            else SetStatus("Kept in this drawing.", null);
        }

        private void Close(IsoAction action)
        {
            // Only values that parse and pass their checks are written. Otherwise the draft keeps
            // its earlier value.
            if (RiserFeet() is { } feet) _draft.RiserLengthFt = feet;
            if (_scale.SelectedItem is string label) _draft.PlotScale = IsoLabels.Scale(label).Name;
            if (SpacingFeet() is { } spacing) _draft.FloorSpacingFt = spacing;

            Action = action;
            // Setting DialogResult closes the dialog. Cancel returns false and every other action
            // returns true.
            DialogResult = action != IsoAction.Cancel;
        }
    }
}
