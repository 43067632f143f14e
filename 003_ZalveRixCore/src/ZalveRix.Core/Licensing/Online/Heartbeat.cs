namespace ZalveRix.Core.Licensing.Online
{
    /// <summary>Tells whether the offline switch is set.</summary>
    public interface IOfflineSwitchSource
    {
        /// <summary><c>true</c> when the offline switch is set.</summary>
        bool IsSet();
    }

    /// <summary>What the person is warned about.</summary>
    public enum LeaseWarningKind
    {
        /// <summary>
        /// None is zero, so a warning that is never set means no warning.
        /// </summary>
        None,
        /// <summary>The offline switch is set.</summary>
        OfflineSwitch,
        /// <summary>This machine's check-ins are failing.</summary>
        CheckInFailing,
    }

    /// <summary>How an online command ended.</summary>
    public enum OnlineResultKind
    {
        /// <summary>Succeeded.</summary>
        Done,
        /// <summary>
        /// Only Done, NeedsUserName and the enum itself carry their own notes.
        /// </summary>
        NothingToDo,
        Refused,
        /// <summary>A user name is still needed.</summary>
        NeedsUserName,
        Unreachable,
        Disabled,
        Unusable,
    }
}
