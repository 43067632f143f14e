using System;
using System.Threading.Tasks;
using RevitTools.Core.Diagnostics;
using RevitTools.Core.Licensing.Online;

namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// The license check the tools use, backed by license files and a trial on this computer.
    /// </summary>
    /// <remarks>
    /// The status is evaluated once per tool run, at the first check of something that changes the
    /// model, so trial days left neither drain during a long session nor refill on the next open.
    /// Refresh forces a new reading.
    /// </remarks>
    public sealed class FileLicenseCheck : ILicenseCheck
    {
        /// <summary>
        /// Where to add a license key.
        /// </summary>
        public const string WhereToAdd = "Enter your license key in the About window (the About button on the Setwise tab).";

        private readonly Func<LicenseService> _factory;
        private readonly Func<bool> _offline;
        private readonly Func<DateTime> _today;
        private LicenseService _service;
        private LicenseStatus _status;

        /// <summary>A check over the default license service.</summary>
        public FileLicenseCheck()
            : this(LicenseService.CreateDefault)
        {
        }

        /// <summary>
        /// This one lock guards _service, _online, _status and _peek.
        /// </summary>
        private readonly object _gate = new object();

        public FileLicenseCheck(Func<LicenseService> factory, Func<bool> offline = null, Func<DateTime> today = null)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            // The offline switch and the date are injectable. The defaults are the real switch and
            // DateTime.Today.
            _offline = offline ?? OfflineSwitch.IsSet;
            _today = today ?? (() => DateTime.Today);
        }

        /// <summary>The service, built on first use.</summary>
        public LicenseService Service
        {
            get
            {
                lock (_gate)
                {
                    // The factory runs under the lock, at most once if it succeeds. If it throws,
                    // nothing is cached and the next access tries again.
                    return _service ?? (_service = _factory());
                }
            }
        }

        private OnlineLicensing _online;
        private LicenseStatus _peek;

        /// <summary>The online licensing decisions, built on first use.</summary>
        public OnlineLicensing Online
        {
            get
            {
                lock (_gate)
                {
                    // Reading Service here re-enters _gate, which C# lock allows on the same
                    // thread.
                    return _online ?? (_online = new OnlineLicensing(Service, new OnlineLicensingClient(
                        Service.Build.VersionText), _offline, _today, s => Log.Info(s)));
                }
            }
        }

        /// <summary>
        /// The status, evaluated once for this process. The first evaluation starts the trial; later
        /// ones come from memory. A trial with no verdict yet pokes the online background check.
        /// </summary>
        public LicenseStatus Status
        {
            get
            {
                lock (_gate)
                {
                    // Once evaluated, the same reading stands until Refresh, so trial days stay
                    // fixed for the process.
                    if (_status != null)
                    {
                        return _status;
                    }
                    // Evaluate may start the trial. The startup peek is superseded by this
                    // reading.
                    _status = Service.Evaluate();
                    _peek = null;
                    Log.Info("License: " + _status.Mode + " - " + _status.Headline + (_status.SourcePath != null
                        ? " (" + _status.SourcePath + ")" : string.Empty) + TestBuildNote());
                    // Only a trial without a verdict pokes the background check. When no
                    // background check is running, this does nothing.
                    if (_status.Mode == LicenseMode.Trial && _status.Verdict == null)
                    {
                        OnlineBackground.Current?.Poke();
                    }
                    return _status;
                }
            }
        }

        /// <summary>
        /// The status for what is about to start, evaluated at most once for this process. Unlike
        /// Status it never starts a trial: once Status has been evaluated, that reading is returned.
        /// </summary>
        public LicenseStatus CurrentStatus
        {
            get
            {
                lock (_gate)
                {
                    // An evaluated Status always takes precedence over a startup peek.
                    if (_status != null)
                    {
                        return _status;
                    }
                    if (_peek != null)
                    {
                        return _peek;
                    }
                    // Peek never starts a trial. It is cached so repeated startup reads cost one
                    // evaluation.
                    _peek = Service.Peek();
                    Log.Info("License (startup, trial not started by this): " + _peek.Mode + " - " + _peek.Headline + TestBuildNote());
                    return _peek;
                }
            }
        }

        private string TestBuildNote()
        {
            return Service.AcceptsLicenses ? string.Empty : " [UNKEYED TEST BUILD: licenses not accepted]";
        }

        /// <summary>Discards the cached reading; if the status had been evaluated, it is evaluated again now.</summary>
        public void Refresh()
        {
            lock (_gate)
            {
                // Re-evaluating only a reading that already existed keeps a Refresh before any
                // command from starting the trial.
                bool wasEvaluated = _status != null;
                _status = null;
                _peek = null;
                if (wasEvaluated)
                {
                    // Reading the property re-evaluates it. The nested lock is re-entrant.
                    _ = Status;
                }
            }
        }

        /// <inheritdoc />
        public LicenseResult Check(LicenseCheckPoint point, string feature)
        {
            LicenseStatus status;
            try
            {
                // Only RibbonLoaded uses the non-starting reading. Every other check point may
                // start the trial.
                status = point == LicenseCheckPoint.RibbonLoaded ? CurrentStatus : Status;
            }
            catch (Exception ex)
            {
                // The licensing machinery must never stop someone from getting their work done.
                Log.Error("License check", ex);
                return LicenseResult.Allow();
            }
            switch (status.Mode)
            {
                case LicenseMode.Licensed:
                    return LicenseResult.Allow();
                case LicenseMode.Trial:
                    return LicenseResult.Allow("Setwise trial: " + DaysLeft(status) + " left.");
                // Every mode other than Licensed and Trial is denied.
                default:
                    return LicenseResult.Deny(feature + " needs a Setwise license. " + status.Headline +
                        "\n\n" + WhereToAdd + "\n\nNothing already in your model changes.");
            }
        }

        /// <summary>
        /// The lease notice for a status with a lease date, at most once a day; null for every other
        /// status and on any failure.
        /// </summary>
        public string TakeLeaseNotice()
        {
            try
            {
                var status = Status;
                // A status without data or without a lease date gets no notice.
                if (status.Data?.LeaseUntil == null)
                {
                    return null;
                }
                // SafeOffline turns a failing offline switch into offline instead of an exception.
                var notice = LeaseWarning.TakeDaily(status, SafeOffline(), Service.Locations.OnlineStateFile, _today());
                if (notice != null)
                {
                    Log.Info("License notice: " + notice);
                }
                return notice;
            }
            catch (Exception ex)
            {
                Log.Error("License notice", ex);
                return null;
            }
        }

        /// <summary>
        /// The trial countdown notice, at most once a day while a trial is active; null otherwise
        /// and on any failure.
        /// </summary>
        public string TakeTrialNotice()
        {
            try
            {
                var status = Status;
                if (status.Mode != LicenseMode.Trial || status.Trial == null || !status.Trial.Active)
                {
                    return null;
                }
                var today = _today().Date;
                var state = OnlineState.Load(Service.Locations.OnlineStateFile);
                // Once the notice has been shown today, later calls return null until the date
                // changes. The saved state carries this across processes.
                if (state.TrialNoticeShown == today)
                {
                    return null;
                }
                state.TrialNoticeShown = today;
                // The state is saved before the text is built. If the save throws, the catch
                // returns null and no notice is shown.
                state.Save();
                var notice = TrialNoticeText(status.Trial);
                Log.Info("Trial notice: " + notice);
                return notice;
            }
            catch (Exception ex)
            {
                Log.Error("Trial notice", ex);
                return null;
            }
        }

        /// <summary>The trial countdown text: days left and the last day every feature works.</summary>
        public static string TrialNoticeText(TrialStatus trial)
        {
            if (trial == null)
            {
                throw new ArgumentNullException(nameof(trial));
            }
            // Only exactly one day is singular. Zero reads "0 days".
            string days = (trial.DaysLeft == 1 ? "1 day" : trial.DaysLeft + " days") + " left.";
            // On the last day the text says "end of today" rather than a date.
            string span = trial.DaysLeft == 1
                ? " Every feature works until the end of today. "
                : " Every feature works until " + LicenseData.FriendlyDate(trial.LastDay) + ". ";
            return "Setwise trial: " + days + span + "Enter a license key in About / License.";
        }

        /// <summary>The update notice for the current status; null on any failure.</summary>
        public UpdateNoticeText UpdateNoticeText()
        {
            try
            {
                return UpdateNotice.For(CurrentStatus, Service.Locations.OnlineStateFile, Service.Build);
            }
            catch (Exception ex)
            {
                Log.Error("Update notice", ex);
                return null;
            }
        }

        /// <summary>
        /// About's Check for updates now: one request for the latest release, compared with this
        /// build and the current license. Every failure becomes the not-reached result.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            try
            {
                using (var client = new OnlineLicensingClient(Service.Build.VersionText))
                {
                    // ConfigureAwait(true) resumes on the caller's context, so the About window
                    // gets the result on its own thread.
                    var (reached, latest) = await client.LatestAsync().ConfigureAwait(true);
                    // A status with no verdict or file passes null license data.
                    var result = UpdateCheck.Result(CurrentStatus?.Verdict?.File?.Data, latest, Service.Build, reached);
                    Log.Info("Check for updates: " + result.Text);
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Check for updates", ex);
                // Any failure is reported as not reached, compared against this build only.
                return UpdateCheck.Result(null, null, Service.Build, false);
            }
        }

        /// <summary>The lease warning, from the status the tools already evaluated.</summary>
        public string LeaseWarningText()
        {
            try
            {
                return LeaseWarning.For(CurrentStatus, SafeOffline(), Service.Locations.OnlineStateFile, _today());
            }
            catch (Exception ex)
            {
                Log.Error("Lease warning", ex);
                return null;
            }
        }

        private bool SafeOffline()
        {
            try
            {
                return _offline();
            }
            catch (Exception)
            {
                // When the offline switch throws, the computer counts as offline.
                return true;
            }
        }

        private static string DaysLeft(LicenseStatus status)
        {
            // A missing trial reads as 0 days.
            int days = status.Trial?.DaysLeft ?? 0;
            return days == 1 ? "1 day" : days + " days";
        }
    }
}
