namespace RevitTools.Core.Styles
{
    /// <summary>Text note type or dimension type. The order is the order types are listed in.</summary>
    public enum StyleKind { Text, Dimension }

    /// <summary>Where a type stands against the standard. The order is the order the report counts them in.</summary>
    public enum StyleStatus { Standard, NonStandard, Unused }

    /// <summary>What a planned change to one instance does. The order is the order the report counts them in.</summary>
    public enum StyleChangeStatus { Change, Skipped, Refused }

    /// <summary>Why a type is proposed, in the order the report names them.</summary>
    public enum ProposalRule { IsStandard, SavedMapping, SavedLeaveAsIs, SameName, SameProperties, Closest, NoCandidate, UserChoice, UserLeaveAsIs }

    /// <summary>What copying a standard type into the model does.</summary>
    public enum CopyInAction { Copy, SkipExists, NotInSource }
}
