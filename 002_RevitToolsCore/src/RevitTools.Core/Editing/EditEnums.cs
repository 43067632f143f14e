namespace RevitTools.Core.Editing
{
    /// <summary>What a tool does with an element: edit it, or skip it and say why.</summary>
    public enum EditDecision { Edit, SkipOwnedByOther, SkipReloadLatest, SkipDeletedInCentral }

    /// <summary>Who holds an element of a workshared model.</summary>
    public enum Ownership { NotOwned, OwnedByMe, OwnedByOtherUser, NotWorkshared }

    /// <summary>How the element the person holds stands against central.</summary>
    public enum CentralState { InSync, UpdatedInCentral, DeletedInCentral, Unknown }

    /// <summary>What a planned change does.</summary>
    public enum PlanStatus { Change, Skipped, Refused }
}
