using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZalveRix.Ui.Hosting;

/// <summary>
/// One button in a popup.
/// </summary>
public sealed class PopupButton
{
    public PopupButton(string id, string label, PopupRole role = PopupRole.Normal)
    {
        // The id is required. A null or empty label falls back to showing the id.
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Label = string.IsNullOrEmpty(label) ? id : label;
        Role = role;
    }

    public string Id { get; }
    public string Label { get; }
    public PopupRole Role { get; }
}

/// <summary>
/// A choice the user picks as well as reads: “Add your own schedule and link to it.”
/// </summary>
public sealed class PopupLink
{
    public PopupLink(string id, string text, string? note = null, bool recommended = false)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        // Null texts become empty, so Problems can search every text without null checks.
        Text = text ?? string.Empty;
        Note = note ?? string.Empty;
        Recommended = recommended;
    }

    public bool Recommended { get; }
    public string Id { get; }
    public string Text { get; }
    public string Note { get; }
}

/// <summary>
/// What to show in a popup. Build it, then ask the popup to present it.
/// </summary>
public sealed class PopupMessage
{
    public PopupMessage(PopupKind kind, string heading, string? text = null, string? details = null)
    {
        Kind = kind;
        Heading = heading ?? string.Empty;
        Text = text ?? string.Empty;
        Details = details ?? string.Empty;
    }

    public PopupKind Kind { get; }
    public string Heading { get; }
    public string Text { get; }
    public string Details { get; }
    public List<PopupLink> Links { get; } = new List<PopupLink>();
    public List<PopupButton> Buttons { get; } = new List<PopupButton>();
    /// <summary>
    /// Empty means none was asked for. The rules test Length &gt; 0.
    /// </summary>
    public string DefaultId { get; set; } = string.Empty;
    public string CancelId { get; set; } = string.Empty;

    public PopupMessage Button(string id, string label, PopupRole role = PopupRole.Normal)
    {
        Buttons.Add(new PopupButton(id, label, role));
        return this;
    }

    public PopupMessage Link(string id, string text, string? note = null, bool recommended = false)
    {
        Links.Add(new PopupLink(id, text, note, recommended));
        return this;
    }

    public PopupMessage Cancel(string id) { CancelId = id; return this; }
    public PopupMessage Default(string id) { DefaultId = id; return this; }

    /// <summary>A popup with a single OK button.</summary>
    public static PopupMessage Ok(PopupKind kind, string heading, string? text = null, string? details = null)
    {
        // "OK" serves as both the id and the label.
        return new PopupMessage(kind, heading, text, details).Button(OkId, OkId);
    }

    /// <summary>The buttons that will actually be shown, in order.</summary>
    public IReadOnlyList<PopupButton> ShownButtons
    {
        // The fallbacks are new arrays on every read, so compare buttons by Id, never by
        // reference.
        get
        {
            // Any explicit button replaces both fallbacks.
            if (Buttons.Count > 0) return Buttons;
            // No buttons: Close when there are links, otherwise OK.
            return Links.Count > 0
                ? new[] { new PopupButton(CancelId.Length > 0 ? CancelId : CloseId, CloseId) }
                : new[] { new PopupButton(OkId, OkId) };
        }
    }

    public const string OkId = "OK";
    public const string CloseId = "Close";

    /// <summary>Every id the host may answer with, links included.</summary>
    public IReadOnlyList<string> AnswerIds => Links.Select(l => l.Id).Concat(ShownButtons.Select(b => b.Id)).ToList();
}

/// <summary>
/// The shared rules of every popup, as pure functions so they can be checked without opening a window.
/// </summary>
public static class PopupRules
{
    public const double NarrowWidth = 460;
    public const double WideWidth = 540;

    public static double Width(PopupMessage message)
    {
        // Wide with three or more shown buttons, or with any link.
        bool wide = message.ShownButtons.Count >= 3 || message.Links.Count > 0;
        return wide ? WideWidth : NarrowWidth;
    }

    /// <summary>Destructive buttons (Stop) must never be the default.</summary>
    public static bool IsDestructive(PopupMessage message) =>
        message.ShownButtons.Any(b => b.Role == PopupRole.Destructive);

    /// <summary>Escape gives level by default: the cancel button when there is one.</summary>
    public static string CancelId(PopupMessage message)
    {
        // A CancelId that was set explicitly wins as is, without being matched against the shown
        // answers.
        if (message.CancelId.Length > 0) return message.CancelId;
        var buttons = message.ShownButtons;
        // A single button is the cancel answer even when it is destructive.
        if (buttons.Count == 1) return buttons[0].Id;
        // Known cancel words first, then the last button that is not destructive.
        foreach (var word in CancelWords)
            if (buttons.Any(b => b.Id == word && b.Role != PopupRole.Destructive)) return word;
        // Falls back to the last button that is not destructive.
        var close = buttons.LastOrDefault(b => b.Role != PopupRole.Destructive);
        if (close != null) return close.Id;
        if (buttons.Count > 0) return buttons[buttons.Count - 1].Id;
        return message.Links.Count > 0 ? message.Links[message.Links.Count - 1].Id : PopupMessage.OkId;
    }

    /// <summary>
    /// Order matters. With "No" and "Close" both shown, "No" is picked. A destructive "Stop" is
    /// passed over.
    /// </summary>
    static readonly string[] CancelWords = { "Cancel", "No", "Close", "OK", "Stop", "NotNow" };

    /// <summary>Where the default button sits. Destructive buttons are never the default.</summary>
    public static string DefaultId(PopupMessage message)
    {
        var answers = message.AnswerIds;
        var buttons = message.ShownButtons;
        // DefaultId is honoured only when it names a shown button or a link.
        string asked = message.DefaultId.Length > 0 && answers.Contains(message.DefaultId)
            ? message.DefaultId : string.Empty;
        // The destructive case is checked first, so no later rule puts the default on a
        // destructive button when another answer exists.
        if (IsDestructive(message))
        {
            if (asked.Length > 0 && !Destructive(asked)) return asked;
            string cancel = CancelId(message);
            if (!Destructive(cancel)) return cancel;
            return answers.FirstOrDefault(id => !Destructive(id)) ?? cancel;
        }
        // With links, the recommended link decides, otherwise the cancel answer. A DefaultId
        // naming a button is ignored here.
        if (message.Links.Count > 0) return RecommendedLink(message) ?? CancelId(message);
        // A button with the Recommended role beats the DefaultId that was asked for.
        var recommended = buttons.FirstOrDefault(b => b.Role == PopupRole.Recommended);
        if (recommended != null) return recommended.Id;
        if (asked.Length > 0) return asked;
        return buttons.Count > 0 ? buttons[0].Id : PopupMessage.OkId;

        // Only buttons are checked, so a link id never counts as destructive.
        bool Destructive(string id) => buttons.Any(b => b.Id == id && b.Role == PopupRole.Destructive);
    }

    /// <summary>The link a menu opens on: the recommended one, otherwise the one named by DefaultId, and none when there is no such link.</summary>
    public static string? RecommendedLink(PopupMessage message)
    {
        // The first flagged link wins. DefaultId counts only when it names a link.
        var flagged = message.Links.FirstOrDefault(l => l.Recommended)?.Id;
        if (flagged == null && message.DefaultId.Length > 0
            && message.Links.Any(l => l.Id == message.DefaultId)) flagged = message.DefaultId;
        return flagged;
    }

    /// <summary>Which button wears the CTA colour; none where a recommended link decides it instead.</summary>
    public static string? CoralId(PopupMessage message)
    {
        // No button gets the CTA colour when any shown button is destructive.
        if (IsDestructive(message)) return null;
        if (message.Links.Count > 0)
        {
            if (RecommendedLink(message) != null) return null;
            // A single button still gets the colour. Otherwise only a Recommended button does.
            return message.ShownButtons.Count == 1 ? message.ShownButtons[0].Id : message.ShownButtons.FirstOrDefault(b => b.Role == PopupRole.Recommended)?.Id;
        }
        if (message.ShownButtons.Count == 1) return message.ShownButtons[0].Id;
        return message.AnswerIds.Count >= 2 ? message.ShownButtons.FirstOrDefault(b => b.Role == PopupRole.Recommended)?.Id : null;
    }

    /// <summary>Warning and Error popups offer a copy button; Question and Success do not.</summary>
    public static bool ShowsCopy(PopupKind kind) => kind == PopupKind.Warning || kind == PopupKind.Error;

    /// <summary>A destructive question takes the warning colour; every other popup the colour of its kind.</summary>
    public static string DotColour(PopupMessage message)
        => message.Kind == PopupKind.Question && IsDestructive(message) ? "Warning" : DotColour(message.Kind);

    /// <summary>The colour name per kind.</summary>
    public static string DotColour(PopupKind kind) => kind switch
    {
        PopupKind.Success => "Good",
        PopupKind.Warning => "Warning",
        PopupKind.Error => "Bad",
        _ => "Primary",
    };

    /// <summary>The three things a copy button puts on the clipboard, heading first with a blank line under it.</summary>
    public static string CopyText(PopupMessage message) =>
        string.Join(Environment.NewLine + Environment.NewLine,
            new[] { message.Heading, message.Text, message.Details }.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>The phrasing rules, as reasons not found rather than “passed”, so a failure says what is wrong.</summary>
    public static IReadOnlyList<string> Problems(PopupMessage message)
    {
        // Each check adds its own entry. An empty list means nothing was found.
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(message.Heading)) problems.Add("no heading");
        else if (GenericHeadings.Any(g => string.Equals(g, message.Heading.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase)))
            problems.Add("generic heading \"" + message.Heading + "\"");
        var writing = new List<string> { message.Heading, message.Text, message.Details };
        writing.AddRange(message.Links.Select(l => l.Text));
        writing.AddRange(message.Links.Select(l => l.Note));
        // Uses ShownButtons, so fallback labels are checked too.
        writing.AddRange(message.ShownButtons.Select(b => b.Label));
        if (writing.Any(t => t.IndexOf('—') >= 0)) problems.Add("em dash");
        if (writing.Any(t => t.IndexOf('!') >= 0)) problems.Add("exclamation mark");
        // Labels are compared ignoring case, so "ok" and "cancel" still count as the pair.
        var labels = new HashSet<string>(message.ShownButtons.Select(b => b.Label), StringComparer.OrdinalIgnoreCase);
        if (labels.Count >= 2 && (labels.Contains("Yes") && labels.Contains("No") || labels.Contains("OK") && labels.Contains("Cancel")))
            problems.Add("Yes/No or OK/Cancel buttons");
        if (message.ShownButtons.Count(b => b.Role == PopupRole.Recommended) > 1) problems.Add("more than one recommended button");
        return problems;
    }

    public static readonly IReadOnlyList<string> GenericHeadings = new[]
    {
        "Please note", "Please confirm", "Something went wrong", "Error", "Warning", "Confirm",
    };

    /// <summary>
    /// Contrast ratio between two colours, by their relative luminance: (L₁ + 0.05) / (L₂ + 0.05) with L₁ the lighter.
    /// </summary>
    public static double Contrast(string hexA, string hexB)
    {
        // The argument order does not matter. White against black gives 1.05 / 0.05 = 21.
        double a = Luminance(hexA), b = Luminance(hexB);
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>The close mark's hover colours: the base red with white text when that reaches 4.5:1, otherwise the supplied hover and text colours.</summary>
    public static (string Hover, string Fore) CloseHover(string bad, string hover, string text) =>
        Contrast(bad, "#FFFFFF") >= 4.5 ? (bad, "#FFFFFF") : (hover, text);

    static double Luminance(string hex)
    {
        // Reads three two-digit hex pairs after any leading '#', as RRGGBB.
        string h = hex.TrimStart('#');
        double Channel(int i)
        {
            double c = int.Parse(h.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) / 255.0;
            // Undoes the gamma curve. For example, a channel of 0.5 becomes about 0.214.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        // 0, 2 and 4 are the string offsets of the red, green and blue pairs. The weights sum to
        // 1, so white gives 1.
        return 0.2126 * Channel(0) + 0.7152 * Channel(2) + 0.0722 * Channel(4);
    }
}
