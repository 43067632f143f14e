using ZalveRix.Core.Licensing;
using ZalveRix.Core.Licensing.Online;
using ZalveRix.Ui.Diagnostics;

namespace ZalveRix.Ui.Licensing;

/// <summary>
/// The plugin's licence check, built from ZalveRix.Core.Licensing: it finds the Setwise for AutoCAD licence on this computer,
/// memorises the answer, and re-reads it after <see cref="Refresh"/>, so renewing or removing the file takes effect.
/// </summary>
/// <remarks>
/// The command points get the lease and trial reminders; the ribbon, which repaints on focus changes, only looks at the
/// status already known and never starts a trial.
/// </remarks>
public sealed class FileLicenseCheck : ILicenseCheck
{
    /// <summary>The sentence that names the place to add a licence and where to buy one.</summary>
    public const string WhereToAdd = "Choose Enter license key to open About / License (also on the Setwise tab) and activate with your license key, or Buy a license to see the prices.";

    /// <summary>
    /// Lazy service, the one shared by Status, CurrentStatus, the notices and the host's dialogue;
    /// created on first use.
    /// </summary>
    private readonly Func<LicenseService> _factory;
    private readonly Func<bool> _offline;
    private readonly Func<DateTime> _today;
    private readonly object _gate = new();
    private LicenseService? _service;
    private LicenseStatus? _status;
    /// <summary>
    /// _status is the full answer, which may start a trial; _peek only looks. Once _status is set,
    /// it always wins over _peek.
    /// </summary>
    private LicenseStatus? _peek;

    /// <summary>The real thing: the licence and state files on this computer, and online licensing with its off switch.</summary>
    public FileLicenseCheck()
        : this(LicenseService.CreateDefault)
    {
    }

    /// <summary>With the two side effects replaced, for a test: today's date and whether online licensing is off.</summary>
    /// <param name="factory">Makes the licence service (and so the file locations, which are fixed at construction).</param>
    /// <param name="offline">Whether online licensing is off; defaults to the environment switch.</param>
    /// <param name="today">Today; defaults to DateTime.Today.</param>
    public FileLicenseCheck(Func<LicenseService> factory, Func<bool>? offline = null, Func<DateTime>? today = null)
    {
        // Only the factory is required; the offline switch and the clock fall back to the
        // environment switch and DateTime.Today.
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _offline = offline ?? OfflineSwitch.IsSet;
        _today = today ?? (() => DateTime.Today);
    }

    /// <summary>The service the host's dialogue also talks to, so it can activate, deactivate and re-read without opening files itself.</summary>
    public LicenseService Service
    {
        get
        {
            lock (_gate)
            {
                // Made under the gate so that two threads asking at once still share a single
                // service.
                return _service ??= _factory();
            }
        }
    }

    /// <summary>Online licensing for this run: the client for this build's version, with the off switch and today's date.</summary>
    public OnlineLicensing Online
    {
        get
        {
            lock (_gate)
            {
                // Reading Service inside this lock is fine: C# lock is re-entrant on the same
                // thread.
                return _online ??= new OnlineLicensing(Service, new OnlineLicensingClient(Service.Build.VersionText), _offline, _today, Log.Info);
            }
        }
    }

    private OnlineLicensing? _online;

    /// <summary>This run's status, which logs the first answer once.</summary>
    public LicenseStatus Status
    {
        get
        {
            lock (_gate)
            {
                if (_status is not null) { return _status; }

                // Evaluate is the call that may start a trial; only this getter and Refresh lead
                // to it.
                _status = Service.Evaluate();
                // The full answer replaces any startup peek, so CurrentStatus stops returning the
                // older look.
                _peek = null;
                Log.Info("License: " + _status.Mode + " - " + _status.Headline + (_status.SourcePath is null ? string.Empty : " (" + _status.SourcePath + ")") + TestBuildNote());

                // A trial with nothing yet checked starts the first checking round now.
                if (_status.Mode == LicenseMode.Trial && _status.Verdict is null) { OnlineBackground.Current?.Poke(); }
                return _status;
            }
        }
    }

    /// <summary>
    /// The startup answer: the same status, but the trial is only looked at and not started. The command that follows is
    /// the one that starts the trial. If no command follows, nobody has used the plugin and no trial should have begun.
    /// </summary>
    public LicenseStatus CurrentStatus
    {
        get
        {
            lock (_gate)
            {
                // A full answer, once known, is returned even here, so the ribbon and the commands
                // agree.
                if (_status is not null) { return _status; }
                if (_peek is not null) { return _peek; }

                // Peek never starts a trial; it is asked at most once until Refresh or a full
                // answer clears it.
                _peek = Service.Peek();
                Log.Info("License (startup, trial not started by this): " + _peek.Mode + " - " + _peek.Headline + TestBuildNote());
                return _peek;
            }
        }
    }

    // A build without a build key accepts nobody's licence (LicenseService.AcceptsLicenses); the log says so.
    private string TestBuildNote() => Service.AcceptsLicenses ? string.Empty : " [UNKEYED TEST BUILD: licenses not accepted]";

    /// <summary>Clears the memorised answer, so the next one looks at the licence file afresh (after adding or removing it).</summary>
    public void Refresh()
    {
        lock (_gate)
        {
            // Only an answer that had already been evaluated is re-evaluated now. A peek is just
            // cleared, so a refresh never starts a trial nobody asked for.
            var answered = _status is not null;
            _status = null;
            _peek = null;
            if (answered) { _ = Status; }
        }
    }

    /// <inheritdoc/>
    public LicenseResult Check(LicenseCheckPoint point, string feature)
    {
        LicenseStatus status;
        try
        {
            // The ribbon repaints on focus changes, so it only ever looks at the status already known; the first answer is found here, once.
            status = point == LicenseCheckPoint.Ribbon ? CurrentStatus : Status;
        }
        catch (Exception ex)
        {
            // The safety net never blocks: a gate that crashed is treated as one that said nothing, and the work goes ahead.
            Log.Error("License check", ex);
            // A crash while finding the status allows the command rather than blocking it.
            return LicenseResult.Allow();
        }

        // Every mode other than Licensed and Trial falls to the default and is denied.
        switch (status.Mode)
        {
            case LicenseMode.Licensed:

                // Reminders are given at a drawing command, never in response to a mere repaint or focus change.
                return point == LicenseCheckPoint.Command
                    ? LicenseResult.AllowWithNotice(LeaseNotice(status)).WithTrialReminder(TrialReminder(status))
                    : LicenseResult.Allow();
            case LicenseMode.Trial:
                // The days-left message goes with every trial point; the daily reminder only with
                // a command.
                return LicenseResult.Allow("Setwise for AutoCAD trial: " + DaysLeft(status) + " left.").WithTrialReminder(point == LicenseCheckPoint.Command ? TrialReminder(status) : null);
            default:
                // The closing sentence matches WhereToAdd word for word; keep the two in step.
                return LicenseResult.Deny(feature + " needs a Setwise for AutoCAD license. " + status.Headline + "\n\nChoose Enter license key to open About / License (also on the Setwise tab) and activate with your license key, or Buy a license to see the prices.\n\nSchedules already drawn stay in your drawings and models.");
        }
    }

    /// <summary>The once-a-day trial reminder for a command run, or null when none is due.</summary>
    private string? TrialReminder(LicenseStatus status)
    {
        try
        {
            // Any failure here gives no reminder, so a reminder can never stop a command.
            var text = TrialNotice.TakeDaily(status, Service.Locations.OnlineStateFile, _today());
            if (text is not null) { Log.Info("License notice: " + text); }
            return text;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private string? LeaseNotice(LicenseStatus status)
    {
        // A licence without a lease date gets no lease notice.
        if (status.Data?.LeaseUntil is not { } lease) { return null; }

        bool offline;
        // If the off switch cannot be read, it counts as offline.
        try { offline = _offline(); }
        catch (Exception) { offline = true; }

        var text = LeaseWarning.TakeDaily(status, offline, Service.Locations.OnlineStateFile, _today());
        if (text is not null) { Log.Info("License notice: " + text); }
        return text;
    }

    /// <summary>
    /// The update notice for the answer already known: no first trial start. Null when it could not be read.
    /// </summary>
    public UpdateNoticeText? UpdateNoticeText()
    {
        // Uses CurrentStatus, not Status, so asking for the notice never starts a trial.
        try { return UpdateNotice.For(CurrentStatus, Service.Locations.OnlineStateFile, Service.Build); }
        catch (Exception ex)
        {
            Log.Error("Update notice", ex);
            return null;
        }
    }

    /// <summary>
    /// The About dialog's check for a newer version, on demand: the newest release fetched from the server. Never throws:
    /// a failure is one line and the running version.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            using var client = new OnlineLicensingClient(Service.Build.VersionText);
            // ConfigureAwait(true) resumes on the caller's synchronisation context, so the result
            // comes back to the dialog's thread.
            var (tested, latest) = await client.LatestAsync().ConfigureAwait(true);
            // The licence data comes from the last online verdict, when there is one.
            var result = UpdateCheck.Result(CurrentStatus?.Verdict?.File?.Data, latest, Service.Build, tested);
            Log.Info("Check for updates: " + result.Text);
            return result;
        }
        catch (Exception ex)
        {
            Log.Error("Check for updates", ex);
            // The fallback has no licence data, no latest release and an untested result, so it
            // only shows the running version.
            return UpdateCheck.Result(null, null, Service.Build, false);
        }
    }

    /// <summary>
    /// The lease wording for the band in every running drawing (LeaseWarning.For). No write, no first start; null when
    /// there is nothing to say.
    /// </summary>
    public string? LeaseWarningText()
    {
        try
        {
            bool offline;
            try { offline = _offline(); }
            catch (Exception) { offline = true; }
            // CurrentStatus again, so painting the band never starts a trial.
            return LeaseWarning.For(CurrentStatus, offline, Service.Locations.OnlineStateFile, _today());
        }
        catch (Exception ex)
        {
            Log.Error("Lease warning", ex);
            return null;
        }
    }

    private static string DaysLeft(LicenseStatus status)
    {
        // No trial information counts as zero days. For example, 1 gives "1 day", 0 gives "0 days"
        // and 5 gives "5 days".
        var days = status.Trial?.DaysLeft ?? 0;
        return days == 1 ? "1 day" : days + " days";
    }
}
