/*
 * Draws a horizontal row of step badges with labels, joined by short divider lines, and restyles
 * them to show progress. The constructor builds a badge, glyph and label for each step name, keeps
 * them in a list, and calls SetCurrent(0) so the first step starts out highlighted. SetCurrent
 * compares each entry's position with the given index to recolor it, and swaps its glyph for a
 * check mark or the step number, drawn as frozen text geometry from CenteredGlyph.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZalveRix.Ui.Hosting;
using Brushes = System.Windows.Media.Brushes;
using UserControl = System.Windows.Controls.Border;

namespace ZalveRix.Ui.Windows;

public sealed class StepGuide : UserControl
{
    /// <summary>
    /// Holds the parts that SetCurrent restyles, in step order, so entry i belongs to steps[i].
    /// </summary>
    private readonly List<(UserControl Badge, Path Glyph, TextBlock Label)> _steps = new();

    public StepGuide(params string[] steps)
    {
        Background = Theme.Background;
        BorderBrush = Theme.Divider;
        // The bottom divider line appears only in high contrast, where its thickness is 1 instead
        // of 0.
        BorderThickness = new Thickness(0, 0, 0, Theme.HighContrast ? 1 : 0);
        Padding = new Thickness(24, 0, 24, 16);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        for (var i = 0; i < steps.Length; i++)
        {
            // A connector goes before every step but the first, so n steps get n-1 connectors.
            if (i > 0)
            {
                row.Children.Add(new UserControl
                {
                    Width = 28,
                    Height = 1,
                    Background = Theme.Divider,
                    Margin = new Thickness(8, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            var glyph = new Path { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Stretch.None keeps the glyph at its text size instead of scaling it to fill the
            // 20x20 badge.
            glyph.Stretch = Stretch.None;
            glyph.UseLayoutRounding = false;
            var badge = new UserControl
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1.5),
                Child = glyph,
                VerticalAlignment = VerticalAlignment.Center
            };

            var label = new TextBlock
            {
                Text = steps[i],
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var cell = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            cell.Children.Add(badge);
            cell.Children.Add(label);
            row.Children.Add(cell);

            _steps.Add((badge, glyph, label));
        }

        Child = row;
        // With no steps, the list is empty and SetCurrent's loop does nothing.
        SetCurrent(0);
    }

    // Number or check mark at 11pt.
    private static Geometry Glyphs(string text) => CenteredGlyph(text, 11);

    // Glyph geometry shifted by its ink bounds and frozen.
    internal static Geometry CenteredGlyph(string text, double size)
    {
        Geometry geometry = new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            size,
            Brushes.Black,
            1.0).BuildGeometry(new Point(0, 0));
        Rect bounds = geometry.Bounds;
        // Text that leaves no ink, such as whitespace, has empty bounds that can't be used for an
        // offset.
        if (bounds.IsEmpty)
        {
            return Geometry.Empty;
        }
        (double dx, double dy) = GlyphCentering.Offset(
            bounds.X, bounds.Y, bounds.Width, bounds.Height,
            bounds.Width, bounds.Height);
        geometry.Transform = new TranslateTransform(dx, dy);
        geometry.Freeze();
        return geometry;
    }

    public void SetCurrent(int index)
    {
        // With four steps and index 2, steps 1 and 2 show a check in Good, step 3 shows "3" on
        // Accent with a bold label, and step 4 shows "4" on a transparent badge with a muted
        // label. An index past the end marks every step done, and a negative index leaves every
        // step pending.
        for (var i = 0; i < _steps.Count; i++)
        {
            (UserControl badge, Path glyph, TextBlock label) = _steps[i];
            var done = i < index;
            var current = i == index;

            badge.BorderBrush = done ? Theme.Good : current ? Theme.Accent : Theme.BorderStrong;
            badge.Background = done ? Theme.Good : current ? Theme.Accent : Brushes.Transparent;
            glyph.Fill = done || current ? Theme.OnAccent : Theme.Muted;
            string content = done ? "✓" : (i + 1).ToString(CultureInfo.InvariantCulture);
            // Each call builds a new geometry for every step, even if its content is unchanged.
            glyph.Data = Glyphs(content);

            // The check mark is only a drawn path with no text, so this name is what carries the
            // step number and done state to screen readers.
            AutomationProperties.SetName(badge, done ? $"Step {i + 1}, done" : $"Step {i + 1}");
            label.Foreground = current ? Theme.Text : Theme.Muted;
            label.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }
}
