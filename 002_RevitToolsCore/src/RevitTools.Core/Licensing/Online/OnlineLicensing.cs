using System;
using System.Text;
using System.Threading.Tasks;

namespace RevitTools.Core.Licensing.Online
{
    /// <summary>
    /// Online activation, check-in, toggle, and offline conversion, for one add-in.
    /// The add-in holds one of these for the whole Revit session, so the trial welcome
    /// and the check-in question are asked once per start, not once per command.
    /// </summary>
    /// <remarks>
    /// This class never touches Revit. The add-in's own code builds one with its own
    /// folder, version, and the online switch already inside, and calls these methods.
    ///
    /// Run none of these on Revit's thread: they wait for a network answer.
    ///
    /// License file text is a credential: it appears in no message and no log.
    /// </remarks>
    public sealed class OnlineLicensing
    {
        /// <summary>
        /// How close to the lease's end a computer checks in on its own. A session inside
        /// the window renews the file with no window and no question.
        /// </summary>
        public const int CheckInWindowDays = 30;

        public const int LeaseDays = 60;

        private readonly LicenseService _service;
        private readonly OnlineLicensingClient _client;
        private readonly Func<bool> _offline;
        private readonly Func<DateTime> _today;
        private readonly Action<string> _log;

        /// <param name="service">The license service for this add-in.</param>
        /// <param name="client">The connection to velvifen.com.</param>
        /// <param name="offline">
        /// Whether the online features are switched off on this computer. It is read
        /// live: one rule stops all the network traffic.
        /// </param>
        /// <param name="today">The date to treat as today. Its own code passes DateTime.Today.</param>
        /// <param name="log">Records a line about what went wrong. Must not throw.</param>
        public OnlineLicensing(LicenseService service, OnlineLicensingClient client, Func<bool> offline, Func<DateTime> today, Action<string> log = null)
        {
            _service = service ?? throw new ArgumentNullException("service");
            _client = client ?? throw new ArgumentNullException("client");
            _offline = offline ?? throw new ArgumentNullException("offline");
            _today = today ?? throw new ArgumentNullException("today");
            // A no-op stands in for a missing log, so no call site needs a null check.
            _log = log ?? delegate(string ignored) { };
        }

        /// <summary>Classifies this computer and every visible license file. Local only, so Revit's thread can call it.</summary>
        public LicenseService Service { get { return _service; } }

        /// <summary>Whether the online features are switched off on this computer.</summary>
        public bool Disabled { get { return SafeOffline(); } }

        /// <summary>
        /// Whether a renewal is worth making right now: the license has a lease and the
        /// last 30 days of it have begun. The window and every automatic call judge this
        /// one rule, so "are we here yet" has one answer everywhere.
        /// </summary>
        public static bool CheckInDue(LicenseData data, DateTime today)
        {
            DateTime? lease = data == null ? (DateTime?)null : data.LeaseUntil;
            if (lease == null) return false;
            // Inclusive window compared on dates only: a lease ending 30 days from today is due
            // and one ending 31 days out is not. A lease already past gives a negative count, so
            // it is always due.
            return (lease.Value.Date - today.Date).TotalDays <= CheckInWindowDays;
        }

        /// <summary>
        /// Reads a license key as somebody wrote it and returns it letter for letter
        /// (ABCDE-FGHJK-MNPQR-STVWX), or null with problem set.
        ///
        /// Dashes, dots, underscores, spaces, and case do not matter. O and 0, or I, L and 1,
        /// are easy to mix up, so each pair keeps the one that belongs in a key and changes
        /// the other to that one. What nobody meant still fails, with the character named
        /// back so somebody who copied the wrong line sees it.
        /// </summary>
        public static string NormalizeKey(string text, out string problem)
        {
            // On success problem is empty, never null.
            problem = "";
            StringBuilder clean = new StringBuilder();
            string raw = text == null ? "" : text;
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                if (ch == '-' || ch == '.' || ch == '_' || Char.IsWhiteSpace(ch)) continue;
                char letter = Char.ToUpperInvariant(ch);
                if (letter == 'O') letter = '0';
                else if (letter == 'I' || letter == 'L') letter = '1';
                if ("0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(letter) < 0)
                {
                    // The message names the character as typed, not the upper-cased or mapped one,
                    // so the person sees what they actually entered.
                    problem = "A license key has only letters and digits, like ABCDE-FGHJK-MNPQR-STVWX. \"" + ch + "\" is not one of them.";
                    return null;
                }
                clean.Append(letter);
            }
            // This case is reached only when the text had nothing but separators and spaces, or
            // was null.
            if (clean.Length == 0)
            {
                problem = "Enter the license key from your order email first.";
                return null;
            }
            if (clean.Length != 20)
            {
                problem = "A license key has 20 letters and digits, like ABCDE-FGHJK-MNPQR-STVWX. This one has " + clean.Length + ".";
                return null;
            }
            string key = clean.ToString();
            // Twenty clean characters become four groups of five. For example, "abcde
            // fghjk.mnpqr_stvwx" comes back as ABCDE-FGHJK-MNPQR-STVWX.
            return key.Substring(0, 5) + "-" + key.Substring(5, 5) + "-" + key.Substring(10, 5) + "-" + key.Substring(15, 5);
        }

        /// <summary>Puts a seat for this computer in the key's box and saves the license file. The first activation asks for the licensee's name; a bare call fails with user_name_required and carries the retry.</summary>
        public async Task<OnlineResult> ActivateAsync(string key, string userName)
        {
            if (SafeOffline()) return Disabled_();
            string code = _service.Computer.Code;
            // Without this computer's code nothing can be bound to a seat, so the call stops
            // before the network.
            if (code == null) return new OnlineResult(OnlineResultKind.Unusable, "This computer's code could not be read: " + _service.Computer.Problem, "");
            string problem;
            string owned = NormalizeKey(key, out problem);
            if (owned == null) return new OnlineResult(OnlineResultKind.Unusable, problem, "");

            // A null name is sent as empty, which is what the name-required test above relies on.
            string name = (userName ?? "").Trim();
            OnlineResponse answer;
            try { answer = await _client.ActivateAsync(owned, code, name).ConfigureAwait(false); }
            catch (Exception ex) { return Failed("activate", ex); }

            switch (answer.Outcome)
            {
                case OnlineOutcome.Disabled:
                    return Disabled_();
                case OnlineOutcome.Unreachable:
                    _log("Online activation: " + answer.Message);
                    return new OnlineResult(OnlineResultKind.Unreachable, answer.Message, "");
                case OnlineOutcome.Refused:
                    _log("Online activation refused: " + answer.Error);
                    // The name is treated as required on the explicit code. It is also treated as
                    // required on an invalid_input that mentions a name, but only when no name was
                    // sent. A sent name that fails some other check stays a plain refusal.
                    if (String.Equals(answer.Error, "user_name_required", StringComparison.Ordinal) ||
                        (name.Length == 0 && String.Equals(answer.Error, "invalid_input", StringComparison.Ordinal) && answer.Message.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0))
                        return new OnlineResult(OnlineResultKind.NeedsUserName, answer.Message, answer.Error);
                    return new OnlineResult(OnlineResultKind.Refused, answer.Message, answer.Error);
            }
            // The latest release is recorded before the install, so it is kept even when saving
            // the file fails.
            RecordLatest(answer);
            return InstallReceived(answer.LicenseFileText, "Online activation", "Licensed. Thank you!");
        }

        /// <summary>
        /// Renews the add-in's online license file. With onlyWhenDue the call makes a
        /// network trip only when the lease is inside its check-in window; the force button
        /// passes false so it never answers "nothing to do."
        /// </summary>
        public async Task<OnlineResult> CheckInAsync(bool onlyWhenDue)
        {
            if (SafeOffline()) return Disabled_();
            var leased = LeasedLicense();
            if (leased == null) return OnlineResult.Nothing;
            var held = leased.Value.Status;
            var data = leased.Value.Data;
            // With onlyWhenDue false the trip is always made, so forcing a check-in never answers
            // "nothing to do."
            if (onlyWhenDue && !CheckInDue(data, _today())) return OnlineResult.Nothing;

            OnlineResponse answer;
            try { answer = await _client.CheckInAsync(data.LicenseId, _service.Computer.Code).ConfigureAwait(false); }
            catch (Exception ex) { NoteCheckIn(true); return Failed("check-in", ex); }

            switch (answer.Outcome)
            {
                case OnlineOutcome.Disabled:
                    return Disabled_();
                case OnlineOutcome.Unreachable:
                    _log("Online check-in: " + answer.Message);
                    NoteCheckIn(true);
                    return new OnlineResult(OnlineResultKind.Unreachable, answer.Message, "");
                case OnlineOutcome.Refused:
                    _log("Online check-in refused: " + answer.Error);
                    // A license the server no longer knows is set aside instead of marked as a
                    // failed check-in. Any other refusal counts as a failed try.
                    if (IsGone(answer.Error)) RemoveGoneLicense(held, answer);
                    else NoteCheckIn(true);
                    return new OnlineResult(OnlineResultKind.Refused, answer.Message, answer.Error);
            }
            RecordLatest(answer);
            OnlineResult result = InstallReceived(answer.LicenseFileText, "Online check-in", "Checked in. Your license is renewed until {lease}.");
            // The failure mark clears only on Done. A received file that could not be saved or
            // used still counts as a failed check-in.
            NoteCheckIn(result.Kind != OnlineResultKind.Done);
            return result;
        }

        /// <summary>
        /// Asks velvifen.com to end the leases on this add-in's license and installs the
        /// license file it sends back, which needs no check-in. Only a license activated
        /// here with a license key (the per-user file); an IT file belongs to somebody else.
        /// </summary>
        public async Task<OnlineResult> ConvertToOfflineAsync()
        {
            if (SafeOffline()) return Disabled_();
            var leased = LeasedLicense();
            // Paths are compared without case because file paths on Windows ignore case. Only the
            // per-user file counts; a file in the all-users folder is refused here.
            if (leased == null || !String.Equals(leased.Value.Status.SourcePath, _service.Locations.PerUserFile, StringComparison.OrdinalIgnoreCase))
                return new OnlineResult(OnlineResultKind.Unusable, "Only a license activated here with a license key can be switched to an offline license from this window. For a license file placed by IT, ask IT, or email support@velvifen.com.", "");

            var held = leased.Value.Status;
            var data = leased.Value.Data;

            OnlineResponse answer;
            try { answer = await _client.OfflineAsync(data.LicenseId, _service.Computer.Code).ConfigureAwait(false); }
            catch (Exception ex) { return Failed("switch to offline", ex); }

            switch (answer.Outcome)
            {
                case OnlineOutcome.Disabled:
                    return Disabled_();
                case OnlineOutcome.Unreachable:
                    _log("Online switch to offline: " + answer.Message);
                    return new OnlineResult(OnlineResultKind.Unreachable, answer.Message + " Nothing changed on this computer.", "");
                case OnlineOutcome.Refused:
                    _log("Online switch to offline refused: " + answer.Error);
                    if (IsGone(answer.Error)) RemoveGoneLicense(held, answer);
                    return new OnlineResult(OnlineResultKind.Refused, answer.Message, answer.Error);
            }
            RecordLatest(answer);
            string text = answer.LicenseFileText;
            // The received text is checked before anything is saved. Installing a file that still
            // has a lease, or one for another license, would replace the working license with one
            // that is no use here. When Check reads no file, both tests pass and InstallReceived
            // reports the Invalid verdict.
            LicenseVerdict probe = _service.Check(text);
            if (probe.File != null && probe.File.Data.LeaseUntil != null)
            {
                _log("Online switch to offline: the received file still has a lease; not installed.");
                return new OnlineResult(OnlineResultKind.Unusable, "velvifen.com sent a license file that still needs check-ins, so nothing changed. Email support@velvifen.com.", "");
            }
            if (probe.File != null && !String.Equals(probe.File.Data.LicenseId, data.LicenseId, StringComparison.Ordinal))
            {
                _log("Online switch to offline: the received file is for another license; not installed.");
                return new OnlineResult(OnlineResultKind.Unusable, "velvifen.com sent a license file for another license, so nothing changed. Email support@velvifen.com.", "");
            }
            OnlineResult result = InstallReceived(text, "Online switch to offline", "This license now works offline and never needs a check-in.");
            if (result.Kind == OnlineResultKind.Done)
            {
                OnlineState state = LoadState();
                // An offline file has no lease, so a check-in failure mark left from before would
                // only feed a stale warning.
                state.CheckInFailed = null;
                state.Save();
            }
            return result;
        }

        /// <summary>
        /// What to show under the ribbon this session, or an empty string. Never checks in
        /// (see LeaseWarning for the gates a warning has to clear).
        /// </summary>
        public string LeaseWarningText()
        {
            return LeaseWarning.For(_service.Peek(), SafeOffline(), _service.Locations.OnlineStateFile, _today());
        }

        /// <summary>
        /// Remembers whether a check-in that was worth making failed: success clears the
        /// mark; a failed try records today.
        /// </summary>
        private void NoteCheckIn(bool failed)
        {
            var state = LoadState();
            // Only the date is kept, so several failures on one day leave one mark.
            state.CheckInFailed = failed ? _today().Date : (DateTime?)null;
            state.Save();
        }

        /// <summary>Releases the lease velvifen.com recorded for this computer and removes the license file here, so the other computer can use it. Only a license activated here with a license key (the per-user file).</summary>
        public async Task<OnlineResult> DeactivateAsync()
        {
            if (SafeOffline()) return Disabled_();
            var leased = LeasedLicense();
            if (leased == null || !String.Equals(leased.Value.Status.SourcePath, _service.Locations.PerUserFile, StringComparison.OrdinalIgnoreCase))
                return new OnlineResult(OnlineResultKind.Unusable, "Only a license activated here with a license key can be moved from this window. To move an offline license file, email support@velvifen.com.", "");

            var held = leased.Value.Status;
            var data = leased.Value.Data;

            OnlineResponse answer;
            try { answer = await _client.DeactivateAsync(data.LicenseId, _service.Computer.Code).ConfigureAwait(false); }
            catch (Exception ex) { return Failed("deactivate", ex); }

            switch (answer.Outcome)
            {
                case OnlineOutcome.Disabled:
                    return Disabled_();
                case OnlineOutcome.Unreachable:
                    _log("Online deactivation: " + answer.Message);
                    return new OnlineResult(OnlineResultKind.Unreachable, answer.Message + " The license stays on this computer. Try again when you are online.", "");
                case OnlineOutcome.Refused:
                    _log("Online deactivation refused: " + answer.Error);
                    // This check has to come before IsGone, which also matches not_activated_here.
                    // Moved below it, the file would be set aside as gone and the call would
                    // report Refused instead of Done.
                    if (String.Equals(answer.Error, "not_activated_here", StringComparison.Ordinal))
                    {
                        // The server holds no record of this computer, so removing the local file
                        // finishes the release.
                        TryDelete(); // nothing is recorded here, so the file is the stale thing
                        return new OnlineResult(OnlineResultKind.Done, "This computer was already released. The license file is removed from this computer.", answer.Error);
                    }
                    if (IsGone(answer.Error)) RemoveGoneLicense(held, answer);
                    return new OnlineResult(OnlineResultKind.Refused, answer.Message, answer.Error);
            }

            // The server has already released the seat. A file that cannot be deleted still
            // reports Done, with the path to delete by hand.
            if (!TryDelete())
                return new OnlineResult(OnlineResultKind.Done, "This computer is released, but the license file could not be removed from " + _service.Locations.PerUserFolder + ". Delete Setwise.lic there.", "");
            _log("Online deactivation: released " + data.LicenseId);
            return new OnlineResult(OnlineResultKind.Done, "This computer is released. On the other computer, open the License window and enter the same license key.", "");
        }

        /// <summary>Asks velvifen.com for this computer's first trial, when one is still due here, and installs the trial license file it sends.</summary>
        public async Task<OnlineResult> RequestTrialAsync()
        {
            if (SafeOffline()) return Disabled_();
            if (!TrialDue()) return OnlineResult.Nothing;

            OnlineResponse answer;
            try { answer = await _client.TrialAsync(_service.Computer.Code).ConfigureAwait(false); }
            catch (Exception ex) { return Failed("trial", ex); }

            // Loaded once here so the trial_used branch and the success path write to the same
            // state.
            OnlineState state = LoadState();
            switch (answer.Outcome)
            {
                case OnlineOutcome.Disabled:
                    return Disabled_();
                case OnlineOutcome.Unreachable:
                    // No mark: the local trial still runs, and the next session may reach it.
                    _log("Online trial: " + answer.Message + " The local trial keeps running.");
                    return new OnlineResult(OnlineResultKind.Unreachable, answer.Message, "");
                case OnlineOutcome.Refused:
                    _log("Online trial refused: " + answer.Error);
                    if (String.Equals(answer.Error, "trial_used", StringComparison.Ordinal))
                    {
                        // Once TrialUsed is set, TrialDue is false for good, so no later session
                        // asks again.
                        state.TrialUsed = _today().Date;
                        state.Save();
                        return new OnlineResult(OnlineResultKind.Refused, "Your trial on this computer has ended. Buy a license at velvifen.com, then enter your license key in the About window to activate it.", answer.Error);
                    }
                    return new OnlineResult(OnlineResultKind.Refused, answer.Message, answer.Error);
            }
            // Settled is stamped before the install. If saving the file then fails, the trial is
            // still not asked for again.
            state.TrialSettled = _today().Date;
            state.Save();
            RecordLatest(answer);
            return InstallReceived(answer.LicenseFileText, "Online trial", "Trial started.");
        }

        /// <summary>
        /// The add-in's once-a-day pass. Picks the question: check in if the license is
        /// due, otherwise, after a command ran, ask for the first trial.
        /// </summary>
        /// <remarks>
        /// The once-a-day stamp is claimed only when something worth asking happened today.
        /// </remarks>
        public async Task<OnlineResult> RunBackgroundAsync(bool commandRan = false)
        {
            try
            {
                if (SafeOffline()) return Disabled_();
                DateTime today = _today().Date;
                OnlineState state = LoadState();
                // Dates only, so any number of calls on one day make at most one pass.
                if (state.LastBackground.HasValue && state.LastBackground.Value == today) return OnlineResult.Nothing;

                // The two things it may ask for on its own: a trial waiting, and a
                // check-in with the lease inside its window.
                var leased = LeasedLicense();
                bool checkInDue = leased != null && CheckInDue(leased.Value.Data, today);
                // A trial is asked for only after a command has run, so merely starting the add-in
                // makes no trial request.
                if (!checkInDue && !(commandRan && TrialDue())) return OnlineResult.Nothing;

                // The day's stamp is saved before the network call. A failed or unreachable answer
                // waits until tomorrow rather than retrying on every command.
                state.LastBackground = today;
                state.Save();
                // When both are possible, check-in wins. The trial can only be due with no license
                // file present, so both rarely apply.
                return checkInDue ? await CheckInAsync(true).ConfigureAwait(false) : await RequestTrialAsync().ConfigureAwait(false);
            }
            catch (Exception ex) { return Failed("background", ex); }
        }

        /// <summary>
        /// The add-in's one-time notice, handed over and erased at most once. Empty when
        /// there is nothing new to say.
        /// </summary>
        public string TakeNotice()
        {
            OnlineState state = LoadState();
            string notice = state.Notice;
            if (notice.Length == 0) return string.Empty;
            // Cleared and saved before returning, so the notice is handed over at most once.
            state.Notice = string.Empty;
            state.Save();
            return notice;
        }

        /// <summary>
        /// Whether a license file that lives online is in effect here, checked now rather
        /// than remembered.
        /// </summary>
        public bool HasOnlineLicense { get { return LeasedLicense() != null; } }

        /// <summary>
        /// Whether this computer is still owed its first trial period: this computer's code
        /// is read, no license file is visible, no online trial was used or settled here,
        /// and the local trial period still has something to say.
        /// </summary>
        private bool TrialDue()
        {
            // Any visible license file, even one for another version, means no trial is asked for.
            if (_service.Computer.Code == null || _service.AnyLicenseFileExists()) return false;
            OnlineState state = LoadState();
            if (state.TrialUsed != null || state.TrialSettled != null) return false;
            // A trial is due only while the local trial period still reports something for today.
            return new TrialPeriod(_service.Locations.TrialFile).Peek(_today()) != null;
        }

        /// <summary>
        /// The effective license file, when this computer's code is known and the file is
        /// one that lives online, with the status it came from, so a refusal may remove
        /// that file. A file without a lease has nothing to check in against and is not here.
        /// </summary>
        private (LicenseStatus Status, LicenseData Data)? LeasedLicense()
        {
            if (_service.Computer.Code == null) return null;
            LicenseStatus status = _service.Peek();
            LicenseVerdict verdict = status.Verdict;
            if (verdict == null || verdict.File == null || verdict.Seat == null || status.SourcePath == null) return null;
            // CheckInRequired is kept so an overdue lease can still be renewed. Any state missing
            // from this list makes check-in, offline conversion and deactivation report nothing to
            // do or unusable.
            if (verdict.State != LicenseState.Valid && verdict.State != LicenseState.UpdatesEnded && verdict.State != LicenseState.CheckInRequired) return null;
            LicenseData data = verdict.File.Data;
            // A file without a lease has nothing to renew, so it is treated as having no online
            // license.
            if (data.LeaseUntil == null) return null;
            return (status, data);
        }

        /// <summary>
        /// Installs received text through the license service and says in one sentence
        /// what happened.
        /// </summary>
        private OnlineResult InstallReceived(string text, string what, string success)
        {
            LicenseVerdict verdict;
            try { verdict = _service.Install(text); }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                _log(what + ": the license could not be saved: " + ex.Message);
                return new OnlineResult(OnlineResultKind.Unusable, "The license could not be saved to " + _service.Locations.PerUserFile + ": " + ex.Message, "");
            }
            // Only these two states are turned down. Any other state is saved and reported Done,
            // with a message saying when it does not cover this version.
            if (verdict.State == LicenseState.Invalid || verdict.State == LicenseState.OtherComputer)
            {
                _log(what + ": the received license file was not accepted: " + verdict.Message);
                return new OnlineResult(OnlineResultKind.Unusable, "velvifen.com sent a license file this copy cannot use: " + verdict.Message, "", verdict);
            }
            _log(what + ": installed " + verdict.File.Data.LicenseId + " (" + verdict.State + ")");
            DateTime? lease = verdict.File.Data.LeaseUntil;
            // Only the check-in success text holds {lease}. The other texts pass through
            // unchanged.
            string message = success.Replace("{lease}", lease == null ? "the next check-in" : LicenseData.FriendlyDate(lease.Value));
            // This replaces the success text, so a saved file that does not cover this version
            // never reads as a plain success.
            if (verdict.State != LicenseState.Valid)
                message = "Saved, but it does not cover this version: " + verdict.Message;
            return new OnlineResult(OnlineResultKind.Done, message, "", verdict);
        }

        private static bool IsGone(string error)
        {
            return String.Equals(error, "revoked", StringComparison.Ordinal) || String.Equals(error, "not_activated_here", StringComparison.Ordinal);
        }

        /// <summary>
        /// Takes away a license velvifen.com no longer recognizes, and says why the next
        /// time a command here runs: Setwise.lic.bak is left beside it, so nothing stays
        /// silent and nothing is deleted without a trace.
        /// </summary>
        private void RemoveGoneLicense(LicenseStatus status, OnlineResponse response)
        {
            OnlineState state = LoadState();
            // Only the per-user file is removed. A file in the all-users folder is left, and the
            // notice points the person to whoever placed it.
            if (String.Equals(status.SourcePath, _service.Locations.PerUserFile, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    _service.RemovePerUser();
                    state.Notice = response.Message + " The license file was removed from this computer and kept as Setwise.lic.bak in " + _service.Locations.PerUserFolder + ".";
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                {
                    // When removal fails the server's reason is still stored, so the next notice
                    // is never silent.
                    state.Notice = response.Message;
                }
            }
            else
            {
                state.Notice = response.Message + " The license file in " + _service.Locations.AllUsersFolder + " was placed by IT; ask IT to remove or replace it.";
            }
            state.Save();
        }

        /// <summary>Removes the per-user file; false when the file could not be removed, so the caller says that instead of claiming the release is finished.</summary>
        private bool TryDelete()
        {
            try { _service.DeletePerUser(); return true; }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Stores the latest release velvifen.com last reported to this product,
        /// for the next session's window.
        /// </summary>
        private void RecordLatest(OnlineResponse response)
        {
            try
            {
                UpdateNotice.Record(_service.Locations.OnlineStateFile, response.Latest, _service.Build.VersionText);
            }
            catch (Exception)
            {
                // A cache that never saves is missing information, not an error somebody
                // taking a license action should hear about.
            }
        }

        private OnlineState LoadState()
        {
            return OnlineState.Load(_service.Locations.OnlineStateFile);
        }

        /// <summary>The switch, read live, treating any failure as switched on: network traffic has to earn its way past a live read.</summary>
        private bool SafeOffline()
        {
            // An exception reading the switch counts as switched off, so no request goes out.
            try { return _offline(); }
            catch (Exception) { return true; }
        }

        private static OnlineResult Disabled_()
        {
            return new OnlineResult(OnlineResultKind.Disabled, "Online licensing is turned off on this computer by an IT setting. Use the offline license file instead.", "");
        }

        /// <summary>A request that died on an exception: the license window always gets an answer, and the error is logged (exception type and message only, never the key or the file).</summary>
        private OnlineResult Failed(string what, Exception ex)
        {
            _log("Online " + what + " failed: " + ex.GetType().Name + ": " + ex.Message);
            // Every exception is reported as unreachable, so the caller handles one kind of
            // failure and the window always has a sentence to show.
            return new OnlineResult(OnlineResultKind.Unreachable, "Could not reach velvifen.com.", "");
        }
    }
}
