using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Windows;

/// <summary>One action button: a word and what runs when it is chosen.</summary>
public sealed class NoticeAction
{
    /// <summary>The button's words, and what <see cref="Run"/> does when it is chosen.</summary>
    public NoticeAction(string label, System.Action run)
    {
        Label = label ?? throw new System.ArgumentNullException(nameof(label));
        Run = run ?? throw new System.ArgumentNullException(nameof(run));
    }

    /// <summary>The button's words.</summary>
    public string Label { get; }

    /// <summary>What the button does.</summary>
    public System.Action Run { get; }
}

/// <summary>The card's decisions as pure functions, so a test can check them without a window or a screenshot of one.</summary>
public static class NoticePolicy
{
    /// <summary>The card's greatest width; its text wraps at this width.</summary>
    public const double MaxWidth = 475;

    /// <summary>The card's corner radius.</summary>
    public const double Radius = 10;

    /// <summary>The diameter of each line's marker dot.</summary>
    public const double DotSize = 10;

    /// <summary>The gap between a dot and its text.</summary>
    public const double DotGap = 12;

    /// <summary>The heading's font size.</summary>
    public const double HeadingSize = 17;

    /// <summary>The body's font size.</summary>
    public const double BodySize = 15;

    /// <summary>The body's line height, as a multiple of its font size.</summary>
    public const double BodyLineHeight = 1.45;

    /// <summary>The size of the card's own link buttons.</summary>
    public const double LinkSize = 15;

    /// <summary>The heading of a licence card.</summary>
    public const string LicenseHeading = "Setwise for AutoCAD license";

    /// <summary>The closing line of a licence message.</summary>
    public const string LicenseEnding = "Enter a license key in About / License.";

    /// <summary>The size of the close button.</summary>
    public const double CloseSize = 28;

    /// <summary>A brief fade time, in seconds.</summary>
    public const int BriefSeconds = 5;

    /// <summary>The fade time of a clean conclusion with no lines, in seconds.</summary>
    public const int ShortSeconds = 4;

    /// <summary>The fade time of every other card, in seconds.</summary>
    public const int LongSeconds = 12;

    /// <summary>Steps are numbered only when there is more than one.</summary>
    public static bool NumberSteps(int steps) => steps > 1;

    /// <summary>The licence message with its closing line, added only when it is not already there.</summary>
    public static string LicenseBody(string text)
    {
        // A null text counts as empty, and the surrounding whitespace is trimmed before the check.
        var body = (text ?? string.Empty).Trim();
        // An ordinal, exact-case match against the closing line, so the ending is never added
        // twice.
        if (body.EndsWith(LicenseEnding, System.StringComparison.Ordinal)) { return body; }

        // "Trial ended." becomes "Trial ended. Enter a license key in About / License."; an empty
        // text becomes the ending alone. The literal is " " plus LicenseEnding; keep them equal.
        return body.Length == 0 ? LicenseEnding : body + " Enter a license key in About / License.";
    }

    /// <summary>The Copy button shows only on the kinds that stay: a notice that fades is gone before anyone would look for it.</summary>
    public static bool ShowsCopy(bool stays) => stays;

    /// <summary>The marker colour each kind wears (primary for progress, as designed).</summary>
    public static string DotColour(NoticeKind kind)
    {
        switch (kind)
        {
            case NoticeKind.Success: return "Good";
            case NoticeKind.Warning: return "Warning";
            case NoticeKind.Error: return "Bad";
            default: return "Primary";
        }
    }

    /// <summary>Warnings and errors stay open until dismissed; a clean conclusion fades.</summary>
    public static bool StaysOpen(NoticeKind kind) => kind == NoticeKind.Warning || kind == NoticeKind.Error;

    /// <summary>
    /// How long a card fades for: a success with no lines gets the short time, every other card the long one.
    /// </summary>
    public static int FadeSeconds(NoticeKind kind, int lineCount)
    {
        // Success with 0 lines fades in 4 seconds. Success with 2 lines, or any Warning or Error,
        // takes 12.
        return kind != NoticeKind.Success || lineCount != 0 ? LongSeconds : ShortSeconds;
    }

    /// <summary>
    /// The kind that steps recorded the outcome colours. Nothing succeeding at all is an error, something succeeding with
    /// problems left is a warning, and a conclusion whose steps all succeeded is a success.
    /// </summary>
    public static NoticeKind KindOf(bool ok, int succeeded)
    {
        // ok wins whatever succeeded says. Otherwise succeeded 3 gives Warning, and 0 or less
        // gives Error.
        if (ok) { return NoticeKind.Success; }
        return succeeded > 0 ? NoticeKind.Warning : NoticeKind.Error;
    }

    /// <summary>
    /// What copying a card puts on the clipboard: the title line, each non-blank line, and finally where the log is. A
    /// missing log path leaves its line out.
    /// </summary>
    public static string CopyText(string title, System.Collections.Generic.IEnumerable<string> lines, string logFile)
    {
        // The title line is always first; a null title becomes an empty line.
        var all = new System.Collections.Generic.List<string> { title ?? string.Empty };
        // A null list adds nothing; blank and whitespace-only lines are dropped.
        if (lines is not null) { all.AddRange(lines.Where(l => !string.IsNullOrWhiteSpace(l))); }
        if (!string.IsNullOrWhiteSpace(logFile)) { all.Add("Log: " + logFile); }
        // Joined with the platform's newline, with no trailing newline.
        return string.Join(System.Environment.NewLine, all);
    }
}

/// <summary>
/// Access keys that work without holding Alt: each button with text gets its letter from <see cref="AccessKeyPlan"/>.
/// </summary>
/// <remarks>
/// Presses with Alt held are left to WPF's own access key handling.
/// </remarks>
public static class AccessKeys
{
    /// <summary>Wire the Alt-less access keys into this window; call once after the content is built.</summary>
    public static void Attach(Window window)
    {
        AccessKeyManager.AddAccessKeyPressedHandler(window, (_, e) =>
        {
            // With Alt held, the press is left to WPF's own access key handling.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) { return; }
            if (!AccessKeyPlan.NeedsAlt(e.Key)) { return; }

            // Clearing the scope and target and marking the press handled keeps it from acting without Alt.
            e.Scope = null;
            e.Target = null;
            e.Handled = true;
        });

        // Assignment runs on every Loaded, after the content exists.
        window.Loaded += (_, _) => Assign(window);
    }

    /// <summary>Gives each button with text in the window its access letter, on every load.</summary>
    private static void Assign(Window window)
    {
        var buttons = new List<Button>();
        Collect(window, buttons);

        // The cast holds because Collect only keeps buttons whose content is a non-empty string.
        // The loop assumes Assign returns one key per button, in the same order.
        IReadOnlyList<string> keys = AccessKeyPlan.Assign(buttons.Select(static b => (string)b.Content).ToList());
        for (var index = 0; index < buttons.Count; index++)
        {
            buttons[index].Content = keys[index];
        }
    }

    private static void Collect(DependencyObject parent, List<Button> buttons)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent))
        {
            // A button with text is taken and not searched further. A button with other content is
            // searched like any element.
            if (child is Button button && button.Content is string text && text.Length > 0)
            {
                buttons.Add(button);
            }
            else if (child is DependencyObject element)
            {
                Collect(element, buttons);
            }
        }
    }
}
