/*
 * Lists the rise and drop symbols on duct runs, one card per item, where the user can switch each
 * between Rise and Drop, take it out, or ask to zoom to it. Edits go straight to the caller's
 * items list: Take out removes from it and Rebuild redraws every card, while the radio buttons set
 * Rise on the item. Close stores Action and ZoomIndex and sets DialogResult; ClickSpot closes with
 * a true result and index -1. Unlike the crossings list, Draw is never disabled, even with no
 * items.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZalveRix.Core.DuctLines;

namespace ZalveRix.Ui.Windows
{
    /// <summary>
    /// The rise and drop symbols found on duct runs, with the action to
    /// click any others. Each is listed with where it is, with its rise or
    /// drop, taking it out again, and zooming to it.
    /// </summary>
    public sealed class DuctRisesWindow : SetwiseWindow
    {
        /// <summary>
        /// The caller's list, edited in place by Take out and by the Rise/Drop buttons.
        /// </summary>
        private readonly List<DuctRiseDrop> _items;
        private readonly StackPanel _list = new StackPanel();
        /// <summary>
        /// The card index drawn highlighted; -1 matches none.
        /// </summary>
        private readonly int _highlighted;

        public DuctRisesWindow(nint owner, List<DuctRiseDrop> items, int highlighted = -1,
            int crossings = 0)
            : base(owner, "Rises and drops",
                "Where a duct goes up or down, the rise or drop symbol is drawn. "
                + "Check the ones found, and click any others.",
                IconKind.DoubleLineDuct)
        {
            _items = items ?? throw new ArgumentNullException(nameof(items));
            _highlighted = highlighted;

            UseOnePane();
            SetStatusWraps();
            Width = 640;
            SizeToContent = SizeToContent.Height;
            MaxHeight = SystemParameters.WorkArea.Height * 0.85;

            var main = new StackPanel();

            main.Children.Add(new ScrollViewer
            {
                Content = _list,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 420
            });

            var add = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var click = Theme.Button("Click a spot on a run...", primary: false);
            click.Click += (s, e) => Close(DuctRisesAction.ClickSpot, -1);
            add.Children.Add(click);
            var hint = Theme.Hint("Click as many as you need. Enter comes back here.");
            hint.Margin = new Thickness(12, 0, 0, 0);
            hint.VerticalAlignment = VerticalAlignment.Center;
            add.Children.Add(hint);
            main.Children.Add(add);

            SetMain(main);

            AddButton("Cancel", (s, e) => Close(DuctRisesAction.Cancel, -1), isCancel: true);
            // The crossings argument is used only for this button's label.
            AddButton(DuctText.RisesButton(crossings), (s, e) => Close(DuctRisesAction.Draw, -1), isDefault: true);

            Rebuild();
        }

        public DuctRisesAction Action { get; private set; }
        public int ZoomIndex { get; private set; } = -1;

        private void Rebuild()
        {
            // Every card is rebuilt from scratch, so the index each button captures equals the
            // item's current position.
            _list.Children.Clear();
            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                // A per-iteration copy for the lambdas; the shared loop variable i would equal
                // Count by the time any button is clicked.
                int index = i;

                var card = new StackPanel();

                var header = new DockPanel { LastChildFill = true };

                var remove = Theme.SmallButton("Take out");
                remove.Margin = new Thickness(8, 0, 0, 0);
                // After RemoveAt the later items shift down. For example, removing index 1 of 3
                // moves the old index 2 to 1, so the cards are rebuilt before another click can
                // use a stale index.
                remove.Click += (s, e) => { _items.RemoveAt(index); Rebuild(); };
                DockPanel.SetDock(remove, Dock.Right);
                header.Children.Add(remove);

                var zoom = Theme.SmallButton("Zoom to");
                zoom.Margin = new Thickness(8, 0, 0, 0);
                zoom.Click += (s, e) => Close(DuctRisesAction.ZoomTo, index);
                DockPanel.SetDock(zoom, Dock.Right);
                header.Children.Add(zoom);

                // Items the user clicked show a fixed chip in the accent colour; found items show
                // their Note in the good colour.
                var note = Theme.Chip(item.Clicked ? "You clicked" : DuctText.NoteChip(item.Note),
                    item.Clicked ? Theme.Accent : Theme.Good);
                note.Margin = new Thickness(8, 0, 0, 0);
                note.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(note, Dock.Right);
                header.Children.Add(note);

                header.Children.Add(new TextBlock
                {
                    Text = item.Description,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeights.SemiBold
                });
                card.Children.Add(header);

                var rise = new RadioButton { Content = "Rise", GroupName = "duct-rise-" + i, IsChecked = item.Rise };
                // The two buttons take opposite values of Rise, so exactly one of the pair starts
                // checked.
                var drop = new RadioButton { Content = "Drop", GroupName = "duct-rise-" + i, IsChecked = !item.Rise };
                // Attached after IsChecked is set, so building the card writes nothing to the
                // item. Only Checked is handled, so each pick sets Rise once.
                rise.Checked += (s, e) => item.Rise = true;
                drop.Checked += (s, e) => item.Rise = false;
                var choice = Theme.Segmented(rise, drop);
                choice.Margin = new Thickness(0, 8, 0, 0);
                choice.HorizontalAlignment = HorizontalAlignment.Left;
                card.Children.Add(choice);

                var frame = new Border
                {
                    Child = card,
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 8),
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1),
                    BorderBrush = index == _highlighted ? Theme.Accent : Theme.Divider,
                    Background = index == _highlighted ? Theme.Tint : Theme.Field
                };
                _list.Children.Add(frame);
            }

            // Runs after every rebuild, so the count follows removals.
            SetStatus(DuctText.RisesStatus(_items.Count), Theme.Muted);
        }

        private void Close(DuctRisesAction action, int index)
        {
            Action = action;
            ZoomIndex = index;
            // ZoomTo, ClickSpot and Draw all give true; only Action tells them apart.
            DialogResult = action != DuctRisesAction.Cancel;
        }
    }
}
