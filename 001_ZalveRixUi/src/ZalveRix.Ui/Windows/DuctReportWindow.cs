using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZalveRix.Core.DuctLines;

namespace ZalveRix.Ui.Windows
{
    /// <summary>
    /// What Double-Line Duct drew, the places to check with a zoom to each (and to each step under it), and a
    /// Swap for each crossing and each rise or drop, which draws again. The report opens again after each one.
    /// </summary>
    public sealed class DuctReportWindow : SetwiseWindow
    {
        public DuctReportWindow(IntPtr owner, DuctResult result, Dictionary<string, string> crossingAnswers, bool mepRead,
            bool nestedKept, List<DuctReportItem> items)
            : base(owner, DuctText.Title, DuctText.Drawn(result.DrawnPieces), IconKind.DoubleLineDuct)
        {
            UseOnePane();
            Width = 760;
            var main = new StackPanel();
            var facts = new StackPanel();
            if (result.Plan.Skipped.Count > 0) facts.Children.Add(Theme.Hint(DuctText.SkippedLine(result.Plan.Skipped.Count)));
            facts.Children.Add(Theme.Hint(DuctText.ReportNote));
            facts.Children.Add(Theme.Hint(DuctText.FireDampersNotDrawn));
            if (mepRead) facts.Children.Add(Theme.Hint(DuctText.MepKept));
            if (nestedKept) facts.Children.Add(Theme.Hint(DuctText.NestedKept));
            main.Children.Add(Theme.Card(facts));

            var crossings = result.Plan.Crossings;
            if (crossings.Count > 0) main.Children.Add(Theme.Section(DuctText.CrossingsTitle(crossings.Count)));
            for (int i = 0; i < crossings.Count; i++)
            {
                int index = i;
                bool lowerIsA = !crossingAnswers.TryGetValue(crossings[i].Key, out var answer) || answer != DuctCrossing.LowerIsB;
                main.Children.Add(Line(DuctText.CrossingLine(crossings[i], lowerIsA), DuctText.Swap, () => { SwapIndex = index; Close(DuctReportAction.SwapCrossing); }));
            }

            main.Children.Add(Theme.Section(DuctText.PlacesHeading(items.Count)));
            for (int i = 0; i < items.Count; i++)
            {
                int index = i;
                var item = items[i];
                var line = Line(item.Text, item.ZoomAt.HasValue ? DuctText.ZoomTo : null, () => { ZoomIndex = index; Close(DuctReportAction.Zoom); });
                if (item.SwapRiseDrop >= 0) line.Children.Insert(0, SideButton(DuctText.Swap, () => { SwapRiseDropIndex = item.SwapRiseDrop; Close(DuctReportAction.SwapRiseDrop); }));
                var chip = Theme.Chip(item.Chip, item.Warning ? Theme.Warning : Theme.Good);
                chip.Margin = new Thickness(0, 0, 8, 0);
                DockPanel.SetDock(chip, Dock.Left);
                line.Children.Insert(0, chip);
                main.Children.Add(line);
                if (item.Steps.Count > 0) main.Children.Add(Theme.Hint(DuctText.StepThrough));
                for (int s = 0; s < item.Steps.Count; s++)
                {
                    int step = s;
                    var stepLine = Line(item.Steps[s].Text, DuctText.ZoomTo, () => { ZoomIndex = index; ZoomStep = step; Close(DuctReportAction.Zoom); });
                    stepLine.Margin = new Thickness(24, 2, 0, 2);
                    main.Children.Add(stepLine);
                }
            }
            SetMain(new ScrollViewer { Content = main, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            AddButton("OK", (s, e) => Close(DuctReportAction.Done), isDefault: true, isCancel: true);
        }

        public DuctReportAction Action { get; private set; }

        /// <summary>The report line to zoom to, or -1.</summary>
        public int ZoomIndex { get; private set; } = -1;

        /// <summary>The step under that line to zoom to, or -1 for the line's own place.</summary>
        public int ZoomStep { get; private set; } = -1;

        /// <summary>The crossing (in the plan's list) to swap, or -1.</summary>
        public int SwapIndex { get; private set; } = -1;

        /// <summary>The rise or drop (in the input's list) to swap, or -1.</summary>
        public int SwapRiseDropIndex { get; private set; } = -1;

        /// <summary>A line of text with its button on the right; no button when there is no label.</summary>
        private DockPanel Line(string text, string label, Action click)
        {
            var line = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 4, 0, 4) };
            if (label != null) line.Children.Add(SideButton(label, click));
            line.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            return line;
        }

        private static Button SideButton(string label, Action click)
        {
            var button = Theme.SmallButton(label);
            button.Margin = new Thickness(8, 0, 0, 0);
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Click += (s, e) => click();
            DockPanel.SetDock(button, Dock.Right);
            return button;
        }

        private void Close(DuctReportAction action)
        {
            Action = action;
            DialogResult = true;
        }
    }
}
