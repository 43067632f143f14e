/*
 * Builds and shows a modal popup from a PopupMessage and returns the id the user picked. A
 * coloured dot and heading come first, then the optional text and details, one button per link,
 * and the shown buttons in a bar, with a Copy button for some kinds. PopupRules choose the width,
 * default, cancel and coral ids. Each click stores its id and closes the window, and the answer is
 * read once ShowDialog returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZalveRix.Ui.Diagnostics;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows;

/// <summary>A popup with a window title other than the product's.</summary>
public sealed class DialogSpec
{
    /// <summary>
    /// A null message throws here, when the spec is built, not later when it is shown.
    /// </summary>
    public DialogSpec(PopupMessage message) => Message = message ?? throw new ArgumentNullException(nameof(message));

    public PopupMessage Message { get; }

    /// <summary>
    /// Set this to show another window title; the product's name is the default.
    /// </summary>
    public string Title { get; set; } = SetwiseWindow.ProductName;
}

/// <summary>
/// This product's message box: shows a <see cref="PopupMessage"/> by the <see cref="PopupRules"/> and answers with
/// the id of the link or button chosen; closing it or Escape answers the cancel id.
/// </summary>
public static class MessageWindow
{
    /// <summary>
    /// Wraps the message in a spec with the product's title.
    /// </summary>
    public static string Show(Window? owner, nint ownerHandle, PopupMessage message) => Show(owner, ownerHandle, new DialogSpec(message));

    public static string Show(Window? owner, nint ownerHandle, DialogSpec spec)
    {
        var message = spec.Message;
        // The answer starts as the cancel id, so closing by the X or Escape without a click
        // returns it.
        string answer = PopupRules.CancelId(message), defaultId = PopupRules.DefaultId(message), coral = PopupRules.CoralId(message);
        var window = new Window
        {
            Title = spec.Title, Width = PopupRules.Width(message), SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
        };
        Theme.Apply(window);
        // Without a WPF owner the window is centred on the native owner handle instead.
        if (owner != null) { window.Owner = owner; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else NativeWindows.CentreOnOwner(window, ownerHandle);
        AccessKeys.Attach(window);

        var page = new StackPanel { Margin = new Thickness(24, 20, 24, 8) };
        var heading = new DockPanel();
        var dot = new Ellipse { Width = 10, Height = 10, Fill = Dot(PopupRules.DotColour(message)), Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(dot, Dock.Left);
        heading.Children.Add(dot);
        heading.Children.Add(new TextBlock { Text = message.Heading, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        page.Children.Add(heading);
        // An empty text or empty details adds nothing; the details go in a read-only TextBox so
        // they can be selected.
        if (message.Text.Length > 0) page.Children.Add(new TextBlock { Text = message.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(22, 8, 0, 0) });
        if (message.Details.Length > 0)
            page.Children.Add(new TextBox { Text = message.Details, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Foreground = Theme.Muted, Margin = new Thickness(22, 8, 0, 0) });
        foreach (var link in message.Links)
        {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = link.Text, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (link.Note.Length > 0) text.Children.Add(new TextBlock { Text = link.Note, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap });
            // A link whose id is the default id answers Enter.
            var choice = Theme.Action(new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(22, 8, 0, 0), IsDefault = link.Id == defaultId });
            // Each click stores its own link's id, then closes.
            choice.Click += (s, e) => { answer = link.Id; window.Close(); };
            page.Children.Add(choice);
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in message.ShownButtons)
        {
            var button = Theme.Button(b.Label, b.Id == coral);
            button.IsDefault = b.Id == defaultId;
            // This runs before any click, so answer still holds the cancel id, and Escape presses
            // the matching button.
            button.IsCancel = b.Id == answer;
            button.Click += (s, e) => { answer = b.Id; window.Close(); };
            buttons.Children.Add(button);
        }
        UIElement? copy = null;
        // Only some kinds get the Copy button; the rule is PopupRules.ShowsCopy.
        if (PopupRules.ShowsCopy(message.Kind))
        {
            var copyButton = Theme.SmallButton("Copy");
            copyButton.ToolTip = "Copies the message, to paste into an email to support.";
            copyButton.Click += (s, e) =>
            {
                // Setting the clipboard can fail while another program holds it; the failure is
                // logged and the popup stays open.
                try { Clipboard.SetText(PopupRules.CopyText(message)); }
                catch (System.Runtime.InteropServices.COMException ex) { Log.Warn("The message could not be copied: " + ex.Message); }
            };
            copy = copyButton;
        }
        var root = new DockPanel();
        // The bar goes in before the page, so the page is the DockPanel's last child and takes the
        // space left.
        root.Children.Add(Theme.ButtonBar(buttons, copy));
        root.Children.Add(page);
        window.Content = root;
        // Blocks until a click or close has settled the answer.
        window.ShowDialog();
        return answer;
    }

    /// <summary>
    /// A colour name not matched here falls back to the accent brush.
    /// </summary>
    private static Brush Dot(string colour) => colour switch
    {
        "Good" => Theme.Good,
        "Warning" => Theme.Warning,
        "Bad" => Theme.Bad,
        _ => Theme.Accent,
    };
}
