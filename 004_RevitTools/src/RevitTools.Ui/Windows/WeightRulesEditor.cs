/*
 * Builds a scrollable WPF editor for a set of takeoff weight rules that it never holds itself:
 * every read and write goes through the rules delegate, so it always works on whatever object the
 * host returns at that moment. Refresh copies the rules into the controls while the _loading flag
 * is raised, so the change events those writes fire are ignored. Afterwards, user changes flow
 * through Edit into the rules and then out to the host's changed callback. In office mode Edit
 * drops every change and the editing controls are disabled. The four buttons only forward to the
 * host's actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using RevitTools.Core.Takeoff;

namespace RevitTools.Ui.Windows
{
    // =================================================================================
    //  The weight rules, in the panel's own words: what the duct gauge tables and the
    //  pipe weight tables weigh with, the fitting allowance, and which pipe weight
    //  table each pipe type in the model uses; "(no table: no weight)" says so instead
    //  of 0 lb. Starter values, marked not reviewed, stay off until a person reviews
    //  them. Office rules are shown but cannot be changed here.
    // =================================================================================
    internal sealed class WeightRulesEditor
    {
        /// <summary>The honest placeholder: a pipe type whose table matches none of the
        /// weight tables gets "(no table: no weight)", never 0 lb.</summary>
        public const string NoTable = "(no table: no weight)";

        /// <summary>
        /// The rules delegate is called afresh on each read and edit, so no copy of the rules lives
        /// here; changed is called after each accepted edit, and use, save, reset and copy are only
        /// forwarded from their buttons.
        /// </summary>
        public WeightRulesEditor(Window owner, Func<WeightRules> rules, bool office,
            Action changed, Action use, Action save, Action reset, Action copy)
        {
            _owner = owner;
            _rules = rules;
            _office = office;
            _changed = changed;

            _state = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
            _use = Theme.Button("Use these values", primary: true);
            _save = Theme.Button("Save rules", false);
            _reset = Theme.Button("Reset to starter values", false);
            _copy = Theme.Button("Save a copy...", false);

            // ---- ductwork ----
            _pressure = new ComboBox { MinWidth = 140 };
            _seam = Number();
            _allowance = ReportChrome.Radio(
                "Add an allowance to straight duct and pipe (fittings are still counted)", "to-fit");
            _estimate = ReportChrome.Radio(
                "Estimate each fitting from its shape and size", "to-fit");
            _ductFit = Number();
            _pipeFit = Number();
            _water = ReportChrome.Check("Include the water in full pipes", null);
            _gauges = Editable();

            // ---- piping ----
            _pipeTable = new ComboBox { MinWidth = 180 };
            _pipeRows = Editable();
            _pipeTypes = Editable();
            _typeRows = new List<PipeTypeChoice>();

            // Nothing in this class refreshes after these clicks, so the controls show the new
            // rules only when the host calls Refresh.
            _use.Click += (s, e) => use();
            _save.Click += (s, e) => save();
            _reset.Click += (s, e) => reset();
            _copy.Click += (s, e) => copy();
            _copy.ToolTip = "Save these rules as a file, to keep or share with the office. " +
                "Help (F1) says how every seat can use the same rules.";

            var root = new StackPanel { Margin = new Thickness(0, 0, 12, 12) };
            root.Children.Add(new Border
            {
                Background = Theme.Band,
                Padding = new Thickness(8),
                Child = _state
            });

            var buttons = new WrapPanel { Margin = new Thickness(-8, 8, 0, 0) };
            foreach (var button in new[] { _use, _save, _reset, _copy })
            {
                buttons.Children.Add(button);
            }

            root.Children.Add(buttons);
            root.Children.Add(Theme.Section("Duct"));
            root.Children.Add(Row("Pressure class", _pressure));
            root.Children.Add(Row("Seams, joints and reinforcement (% added)", _seam));
            root.Children.Add(Theme.Label(
                "Gauge by largest side (rectangular) or diameter (round), galvanized steel"));
            // nameof ties each column binding to the row property's name, so renaming a GaugeRow
            // property keeps the binding intact.
            Col(_gauges, "Up to (in)", nameof(GaugeRow.UpToIn), 90);
            Col(_gauges, "Gauge", nameof(GaugeRow.Gauge), 70);
            Col(_gauges, "lb per sf", nameof(GaugeRow.LbPerSf), 90);
            root.Children.Add(_gauges);
            root.Children.Add(Theme.Section("Fittings"));
            root.Children.Add(_allowance);
            root.Children.Add(Row("Duct fitting allowance (%)", _ductFit));
            root.Children.Add(Row("Pipe fitting allowance (%)", _pipeFit));
            root.Children.Add(_estimate);
            root.Children.Add(Theme.Hint(
                "The estimate uses each duct fitting's surface from its geometry, and treats a pipe fitting as a short length of straight pipe (an elbow about 2.4 pipe diameters, a tee 3)."));
            root.Children.Add(Theme.Section("Pipe"));
            root.Children.Add(_water);
            root.Children.Add(Row("Weight table", _pipeTable));
            Col(_pipeRows, "Nominal size (in)", nameof(PipeRow.NominalIn), 110);
            Col(_pipeRows, "Empty pipe (lb/ft)", nameof(PipeRow.LbPerFt), 120);
            Col(_pipeRows, "Inside diameter (in)", nameof(PipeRow.InsideDiameterIn), 130);
            root.Children.Add(_pipeRows);
            root.Children.Add(Theme.Label("Which table each pipe type in this model uses"));
            // This read-only name column must stay first: Refresh removes every column after index
            // 0 and then adds the weight table column again.
            _pipeTypes.Columns.Add(new DataGridTextColumn
            {
                Header = "Revit pipe type",
                Binding = new Binding("Type"),
                IsReadOnly = true,
                Width = 240
            });
            root.Children.Add(_pipeTypes);
            root.Children.Add(Theme.Hint(
                "A pipe type with no table shows its pipe as \"no rule\", never as 0 lb. " +
                "Pipe types appear here after the first Run."));

            // ---- wiring ----
            _pressure.SelectionChanged += (s, e) => Edit(r =>
                r.PressureClass = _pressure.SelectedItem as string ?? r.PressureClass, refill: true);
            // The text boxes write back only when they lose focus, and Parse falls back to the
            // rule's current value, so bad text such as "abc" or "250" leaves the rule unchanged.
            _seam.LostFocus += (s, e) => Edit(r => r.SeamAllowancePct = Parse(_seam.Text, r.SeamAllowancePct));
            _ductFit.LostFocus += (s, e) => Edit(r =>
                r.DuctFittingAllowancePct = Parse(_ductFit.Text, r.DuctFittingAllowancePct));
            _pipeFit.LostFocus += (s, e) => Edit(r =>
                r.PipeFittingAllowancePct = Parse(_pipeFit.Text, r.PipeFittingAllowancePct));
            // Only Checked is handled: checking one radio sets its own mode, so the other radio's
            // Unchecked has nothing to add.
            _allowance.Checked += (s, e) => Edit(r => r.FittingMode = FittingCountRule.InStraightAllowance);
            _estimate.Checked += (s, e) => Edit(r => r.FittingMode = FittingCountRule.Estimate);
            // Both handlers are needed, since unchecking must write false just as checking writes
            // true.
            _water.Checked += (s, e) => Edit(r => r.IncludeWater = true);
            _water.Unchecked += (s, e) => Edit(r => r.IncludeWater = false);
            // Choosing a table only changes which rows are shown, not any rule, so this handler
            // bypasses Edit; that is also why it works in office mode.
            _pipeTable.SelectionChanged += (s, e) =>
            {
                // During Refresh the rows are assigned directly after the selection is set, so
                // this handler skips that case.
                if (!_loading)
                {
                    _pipeRows.ItemsSource = _rules().PipeTables
                        .FirstOrDefault(t => t.Name == _pipeTable.SelectedItem as string)?.Rows;
                }
            };
            // Both grids write into row objects owned by the rules, so a committed cell edit
            // already changes the rules.
            foreach (var grid in new[] { _gauges, _pipeRows })
            {
                // CellEditEnding fires before the binding writes the new value into the row, so an
                // empty Edit is queued at Background priority to run after the commit. It then
                // updates the status and calls the host's changed callback.
                grid.CellEditEnding += (s, e) =>
                    _owner.Dispatcher.BeginInvoke(new Action(() => Edit(r => { })), DispatcherPriority.Background);
            }

            // The editor is long: scroll it.
            var scroller = new ScrollViewer
            {
                Content = root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            WheelScroll.Attach(scroller);

            Root = scroller;
            // With no TakeoffInput yet, the pipe type list holds only the types that already have
            // a table in the rules.
            Refresh(null);
        }

        /// <summary>The editor, to mount in the panel's own guide.</summary>
        public UIElement Root { get; }

        private readonly Window _owner;
        private readonly Func<WeightRules> _rules;
        private readonly bool _office;
        private readonly Action _changed;
        private readonly TextBlock _state;
        private readonly Button _use;
        private readonly Button _save;
        private readonly Button _reset;
        private readonly Button _copy;
        private readonly ComboBox _pressure;
        private readonly TextBox _seam;
        private readonly RadioButton _allowance;
        private readonly RadioButton _estimate;
        private readonly TextBox _ductFit;
        private readonly TextBox _pipeFit;
        private readonly CheckBox _water;
        private readonly DataGrid _gauges;
        private readonly ComboBox _pipeTable;
        private readonly DataGrid _pipeRows;
        private readonly DataGrid _pipeTypes;
        /// <summary>
        /// Raised by Refresh while it writes into the controls, so that Edit and the other handlers
        /// ignore the events those writes fire.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Rebuilt by every Refresh without keepTypes; each entry is one row of the pipe type grid.
        /// </summary>
        private List<PipeTypeChoice> _typeRows;

        private static TextBox Number()
        {
            return new TextBox { Width = 70, HorizontalContentAlignment = HorizontalAlignment.Right };
        }

        /// <summary>
        /// Rows cannot be added, deleted or sorted, so each table keeps its row set and order and
        /// only cell values change.
        /// </summary>
        private static DataGrid Editable()
        {
            return new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserSortColumns = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                SelectionUnit = DataGridSelectionUnit.Cell,
                Margin = new Thickness(0, 4, 0, 4),
                MaxHeight = 260,
                HorizontalAlignment = HorizontalAlignment.Left
            };
        }

        /// <summary>
        /// Binds a text column two ways, committing when the cell loses focus; "0.###" shows up to
        /// three decimals, so 0.90625 is displayed as 0.906 and 1.5 as 1.5.
        /// </summary>
        private static void Col(DataGrid grid, string header, string path, double width)
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Width = width,
                Binding = new Binding(path)
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                    StringFormat = "0.###"
                }
            });
        }

        /// <summary>
        /// The control is docked right and added first, so the label, added last, fills the
        /// remaining width on the left (a DockPanel fills with its last child by default).
        /// </summary>
        private static UIElement Row(string label, Control control)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            control.HorizontalAlignment = HorizontalAlignment.Left;
            DockPanel.SetDock(control, Dock.Right);
            row.Children.Add(control);
            row.Children.Add(new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 12, 0)
            });
            return row;
        }

        /// <summary>
        /// Trims spaces and one trailing percent sign, parses in the current culture and accepts
        /// only 0 to 200 inclusive. For example, " 15% " gives 15, while "-5", "250" or "" return
        /// the fallback.
        /// </summary>
        private static double Parse(string text, double fallback)
        {
            double value;
            if (double.TryParse((text ?? string.Empty).Trim().TrimEnd('%'),
                    NumberStyles.Float, CultureInfo.CurrentCulture, out value) && value >= 0 && value <= 200)
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Does nothing while loading or in office mode. Otherwise it applies the change to the
        /// current rules. With refill, as for the pressure class whose gauge rows depend on it,
        /// every control is reloaded but the pipe type rows are kept; without refill only the
        /// status is updated. Either way the host is told afterwards.
        /// </summary>
        private void Edit(Action<WeightRules> change, bool refill = false)
        {
            if (_loading || _office)
            {
                return;
            }

            change(_rules());
            if (refill)
            {
                Refresh(null, keepTypes: true);
            }
            else
            {
                ShowState();
            }

            _changed();
        }

        /// <summary>
        /// Chooses one of three messages: office rules, weights on, or starter values.
        /// </summary>
        private void ShowState()
        {
            var rules = _rules();
            _state.Text = _office
                ? "These are your office's weight rules (set by IT in " + WeightRules.OfficeFile + "). " +
                  "They cannot be changed here." + (rules.Confirmed ? string.Empty
                      : " They are not marked as reviewed: check them, then click Use these values to turn weights on while this window is open, or ask IT to mark the file reviewed.")
                : rules.Confirmed
                    ? "Weights are on (" + rules.ConfirmedNote + "). Changes update the takeoff at once; click Save rules to keep them."
                    : "These are starter values. Check them against your project specification, then click Use these values to turn weights on.";
            // Only unconfirmed rules outside office mode are shown in the warning colour.
            _state.Foreground = rules.Confirmed || _office ? Theme.Text : Theme.Warning;
            // Use is shown whenever the rules are unconfirmed, office mode included, which matches
            // the office message's advice to click it.
            _use.Visibility = rules.Confirmed ? Visibility.Collapsed : Visibility.Visible;
            // Save is shown only for confirmed rules outside office mode, and Reset is hidden in
            // office mode.
            _save.Visibility = !_office && rules.Confirmed ? Visibility.Visible : Visibility.Collapsed;
            _reset.Visibility = _office ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Refreshes the lists; keepTypes leaves the pipe type list as it is.</summary>
        public void Refresh(TakeoffInput input, bool keepTypes = false)
        {
            // Cleared in finally, so an exception part way through cannot leave the editor
            // ignoring every later edit.
            _loading = true;
            try
            {
                var rules = _rules();
                ShowState();

                // If rules.Gauges is null, no pressure class is selected and the gauge grid shows
                // no rows.
                _pressure.ItemsSource = rules.DuctGauges.Select(g => g.PressureClass).ToList();
                _pressure.SelectedItem = rules.Gauges?.PressureClass;
                _gauges.ItemsSource = rules.Gauges?.Rows;

                // One decimal is shown, so 12.34 appears as 12.3.
                _seam.Text = rules.SeamAllowancePct.ToString("0.#", CultureInfo.CurrentCulture);
                _allowance.IsChecked = rules.FittingMode == FittingCountRule.InStraightAllowance;
                _estimate.IsChecked = rules.FittingMode == FittingCountRule.Estimate;
                _ductFit.Text = rules.DuctFittingAllowancePct.ToString("0.#", CultureInfo.CurrentCulture);
                _pipeFit.Text = rules.PipeFittingAllowancePct.ToString("0.#", CultureInfo.CurrentCulture);
                _water.IsChecked = rules.IncludeWater;

                var tables = rules.PipeTables.Select(t => t.Name).ToList();
                // The shown pipe table is kept if its name still exists after the reload;
                // otherwise the first table is shown, or none if there are no tables.
                var keep = _pipeTable.SelectedItem as string;
                _pipeTable.ItemsSource = tables;
                _pipeTable.SelectedItem = keep != null && tables.Contains(keep) ? keep : tables.FirstOrDefault();
                // The selection handler ignores changes made during loading, so the rows for the
                // chosen table are assigned here.
                _pipeRows.ItemsSource = rules.PipeTables
                    .FirstOrDefault(t => t.Name == _pipeTable.SelectedItem as string)?.Rows;

                if (!keepTypes)
                {
                    // Every column after the name column is removed, so that repeated Refresh
                    // calls do not stack extra weight table columns.
                    while (_pipeTypes.Columns.Count > 1)
                    {
                        _pipeTypes.Columns.RemoveAt(1);
                    }

                    // The choices are the no-table placeholder followed by the table names known
                    // at this moment, so a table added later appears only after a Refresh without
                    // keepTypes.
                    _pipeTypes.Columns.Add(new DataGridComboBoxColumn
                    {
                        Header = "Weight table",
                        Width = 220,
                        ItemsSource = new[] { NoTable }.Concat(tables).ToList(),
                        SelectedItemBinding = new Binding("Table")
                        {
                            Mode = BindingMode.TwoWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                        }
                    });

                    // The pipe types that exist: the ones already assigned, plus the
                    // ones this model has.
                    var names = rules.PipeTypeTables.Keys
                        .Concat(input?.PipeTypes.Select(p => p.Item1)?? Enumerable.Empty<string>())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(t => t, StringComparer.OrdinalIgnoreCase);
                    // Names already assigned are combined with the model's pipe types, compared
                    // without regard to case, so "Copper" and "copper" make one row, sorted
                    // alphabetically. The callback given to each row updates the status and tells
                    // the host, unless a Refresh is under way.
                    _typeRows = names.Select(t => new PipeTypeChoice(t, _rules, () =>
                    {
                        if (!_loading)
                        {
                            ShowState();
                            _changed();
                        }
                    })).ToList();
                    _pipeTypes.ItemsSource = _typeRows;
                }

                // In office mode every editing control is disabled, which backs up Edit's own
                // check.
                foreach (var control in new Control[] { _pressure, _seam, _allowance, _estimate,
                         _ductFit, _pipeFit, _water, _gauges, _pipeRows, _pipeTypes })
                {
                    control.IsEnabled = !_office;
                }

                // The table chooser stays enabled in every mode, since choosing a table only picks
                // which table is shown and changes no rule.
                _pipeTable.IsEnabled = true;
            }
            finally
            {
                _loading = false;
            }
        }
    }
}
