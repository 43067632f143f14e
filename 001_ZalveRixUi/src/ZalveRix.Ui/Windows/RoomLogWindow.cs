/*
 * Shows the entries of a RoomLog as a table whose columns and rows are rebuilt by Fill whenever
 * the unit choice or the log itself changes. Selecting a room row enables Rename and Take out and
 * asks the optional highlighter to mark that room; selecting nothing or the total row clears the
 * mark, and so does closing the window. Rename, Take out and Clear edit the shared RoomLog in
 * place and set Changed for the caller to read afterwards. Copy puts a caveat line plus
 * ExposureText.CopyTable text on the clipboard, and Save writes the same cells, a total row and
 * the caveat through SimpleXlsx.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ZalveRix.Core.RoomExposure;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// The room log on a table, with the two ways of turning it into something you can use: copy it to
/// the clipboard, or save it to a workbook file (without needing Excel installed).
/// </summary>
public sealed class RoomLogWindow : SetwiseWindow
{
    private readonly RoomLog _log;
    private readonly IRoomHighlighter? _highlighter;
    private readonly string _drawingName;
    private readonly ListView _list;
    private readonly RadioButton _lf, _sf, _both;
    private readonly Button _rename, _delete;

    /// <summary>Whether a room was renamed or taken out, so the drawing can be saved again.</summary>
    public bool Changed { get; private set; }

    public RoomLogWindow(nint owner, RoomLog log, IRoomHighlighter? highlighter, string drawingName)
        : base(owner, "Room log", "The rooms you clicked, with their areas and exterior exposure.", IconKind.AreaExposure)
    {
        _log = log;
        _highlighter = highlighter;
        // A blank or whitespace name becomes "untitled", which feeds both the title and the
        // suggested export file name.
        _drawingName = string.IsNullOrWhiteSpace(drawingName) ? "untitled" : drawingName;

        Title = $"Setwise: Room log, {_drawingName}";
        Width = 920;
        Height = 700;
        MinWidth = 820;
        MinHeight = 560;

        var root = new DockPanel { Margin = new Thickness(20, 16, 20, 16) };
        root.Children.Add(Theme.Label("The room log"));
        root.Children.Add(Theme.Hint(
            "SF is LF times the wall height on the room tag. When the drawing's units are millimetres, the "
            + "map and the clipboard copy are kept in feet, because a load calculation that works in "
            + "feet stops working if someone changes a unit to millimetres. Pick rooms from "
            + "the map in feet so the pick matches. Rough first pass, not a load calculation."));

        var strip = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 8, 0, 0) };
        // Both buttons dock right in the order they are added, so Rename sits at the far right
        // with Take out to its left, and the unit radios, added last, fill the rest of the strip.
        DockPanel.SetDock(_rename = Theme.Button("Rename"), Dock.Right);
        _rename.Margin = new Thickness(6, 0, 0, 0);
        _rename.Click += OnRenameClick;
        DockPanel.SetDock(_delete = Theme.Button("Take out"), Dock.Right);
        _delete.Margin = new Thickness(6, 0, 0, 0);
        _delete.Click += OnDeleteClick;
        strip.Children.Add(_rename);
        strip.Children.Add(_delete);
        _lf = new RadioButton { Content = "Linear feet", GroupName = "log-units", Margin = new Thickness(0, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true };
        _sf = new RadioButton { Content = "Square feet", GroupName = "log-units", Margin = new Thickness(0, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true };
        _both = new RadioButton { Content = "Both", GroupName = "log-units", VerticalContentAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true };
        // Checked before the handlers are attached, because firing Fill here would touch _list,
        // which is not created until below.
        _lf.IsChecked = true;
        _lf.Checked += OnLinearFeetChecked;
        _sf.Checked += OnSquareFeetChecked;
        _both.Checked += OnBothChecked;
        var units = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        units.Children.Add(_lf);
        units.Children.Add(_sf);
        units.Children.Add(_both);
        strip.Children.Add(units);
        DockPanel.SetDock(strip, Dock.Top);
        root.Children.Add(strip);

        // This container style is replaced on each Fill by one derived from it that adds the
        // total-row trigger.
        _list = new ListView
        {
            Style = Theme.StyleFor(typeof(ListView)),
            Margin = new Thickness(0, 8, 0, 0),
            AlternationCount = 2,
            ItemContainerStyle = Theme.StyleFor(typeof(ListViewItem)),
        };
        _list.SelectionChanged += OnListSelectionChanged;
        DockPanel.SetDock(_list, Dock.Top);
        root.Children.Add(_list);
        // Runs after the buttons exist, because Fill ends in Selected, which enables them and sets
        // their tooltips.
        Fill();

        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(bar, Dock.Bottom);
        var clear = Theme.Button("Clear the log");
        clear.Click += OnClearClick;
        var copy = Theme.Button("Copy to clipboard");
        copy.Click += OnCopyClick;
        var export = Theme.Button("Save as an Excel file");
        export.Click += OnExportClick;
        var close = Theme.Button("Close", primary: true);
        close.Click += OnCloseClick;
        bar.Children.Add(clear);
        bar.Children.Add(copy);
        bar.Children.Add(export);
        bar.Children.Add(close);
        root.Children.Add(bar);

        var body = new System.Windows.Controls.Border { Child = root };
        DockPanel.SetDock(body, Dock.Top);
        UseOnePane();
        SetMain(body);
        // Closing the window removes any highlight it put on the drawing.
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// Lf is the fallback, so it applies whenever neither Sf nor Both is checked.
    /// </summary>
    private ExposureUnits Units => _sf.IsChecked == true ? ExposureUnits.Sf
        : _both.IsChecked == true ? ExposureUnits.Both : ExposureUnits.Lf;

    private void Fill()
    {
        var units = Units;
        var headers = ExposureText.Headers(units);

        var view = new GridView();
        for (var i = 0; i < headers.Count; i++)
        {
            // Widths go by header text, first match winning: column 0 is always 220 whatever its
            // text, then Checked 150, Source 180, any Wall ht header 80, Area SF 64, and every
            // other column 58 under Both or 60 otherwise.
            var width = i == 0 ? 220 : headers[i] == "Checked" ? 150 : headers[i] == "Source" ? 180
                : headers[i].StartsWith("Wall ht", System.StringComparison.Ordinal) ? 80
                : headers[i] == "Area SF" ? 64 : units == ExposureUnits.Both ? 58 : 60;
            // Each column binds to Cells[i] of its LogRow, so header i and cell i must describe
            // the same value.
            view.Columns.Add(new GridViewColumn
            {
                Header = headers[i],
                Width = width,
                DisplayMemberBinding = new Binding($"Cells[{i}]"),
            });
        }
        _list.View = view;

        var rows = _log.Entries.Select(e => new LogRow(e, ExposureText.Cells(e, units), false)).ToList();
        // The total row is added only when there is at least one entry, so an empty log shows no
        // rows at all.
        if (_log.Entries.Count > 0)
        {
            rows.Add(new LogRow(entry: null, ExposureText.TotalCells(_log, units), total: true));
        }
        _list.ItemsSource = rows;

        // The total row reads as a footer, not a room, so it is set apart in a heavier face.
        var style = new Style(typeof(ListViewItem), Theme.StyleFor(typeof(ListViewItem)));
        // The trigger reads LogRow.Total, which is true only for the appended total row.
        var trigger = new DataTrigger { Binding = new Binding("Total"), Value = true };
        trigger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(trigger);
        _list.ItemContainerStyle = style;

        // Called here because the new ItemsSource holds new row objects and leaves no row
        // selected, so the buttons and the highlight must be brought in line.
        Selected();
        SetStatus(
            $"Exposure in {(units == ExposureUnits.Lf ? "linear feet" : units == ExposureUnits.Sf ? "square feet" : "linear and square feet")}. SF = LF x wall height.",
            null);
    }

    /// <summary>
    /// The total row carries a null Entry, so selecting it counts as no room selected.
    /// </summary>
    private RoomLogEntry? Current => (_list.SelectedItem as LogRow)?.Entry;

    private void Selected()
    {
        var selected = Current;
        _rename.IsEnabled = selected is not null;
        _delete.IsEnabled = selected is not null;
        // Say why a button is greyed instead of leaving it to look broken.
        var why = selected is null ? ExposureText.RoomLogPickFirst(_log.Entries.Count) : null;
        // Setting the tooltip to null once a room is picked removes the explanation.
        _rename.ToolTip = why;
        _delete.ToolTip = why;

        if (selected is not null)
        {
            _highlighter?.Highlight(selected);
        }
        else
        {
            _highlighter?.Clear();
        }
    }

    /// <summary>
    /// One table row: the cells shown as strings through ExposureText.Show, the entry it came from
    /// (null for the total row), and the Total flag the bold trigger reads.
    /// </summary>
    private sealed class LogRow
    {
        public LogRow(RoomLogEntry? entry, IReadOnlyList<object> cells, bool total)
        {
            Entry = entry;
            Cells = cells.Select(ExposureText.Show).ToArray();
            // The note about the room's name source goes on the first cell only; the total row has
            // no entry, so it never gets one.
            if (entry?.NameSource == RoomNameSource.Numbered)
            {
                Cells[0] += "  (no tag found)";
            }
            else if (entry?.NameSource == RoomNameSource.Suggested)
            {
                Cells[0] += $"  (tag outside: {entry.Suggestion})";
            }
            Total = total;
        }

        public RoomLogEntry? Entry { get; }

        public string[] Cells { get; }

        public bool Total { get; }
    }

    private void Rename()
    {
        var selected = Current;
        if (selected is null)
        {
            return;
        }

        var name = NameWindow.Ask(this, selected.Name);
        // Nothing changes when the dialog is cancelled or RoomLog.Rename reports false.
        if (name is null || !RoomLog.Rename(selected, name))
        {
            return;
        }

        Changed = true;
        Fill();
    }

    private void Delete()
    {
        var selected = Current;
        if (selected is null)
        {
            return;
        }

        // Takes the entry out at once with no confirmation; only clearing the whole log asks
        // first.
        _log.Entries.Remove(selected);
        Changed = true;
        Fill();
    }

    private void ClearLog()
    {
        // An empty log returns before the question, so the prompt never offers to clear nothing.
        if (_log.Entries.Count == 0)
        {
            return;
        }

        var ask = new PopupMessage(
                PopupKind.Question,
                "Clear the room log of this drawing?",
                $"All {_log.Entries.Count} rooms are taken out of the log. The drawing itself is not changed.")
            .Button("Clear", "Clear log", PopupRole.Recommended)
            .Button("Keep", "Keep the log", PopupRole.Normal)
            .Cancel("Keep");
        // Closing the prompt counts as Keep through Cancel, so only an explicit Clear empties the
        // log.
        if (Ask(ask) is not "Clear")
        {
            return;
        }

        _log.Entries.Clear();
        Changed = true;
        Fill();
    }

    private void CopyTable()
    {
        try
        {
            // The caveat goes on its own first line ahead of the table so it travels with any
            // paste.
            System.Windows.Clipboard.SetText(
                "Quick check only. Not a load calculation. Check every area and length before you rely on it."
                + System.Environment.NewLine + ExposureText.CopyTable(_log, Units));
            SetStatus("Copied. Paste into Excel or your load program.", Theme.Good);
        }
        catch (ExternalException ex)
        {
            // Clipboard.SetText throws an ExternalException subtype when the clipboard cannot be
            // opened, for example while another program holds it, and the window reports it in the
            // status line.
            SetStatus($"Could not copy: {ex.Message}", Theme.Warning);
        }
    }

    private void Export()
    {
        // The suggested name drops the drawing's extension, so a drawing named Plan.dwg offers
        // Plan room log.xlsx.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export the room log to Excel",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = Path.GetFileNameWithoutExtension(_drawingName) + " room log.xlsx",
            OverwritePrompt = true,
            AddExtension = true,
        };
        // Cancelling the save dialog leaves everything untouched.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var units = Units;
            // The cells come straight from ExposureText.Cells, not through ExposureText.Show, so
            // the workbook gets the raw values.
            var rows = _log.Entries.Select(e => (IReadOnlyList<object>)ExposureText.Cells(e, units)).ToList();
            // The total goes in as one more sheet row, so the workbook totals on its own.
            if (_log.Entries.Count > 0)
            {
                rows.Add(ExposureText.TotalCells(_log, units));
            }
            // The caveat lives in the same sheet, so it cannot be separated from the numbers it covers.
            rows.Add(new object[] { string.Empty });
            // The row before this one is left blank to separate the caveat from the table and its
            // total.
            rows.Add(new object[] { "Quick check only. Not a load calculation. Check every area and length before you rely on it." });
            // Headers are passed separately from rows, and both come from the same Units value.
            SimpleXlsx.Write(dialog.FileName, "Room log", ExposureText.Headers(units), rows);
            SetStatus($"Exported to {dialog.FileName}", Theme.Good);
            Log.Info($"Room log exported: {dialog.FileName}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught and shown in the status line.
            SetStatus($"Could not save the file: {ex.Message}", Theme.Warning);
        }
    }

    /// <summary>
    /// Each radio button refills the table; only checking fires, not unchecking, so each switch
    /// runs Fill once.
    /// </summary>
    private void OnLinearFeetChecked(object s, RoutedEventArgs e) => Fill();

    private void OnSquareFeetChecked(object s, RoutedEventArgs e) => Fill();

    private void OnBothChecked(object s, RoutedEventArgs e) => Fill();

    private void OnListSelectionChanged(object s, SelectionChangedEventArgs e) => Selected();

    private void OnRenameClick(object s, RoutedEventArgs e) => Rename();

    private void OnDeleteClick(object s, RoutedEventArgs e) => Delete();

    private void OnClearClick(object s, RoutedEventArgs e) => ClearLog();

    private void OnCopyClick(object s, RoutedEventArgs e) => CopyTable();

    private void OnExportClick(object s, RoutedEventArgs e) => Export();

    private void OnCloseClick(object s, RoutedEventArgs e) => Close();

    private void OnWindowClosed(object? s, System.EventArgs e) => _highlighter?.Clear();
}
