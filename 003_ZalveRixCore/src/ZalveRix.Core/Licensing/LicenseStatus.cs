namespace ZalveRix.Core.Licensing
{
    /// <summary>
    /// The whole licensing decision in one place: whether commands may run and the
    /// line that explains it.
    /// </summary>
    public sealed class LicenseStatus
    {
        /// <summary>
        /// Internal, so only LicenseService builds a status. Trial is null for Licensed and for
        /// both NotLicensed paths that skip the trial (check-in and online-ended), so TrialStarted
        /// reads true for them.
        /// </summary>
        internal LicenseStatus(LicenseMode mode, string headline, LicenseVerdict verdict, string sourcePath, TrialStatus trial, BuildStamp build)
        {
            Mode = mode;
            Headline = headline;
            Verdict = verdict;
            SourcePath = sourcePath;
            Trial = trial;
            Build = build;
        }

        public LicenseMode Mode { get; }

        /// <summary>One line for About / License and the disabled-command message.</summary>
        public string Headline { get; }

        /// <summary>The verdict about the license file, or null when there is none.</summary>
        public LicenseVerdict Verdict { get; }

        /// <summary>Where the chosen license file was found, or null.</summary>
        public string SourcePath { get; }

        /// <summary>The 14-day trial, or null when a license file decides.</summary>
        public TrialStatus Trial { get; }

        public BuildStamp Build { get; }

        /// <summary>True once the user has run a command: the trial clock started.</summary>
        public bool TrialStarted { get { return Trial == null || !Trial.IsNotStarted; } }

        /// <summary>Whether commands may run at all. NotLicensed is the only no.</summary>
        public bool AllowsCommands { get { return Mode != LicenseMode.NotLicensed; } }

        /// <summary>The data of the chosen license file, or null.</summary>
        public LicenseData Data
        {
            // Both a missing verdict and a verdict without a parsed file (Invalid) give null here.
            get { return (Verdict != null && Verdict.File != null) ? Verdict.File.Data : null; }
        }
    }

    /// <summary>
    /// Evaluates the local licensing state. One object decides, so what is shown and
    /// what is enforced always agree.
    /// </summary>
    public sealed class LicenseService
    {
        private readonly LicenseLocations _locations;
        private readonly System.Collections.Generic.IReadOnlyList<TrustedKey> _keys;
        private readonly System.Collections.Generic.IReadOnlyCollection<string> _revoked;
        private readonly BuildStamp _build;
        private readonly ThisComputer _computer;
        private readonly System.Func<System.DateTime> _today;

        /// <summary>
        /// The machine ID is read once, when the service is built. Today is read again on every
        /// call, so a long-lived service follows midnight.
        /// </summary>
        public LicenseService() : this(
            LicenseLocations.Default,
            TrustedKeys.Production,
            TrustedKeys.Revoked,
            BuildStamp.Current,
            ThisComputer.Read(MachineIdSources.Default),
            delegate { return System.DateTime.Today; }
        ) { }

        public LicenseService(
            LicenseLocations locations,
            System.Collections.Generic.IReadOnlyList<TrustedKey> keys,
            System.Collections.Generic.IReadOnlyCollection<string> revoked,
            BuildStamp build,
            ThisComputer computer,
            System.Func<System.DateTime> today)
        {
            if (locations == null) { throw new System.ArgumentNullException("locations"); }
            if (keys == null) { throw new System.ArgumentNullException("keys"); }
            if (build == null) { throw new System.ArgumentNullException("build"); }
            if (computer == null) { throw new System.ArgumentNullException("computer"); }
            // Revoked is the one optional dependency; a null list becomes an empty one below.
            if (today == null) { throw new System.ArgumentNullException("today"); }
            _locations = locations;
            _keys = keys;
            _revoked = revoked ?? new string[0];
            _build = build;
            _computer = computer;
            _today = today;
        }

        /// <summary>
        /// Answers whether the trial has ended online. Null means no online check.
        /// </summary>
        public System.Func<bool> TrialEndedOnline { get; set; }

        public static LicenseService CreateDefault()
        {
            LicenseService service = new LicenseService();
            // The delegate reads service.Locations when it is called, not when it is created. With
            // the offline switch set, the answer is always "not ended".
            service.TrialEndedOnline = delegate
            {
                if (Online.OfflineSwitch.IsSet())
                {
                    return false;
                }
                Online.OnlineState state = Online.OnlineState.Load(service.Locations.OnlineStateFile);
                return state.TrialUsed.HasValue;
            };
            return service;
        }

        /// <summary>The machine-ID snapshot shown in About / License and matched against seats.</summary>
        public ThisComputer Computer { get { return _computer; } }

        public LicenseLocations Locations { get { return _locations; } }

        public BuildStamp Build { get { return _build; } }

        /// <summary>True only when this build was compiled with at least one public key.</summary>
        public bool AcceptsLicenses { get { return _keys.Count > 0; } }

        /// <summary>Checks one license file's text without writing anything.</summary>
        public LicenseVerdict Check(string text)
        {
            // Today is read on each call, so two checks made either side of midnight can disagree.
            return LicenseVerifier.Check(text, _keys, _revoked, _build, _today(), _computer);
        }

        /// <summary>
        /// The user's actual state: a valid license file wins, otherwise the 14-day
        /// trial, otherwise NotLicensed. Evaluate starts the trial clock; Peek never
        /// starts it.
        /// </summary>
        public LicenseStatus Evaluate()
        {
            return Evaluate(true);
        }

        /// <summary>Evaluate without starting the trial clock.</summary>
        public LicenseStatus Peek()
        {
            return Evaluate(false);
        }

        private LicenseStatus Evaluate(bool startTrial)
        {
            LicenseVerdict chosenVerdict = null;
            string chosenPath = null;
            // Both files are checked and the best verdict kept. The per-user file is visited first
            // and Better keeps current on a tie, so on equal standing the per-user file wins.
            foreach (string path in new string[] { _locations.PerUserFile, _locations.AllUsersFile })
            {
                // A missing or unreadable file is skipped rather than counted as Invalid.
                string text = ReadOrNull(path);
                if (text == null)
                {
                    continue;
                }
                LicenseVerdict verdict = Check(text);
                if (chosenVerdict == null || Better(verdict, chosenVerdict))
                {
                    chosenVerdict = verdict;
                    chosenPath = path;
                }
            }

            // Only Valid returns here. UpdatesEnded, OtherComputer and the rest fall through to
            // the trial, and their message is appended as leaseNote.
            if (chosenVerdict != null && chosenVerdict.Allows)
            {
                return new LicenseStatus(LicenseMode.Licensed, Describe(chosenVerdict), chosenVerdict, chosenPath, null, _build);
            }

            // A license that must check in stops here rather than falling back to the trial.
            if (chosenVerdict != null && chosenVerdict.State == LicenseState.CheckInRequired)
            {
                return new LicenseStatus(LicenseMode.NotLicensed, chosenVerdict.Message, chosenVerdict, chosenPath, null, _build);
            }

            // The online answer comes before the local trial record, so a fresh local record does
            // not override a trial that ended online.
            if (TrialEndedOnline != null && SafeTrialEndedOnline())
            {
                return new LicenseStatus(
                    LicenseMode.NotLicensed,
                    TrialEndedOnlineMessage + (chosenVerdict == null ? string.Empty : " Your license file was not used: " + chosenVerdict.Message),
                    chosenVerdict, chosenPath, null, _build);
            }

            TrialPeriod trialPeriod = new TrialPeriod(_locations.TrialFile);
            string leaseNote = chosenVerdict == null ? null : chosenVerdict.Message;

            // Peek on a never-started trial reports the full length and writes nothing.
            // TrialStatus.NotStarted sets IsNotStarted so callers can tell.
            if (!startTrial && trialPeriod.Peek(_today()) == null)
            {
                string message = "Trial: " + TrialPeriod.Days + " days, starting the first time you use a Setwise for AutoCAD tool. Every feature works during the trial.";
                if (leaseNote != null)
                {
                    message += " Your license file was not used: " + leaseNote;
                }
                return new LicenseStatus(LicenseMode.Trial, message, chosenVerdict, chosenPath,
                    TrialStatus.NotStarted(_today()), _build);
            }

            // When startTrial is false, Peek is non-null here because the null case returned
            // above. When it is true, Evaluate writes the record on first use.
            TrialStatus trial = startTrial ? trialPeriod.Evaluate(_today()) : trialPeriod.Peek(_today());
            if (trial.Active)
            {
                // Example: started on the 1st, today the 3rd: DaysUsed 2, DaysLeft 12, LastDay the
                // 14th.
                string days = trial.DaysLeft == 1 ? "1 day" : (trial.DaysLeft + " days");
                string trialMessage = "Trial: " + days + " left (until " + LicenseData.FriendlyDate(trial.LastDay) + "). Every feature works during the trial.";
                if (leaseNote != null)
                {
                    trialMessage += " Your license file was not used: " + leaseNote;
                }
                return new LicenseStatus(LicenseMode.Trial, trialMessage, chosenVerdict, chosenPath, trial, _build);
            }

            // A rejected license's message takes priority over the trial-ended text, since it says
            // what to fix.
            string notLicensed = leaseNote
                ?? ("The " + TrialPeriod.Days + "-day trial ended on " + LicenseData.FriendlyDate(trial.LastDay)
                    + ". Buy a license, then enter your license key in the About / License window to keep using Setwise for AutoCAD.");
            return new LicenseStatus(LicenseMode.NotLicensed, notLicensed, chosenVerdict, chosenPath, trial, _build);
        }

        /// <summary>
        /// Verifies the text and writes it to the per-user file, replacing any existing
        /// license file (with a .bak copy so nothing is lost). Returns the verdict; the
        /// file is written only when the verdict is not Invalid and not OtherComputer.
        /// </summary>
        public LicenseVerdict Install(string text)
        {
            LicenseVerdict verdict = Check(text);
            // Only Invalid, OtherComputer and fileless verdicts are refused. UpdatesEnded,
            // CheckInRequired, TrialFileExpired and Valid files are all written.
            if (verdict.State == LicenseState.Invalid || verdict.State == LicenseState.OtherComputer
                || verdict.File == null)
            {
                return verdict;
            }
            // Only the per-user location is written; the all-users file is never touched here.
            // Write failures are not caught and reach the caller.
            System.IO.Directory.CreateDirectory(_locations.PerUserFolder);
            string target = _locations.PerUserFile;
            string temp = target + ".tmp";
            // The text goes to .tmp first as UTF-8 without a BOM. File.Replace then swaps it in
            // and keeps the previous file as .bak.
            System.IO.File.WriteAllText(temp, verdict.File.ToText(), new System.Text.UTF8Encoding(false));
            if (System.IO.File.Exists(target))
            {
                System.IO.File.Replace(temp, target, target + ".bak", true);
            }
            else
            {
                // With no existing target this is a plain move, and no .bak is made.
                System.IO.File.Move(temp, target);
            }
            return verdict;
        }

        /// <summary>Removes the per-user license file (moving it to .bak). False when there was none.</summary>
        public bool RemovePerUser()
        {
            string path = _locations.PerUserFile;
            if (!System.IO.File.Exists(path))
            {
                return false;
            }
            string backup = path + ".bak";
            // Only one backup is kept. File.Move fails when the destination exists, so any older
            // .bak is deleted first.
            if (System.IO.File.Exists(backup))
            {
                System.IO.File.Delete(backup);
            }
            System.IO.File.Move(path, backup);
            return true;
        }

        /// <summary>Deletes the per-user license file outright. False when there was none.</summary>
        public bool DeletePerUser()
        {
            string path = _locations.PerUserFile;
            if (!System.IO.File.Exists(path))
            {
                return false;
            }
            System.IO.File.Delete(path);
            return true;
        }

        /// <summary>True when either location holds a license file (valid or not).</summary>
        public bool AnyLicenseFileExists()
        {
            try
            {
                return System.IO.File.Exists(_locations.PerUserFile) || System.IO.File.Exists(_locations.AllUsersFile);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return true;
            }
        }

        private bool SafeTrialEndedOnline()
        {
            try
            {
                return TrialEndedOnline();
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return false;
            }
        }

        public const string TrialEndedOnlineMessage =
            "Your trial on this computer has ended. Buy a license at velvifen.com, then enter your license key in the License window to activate it.";

        /// <summary>The notice for a build that accepts no license files.</summary>
        public const string UnkeyedNotice =
            "Test build: licenses not accepted. This build has no production license key, so no license file can be installed; it runs on the trial only. Do not distribute it.";

        private static string Describe(LicenseVerdict verdict)
        {
            // Reached only with an allowing verdict, whose File is always set. A dated trial file
            // gets its own wording.
            LicenseData data = verdict.File.Data;
            if (data.Edition == LicenseEdition.Trial && data.Expires.HasValue)
            {
                return "Trial until " + LicenseData.FriendlyDate(data.Expires.Value)
                    + ". Every feature works during the trial.";
            }
            // The two parts are joined with ", " only when both are set; otherwise whichever is
            // non-empty is used. Both are read as non-null strings.
            string who = data.Licensee.Length > 0 && data.Organization.Length > 0
                ? (data.Licensee + ", " + data.Organization)
                : (data.Licensee + data.Organization);
            // The "Licensed. " prefix is stripped so the line does not read "Licensed to X.
            // Licensed. Updates ...".
            string rest = verdict.Message.StartsWith("Licensed. ", System.StringComparison.Ordinal)
                ? verdict.Message.Substring("Licensed. ".Length)
                : verdict.Message;
            return "Licensed to " + who + ". " + rest;
        }

        /// <summary>Prefers the candidate that allows more; ties go to current.</summary>
        private static bool Better(LicenseVerdict candidate, LicenseVerdict current)
        {
            int candidateRank = Rank(candidate.State);
            int currentRank = Rank(current.State);
            if (candidateRank != currentRank)
            {
                // A higher rank wins outright, whatever the dates.
                return candidateRank > currentRank;
            }
            // Same rank: the file whose updates run later wins.
            if (candidate.State == LicenseState.Valid || candidate.State == LicenseState.UpdatesEnded)
            {
                // A missing date counts as unlimited (MaxValue), so an unlimited file beats any
                // dated one. Two unlimited files tie, and current stays.
                System.DateTime candidateUntil = candidate.EffectiveUpdatesUntil ?? System.DateTime.MaxValue;
                System.DateTime currentUntil = current.EffectiveUpdatesUntil ?? System.DateTime.MaxValue;
                return candidateUntil > currentUntil;
            }
            return false;
        }

        private static int Rank(LicenseState state)
        {
            // Higher means it allows more. Any state not listed falls to 0 alongside Invalid.
            switch (state)
            {
                case LicenseState.Valid: return 5;
                case LicenseState.UpdatesEnded: return 4;
                case LicenseState.CheckInRequired: return 3;
                case LicenseState.TrialFileExpired: return 2;
                case LicenseState.OtherComputer: return 1;
                default: return 0;  // Invalid
            }
        }

        private static string ReadOrNull(string path)
        {
            try
            {
                // A file deleted between Exists and the read throws IOException, which is caught
                // below.
                return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return null;
            }
        }
    }
}
