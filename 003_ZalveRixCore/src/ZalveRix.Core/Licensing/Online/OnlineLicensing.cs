using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRix.Core.Licensing.Online
{
    /// <summary>
    /// The online licensing operations, layered on the offline <see cref="LicenseService"/>:
    /// activate with a license key, check-in when the lease nears its end, trial start,
    /// switch to an offline license, and move-to-another-computer (deactivate). Every method
    /// makes ZERO network calls when <see cref="Disabled"/> is true.
    ///
    /// <para><strong>Failure rule.</strong> If velvifen.com does not answer, sends an
    /// unusable answer, or the computer is offline: NOTHING on this computer is changed.</para>
    /// </summary>
    public sealed class OnlineLicensing
    {
        /// <summary>Check-in is due once the recorded lease is within this many days of ending.</summary>
        public const int CheckInWindowDays = 30;

        /// <summary>Default lease the server issues, in days (activation, check-in, trial).</summary>
        public const int LeaseDays = 60;

        private readonly LicenseService _service;
        private readonly OnlineLicensingClient _client;
        private readonly Func<bool> _offline;
        private readonly Func<DateTime> _today;
        private readonly Action<string> _log;

        public OnlineLicensing(LicenseService service, OnlineLicensingClient client,
            Func<bool> offline, Func<DateTime> today, Action<string> log = null)
        {
            _service = service ?? throw new ArgumentNullException("service");
            _client = client ?? throw new ArgumentNullException("client");
            _offline = offline ?? throw new ArgumentNullException("offline");
            _today = today ?? throw new ArgumentNullException("today");
            // A missing log becomes a no-op, so calls to _log never need a null check.
            _log = log ?? new Action<string>(_ => { });
        }

        /// <summary>The wrapped offline service (the dialog reads licenses and locations from it).</summary>
        public LicenseService Service { get { return _service; } }

        /// <summary>True when online licensing is turned off.</summary>
        public bool Disabled { get { return SafeOffline(); } }

        /// <summary>True when the current license is due for a check-in on <paramref name="today"/>.</summary>
        public static bool CheckInDue(LicenseData data, DateTime today)
        {
            // A license without a lease, such as a perpetual offline one, is never due.
            if (data == null || data.LeaseUntil.HasValue == false)
            {
                return false;
            }
            // Both sides are compared as whole days. A lease that has already ended gives a
            // negative count, which is still due. For example, a lease ending on day 100 is due
            // from day 70 (100 - 70 = 30) but not on day 69 (31).
            return (data.LeaseUntil.Value.Date - today.Date).TotalDays <= CheckInWindowDays;
        }

        /// <summary>
        /// Accepts the key as read off a license file or email: letters A-Z minus I, L, O and U,
        /// and digits 0-9, in any spelling case or grouping. O reads as 0 and I or L read as 1, the
        /// only reading conversion this ever does. Output is the shown form <c>XXXXX-XXXXX-XXXXX-XXXXX</c>.
        /// </summary>
        public static string NormalizeKey(string text, out string problem)
        {
            problem = string.Empty;
            var core = new StringBuilder();
            // A null key reads as empty and gets the "enter the key" problem.
            foreach (char raw in text ?? string.Empty)
            {
                // Separators are dropped before the characters are counted, so any grouping gives
                // the same 20 characters.
                if (raw == '-' || raw == '.' || raw == '_' || char.IsWhiteSpace(raw))
                {
                    continue;
                }
                char c = char.ToUpperInvariant(raw);
                // This mapping runs before the alphabet test, because the alphabet has no I, L, O
                // or U. U has no mapping, so a U is rejected.
                if (c == 'O') { c = '0'; } else if (c == 'I' || c == 'L') { c = '1'; }
                if ("0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(c) < 0)
                {
                    // The message quotes the character as it was typed, not its upper-case or
                    // mapped form.
                    problem = "A license key has only letters and digits, like ABCDE-FGHJK-MNPQR-STVWX. \"" + raw + "\" is not one of them.";
                    return null;
                }
                core.Append(c);
            }
            // Empty input is tested before the length, so it gets the "enter the key" prompt
            // rather than "This one has 0".
            if (core.Length == 0)
            {
                problem = "Enter the license key from your order email first.";
                return null;
            }
            if (core.Length != 20)
            {
                problem = "A license key has 20 letters and digits, like ABCDE-FGHJK-MNPQR-STVWX. This one has " + core.Length + ".";
                return null;
            }
            string s = core.ToString();
            // For example, "abcde fghjk.mnpqr_stvwx" becomes "ABCDE-FGHJK-MNPQR-STVWX", and "o"
            // anywhere in the key becomes "0".
            return s.Substring(0, 5) + "-" + s.Substring(5, 5) + "-" + s.Substring(10, 5) + "-" + s.Substring(15, 5);
        }

        // ------------------------------------------------------------------ activate

        /// <summary>
        /// Activates <paramref name="key"/> for this computer and installs the license file the
        /// server sends. Succeeds only when the server answers and sends a file this computer's
        /// installed copy can use. <paramref name="userName"/> is the licensed name the first
        /// activation needs ("" when already saved).
        /// </summary>
        public async Task<OnlineResult> ActivateAsync(string key, string userName)
        {
            // The offline switch is read first, so a disabled computer makes no call and reads
            // nothing else.
            if (SafeOffline()) { return Disabled_(); }
            string computerCode = _service.Computer.Code;
            // Without this computer's code there is nothing to activate against, so no call is
            // made.
            if (computerCode == null)
            {
                return new OnlineResult(OnlineResultKind.Unusable,
                    "This computer's code could not be read: " + _service.Computer.Problem, "", null);
            }
            string problem;
            string normalized = NormalizeKey(key, out problem);
            if (normalized == null)
            {
                return new OnlineResult(OnlineResultKind.Unusable, problem, "", null);
            }
            // A null name becomes empty so that the name test above can use its length.
            string name = (userName ?? string.Empty).Trim();
            OnlineResponse response;
            try
            {
                response = await _client.ActivateAsync(normalized, computerCode, name).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception from the client becomes Unreachable, and nothing on this computer
                // is touched.
                return Failed("activate", ex);
            }
            // Any outcome not listed here is a success and goes on to the install.
            switch (response.Outcome)
            {
                case OnlineOutcome.Disabled:
                    return Disabled_();
                case OnlineOutcome.Unreachable:
                    _log("Online activation: " + response.Message);
                    return new OnlineResult(OnlineResultKind.Unreachable, response.Message, "", null);
                case OnlineOutcome.Refused:
                    _log("Online activation refused: " + response.Error);
                    // The server asks for a name in one of two ways: the error user_name_required,
                    // or invalid_input whose message mentions "name" when no name was sent.
                    // NeedsUserName lets the dialog ask for the name and try again.
                    if (string.Equals(response.Error, "user_name_required", StringComparison.Ordinal)
                        || (name.Length == 0 && string.Equals(response.Error, "invalid_input", StringComparison.Ordinal)
                            && response.Message.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return new OnlineResult(OnlineResultKind.NeedsUserName, response.Message, response.Error, null);
                    }
                    return new OnlineResult(OnlineResultKind.Refused, response.Message, response.Error, null);
            }
            // The newer-version finding is recorded before the install, so it is kept even when
            // the install fails.
            RecordLatest(response);
            return InstallReceived(response.LicenseFileText, "Online activation", "Licensed. Thank you!");
        }

        // ------------------------------------------------------------------ check-in

        /// <summary>
        /// Tells velvifen.com this computer is still running and installs the renewed
        /// license file. <paramref name="onlyWhenDue"/> is the background rule: do nothing
        /// unless the lease is within <see cref="CheckInWindowDays"/> days of ending.
        /// </summary>
        public async Task<OnlineResult> CheckInAsync(bool onlyWhenDue)
        {
            if (SafeOffline()) { return Disabled_(); }
            var status = LeasedLicense();
            if (status == null) { return OnlineResult.Nothing; }
            LicenseData data = status.Value.Item2;
            // Background runs pass true. A user-started check-in skips the window test.
            if (onlyWhenDue && !CheckInDue(data, _today())) { return OnlineResult.Nothing; }
            OnlineResponse response;
            try
            {
                response = await _client.CheckInAsync(data.LicenseId, _service.Computer.Code).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed check-in stores today's date in the online state file. LeaseWarningText
                // reads that file.
                NoteCheckIn(failed: true);
                return Failed("check-in", ex);
            }
            switch (response.Outcome)
            {
                // A disabled answer does not count as a failed check-in.
                case OnlineOutcome.Disabled:
                    return Disabled_();
                case OnlineOutcome.Unreachable:
                    _log("Online check-in: " + response.Message);
                    NoteCheckIn(failed: true);
                    return new OnlineResult(OnlineResultKind.Unreachable, response.Message, "", null);
                case OnlineOutcome.Refused:
                    _log("Online check-in refused: " + response.Error);
                    // revoked and not_activated_here mean the license no longer works here, so it
                    // is removed or a notice is left. Any other refusal only marks the check-in as
                    // failed.
                    if (IsGone(response.Error))
                    {
                        RemoveGoneLicense(status.Value.Item1, response);
                    }
                    else
                    {
                        NoteCheckIn(failed: true);
                    }
                    return new OnlineResult(OnlineResultKind.Refused, response.Message, response.Error, null);
            }
            RecordLatest(response);
            OnlineResult installed = InstallReceived(response.LicenseFileText, "Online check-in",
                "Checked in. Your license is renewed until {lease}.");
            // Only a Done install clears the failure marker. A Done license that does not cover
            // this version still counts as checked in.
            NoteCheckIn(failed: installed.Kind != OnlineResultKind.Done);
            return installed;
        }

        // ------------------------------------------------------------------ convert to offline

        /// <summary>
        /// Ends the online lease for good (velvifen.com no longer checks in): turns the
        /// license activated on this computer into a perpetual offline license and installs
        /// the file it is sent. Only a license activated on this computer can be switched.
        /// </summary>
        public async Task<OnlineResult> ConvertToOfflineAsync()
        {
            if (SafeOffline()) { return Disabled_(); }
            var status = LeasedLicense();
            // Only the per-user file counts as activated here. The paths are compared without
            // regard to case.
            if (status == null || string.Equals(status.Value.Item1.SourcePath,
                _service.Locations.PerUserFile, StringComparison.OrdinalIgnoreCase) == false)
            {
                return new OnlineResult(OnlineResultKind.Unusable,
                    "Only a license activated here with a license key can be switched to an offline license from this window. For a license file placed by IT, ask IT, or email support@velvifen.com.",
                    "", null);
            }
            LicenseData data = status.Value.Item2;
            OnlineResponse response;
            try
            {
                response = await _client.OfflineAsync(data.LicenseId, _service.Computer.Code).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return Failed("switch to offline", ex);
            }
            switch (response.Outcome)
            {
                case OnlineOutcome.Disabled:
                    return Disabled_();
                case OnlineOutcome.Unreachable:
                    _log("Online switch to offline: " + response.Message);
                    return new OnlineResult(OnlineResultKind.Unreachable,
                        response.Message + " Nothing changed on this computer.", "", null);
                case OnlineOutcome.Refused:
                    _log("Online switch to offline refused: " + response.Error);
                    if (IsGone(response.Error))
                    {
                        RemoveGoneLicense(status.Value.Item1, response);
                    }
                    return new OnlineResult(OnlineResultKind.Refused, response.Message, response.Error, null);
            }
            RecordLatest(response);
            string text = response.LicenseFileText;

            // A reply still carrying a lease, or a reply for another license, is never installed.
            LicenseVerdict check = _service.Check(text);
            if (check.File != null && check.File.Data.LeaseUntil.HasValue)
            {
                _log("Online switch to offline: the received file still has a lease; not installed.");
                return new OnlineResult(OnlineResultKind.Unusable,
                    "velvifen.com sent a license file that still needs check-ins, so nothing changed. Email support@velvifen.com.",
                    "", null);
            }
            if (check.File != null && string.Equals(check.File.Data.LicenseId, data.LicenseId, StringComparison.Ordinal) == false)
            {
                _log("Online switch to offline: the received file is for another license; not installed.");
                return new OnlineResult(OnlineResultKind.Unusable,
                    "velvifen.com sent a license file for another license, so nothing changed. Email support@velvifen.com.",
                    "", null);
            }
            OnlineResult installed = InstallReceived(text, "Online switch to offline",
                "This license now works offline and never needs a check-in.");
            // The stale check-in failure is cleared so that no lease warning is left for a license
            // that no longer leases.
            if (installed.Kind == OnlineResultKind.Done)
            {
                OnlineState state = LoadState();
                state.CheckInFailed = null;
                state.Save();
            }
            return installed;
        }

        // ------------------------------------------------------------------ warnings

        /// <summary>
        /// The warning line for a lease nearing its end or already ended, from the license
        /// in use and the recorded check-in on this computer.
        /// </summary>
        public string LeaseWarningText()
        {
            return LeaseWarning.For(_service.Peek(), SafeOffline(), _service.Locations.OnlineStateFile, _today());
        }

        private void NoteCheckIn(bool failed)
        {
            OnlineState state = LoadState();
            // A success stores null and clears the marker. A failure stores the date only, without
            // the time.
            state.CheckInFailed = failed ? (DateTime?)_today().Date : null;
            state.Save();
        }

        // ------------------------------------------------------------------ deactivate

        /// <summary>
        /// Frees this computer's seat on velvifen.com and removes the license file from
        /// this computer, so the same license can be activated on another computer. Nothing
        /// changes if the server cannot be reached.
        /// </summary>
        public async Task<OnlineResult> DeactivateAsync()
        {
            if (SafeOffline()) { return Disabled_(); }
            var status = LeasedLicense();
            if (status == null || string.Equals(status.Value.Item1.SourcePath,
                _service.Locations.PerUserFile, StringComparison.OrdinalIgnoreCase) == false)
            {
                return new OnlineResult(OnlineResultKind.Unusable,
                    "Only a license activated here with a license key can be moved from this window. To move an offline license file, email support@velvifen.com.",
                    "", null);
            }
            LicenseData data = status.Value.Item2;
            OnlineResponse response;
            try
            {
                response = await _client.DeactivateAsync(data.LicenseId, _service.Computer.Code).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return Failed("deactivate", ex);
            }
            switch (response.Outcome)
            {
                case OnlineOutcome.Disabled:
                    return Disabled_();
                case OnlineOutcome.Unreachable:
                    _log("Online deactivation: " + response.Message);
                    return new OnlineResult(OnlineResultKind.Unreachable,
                        response.Message + " The license stays on this computer. Try again when you are online.", "", null);
                case OnlineOutcome.Refused:
                    _log("Online deactivation refused: " + response.Error);
                    // The seat is already free on the server, so only the local file is removed
                    // and the result is Done. Whether that delete worked does not change the
                    // result.
                    if (string.Equals(response.Error, "not_activated_here", StringComparison.Ordinal))
                    {
                        TryDelete();
                        return new OnlineResult(OnlineResultKind.Done,
                            "This computer was already released. The license file is removed from this computer.",
                            response.Error, null);
                    }
                    if (IsGone(response.Error))
                    {
                        RemoveGoneLicense(status.Value.Item1, response);
                    }
                    return new OnlineResult(OnlineResultKind.Refused, response.Message, response.Error, null);
            }
            // The seat is already released on the server at this point, so a failed local delete
            // is still Done. The message tells the user where the file has to be deleted by hand.
            if (TryDelete() == false)
            {
                return new OnlineResult(OnlineResultKind.Done,
                    "This computer is released, but the license file could not be removed from " + _service.Locations.PerUserFolder + ". Delete SetwiseAutoCAD.lic there.",
                    "", null);
            }
            _log("Online deactivation: released " + data.LicenseId);
            return new OnlineResult(OnlineResultKind.Done,
                "This computer is released. On the other computer, open the License window and enter the same license key.",
                "", null);
        }

        // ------------------------------------------------------------------ trial

        /// <summary>
        /// Asks velvifen.com to start the server-backed trial and installs the trial file
        /// it sends. Only when no license file exists on this computer and the local trial has
        /// not been settled before. <see cref="OnlineResultKind.Unreachable"/> means the local
        /// trial keeps running.
        /// </summary>
        public async Task<OnlineResult> RequestTrialAsync()
        {
            if (SafeOffline()) { return Disabled_(); }
            if (TrialDue() == false) { return OnlineResult.Nothing; }
            OnlineResponse response;
            try
            {
                response = await _client.TrialAsync(_service.Computer.Code).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return Failed("trial", ex);
            }
            // The state is loaded before the switch so that the trial_used branch can save into
            // it.
            OnlineState state = LoadState();
            switch (response.Outcome)
            {
                case OnlineOutcome.Disabled:
                    return Disabled_();
                case OnlineOutcome.Unreachable:
                    _log("Online trial: " + response.Message + " The local trial keeps running.");
                    return new OnlineResult(OnlineResultKind.Unreachable,
                        response.Message, "", null);
                case OnlineOutcome.Refused:
                    _log("Online trial refused: " + response.Error);
                    if (string.Equals(response.Error, "trial_used", StringComparison.Ordinal))
                    {
                        // Once trial_used is stored, TrialDue is false for good and the trial is
                        // never requested again.
                        state.TrialUsed = _today().Date;
                        state.Save();
                        return new OnlineResult(OnlineResultKind.Refused,
                            "Your trial on this computer has ended. Buy a license at velvifen.com, then enter your license key in the License window to activate it.",
                            response.Error, null);
                    }
                    return new OnlineResult(OnlineResultKind.Refused, response.Message, response.Error, null);
            }
            // TrialSettled is saved before the install. A trial answer whose file cannot be
            // installed still stops any further trial request, because TrialDue checks
            // TrialSettled.
            state.TrialSettled = _today().Date;
            state.Save();
            RecordLatest(response);
            return InstallReceived(response.LicenseFileText, "Online trial", "Trial started.");
        }

        // ------------------------------------------------------------------ background

        /// <summary>
        /// The one bounded background step: nothing unless the work is due on today's date,
        /// and at most once per day. Check-in runs when the lease is within
        /// <see cref="CheckInWindowDays"/> days of ending; otherwise the server-backed trial
        /// is requested, and only when <paramref name="commandRan"/> is true.
        /// </summary>
        public async Task<OnlineResult> RunBackgroundAsync(bool commandRan = false)
        {
            try
            {
                if (SafeOffline()) { return Disabled_(); }
                DateTime today = _today().Date;
                OnlineState state = LoadState();
                // At most one background step runs per calendar day.
                if (state.LastBackground == today) { return OnlineResult.Nothing; }
                var status = LeasedLicense();
                bool checkInDue = status != null && CheckInDue(status.Value.Item2, today);
                // The trial is asked for only after a command has run and TrialDue holds. A due
                // check-in always wins over the trial.
                if (checkInDue == false && (commandRan == false || TrialDue() == false))
                {
                    return OnlineResult.Nothing;
                }
                // LastBackground is saved before the network call, so a failed or slow call still
                // uses up today's one attempt and is not retried until tomorrow. Days with nothing
                // due return before this line and do not use up the attempt.
                state.LastBackground = today;
                state.Save();
                return checkInDue
                    ? await CheckInAsync(true).ConfigureAwait(false)
                    : await RequestTrialAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Background work never throws. Any exception becomes an Unreachable result.
                return Failed("background", ex);
            }
        }

        // ------------------------------------------------------------------ update notice

        /// <summary>
        /// The stored notice line to show once, or the empty string. Read-and-clear.
        /// </summary>
        public string TakeNotice()
        {
            OnlineState state = LoadState();
            string notice = state.Notice;
            // An empty notice causes no write.
            if (notice.Length == 0) { return string.Empty; }
            state.Notice = string.Empty;
            state.Save();
            return notice;
        }

        /// <summary>True when the license in use carries an online lease.</summary>
        public bool HasOnlineLicense { get { return LeasedLicense() != null; } }

        // ------------------------------------------------------------------ internals

        private bool TrialDue()
        {
            // A trial is due only when this computer's code can be read, no license file exists,
            // no trial was used or settled before, and the local trial record gives a value for
            // today.
            if (_service.Computer.Code == null || _service.AnyLicenseFileExists()) { return false; }
            OnlineState state = LoadState();
            if (state.TrialUsed.HasValue || state.TrialSettled.HasValue) { return false; }
            var trial = new TrialPeriod(_service.Locations.TrialFile);
            return trial.Peek(_today()) != null;
        }

        private (LicenseStatus, LicenseData)? LeasedLicense()
        {
            if (_service.Computer.Code == null) { return null; }
            LicenseStatus status = _service.Peek();
            LicenseVerdict v = status.Verdict;
            // A lease can be worked with only when the file, the seat and the source path are all
            // present.
            if (v == null || v.File == null || v.Seat == null || status.SourcePath == null) { return null; }
            // CheckInRequired is accepted so that a lease that has lapsed can still check in,
            // convert or deactivate.
            if (v.State != LicenseState.Valid && v.State != LicenseState.UpdatesEnded
                && v.State != LicenseState.CheckInRequired)
            {
                return null;
            }
            LicenseData data = v.File.Data;
            // Only a file that carries a lease counts. A perpetual license gives null here.
            return data.LeaseUntil.HasValue ? ((LicenseStatus, LicenseData)?)(status, data) : null;
        }

        private OnlineResult InstallReceived(string text, string what, string success)
        {
            LicenseVerdict verdict;
            try
            {
                verdict = _service.Install(text);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log(what + ": the license could not be saved: " + ex.Message);
                return new OnlineResult(OnlineResultKind.Unusable,
                    "The license could not be saved to " + _service.Locations.PerUserFile + ": " + ex.Message,
                    "", null);
            }
            // Invalid or OtherComputer files are reported as Unusable, and the verdict is passed
            // along for the dialog.
            if (verdict.State == LicenseState.Invalid || verdict.State == LicenseState.OtherComputer)
            {
                _log(what + ": the received license file was not accepted: " + verdict.Message);
                return new OnlineResult(OnlineResultKind.Unusable,
                    "velvifen.com sent a license file this copy cannot use: " + verdict.Message, "", verdict);
            }
            _log(what + ": installed " + verdict.File.Data.LicenseId + " (" + verdict.State + ")");
            DateTime? lease = verdict.File.Data.LeaseUntil;
            // The {lease} placeholder is filled in only when present. A message without it stays
            // as it is.
            string message = success.Replace("{lease}",
                lease.HasValue ? LicenseData.FriendlyDate(lease.Value) : "the next check-in");
            // Other states, such as UpdatesEnded, still count as Done, but the message must not
            // say the product is licensed.
            if (verdict.State != LicenseState.Valid)
            {
                // A license that does not cover this version is installed, but the message
                // does not claim it is licensed.
                message = "Saved, but it does not cover this version: " + verdict.Message;
            }
            return new OnlineResult(OnlineResultKind.Done, message, "", verdict);
        }

        private static bool IsGone(string error)
        {
            return string.Equals(error, "revoked", StringComparison.Ordinal)
                || string.Equals(error, "not_activated_here", StringComparison.Ordinal);
        }

        private void RemoveGoneLicense(LicenseStatus status, OnlineResponse response)
        {
            OnlineState state = LoadState();
            // Only the per-user file is removed. A file in the all-users folder is never touched,
            // and the user only gets a notice naming that folder.
            if (string.Equals(status.SourcePath, _service.Locations.PerUserFile, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    _service.RemovePerUser();
                    state.Notice = response.Message + " The license file was removed from this computer and kept as SetwiseAutoCAD.lic.bak in "
                        + _service.Locations.PerUserFolder + ".";
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // When the file cannot be removed, the notice carries only the server's
                    // message and says nothing about a backup.
                    state.Notice = response.Message;
                }
            }
            else
            {
                state.Notice = response.Message + " The license file in " + _service.Locations.AllUsersFolder
                    + " was placed by IT; ask IT to remove or replace it.";
            }
            state.Save();
        }

        private bool TryDelete()
        {
            try
            {
                _service.DeletePerUser();
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private void RecordLatest(OnlineResponse response)
        {
            try
            {
                // Every exception is swallowed here, so an answered command never fails because of
                // the notice.
                UpdateNotice.Record(_service.Locations.OnlineStateFile, response.Latest, _service.Build.VersionText);
            }
            catch (Exception)
            {
                // The notice feature cannot make an answered command fail.
            }
        }

        private OnlineState LoadState()
        {
            return OnlineState.Load(_service.Locations.OnlineStateFile);
        }

        private bool SafeOffline()
        {
            // A switch that throws counts as offline, so an unreadable setting never leads to a
            // network call.
            try { return _offline(); } catch (Exception) { return true; }
        }

        private static OnlineResult Disabled_()
        {
            return new OnlineResult(OnlineResultKind.Disabled,
                "Online licensing is turned off on this computer by an IT setting. Use the offline license file instead.",
                "", null);
        }

        private OnlineResult Failed(string what, Exception ex)
        {
            _log("Online " + what + " failed: " + ex.GetType().Name + ": " + ex.Message);
            // The exception details go only to the log. The user sees one generic line.
            return new OnlineResult(OnlineResultKind.Unreachable, "Could not reach velvifen.com.", "", null);
        }
    }

    /// <summary>
    /// HTTPS to velvifen.com. Uses the machine's own proxy, no cookies, no automatic
    /// redirects, and a short timeout. Every public call reads the offline switch first and
    /// makes ZERO network calls when it is set.
    /// </summary>
    public sealed class OnlineLicensingClient : IDisposable
    {
        /// <summary>
        /// Zero means the TLS check has not run yet in this process.
        /// </summary>
        private static int _tlsChecked;

        private readonly HttpClient _http;
        private readonly Uri _base;
        private readonly Func<bool> _offline;
        private readonly string _version;
        private int _calls;

        /// <summary>The public service and the offline switch. <paramref name="version"/> is the installed build's version text.</summary>
        public OnlineLicensingClient(string version)
            : this(new Uri("https://velvifen.com/api/v1/"), CreateHandler(),
                OfflineSwitch.IsSet, version)
        {
        }

        internal OnlineLicensingClient(Uri baseAddress, HttpMessageHandler handler, Func<bool> offline, string version)
        {
            _base = baseAddress ?? throw new ArgumentNullException("baseAddress");
            _offline = offline ?? throw new ArgumentNullException("offline");
            _version = version ?? string.Empty;
            // The client owns the handler and disposes it together with itself.
            _http = new HttpClient(handler ?? throw new ArgumentNullException("handler"), disposeHandler: true)
            {
                Timeout = OnlineApi.Timeout
            };
        }

        /// <summary>How many HTTP calls this client has started.</summary>
        public int CallCount { get { return _calls; } }

        // ------------------------------------------------------------------ calls

        /// <summary>First online use of a license key.</summary>
        public Task<OnlineResponse> ActivateAsync(string key, string computerCode, string userName)
        {
            return PostAsync("activate",
                Body("key", key, "product", "setwise-autocad", "version", _version,
                    "computerCode", computerCode, "userName", userName ?? string.Empty), wantsFile: true);
        }

        /// <summary>The check-in; answers with this computer's renewed license file.</summary>
        public Task<OnlineResponse> CheckInAsync(string licenseId, string computerCode)
        {
            return PostAsync("checkin",
                Body("licenseId", licenseId, "product", "setwise-autocad", "version", _version,
                    "computerCode", computerCode), wantsFile: true);
        }

        /// <summary>Frees this computer's seat.</summary>
        public Task<OnlineResponse> DeactivateAsync(string licenseId, string computerCode)
        {
            return PostAsync("deactivate",
                Body("licenseId", licenseId, "product", "setwise-autocad",
                    "computerCode", computerCode), wantsFile: false);
        }

        /// <summary>Ends the online lease for good; answers with a perpetual offline license file for this computer.</summary>
        public Task<OnlineResponse> OfflineAsync(string licenseId, string computerCode)
        {
            return PostAsync("offline",
                Body("licenseId", licenseId, "product", "setwise-autocad", "version", _version,
                    "computerCode", computerCode), wantsFile: true);
        }

        /// <summary>Starts or renews this computer's server-backed trial.</summary>
        public Task<OnlineResponse> TrialAsync(string computerCode)
        {
            return PostAsync("trial",
                Body("product", "setwise-autocad", "version", _version,
                    "computerCode", computerCode), wantsFile: true);
        }

        /// <summary>Asks the service whether it is open.</summary>
        public async Task<OnlineResponse> StatusAsync()
        {
            if (_offline()) { return OnlineResponse.Disabled(); }
            return await SendAsync(() => new HttpRequestMessage(HttpMethod.Get,
                new Uri(_base, "status")), false, status: true).ConfigureAwait(false);
        }

        /// <summary>
        /// The optional newer-version finding. Zero-call when the switch is set. The first
        /// item is false when no answer came, so a failure records nothing and changes
        /// nothing; a null latest means "no newer version".
        /// </summary>
        public async Task<(bool, LatestRelease)> LatestAsync()
        {
            // When the switch is set, false means no answer came, so nothing is recorded.
            if (_offline()) { return (false, (LatestRelease)null); }
            EnsureTls12();
            try
            {
                Interlocked.Increment(ref _calls);
                using (var request = new HttpRequestMessage(HttpMethod.Get,
                    new Uri(_base, "latest?product=" + Uri.EscapeDataString("setwise-autocad"))))
                using (var cancel = new CancellationTokenSource(OnlineApi.Timeout))
                {
                    request.Headers.Accept.ParseAdd("application/json");
                    using (HttpResponseMessage response = await _http.SendAsync(request,
                        HttpCompletionOption.ResponseContentRead, cancel.Token).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode == false || response.Content == null)
                        {
                            // An answer did come, so true is returned. A failed status code means
                            // no newer version.
                            return (true, (LatestRelease)null);
                        }
                        var body = LicenseJson.Parse(await response.Content.ReadAsStringAsync()
                            .ConfigureAwait(false)) as JsonObject;
                        return (true,
                            body == null ? null : LatestRelease.From(body.Get("latest")));
                    }
                }
            }
            catch (FormatException)
            {
                // A body that cannot be parsed is still an answer, so it gives true with no newer
                // version.
                return (true, (LatestRelease)null); // an answer that never names a version
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException
                || ex is IOException || ex is System.Net.WebException || ex is InvalidOperationException
                || ex is System.Security.Authentication.AuthenticationException)
            {
                return (false, (LatestRelease)null);
            }
        }

        // ------------------------------------------------------------------ wire

        private async Task<OnlineResponse> PostAsync(string route, JsonObject body, bool wantsFile)
        {
            if (_offline()) { return OnlineResponse.Disabled(); }
            string json = LicenseJson.Canonical(body);
            return await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, new Uri(_base, route))
            {
                Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
            }, wantsFile, status: false).ConfigureAwait(false);
        }

        private async Task<OnlineResponse> SendAsync(Func<HttpRequestMessage> make, bool wantsFile, bool status)
        {
            EnsureTls12();
            using (HttpRequestMessage request = make())
            using (var cancel = new CancellationTokenSource(OnlineApi.Timeout))
            {
                request.Headers.Accept.ParseAdd("application/json");
                int code;
                string text;
                try
                {
                    // The counter goes up before the send, so failed attempts are counted too.
                    Interlocked.Increment(ref _calls);
                    using (HttpResponseMessage response = await _http.SendAsync(request,
                        HttpCompletionOption.ResponseContentRead, cancel.Token).ConfigureAwait(false))
                    {
                        code = (int)response.StatusCode;
                        text = response.Content == null ? string.Empty
                            : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException
                    || ex is IOException || ex is System.Net.WebException || ex is InvalidOperationException
                    || ex is System.Security.Authentication.AuthenticationException)
                {
                    // Only a timeout gets its own message. The seconds are cut to a whole number,
                    // so 7.5 shows as 7.
                    bool timedOut = ex is OperationCanceledException;
                    return OnlineResponse.Unreachable(timedOut
                        ? "no answer within " + ((int)OnlineApi.Timeout.TotalSeconds).ToString() + " seconds" : null);
                }
                return Read(code, text, wantsFile, status);
            }
        }

        /// <summary>
        /// Turns one HTTP answer into one outcome. Only a 200 answer is read for its license
        /// file or status; on any other code the body's error and message are read, and an
        /// answer without an error counts as unreachable.
        /// </summary>
        internal static OnlineResponse Read(int code, string text, bool wantsFile, bool status)
        {
            JsonObject body = null;
            try
            {
                // A body that cannot be parsed becomes null. On a 200 answer that means
                // Unreachable, not Refused.
                body = LicenseJson.Parse(text ?? string.Empty) as JsonObject;
            }
            catch (FormatException)
            {
                body = null;
            }
            if (code == 200)
            {
                if (body == null)
                {
                    return OnlineResponse.Unreachable("the answer was not understood");
                }
                if (status)
                {
                    object open = body.Get("open");
                    // Only a JSON true counts as open. A string "true" or a missing field counts
                    // as closed.
                    bool isOpen = open is bool && (bool)open;
                    string message = OnlineApi.Clean(body.Get("message") as string);
                    if (isOpen == false)
                    {
                        return new OnlineResponse(OnlineOutcome.Refused, code, "not_open",
                            message.Length > 0 ? message : OnlineApi.DefaultMessage("not_open"), null, null);
                    }
                    return new OnlineResponse(OnlineOutcome.Success, code, string.Empty, message, null, null);
                }
                if (wantsFile == false)
                {
                    return new OnlineResponse(OnlineOutcome.Success, code, string.Empty, string.Empty, null, null);
                }
                // licenseFile is read first and fileText second. A string that is only whitespace
                // is not a file.
                object file = body.Get("licenseFile") ?? body.Get("fileText");
                LatestRelease latest = LatestRelease.From(body.Get("latest"));
                string text200 = file as string;
                if (text200 != null && text200.Trim().Length > 0)
                {
                    return new OnlineResponse(OnlineOutcome.Success, code, string.Empty, string.Empty, text200, latest);
                }
                JsonObject structured = file as JsonObject;
                if (structured != null)
                {
                    // A license given as a JSON object is written out indented, with a trailing
                    // newline, as file text.
                    return new OnlineResponse(OnlineOutcome.Success, code, string.Empty, string.Empty,
                        LicenseJson.Indented(structured) + "\n", latest);
                }
                // A 200 answer without a file is treated as no answer, so nothing is installed.
                return OnlineResponse.Unreachable("the answer had no license file");
            }
            string error = body == null ? null : body.Get("error") as string;
            if (error != null && error.Trim().Length > 0)
            {
                error = error.Trim();
                string message = OnlineApi.Clean(body.Get("message") as string);
                if (message.Length == 0)
                {
                    message = OnlineApi.DefaultMessage(error);
                }
                // An error answer with a code of 500 or above counts as Unreachable, so the caller
                // treats it as a passing outage and changes nothing. The one exception is
                // not_open, which stays a Refused answer even from a 5xx. Error answers below 500
                // are Refused.
                if (code >= 500 && string.Equals(error, "not_open", StringComparison.Ordinal) == false)
                {
                    return new OnlineResponse(OnlineOutcome.Unreachable, code, error, message, null, null);
                }
                return new OnlineResponse(OnlineOutcome.Refused, code, error, message, null, null);
            }
            // A code of 0 gives no message text.
            return OnlineResponse.Unreachable(code > 0 ? "HTTP " + code : null);
        }

        private static JsonObject Body(params string[] pairs)
        {
            var body = new JsonObject();
            // With an odd count the last key is dropped. Null values are sent as empty strings.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                body.Add(pairs[i], pairs[i + 1] ?? string.Empty);
            }
            return body;
        }

        private static HttpMessageHandler CreateHandler()
        {
            // The proxy stays the system one because Proxy is null. UseDefaultCredentials being
            // false means the user's credentials go only to the proxy, not to the server.
            return new HttpClientHandler
            {
                // The machine's own proxy with the signed-in user's credentials for it.
                // No cookies, no automatic redirects.
                UseProxy = true,
                Proxy = null,
                DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
                UseDefaultCredentials = false,
                AllowAutoRedirect = false,
                UseCookies = false
            };
        }

        /// <summary>Adds TLS 1.2 to the allowed protocols before the first call when it is missing.</summary>
        private static void EnsureTls12()
        {
            // The flag is static and is swapped atomically. Only the first call in the process
            // inspects the protocols, even when several clients start calls at once.
            if (Interlocked.Exchange(ref _tlsChecked, 1) == 1) { return; }
            try
            {
                System.Net.SecurityProtocolType current = System.Net.ServicePointManager.SecurityProtocol;
                // Zero means the system default, which is left alone so the operating system keeps
                // choosing. Otherwise TLS 1.2 is added to the protocols already allowed, and none
                // are removed.
                if (current != 0 && (current & System.Net.SecurityProtocolType.Tls12) == 0)
                {
                    System.Net.ServicePointManager.SecurityProtocol = current | System.Net.SecurityProtocolType.Tls12;
                }
            }
            catch (NotSupportedException)
            {
            }
        }

        /// <summary>Disposes the underlying client.</summary>
        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
