using ZalveRix.Ui.Hosting;

namespace ZalveRix.Ui.Licensing;

/// <summary>
/// The licence dialogue in words, built once: its heading, message and two actions, to enter the licence key you
/// already have or to buy a licence and see the prices.
/// </summary>
public static class LicensePromptText
{
    /// <summary>The stable ids of the dialogue's actions.</summary>
    public const string EnterKeyId = "EnterKey";
    public const string BuyId = "Buy";
    public const string CloseId = "Close";

    /// <summary>The message heading. The AutoCAD plugin leads with what it is, as its window title does.</summary>
    public const string Heading = "Setwise for AutoCAD needs a license";

    /// <summary>The enter-a-key action and its hint.</summary>
    public const string EnterKey = "Enter license key";
    public const string EnterKeyHint = "Opens About / License, where you type the key from your order email and choose Activate.";

    /// <summary>Buying, about a page away.</summary>
    public const string Buy = "Buy a license";
    public const string BuyHint = "Opens velvifen.com/pricing in your browser.";

    /// <summary>The text fallback for when the browser does not open, and the message used when none is given.</summary>
    public const string BuyFallbackHeading = "The browser did not open";
    public const string BuyFallback = "Open velvifen.com/pricing in your browser to buy a license.";
    public const string Fallback = "Setwise for AutoCAD is not licensed on this computer.";

    /// <summary>
    /// The prompt built from the reason a check refused, with the two actions and Close.
    /// </summary>
    public static PopupMessage Popup(string? message)
    {
        return new PopupMessage(PopupKind.Warning, Heading, string.IsNullOrWhiteSpace(message) ? Fallback : message)
            .Link(EnterKeyId, EnterKey, EnterKeyHint, recommended: true)
            .Link(BuyId, Buy, BuyHint)
            .Button(CloseId, CloseId, PopupRole.Normal)
            .Cancel(CloseId);
    }
}
