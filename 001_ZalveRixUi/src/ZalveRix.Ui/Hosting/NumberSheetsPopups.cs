namespace ZalveRix.Ui.Hosting;

/// <summary>
/// The messages the drawing numbering review dialog puts up itself, kept apart from the window so the
/// choices can be checked without standing up a popup.
/// </summary>
public static class NumberSheetsPopups
{
    /// <summary>
    /// The same string serves as the id and the label.
    /// </summary>
    public const string ApplyId = "Apply";
    public const string BackId = "Back";

    /// <summary>
    /// Go back is both default and cancel, so Enter and Escape both leave without applying. Apply
    /// needs a click.
    /// </summary>
    public static PopupMessage ApplyConfirm(string heading, string text)
        => new PopupMessage(PopupKind.Question, heading, text)
            .Button(ApplyId, ApplyId)
            .Button(BackId, "Go back")
            .Default(BackId).Cancel(BackId);
}
