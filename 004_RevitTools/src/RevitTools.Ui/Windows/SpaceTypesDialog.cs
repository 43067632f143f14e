/*
 * Edits outside-air rate rows in a working copy and writes them back only when the user approves
 * them. The constructor copies each row of the rates table into the working table, builds the
 * layout, then Rebuild wraps each working row in a RateRowView that the grid binds to. Every cell
 * edit goes through a view setter, which calls OnEdited; that revalidates the whole table and asks
 * every view to re-raise its problem flags. Add, remove, paste and import change the working rows
 * and then call Rebuild. Approve copies trimmed rows into the shared table and records who
 * approved them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Win32;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.OutsideAir;
using RevitTools.Core.Popups;
using RevitTools.Core.Xlsx;

namespace RevitTools.Ui.Windows;

/// <summary>One row of the rates table, as a view.</summary>
internal sealed class RateRowView : INotifyPropertyChanged
{
    /// <summary>
    /// Runs after every setter. The dialog passes OnEdited, so any single edit revalidates the
    /// whole table.
    /// </summary>
    private readonly Action _changed;

    public RateRowView(RateRow row, Action changed)
    {
        Row = row;
        _changed = changed;
    }

    public RateRow Row { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Setters write straight into the wrapped RateRow and turn null into an empty string, so
    /// trimming and validation never meet null. They raise no PropertyChanged for themselves,
    /// because the edited cell already shows the typed text.
    /// </summary>
    public string Name { get => Row.Name; set { Row.Name = value ?? string.Empty; _changed(); } }
    public string RpText { get => Row.RpText; set { Row.RpText = value ?? string.Empty; _changed(); } }
    public string RaText { get => Row.RaText; set { Row.RaText = value ?? string.Empty; _changed(); } }
    public string PeopleText { get => Row.PeopleText; set { Row.PeopleText = value ?? string.Empty; _changed(); } }
    public string Match { get => Row.Match; set { Row.Match = value ?? string.Empty; _changed(); } }

    /// <summary>
    /// True when the last Validate stored a problem under this column. The cell style's trigger
    /// reads these flags to draw the cell red. Match has no flag, so its column never turns red.
    /// </summary>
    public bool NameBad => Row.Problems.ContainsKey(RateColumn.Name);
    public bool RpBad => Row.Problems.ContainsKey(RateColumn.Rp);
    public bool RaBad => Row.Problems.ContainsKey(RateColumn.Ra);
    public bool PeopleBad => Row.Problems.ContainsKey(RateColumn.People);

    /// <summary>What is wrong with the row, or "OK".</summary>
    public string Check
    {
        get
        {
            // Problems win over warnings. For example, problems on Rp and Ra show both messages
            // joined by "; ". Only the first warning is shown, and only when the row has no
            // problems.
            if (Row.Problems.Count > 0) { return string.Join("; ", Row.Problems.Values); }
            if (Row.Warnings.Count > 0) { return "Check: " + Row.Warnings[0]; }
            return "OK";
        }
    }

    /// <summary>Re-read the row into the bindings, after the table changed underneath it.</summary>
    public void Refresh()
    {
        // Raises only the derived properties. Validate runs over the whole table, so after any
        // edit the flags of any row may have changed, not just the edited one.
        foreach (string name in new[] { nameof(NameBad), nameof(RpBad), nameof(RaBad), nameof(PeopleBad), nameof(Check) })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

/// <summary>The form for the space types and their rates, and the one button that makes them count.</summary>
internal sealed class SpaceTypesDialog : Window
{
    private readonly OutsideAirRates _rates;
    private readonly RateTable _work = new RateTable();            // a copy; nothing is used until Approve
    /// <summary>
    /// Holds the same view objects as _items. Revalidate walks this list to refresh every view,
    /// while the grid is bound to _items.
    /// </summary>
    private readonly List<RateRowView> _views = new List<RateRowView>();
    private readonly ObservableCollection<RateRowView> _items = new ObservableCollection<RateRowView>();
    private readonly DataGrid _grid = ReportChrome.Grid();
    private readonly TextBlock _banner = new TextBlock { TextWrapping = TextWrapping.Wrap };
    private readonly Border _bannerBox = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _count = new TextBlock { Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _approve = Theme.Button("Approve", true);
    /// <summary>
    /// Set by edits, adds, removals and takes. The Closing handler reads it to decide whether to
    /// ask before discarding.
    /// </summary>
    private bool _changedSinceOpen;

    public SpaceTypesDialog(Window owner, OutsideAirRates rates)
    {
        _rates = rates ?? throw new ArgumentNullException(nameof(rates));
        foreach (RateRow row in rates.Table.Rows)
        {
            // Copies only the five text fields into new rows, so edits never reach the shared
            // table before Approve. Problems and warnings are filled later by Validate.
            _work.Rows.Add(new RateRow { Name = row.Name, RpText = row.RpText, RaText = row.RaText, PeopleText = row.PeopleText, Match = row.Match });
        }

        Owner = owner;
        Title = "Setwise: Space types and rates";
        Theme.Apply(this, true);
        Width = 1120;
        Height = 600;
        // Uses the taller size only when the screen's work area is at least 900 units high.
        if (SystemParameters.WorkArea.Height >= 900) { Height = 800; }
        MinWidth = 760;
        MinHeight = 420;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        DockPanel layout = new DockPanel { Margin = new Thickness(16, 12, 16, 12) };

        StackPanel heading = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        heading.Children.Add(new TextBlock { Text = "Space types and rates", FontSize = 16, FontWeight = FontWeights.SemiBold });
        heading.Children.Add(new TextBlock
        {
            Text = "The rates the Outside Air Check uses. Enter them from your copy of ASHRAE 62.1 Table 6-1. They are saved on this computer. Setwise includes no values of its own.",
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap,
        });
        DockPanel.SetDock(heading, Dock.Top);
        layout.Children.Add(heading);

        _bannerBox.Child = _banner;
        DockPanel.SetDock(_bannerBox, Dock.Top);
        layout.Children.Add(_bannerBox);

        WrapPanel tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        AddTool(tools, "Add a row", "Add an empty row and type the values.", (_, _) => AddRow());
        AddTool(tools, "Paste from Excel", "Copy rows in Excel (space type, Rp, Ra, people per 1,000 sq ft, match words) and paste them here.", (_, _) => PasteRows());
        AddTool(tools, "Import a file...", "Read an Excel (.xlsx) or CSV file laid out as the form.", (_, _) => ImportFile());
        AddTool(tools, "Use the Excel form...", "Save a ready-made form with the right columns. Fill it in with Excel, save it, then import it.", (_, _) => SaveForm());
        AddTool(tools, "Remove row", "Remove the picked rows.", (_, _) => RemoveRows());
        AddTool(tools, "Export to a file...", "Save these rates as a CSV file, to keep or to share with the office.", (_, _) => ExportRates());
        DockPanel.SetDock(tools, Dock.Top);
        layout.Children.Add(tools);

        DockPanel foot = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Not the default button, so pressing Enter to commit a grid cell does not trigger
        // Approve.
        _approve.IsDefault = false;
        _approve.Click += (_, _) => Approve();
        Button cancel = Theme.Button("Cancel", false);
        // Escape closes the window with DialogResult false, which the Closing handler lets through
        // without asking.
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += (_, _) => DialogResult = false;
        buttons.Children.Add(cancel);
        buttons.Children.Add(_approve);
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(_count);
        DockPanel.SetDock(foot, Dock.Bottom);
        layout.Children.Add(foot);

        TextBlock hint = new TextBlock
        {
            Text = "Click any value to change it. A red cell says what is wrong. Use a dot for decimals (0.06). \"Match room names with\" are words in a room name that pick the type, separated by commas.",
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        DockPanel.SetDock(hint, Dock.Bottom);
        layout.Children.Add(hint);

        BuildGrid();
        layout.Children.Add(_grid);
        Content = layout;

        Closing += (_, e) =>
        {
            // A null DialogResult means the window was closed some other way, such as the title
            // bar. Approve and Cancel set a result, so they skip this prompt. The prompt appears
            // only when something changed since opening.
            if (DialogResult == null && _changedSinceOpen
                && !MessageWindow.Confirm(this, "Close without approving?", "Your changes to the space types have not been approved, so they will be lost.", "Discard", "Keep editing", true))
            {
                e.Cancel = true;
            }
        };
        Rebuild();
        // Clears the flag so a freshly opened dialog counts as unchanged.
        _changedSinceOpen = false;
    }

    private static void AddTool(Panel panel, string text, string tip, RoutedEventHandler click)
    {
        Button button = Theme.Button(text, false);
        button.Margin = new Thickness(0, 0, 8, 4);
        button.ToolTip = tip;
        button.Click += click;
        panel.Children.Add(button);
    }

    private void BuildGrid()
    {
        _grid.IsReadOnly = false;
        // New rows come only through AddRow, so every row exists in the working table before the
        // grid shows it.
        _grid.CanUserAddRows = false;
        _grid.SelectionMode = DataGridSelectionMode.Extended;
        _grid.ItemsSource = _items;

        _grid.Columns.Add(Column("Space type", nameof(RateRowView.Name), nameof(RateRowView.NameBad), 200));
        _grid.Columns.Add(Column("Rp (cfm per person)", nameof(RateRowView.RpText), nameof(RateRowView.RpBad), 130));
        _grid.Columns.Add(Column("Ra (cfm per sq ft)", nameof(RateRowView.RaText), nameof(RateRowView.RaBad), 130));
        _grid.Columns.Add(Column("People per 1,000 sq ft", nameof(RateRowView.PeopleText), nameof(RateRowView.PeopleBad), 150));
        _grid.Columns.Add(Column("Match room names with", nameof(RateRowView.Match), null, 220));
        DataGridTextColumn check = new DataGridTextColumn
        {
            Header = "Check",
            Binding = new Binding(nameof(RateRowView.Check)) { Mode = BindingMode.OneWay },
            IsReadOnly = true,
        };
        ReportChrome.Size(check, "Check", 160);
        _grid.Columns.Add(check);
    }

    private DataGridTextColumn Column(string header, string path, string? badPath, double width)
    {
        DataGridTextColumn column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
        };
        ReportChrome.Size(column, header, width);
        if (badPath != null)
        {
            // Based on the theme's cell style, so the red trigger is added on top of it rather
            // than replacing the theme's look.
            Style cell = new Style(typeof(DataGridCell), Theme.StyleFor(typeof(DataGridCell)));
            DataTrigger bad = new DataTrigger { Binding = new Binding(badPath), Value = true };
            bad.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.Bad));
            bad.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
            bad.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Bad));
            cell.Triggers.Add(bad);
            column.CellStyle = cell;
        }
        return column;
    }

    private void Rebuild()
    {
        // Throws away every view and builds new ones from the working rows, which drops the
        // selection. It is called after any change to which rows exist.
        _items.Clear();
        _views.Clear();
        foreach (RateRow row in _work.Rows)
        {
            RateRowView view = new RateRowView(row, OnEdited);
            _views.Add(view);
            _items.Add(view);
        }
        Revalidate();
    }

    private void OnEdited()
    {
        _changedSinceOpen = true;
        Revalidate();
    }

    private void Revalidate()
    {
        // Validate refills each row's problems and warnings before the views and counts read them.
        _work.Validate();
        foreach (RateRowView view in _views) { view.Refresh(); }
        int wrong = _work.Rows.Count(r => !r.IsOk);
        int right = _work.Rows.Count - wrong;
        // For example, 5 rows with 2 wrong give "5 rows: 3 OK, 2 to fix." and a single good row
        // gives "1 row: 1 OK."
        _count.Text = _work.Rows.Count + (_work.Rows.Count == 1 ? " row: " : " rows: ") + right + " OK" + (wrong > 0 ? ", " + wrong + " to fix." : ".");
        _approve.IsEnabled = _work.AllOk;

        if (_work.Rows.Count == 0)
        {
            _banner.Text = "No rates yet. Add a row, paste from Excel, import a file, or use the Excel form. Nothing is used until you approve it.";
            _banner.Foreground = Theme.Warning;
            _bannerBox.Background = Theme.Surface;
        }
        else if (!_work.AllOk)
        {
            _banner.Text = "Not approved yet. Fix the red cells, then click Approve.";
            _banner.Foreground = Theme.Warning;
            _bannerBox.Background = Theme.Surface;
        }
        else
        {
            // The banner turns green only when the working rows' fingerprint equals the approved
            // one, compared ordinally. If edits are typed back to the approved values, the banner
            // shows them as approved again.
            bool same = string.Equals(_work.Fingerprint(), _rates.ApprovedFingerprint, StringComparison.Ordinal);
            _banner.Text = same
                ? "These values are approved (" + _rates.ApprovedBy + ", " + _rates.ApprovedOnText + "). Change one and it needs approving again."
                : "Not approved yet. Check each value against your copy of ASHRAE 62.1, then click Approve.";
            _banner.Foreground = same ? Theme.Good : Theme.Warning;
            _bannerBox.Background = Theme.Surface;
        }
    }

    private void AddRow()
    {
        // Commits any open cell first so its text reaches the row before Rebuild replaces the
        // views.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        _work.Rows.Add(new RateRow());
        _changedSinceOpen = true;
        Rebuild();
        // Selects the new last row, scrolls to it and opens its first column for typing.
        _grid.SelectedIndex = _items.Count - 1;
        _grid.ScrollIntoView(_items[_items.Count - 1]);
        _grid.CurrentCell = new DataGridCellInfo(_items[_items.Count - 1], _grid.Columns[0]);
        _grid.BeginEdit();
    }

    private void RemoveRows()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Maps the selected views back to their RateRows so they can be removed from the working
        // table by reference before Rebuild.
        List<RateRow> picked = _grid.SelectedItems.OfType<RateRowView>().Select(v => v.Row).ToList();
        if (picked.Count == 0)
        {
            MessageWindow.Tell(this, "Pick a row first", "Click a row (or several, with Ctrl or Shift) and then click Remove row.");
            return;
        }
        foreach (RateRow row in picked) { _work.Rows.Remove(row); }
        _changedSinceOpen = true;
        Rebuild();
    }

    private void PasteRows()
    {
        string text;
        // The clipboard can throw ExternalException when another program holds it. Empty text is
        // passed on, so ReadText's own problem message reaches the user through Take.
        try { text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty; }
        catch (System.Runtime.InteropServices.ExternalException) { text = string.Empty; }
        Take(RateTable.ReadText(text), "pasted");
    }

    private void ImportFile()
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Title = "Import space types and rates",
            Filter = "Excel or CSV (*.xlsx;*.csv)|*.xlsx;*.csv|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) { return; }

        RateTable.ReadResult read;
        try
        {
            // The extension picks the parser. An .xlsx file is read as a workbook and any other
            // file is read as text.
            if (string.Equals(Path.GetExtension(dialog.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                XlsxWorkbook workbook = XlsxWorkbook.Open(dialog.FileName);
                // Only the first sheet that is not hidden is read.
                XlsxSheetInfo? sheet = workbook.Sheets.FirstOrDefault(s => !s.Hidden);
                if (sheet == null)
                {
                    MessageWindow.Tell(this, "Nothing to import", "The workbook has no visible sheet.");
                    return;
                }
                read = RateTable.ReadSheet(workbook.ReadSheet(sheet.Name));
            }
            else
            {
                read = RateTable.ReadText(File.ReadAllText(dialog.FileName));
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is NotSupportedException || ex is InvalidOperationException || ex is System.Xml.XmlException)
        {
            Log.Warn("Space types import failed: " + ex.Message);
            MessageWindow.Tell(this, "That file could not be read", "Close it in Excel if it is open, or save it as .xlsx or .csv and try again. (" + ex.Message + ")", PopupKind.Error);
            return;
        }
        Take(read, "imported");
    }

    private void Take(RateTable.ReadResult read, string how)
    {
        // Any problem in the read result means no rows are added at all.
        if (read.Problem != null)
        {
            MessageWindow.Tell(this, "Nothing was " + how, read.Problem, PopupKind.Error);
            return;
        }
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Asks only when the list already has rows. For example, taking 4 rows into a list of 10
        // appends them as rows 11 to 14. Nothing is merged or checked for duplicates here.
        if (_work.Rows.Count > 0
            && !MessageWindow.Confirm(this, "Add " + read.Rows.Count + " rows to the list?", "The list already has " + _work.Rows.Count + (_work.Rows.Count == 1 ? " row" : " rows") + ". The " + how + " rows are added below them. Check the list for duplicates afterwards.", "Add them", "Cancel", false))
        {
            return;
        }
        _work.Rows.AddRange(read.Rows);
        _changedSinceOpen = true;
        Rebuild();
        // Notes from the reader are shown after the rows are added, so the user can check them
        // against the grid.
        if (read.Notes.Count > 0)
        {
            MessageWindow.Tell(this, "Read " + read.Rows.Count + " rows", string.Join("\n", read.Notes));
        }
    }

    private void SaveForm()
    {
        SaveFileDialog dialog = new SaveFileDialog
        {
            Title = "Save the form",
            Filter = "CSV file, opens in Excel (*.csv)|*.csv",
            FileName = "Space types form.csv",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true) { return; }
        Write(dialog.FileName, RateTable.FormCsv(), "Saved the form. Open it in Excel, type one space type per row, save it, then click Import a file.");
    }

    private void ExportRates()
    {
        // Commits an open cell so the export includes what was just typed.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        SaveFileDialog dialog = new SaveFileDialog
        {
            Title = "Export space types and rates",
            Filter = "CSV file, opens in Excel (*.csv)|*.csv",
            FileName = "Space types and rates.csv",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true) { return; }
        Write(dialog.FileName, _work.ToCsv(), "Saved " + _work.Rows.Count + " rows. Share the file; others import it with Import a file...");
    }

    private void Write(string path, string text, string done)
    {
        try
        {
            // UTF8Encoding(true) writes a byte order mark, which lets Excel recognise the CSV as
            // UTF-8.
            File.WriteAllText(path, text, new UTF8Encoding(true));
            MessageWindow.Tell(this, "Saved", done + "\n\n" + path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            MessageWindow.Tell(this, "The file was not saved", "If it is open in Excel, close it there or pick another name. (" + ex.Message + ")", PopupKind.Error);
        }
    }

    private void Approve()
    {
        // Commits and revalidates again, because a committed edit may have changed what is valid
        // since the last check.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        _work.Validate();
        if (!_work.AllOk) { return; }

        // Trim and keep the approved values
        _rates.Table.Rows.Clear();
        // Trimmed copies go into the shared table, while the working rows keep the text as typed.
        _rates.Table.Rows.AddRange(_work.Rows.Select(r => new RateRow { Name = r.Name.Trim(), RpText = r.RpText.Trim(), RaText = r.RaText.Trim(), PeopleText = r.PeopleText.Trim(), Match = r.Match.Trim() }));
        // Stamps the approval with the Windows user name and local time. If that fails the dialog
        // stays open, and otherwise a true result closes it without the discard prompt.
        if (!_rates.Approve(Environment.UserName, DateTime.Now)) { return; }
        DialogResult = true;
    }
}
