/*
 * A WPF dialog that pairs each fixture, riser part and valve type with a block from a template
 * drawing, then saves the pairs to a file. The constructor builds a single-pane layout. It then
 * either reloads the template already named by the loaded set, without guessing, or fills a table
 * that offers no block choices yet. Browsing calls the injected reader and, when blocks come back,
 * replaces the set with fresh guesses before Fill rebuilds every row. Refresh enables Save only
 * for a template that read cleanly, has blocks and is recorded in the set; a successful save
 * closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using ZalveRix.Core.Align;
using ZalveRix.Core.PlumbingIso;
using Panel = System.Windows.Controls.Panel;
namespace ZalveRix.Ui.Windows;
/// <summary>
/// The one-time set-up. Read the firm's template, show what it finds as a
/// picture beside a list of slots, let the user keep the guesses or change
/// them, save one file.
/// </summary>
public sealed class FixtureSymbolsWindow : SetwiseWindow
{
    /// <summary>
    /// Turns a drawing path into a RiserTemplate; Load treats a null result as a failed read.
    /// </summary>
    private readonly Func<string, RiserTemplate> _readTemplate;
    private readonly TextBox _templatePath;
    private readonly TextBlock _templateHint;
    private readonly Grid _table;
    private readonly TextBlock _pairHint;
    private readonly Button _save;
    /// <summary>
    /// The pairs file the dialog was opened with, or empty; Save suggests it as the target before
    /// falling back to a name beside the template.
    /// </summary>
    private readonly string _startPath;
    /// <summary>
    /// Replaced outright when a browsed template yields blocks; otherwise kept across reloads.
    /// </summary>
    private SymbolSet _set;
    /// <summary>
    /// Starts as a fresh template so Fill and Refresh can run before any drawing is read; Refresh
    /// keeps Save disabled until it holds blocks.
    /// </summary>
    private RiserTemplate _template;
    /// <summary>The file the user saved, when they did.</summary>
    public string SavedPath { get; private set; }
    /// <summary>The set as it stands.</summary>
    public SymbolSet Set => _set;
    public FixtureSymbolsWindow(nint owner, SymbolSet loaded, string pairsFile, Func<string, RiserTemplate> readTemplate)
        : base(owner, "Fixture symbols", "Pair your firm's riser blocks with the fixture types once; the pairs are saved in one file.", IconKind.PlumbingIso)
    {
        _readTemplate = readTemplate;
        _startPath = pairsFile ?? string.Empty;
        _set = loaded ?? new SymbolSet();
        _template = new RiserTemplate();
        SavedPath = string.Empty;
        UseOnePane();

        var main = new StackPanel();
        main.Children.Add(Step("1  Your firm's riser template drawing", top: false));
        var pick = new DockPanel();
        var browse = Theme.Button("Browse...");
        browse.Click += OnBrowseClick;
        DockPanel.SetDock(browse, Dock.Right);
        pick.Children.Add(browse);
        _templatePath = new TextBox { IsReadOnly = true, MinHeight = 26, VerticalContentAlignment = VerticalAlignment.Center };
        pick.Children.Add(_templatePath);
        main.Children.Add(pick);
        _templateHint = Theme.Hint("Browse to the drawing that holds your firm's riser blocks.");
        main.Children.Add(_templateHint);
        main.Children.Add(Step("2  Pair each type with a block"));
        _pairHint = Theme.Hint(string.Empty);
        main.Children.Add(_pairHint);
        // Five columns in the order AddRow places cells: type name, block list, thumbnail, facing,
        // chip.
        _table = new Grid { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        foreach (var width in new[] { 170d, 220d, 52d, 150d, 120d })
            _table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        main.Children.Add(_table);
        SetMain(new ScrollViewer { Content = main, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        AddButton("Cancel", OnCancelClick, isCancel: true);
        _save = AddButton("Save...", OnSaveClick, isDefault: true);
        // A set that already names a template reloads it with guess false, so the saved pairs
        // survive instead of being re-guessed.
        if (_set.TemplatePath.Length > 0) Load(_set.TemplatePath, guess: false);
        else Fill();
    }
    private static TextBlock Step(string text, bool top = true)
    {
        var line = Theme.Section(text);
        // Only the first step sits flush at the top; later steps get 16 of space above.
        line.Margin = new System.Windows.Thickness(0, top ? 16 : 0, 0, 8);
        return line;
    }
    private void Browse()
    {
        var picker = new OpenFileDialog
        {
            Title = "Your firm's riser template drawing",
            Filter = "Drawings (*.dwg)|*.dwg",
            CheckFileExists = true,
            Multiselect = false,
        };
        // Opens the picker in the current template's folder when there is one.
        if (_set.TemplatePath.Length > 0)
        {
            try
            {
                picker.InitialDirectory = System.IO.Path.GetDirectoryName(_set.TemplatePath);
            }
            catch (ArgumentException)
            {
            }
        }

        if (picker.ShowDialog(this) != true) return;
        Load(picker.FileName, guess: true);
    }
    private void Load(string path, bool guess)
    {
        // A null read becomes a template carrying a Problem, so the warning branch below handles
        // it like any other failed read.
        _template = _readTemplate(path) ?? new RiserTemplate { Path = path, Problem = "nothing was read" };
        _templatePath.Text = path;
        var name = System.IO.Path.GetFileName(path);
        // Only the success branch records the path in the set, so after an unreadable or empty
        // drawing Refresh keeps Save disabled.
        if (_template.Problem.Length > 0)
        {
            _templateHint.Text = RiserSymbolText.TemplateUnreadable(name, _template.Problem);
            _templateHint.Foreground = Theme.Warning;
        }
        else if (_template.Blocks.Count == 0)
        {
            _templateHint.Text = RiserSymbolText.TemplateEmpty(name);
            _templateHint.Foreground = Theme.Warning;
        }
        else
        {
            // Guess builds a whole new set from the block names, dropping earlier pairs.
            if (guess) _set = SymbolSet.Guess(path, _template.Blocks.Select(b => b.Name));
            _set.TemplatePath = path;
            _templateHint.Text = RiserSymbolText.TemplateRead(_template.Blocks.Count, guess);
            _templateHint.Foreground = Theme.Muted;
        }

        // Runs in every branch, so even a failed read rebuilds the table against the current block
        // list.
        Fill();
    }
    private void Fill()
    {
        // Clears rows as well as children, so the row indexes that AddRow and AddGroup take start
        // again at zero.
        _table.Children.Clear();
        _table.RowDefinitions.Clear();
        // The thumbnail and chip columns have blank headers.
        AddRow(new[] { Head("Type"), Head("Firm block"), Head(string.Empty), Head("Drawn facing"), Head(string.Empty) });
        AddGroup("Fixtures");
        foreach (var part in FixtureTypes.Fixtures) AddPair(part);
        AddGroup("Riser parts");
        foreach (var part in FixtureTypes.Parts) AddPair(part);
        AddGroup("Valves and equipment");
        foreach (var part in FixtureTypes.WaterParts) AddPair(part);
        // The hint is worked out from the set against the template's block names and is refreshed
        // again after each pick.
        _pairHint.Text = RiserSymbolText.PairHint(_set.NotPaired(_template.Blocks.Select(b => b.Name)));
        Refresh();
    }
    private static TextBlock Head(string text) => new()
    {
        Text = text,
        Foreground = Theme.Muted,
        FontSize = 12,
        Margin = new System.Windows.Thickness(0, 4, 8, 4),
    };
    private void AddGroup(string text)
    {
        var label = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 8, 0, 2) };
        // The count read before the add is the index of the new row.
        var row = _table.RowDefinitions.Count;
        _table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(label, row);
        Grid.SetColumnSpan(label, 5);
        _table.Children.Add(label);
    }
    private void AddRow(IReadOnlyList<FrameworkElement> cells)
    {
        var row = _table.RowDefinitions.Count;
        _table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < cells.Count; i++)
        {
            Grid.SetRow(cells[i], row);
            Grid.SetColumn(cells[i], i);
            _table.Children.Add(cells[i]);
        }
    }
    private void AddPair(RiserPart part)
    {
        // The set's current pair for this part; the handlers below edit it in place.
        var pair = _set.Pair(part);
        var label = new TextBlock
        {
            Text = FixtureTypes.Name(part),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 3, 8, 3),
        };
        var list = new ComboBox { MinHeight = 26, VerticalContentAlignment = VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 3, 8, 3) };
        System.Windows.Automation.AutomationProperties.SetName(list, FixtureTypes.Name(part) + " block");

        // Sorted case-insensitively: "wc-2", "Basin", "WC-1" become Basin, WC-1, wc-2.
        var choices = _template.Blocks.Select(b => b.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        // A paired block that is absent from this template, for example after a different drawing
        // was chosen, is kept at the top. That way the selection below still finds it and the
        // First call cannot throw.
        if (pair.HasBlock && !choices.Any(c => string.Equals(c, pair.Block, StringComparison.OrdinalIgnoreCase))) choices.Insert(0, pair.Block);
        foreach (var choice in choices) list.Items.Add(choice);
        // Choices that are not blocks follow the block names, shown under their display names.
        foreach (var use in SymbolSet.OtherChoices(part)) list.Items.Add(SymbolSet.ChoiceName(part, use));
        // Set before SelectionChanged is attached, so the initial selection does not clear
        // Guessed.
        list.SelectedItem = pair.HasBlock
            ? choices.First(c => string.Equals(c, pair.Block, StringComparison.OrdinalIgnoreCase))
            : SymbolSet.ChoiceName(part, pair.Use);
        var thumb = Thumbnail(pair.HasBlock ? pair.Block : null);
        var chip = ChipFor(pair);
        // A group name per part keeps each row's radio pair independent of the other rows.
        var left = new RadioButton { Content = "Left", GroupName = "facing-" + part.ToString(), IsChecked = pair.Facing == Facing.Left };
        var right = new RadioButton { Content = "Right", GroupName = "facing-" + part.ToString(), IsChecked = pair.Facing == Facing.Right };
        // Parts with no facing get an empty TextBlock, so the column still holds a cell.
        FrameworkElement facing = FixtureTypes.HasFacing(part) ? Theme.Segmented(left, right) : new TextBlock();
        facing.Margin = new System.Windows.Thickness(0, 3, 8, 3);
        facing.VerticalAlignment = VerticalAlignment.Center;
        facing.Visibility = pair.HasBlock ? Visibility.Visible : Visibility.Collapsed;
        // Attached after IsChecked is set, so only a user's click marks the facing as chosen.
        left.Checked += (s, e) => { pair.Facing = Facing.Left; pair.Guessed = false; };
        right.Checked += (s, e) => { pair.Facing = Facing.Right; pair.Guessed = false; };
        // Wrapper cells let the handler swap the thumbnail and chip without touching the grid's
        // children.
        var thumbCell = new ContentControl { Content = thumb, VerticalAlignment = VerticalAlignment.Center };
        var chipCell = new ContentControl { Content = chip, VerticalAlignment = VerticalAlignment.Center };
        list.SelectionChanged += (s, e) =>
        {
            if (list.SelectedItem is not string picked) return;
            // A pick whose text equals a choice's display name sets that use and clears the block;
            // any other text is taken as a block name.
            var use = SymbolSet.OtherChoices(part).Where(u => SymbolSet.ChoiceName(part, u) == picked).ToList();
            if (use.Count > 0)
            {
                pair.Use = use[0];
                pair.Block = string.Empty;
            }
            else
            {
                pair.Use = PairUse.Block;
                pair.Block = picked;
            }

            // Any manual pick drops the Guessed flag, so the chip disappears.
            pair.Guessed = false;
            thumbCell.Content = Thumbnail(pair.HasBlock ? pair.Block : null);
            chipCell.Content = ChipFor(pair);
            facing.Visibility = pair.HasBlock ? Visibility.Visible : Visibility.Collapsed;
            _pairHint.Text = RiserSymbolText.PairHint(_set.NotPaired(_template.Blocks.Select(b => b.Name)));
            Refresh();
        };
        AddRow(new FrameworkElement[] { label, list, thumbCell, facing, chipCell });
    }
    /// <summary>
    /// User-set pairs get no chip; a guess with no block shows a warning chip, and a guess with a
    /// block shows a good chip.
    /// </summary>
    private static UIElement ChipFor(SymbolPair pair)
        => !pair.Guessed ? null
            : !pair.HasBlock ? Theme.Chip("No block found", Theme.Warning)
            : Theme.Chip("Guessed", Theme.Good);
    /// <summary>
    /// The block as the user knows it: the drawing it was drawn in, flattened
    /// flat and scaled to fit, so a wrong pick shows at a glance.
    /// </summary>
    private UIElement Thumbnail(string block)
    {
        // Fixed 44 by 28 cell, clipped so stray strokes cannot spill into the neighbouring
        // columns.
        var cell = new Canvas { Width = 44, Height = 28, ClipToBounds = true, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        var drawn = block == null ? null : _template.Blocks.FirstOrDefault(b => string.Equals(b.Name, block, StringComparison.OrdinalIgnoreCase));
        // An empty cell stands for no block, an unknown name or a block with no preview lines.
        if (drawn == null || drawn.Preview.Count == 0) return cell;

        // Bounds are taken over every point of every loop, so all loops share one scale.
        var points = drawn.Preview.SelectMany(p => p).ToList();
        var minX = points.Min(p => p.X);
        var maxX = points.Max(p => p.X);
        var minY = points.Min(p => p.Y);
        var maxY = points.Max(p => p.Y);
        // Fits the drawing inside 40 by 24, keeping its aspect. The 1e-9 floor stops a flat or
        // single-point extent from dividing by zero. Example: a 20 by 5 preview gives min(2, 4.8)
        // = 2, so it is drawn 40 by 10, with left = 2 and bottom = 9.
        var scale = Math.Min(40 / Math.Max(maxX - minX, 1e-9), 24 / Math.Max(maxY - minY, 1e-9));
        var left = (44.0 - (maxX - minX) * scale) / 2;
        var bottom = (28.0 - (maxY - minY) * scale) / 2;
        // Loops of a single point cannot make a line and are skipped.
        foreach (var loop in drawn.Preview.Where(l => l.Count > 1))
        {
            var line = new Polyline { Stroke = Theme.Text, StrokeThickness = 1.2, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round };
            foreach (var p in loop)
            {
                // Drawing Y grows upward and canvas Y grows downward, so Y is measured back from
                // the cell's bottom edge.
                line.Points.Add(new Point(left + (p.X - minX) * scale, 28 - bottom - (p.Y - minY) * scale));
            }

            cell.Children.Add(line);
        }

        cell.ToolTip = drawn.Name;
        return cell;
    }
    private void Refresh()
    {
        // Checks the template and the set, so a stale path in the set alone cannot enable Save.
        var ready = _template.Problem.Length == 0 && _template.Blocks.Count > 0 && _set.TemplatePath.Length > 0;
        _save.IsEnabled = ready;
        if (!ready)
        {
            SetStatus("Browse to your firm's riser template drawing first.", Theme.Warning);
            return;
        }

        SetStatus(RiserSymbolText.SetupStatus(_set.PairedCount, _set.FixtureArmCount), null);
    }
    private void Save()
    {
        var picker = new SaveFileDialog
        {
            Title = "Save the fixture symbols file",
            Filter = "Fixture symbols (*.swsym)|*.swsym",
            DefaultExt = ".swsym",
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Suggests the opened pairs file, otherwise a default name in the template's folder; a
        // null folder, as for a root path, becomes empty.
        var start = _startPath.Length > 0 ? _startPath : System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(_set.TemplatePath) ?? string.Empty, "Firm riser symbols.swsym");
        try
        {
            picker.InitialDirectory = System.IO.Path.GetDirectoryName(start);
            picker.FileName = System.IO.Path.GetFileName(start);
        }
        catch (ArgumentException)
        {
            // A path that cannot be split keeps only the default file name.
            picker.FileName = "Firm riser symbols.swsym";
        }

        if (picker.ShowDialog(this) != true) return;
        // On failure the error shows in the status line and the dialog stays open for another try.
        if (!_set.Save(picker.FileName, out var error))
        {
            SetStatus(error ?? string.Empty, Theme.Bad);
            return;
        }

        SavedPath = picker.FileName;
        // Setting DialogResult closes the modal window and hands true back to ShowDialog's caller.
        DialogResult = true;
    }
    private void OnBrowseClick(object s, RoutedEventArgs e) => Browse();
    private void OnCancelClick(object s, RoutedEventArgs e) => DialogResult = false;
    private void OnSaveClick(object s, RoutedEventArgs e) => Save();
}
