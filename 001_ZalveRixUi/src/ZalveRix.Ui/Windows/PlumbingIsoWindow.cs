/*
 * Builds the Plumbing Isometric dialog as five numbered steps: diagram kind, pipe layers, riser
 * and plot scale, floors, and fixture symbols. The window works on the IsoSetup and SymbolChoice
 * objects it is given and changes them as the user edits. Refresh then decides whether the default
 * button is enabled and shows the reason in the status line when it is not. Any step that must
 * happen in the drawing (picking a floor area or point, adding a floor from another drawing,
 * setting up symbols) closes the dialog through Close. Close records an IsoAction, and FloorIndex
 * or OtherDrawingPath tells the caller which floor or drawing the action is for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Ui.Windows
{
    public sealed partial class PlumbingIsoWindow : SetwiseWindow
    {
        /// <summary>
        /// The caller's setup object. Edits to kind, ticks and floors land in it at once, and Close
        /// also writes the typed riser, scale and spacing into it.
        /// </summary>
        private readonly IsoSetup _draft;
        /// <summary>
        /// Layer names of the open drawing. FillLayers appends any stored ticks that none of these
        /// names match.
        /// </summary>
        private readonly IReadOnlyList<string> _layers;

        private readonly RadioButton _waste;
        private readonly RadioButton _water;
        private readonly TextBlock _layersStep;
        private readonly StackPanel _layerList;
        private readonly TextBlock _layerCount;
        private readonly TextBox _layerFilter;
        private readonly TextBox _riser;
        private readonly ComboBox _scale;
        /// <summary>
        /// Count of AutoCAD MEP pipes. When it is above zero, Refresh treats the pipes as present
        /// even if no layer is ticked.
        /// </summary>
        private readonly int _mepPipes;
        /// <summary>
        /// The default button. It stays null until AddButton returns it, and Refresh and ShowFloors
        /// skip their button work while it is null.
        /// </summary>
        private readonly Button _go;
        /// <summary>
        /// Path of the open drawing. Only floors stored in this drawing get working Pick area and
        /// Pick point buttons.
        /// </summary>
        private readonly string _currentDrawing;

        private readonly RadioButton _oneFloor;     // the diagram is made from this floor
        private readonly RadioButton _severalFloors;        // the diagram is stacked from a list of floors
        private readonly StackPanel _floorsPart;    // shown only for a stack
        private readonly StackPanel _floorRows;             // one row per floor
        private readonly TextBox _spacing;          // the floor to floor space, feet
        /// <summary>
        /// Index of the highlighted row in _draft.Floors, starting at 0. Move up, Move down and
        /// Take out all act on it.
        /// </summary>
        private int _selectedFloor;

        /// <summary>
        /// The caller's symbol choice. The radios set FirmBlocks and UseFile sets PairsFile, so the
        /// caller sees both changes through Symbols.
        /// </summary>
        private readonly SymbolChoice _symbols;
        private readonly RadioButton _firmBlocks;
        private readonly RadioButton _trapOnly;
        private readonly StackPanel _symbolCard;
        private readonly StackPanel _symbolsPart;
        private readonly TextBlock _waterSymbolsHint;
        private readonly DrawingUnitsRow _units;
        private readonly Button _onlyTicked;
        private bool _showOnlyTicked;
        /// <summary>
        /// Display order kept between calls to FillLayers so ticking does not reorder rows. A null
        /// value, or a change in the number of rows, makes FillLayers sort again.
        /// </summary>
        private List<string> _layerOrder;

        /// <summary>
        /// Builds the controls from top to bottom. Each Checked or TextChanged handler is attached
        /// after the initial IsChecked or Text is set, so the starting values raise no handler. The
        /// fills at the end run once _go exists.
        /// </summary>
        public PlumbingIsoWindow(nint owner, IsoSetup setup, IReadOnlyList<string> layers, int mepPipes, string drawing,
            SymbolChoice symbols, int insunits, string unitsCode)
            : base(owner, "Plumbing Isometric", "Draws a riser diagram from the pipes on the ticked layers.", IconKind.PlumbingIso)
        {
            _draft = setup;
            _layers = layers;
            _mepPipes = mepPipes;
            _currentDrawing = drawing;
            _symbols = symbols;
            UseOnePane();

            var main = new StackPanel();
            _units = new DrawingUnitsRow(insunits, unitsCode);
            main.Children.Add(_units);

            main.Children.Add(Step("1  Diagram"));
            _waste = new RadioButton { Content = "Waste and vent", GroupName = "iso-kind", IsChecked = setup.Kind == DiagramKind.Waste };
            _water = new RadioButton { Content = "Domestic water", GroupName = "iso-kind", IsChecked = setup.Kind == DiagramKind.Water };
            _waste.Checked += OnWasteOrWater;
            _water.Checked += OnWater;
            main.Children.Add(Theme.Segmented(_waste, _water));

            // Starts empty because FillLayers writes the heading that names the current diagram
            // kind.
            _layersStep = Step(string.Empty);
            main.Children.Add(_layersStep);
            var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var pickLayer = Theme.Button("Click a pipe...");
            pickLayer.Click += OnPickLayer;
            _onlyTicked = Theme.SmallButton("Show only ticked");
            _onlyTicked.Click += OnShowOnlyTicked;
            _layerFilter = new TextBox { Width = 180, MinHeight = 26 };
            _layerFilter.TextChanged += OnLayerFilter;
            // The chained assignment gives both buttons the same right-hand gap.
            pickLayer.Margin = _onlyTicked.Margin = new Thickness(0, 0, 8, 0);
            tools.Children.Add(pickLayer);
            tools.Children.Add(_onlyTicked);
            tools.Children.Add(Placeholder.Wrap(_layerFilter, "Filter layers"));
            main.Children.Add(tools);
            _layerList = new StackPanel();
            // MaxHeight keeps a long layer list to 240 units; Scrolling lets it scroll vertically
            // inside that.
            main.Children.Add(new Border { BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), Background = Theme.Field, Child = Scrolling(_layerList), MaxHeight = 240 });
            _layerCount = Theme.Hint(string.Empty);
            main.Children.Add(_layerCount);

            main.Children.Add(Step("3  Riser and plot scale"));
            // Written with the invariant culture so RiserFeet, which parses with the same culture,
            // reads it back unchanged.
            _riser = new TextBox { Width = 80, MinHeight = 26, Text = setup.RiserLengthFt.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            _riser.TextChanged += OnRiserChanged;
            main.Children.Add(SideBySide(new TextBlock { Text = "Riser length (feet)", Margin = new Thickness(0, 0, 12, 0) }, _riser));
            // IsoLabels.Scale maps the stored plot scale to one of the listed names; Close maps
            // the chosen name back the same way.
            _scale = new ComboBox { Width = 160, ItemsSource = IsoLabels.Scales.Select(x => x.Name).ToList(), SelectedItem = IsoLabels.Scale(setup.PlotScale).Name, Margin = new Thickness(0, 8, 0, 0) };
            main.Children.Add(SideBySide(new TextBlock { Text = "Plot scale", Margin = new Thickness(0, 8, 12, 0) }, _scale));

            main.Children.Add(Step("4  Floors"));
            _oneFloor = new RadioButton { Content = "This floor only", GroupName = "iso-floors", IsChecked = !setup.SeveralFloors };
            _severalFloors = new RadioButton { Content = "Several floors", GroupName = "iso-floors", IsChecked = setup.SeveralFloors };
            _oneFloor.Checked += OnOneFloor;
            _severalFloors.Checked += OnSeveralFloors;
            main.Children.Add(Theme.Segmented(_oneFloor, _severalFloors));
            _floorsPart = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            _floorRows = new StackPanel();
            _floorsPart.Children.Add(_floorRows);
            var floorTools = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Each caption is paired with its handler, so the loop makes the five floor buttons in
            // this order.
            foreach (var (text, click) in new (string, RoutedEventHandler)[] { ("Add this floor", OnAddHere), ("Add from another drawing...", OnAddOther),
                ("Move up", OnMoveUp), ("Move down", OnMoveDown), ("Take out", OnTakeOut) })
            {
                var b = Theme.SmallButton(text);
                b.Margin = new Thickness(0, 0, 8, 0);
                b.Click += click;
                floorTools.Children.Add(b);
            }
            _floorsPart.Children.Add(floorTools);
            _spacing = new TextBox { Width = 80, MinHeight = 26, Text = setup.FloorSpacingFt.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            _spacing.TextChanged += OnSpacing;
            _floorsPart.Children.Add(SideBySide(new TextBlock { Text = "Floor to floor (feet)", Margin = new Thickness(0, 8, 12, 0) }, _spacing));
            main.Children.Add(_floorsPart);

            _symbolsPart = new StackPanel();
            _symbolsPart.Children.Add(Step("5  Fixture symbols"));
            _firmBlocks = new RadioButton { Content = "The firm's blocks", GroupName = "iso-symbols", IsChecked = symbols.FirmBlocks };
            _trapOnly = new RadioButton { Content = "A trap at each fixture", GroupName = "iso-symbols", IsChecked = !symbols.FirmBlocks };
            _firmBlocks.Checked += OnFirmBlocks;
            _trapOnly.Checked += OnAutocadTrap;
            _symbolsPart.Children.Add(Theme.Segmented(_firmBlocks, _trapOnly));
            _symbolCard = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            _symbolsPart.Children.Add(_symbolCard);
            main.Children.Add(_symbolsPart);
            // This hint takes the place of step 5 for a water diagram; Refresh switches between
            // the two.
            _waterSymbolsHint = Theme.Hint("A water diagram draws its valves and heaters with the tool's own symbols.");
            main.Children.Add(_waterSymbolsHint);
            SetMain(Scrolling(main));

            AddButton("Cancel", OnCancel, isCancel: true);
            AddButton("Update a diagram...", OnUpdateDiagram);
            // The caption set here fits one floor; ShowFloors swaps it when several floors are
            // chosen.
            _go = AddButton("Select the area...", OnConfirm, isDefault: true);
            // FillLayers and FillSymbols each end in Refresh, and ShowFloors sets the floor part
            // and the button caption before refreshing once more.
            FillLayers();
            FillSymbols();
            ShowFloors();
        }

        /// <summary>
        /// Index into _draft.Floors of the floor that a Pick area, Pick point or Add from another
        /// drawing click refers to. It is set just before Close.
        /// </summary>
        public int FloorIndex { get; private set; }

        /// <summary>The drawing of the floor that was added from another drawing.</summary>
        public string OtherDrawingPath { get; private set; }

        /// <summary>The units code chosen in the units row.</summary>
        public string UnitsCode => _units.Code;

        /// <summary>
        /// Deferred to input priority so the radio group finishes its current Checked handling
        /// before the buttons are set to match _draft.SeveralFloors. Each radio is set only when it
        /// differs from the stored choice.
        /// </summary>
        private void ShowFloorChoice()
        {
            // Bring the two radios in line with the stored choice.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                var several = _draft.SeveralFloors;
                if (_severalFloors.IsChecked != several) _severalFloors.IsChecked = several;
                if (_oneFloor.IsChecked != !several) _oneFloor.IsChecked = !several;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        /// <summary>
        /// The same object passed to the constructor, so it carries any file or FirmBlocks change
        /// made here.
        /// </summary>
        public SymbolChoice Symbols => _symbols;

        /// <summary>
        /// Rebuilds the symbol card. When a file is set and no problem is passed in, the file is
        /// loaded; a failed load returns null and leaves its message in problem. A null set shows
        /// the "Not set up" card, with the problem, if any, in warning colour.
        /// </summary>
        private void FillSymbols(string problem = null)
        {
            _symbolCard.Children.Clear();
            SymbolSet set = null;
            // A problem passed in skips the load, so the card shows that message instead of
            // retrying the file.
            if (_symbols.HasFile && problem == null)
            {
                set = SymbolSet.Load(_symbols.PairsFile, out problem);
            }

            var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Adds a small button to the shared row, so each branch lists its buttons in call
            // order below the card text.
            Button Push(string text, RoutedEventHandler click)
            {
                var button = Theme.SmallButton(text);
                button.Margin = new Thickness(0, 0, 8, 0);
                button.Click += click;
                buttons.Children.Add(button);
                return button;
            }

            if (set != null)
            {
                var headline = new WrapPanel();
                headline.Children.Add(new TextBlock
                {
                    Text = _symbols.FileName,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                });
                headline.Children.Add(Theme.Chip(
                    RiserSymbolText.PairsChip(set.PairedCount), Theme.Good));
                _symbolCard.Children.Add(headline);
                _symbolCard.Children.Add(new TextBlock
                {
                    Text = _symbols.PairsFile,
                    Foreground = Theme.Muted,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                });
                // Editing the pairs happens after the dialog closes, so this only records
                // SetUpSymbols as the action.
                Push("Edit the pairs...", (s, e) => Close(IsoAction.SetUpSymbols));
                Push("Use another file...", (s, e) => UseFile());
            }
            else
            {
                _symbolCard.Children.Add(Theme.Chip("Not set up", Theme.Warning));
                var note = Theme.Hint(problem ?? "Pair your firm's riser blocks with fixture types once.");
                note.Margin = new Thickness(0, 6, 0, 0);
                if (problem != null) note.Foreground = Theme.Warning;
                _symbolCard.Children.Add(note);
                Push("Set up symbols...", (s, e) => Close(IsoAction.SetUpSymbols));
                Push("Use the firm's file...", (s, e) => UseFile());
            }

            _symbolCard.Children.Add(buttons);
            Refresh();
        }

        /// <summary>
        /// Loads the chosen file first, purely to check it. On failure, the status line shows the
        /// problem and _symbols keeps its old file.
        /// </summary>
        private void UseFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Use the firm's fixture symbols file",
                Filter = "Fixture symbols (*.swsym)|*.swsym",
                CheckFileExists = true,
                Multiselect = false,
            };
            if (dialog.ShowDialog(this) != true) return;

            if (SymbolSet.Load(dialog.FileName, out var problem) == null)
            {
                // Load may give no message, so an empty status is shown rather than null.
                SetStatus(problem ?? string.Empty, Theme.Warning);
                return;
            }

            _symbols.PairsFile = dialog.FileName;
            _symbols.FirmBlocks = true;
            // Ticking this radio when it was off raises OnFirmBlocks as well, which refreshes the
            // button state.
            _firmBlocks.IsChecked = true;
            FillSymbols();
        }

        private void ShowFloors()
        {
            _floorsPart.Visibility = _draft.SeveralFloors ? Visibility.Visible : Visibility.Collapsed;
            if (_go is not null)
            {
                // The captions follow OnConfirm: several floors close with Build, one floor with
                // PickArea.
                _go.Content = _draft.SeveralFloors ? "Place the riser..." : "Select the area...";
            }
            FillFloors();
            Refresh();
        }

        /// <summary>One row per floor.</summary>
        private void FillFloors()
        {
            // Every row is rebuilt, because each row's handlers capture its index and must be
            // remade after any insert, move or removal.
            _floorRows.Children.Clear();
            if (_draft.Floors.Count == 0)
            {
                _floorRows.Children.Add(new TextBlock
                {
                    Text = "No floors yet. Add a floor from this drawing or from another drawing.",
                    Margin = new Thickness(8),
                    Foreground = Theme.Muted,
                    TextWrapping = TextWrapping.Wrap,
                });
                return;
            }
            // Pulls the highlight back onto the list when it has shrunk. For example, with two
            // floors left and _selectedFloor at 2, it becomes 1.
            if (_selectedFloor >= _draft.Floors.Count) _selectedFloor = _draft.Floors.Count - 1;

            for (var i = 0; i < _draft.Floors.Count; i++)
            {
                _floorRows.Children.Add(FloorRow(i));
            }
        }

        private UIElement FloorRow(int index)
        {
            var floor = _draft.Floors[index];
            var inThis = floor.IsIn(_currentDrawing);

            var grid = new Grid { Margin = new Thickness(8, 4, 8, 4) };
            // Fixed widths for name, location and the two chips keep the rows aligned; the star
            // column holds the pick buttons.
            var widths = new[] { 130d, 110d, 70d, 70d };
            for (var c = 0; c < widths.Length; c++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(widths[c]),
                });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var name = new TextBox { Text = floor.Name, MinHeight = 26, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            AutomationProperties.SetName(name, "Floor name");
            // Typing writes the trimmed name straight into the floor and marks it edited.
            name.TextChanged += (s, e) => { floor.Name = name.Text.Trim(); floor.NameEdited = true; };
            // Select does not rebuild the rows while this text box has the focus, so the caret
            // stays in the box being typed in.
            name.GotFocus += (s, e) => Select(index);
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);

            var where = new TextBlock
            {
                Text = floor.Where(_currentDrawing),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = floor.DrawingPath,
            };
            Grid.SetColumn(where, 1);
            grid.Children.Add(where);

            var areaChip = Theme.Chip(floor.HasArea ? "Area set" : "No area", floor.HasArea ? Theme.Good : Theme.Warning);
            areaChip.VerticalAlignment = VerticalAlignment.Center;
            areaChip.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(areaChip, 2);
            grid.Children.Add(areaChip);

            var pointChip = Theme.Chip(floor.HasPoint ? "Point set" : "No point", floor.HasPoint ? Theme.Good : Theme.Warning);
            pointChip.VerticalAlignment = VerticalAlignment.Center;
            pointChip.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(pointChip, 3);
            grid.Children.Add(pointChip);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var pickArea = Theme.SmallButton("Pick area");
            var pickPoint = Theme.SmallButton("Pick point");
            pickArea.Margin = new Thickness(0, 0, 8, 0);
            // FloorIndex is set before Close so the caller knows which floor to pick for.
            pickArea.Click += (s, e) => { FloorIndex = index; Close(IsoAction.PickFloorArea); };
            pickPoint.Click += (s, e) => { FloorIndex = index; Close(IsoAction.PickFloorPoint); };
            // A floor stored in another drawing cannot be picked from here, so both buttons are
            // greyed out with an explanation of where to pick.
            if (!inThis)
            {
                pickArea.IsEnabled = false;
                pickPoint.IsEnabled = false;
                Theme.ExplainWhenGreyedOut(pickArea, IsoText.PickInOther(floor.Where(_currentDrawing)));
                Theme.ExplainWhenGreyedOut(pickPoint, IsoText.PickInOther(floor.Where(_currentDrawing)));
            }
            actions.Children.Add(pickArea);
            actions.Children.Add(pickPoint);
            Grid.SetColumn(actions, 4);
            grid.Children.Add(actions);

            var selected = index == _selectedFloor;
            var border = new Border
            {
                Child = grid,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = selected ? Theme.Accent : System.Windows.Media.Brushes.Transparent,
                Background = selected ? Theme.Tint : System.Windows.Media.Brushes.Transparent,
                Margin = new Thickness(4, 4, 4, 0),
            };
            // A click anywhere on the row moves the highlight to it.
            border.MouseLeftButtonDown += (s, e) => Select(index);
            return border;
        }

        /// <summary>
        /// Moves the highlight to a floor. The rows are rebuilt only when no text box has the focus.
        /// </summary>
        private void Select(int index)
        {
            if (_selectedFloor == index) return;
            _selectedFloor = index;

            if (Keyboard.FocusedElement is not TextBox) FillFloors();
        }

        /// <summary>
        /// The new floor goes to the top and is selected. Its guessed name uses the new count; for
        /// example, with two floors listed, the guess is given 3.
        /// </summary>
        private void AddFloorHere()
        {
            var floor = new IsoFloor
            {
                DrawingPath = _currentDrawing,
                Name = LevelNames.Guess(null, null, null, _draft.Floors.Count + 1),
            };
            _draft.Floors.Insert(0, floor);
            _selectedFloor = 0;
            FillFloors();
            Refresh();
        }

        private void AddFloorOther()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Add a floor from another drawing",
                Filter = "Drawings (*.dwg)|*.dwg",
                CheckFileExists = true,
                Multiselect = false,
            };
            if (dialog.ShowDialog(this) != true) return;

            // Refuses a drawing that is already listed, unless it is the open drawing, which may
            // appear more than once.
            if (_draft.Floors.Any(f => IsoFloor.SamePath(f.DrawingPath, dialog.FileName)) &&
                !IsoFloor.SamePath(dialog.FileName, _currentDrawing))
            {
                SetStatus(Path.GetFileName(dialog.FileName) + " is already in the list.", Theme.Warning);
                return;
            }

            var floor = new IsoFloor
            {
                DrawingPath = dialog.FileName,
                Name = LevelNames.Guess(null, null, dialog.FileName, _draft.Floors.Count + 1),
            };
            // Inserted at index 0 and selected before closing, so FloorIndex 0 names this floor
            // for the caller.
            _draft.Floors.Insert(0, floor);
            _selectedFloor = 0;

            // The pick in the other drawing runs with the dialog closed.
            OtherDrawingPath = dialog.FileName;
            FloorIndex = 0;
            Close(IsoAction.AddFloorOther);
        }

        /// <summary>
        /// Ignores moves past either end. For example, with three floors and row 2 selected, a step
        /// of 1 gives 3, which is out of range, so nothing happens. Otherwise the floor is removed,
        /// reinserted at the new index, and the selection follows it.
        /// </summary>
        private void MoveFloor(int step)
        {
            var from = _selectedFloor;
            var to = from + step;
            if (from < 0 || to < 0 || to >= _draft.Floors.Count) return;

            var floor = _draft.Floors[from];
            _draft.Floors.RemoveAt(from);
            _draft.Floors.Insert(to, floor);
            _selectedFloor = to;
            FillFloors();
        }

        /// <summary>
        /// The guard makes this a no-op on an empty list or an invalid selection.
        /// </summary>
        private void TakeOutFloor()
        {
            if (_selectedFloor < 0 || _selectedFloor >= _draft.Floors.Count) return;
            _draft.Floors.RemoveAt(_selectedFloor);
            // Keeps the selection on the row that took the removed one's place, or on the new last
            // row. Taking out the only floor leaves -1, which makes later Move and Take out calls
            // return early.
            _selectedFloor = Math.Min(_selectedFloor, _draft.Floors.Count - 1);
            FillFloors();
            Refresh();
        }

        /// <summary>
        /// Returns null when the text fails to parse under the invariant culture or fails
        /// ValidSpacing. For example, "8" gives 8, but "8,5" fails because thousands separators are
        /// not allowed. Close then keeps the stored spacing, and Refresh reports a problem when
        /// several floors are chosen.
        /// </summary>
        private double? SpacingFeet()
        {
            return double.TryParse(_spacing.Text.Trim(), System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out var value) &&
                   IsoFloor.ValidSpacing(value)
                ? value
                : (double?)null;
        }
    }
}
