namespace RevitTools.Core.Licensing
{
    /// <summary>The check licensed commands ask before they run; License.Current holds the one in use.</summary>
    public interface ILicenseCheck
    {
        LicenseResult Check(LicenseCheckPoint point, string feature);
    }

    /// <summary>
    /// Where a check is asked. Only RibbonLoaded (the add-in's start) peeks without starting the
    /// trial; every other point is a tool about to run or to change the model, and starts it.
    /// </summary>
    public enum LicenseCheckPoint
    {
        RibbonLoaded,
        ToolStart,
        Ready,
        Run,
        Execute,
        BeforeRunReport,
        Apply,
    }

    /// <summary>Reads this computer's MachineGuid.</summary>
    public interface IMachineIdSource
    {
        string ReadMachineGuid();
    }

    /// <summary>How the add-in is allowed to run.</summary>
    public enum LicenseMode
    {
        Licensed,
        Trial,
        NotLicensed,
    }

    /// <summary>What the license bought. The names are written into license files (lower case).</summary>
    public enum LicenseEdition
    {
        Standard,
        Founding,
        Firm,
        Site,
        Trial,
        Complimentary,
    }

    /// <summary>What a check of license text found. Only Valid allows commands.</summary>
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
