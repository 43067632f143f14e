/*
 * Builds a modal list of duct crossings, one card per crossing, where the user picks which of the
 * two ducts, A or B, lies below. Each pick is written straight into the caller's answers
 * dictionary under the crossing's Key. Refresh then recounts the unanswered crossings to enable
 * Draw and set the status line. Every button ends the dialog through Close, which records Action
 * and ZoomIndex for the caller to read: ZoomTo carries the card's index and the others carry -1.
 * Because the answers live in the caller's dictionary, picks made before a ZoomTo or Cancel stay
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalveRix.Core.DuctLines;

namespace ZalveRix.Ui.Windows
{
    /// <summary>
    /// Asks which duct is below where two cross with no fitting. Draw stays
    /// greyed out until every crossing says which duct is below.
    /// </summary>
    public sealed class DuctCrossingsWindow : SetwiseWindow
    {
        private readonly IReadOnlyList<DuctCrossing> _crossings;
        /// <summary>
        /// Owned by the caller and edited in place; any value other than "A" or "B" counts as no
        /// answer.
        /// </summary>
        private readonly Dictionary<string, string> _answers;
        private readonly System.Windows.Controls.Button _draw;

        public DuctCrossingsWindow(nint owner, IReadOnlyList<DuctCrossing> crossings,
            Dictionary<string, string> answers, int highlighted = -1)
            : base(owner, DuctText.CrossingsTitle(crossings?.Count ?? 0),
                "Two ducts cross with no fitting. Say which one is below: it is drawn broken where the other passes over it.",
                IconKind.DoubleLineDuct)
        {
            // The base call has already read crossings?.Count, so a null list gets a title built
            // for 0 and then throws here.
            _crossings = crossings ?? throw new ArgumentNullException(nameof(crossings));
            _answers = answers ?? throw new ArgumentNullException(nameof(answers));

            UseOnePane();
            SetStatusWraps();
            Width = 640;
            SizeToContent = SizeToContent.Height;
            MaxHeight = SystemParameters.WorkArea.Height * 0.85;

            var list = new StackPanel();
            for (int i = 0; i < _crossings.Count; i++)
            {
                var crossing = _crossings[i];
                // A copy of i for the lambdas. A for-loop variable is one shared variable, so
                // capturing i would make every Zoom to button report Count once the loop has
                // ended.
                int index = i;

                var card = new StackPanel();

                var header = new DockPanel { LastChildFill = true };
                var zoom = Theme.SmallButton("Zoom to");
                zoom.Margin = new Thickness(8, 0, 0, 0);
                zoom.Click += (s, e) => Close(DuctCrossingsAction.ZoomTo, index);
                DockPanel.SetDock(zoom, Dock.Right);
                header.Children.Add(zoom);
                header.Children.Add(new TextBlock
                {
                    Text = crossing.Description,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeights.SemiBold
                });
                card.Children.Add(header);

                var choices = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                // A crossing with no entry leaves chosen null, so neither button starts checked.
                _answers.TryGetValue(crossing.Key, out var chosen);
                var aBelow = new RadioButton
                {
                    Content = DuctText.IsBelow(crossing.NameA),
                    GroupName = "duct-crossing-" + i,
                    Margin = new Thickness(0, 0, 20, 0),
                    IsChecked = chosen == "A"
                };
                var bBelow = new RadioButton
                {
                    Content = DuctText.IsBelow(crossing.NameB),
                    GroupName = "duct-crossing-" + i,
                    IsChecked = chosen == "B"
                };
                // The handlers are attached after IsChecked is set, so the starting state doesn't
                // call Answer, which would reach Refresh while _draw is still null.
                aBelow.Checked += (s, e) => Answer(crossing.Key, "A");
                bBelow.Checked += (s, e) => Answer(crossing.Key, "B");
                choices.Children.Add(aBelow);
                choices.Children.Add(bBelow);
                card.Children.Add(choices);

                var frame = new Border
                {
                    Child = card,
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 8),
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1),
                    BorderBrush = index == highlighted ? Theme.Accent : Theme.Divider,
                    Background = index == highlighted ? Theme.Tint : Theme.Field
                };
                list.Children.Add(frame);
            }

            var scroll = new ScrollViewer
            {
                Content = list,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 420
            };
            SetMain(scroll);

            AddButton("Cancel", (s, e) => Close(DuctCrossingsAction.Cancel, -1), isCancel: true);
            _draw = AddButton("Draw", (s, e) =>
            {
                // Checked again here, not only through IsEnabled.
                if (Unanswered() == 0)
                    Close(DuctCrossingsAction.Draw, -1);
            }, isDefault: true);
            Theme.ExplainWhenGreyedOut(_draw,
                "A crossing has no answer. Say which duct is below at every crossing first.");

            // Sets the button and status for the starting answers. An empty crossings list gives 0
            // missing, so Draw starts enabled.
            Refresh();
        }

        public DuctCrossingsAction Action { get; private set; }
        public int ZoomIndex { get; private set; } = -1;

        private void Answer(string key, string value)
        {
            _answers[key] = value;
            Refresh();
        }

        /// <summary>
        /// Example: with answers {k1:"A", k2:"x"} and crossings k1, k2, k3 this gives 2, because k2
        /// has a bad value and k3 has none.
        /// </summary>
        private int Unanswered() => _crossings.Count(c =>
            !_answers.TryGetValue(c.Key, out var value) || (value != "A" && value != "B"));

        private void Refresh()
        {
            int missing = Unanswered();
            _draw.IsEnabled = missing == 0;
            if (missing == 0)
                SetStatus("Every crossing has an answer.", Theme.Good);
            else
                SetStatus(DuctText.Unanswered(missing), Theme.Warning);
        }

        private void Close(DuctCrossingsAction action, int index)
        {
            Action = action;
            ZoomIndex = index;
            // Setting DialogResult closes a window shown with ShowDialog. ZoomTo and Draw both
            // give true and Cancel gives false, so callers tell ZoomTo and Draw apart only by
            // Action.
            DialogResult = action != DuctCrossingsAction.Cancel;
        }
    }
}
