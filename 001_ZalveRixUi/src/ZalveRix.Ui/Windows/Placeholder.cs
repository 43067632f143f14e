using System.Windows;
using System.Windows.Controls;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// A text box with a hint drawn inside it while the box is empty.
/// </summary>
public static class Placeholder
{
    /// <summary>Wraps a box so the hint sits at its left inside its control border.</summary>
    public static FrameworkElement Wrap(TextBox box, string text)
    {
        // The host takes over the box's margin, width and alignment. The box loses them and fills
        // the host, so the pair lays out where the box alone would have.
        var host = new Grid { Margin = box.Margin, Width = box.Width, HorizontalAlignment = box.HorizontalAlignment };
        box.Margin = new Thickness(0);
        box.ClearValue(FrameworkElement.WidthProperty);
        // The hint ignores clicks, so they reach the box under it.
        var hint = new TextBlock
        {
            Text = text,
            Foreground = Theme.Muted,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        box.TextChanged += (s, e) => hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Set once now too, because a box may already hold text.
        hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        host.Children.Add(box);
        // Added after the box, so it draws on top.
        host.Children.Add(hint);
        return host;
    }
}
