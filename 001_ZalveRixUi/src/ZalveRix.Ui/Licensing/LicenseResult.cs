namespace ZalveRix.Ui.Licensing;

/// <summary>The answer of one check: whether the point may go ahead, the ready-made message when it may not, and a once-a-day reminder text when one is due.</summary>
public sealed class LicenseResult
{
    /// <summary>
    /// A notice is set only through AllowWithNotice; every other result has none.
    /// </summary>
    private LicenseResult(bool allowed, string? message, string? notice = null)
    {
        Allowed = allowed;
        Message = message;
        Notice = notice;
    }

    /// <summary>True when the command may run.</summary>
    public bool Allowed { get; }

    /// <summary>The ready-made explanation for the command line when the command is not allowed; null when it is.</summary>
    public string? Message { get; }

    /// <summary>An optional once-a-day reminder (a lease about to run out), for the host to print once. Null at almost every check.</summary>
    public string? Notice { get; }

    /// <summary>The once-a-day trial reminder due at a command run; null when none is.</summary>
    public string? TrialReminder { get; private set; }

    /// <summary>Sets the trial reminder and returns this result.</summary>
    public LicenseResult WithTrialReminder(string? reminder)
    {
        // This changes the instance itself rather than a copy. Every factory call makes a new
        // result, so one check's reminder never reaches another.
        TrialReminder = reminder;
        return this;
    }

    /// <summary>Allows the point, optionally with a short message shown to the user (the trial's days left use one).</summary>
    public static LicenseResult Allow(string? message = null) => new(true, message);

    /// <summary>Allows the point with a once-a-day notice for the host to show; null understood.</summary>
    public static LicenseResult AllowWithNotice(string? notice) => new(true, null, notice);

    /// <summary>Blocks the point; the message explains what to do.</summary>
    public static LicenseResult Deny(string message) => new(false, message);
}

/// <summary>
/// Allows everything without reading anything: the test double.
/// </summary>
public sealed class PermissiveLicenseCheck : ILicenseCheck
{
    /// <inheritdoc/>
    public LicenseResult Check(LicenseCheckPoint point, string feature) => LicenseResult.Allow();
}
