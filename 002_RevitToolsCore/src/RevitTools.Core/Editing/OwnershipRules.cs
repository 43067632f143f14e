namespace RevitTools.Core.Editing
{
    /// <summary>
    /// What a tool does with an element in a workshared model. A person's own
    /// checkout and a free element are the only ones it may set; somebody else's
    /// work is skipped and reported; an element the person holds but that has
    /// since changed or gone in central is skipped until reloaded.
    /// </summary>
    public static class OwnershipRules
    {
        public static EditDecision Decide(Ownership ownership, CentralState central)
        {
            // A free element is edited whatever its central state. The central checks apply only
            // to elements the person holds.
            if (ownership == Ownership.NotOwned) return EditDecision.Edit;
            if (ownership == Ownership.OwnedByOtherUser) return EditDecision.SkipOwnedByOther;
            // we own it, but the version we own is no longer the central version
            if (central == CentralState.DeletedInCentral) return EditDecision.SkipDeletedInCentral;
            if (central == CentralState.UpdatedInCentral) return EditDecision.SkipReloadLatest;
            // The person's own checkout, still current in central, may be set.
            return EditDecision.Edit;
        }

        public static string Reason(EditDecision decision, string owner)
        {
            switch (decision)
            {
                case EditDecision.SkipOwnedByOther:
                    // A blank owner name reads as "another user".
                    return "Skipped: owned by " + (string.IsNullOrWhiteSpace(owner) ? "another user" : owner);
                case EditDecision.SkipReloadLatest:
                    return "Skipped: Reload latest first";
                case EditDecision.SkipDeletedInCentral:
                    return "Skipped: deleted in central";
                // Edit, or any other decision, has no reason text.
                default:
                    return string.Empty;
            }
        }
    }
}
