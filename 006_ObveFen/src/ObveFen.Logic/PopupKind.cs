namespace ObveFen.Logic
{
    /// <summary>What a setup popup tells: its dot colour and whether it offers Copy follow from it.</summary>
    public enum PopupKind
    {
        Information,
        Question,
        Warning,
        Error,
        /// <summary>
        /// Values follow declaration order, so inserting a member shifts every value after it.
        /// </summary>
        Success,
    }
}
