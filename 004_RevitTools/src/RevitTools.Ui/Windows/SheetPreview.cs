/*
 * Draws one planned sheet of a placement plan to scale on a white canvas and lets the user drag
 * the views that would be placed. Show picks the sheet, and Draw rebuilds every rectangle from it,
 * including on each resize. Draw computes the union of all boxes and one scale that fits it; Add
 * and the drag handlers share that scale through _bounds and _scale. When a dragged shape is let
 * go, its screen offset is turned back into sheet units and ViewMoved is raised with the view id
 * and the new lower left corner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RevitTools.Core.Layout;
using RevitTools.Core.Placement;

namespace RevitTools.Ui.Windows {
    /// <summary>One entry of the sheet list: an existing sheet, or the new sheet (no sheet).</summary>
    internal sealed class SheetChoice {
        public SheetChoice(PlacerSheet sheet, string text) { Sheet = sheet; Text = text; }
        public PlacerSheet Sheet { get; }
        /// <summary>
        /// A null sheet stands for the new sheet, so IsNew is only that test.
        /// </summary>
        public bool IsNew => Sheet == null;
        public string Text { get; }
        /// <summary>
        /// Returning Text lets a list or combo box that holds these entries show them without a
        /// template.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// The planned sheet drawn to scale: the area, the title block, what is already there and what
    /// would be placed. A placed view can be dragged; <see cref="ViewMoved"/> then says where its
    /// lower left corner goes, in sheet coordinates.
    /// </summary>
    internal sealed class SheetPreview : Border {
        private readonly Canvas _canvas = new Canvas { ClipToBounds = true, Background = Brushes.White };
        private PlannedSheet _sheet;
        /// <summary>
        /// _bounds and _scale are set by each Draw and read by Add and the drag handlers, so a drag
        /// converts pixels with the scale of the last drawing.
        /// </summary>
        private Box2 _bounds;
        private double _scale;

        public event Action<long, Vec2> ViewMoved;

        public SheetPreview() {
            BorderBrush = Theme.Divider;
            BorderThickness = new Thickness(1);
            Child = _canvas;
            // The scale depends on ActualWidth and ActualHeight, so every size change must redraw.
            SizeChanged += delegate { Draw(); };
        }

        /// <summary>Shows one sheet of the plan (the first one used when none is named), or nothing.</summary>
        public void Show(PlacementPlan plan, PlannedSheet sheet) {
            // A null plan clears the preview. Otherwise a null sheet falls back to the first used
            // sheet, then to the first sheet of the plan, and can still end up null.
            _sheet = plan == null ? null : sheet ?? plan.UsedSheets.FirstOrDefault() ?? plan.Sheets.FirstOrDefault();
            Draw();
        }

        private void Draw() {
            _canvas.Children.Clear();
            // The canvas is cleared first, so it stays empty with no sheet or before layout has
            // given the control a size.
            if (_sheet == null || ActualWidth <= 0 || ActualHeight <= 0) return;
            var boxes = new List<Box2> { _sheet.Area };
            if (_sheet.TitleBlockBox is Box2 tb) boxes.Add(tb);
            boxes.AddRange(_sheet.Existing.Select(e => e.Box));
            boxes.AddRange(_sheet.Placements.Select(p => p.Box));
            // The extent covers the area, the title block and every existing and placed box, so a
            // box outside the placement area still shows.
            _bounds = new Box2(boxes.Min(b => b.MinX), boxes.Min(b => b.MinY), boxes.Max(b => b.MaxX), boxes.Max(b => b.MaxY));
            // A zero width or height would make the scale below divide by zero.
            if (_bounds.Width <= 0 || _bounds.Height <= 0) return;
            // One scale for both axes keeps proportions, and the 2 pixels leave room for the 1
            // pixel border on each side. Example: a 400 by 300 extent in an 802 by 402 control
            // gives min(2, 1.333), so 1.333 pixels per unit.
            _scale = Math.Min((ActualWidth - 2) / _bounds.Width, (ActualHeight - 2) / _bounds.Height);

            if (_sheet.TitleBlockBox is Box2 frame) Add(frame, null, Theme.Muted, 1.5, "Title block");
            Add(_sheet.Area, null, Theme.Accent, 1, "Placement area " + _sheet.Area.SizeText()).StrokeDashArray = new DoubleCollection { 4, 3 };
            foreach (var (name, box) in _sheet.KeepOuts) Add(box, Theme.Frozen(Color.FromArgb(85, 179, 38, 30)), Theme.Bad, 1, "Keep-out zone: " + name);
            foreach (var existing in _sheet.Existing) Add(existing.Box, Theme.Frozen(Color.FromRgb(213, 225, 219)), Theme.Muted, 1, "Already on the sheet: " + existing.Name);
            foreach (var row in _sheet.Placements) {
                var shape = Add(row.Box, Theme.Frozen(Color.FromRgb(179, 220, 203)), row.Conflict.Length > 0 ? Theme.Bad : Theme.Accent, 1.5,
                    row.Order + ". " + row.ViewName + (row.Conflict.Length > 0 ? " - " + row.Conflict : string.Empty));
                // Views placed on every sheet are drawn but get no drag handlers.
                if (!row.EverySheet) Draggable(shape, row);
            }
        }

        private Rectangle Add(Box2 b, Brush fill, Brush stroke, double thickness, string tip) {
            var shape = new Rectangle {
                Width = Math.Max(1, b.Width * _scale), Height = Math.Max(1, b.Height * _scale),
                Fill = fill, Stroke = stroke, StrokeThickness = thickness, ToolTip = tip
            };
            Canvas.SetLeft(shape, (b.MinX - _bounds.MinX) * _scale);
            // Sheet Y grows upward and canvas Y grows downward, so the top offset is measured down
            // from the extent's MaxY. Example: with _bounds.MaxY 300 and scale 2, a box whose MaxY
            // is 250 gets top 100.
            Canvas.SetTop(shape, (_bounds.MaxY - b.MaxY) * _scale);
            _canvas.Children.Add(shape);
            return shape;
        }

        // Dragging moves the shape on screen; letting go hands the new corner to the window, which plans again.
        private void Draggable(Rectangle shape, PlacementRow row) {
            shape.Cursor = Cursors.SizeAll;
            // start and origin are shared by all three handlers and hold the pointer and the shape
            // position from the last button press.
            Point start = default, origin = default;
            shape.MouseLeftButtonDown += (_, e) => {
                start = e.GetPosition(_canvas);
                origin = new Point(Canvas.GetLeft(shape), Canvas.GetTop(shape));
                // Capture keeps move and release events coming to this shape after the pointer
                // leaves it. IsMouseCaptured then separates a drag in progress from stray moves,
                // and Handled stops the press from going further.
                shape.CaptureMouse();
                e.Handled = true;
            };
            shape.MouseMove += (_, e) => {
                if (!shape.IsMouseCaptured) return;
                var at = e.GetPosition(_canvas);
                Canvas.SetLeft(shape, origin.X + at.X - start.X);
                Canvas.SetTop(shape, origin.Y + at.Y - start.Y);
            };
            shape.MouseLeftButtonUp += (_, e) => {
                if (!shape.IsMouseCaptured) return;
                shape.ReleaseMouseCapture();
                var at = e.GetPosition(_canvas);
                // A press and release at the same point raises nothing.
                if (at == start) return;
                // Pixels become sheet units by dividing by _scale, with Y negated because the
                // canvas Y axis points down. Example: at scale 2, a drag of 10 right and 20 down
                // gives a delta of (5, -10).
                var delta = new Vec2((at.X - start.X) / _scale, -(at.Y - start.Y) / _scale);
                // The corner sent is the row's planned corner plus the delta, not the shape's
                // position on screen.
                ViewMoved?.Invoke(row.ViewId, new Vec2(row.Box.MinX, row.Box.MinY) + delta);
            };
        }
    }
}
