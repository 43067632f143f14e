/*
 * Shows a small modal dialog with one text box prefilled with the current room name, and returns
 * the typed text through the static Ask, the only way to create it. Enter triggers Rename and
 * Escape triggers Cancel through IsDefault and IsCancel. Only Rename sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;
using Orientation = System.Windows.Controls.Orientation;

namespace ZalveRix.Ui.Windows;

/// <summary>
/// Asks for a room name.
/// </summary>
public sealed class NameWindow : Window
{
    private readonly TextBox _box;

    private NameWindow(Window? owner, string? current)
    {
        Title = "Setwise: Rename room";
        Theme.Apply(this, true);
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        _box = new TextBox
        {
            MinWidth = 320,
            MinHeight = 28,
            VerticalContentAlignment = VerticalAlignment.Center,
            Text = current ?? string.Empty,
        };

        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(Theme.Label("Room name"));
        stack.Children.Add(_box);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var cancel = Theme.Button("Cancel");
        cancel.IsCancel = true;
        var ok = Theme.Button("Rename", primary: true);
        ok.IsDefault = true;
        ok.Click += (_, __) => DialogResult = true;
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        stack.Children.Add(buttons);

        Content = stack;
        // Focus and select-all wait for Loaded so the box is on screen, and typing at once
        // replaces the old name.
        Loaded += (_, __) =>
        {
            _box.Focus();
            _box.SelectAll();
        };
    }

    public static string? Ask(Window owner, string? current)
    {
        var win = new NameWindow(owner, current);
        // Returns the text as typed, with no trimming, so an empty string can come back; null
        // means the dialog was cancelled or closed.
        return win.ShowDialog() == true ? win._box.Text : null;
    }
}
