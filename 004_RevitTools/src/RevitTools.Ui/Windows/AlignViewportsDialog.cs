using RevitTools.Core.Layout;
using RevitTools.Core.Placement;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RevitTools.Ui.Windows;

/// <summary>One sheet's viewports laid out on a small canvas, with the title block lines that cross the placement area in red.</summary>
internal static class SheetDiagram
{
    private static readonly Brush ExistingFill = Frozen(Color.FromRgb(213, 225, 219));
    private static readonly Brush NewFill = Frozen(Color.FromRgb(179, 220, 203));
    private static readonly Brush KeepOutFill = Frozen(Color.FromArgb(85, 179, 38, 30));
    private static readonly Brush Ink = Frozen(Color.FromRgb(15, 42, 46));
    private static readonly Brush Pine = Frozen(Color.FromRgb(31, 122, 108));
    private static readonly Brush Slate = Frozen(Color.FromRgb(79, 100, 102));
    private static readonly Brush Red = Frozen(Color.FromRgb(179, 38, 30));

    /// <summary>Build a small card for one sheet: its label and, when there is something to draw, a scaled picture.</summary>
    public static FrameworkElement Build(PlannedSheet sheet, double width = 420)
    {
        var card = new StackPanel { Margin = new Thickness(0, 0, 12, 12), Width = width };
        // A skipped sheet shows its reason. A sheet with nothing placed shows its reason, or
        // "nothing placed" when the reason is empty.
        string header = sheet.Label + (sheet.Skipped ? " - " + sheet.Reason
                : sheet.Placements.Count == 0 ? " - " + (sheet.Reason.Length > 0 ? sheet.Reason : "nothing placed")
                : " - " + PlacerText.Views(sheet.Placements.Count));
        card.Children.Add(new TextBlock
        {
            Text = header, FontWeight = FontWeights.SemiBold, Foreground = sheet.Skipped
                ? Theme.Muted : sheet.New ? Theme.Accent : Theme.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
        });

        // What the picture shows and how big, from everything that is placed and everything that is there, plus the area itself.
        var boxes = new List<Box2>(sheet.Existing.Count + sheet.Placements.Count + 1) { sheet.Area };
        // The title block counts toward the extent, so it is drawn whole even where it reaches
        // past the area.
        if (sheet.TitleBlockBox is Box2 tb)
        {
            boxes.Add(tb);
        }

        boxes.AddRange(sheet.Existing.Select(e => e.Box));
        boxes.AddRange(sheet.Placements.Select(p => p.Box));
        var bounds = new Box2(boxes.Min(b => b.MinX), boxes.Min(b => b.MinY), boxes.Max(b => b.MaxX), boxes.Max(b => b.MaxY));
        // boxes always holds the area, so Min and Max have input. A flat or empty extent would
        // make the scale divide by zero, so the card keeps only its header.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return card;
        }

        // Scale is set by the card width and the height follows the aspect ratio. A bounds of 2.8
        // by 1.9 at width 420 gives scale 150 and a canvas 285 high.
        double scale = width / bounds.Width;
        var canvas = new Canvas { Width = width, Height = bounds.Height * scale, Background = Brushes.White, ClipToBounds = true, Opacity = sheet.Skipped ? 0.5 : 1 };

        // The sheet's fixed furniture: the title block box, and the title block's own lines, red where one crosses
        // the placement area.
        if (sheet.TitleBlockBox is Box2 tbBox)
        {
            Add(tbBox, null, Ink, 1.5, null, string.Empty, "Title block");
        }

        foreach (var line in sheet.TitleBlockLines)
        {
            // Lines shorter than this first threshold are never marked as clashes. Only the longer
            // lines that cross inside the placement area, within the two tolerances, are drawn
            // thicker and in red.
            bool clash = line.Length >= 0.0104166666666666666 && line.CrossesInside(sheet.Area, 0.0008333333333333334, 8.333333333333333e-05);
            // Line ends use the same flip and offset as ToRect, so the lines sit on the boxes.
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = (line.A.X - bounds.MinX) * scale, Y1 = (bounds.MaxY - line.A.Y) * scale,
                X2 = (line.B.X - bounds.MinX) * scale, Y2 = (bounds.MaxY - line.B.Y) * scale, Stroke = clash ? Red : Slate, StrokeThickness = clash ? 1.5 : 0.75, IsHitTestVisible = false });
        }

        // The keep-out rules' zones, filled in translucent red.
        foreach ((string name, Box2 box) in sheet.KeepOuts)
        {
            Add(box, KeepOutFill, Red, 1, null, name, "Keep-out zone: " + name);
        }

        // The area the move puts things into, dashed.
        Add(sheet.Area, null, Pine, 1, new DoubleCollection { 4, 3 }, string.Empty, "Placement area " + sheet.Area.SizeText());

        // What is already there, never moved.
        foreach (var existing in sheet.Existing)
        {
            Add(existing.Box, ExistingFill, Slate, 1, null, existing.Name, "Already on the sheet (never moved): " + existing.Name);
        }

        // What the move would put there, numbered in placement order.
        foreach (var p in sheet.Placements)
        {
            // Canvas children paint in insertion order, so placements are added last and draw over
            // everything else.
            Add(p.Box, NewFill, Pine, 1.5, null, p.Order.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + p.ViewName,
                p.Order.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + p.ViewName + " (" + PlacerText.Kind(p.Kind)
                    + (p.EverySheet ? ", on every sheet" : string.Empty) + "), row " + p.Row + ", " + p.Box.SizeText() + ", top left " + p.TopLeft);
        }

        card.Children.Add(new Border { BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(0), Child = canvas });
        return card;

        // A box scaled to the canvas, with an optional little caption in its top left corner.
        void Add(Box2 b, Brush? fill, Brush stroke, double thickness, DoubleCollection? dash, string text, string tip)
        {
            Rect r = ToRect(b);
            var shape = new System.Windows.Shapes.Rectangle { Width = r.Width, Height = r.Height, Fill = fill, Stroke = stroke, StrokeThickness = thickness,
                StrokeDashArray = dash, ToolTip = tip.Length > 0 ? tip : null };
            Canvas.SetLeft(shape, r.X);
            Canvas.SetTop(shape, r.Y);
            canvas.Children.Add(shape);
            // Captions go only in boxes at least 14 by 10 pixels. This also keeps the label's
            // Width and MaxHeight positive.
            if (text.Length > 0 && r.Width >= 14 && r.Height >= 10)
            {
                var label = new TextBlock { Text = text, FontSize = 9, Foreground = Ink, Width = r.Width - 4, TextWrapping = TextWrapping.Wrap, MaxHeight = r.Height - 2, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false };
                Canvas.SetLeft(label, r.X + 2);
                Canvas.SetTop(label, r.Y + 1);
                canvas.Children.Add(label);
            }
        }

        // Sheet Y grows upward and canvas Y grows downward, so a box's top edge is measured down
        // from bounds.MaxY. With bounds MinX 0 and MaxY 2 at scale 200, a box at MinX 0.5 and MaxY
        // 1.5 lands at left 100, top 100. Sizes are kept to at least 1 pixel so zero-width boxes
        // stay visible.
        Rect ToRect(Box2 b) => new(
            (b.MinX - bounds.MinX) * scale,
            (bounds.MaxY - b.MaxY) * scale,
            Math.Max(1, b.Width * scale), Math.Max(1, b.Height * scale));
    }

    /// <summary>A brush that can be shared between shapes, frozen so WPF never complains it could change.</summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush can be shared by every shape and window, and used on any thread.
        brush.Freeze();
        return brush;
    }
}

/// <summary>One row of the standard: what it is, what kind, and where it is allowed to go.</summary>
internal sealed class StandardRowView
{
    public string Item { get; set; } = string.Empty;

    public string Kind { get; set; } = string.Empty;

    public string Where { get; set; } = string.Empty;
}

/// <summary>One row of the move list: a matched viewport, and where it would end up.</summary>
internal sealed class MoveRowView
{
    public string Sheet { get; set; } = string.Empty;

    public string Item { get; set; } = string.Empty;

    public string WillMove { get; set; } = string.Empty;
}

/// <summary>One row of the conflict list.</summary>
internal sealed class IssueRowView
{
    public string Sheet { get; set; } = string.Empty;

    public string Item { get; set; } = string.Empty;

    public string Overlaps { get; set; } = string.Empty;

    public string By { get; set; } = string.Empty;
}
