/*
 * Gives the wording of the licence popups and of a command that stopped. Each licence question has
 * the same shape: a "Do" button that goes ahead, a "Keep" button, and Keep as the cancel id, so
 * closing the popup never goes ahead.
 */
namespace ZalveRix.Ui.Hosting;

/// <summary>The wording of the licence popups and of a command that stopped. "Do" is the id that goes ahead.</summary>
public static class PopupTexts
{
    /// <summary>
    /// Callers compare the answer with this id; any other answer means nothing is done.
    /// </summary>
    public const string DoId = "Do";
    public const string KeepId = "Keep";

    /// <summary>
    /// The folder is only shown in the text; the button is marked destructive.
    /// </summary>
    public static PopupMessage RemoveLicense(string folder)
        => new PopupMessage(PopupKind.Question, "Remove your license file?",
                "The license file in " + folder + " is deleted from this computer. Setwise for AutoCAD then runs on the trial while it lasts, or asks for a license. Your order email has the key to add it again.")
            .Button(DoId, "Remove license file", PopupRole.Destructive)
            .Button(KeepId, "Keep it")
            .Cancel(KeepId);

    /// <summary>
    /// The product and site names are only placed in the text.
    /// </summary>
    public static PopupMessage MoveLicense(string product, string site)
        => new PopupMessage(PopupKind.Question, "Move this license to another computer?",
                product + " asks " + site + " to release this computer. The license stops working here, and you can activate it on another computer with the same license key. Up to 2 moves in 12 months.")
            .Button(DoId, "Release this computer", PopupRole.Destructive)
            .Button(KeepId, "Keep it here")
            .Cancel(KeepId);

    /// <summary>
    /// Here the going-ahead button is the recommended one, not destructive, since going offline
    /// keeps the licence working.
    /// </summary>
    public static PopupMessage ConvertToOffline(string product, string site, string support)
        => new PopupMessage(PopupKind.Question, "Switch to an offline license?",
                product + " asks " + site + " for an offline license file for this computer and installs it in place of the online license. It never needs a check-in; moving it to another computer then goes through " + support + ".")
            .Button(DoId, "Switch to offline", PopupRole.Recommended)
            .Button(KeepId, "Stay online")
            .Cancel(KeepId);

    /// <summary>A command that stopped on an exception: what it was, the reason, and where the log is.</summary>
    public static PopupMessage Unexpected(string name, string message, string logFile)
        => PopupMessage.Ok(PopupKind.Error, name + " stopped because of an unexpected problem", message,
            "Details were written to " + logFile);
}
