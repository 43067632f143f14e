/*
 * Shows a modal summary of a room schedule draft and reports which follow-up the user picked. It
 * considers only rooms that are ticked and not Shared. It lists a count of rooms with an area, a
 * row with buttons for each room lacking an area, and a row for each room added by clicking. Each
 * button sets Action and RoomIndex before closing the dialog, so the caller reads both properties
 * after it returns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalveRix.Core.RoomSchedule;

namespace ZalveRix.Ui.Windows
{
    public sealed class RoomScheduleReportWindow : SetwiseWindow
    {
        public RoomScheduleReportWindow(IntPtr owner, ScheduleDraft draft, string heading)
            : base(owner, "Room Schedule", heading, IconKind.RoomSchedule, null)
        {
            if (draft == null) throw new ArgumentNullException("draft");

            UseOnePane();
            SizeToContent = SizeToContent.Height;
            // With the height sized to content, the window grows with its rows until it reaches
            // 90% of the work area; past that, the ScrollViewer below scrolls.
            MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.9;
            Width = 600;

            // Shared rooms are dropped here, so none of the rows or counts below include them.
            var ticked = draft.Rooms.Where(r => r.Ticked && r.Status != RoomStatus.Shared).ToList();

            var body = new StackPanel();
            body.Children.Add(PlumbingIsoReportWindow.Row("In the table", Theme.Good,
                ScheduleText.Count(ticked.Count(r => r.HasArea), "room", null) + " with an area"));

            foreach (var r in ticked.Where(r => !r.HasArea).ToList())
            {
                // This is the position in the full draft.Rooms list, not in ticked. Declaring it
                // inside the loop gives each click handler its own value.
                int index = draft.Rooms.IndexOf(r);
                var line = new DockPanel { LastChildFill = true };
                if (r.Status == RoomStatus.NotClosed)
                {
                    var corners = Theme.SmallButton("Click corners...");
                    corners.Margin = new Thickness(8, 0, 0, 0);
                    corners.VerticalAlignment = VerticalAlignment.Center;
                    corners.Click += delegate
                        {
                            Action = ScheduleReportAction.ClickCorners;
                            RoomIndex = index;
                            // Setting DialogResult closes the dialog, so only one action is ever
                            // reported.
                            DialogResult = true;
                        };
                    // Right-docked children stack inward in the order they are added. The corners
                    // button therefore sits at the far right, with Zoom to on its left, and the
                    // last child, the text row, fills the remaining width.
                    DockPanel.SetDock(corners, Dock.Right);
                    line.Children.Add(corners);
                }
                var zoom = Theme.SmallButton("Zoom to");
                zoom.Margin = new Thickness(8, 0, 0, 0);
                zoom.VerticalAlignment = VerticalAlignment.Center;
                zoom.Click += delegate
                    {
                        Action = ScheduleReportAction.ZoomTo;
                        RoomIndex = index;
                        DialogResult = true;
                    };
                DockPanel.SetDock(zoom, Dock.Right);
                line.Children.Add(zoom);
                line.Children.Add(PlumbingIsoReportWindow.Row("Not closed", Theme.Bad,
                    ScheduleText.NotClosedLine(r.Number, r.Name)));
                body.Children.Add(line);
            }

            // A room with an empty name shows as "A space". The unit suffix follows draft.Metric,
            // the same flag that formats the number.
            foreach (var r in ticked.Where(r => r.Status == RoomStatus.Clicked))
                body.Children.Add(PlumbingIsoReportWindow.Row("Added by you", Theme.Good,
                    (r.Name.Length > 0 ? r.Name : "A space") + " (no tag), " +
                        ScheduleTable.Text(ScheduleTable.Shown(r.Area, draft.UnitsPerFoot, draft.Metric),
                                           draft.Metric) + (draft.Metric ? " m2" : " SF")));

            var content = new StackPanel();
            content.Children.Add(Theme.Card(body));
            var note = Theme.Hint("The table is one group: move it as one. Run Update a schedule "
                + "(SWROOMSUPDATE) after the plan changes.");
            note.Margin = new Thickness(0, 12, 0, 0);
            note.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(note);

            var scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            SetMain(scroll);
            // Done leaves RoomIndex at its initial -1.
            AddButton("OK", (s, e) => { Action = ScheduleReportAction.Done; DialogResult = true; }, true, true);
        }

        /// <summary>What the pane asked for when the window closed.</summary>
        public ScheduleReportAction Action { get; private set; }

        /// <summary>The draft room the action is for; -1 for Done.</summary>
        public int RoomIndex { get; private set; } = -1;
    }
}
