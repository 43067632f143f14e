using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalveRix.Core.DuctLines;

namespace ZalveRix.Ui.Windows
{
    /// <summary>
    /// The runs the plan found no size for: type a size for each to draw it, or leave it empty to keep it a
    /// single line. What is typed is kept in the caller's list, so it is still there after a zoom.
    /// </summary>
    public sealed class DuctSizesWindow : SetwiseWindow
    {
        private readonly List<DuctRun> _runs;
        private readonly Dictionary<int, string> _typed;
        private readonly Button _draw;

        public DuctSizesWindow(IntPtr owner, List<DuctRun> runs, double unitsPerFoot, Dictionary<int, string> typed)
            : base(owner, DuctText.SizesTitle(runs.Count), DuctText.SizesSubtitle, IconKind.DoubleLineDuct)
        {
            _runs = runs;
            _typed = typed;
            UseOnePane();
            Width = 700;
            SizeToContent = SizeToContent.Height;
            MaxHeight = SystemParameters.WorkArea.Height * 0.85;

            var list = new StackPanel();
            list.Children.Add(Theme.Hint(DuctText.SizesHint));
            foreach (var run in runs)
            {
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                var zoom = Theme.SmallButton(DuctText.ZoomTo);
                zoom.Margin = new Thickness(8, 0, 0, 0);
                zoom.Click += (s, e) => Close(DuctSizesAction.Zoom, run.Index);
                DockPanel.SetDock(zoom, Dock.Right);
                row.Children.Add(zoom);
                var size = new TextBox { Width = 110, MinHeight = 26, Text = typed.TryGetValue(run.Index, out var text) ? text : string.Empty };
                size.TextChanged += (s, e) => { _typed[run.Index] = size.Text; Check(); };
                DockPanel.SetDock(size, Dock.Right);
                row.Children.Add(Placeholder.Wrap(size, "24x12"));
                row.Children.Add(new TextBlock
                {
                    Text = run.Description + ", " + run.LengthText(unitsPerFoot),
                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                });
                list.Children.Add(row);
            }
            SetMain(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            AddButton("Cancel", (s, e) => Close(DuctSizesAction.Cancel, -1), isCancel: true);
            AddButton(DuctText.SkipThese, (s, e) => Close(DuctSizesAction.Skip, -1));
            _draw = AddButton(DuctText.DrawButton, (s, e) => Close(DuctSizesAction.ApplyToLayer, -1), isDefault: true);
            Check();
        }

        public DuctSizesAction Action { get; private set; }

        /// <summary>The run to zoom to (its index in the plan), or -1.</summary>
        public int ZoomIndex { get; private set; } = -1;

        /// <summary>The sizes typed, by run index; the runs left empty are not in it.</summary>
        public Dictionary<int, DuctSize> Sizes { get; } = new Dictionary<int, DuctSize>();

        private IEnumerable<(int Index, string Text)> Typed =>
            _runs.Where(r => _typed.TryGetValue(r.Index, out var t) && t.Trim().Length > 0).Select(r => (r.Index, _typed[r.Index]));

        private void Check()
        {
            if (_draw == null) return;
            bool bad = Typed.Any(t => DuctSize.Parse(t.Text) == null);
            _draw.IsEnabled = !bad && Typed.Any();
            SetStatus(bad ? DuctText.BadSize : DuctText.SkippedLine(_runs.Count - Typed.Count()), bad ? Theme.Warning : null);
        }

        private void Close(DuctSizesAction action, int index)
        {
            Sizes.Clear();
            foreach (var (i, text) in Typed)
                if (DuctSize.Parse(text) is DuctSize size) Sizes[i] = size;
            Action = action;
            ZoomIndex = index;
            DialogResult = action != DuctSizesAction.Cancel;
        }
    }
}
