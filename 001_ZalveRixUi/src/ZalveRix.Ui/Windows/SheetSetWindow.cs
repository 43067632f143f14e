/*
 * Builds and runs a dialog for making a set of sheet drawings: an editable grid of sheet rows
 * above, with template, folder, file-name pattern, project, date, title-block field matching and a
 * replace option below. Every edit is written straight into the shared SheetSetJob, either through
 * Line wrappers around its rows or through text box handlers. Each edit is followed by Replan,
 * which asks SheetSetPlanner for a fresh plan and pushes each planned row back into the matching
 * grid line, the Make button and the status text. The _loading flag holds off those handlers and
 * Replan while code itself fills the boxes. Choices worth keeping go into SheetSetMemory and are
 * saved to disk at once. Make and Undo hand the real work to the host and to SheetSetLastRun. A
 * pick in CAD is requested by closing the dialog with Action set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using ZalveRix.Core.SheetSet;
using RevitTools.Core.Xlsx;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// Make the Sheet Set. The sheet list at the top; the template, folder and field matching below it.
/// </summary>
public sealed class SheetSetWindow : SetwiseWindow
{
    /// <summary>
    /// Host calls: reading a template, making the sheets, and the IsOpenInCad check passed to both
    /// the planner and Undo.
    /// </summary>
    readonly ISheetSetHost _host;
    /// <summary>
    /// The one holder of rows and settings; the grid lines wrap its SheetRow objects, so a cell
    /// edit changes the job directly.
    /// </summary>
    readonly SheetSetJob _job;
    readonly SheetSetMemory _memory;
    /// <summary>
    /// Rebuilt by Fill as one Line per job row in the same order; Replan relies on that order to
    /// pair lines with plan rows by index.
    /// </summary>
    readonly ObservableCollection<Line> _lines = new();

    readonly DataGrid _grid;
    readonly TextBox _template;
    readonly TextBox _folder;
    readonly TextBox _pattern;
    readonly TextBox _project;
    readonly TextBox _date;
    readonly StackPanel _fields;
    readonly CheckBox _replace;
    readonly Button _undo;
    readonly Button _make;

    /// <summary>
    /// The result of the latest Replan; Make plans again before reading it so it never runs on a
    /// stale plan.
    /// </summary>
    SheetSetPlan _plan = new();
    /// <summary>
    /// Starts true so TextChanged events raised while the constructor and Start fill the boxes
    /// neither write into the job nor replan.
    /// </summary>
    bool _loading = true;
    /// <summary>
    /// Set only after a Make that reported no problem; it changes what AskBeforeClose decides when
    /// the window closes.
    /// </summary>
    bool _made;

    public SheetSetWindow(IntPtr owner, ISheetSetHost host, SheetSetJob job, SheetSetMemory memory)
        : base(owner, "Make the Sheet Set",
            "Make one drawing per sheet from your template, with the layout named, the title block filled "
            + "and the background attached.", IconKind.SheetSet)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _job = job ?? throw new ArgumentNullException(nameof(job));
        _memory = memory ?? throw new ArgumentNullException(nameof(memory));

        UseOnePane();
        Width = 1080;
        MinWidth = 900;
        MinHeight = 620;
        // Passes the work-area height to WindowLayout.OpeningHeight together with 620, which
        // equals MinHeight, and 900.
        Height = WindowLayout.OpeningHeight(SystemParameters.WorkArea.Height, 620, 900);

        // --- left: the sheet list ---
        var left = new StackPanel();
        left.Children.Add(Theme.Section("1  Sheets"));

        // The row above the grid: the background buttons are docked right and the list buttons
        // fill whatever width is left.
        var selection = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 8) };
        var choices = new WrapPanel();
        var setBackground = Theme.SmallButton("Set background for ticked rows...");
        var noBackground = Theme.SmallButton("No background");
        foreach (var b in new[] { setBackground, noBackground })
        {
            b.Margin = new Thickness(8, 0, 0, 0);
            choices.Children.Add(b);
        }
        // The right-docked panel must be added before the buttons panel, because with
        // LastChildFill the last child added takes the remaining space.
        DockPanel.SetDock(choices, Dock.Right);
        selection.Children.Add(choices);

        var buttons = new WrapPanel();
        var paste = Theme.SmallButton("Paste from Excel");
        var import = Theme.SmallButton("Import an Excel file...");
        var add = Theme.SmallButton("Add a row");
        var remove = Theme.SmallButton("Take out");
        var up = Theme.SmallButton("Move up");
        var down = Theme.SmallButton("Move down");
        foreach (var b in new[] { paste, import, add, remove, up, down })
        {
            b.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(b);
        }
        selection.Children.Add(buttons);
        left.Children.Add(selection);

        // Adding, deleting, sorting and reordering by the user are all off, so the grid order
        // always equals _job.Rows; Move and the index pairing in Replan depend on that.
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            MinHeight = 160,
        };
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = string.Empty,
            Width = 36,
            CellTemplate = TickCell(),
        });
        // LostFocus commits the typed number when the cell loses focus; the Line setter trims it
        // before it reaches the row.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Number",
            Width = 110,
            Binding = new Binding("Number") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Title",
            Width = new DataGridLength(1.4, DataGridLengthUnitType.Star),
            Binding = new Binding("Title") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
        });
        // Read-only because the file name is not typed: it comes from the current plan through
        // Line.File.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "File",
            Width = 150,
            IsReadOnly = true,
            Binding = new Binding("File"),
        });
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Background",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = BackgroundCell(),
            IsReadOnly = true,
        });
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Status",
            Width = 170,
            CellTemplate = StatusCell(),
            IsReadOnly = true,
        });
        _grid.ItemsSource = _lines;
        // DataGrid raises CellEditEnding before the edited value is written to the source, so
        // Replan is queued at Background priority to run after the commit and see the new text.
        _grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(Replan), System.Windows.Threading.DispatcherPriority.Background);

        var hint = Theme.Hint(
            "Type in any cell, paste columns copied from Excel (number, title), or import a workbook. "
            + "Tick rows and use Set background to give several sheets the same background in one pick.");

        // --- right: the template and the folder ---
        var right = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        right.Children.Add(Theme.Section("2  Template, folder and file names"));
        // The box is read-only, so the template changes only through ChooseTemplate, which also
        // reads the template and saves it to memory.
        right.Children.Add(BoxLabel("Template", _template = new TextBox { IsReadOnly = true, MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center }));
        right.Children.Add(PathRow(_template, Theme.SmallButton("Choose..."), ChooseTemplate));
        right.Children.Add(Theme.Hint("A .dwt template or a seed .dwg. Remembered for you on this PC."));

        // Editable by hand; the job takes the folder only when the box loses focus or after
        // ChooseFolder, never on each keystroke.
        right.Children.Add(BoxLabel("Folder for the new sheets", _folder = new TextBox { MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center }));
        right.Children.Add(PathRow(_folder, Theme.SmallButton("Choose..."), ChooseFolder));
        right.Children.Add(Theme.Hint("The new sheet drawings are saved here. Type a path or choose a folder."));

        // A null hint makes Labeled add no note beside the box.
        right.Children.Add(Labeled("File names", _pattern = new TextBox { MinHeight = 28, Width = 220, VerticalContentAlignment = VerticalAlignment.Center }, null));
        right.Children.Add(Theme.Hint("Placeholders: " + string.Join("  ", SheetSetNames.Placeholders)));

        right.Children.Add(Labeled("Project", _project = new TextBox { MinHeight = 28, Width = 140, VerticalContentAlignment = VerticalAlignment.Center }, "used for {project} and the project field"));
        right.Children.Add(Labeled("Date", _date = new TextBox { MinHeight = 28, Width = 140, VerticalContentAlignment = VerticalAlignment.Center }, "fills the date field of the title block"));

        right.Children.Add(Theme.Hint("Each sheet's layout tab is named by its sheet number (M-101)."));

        // --- the title block fields ---
        var rightCol = new StackPanel();
        rightCol.Children.Add(Theme.Section("3  Title block fields"));
        _fields = new StackPanel();
        rightCol.Children.Add(_fields);

        var columns = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(right, 0);
        Grid.SetColumn(rightCol, 1);
        columns.Children.Add(right);
        columns.Children.Add(rightCol);

        // --- the rest ---
        var tail = new StackPanel();
        tail.Children.Add(Theme.Section("4  Files that already exist"));
        _replace = new CheckBox { Content = "Replace files that already exist (backup first)", Margin = new Thickness(0, 4, 0, 0) };
        tail.Children.Add(_replace);
        tail.Children.Add(Theme.Hint("Off: they are skipped and listed. On: each is backed up first, and Undo last run puts it back."));

        var scroll = new StackPanel();
        scroll.Children.Add(hint);
        scroll.Children.Add(columns);
        scroll.Children.Add(tail);

        // The lower part scrolls, so the list grows to fill the room when the window is roomy.
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 160 });
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(left, 0);
        Grid.SetRow(_grid, 1);
        var rest = new ScrollViewer
        {
            Content = scroll,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 420,
        };
        Grid.SetRow(rest, 2);
        page.Children.Add(left);
        page.Children.Add(_grid);
        page.Children.Add(rest);

        SetMain(page);
        SetStatusWraps();

        _undo = AddButton("Undo last run", (_, _) => UndoLast(), isDefault: false);
        // Setting DialogResult closes the window and raises Closing with Action still at its
        // default, so the close question below can apply.
        AddButton("Close", (_, _) => { DialogResult = false; }, isCancel: true);
        // The list is not kept, so do not let a mis-click throw it away.
        Closing += (_, e) =>
        {
            // AskBeforeClose decides from the row count and whether sheets were made; when it
            // asks, any answer but "Close", including cancelling the popup, which yields "Keep",
            // stops the close.
            if (Action == default
                && SheetSetText.AskBeforeClose(_job.Rows.Count, _made))
            {
                var popup = new PopupMessage(
                        PopupKind.Question,
                        SheetSetText.CloseHeading(_job.Rows.Count),
                        "The list is not kept when the window closes. No sheet has been made from it yet.")
                    .Button("Close", "Close without making", PopupRole.Destructive)
                    .Button("Keep", "Keep the list", PopupRole.Recommended)
                    .Cancel("Keep");
                if (Ask(popup) != "Close") e.Cancel = true;
            }
        };
        // Starts labelled for zero sheets; Replan replaces the label, the enabled state and the
        // tooltip once the window has loaded.
        _make = AddButton(SheetSetText.MakeButton(0), (_, _) => Make(), isDefault: true);
        Theme.ExplainWhenGreyedOut(_undo, "Nothing to undo yet. This turns on after you make sheets with this tool.");
        // Lets the WhyMakeIsOff tooltip show while the button is greyed out, which is when it is
        // needed.
        ToolTipService.SetShowOnDisabled(_make, true);

        // --- wire up ---
        paste.Click += (_, _) => Paste();
        import.Click += (_, _) => Import();
        // The new blank row goes at the end, Fill rebuilds the lines, and the last line is
        // selected so it can be typed into.
        add.Click += (_, _) => { _job.Rows.Add(new SheetRow()); Fill(); _grid.SelectedIndex = _lines.Count - 1; };
        // Removes the row behind the selected line; Fill then reselects the same index if it still
        // exists, which lands on the following row.
        remove.Click += (_, _) => { var line = Selected(); if (line != null) { _job.Rows.Remove(line.Row); Fill(); } };
        up.Click += (_, _) => Move(-1);
        down.Click += (_, _) => Move(1);
        setBackground.Click += (_, _) => SetBackgroundForTicked();
        // Targets gives the ticked rows, or the selected row when none is ticked; an empty
        // Background means no background and shows as "none".
        noBackground.Click += (_, _) => { foreach (var row in Targets()) row.Background = string.Empty; Fill(); };

        _folder.LostFocus += (_, _) => FolderChanged();
        // The _loading check keeps programmatic text changes in Start and FolderChanged from
        // writing back or replanning.
        _pattern.TextChanged += (_, _) => { if (!_loading) { _job.Pattern = _pattern.Text; Replan(); } };
        _project.TextChanged += (_, _) => { if (!_loading) { _job.Project = _project.Text; Replan(); } };
        // No Replan here, as the plan is made without the date.
        _date.TextChanged += (_, _) => { if (!_loading) _job.Date = _date.Text; };
        _replace.Checked += (_, _) => { _job.Replace = true; Replan(); };
        _replace.Unchecked += (_, _) => { _job.Replace = false; Replan(); };

        Loaded += (_, _) =>
        {
            _loading = false;
            Start();
        };
    }

    /// <summary>What the user asked for when the window closed.</summary>
    public SheetSetAction Action { get; private set; }

    // --- starting ---

    void Start()
    {
        // Guards the box assignments below, so their TextChanged handlers do nothing until the job
        // and boxes agree.
        _loading = true;
        if (_job.Template.Length == 0) _job.Template = _memory.Template;
        if (_job.Folder.Length == 0) _job.Folder = _memory.Folder;
        // The remembered pattern also replaces the literal "{number}.dwg" when memory has one: job
        // "{number}.dwg" with memory "{project}-{number}.dwg" ends as the latter, while any other
        // pattern in the job is kept.
        if (_job.Pattern.Length == 0 || (_job.Pattern == "{number}.dwg" && _memory.Pattern.Length > 0)) _job.Pattern = _memory.Pattern;
        // The project is looked up by folder, so each folder can carry its own project.
        if (_job.Project.Length == 0) _job.Project = _memory.ProjectFor(_job.Folder);
        if (_job.Date.Length == 0) _job.Date = FieldMatcher.Today(DateTime.Now);

        _template.Text = _job.Template;
        _folder.Text = _job.Folder;
        _pattern.Text = _job.Pattern;
        _project.Text = _job.Project;
        _date.Text = _job.Date;
        _replace.IsChecked = _job.Replace;
        _loading = false;

        // A job that already holds a read keeps it and its field matches; otherwise a set template
        // is read now.
        if (_job.Read == null && _job.Template.Length > 0) ReadTemplate();
        ShowFields();
        // Runs after _loading is false, so the Replan inside Fill really plans.
        Fill();
    }

    /// <summary>
    /// Read the template under a wait cursor and match its fields to the ones remembered for it.
    /// </summary>
    void ReadTemplate()
    {
        // A missing or deleted template clears the read, so ShowFields shows the prompt to choose
        // one.
        if (_job.Template.Length == 0 || !File.Exists(_job.Template)) { _job.Read = null; return; }
        TemplateRead read;
        using (WaitCursor.Show())
        {
            try
            {
                read = _host.ReadTemplate(_job.Template);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Diagnostics.Log.Warn("Make the Sheet Set could not read " + _job.Template + ": " + ex.Message);
                read = new TemplateRead { Path = _job.Template, Problem = ex.Message };
            }
        }

        _job.Read = read;
        // The field matches are replaced, not merged: the template's tags are matched against the
        // fields remembered for this template path.
        _job.Fields.Clear();
        _job.Fields.AddRange(FieldMatcher.Match(read.Tags, _memory.FieldsFor(_job.Template)));
        _job.Spots = _memory.SpotsFor(_job.Template);
    }

    // --- filling in ---

    void Fill()
    {
        // Fill builds new Line objects, which would lose the selection, so its index is noted and
        // restored when still in range.
        var selected = _grid.SelectedIndex;
        _lines.Clear();
        foreach (var row in _job.Rows) _lines.Add(new Line(row));
        Replan();
        if (selected >= 0 && selected < _lines.Count) _grid.SelectedIndex = selected;
    }

    void Replan()
    {
        // Skipped while boxes are being filled, so planning happens once the job is complete.
        if (_loading) return;
        // File.Exists and IsOpenInCad are passed as callbacks, so each replan checks the disk and
        // CAD as they are at that moment.
        _plan = SheetSetPlanner.Plan(
            _job.Rows, _job.Template, _job.Folder, _job.Pattern, _job.Project, _job.Replace,
            File.Exists, _host.IsOpenInCad);

        // Pairs lines and plan rows by position and stops at the shorter list.
        for (var i = 0; i < _lines.Count && i < _plan.Rows.Count; i++) _lines[i].SetPlan(_plan.Rows[i]);

        _make.Content = SheetSetText.MakeButton(_plan.RunCount);
        _make.IsEnabled = _plan.CanRun;
        _make.ToolTip = SheetSetText.WhyMakeIsOff(_plan);
        // Reads the last-run record from disk on every replan, so Undo turns on after a run and
        // off after a full undo.
        _undo.IsEnabled = SheetSetLastRun.Load(AppPaths.SheetSetLastRun) != null;
        // The status is coloured as a warning only when the plan names a blocker.
        SetStatus(SheetSetText.Summary(_plan), _plan.Blocker != null ? Theme.Warning : null);
    }

    // --- the template's fields ---

    void ShowFields()
    {
        // The panel is rebuilt from scratch on each call, including from inside a combo's own
        // SelectionChanged handler.
        _fields.Children.Clear();
        var read = _job.Read;
        if (read == null)
        {
            _fields.Children.Add(Theme.Hint("Choose the template to see its title block fields."));
            return;
        }
        // A read with a problem shows only the problem, in the warning colour.
        if (read.Problem != null)
        {
            var bad = Theme.Hint("The template could not be read: " + read.Problem);
            bad.Foreground = Theme.Warning;
            _fields.Children.Add(bad);
            return;
        }
        if (read.TitleBlockIsXref) _fields.Children.Add(XrefCard(read));

        // With an xref title block and no tags, the xref card is the only thing shown.
        if (read.Tags.Count == 0)
        {
            if (!read.TitleBlockIsXref)
                _fields.Children.Add(Theme.Hint(
                    "The template's layout " + read.Layout + " has no block with fields, so nothing is filled. Each sheet still gets its layout name and background."));
            return;
        }

        _fields.Children.Add(Theme.Hint(
            $"Found in the template: block {read.BlockName} with {read.Tags.Count} " + (read.Tags.Count == 1 ? "field" : "fields") + ". "
            + "Matched by name; change any that is wrong. Remembered with this template."));

        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var row = 0;
        // One row per field match: tag name, chosen field and a badge.
        foreach (var match in _job.Fields)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock
            {
                Text = match.Tag, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 8, 4), Foreground = Theme.Text,
            };
            var combo = new ComboBox { MinHeight = 26, Margin = new Thickness(0, 4, 8, 4) };
            foreach (var choice in FieldMatcher.Choices) combo.Items.Add(choice.Value);
            // The combo shows the words for the matched field; choosing converts the words back to
            // the field through the same Choices list.
            combo.SelectedItem = FieldMatcher.Words(match.Field);
            // A fresh local per iteration, so each handler changes its own match.
            var captured = match;
            combo.SelectionChanged += (_, _) =>
            {
                var words = combo.SelectedItem as string;
                var chosen = FieldMatcher.Choices.FirstOrDefault(c => c.Value == words);
                captured.Field = chosen.Key;
                // Marks the match as picked by the user, which turns its badge from "matched" to
                // "chosen".
                captured.Guessed = false;
                // The field matches are saved for this template at once, not only when sheets are
                // made.
                _memory.SetFields(_job.Template, _job.Fields);
                _memory.Save(AppPaths.SheetSetMemory);
                // Redraws the panel so the badge reflects the new choice.
                ShowFields();
            };
            // Leave shows "not matched" in the warning colour; any other field shows "matched"
            // when guessed, "chosen" when picked, both in the good colour.
            var badge = Theme.Chip(
                match.Field == TitleField.Leave ? "not matched" : (match.Guessed ? "matched" : "chosen"),
                match.Field == TitleField.Leave ? Theme.Warning : Theme.Good);
            badge.VerticalAlignment = VerticalAlignment.Center;

            Grid.SetRow(label, row); Grid.SetColumn(label, 0);
            Grid.SetRow(combo, row); Grid.SetColumn(combo, 1);
            Grid.SetRow(badge, row); Grid.SetColumn(badge, 2);
            grid.Children.Add(label);
            grid.Children.Add(combo);
            grid.Children.Add(badge);
            row++;
        }
        _fields.Children.Add(Theme.Card(grid));

        var pick = Theme.SmallButton("Pick a field in the template...");
        pick.Margin = new Thickness(0, 8, 8, 0);
        // Closes the dialog with PickField so the caller can have a field picked in the template.
        pick.Click += (_, _) => CloseFor(SheetSetAction.PickField);
        var row2 = new WrapPanel();
        row2.Children.Add(pick);
        var remembered = Theme.Hint("Remembered with this template.");
        remembered.VerticalAlignment = VerticalAlignment.Bottom;
        row2.Children.Add(remembered);
        _fields.Children.Add(row2);
    }

    UIElement XrefCard(TemplateRead read)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "When the title block is an xref", FontWeight = FontWeights.SemiBold, Foreground = Theme.Text });
        stack.Children.Add(Theme.Hint($"An xref is the same on every sheet, so the number and title go elsewhere. ({read.XrefName})"));

        // When the template has its own per-sheet block, its fields are filled as usual and no
        // spot picking is offered.
        if (read.IsPerSheetBlock)
        {
            stack.Children.Add(Theme.Hint(
                $"Found a per-sheet block {read.BlockName} on the template's layout: its fields are filled, as below."));
            return Theme.Card(stack);
        }

        stack.Children.Add(Theme.Hint(
            "There is no per-sheet block, so pick where the text goes, once. It is written as MText in the template's "
            + "text style and remembered with the template."));

        // Spots may be null; then both buttons read "Pick where..." instead of "Pick again...".
        var spots = _job.Spots;
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var number = Theme.SmallButton(spots?.HasNumber == true ? "Pick again where the number goes..." : "Pick where the number goes...");
        var title = Theme.SmallButton(spots?.HasTitle == true ? "Pick again where the title goes..." : "Pick where the title goes...");
        number.Margin = new Thickness(0, 0, 8, 0);
        number.Click += (_, _) => CloseFor(SheetSetAction.PickNumberSpot);
        title.Click += (_, _) => CloseFor(SheetSetAction.PickTitleSpot);
        row.Children.Add(number);
        row.Children.Add(title);
        stack.Children.Add(row);
        return Theme.Card(stack);
    }

    /// <summary>
    /// Action is set before DialogResult, because setting DialogResult closes the window and raises
    /// Closing, which reads Action to skip the close question.
    /// </summary>
    void CloseFor(SheetSetAction action)
    {
        Action = action;
        DialogResult = true;
    }

    // --- paths ---

    static TextBlock BoxLabel(string text, TextBox box)
    {
        // The label is a separate TextBlock not linked to the box, so the box gets the same text
        // as its automation name.
        AutomationProperties.SetName(box, text);
        return new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) };
    }

    /// <summary>
    /// The button is added first and docked right so the box, as last child, fills the rest of the
    /// row.
    /// </summary>
    static UIElement PathRow(TextBox box, Button choose, Action click)
    {
        var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 4, 0, 4) };
        choose.Margin = new Thickness(8, 0, 0, 0);
        choose.Click += (_, _) => click();
        DockPanel.SetDock(choose, Dock.Right);
        row.Children.Add(choose);
        row.Children.Add(box);
        return row;
    }

    static UIElement Labeled(string label, TextBox box, string hint)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        // The fixed width of 80 lines up the boxes of the labelled rows.
        row.Children.Add(new TextBlock { Text = label, Width = 80, VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Text });
        row.Children.Add(box);
        if (hint != null)
        {
            var note = Theme.Hint(hint);
            note.Margin = new Thickness(12, 0, 0, 0);
            note.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(note);
        }
        return row;
    }

    void ChooseTemplate()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the firm's sheet template",
            Filter = "Templates and drawings (*.dwt;*.dwg)|*.dwt;*.dwg",
            CheckFileExists = true,
        };
        var folder = Path.GetDirectoryName(_job.Template);
        // Starts in the current template's folder when that folder exists.
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) dialog.InitialDirectory = folder;
        if (dialog.ShowDialog(this) != true) return;

        _job.Template = dialog.FileName;
        _template.Text = _job.Template;
        // Remembered and saved as soon as it is chosen, before reading it.
        _memory.Template = _job.Template;
        _memory.Save(AppPaths.SheetSetMemory);
        // Reading comes first because ShowFields draws from the read and its matches, and Replan
        // needs the new template path.
        ReadTemplate();
        ShowFields();
        Replan();
    }

    void ChooseFolder()
    {
        // A folder is chosen with a save dialog: name a file in the folder you want.
        var dialog = new SaveFileDialog
        {
            Title = "Choose the folder the sheets go in (the file name is not used)",
            Filter = "Drawings (*.dwg)|*.dwg",
            FileName = "Sheets go here",
            OverwritePrompt = false,
            CheckPathExists = true,
        };
        // Starts in the current folder only when it exists on disk.
        if (_job.Folder.Length > 0 && Directory.Exists(_job.Folder)) dialog.InitialDirectory = _job.Folder;
        if (dialog.ShowDialog(this) != true) return;

        // Only the folder of the named file is used; the name itself is thrown away.
        _folder.Text = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
        FolderChanged();
    }

    void FolderChanged()
    {
        // Trimmed and compared ignoring case, so "C:\Jobs " and "c:\jobs" count as no change and
        // cause no replan.
        var typed = _folder.Text.Trim();
        if (string.Equals(typed, _job.Folder, StringComparison.OrdinalIgnoreCase)) return;
        _job.Folder = typed;

        // A folder the user has used before remembers its own project.
        var project = _memory.ProjectFor(typed);
        if (project.Length > 0)
        {
            // Guarded so the project box's handler does not replan; the single Replan below covers
            // both changes.
            _loading = true;
            _project.Text = project;
            _job.Project = project;
            _loading = false;
        }
        Replan();
    }

    // --- the list ---

    Line Selected() => _grid.SelectedItem as Line;

    List<SheetRow> Targets()
    {
        // Ticked rows win over the selection: three ticked rows and a different selected row give
        // the three ticked rows.
        var ticked = _job.Rows.Where(r => r.Ticked).ToList();
        if (ticked.Count > 0) return ticked;
        var line = Selected();
        return line == null ? new List<SheetRow>() : new List<SheetRow> { line.Row };
    }

    void Move(int by)
    {
        // Example: rows A, B, C with B selected and Move(-1) gives from 1 and to 0, so the list
        // becomes B, A, C with index 0 selected.
        var line = Selected();
        if (line == null) return;
        var from = _job.Rows.IndexOf(line.Row);
        var to = from + by;
        // Moving past either end does nothing, as does a line whose row is no longer in the job.
        if (from < 0 || to < 0 || to >= _job.Rows.Count) return;
        _job.Rows.RemoveAt(from);
        _job.Rows.Insert(to, line.Row);
        Fill();
        _grid.SelectedIndex = to;
    }

    void Paste()
    {
        string text;
        try
        {
            // The clipboard can be owned by another process and refuse to open
            // (CLIPBRD_E_CANT_OPEN, eg while a clipboard manager reads it) - say so, do not crash.
            text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            Diagnostics.Log.Warn("Make the Sheet Set: the clipboard could not be read: " + ex.Message);
            text = string.Empty;
        }
        // A blank clipboard, or one that could not be read, gets an information popup instead of
        // adding nothing silently.
        if (text.Trim().Length == 0)
        {
            Ask(PopupMessage.Ok(
                PopupKind.Information, "Nothing to paste",
                "Copy the sheet number and title columns in Excel first, then click Paste from Excel."));
            return;
        }

        // A first line with no number in it is a header row.
        var table = PastedTableParser.Parse(text);
        // Needs more than one row, so a single pasted row is never a heading; "Number, Title"
        // above "M-101, Plan" counts as a heading because no cell in the first row has a digit.
        var headings = table.Rows.Count > 1
            && !table.Rows[0].Cells.Any(c => c.Any(char.IsDigit));
        AddFrom(SheetListReader.FromPaste(table, headings));
    }

    void Import()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import a sheet list from Excel",
            Filter = "Excel workbooks (*.xlsx)|*.xlsx",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var workbook = XlsxWorkbook.Open(dialog.FileName);
            // The first visible sheet, which is where the list usually sits.
            var sheet = workbook.Sheets.FirstOrDefault(s => !s.Hidden) ?? workbook.Sheets.FirstOrDefault()
                ?? throw new XlsxException("The workbook has no sheets.", null);
            var grid = workbook.ReadSheet(sheet.Name);

            var headings = SheetListReader.Headers(grid, 1);
            // The same digit rule as Paste: headings count only when there is at least one and
            // none contains a digit.
            var hasHeading = headings.Count > 0 && !headings.Any(h => h.Any(char.IsDigit));
            // With no headings the mapping is guessed from the column count alone, which is never
            // taken as less than two.
            var mapping = SheetColumnMapping.Guess(hasHeading ? headings : null, Math.Max(grid.MaxColumn, 2));
            // The second argument is 1 when the first row is headings and 0 otherwise.
            AddFrom(SheetListReader.FromSheet(grid, hasHeading ? 1 : 0, mapping));
        }
        catch (Exception ex) when (ex is XlsxException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Ask(PopupMessage.Ok(
                PopupKind.Warning, "The workbook could not be read",
                Path.GetFileName(dialog.FileName) + ": " + ex.Message));
        }
    }

    void AddFrom(SheetListSource source)
    {
        var added = 0;
        foreach (var row in source.Rows)
        {
            // Rows with both number and name blank are dropped: five source rows with one blank
            // add four sheets.
            if (row.Number.Trim().Length == 0 && row.Name.Trim().Length == 0) continue;
            _job.Rows.Add(new SheetRow { Number = row.Number.Trim(), Title = row.Name.Trim() });
            added++;
        }
        Fill();
        // Notes from the reader are appended after the count, each separated by a space.
        var notes = source.Notes.Count > 0 ? " " + string.Join(" ", source.Notes) : string.Empty;
        SetStatus(SheetSetText.Sheets(added) + " added." + notes);
    }

    void SetBackgroundForTicked()
    {
        var targets = Targets();
        if (targets.Count == 0)
        {
            Ask(PopupMessage.Ok(
                PopupKind.Information, "No rows ticked",
                "Tick the sheets that share a background (or click one row), then click Set background for ticked rows."));
            return;
        }
        // The dialog starts from the first target's background, which is useful when the targets
        // already share one.
        var picked = ChooseBackground(targets[0].Background);
        if (picked == null) return;
        // Every target gets the same path.
        foreach (var row in targets) row.Background = picked;
        Fill();
    }

    /// <summary>
    /// Ask for the background drawing to attach; null when the user cancels.
    /// </summary>
    string ChooseBackground(string current)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the background drawing to attach (xref)",
            Filter = "Drawings (*.dwg)|*.dwg",
            CheckFileExists = true,
        };
        // With no current background the job's folder is the starting point; either is used only
        // when it exists.
        var folder = current.Length > 0 ? Path.GetDirectoryName(current) : _job.Folder;
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) dialog.InitialDirectory = folder;
        return dialog.ShowDialog(this) != true ? null : dialog.FileName;
    }

    void Make()
    {
        // Plans again so files that appeared, vanished or were opened in CAD since the last edit
        // are counted before running.
        Replan();
        if (!_plan.CanRun) return;
        // A plan may allow a run while the template read failed, so the problem is checked
        // separately and shown.
        if (_job.Read?.Problem != null)
        {
            Ask(PopupMessage.Ok(PopupKind.Warning, "The template could not be read", _job.Read.Problem));
            return;
        }

        // Counted only to word the question: one gives "1 file that exists is backed up first and
        // replaced."
        var replacing = _plan.Rows.Count(r => r.Status == SheetStatus.WillReplace);
        var question =
            "Make " + SheetSetText.Sheets(_plan.RunCount) + " in " + _job.Folder + "?";
        var advice =
            "Each is a new drawing from " + Path.GetFileName(_job.Template) + ". "
            + (replacing > 0 ? replacing + (replacing == 1 ? " file that exists is" : " files that exist are") + " backed up first and replaced. " : string.Empty)
            + "Undo last run deletes the new files and puts back any replaced ones.";
        var popup = new PopupMessage(PopupKind.Question, question, advice)
            .Button("Make", SheetSetText.MakeButton(_plan.RunCount), PopupRole.Recommended)
            .Button("Back", "Go back", PopupRole.Normal)
            .Cancel("Back");
        if (Ask(popup) != "Make") return;

        // Choices are remembered before running, so they are kept even if the run reports a
        // problem.
        _memory.Template = _job.Template;
        _memory.Folder = _job.Folder;
        _memory.Pattern = _job.Pattern;
        _memory.SetProject(_job.Folder, _job.Project);
        _memory.SetFields(_job.Template, _job.Fields);
        _memory.Save(AppPaths.SheetSetMemory);

        SheetSetResult result;
        using (WaitCursor.Show())
        {
            result = _host.Make(_job, _plan);
        }

        // Each report line is logged whatever the outcome.
        foreach (var line in SheetSetText.ReportLines(result)) Diagnostics.Log.Info("Make the Sheet Set: " + line);

        // A problem means nothing was made: _made stays false and the plan is refreshed.
        if (result.Problem != null)
        {
            Ask(PopupMessage.Ok(PopupKind.Warning, "No sheets made", result.Problem));
            Replan();
            return;
        }

        _made = true;
        ShowReport(result);
        // Files now exist and a last-run record may be on disk, so the statuses and the Undo
        // button are refreshed.
        Replan();
    }

    void ShowReport(SheetSetResult result)
    {
        var lines = string.Join("\n", SheetSetText.ReportLines(result));
        // Copy and Open folder show the same report again; only OK or cancelling the popup leaves
        // the loop.
        while (true)
        {
            // Any failure, unfilled title or skipped sheet makes the report a warning instead of a
            // success.
            var kind = result.Failed.Count > 0 || result.TitleNotFilled.Count > 0 || result.Skipped.Count > 0
                ? PopupKind.Warning : PopupKind.Success;
            var popup = new PopupMessage(kind, SheetSetText.ReportHeading(result), lines)
                .Button("Folder", "Open folder", PopupRole.Normal);
            // A Copy button is added only when PopupRules.ShowsCopy returns false for this kind.
            if (!PopupRules.ShowsCopy(kind)) popup = popup.Button("Copy", "Copy report", PopupRole.Normal);
            popup = popup
                .Button("OK", "OK", PopupRole.Recommended)
                .Cancel("OK");
            var choice = Ask(popup);
            if (choice == "Copy")
            {
                try
                {
                    // Clipboard failures are logged and the report is shown again.
                    Clipboard.SetText(SheetSetText.ReportHeading(result) + "\n" + lines);
                }
                catch (System.Runtime.InteropServices.ExternalException ex)
                {
                    Diagnostics.Log.Warn("Make the Sheet Set: the report could not be copied: " + ex.Message);
                }
                continue;
            }
            if (choice == "Folder")
            {
                try
                {
                    // UseShellExecute opens the folder in the shell instead of starting it as a
                    // program.
                    Process.Start(new ProcessStartInfo { FileName = result.Folder, UseShellExecute = true });
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
                {
                    Diagnostics.Log.Warn("Make the Sheet Set: the folder could not be opened: " + ex.Message);
                }
                continue;
            }
            break;
        }
    }

    void UndoLast()
    {
        // Read again from disk, as the record may have changed since Replan last checked it.
        var last = SheetSetLastRun.Load(AppPaths.SheetSetLastRun);
        if (last == null) return;
        var popup = new PopupMessage(PopupKind.Question, "Undo the last Make the Sheet Set run?", last.Question())
            .Button("Undo", "Undo last run", PopupRole.Recommended)
            .Button("Keep", "Keep the sheets", PopupRole.Normal)
            .Cancel("Keep");
        if (Ask(popup) != "Undo") return;

        UndoResult result;
        using (WaitCursor.Show())
        {
            // Undo gets IsOpenInCad as a callback to check each file.
            result = last.Undo(_host.IsOpenInCad);
        }

        Diagnostics.Log.Info("Make the Sheet Set, Undo last run: " + SheetSetText.Undone(result));
        // The record is forgotten only when nothing failed and nothing was skipped, so a partial
        // undo can be tried again.
        if (result.Failed.Count == 0 && result.Skipped.Count == 0) SheetSetLastRun.Forget(AppPaths.SheetSetLastRun);
        Ask(PopupMessage.Ok(
            result.Failed.Count > 0 || result.Skipped.Count > 0 ? PopupKind.Warning : PopupKind.Success,
            "Last run undone", SheetSetText.Undone(result)));
        Replan();
    }

    // --- cells ---

    DataTemplate TickCell()
    {
        var check = new FrameworkElementFactory(typeof(CheckBox));
        // PropertyChanged writes the tick into the row on each click, so Targets sees it without
        // the cell losing focus.
        check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Ticked")
        { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        check.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        check.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        return new DataTemplate { VisualTree = check };
    }

    DataTemplate BackgroundCell()
    {
        var panel = new FrameworkElementFactory(typeof(DockPanel));

        var pick = new FrameworkElementFactory(typeof(Button));
        pick.SetValue(ContentControl.ContentProperty, "Choose...");
        // A throwaway small button supplies the style, so the cell button looks like the others.
        pick.SetValue(StyleProperty, Theme.SmallButton(string.Empty).Style);
        pick.SetValue(DockPanel.DockProperty, Dock.Right);
        pick.SetValue(MarginProperty, new Thickness(6, 1, 0, 1));
        // The command carries the line: the visual tree template has its own DataContext.
        pick.SetValue(ButtonBase.CommandProperty, new RowCommand(line =>
        {
            var chosen = ChooseBackground(line.Row.Background);
            if (chosen == null) return;
            line.Row.Background = chosen;
            Fill();
        }));
        // A Binding with no path binds to the cell's data context, which is the grid's Line.
        pick.SetBinding(ButtonBase.CommandParameterProperty, new Binding());
        panel.AppendChild(pick);

        var text = new FrameworkElementFactory(typeof(TextBlock));
        // These properties are recomputed from the row and plan, and SetPlan raises their change
        // notices.
        text.SetBinding(TextBlock.TextProperty, new Binding("BackgroundName"));
        text.SetBinding(TextBlock.ForegroundProperty, new Binding("BackgroundBrush"));
        text.SetBinding(ToolTipProperty, new Binding("BackgroundPath"));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(text);

        return new DataTemplate { VisualTree = panel };
    }

    DataTemplate StatusCell()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("Status"));
        text.SetBinding(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        return new DataTemplate { VisualTree = text };
    }

    /// <summary>Runs an action for the grid line handed over as the command parameter.</summary>
    sealed class RowCommand : System.Windows.Input.ICommand
    {
        readonly Action<Line> _run;
        public RowCommand(Action<Line> run) => _run = run;
        /// <summary>
        /// CanExecute is always true, so the event has nothing to report and its accessors do
        /// nothing.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        /// <summary>
        /// Any parameter that is not a Line is ignored.
        /// </summary>
        public void Execute(object parameter) { if (parameter is Line line) _run(line); }
    }

    /// <summary>One row of the grid: the sheet as typed, and how that sheet will turn out.</summary>
    sealed class Line : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until the first SetPlan; until then File and Status are empty and the status brush
        /// is muted.
        /// </summary>
        SheetPlanRow _plan;
        public Line(SheetRow row) { Row = row; }
        public SheetRow Row { get; }

        public bool Ticked { get => Row.Ticked; set => Row.Ticked = value; }
        /// <summary>
        /// Null from the grid becomes an empty string, and the text is trimmed before it reaches
        /// the row.
        /// </summary>
        public string Number { get => Row.Number; set => Row.Number = (value ?? string.Empty).Trim(); }
        public string Title { get => Row.Title; set => Row.Title = (value ?? string.Empty).Trim(); }

        public string File => _plan?.FileName ?? string.Empty;
        public string BackgroundName
        {
            get
            {
                if (Row.Background.Length == 0) return "none";
                // When the planned background has FullPath true the drive is added:
                // "C:\Bg\site.dwg" shows "site.dwg (drive C:)", a UNC path shows "(another
                // server)".
                return Path.GetFileName(Row.Background) + (_plan?.Background?.FullPath == true ? " (" + DriveOf(Row.Background) + ")" : string.Empty);
            }
        }
        public string BackgroundPath => Row.Background.Length > 0 ? Row.Background : "No background";
        public System.Windows.Media.Brush BackgroundBrush => Row.Background.Length > 0 ? Theme.Text : Theme.Muted;

        public string Status => _plan == null ? string.Empty : SheetSetText.Status(_plan.Status);
        /// <summary>
        /// The default status is good, an existing or about-to-be-replaced file is a warning, and
        /// any other status is bad.
        /// </summary>
        public System.Windows.Media.Brush StatusBrush => _plan == null
            ? Theme.Muted
            : _plan.Status == default
                ? Theme.Good
                : _plan.Status is SheetStatus.FileExists or SheetStatus.WillReplace
                    ? Theme.Warning
                    : Theme.Bad;

        /// <summary>
        /// Only plan-dependent properties are announced; Number, Title and Ticked change through
        /// their own bindings.
        /// </summary>
        public void SetPlan(SheetPlanRow plan)
        {
            _plan = plan;
            foreach (var name in new[] { nameof(File), nameof(Status), nameof(StatusBrush), nameof(BackgroundName), nameof(BackgroundPath), nameof(BackgroundBrush) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Treats a path as having a drive letter only when its second character is a colon.
        /// </summary>
        static string DriveOf(string path) => path.Length >= 2 && path[1] == ':' ? "drive " + path.Substring(0, 2) : "another server";

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
