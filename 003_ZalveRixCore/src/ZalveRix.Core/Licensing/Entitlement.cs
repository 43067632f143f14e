namespace ZalveRix.Core.Licensing
{
    /// <summary>Reads the id of this machine.</summary>
    public interface IMachineIdSource
    {
        string ReadMachineGuid();
    }

    /// <summary>How the install is allowed to run.</summary>
    public enum LicenseMode
    {
        /// <summary>The install has a valid license.</summary>
        Licensed,
        /// <summary>The install runs as a trial.</summary>
        Trial,
        /// <summary>No license, or a check that has not finished.</summary>
        NotLicensed,
    }

    /// <summary>Which side issued the license, so which key can check it.</summary>
    public enum KeyRole
    {
        /// <summary>
        /// Offline is zero, so a default role is Offline.
        /// </summary>
        Offline,
        Web,
    }

    /// <summary>
    /// What the license bought, so the gate can speak plainly.
    /// </summary>
    public enum LicenseEdition
    {
        /// <summary>
        /// Each value is set by hand, so reordering the names does not change the numbers. A new
        /// edition needs a number of its own.
        /// </summary>
        Standard = 0,
        Founding = 1,
        Firm = 2,
        Site = 3,
        Trial = 4,
        Complimentary = 5,
    }

    /// <summary>What a check of the license found.</summary>
    public enum LicenseState
    {
        Valid,
        UpdatesEnded,
        TrialFileExpired,
        OtherComputer,
        CheckInRequired,
        Invalid,
    }
}
