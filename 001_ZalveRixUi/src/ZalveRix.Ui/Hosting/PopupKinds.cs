namespace ZalveRix.Ui.Hosting;

/// <summary>What a popup is about; it picks the dot colour and whether a copy button is offered.</summary>
public enum PopupKind
{
    Information,
    Question,
    Success,
    Warning,
    Error,
}

/// <summary>How a popup button weighs: a plain one, the one recommended (the CTA colour), or one that destroys.</summary>
public enum PopupRole
{
    Normal,
    Recommended,
    Destructive,
}
