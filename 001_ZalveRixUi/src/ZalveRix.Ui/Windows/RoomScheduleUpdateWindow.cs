/*
 * Builds a modal window that shows what a room schedule update would change before anything is
 * written, and reports the choice through Confirmed. All the work happens in the constructor. It
 * uses the schedule source for the intro text and the first-run cue, and the diff for the list of
 * changes. It then stacks the sections and docks the two buttons at the bottom. Confirmed is the
 * only state the class keeps.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZalveRix.Core.RoomSchedule;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// What an update would change before anything is touched. This only says
/// what would be written, so cancelling leaves the table untouched.
/// </summary>
public sealed class RoomScheduleUpdateWindow : SetwiseWindow
{
    /// <summary>
    /// Becomes true only when Write new is clicked. Closing the window any other way leaves the
    /// default false.
    /// </summary>
    public bool Confirmed { get; private set; }

    public RoomScheduleUpdateWindow(nint owner, ScheduleSource source, ScheduleDiff diff, bool metric)
        : base(owner, "Update the room schedule", "Areas in " + (metric ? "m2" : "SF") + ". Nothing changes until you click Write new.", IconKind.RoomSchedule)
    {
        Title = "ZalveRix - Update the room schedule";
        Width = 560;
        Height = 460;
        // Setting MinWidth to the starting Width lets the window grow but never get narrower than
        // 560.
        MinWidth = Width;
        MinHeight = 340;
        MaxWidth = SystemParameters.PrimaryScreenWidth;
        // Width is capped at the primary screen's width, and height at 60 less than that screen's
        // height.
        MaxHeight = SystemParameters.PrimaryScreenHeight - 60;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        AutomationProperties.SetName(this, Title);
        Background = Theme.Background;

        FrameworkElement groupSetup = new StackPanel
        {
            Children =
            {
                Theme.Section("Where the new tables go"),
                new TextBlock
                {
                    Text = ScheduleText.UpdateNote,
                    Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap
                }
            }
        };
        // A source with no drawn entries counts as a first run, so this section is wrapped in the
        // setup cue. The same empty check chooses the naming text in the next panel.
        if (source.Drawn.Length == 0) groupSetup = SetupCue.AtFirstRun(groupSetup);

        FrameworkElement schedulePanel = new StackPanel
        {
            Children =
            {
                Theme.Section(ScheduleText.UpdateIntro(source.Drawn, string.Join(", ", source.Levels))),
                new TextBlock
                {
                    Text = source.Drawn.Length == 0
                        ? "This schedule has no name of its own yet, so writing it gives it one: that is what " +
                          "file building remembers, and what finds it again on a drawing this one is opened on."
                        : "The old table is not touched until the drawing is saved both ways.",
                    Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap
                }
            }
        };

        // At most ten lines per kind; the rest are counted.
        System.Func<ChangeKind, int> shownOf = k => System.Math.Min(10, diff.Of(k).Count());
        var body = new StackPanel();
        // Kinds are visited in enum declaration order, so their headings appear in the order
        // ChangeKind declares them.
        foreach (var k in System.Enum.GetValues(typeof(ChangeKind)).Cast<ChangeKind>())
        {
            var items = diff.Of(k).ToList();
            // Example: a kind with 14 changes gives shown = 10, so ten lines are listed, followed
            // by "…and 4 more."
            int shown = shownOf(k);
            // A kind with no changes gets no heading at all.
            if (shown == 0)
            {
                continue;
            }
            body.Children.Add(Theme.Label(diff.HeadingFor(k)));

            foreach (var item in items.Take(shown))
            {
                body.Children.Add(new TextBlock { Text = diff.LineFor(item), Foreground = Theme.Muted,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) });
            }
            if (items.Count > shown)
            {
                body.Children.Add(new TextBlock { Text = $"…and {items.Count - shown} more.",
                    Foreground = Theme.Muted, Margin = new Thickness(0, 0, 0, 6) });
            }
        }

        // The body can only be empty when every kind had zero changes, so the diff's own empty
        // line takes the list's place.
        if (body.Children.Count == 0)
        {
            body.Children.Add(new TextBlock { Text = diff.EmptyLine, Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap });
        }

        // The box is capped at 45% of the primary screen height, so a long diff scrolls inside it
        // instead of pushing the buttons off the screen.
        var box = new ScrollViewer
        {
            Content = body, MaxHeight = System.Windows.SystemParameters.PrimaryScreenHeight * 0.45,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderBrush = Theme.Divider, BorderThickness = new Thickness(1),
            Background = Theme.Field, Padding = new Thickness(8)
        };
        FrameworkElement ledger = new StackPanel { Children = { Theme.Section("What is changing"), box } };

        var legend = new TextBlock
        {
            Text = "Legend: * changed or new    = no change    ?! may affect the run",
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var yes = Theme.Button("Write new", primary: true);
        // Both buttons set Confirmed as well as DialogResult, so the caller can read the choice
        // from either one.
        yes.Click += (s, e) => { Confirmed = true; DialogResult = true; };
        var no = Theme.Button("Cancel");
        no.Click += (s, e) => { Confirmed = false; DialogResult = false; };

        var content = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
        // Each section's margin is overwritten here, including the bottom margin set on the legend
        // above. All four sections get 16 above and 8 below, in this order.
        foreach (var section in new[] { schedulePanel, groupSetup, ledger, legend })
        {
            section.Margin = new Thickness(0, 16, 0, 8);
            content.Children.Add(section);
        }
        UseOnePane();
        var buttons = new WrapPanel { Children = { no, yes } };
        // The buttons are added first and docked at the bottom, so they keep their place while the
        // content, added last, fills the rest of the DockPanel.
        DockPanel.SetDock(buttons, Dock.Bottom);
        SetMain(new DockPanel { Children = { buttons, content } });
    }
}
