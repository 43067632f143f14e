using System.Windows;
using System.Windows.Controls;

namespace ZalveRix.Ui.Windows;

/// <summary>The coral cue a window gives the part to set up first, at its first run.</summary>
public static class SetupCue
{
    /// <summary>The part framed in the coral edge.</summary>
    public static FrameworkElement AtFirstRun(FrameworkElement part) => new Border
    {
        BorderBrush = Theme.Coral, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10),
        Background = Theme.CoralWash, Padding = new Thickness(8), Child = part,
    };

    /// <summary>The line that says what to do first.</summary>
    public static UIElement First(string text) => new TextBlock
    {
        Text = text, Foreground = Theme.Coral, FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4),
    };
}
