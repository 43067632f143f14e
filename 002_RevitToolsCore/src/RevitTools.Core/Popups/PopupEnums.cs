namespace RevitTools.Core.Popups
{
    /// <summary>What a popup is about: the dot it shows and whether it has a Copy.</summary>
    public enum PopupKind { Info, Question, Good, Warning, Error }

    /// <summary>How a popup button is drawn and answered.</summary>
    public enum PopupButtonRole { Normal, Recommended, CarefulRecommended, Destructive, Cancel }

    /// <summary>What a result notice says: how long it stays and whether it has a Copy.</summary>
    public enum NoticeKind { Done, DoneWithNotes, Problem, License }
}
