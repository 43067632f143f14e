namespace ZalveRix.Ui.Licensing;

/// <summary>Where a licence check is made; the lease and trial reminders come only at a command.</summary>
public enum LicenseCheckPoint
{
    /// <summary>Before a command runs: the one point that starts the trial and gives the once-a-day reminders.</summary>
    Command,

    /// <summary>The ribbon and the plug-in's start: only looks at the status already known, never starts a trial.</summary>
    Ribbon,
}

/// <summary>The licence check the plug-in's points consult (<see cref="License.Current"/>).</summary>
public interface ILicenseCheck
{
    LicenseResult Check(LicenseCheckPoint point, string feature);
}
