/*
 * Shows one row per fixture tag and lets the engineer choose a fixture type for each, writing each
 * choice into the caller's dictionary keyed by tag. The constructor builds the fixed frame once,
 * and Fill rebuilds the tag grid whenever the typed-rows toggle flips. Each type combo box writes
 * to or removes from _picks, then calls Refresh, which recounts the tags still lacking a type for
 * the status line. Every action button ends through Close, which records Action, and ZoomTag too
 * for zooming, for the caller to read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZalveRix.Core.PlumbingIso;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows
{
    /// <summary>
    /// Fixture type memory. Every tag gets a type slot. A tag with no type comes up blank,
    /// so the engineer picks what it means once, and picking the same type again for several
    /// tags is just a combo box.
    /// </summary>
    public sealed class FixtureTypesWindow : SetwiseWindow
    {
        private readonly IReadOnlyList<TagTypeRow> _rows;
        /// <summary>
        /// The caller's own dictionary instance, not a copy, so picks made here are visible to the
        /// caller and survive every rebuild of the grid.
        /// </summary>
        private readonly Dictionary<string, RiserPart> _picks;
        private readonly StackPanel _list;
        private readonly Button _show;
        private readonly bool _canZoom;

        private bool _showTyped;

        /// <summary>
        /// The base call runs before the body, so the title repeats the null guard on rows and
        /// counts only rows with no type of their own.
        /// </summary>
        public FixtureTypesWindow(IntPtr owner, IReadOnlyList<TagTypeRow> rows,
            Dictionary<string, RiserPart> picks, string? scheduleNote, bool canZoom, bool showTyped)
            : base(owner, RiserSymbolText.NoTypeTitle(
                       (rows ?? Array.Empty<TagTypeRow>()).Count(r => !r.Type.HasValue)),
                   "Pick each tag's type once. Every fixture with that tag gets it, and this drawing remembers it.",
                   IconKind.PlumbingIso)
        {
            // A null row list becomes empty, while a null picks dictionary throws because picks
            // are the dialog's output.
            _rows = rows ?? Array.Empty<TagTypeRow>();
            _picks = picks ?? throw new ArgumentNullException(nameof(picks));
            _canZoom = canZoom;
            _showTyped = showTyped;

            Title = "Setwise: Plumbing Isometric";
            UseOnePane();
            SetStatusWraps();

            Width = 720;
            MinWidth = 600;
            MinHeight = 440;
            Height = WindowLayout.OpeningHeight(SystemParameters.WorkArea.Height, MinHeight, 600);

            _list = new StackPanel();
            var card = new Border
            {
                Background = Theme.Surface,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Child = _list
            };

            var extras = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            var readSchedule = Theme.SmallButton("Read the fixture schedule...");
            readSchedule.Margin = new Thickness(0, 0, 8, 8);
            readSchedule.Click += (s, e) => Close(TagTypeAction.ReadSchedule);
            // The label starts empty; Fill sets this button's text and visibility from the typed
            // count and the toggle.
            _show = Theme.SmallButton(string.Empty);
            _show.Margin = new Thickness(0, 0, 8, 8);
            _show.Click += (s, e) =>
            {
                // Flipping the toggle only rebuilds the grid; earlier picks are kept because Fill
                // reads them back through TypeNow.
                _showTyped = !_showTyped;
                Fill();
            };
            extras.Children.Add(readSchedule);
            extras.Children.Add(_show);

            var content = new StackPanel();
            content.Children.Add(card);
            content.Children.Add(extras);

            // Rows whose type came from something other than a pick here. The hint groups them by
            // tag letters, block name or layer, and a row with any other source counts toward the
            // total but appears in none of the three lists.
            var unresolved = _rows.Where(r => r.Type.HasValue && r.Source != TypeSource.Picked).ToList();
            content.Children.Add(Theme.Hint(RiserSymbolText.NoTypeHint(
                unresolved.Count,
                unresolved.Where(r => r.Source == TypeSource.TagLetters).Select(r => r.Tag),
                unresolved.Where(r => r.Source == TypeSource.BlockName).Select(r => r.Tag),
                unresolved.Where(r => r.Source == TypeSource.Layer).Select(r => r.Tag))));

            // The schedule note is added only when non-empty and uses normal text colour, unlike
            // the muted hint above it.
            if (!string.IsNullOrEmpty(scheduleNote))
            {
                var hint = Theme.Hint(scheduleNote!);
                hint.Foreground = Theme.Text;
                content.Children.Add(hint);
            }

            SetMain(PlumbingIsoWindow.Scrolling(content));

            AddButton("Cancel", (s, e) => Close(TagTypeAction.Cancel), false, true);
            AddButton("Draw", (s, e) => Close(TagTypeAction.Draw), true, false);

            // Fill must come last because it writes to both _list and _show, which exist only from
            // this point on.
            Fill();
        }

        public TagTypeAction Action { get; private set; }

        public string ZoomTag { get; private set; } = string.Empty;

        public bool ShowTyped => _showTyped;

        /// <summary>
        /// Where a tag's type stands now: a pick made here, else the row's own type.
        /// </summary>
        private RiserPart? TypeNow(TagTypeRow r) =>
            _picks.TryGetValue(r.Tag, out RiserPart pick) ? pick : r.Type;

        /// <summary>
        /// Rebuilds the whole grid from scratch: header row 0, then one row per shown tag, in
        /// columns Tag 80, Fixtures 70, On the plan star, Type 170 and an auto-width Zoom column.
        /// </summary>
        private void Fill()
        {
            _list.Children.Clear();
            var grid = new Grid();
            // A width of 0 marks the star column, so "On the plan" takes the leftover width and
            // wraps.
            foreach (double width in new[] { 80.0, 70.0, 0 })
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = width > 0 ? new GridLength(width) : new GridLength(1, GridUnitType.Star)
                });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            string[] heads =
            {
                "Tag", "Fixtures", "On the plan", "Type", string.Empty
            };
            for (int i = 0; i < heads.Length; i++)
            {
                Place(new TextBlock
                {
                    Text = heads[i],
                    Foreground = Theme.Muted,
                    FontSize = 12,
                    Margin = new Thickness(0, 4, 8, 4)
                }, 0, i);
            }

            // This filter uses the row's own type, not TypeNow, so a tag given a type in this
            // dialog stays listed when typed rows are hidden.
            foreach (TagTypeRow row in _rows.Where(r => _showTyped || !r.Type.HasValue).ToList())
            {
                // The index is read before adding, so the first tag lands in row 1 under the
                // headers.
                int line = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Place(new TextBlock
                {
                    Text = row.Tag,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 8, 3)
                }, line, 0);
                Place(new TextBlock
                {
                    Text = row.Count.ToString(CultureInfo.InvariantCulture),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 8, 3)
                }, line, 1);
                Place(new TextBlock
                {
                    Text = row.OnPlan,
                    Foreground = Theme.Muted,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 8, 3)
                }, line, 2);

                var list = new ComboBox
                {
                    MinHeight = 26,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 8, 3)
                };
                AutomationProperties.SetName(list, "Type of " + row.Tag);
                // The placeholder sits at index 0. Choosing it matches no fixture name unless one
                // is spelled the same, so the handler removes the tag's pick.
                list.Items.Add("Pick a type");
                foreach (RiserPart type in FixtureTypes.Fixtures)
                {
                    list.Items.Add(FixtureTypes.Name(type));
                }
                RiserPart? now = TypeNow(row);
                // The initial selection is set before SelectionChanged is attached, so showing the
                // current type does not write a pick.
                list.SelectedItem = now.HasValue ? FixtureTypes.Name(now.Value) : "Pick a type";

                string tag = row.Tag;
                list.SelectionChanged += (s, e) =>
                {
                    // Maps the chosen display text back to a type by name. If two types share a
                    // name, the first one in FixtureTypes.Fixtures wins.
                    RiserPart[] found = FixtureTypes.Fixtures
                        .Where(t => FixtureTypes.Name(t) == list.SelectedItem as string)
                        .ToArray();
                    if (found.Length > 0)
                    {
                        _picks[tag] = found[0];
                    }
                    else
                    {
                        _picks.Remove(tag);
                    }
                    Refresh();
                };
                Place(list, line, 3);

                // Without zooming the last column stays empty; its header is blank either way.
                if (_canZoom)
                {
                    var zoom = Theme.SmallButton("Zoom to");
                    zoom.VerticalAlignment = VerticalAlignment.Center;
                    zoom.Click += (s, e) =>
                    {
                        ZoomTag = tag;
                        Close(TagTypeAction.ZoomToTag);
                    };
                    Place(zoom, line, 4);
                }
            }

            _list.Children.Add(grid);

            // This counts rows typed on their own, ignoring picks. With none, hiding typed rows
            // changes nothing, so the toggle is collapsed.
            int typed = _rows.Count(r => r.Type.HasValue);
            _show.Content = RiserSymbolText.ShowTyped(typed, _showTyped);
            _show.Visibility = typed > 0 ? Visibility.Visible : Visibility.Collapsed;
            Refresh();

            void Place(UIElement e, int row, int col)
            {
                Grid.SetRow(e, row);
                Grid.SetColumn(e, col);
                grid.Children.Add(e);
            }
        }

        private void Refresh()
        {
            // Counts every row, including rows hidden by the toggle. A row counts as unresolved
            // only if it has neither a pick nor its own type.
            int unresolved = _rows.Count(r => TypeNow(r) == null);
            SetStatus(RiserSymbolText.StillNoType(unresolved), unresolved > 0 ? Theme.Warning : Theme.Muted);
        }

        private void Close(TagTypeAction action)
        {
            Action = action;
            // Every action except Cancel gives true, including ZoomToTag and ReadSchedule, so
            // callers tell them apart by Action.
            DialogResult = action != TagTypeAction.Cancel;
        }
    }
}
