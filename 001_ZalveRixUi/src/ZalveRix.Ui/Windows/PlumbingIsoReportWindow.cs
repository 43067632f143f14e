/*
 * Shows the result of drawing a plumbing isometric as a modal report of pill-and-sentence rows,
 * and hands back the follow-up the user picked. The constructor turns each line from
 * IsoReport.Build into a plain row, a foldable numbered list via Listed, or a row with a zoom
 * button via ZoomLine. Repeats of some chips are capped, and the rest are summed in overflow rows
 * at the end. Every button sets Action, and for a symbol also ZoomAt, before it sets DialogResult,
 * so the caller reads them once the dialog closes. Line is the shared row shape, which other
 * windows reach through Row.
 */
using ZalveRix.Core.Align;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalveRix.Ui.Windows
{
    public sealed class PlumbingIsoReportWindow : SetwiseWindow
    {
        /// <summary>
        /// Read by the caller after the dialog closes; only the buttons set it, and each one does
        /// so before it sets DialogResult.
        /// </summary>
        public IsoReportAction Action { get; private set; }

        /// <summary>
        /// Meaningful only when Action is ZoomToSymbol: it holds the point of the row whose Zoom to
        /// button was clicked.
        /// </summary>
        public Vec ZoomAt { get; private set; }

        /// <summary>
        /// The point of the previous zoom, or null; ZoomLine highlights the row that has that same
        /// point.
        /// </summary>
        readonly Vec? _zoomedTo;

        public PlumbingIsoReportWindow(nint owner, DiagramKind kind, IsoDiagram diagram, Vec? zoomedTo = null)
            : base(owner, "Plumbing Isometric", IsoText.Drawn(kind, diagram?.PipeCount ?? 0, diagram?.FixtureCount ?? 0), IconKind.PlumbingIso)
        {
            // The base call runs before this check, which is why it uses null-conditional counts;
            // this throw then stops a null diagram before the report is built.
            if (diagram == null) throw new ArgumentNullException(nameof(diagram));
            _zoomedTo = zoomedTo;

            UseOnePane();
            // The window grows to fit its rows in height, up to the MaxHeight set below; beyond
            // that the ScrollViewer takes over.
            SizeToContent = SizeToContent.Height;
            Width = 520;

            var stack = new StackPanel();

            // At most a fixed number of each sentence, one sentence after
            // another; the rest are counted in one line at the end.
            var shown = new Dictionary<string, int>(StringComparer.Ordinal);
            var overflow = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var line in IsoReport.Build(diagram, kind))
            {
                const int perChipUnbounded = int.MaxValue;
                // Example: with 15 No size found lines, 12 are shown and 3 go to overflow. Check
                // is capped at 10 only when it has no Count, and chips not named here are never
                // capped.
                int limit = line.Chip == "No size found" ? 12
                          : line.Chip == "Check" && line.Count == null ? 10
                          : line.Chip == "Not drawn, check" || line.Chip == "Drawn, check" || line.Chip == "Keynotes not read" ? 8
                          : perChipUnbounded;

                // The key gets # when the line has a Count, so counted and uncounted lines of one
                // chip are capped separately; a missing key reads as 0.
                shown.TryGetValue(line.Chip + (line.Count == null ? "" : "#"), out var already);
                if (already >= limit)
                {
                    // Overflow is keyed by chip alone, so both kinds of one chip add up into a
                    // single closing row.
                    overflow.TryGetValue(line.Chip, out var extra);
                    overflow[line.Chip] = extra + 1;
                    continue;
                }
                shown[line.Chip + (line.Count == null ? "" : "#")] = already + 1;

                // The Warn flag sets the brush only for plain and listed rows; ZoomLine always
                // draws its pill in Theme.Warning.
                var brush = line.Warn ? Theme.Warning : Theme.Good;
                var shownAs = IsoReport.Layout(line);
                // A line with a sub-list always takes the Listed form and gets no zoom button,
                // even when it carries a place.
                if (shownAs.Under.Count > 0) { stack.Children.Add(Listed(line.Chip, brush, shownAs)); continue; }

                // A line that names where it was found gets its own way there.
                stack.Children.Add(line.At == null || line.Chip == "No size found"
                    ? (UIElement)Line(line.Chip, brush, line.Text)
                    : ZoomLine(line.Chip, line.Text, line.At.Value));
            }
            // Overflow rows come after all shown rows, one per chip, always in the warning brush.
            foreach (var extra in overflow)
                stack.Children.Add(Line(extra.Key, Theme.Warning,
                    IsoText.Count(extra.Value, "more line") + " not shown here; the count above gives them all"));

            var plan = RiserSymbols.PlanOf(diagram);
            var content = new StackPanel();
            content.Children.Add(Theme.Card(stack));
            // The redraw hint appears only when a plan exists and its TrapOnly list is non-empty.
            if (plan != null && plan.TrapOnly.Count > 0)
            {
                var redraw = Theme.Hint("Picked a type for these tags now? Update the diagram to redraw it with the right symbols.");
                redraw.Margin = new Thickness(0, 0, 0, 4);
                content.Children.Add(redraw);
            }
            var edit = Theme.Hint("The diagram is ordinary lines and text: edit it like any drawing. Ctrl+Z takes it away.");
            edit.Margin = new Thickness(0, 12, 0, 0);
            content.Children.Add(edit);

            // Caps the height at 90% of the work area, for example 972 on a work area 1080 high,
            // so a long report scrolls inside the window rather than running off screen.
            MaxHeight = SystemParameters.WorkArea.Height * 0.9;
            var scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            SetMain(scroll);

            // Each zoom button appears only when the diagram has items of that kind; clicking it
            // closes the dialog with that Action and does not set ZoomAt.
            if (diagram.Unlabeled.Count > 0)
                AddButton("Zoom to the pipe", (s, e) => { Action = IsoReportAction.ZoomToPipe; DialogResult = true; }, isDefault: false);
            if (diagram.Untagged.Count > 0 || diagram.GuessedTags.Count > 0)
                AddButton("Zoom to the fixture", (s, e) => { Action = IsoReportAction.ZoomToFixture; DialogResult = true; }, isDefault: false);
            // OK is both the default and the cancel button, and it reports Done with a true
            // DialogResult.
            AddButton("OK", (s, e) => { Action = IsoReportAction.Done; DialogResult = true; }, isDefault: true, isCancel: true);
        }

        /// <summary>
        /// Builds a head row over a numbered list of shownAs.Under, counted from 1. When Folded,
        /// the list starts collapsed and a Show the list button toggles both the list and its own
        /// caption; otherwise the list is always visible and no button is added.
        /// </summary>
        static UIElement Listed(string chip, Brush brush, IsoReportRow shownAs)
        {
            var stack = new StackPanel();
            var under = new StackPanel { Margin = new Thickness(24, 0, 0, 4), Visibility = shownAs.Folded ? Visibility.Collapsed : Visibility.Visible };
            for (int i = 0; i < shownAs.Under.Count; i++)
                under.Children.Add(new TextBlock
                {
                    Text = (i + 1).ToString(CultureInfo.InvariantCulture) + ".  " + shownAs.Under[i],
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2),
                });

            if (!shownAs.Folded) stack.Children.Add(Line(chip, brush, shownAs.Head));
            else
            {
                // The list stays in reach: a warning somebody cannot act on is
                // just a louder notice.
                var header = new DockPanel { LastChildFill = true };
                var show = Theme.SmallButton("Show the list");
                show.Margin = new Thickness(8, 0, 0, 0);
                show.VerticalAlignment = VerticalAlignment.Center;
                show.Click += (s, e) =>
                {
                    // Reads the current visibility instead of keeping a flag, so the caption
                    // always matches what is shown.
                    bool open = under.Visibility != Visibility.Visible;
                    under.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                    ((ContentControl)s).Content = open ? "Hide the list" : "Show the list";
                };
                // Docked right and added before the row, so LastChildFill gives the row the
                // remaining width.
                DockPanel.SetDock(show, Dock.Right);
                header.Children.Add(show);
                header.Children.Add(Line(chip, brush, shownAs.Head));
                stack.Children.Add(header);
            }
            // The list is added in both cases; only its Visibility differs.
            stack.Children.Add(under);
            return stack;
        }

        // One line of the report with its way to that symbol. The one last
        // zoomed to stays highlighted until the next one is asked for.
        UIElement ZoomLine(string chip, string text, Vec at)
        {
            // Uses the same dock order as Listed: the button goes in first so the row fills the
            // rest.
            var panel = new DockPanel { LastChildFill = true };
            var zoom = Theme.SmallButton("Zoom to");
            zoom.Margin = new Thickness(8, 0, 0, 0);
            zoom.VerticalAlignment = VerticalAlignment.Center;
            // Records this row's point before closing, so the caller knows where to zoom.
            zoom.Click += (s, e) => { Action = IsoReportAction.ZoomToSymbol; ZoomAt = at; DialogResult = true; };
            DockPanel.SetDock(zoom, Dock.Right);
            panel.Children.Add(zoom);
            panel.Children.Add(Line(chip, Theme.Warning, text));

            // The symbol in view is picked out in the accent. Null means
            // nothing has been zoomed to yet.
            bool inView = _zoomedTo is Vec v
                && Math.Abs(v.X - at.X) < 1e-9 && Math.Abs(v.Y - at.Y) < 1e-9;

            // The border is always there and stays transparent unless this row is in view, so
            // highlighting never shifts the layout. The -5 margin cancels the 4 of padding plus
            // the 1 of border, which keeps the text aligned with plain rows.
            return new Border
            {
                Child = panel,
                CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(-5, 0, -5, 0),
                BorderBrush = inView ? Theme.Accent : Brushes.Transparent,
                Background = inView ? Theme.Tint : Brushes.Transparent,
            };
        }

        // A pill and the sentence that says what went wrong. The chip is the
        // part somebody can take away and search the drawing by.
        static UIElement Line(string chip, Brush brush, string text)
        {
            // The pill is docked left at its own size; the sentence fills the rest and wraps.
            var panel = new DockPanel { Margin = new Thickness(0, 3, 0, 3), LastChildFill = true };
            var pill = new Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), BorderBrush = brush,
                Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = chip, Foreground = brush, FontSize = 12 },
            };
            DockPanel.SetDock(pill, Dock.Left);
            panel.Children.Add(pill);
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            return panel;
        }

        /// <summary>
        /// Lets other windows, such as the update prompt, build rows with the same pill look as
        /// this report.
        /// </summary>
        internal static UIElement Row(string chip, Brush brush, string text)
            => Line(chip, brush, text);
    }
}
