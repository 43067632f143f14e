/*
 * Runs the room schedule dialog over a ScheduleDraft. Ticks, names, accepted gaps and Join choices
 * are written straight into the draft's rooms and its Decisions. Fill rebuilds every floor, room
 * and untagged row from the draft, while Refresh only updates the two action buttons and the
 * status line. Any step that needs the drawing goes through Close. Close copies the scale and
 * decisions back into the draft, then sets Action and RoomIndex so the caller knows what to run
 * and can reopen the window afterwards. Export is the only output that happens with the window
 * still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core.RoomSchedule;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// Room Schedule: pick a floor in the drawing, tick the rooms you want, and
/// place them as a table or export them. Each choice that needs the drawing
/// closes the window and says which action to run.
/// </summary>
public sealed class RoomScheduleWindow : SetwiseWindow
{
    public ScheduleAction Action { get; private set; }
    /// <summary>
    /// Stays -1 unless the action belongs to one row (zoom, click corners, split line). Decide
    /// reads it back as a position in _draft.Rooms.
    /// </summary>
    public int RoomIndex { get; private set; }

    private readonly ScheduleDraft _draft;
    private readonly bool _wallLayers;
    private readonly string _drawingName;
    private readonly StackPanel _floorRows;
    private readonly StackPanel _roomRows;
    private readonly StackPanel _untaggedRows;
    private readonly TextBlock _untaggedHead;
    private readonly TextBlock _untaggedHint;
    private readonly Border _untaggedBox;
    private readonly ComboBox _scale;
    private readonly Button _select;
    private readonly Button _place;
    private readonly Button _excel;

    private const string NoRoomTicked =
        "Tick at least one room in step 2 first. If the list is empty, select a floor in step 1.";

    /// <summary>
    /// The first step heading has no top margin, and each later one gets 16, so step 1 sits flush
    /// under the header.
    /// </summary>
    private static TextBlock Step(string text, bool first = false)
    {
        var step = Theme.Section(text);
        step.Margin = new Thickness(0, first ? 0 : 16, 0, 8);
        return step;
    }

    /// <summary>
    /// A filled field, height-bounded so a long building scrolls rather than
    /// growing the window past the screen.
    /// </summary>
    private static Border Box(UIElement content, double maxHeight)
    {
        var box = new Border
        {
            BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Background = Theme.Field, Padding = new Thickness(8, 4, 8, 4)
        };
        box.Child = new ScrollViewer { Content = content, MaxHeight = maxHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return box;
    }

    /// <summary>
    /// The draft is held by reference and never copied. Every edit made in the window lands on the
    /// caller's object, whichever way the window closes.
    /// </summary>
    public RoomScheduleWindow(nint owner, ScheduleDraft draft, bool wallLayers, string drawingName)
        : base(owner, ScheduleText.Title, ScheduleText.Subtitle, IconKind.RoomSchedule)
    {
        _draft = draft;
        _wallLayers = wallLayers;
        _drawingName = drawingName;
        Title = "ZalveRix - Room Schedule";
        Width = 780;
        Height = 700;
        MinWidth = 480;
        MinHeight = 280;
        MaxWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
        MaxHeight = System.Windows.SystemParameters.PrimaryScreenHeight - 60;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        AutomationProperties.SetName(this, Title);
        Background = Theme.Background;

        // ----- Step 1: the floor ---------------------------------------------

        _floorRows = new StackPanel();
        _select = Theme.Button("Select the floor...", primary: true);
        // Picking happens in the drawing, not in this window, so the button closes the window and
        // reports SelectFloor for the caller to run.
        _select.Click += (s, e) => Close(ScheduleAction.SelectFloor);
        AutomationProperties.SetName(_select, "In step 1, Select the floor, starts picking in the drawing");
        FrameworkElement floorBody = new StackPanel { Children =
        {
            new TextBlock { Text = "Select the rooms' tags, not their outlines.", Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) },
            Box(_floorRows, 130),
            new WrapPanel { Children = { _select, new TextBlock { Text = "Optional", Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center } } }
        } };
        // In setup mode the floor step is wrapped in the first-run cue, and step 2 gets its own
        // cue further down.
        if (_draft.Setup) floorBody = SetupCue.AtFirstRun(floorBody);

        // ----- Step 2: the rooms ---------------------------------------------

        _roomRows = new StackPanel();

        _untaggedHead = Theme.Section("Other spaces in these levels");
        _untaggedRows = new StackPanel();
        _untaggedHint = new TextBlock
        {
            Text = "Walls like an elevator shaft have no room tag, but each encloses a real space you can " +
                   "include. Name it, it goes on the schedule as the \"Other level spaces\" category under " +
                   "its own level, and sits apart from the tenant spaces.",
            Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        };
        // The untagged list may be the longest one, so its cap is 42% of the screen height,
        // compared with 130 for floors and 220 for rooms.
        _untaggedBox = Box(new StackPanel { Children = { _untaggedHint, _untaggedRows } },
            System.Windows.SystemParameters.PrimaryScreenHeight * 0.42);

        _place = Theme.Button("Create schedule", primary: true);
        _place.Click += (s, e) => Place();
        AutomationProperties.SetName(_place, "Place the ticked rooms as a table in the drawing");

        _excel = Theme.SmallButton("Export to Excel...");
        _excel.Click += (s, e) => Export();
        AutomationProperties.SetName(_excel, "Save the ticked rooms as an Excel workbook");

        var settings = Theme.SmallButton("Settings...");
        settings.Click += (s, e) => Close(ScheduleAction.OpenSetup);
        var update = Theme.SmallButton("Update schedule");
        // Settings and Update both need work outside this window, so each one closes with its own
        // action.
        update.Click += (s, e) => Close(ScheduleAction.UpdateSchedule);
        var quick = new WrapPanel { Children = { settings, update, _excel } };
        quick.Margin = new Thickness(0, 12, 0, 0);

        var content = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
        content.Children.Add(Step("Which levels do you want to add?", first: true));
        content.Children.Add(floorBody);
        content.Children.Add(Step("Select the rooms you want to add"));
        if (_draft.Setup) content.Children.Add(SetupCue.First("Tick at least one room in this list."));
        content.Children.Add(Box(_roomRows, 220));
        content.Children.Add(_untaggedHead);
        content.Children.Add(_untaggedBox);
        content.Children.Add(quick);

        // ----- Footer: where it goes, and the only two buttons that leave ----

        var scales = new List<string>();
        foreach (var named in IsoLabels.Scales)
        {
            scales.Add(named.Name);
        }
        // Found, never forced onto a list that may not hold it.
        int chosen = scales.IndexOf(draft.PlotScale);
        // If the draft's scale is not in the list, IndexOf returns -1 and the first entry is
        // shown. The draft keeps its own value until the selection changes or Close writes the
        // shown name back.
        _scale = new ComboBox { ItemsSource = scales, SelectedIndex = chosen < 0 ? 0 : chosen, Width = 150,
            Margin = new Thickness(8, 0, 0, 0) };
        // The handler is attached after SelectedIndex is set, so the initial selection does not
        // write to the draft.
        _scale.SelectionChanged += (s, e) =>
        {
            if (_scale.SelectedItem is string name)
            {
                // The draft stores the Name of the entry that IsoLabels.Scale returns, not the raw
                // list string.
                _draft.PlotScale = IsoLabels.Scale(name).Name;
            }
        };
        AutomationProperties.SetName(_scale, "Plot scale for the placed table, changes whether it fits");

        var scaleRow = new WrapPanel { Children = { new TextBlock
        {
            Text = "The table's grid is 5/32\" on the plotted sheet. Scale for which space fits where you " +
                   "said: Automatic fills what you selected as true size, any other scale shrinks it to that.",
            Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap
        }, _scale } };

        var cancel = Theme.Button("Cancel");
        cancel.Click += (s, e) => Close(ScheduleAction.Cancel);

        var buttons = new StackPanel
        {
            Children =
            {
                scaleRow,
                new WrapPanel { Children = {
                    cancel,
                    _place } }
            }
        };

        UseOnePane();
        // The footer is docked at the bottom before being added, so the scrolled content, as the
        // DockPanel's last child, takes the remaining height and the buttons stay visible.
        DockPanel.SetDock(buttons, Dock.Bottom);
        SetMain(new DockPanel { Children = { buttons, new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } } });
        // Fill runs last because it touches _select, _floorRows, _roomRows, the untagged controls
        // and the buttons that Refresh enables, all of which must exist first.
        Fill();
    }

    /// <summary>
    /// Everything is rebuilt from the draft on each call. Row handlers capture their index, and
    /// only a fresh build keeps those indexes matching the draft after a floor is removed or a
    /// status changes.
    /// </summary>
    private void Fill()
    {
        // The label changes once at least one floor is listed, because selecting again adds a
        // floor rather than replacing one.
        _select.Content = _draft.Floors.Count == 0 ? "Select the floor..." : "Select another floor...";

        _floorRows.Children.Clear();
        for (int i = 0; i < _draft.Floors.Count; i++)
        {
            _floorRows.Children.Add(FloorRow(i));
        }

        // A header row, then one row per listed room.
        _roomRows.Children.Clear();
        // The header row is built first with a null room and is always shown, even when no rooms
        // are listed.
        _roomRows.Children.Add(RoomGrid(null, -1));
        var listed = _draft.ListedRooms();
        foreach (var (r, index) in listed)
        {
            _roomRows.Children.Add(RoomGrid(r, index));
        }
        // The hint depends on the cause: no floor selected yet, or floors selected but no room
        // tags found in them.
        if (listed.Count == 0)
        {
            _roomRows.Children.Add(new TextBlock
            {
                Text = _draft.Floors.Count == 0
                    ? "Select a floor to list its rooms."
                    : "No room tags found in the area you selected. A room tag is the text in a room with its " +
                      "name and number, such as OFFICE 101.",
                Foreground = Theme.Muted, Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap
            });
        }

        // Walls that enclose a space but carry no room tag, each with a name box.
        _untaggedRows.Children.Clear();
        // The index kept here is the room's position in _draft.Rooms, which Zoom to reports back
        // through RoomIndex.
        var untagged = _draft.Rooms
            .Select((r, i) => (r, i))
            .Where(x => x.r.Status == RoomStatus.Untagged)
            .ToList();
        foreach (var (r, i) in untagged)
        {
            _untaggedRows.Children.Add(UntaggedRow(r, i));
        }

        // The label whole and the box with it: a half-shown empty box reads as
        // a broken control, a visible question as what it is.
        _untaggedBox.Visibility = _untaggedHint.Visibility = _untaggedHead.Visibility =
            untagged.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        Refresh();
    }

    /// <summary>
    /// Refresh only recomputes counts and status and builds no rows, so it suits tick changes that
    /// leave the layout unchanged.
    /// </summary>
    private void Refresh()
    {
        int ticked = _draft.Ticked;
        int undecided = _draft.NeedDecision;

        // Place and Export share one rule: both are off until at least one room is ticked. Place
        // still checks this itself before closing.
        _place.IsEnabled = ticked > 0;
        _excel.IsEnabled = ticked > 0;

        // With no floors, a plain prompt replaces the count status and the warning colour is never
        // used.
        if (_draft.Floors.Count == 0)
        {
            SetStatus("Select a floor to start.");
            return;
        }

        // The status turns the warning colour only when NeedDecision is above zero.
        SetStatus(ScheduleText.Status(ticked, undecided), undecided > 0 ? Theme.Warning : null);
    }

    private UIElement FloorRow(int index)
    {
        var floor = _draft.Floors[index];
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };

        var name = new TextBox { Text = floor.Name, Width = 180, MinHeight = 26,
            VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(name, "Level name");
        // The rename is committed when the box loses focus, not on every keystroke.
        name.LostFocus += (s, e) =>
        {
            // Two levels on the schedule are one level, so a repeat is put
            // back and not committed.
            if (!_draft.Rename(index, name.Text))
            {
                // A rejected name is replaced with the one the draft still holds, so the box never
                // shows a name the draft lacks.
                name.Text = _draft.Floors[index].Name;
                SetStatus("Each level needs its own name.", Theme.Warning);
                return;
            }
            // On success the whole window is rebuilt so every row reads the draft as it is after
            // the rename.
            Fill();
        };

        var remove = Theme.SmallButton("Take out");
        remove.Margin = new Thickness(8, 0, 0, 0);
        remove.Click += (s, e) =>
        {
            // Fill must follow Remove. For example, with floors 0, 1 and 2, removing 1 would leave
            // the old third row still pointing at index 2, which no longer exists.
            _draft.Remove(index);
            Fill();
        };
        // The button is docked right and added first, so the name box and count text fill the row
        // from the left.
        DockPanel.SetDock(remove, Dock.Right);

        row.Children.Add(remove);
        row.Children.Add(name);
        row.Children.Add(new TextBlock
        {
            Text = ScheduleText.Count(_draft.TagCount(index), "room tag") + " found",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
            Foreground = Theme.Muted
        });
        return row;
    }

    /// <summary>
    /// One tick per tagged room. The tick is a choice, so it is editable and
    /// persists; the other cells are readouts of what was found.
    /// </summary>
    private static readonly double[] Widths = { 28, 90, 80, 170, 80, 140 };

    /// <summary>
    /// A null room builds the header row. Any other room builds a data row whose actions report
    /// index through Close or Decide.
    /// </summary>
    private UIElement RoomGrid(ScheduleRoom? r, int index)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        // Columns 0 to 5 hold the tick, level, number, name, area and status at fixed widths, so
        // the header and data rows line up. The star column 6 holds the actions.
        foreach (double w in Widths)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        }
        // The actions take the rest of the row.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        void Place(UIElement e, int col)
        {
            Grid.SetColumn(e, col);
            g.Children.Add(e);
        }

        if (r == null)
        {
            // The header leaves column 0 empty above the ticks and has no actions column.
            Place(Cell("Level", true), 1);
            Place(Cell("Number", true), 2);
            Place(Cell("Name", true), 3);
            Place(Cell("Area", true), 4);
            Place(Cell("Status", true), 5);
            return g;
        }

        CheckBox tick = new() { IsChecked = r.Ticked, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(tick, $"In the schedule: {$"{r.Name} {r.Number}".Trim()}");
        // A tick changes only counts, so Refresh is enough and the row is not rebuilt.
        tick.Click += (s, e) =>
        {
            r.Ticked = tick.IsChecked == true;
            Refresh();
        };
        Place(tick, 0);
        Place(Cell(r.Level), 1);
        Place(Cell(r.Number), 2);
        Place(Cell(r.Name), 3);
        // Rooms without an area show an empty cell instead of a zero.
        Place(Cell(r.HasArea ? AreaText(r) : string.Empty), 4);

        // Resolved statuses are shown as good. A door gap is good only once accepted, NotClosed is
        // bad, and anything else, Shared included, falls back to the warning colour.
        var status = (r.Status) switch
        {
            RoomStatus.FromSpace => Theme.Good,
            RoomStatus.FromWalls => Theme.Good,
            RoomStatus.Joined => Theme.Good,
            RoomStatus.Split => Theme.Good,
            RoomStatus.Clicked => Theme.Good,
            RoomStatus.GapToAccept => r.Accepted ? Theme.Good : Theme.Warning,
            RoomStatus.NotClosed => Theme.Bad,
            _ => Theme.Warning
        };
        // An accepted gap shows its own chip text, because its status stays GapToAccept after
        // acceptance.
        Place(Theme.Chip(r.Status == RoomStatus.GapToAccept && r.Accepted ? "Door gap accepted" : ScheduleText.StatusWords(r.Status), status), 5);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        void Action(string text, RoutedEventHandler click)
        {
            var button = Theme.SmallButton(text);
            button.Margin = new Thickness(0, 0, 8, 0);
            button.Click += click;
            actions.Children.Add(button);
        }
        // Every data row offers Zoom to, whatever its status.
        Action("Zoom to", (s, e) => Close(ScheduleAction.ZoomTo, index));
        if (r.Status == RoomStatus.Shared)
        {
            Action("Decide", (s, e) => Decide(index));
        }
        if (r.Status == RoomStatus.Joined || r.Status == RoomStatus.Split)
        {
            // Undo is never a third dialog: one match, one decision, back.
            Action("Change", (s, e) => Undecide(r));
        }
        if (r.Status == RoomStatus.GapToAccept && !r.Accepted)
        {
            // Accepting sets the room's flag and records its key in the draft's decisions. Fill
            // then rebuilds the row so the chip turns good and this button disappears.
            Action("Accept", (s, e) =>
            {
                r.Accepted = true;
                _draft.Decisions.AcceptedGaps.Add(r.Key);
                Fill();
            });
        }
        if (r.Status == RoomStatus.NotClosed)
        {
            // Corners are clicked in the drawing, so this closes with the row's index.
            Action("Click corners...", (s, e) => Close(ScheduleAction.ClickCorners, index));
        }
        Place(actions, 6);
        return g;
    }

    /// <summary>
    /// A space found with no room tag: a tick, the level, the area, and a box
    /// for its name. Typing a name ticks the row, since a name typed into an
    /// unticked row would quietly do nothing.
    /// </summary>
    private UIElement UntaggedRow(ScheduleRoom r, int index)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        CheckBox tick = new() { IsChecked = r.Ticked, VerticalAlignment = VerticalAlignment.Center, Width = 28 };
        var name = new TextBox { Text = r.Name, Width = 200, MinHeight = 26,
            VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(tick, $"Add this space, {AreaText(r)}");
        AutomationProperties.SetName(name, "Name of the space");
        tick.Click += (s, e) =>
        {
            r.Ticked = tick.IsChecked == true;
            Refresh();
        };
        // This fires on every keystroke. The first non-blank name ticks the row, but clearing the
        // name later leaves it ticked. For example, typing "Shaft" ticks the row, and deleting it
        // keeps the tick with an empty name.
        name.TextChanged += (s, e) =>
        {
            r.Name = name.Text.Trim();
            if (r.Name.Length > 0 && !r.Ticked)
            {
                r.Ticked = true;
                tick.IsChecked = true;
            }
            Refresh();
        };
        line.Children.Add(tick);
        // The tooltip shows the full level when the text is trimmed to 90, and is left off for an
        // empty level.
        line.Children.Add(new TextBlock { Text = r.Level, Width = 90, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = string.IsNullOrEmpty(r.Level) ? null : r.Level });
        line.Children.Add(new TextBlock { Text = AreaText(r), Width = 90, VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(Placeholder.Wrap(name, "Name it"));

        var zoom = Theme.SmallButton("Zoom to");
        zoom.Margin = new Thickness(8, 0, 0, 0);
        zoom.Click += (s, e) => Close(ScheduleAction.ZoomTo, index);
        line.Children.Add(zoom);
        return line;
    }

    /// <summary>
    /// The stored area is converted with the draft's units per foot and metric flag, formatted by
    /// ScheduleTable, then given an " m2" or " SF" suffix.
    /// </summary>
    private string AreaText(ScheduleRoom r) =>
        ScheduleTable.Text(ScheduleTable.Shown(r.Area, _draft.UnitsPerFoot, _draft.Metric), _draft.Metric) +
        (_draft.Metric ? " m2" : " SF");

    // ----- Decisions, made in place ------------------------------------------

    private void Decide(int index)
    {
        // The index is read as a position in _draft.Rooms, so the caller must pass that and not a
        // position in the listed rows.
        var r = _draft.Rooms[index];
        string names = string.Join(" and ", r.Tags.Select(t => t.Label));
        // Cancel is mapped to Later, so closing the popup changes nothing, exactly like choosing
        // Later.
        var question = new PopupMessage(PopupKind.Question, "Two tags in one outline",
                ScheduleText.SharedQuestion(names, AreaText(r)))
            .Button("Join", $"One row: {string.Join(" / ", r.Tags.Select(t => t.Label))}", PopupRole.Recommended)
            .Button("Split", "Two rows: click the split line...", PopupRole.Normal)
            .Button("Later", "Decide later", PopupRole.Normal)
            .Cancel("Later");
        string? answer = Ask(question);
        if (answer == "Join")
        {
            // The key is added to Joined and removed from SplitLines so one match never carries
            // both decisions. The status is set here so Fill can redraw without a rematch.
            _draft.Decisions.Joined.Add(r.Key);
            _draft.Decisions.SplitLines.Remove(r.Key);
            r.Status = RoomStatus.Joined;
            Fill();
        }
        else if (answer == "Split")
        {
            // A split needs a line drawn in the drawing, so the window closes with this row's
            // index.
            Close(ScheduleAction.SplitLine, index);
        }
    }

    /// <summary>
    /// One match, one decision: this row's own choice is taken back and the
    /// drawing rematched, which also puts the other rooms in it back to
    /// "shared" - the state Decide can then walk them through Join or Split.
    /// </summary>
    private void Undecide(ScheduleRoom r)
    {
        // The shared key is cleared, not the row's own Key, so the choice is taken back for the
        // whole match and Refind rematches it.
        _draft.Decisions.Joined.Remove(r.SharedKey);
        _draft.Decisions.SplitLines.Remove(r.SharedKey);
        Close(ScheduleAction.Refind);
    }

    // ----- The only two things that leave the window ------------------------

    private void Place()
    {
        // The checks run in order: nothing ticked, ticked rooms still shared, then ticked door
        // gaps not yet accepted. Each of the first two stops with a status message.
        if (_draft.Ticked == 0)
        {
            SetStatus("No room is ticked. Select a floor, or tick a room.", Theme.Warning);
            return;
        }

        // Only ticked rooms block placing. A shared room left unticked does not count.
        int undecided = _draft.Rooms.Count(r => r.Ticked && r.Status == RoomStatus.Shared);
        if (undecided > 0)
        {
            SetStatus(ScheduleText.UndecidedShared(undecided), Theme.Warning);
            return;
        }

        // Ticked door gaps nobody has checked yet.
        var unaccepted = _draft.Rooms.Where(r => r.Ticked && r.Status == RoomStatus.GapToAccept && !r.Accepted).ToList();
        if (unaccepted.Count > 0)
        {
            var ask = new PopupMessage(PopupKind.Question, "Door gaps not checked",
                    ScheduleText.UncheckedGaps(unaccepted.Count))
                .Button("Accept", "Accept all and place", PopupRole.Recommended)
                .Button("Back", "Go back and check", PopupRole.Normal)
                .Cancel("Back");
            // Any answer other than Accept, including closing the popup (mapped to Back), returns
            // with nothing accepted.
            if (Ask(ask) != "Accept")
            {
                return;
            }
            // Accepting here records each gap exactly as the row's own Accept button does.
            foreach (var r in unaccepted)
            {
                r.Accepted = true;
                _draft.Decisions.AcceptedGaps.Add(r.Key);
            }
        }

        Close(ScheduleAction.PlaceTable);
    }

    private void Export()
    {
        // Example: a drawing named "Plan.dwg" suggests "Plan room schedule.xlsx", and an empty
        // name suggests "room schedule.xlsx".
        string drawing = Path.GetFileNameWithoutExtension(_drawingName);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export the room schedule to Excel",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = (string.IsNullOrEmpty(drawing) ? string.Empty : drawing + " ") + "room schedule.xlsx",
            OverwritePrompt = true,
            AddExtension = true
        };
        // ShowDialog returns a nullable bool, so only an explicit true goes on to write.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The window stays open either way. Only I/O and access errors are caught and reported in
        // the status line, and other exceptions propagate.
        try
        {
            ScheduleTable.WriteExcel(dialog.FileName, _draft.Rows(), _draft.Metric);
            SetStatus($"Saved {Path.GetFileName(dialog.FileName)}.", Theme.Good);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus($"Could not save: {ex.Message}", Theme.Warning);
        }
    }

    /// <summary>
    /// Every exit passes through here, Cancel included. The selected scale and
    /// Decisions.Take(_draft.Rooms) are written to the draft before the result is set, so the
    /// caller always sees them.
    /// </summary>
    private void Close(ScheduleAction action, int index = -1)
    {
        // The chosen scale and the decisions go back with the draft.
        if (_scale.SelectedItem is string name)
        {
            _draft.PlotScale = IsoLabels.Scale(name).Name;
        }
        _draft.Decisions.Take(_draft.Rooms);
        Action = action;
        RoomIndex = index;
        // Every action except Cancel gives a true result, so the caller must read Action to know
        // what to run.
        DialogResult = action != ScheduleAction.Cancel;
    }

    /// <summary>
    /// Header cells are semibold and muted. Only non-empty data cells get a tooltip, which recovers
    /// text that the ellipsis trims.
    /// </summary>
    internal static TextBlock Cell(string text, bool head = false) => new TextBlock
    {
        Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal, Foreground = head ? Theme.Muted : Theme.Text,
        Margin = new Thickness(0, 0, 8, 0), ToolTip = head || string.IsNullOrEmpty(text) ? null : text
    };
}
