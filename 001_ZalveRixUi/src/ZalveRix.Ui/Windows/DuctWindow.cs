using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ZalveRix.Core.DuctLines;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Ui.Windows
{
    /// <summary>
    /// Double-Line Duct: which layers the single-line duct is on, the firm's fittings, and flex for this drawing.
    /// Select the duct closes the window to window the duct in the drawing.
    /// </summary>
    public sealed class DuctWindow : SetwiseWindow
    {
        private readonly DuctSetup _setup;
        private readonly List<string> _layers;
        private readonly int _mepDucts;
        private readonly StackPanel _layerList = new StackPanel();
        private readonly TextBlock _layerCount = Theme.Hint(string.Empty);
        private readonly DrawingUnitsRow _units;
        private readonly Button _select;

        public DuctWindow(IntPtr owner, DuctSetup setup, List<string> layers, int mepDucts, DuctFittings fittings,
            int insunits, string unitsCode)
            : base(owner, DuctText.Title, DuctText.Subtitle, IconKind.DoubleLineDuct)
        {
            _setup = setup;
            _layers = layers;
            _mepDucts = mepDucts;
            // Never asked yet: the layers named like duct start ticked, and Select keeps them.
            _setup.Layers = _setup.LayersOrGuess(layers);
            UseOnePane();

            var main = new StackPanel();
            _units = new DrawingUnitsRow(insunits, unitsCode);
            main.Children.Add(_units);
            main.Children.Add(Theme.Section(DuctText.LayersStep));
            main.Children.Add(Theme.Hint(DuctText.LayersHint));
            var pick = Theme.Button("Click a duct...");
            pick.HorizontalAlignment = HorizontalAlignment.Left;
            pick.Margin = new Thickness(0, 8, 0, 8);
            pick.Click += (s, e) => Close(DuctAction.AddLayer);
            main.Children.Add(pick);
            main.Children.Add(new Border { BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), Background = Theme.Field, MaxHeight = 240,
                Child = new ScrollViewer { Content = _layerList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            main.Children.Add(_layerCount);

            main.Children.Add(Theme.Section(DuctText.FittingsStep + " " + DuctText.FittingsNote));
            main.Children.Add(Theme.Hint((fittings.Elbows == ElbowStyle.Radius
                    ? "Radius elbows, inner radius " + fittings.InnerRadius.ToString("0.##", CultureInfo.InvariantCulture) + " x width"
                    : "Square elbows with turning vanes")
                + "; branches " + (fittings.Branches == BranchStyle.FortyFiveEntry ? "with a 45 degree entry" : "as straight tees")
                + "; transitions " + fittings.TransitionAngle.ToString("0.#", CultureInfo.InvariantCulture) + " degrees a side"
                + "; flex up to " + fittings.LongestFlexFt.ToString("0.#", CultureInfo.InvariantCulture) + " ft."));
            var settings = Theme.SmallButton(DuctText.ChangeInSettings);
            settings.HorizontalAlignment = HorizontalAlignment.Left;
            settings.Click += (s, e) => Close(DuctAction.Settings);
            main.Children.Add(settings);

            main.Children.Add(Theme.Section(DuctText.OutletsStep));
            main.Children.Add(Theme.Hint(DuctText.OutletsHint));
            var noFlex = new CheckBox { Content = DuctText.NoFlex, IsChecked = setup.NoFlex, Margin = new Thickness(0, 8, 0, 0) };
            noFlex.Click += (s, e) => _setup.NoFlex = noFlex.IsChecked == true;
            main.Children.Add(noFlex);
            main.Children.Add(Theme.Hint(DuctText.NoFlexHint));
            SetMain(new ScrollViewer { Content = main, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            AddButton("Cancel", (s, e) => Close(DuctAction.Cancel), isCancel: true);
            _select = AddButton(DuctText.SelectButton, (s, e) => Close(DuctAction.Select), isDefault: true);
            FillLayers();
        }

        /// <summary>What the chosen button does next.</summary>
        public DuctAction Action { get; private set; }

        /// <summary>The units code chosen in the units row.</summary>
        public string UnitsCode => _units.Code;

        private void FillLayers()
        {
            _layerList.Children.Clear();
            var ticked = 0;
            foreach (var layer in WallLayers.TickedFirst(_layers, l => WallLayers.IsWall(_setup.Layers, l)))
            {
                var on = WallLayers.IsWall(_setup.Layers, layer);
                if (on) ticked++;
                var box = new CheckBox { Content = layer, IsChecked = on, Margin = new Thickness(8, 4, 8, 4) };
                box.Click += (s, e) => { _setup.Set(layer, box.IsChecked == true); FillLayers(); };
                _layerList.Children.Add(box);
            }
            _layerCount.Text = _mepDucts > 0
                ? WallLayers.CountWithMep(ticked, _layers.Count, _mepDucts + " AutoCAD MEP duct" + (_mepDucts == 1 ? string.Empty : "s"))
                : WallLayers.Count(ticked, _layers.Count);
            _select.IsEnabled = _setup.Layers.Count > 0 || _mepDucts > 0;
            SetStatus(_select.IsEnabled ? DuctText.KeptInDrawing : DuctText.NoLayers, _select.IsEnabled ? null : Theme.Warning);
        }

        private void Close(DuctAction action)
        {
            Action = action;
            DialogResult = action != DuctAction.Cancel;
        }
    }
}
