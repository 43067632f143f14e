namespace ZalveRix.Ui.Hosting;

/// <summary>
/// Why a button is greyed when neither a paragraph nor the status row says so.
///
/// A control can be disabled without anything else looking wrong: the label is unchanged and the layout is
/// unchanged. These are the texts that say why.
/// </summary>
public static class GreyedOutTexts
{
    /// <summary>
    /// Each text names the step that turns the button on, then the case where it stays grey.
    /// </summary>
    public const string LinkMultiple = "Add workbooks with Add workbooks... first, and keep at least one ready schedule ticked in the Link column.";

    public const string MoveUp = "Pick a schedule in the list first. Move up stays grey for the one at the top.";

    public const string MoveDown = "Pick a schedule in the list first. Move down stays grey for the one at the bottom.";

    public const string RemoveRow = "Pick a schedule in the list first, then Remove takes it out of the list.";

    /// <param name="relink">True on the Relink page, where the button carries the new workbook to a task that already has one.</param>
    public static string Link(bool relink)
        => $"Choose an Excel workbook with Browse... first. {(relink ? "Relink" : "Link")} turns on when the preview shows the table; "
         + "if it stays grey, the preview or the line at the bottom says what to change.";

    /// <summary>The same rule with a Word document in place of the workbook.</summary>
    public static string WordNotes(bool relink)
        => $"Choose a Word document with Browse... first. {(relink ? "Relink" : "Link")} turns on when the preview shows the notes; "
         + "if it stays grey, the preview or the line at the bottom says what to change.";

    /// <summary>
    /// The program name appears twice. A null name leaves a gap in both places, because string
    /// concatenation treats null as empty.
    /// </summary>
    public static string EditNotes(string program)
        => "Change a note first. Write to " + program + " turns on when the notes here differ from " + program + "; "
         + "the text at the bottom says what is needed.";
}
