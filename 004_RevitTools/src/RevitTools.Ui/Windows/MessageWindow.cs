/*
 * Draws a modal WPF message window from a DialogSpec and returns the id of whatever the user
 * chose. Show hands the spec's buttons to PopupRules, which returns the button bar to draw and a
 * plan: width, default and cancel ids, highlighted and destructive ids, dot colour and whether to
 * offer Copy. The answer starts as the plan's cancel id. Every link and button click overwrites it
 * and closes the window, and ShowDialog blocks until then. Tell and Confirm are shortcuts that
 * fill a spec and call Show with no native owner handle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RevitTools.Core.Popups;

namespace RevitTools.Ui.Windows;

/// <summary>A command link of a message: the id it answers with, its text and a line under it.</summary>
public sealed class DialogChoice
{
    public DialogChoice(string id, string text, string? description)
    {
        Id = id;
        // Null text and description become empty strings because Show tests Description.Length to
        // decide whether to draw a link's second line.
        Text = text ?? string.Empty;
        Description = description ?? string.Empty;
    }

    public string Id { get; }
    public string Text { get; }
    public string Description { get; }
}

/// <summary>What one message says and offers, as <see cref="MessageWindow.Show"/> draws it.</summary>
public sealed class DialogSpec
{
    public string Title { get; set; } = ToolWindow.ProductName;
    public string Heading { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public PopupKind Kind { get; set; } = PopupKind.Info;
    /// <summary>
    /// Callers fill these get-only lists. Links become large command buttons inside the page, and
    /// Buttons pass through PopupRules.WithButtonBar before they are drawn.
    /// </summary>
    public List<DialogChoice> Links { get; } = new();
    public List<PopupButton> Buttons { get; } = new();
    /// <summary>The button Enter means when the rules leave the choice to the caller.</summary>
    public string DefaultId { get; set; } = string.Empty;
    /// <summary>
    /// Goes to PopupRules.Plan with the list of link ids, so the plan decides how a recommended
    /// link is treated.
    /// </summary>
    public string RecommendedLinkId { get; set; } = string.Empty;

    public void Add(string id, string label, PopupButtonRole role) => Buttons.Add(new PopupButton(id, label, role));
}

/// <summary>
/// The suite's message box: shows a <see cref="DialogSpec"/> by the <see cref="PopupRules"/> and answers with
/// the id of the link or button chosen; closing it or Escape answers the cancel id.
/// </summary>
public static class MessageWindow
{
    /// <summary>
    /// Confirm is true only when the answer equals DoId, so any other answer, including the cancel
    /// id left by closing the window, reads as false.
    /// </summary>
    private const string DoId = "Do", BackId = "Back";

    /// <summary>One piece of news with a Close button.</summary>
    public static void Tell(Window? owner, string heading, string text, PopupKind kind = PopupKind.Info, string? details = null)
        => Show(owner, IntPtr.Zero, new DialogSpec { Heading = heading, Text = text ?? string.Empty, Details = details ?? string.Empty, Kind = kind });

    /// <summary>A yes-or-no question: true when <paramref name="doLabel"/> was chosen.</summary>
    public static bool Confirm(Window? owner, string heading, string text, string doLabel, string backLabel,
        bool destructive = false, bool recommended = false, PopupKind kind = PopupKind.Question,
        string? product = null, string? details = null, bool carefulRecommended = false)
    {
        var spec = new DialogSpec
        {
            Title = product ?? ToolWindow.ProductName, Heading = heading, Text = text ?? string.Empty,
            Details = details ?? string.Empty, Kind = kind,
        };
        // Destructive outranks recommended: destructive true with recommended true still gives the
        // Destructive role.
        spec.Add(DoId, doLabel, destructive ? PopupButtonRole.Destructive
            : recommended ? PopupButtonRole.Recommended : PopupButtonRole.Normal);
        spec.Add(BackId, backLabel, carefulRecommended ? PopupButtonRole.CarefulRecommended : PopupButtonRole.Cancel);
        return Show(owner, IntPtr.Zero, spec) == DoId;
    }

    public static string Show(Window? owner, IntPtr ownerHandle, DialogSpec spec)
    {
        // The returned list, not spec.Buttons, is what gets planned and drawn, so ids added by the
        // rules can also be answered.
        var buttons = PopupRules.WithButtonBar(spec.Buttons);
        var plan = PopupRules.Plan(spec.Kind, buttons, spec.Links.Select(l => l.Id).ToList(), spec.DefaultId, spec.RecommendedLinkId);
        // Closing by the title bar or Escape never runs a click handler, so this initial value is
        // what Show returns in that case.
        string answer = plan.CancelId;
        var window = new Window
        {
            Title = spec.Title, Width = plan.Width, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
        };
        Theme.Apply(window);
        // A WPF owner counts only once it is loaded. Otherwise the native handle is used, and a
        // zero handle centres the window on the screen instead.
        if (owner is { IsLoaded: true }) { window.Owner = owner; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else
        {
            NativeWindows.SetOwner(window, ownerHandle);
            window.WindowStartupLocation = ownerHandle != IntPtr.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        }

        var page = new StackPanel { Margin = new Thickness(24, 20, 24, 8) };
        var heading = new DockPanel();
        var dot = new Ellipse { Width = 10, Height = 10, Fill = Dot(plan.Dot), Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(dot, Dock.Left);
        heading.Children.Add(dot);
        heading.Children.Add(new TextBlock { Text = spec.Heading, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        page.Children.Add(heading);
        if (spec.Text.Length > 0) page.Children.Add(new TextBlock { Text = spec.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(22, 8, 0, 0) });
        if (spec.Details.Length > 0)
            page.Children.Add(new TextBox { Text = spec.Details, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Foreground = Theme.Muted, Margin = new Thickness(22, 8, 0, 0) });
        foreach (var link in spec.Links)
        {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = link.Text, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (link.Description.Length > 0) text.Children.Add(new TextBlock { Text = link.Description, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap });
            // A link can take Enter when its id is the plan's default, the same test the bar
            // buttons use.
            var choice = Theme.Action(new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(22, 8, 0, 0), IsDefault = link.Id == plan.DefaultId });
            // C# gives each foreach iteration its own link variable, so each handler answers its
            // own link's id.
            choice.Click += (_, _) => { answer = link.Id; window.Close(); };
            page.Children.Add(choice);
        }

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in buttons)
        {
            var button = Theme.DialogButton(b.Label, b.Id == plan.CoralId, plan.DestructiveIds.Contains(b.Id));
            button.IsDefault = b.Id == plan.DefaultId;
            // IsCancel makes Escape press the button whose id is the plan's cancel id.
            button.IsCancel = b.Id == plan.CancelId;
            button.Click += (_, _) => { answer = b.Id; window.Close(); };
            bar.Children.Add(button);
        }
        UIElement? copy = null;
        // Copy sits beside the bar only when the plan asks for it, and it copies text without
        // closing the window.
        if (plan.ShowCopy)
        {
            var copyButton = Theme.SmallButton("Copy");
            copyButton.ToolTip = "Copies the message, to paste into an email to support.";
            copyButton.Click += (_, _) => ToolWindow.CopyText(PopupRules.CopyText(spec.Heading, spec.Text, spec.Details));
            copy = copyButton;
        }
        var root = new DockPanel();
        root.Children.Add(Theme.ButtonBar(bar, copy));
        // The page is added last, and a DockPanel fills its remaining space with its last child by
        // default.
        root.Children.Add(page);
        window.Content = root;
        // ShowDialog returns only after Close, so answer holds the final choice by the time it is
        // returned.
        window.ShowDialog();
        return answer;
    }

    /// <summary>
    /// Any kind not listed, such as Info or Question, gets the accent colour.
    /// </summary>
    private static Brush Dot(PopupKind kind) => kind switch
    {
        PopupKind.Good => Theme.Good,
        PopupKind.Warning => Theme.Warning,
        PopupKind.Error => Theme.Bad,
        _ => Theme.Accent,
    };
}
