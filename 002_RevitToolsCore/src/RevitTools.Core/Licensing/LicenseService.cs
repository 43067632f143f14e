using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using RevitTools.Core.Licensing.Online;

namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// Evaluates the license for the running build and installs license files. Everything it
    /// needs to judge is injected (locations, keys, revocations, build stamp, computer, clock).
    /// </summary>
    public sealed class LicenseService
    {
        /// <summary>
        /// Shown when a machine that has used its online trial has no usable license file.
        /// Names the one action that works.
        /// </summary>
        public const string TrialEndedOnlineMessage =
            "Your trial on this computer has ended. Buy a license at velvifen.com, then " +
            "enter your license key in the About window to activate it.";

        /// <summary>What a build with no production key says; it runs on the trial alone.</summary>
        public const string UnkeyedNotice =
            "Test build: licenses not accepted. This build has no production license key, so no " +
            "license file can be installed; it runs on the trial only. Do not distribute it.";

        /// <summary>
        /// An empty list marks a build with no production key: every license text then checks as
        /// Invalid and only the trial can run.
        /// </summary>
        private readonly IReadOnlyList<TrustedKey> _keys;
        private readonly IReadOnlyCollection<string> _revoked;
        private readonly Func<DateTime> _today;

        /// <summary>The production Setwise instance: real paths, production keys, this build, today.</summary>
        public LicenseService()
            : this(LicenseLocations.Default, TrustedKeys.Production, TrustedKeys.Revoked,
                BuildStamp.Current, ThisComputer.Read(MachineIdSources.Default), () => DateTime.Today)
        {
        }

        /// <summary>
        /// Every input except revoked is required; a null revoked list means nothing is revoked.
        /// </summary>
        public LicenseService(LicenseLocations locations, IReadOnlyList<TrustedKey> keys,
            IReadOnlyCollection<string> revoked, BuildStamp build, ThisComputer computer,
            Func<DateTime> today)
        {
            Locations = locations ?? throw new ArgumentNullException("locations");
            _keys = keys ?? throw new ArgumentNullException("keys");
            // Null is tolerated here so callers with no revocation list need not build an empty
            // one.
            _revoked = revoked ?? new string[0];
            Build = build ?? throw new ArgumentNullException("build");
            Computer = computer ?? throw new ArgumentNullException("computer");
            _today = today ?? throw new ArgumentNullException("today");
        }

        /// <summary>
        /// Asks whether this machine's online trial is over. Set only on the instance from
        /// <see cref="CreateDefault"/>, where it means online licensing is on and the online
        /// state records a used trial; left unset, the service never touches that file.
        /// </summary>
        public Func<bool> TrialEndedOnline { get; set; }

        public static LicenseService CreateDefault()
        {
            var service = new LicenseService();
            // The lambda captures the service and reads the online state file afresh on every
            // Evaluate. With the offline switch set it is always false, so only the local trial
            // file decides.
            service.TrialEndedOnline = () =>
                !OfflineSwitch.IsSet()
                && OnlineState.Load(service.Locations.OnlineStateFile).TrialUsed.HasValue;
            return service;
        }

        public ThisComputer Computer { get; }

        public LicenseLocations Locations { get; }

        public BuildStamp Build { get; }

        /// <summary>True when this installed build trusts at least one production key. False on test builds.</summary>
        public bool AcceptsLicenses { get { return _keys.Count > 0; } }

        /// <summary>Judges license text against this build and computer. Checking is silent: nothing is written.</summary>
        public LicenseVerdict Check(string text)
        {
            return LicenseVerifier.Check(text, _keys, _revoked, Build, _today(), Computer);
        }

        /// <summary>The full status the UI and the gate use; starts the trial the first time it runs.</summary>
        public LicenseStatus Evaluate()
        {
            return Evaluate(true);
        }

        /// <summary>
        /// The same status without ever starting the trial clock: a machine that has never
        /// used Setwise is shown the trial as not started.
        /// </summary>
        public LicenseStatus Peek()
        {
            return Evaluate(false);
        }

        /// <summary>
        /// Precedence, first match wins: a file that allows work, then a file needing check-in,
        /// then an online trial already used, then the local trial. A readable file that loses
        /// still adds its message to the trial text.
        /// </summary>
        private LicenseStatus Evaluate(bool startTrial)
        {
            // The file to use is the best-ranked one present (a Valid file beats an expired
            // trial beats another-computer...), per-user before all-users. Unreadable files
            // are skipped, not fatal: the worst case is falling through to the trial.
            LicenseVerdict best = null;
            string bestPath = null;
            // Per-user is read first, and Better returns false on a tie, so on equal footing the
            // per-user file wins.
            foreach (string path in new[] { Locations.PerUserFile, Locations.AllUsersFile })
            {
                string text = ReadOrNull(path);
                if (text == null)
                {
                    continue;
                }
                LicenseVerdict verdict = Check(text);
                // The first readable file becomes best even when Invalid (rank 0). Its message
                // then shows as the reason the license file was not used.
                if (best == null || Better(verdict, best))
                {
                    best = verdict;
                    bestPath = path;
                }
            }

            if (best != null && best.Allows)
            {
                return new LicenseStatus(LicenseMode.Licensed, Describe(best), best, bestPath,
                    null, Build);
            }
            if (best != null && best.State == LicenseState.CheckInRequired)
            {
                // Licensed work paused until check-in: the gate shows this license's own
                // reason, never the trial fallback.
                return new LicenseStatus(LicenseMode.NotLicensed, best.Message, best,
                    bestPath, null, Build);
            }
            // An IO or access failure while reading the online state counts as "not ended", so the
            // local trial decides.
            if (TrialEndedOnline != null && SafeTrialEndedOnline())
            {
                // Online trial already used on this machine and no usable license file: fail
                // closed rather than letting a deleted file restart the trial.
                return new LicenseStatus(LicenseMode.NotLicensed,
                    TrialEndedOnlineMessage
                        + (best == null ? string.Empty : " Your license file was not used: " + best.Message),
                    best, bestPath, null, Build);
            }

            TrialPeriod trial = new TrialPeriod(Locations.TrialFile);
            string note = best == null ? null : best.Message;

            // Only the passive path can get here with no trial file. Evaluate(true) creates the
            // file instead.
            if (!startTrial && trial.Peek(_today()) == null)
            {
                // Nobody has used the trial yet: no clock starts in a passive look.
                string text = "Trial: " + TrialPeriod.Days + " days, starting the first time you use a "
                    + "Setwise command. Every feature works during the trial.";
                if (note != null) { text += " Your license file was not used: " + note; }
                return new LicenseStatus(LicenseMode.Trial, text, best, bestPath,
                    TrialStatus.NotStarted(_today()), Build);
            }

            // Never null here: on the passive path the Peek above already returned a status.
            TrialStatus status = startTrial ? trial.Evaluate(_today()) : trial.Peek(_today());
            if (status.Active)
            {
                // For example, with 14 days and 13 used, DaysLeft is 1 and the text reads "1 day".
                string word = status.DaysLeft == 1 ? "1 day" : status.DaysLeft + " days";
                string text = "Trial: " + word + " left (until "
                    + LicenseData.FriendlyDate(status.LastDay)
                    + "). Every feature works during the trial.";
                if (note != null) { text += " Your license file was not used: " + note; }
                return new LicenseStatus(LicenseMode.Trial, text, best, bestPath, status, Build);
            }

            // A rejected license file's own reason takes precedence over the generic trial-ended
            // text.
            string reason = note ?? "The " + TrialPeriod.Days + "-day trial ended on "
                + LicenseData.FriendlyDate(status.LastDay) + ". Enter your license key to keep using Setwise.";
            return new LicenseStatus(LicenseMode.NotLicensed, reason, best, bestPath, status, Build);
        }

        /// <summary>
        /// Validates license text and writes it to the per-user license file (through a temporary
        /// file, with a .bak of what it replaced). Invalid text and files for other computers are
        /// never written.
        /// </summary>
        public LicenseVerdict Install(string text)
        {
            LicenseVerdict verdict = Check(text);
            // Valid, UpdatesEnded, CheckInRequired and TrialFileExpired files are all written. A
            // file in one of those states can become usable later, after an update, a check-in or
            // a different build.
            if (verdict.State == LicenseState.Invalid
                || verdict.State == LicenseState.OtherComputer || verdict.File == null)
            {
                return verdict;
            }

            // No IO errors are caught from here on; they reach the caller after the verdict has
            // been computed.
            Directory.CreateDirectory(Locations.PerUserFolder);
            string path = Locations.PerUserFile;
            string temp = path + ".tmp";
            // The parsed file's ToText is written, not the raw input. It goes to a temp file
            // first, so a failed write never leaves a half-written license file in place.
            File.WriteAllText(temp, verdict.File.ToText(), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // File.Replace needs an existing destination, hence the branch. The single .bak is
                // overwritten each time.
                File.Replace(temp, path, path + ".bak", ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temp, path);
            }
            return verdict;
        }

        /// <summary>Moves the per-user license file to its .bak. Returns false when there is none.</summary>
        public bool RemovePerUser()
        {
            string path = Locations.PerUserFile;
            if (!File.Exists(path))
            {
                return false;
            }
            string backup = path + ".bak";
            // File.Move throws when the destination exists, so the old backup is removed first.
            // Only one backup is ever kept.
            if (File.Exists(backup)) { File.Delete(backup); }
            File.Move(path, backup);
            return true;
        }

        /// <summary>
        /// Unlike RemovePerUser, this keeps no backup.
        /// </summary>
        public bool DeletePerUser()
        {
            string path = Locations.PerUserFile;
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }

        /// <summary>True when a license file exists at either location (or when that cannot be told).</summary>
        public bool AnyLicenseFileExists()
        {
            try
            {
                return File.Exists(Locations.PerUserFile) || File.Exists(Locations.AllUsersFile);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                // When existence cannot be determined, the answer is "exists".
                return true;
            }
        }

        private bool SafeTrialEndedOnline()
        {
            // Only IO, access and security failures are swallowed; any other exception from the
            // delegate propagates.
            try { return TrialEndedOnline(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                return false;
            }
        }

        private static string Describe(LicenseVerdict verdict)
        {
            // Called only when the verdict allows work, and File is non-null for every verdict
            // past the signature check.
            LicenseData data = verdict.File.Data;
            if (data.Edition == LicenseEdition.Trial && data.Expires.HasValue)
            {
                return "Trial until " + LicenseData.FriendlyDate(data.Expires.Value)
                    + ". Every feature works during the trial.";
            }
            // Both set gives "Ann, Acme"; with one empty, just the other, with no stray comma.
            string who = data.Licensee.Length > 0 && data.Organization.Length > 0
                ? data.Licensee + ", " + data.Organization
                : data.Licensee + data.Organization;
            // Drops the verifier's "Licensed. " prefix so the text does not read "Licensed to X.
            // Licensed. Updates until…".
            string terms = verdict.Message.StartsWith("Licensed. ", StringComparison.Ordinal)
                ? verdict.Message.Substring("Licensed. ".Length)
                : verdict.Message;
            return "Licensed to " + who + ". " + terms;
        }

        /// <summary>
        /// Higher rank wins. Equal ranks return false, so the earlier file is kept unless both are
        /// good and the candidate's window reaches strictly further.
        /// </summary>
        private static bool Better(LicenseVerdict candidate, LicenseVerdict current)
        {
            int rank = Rank(candidate.State);
            int currentRank = Rank(current.State);
            if (rank != currentRank)
            {
                return rank > currentRank;
            }
            // Two good files: the one whose usable period reaches further decides.
            if (candidate.State == LicenseState.Valid || candidate.State == LicenseState.UpdatesEnded)
            {
                // A null window never ends, so it counts as MaxValue and beats any dated one.
                DateTime candidateUntil = candidate.EffectiveUpdatesUntil ?? DateTime.MaxValue;
                DateTime currentUntil = current.EffectiveUpdatesUntil ?? DateTime.MaxValue;
                return candidateUntil > currentUntil;
            }
            return false;
        }

        /// <summary>
        /// The order here sets the file precedence in Evaluate. Invalid and any unlisted state rank
        /// 0.
        /// </summary>
        private static int Rank(LicenseState state)
        {
            switch (state)
            {
                case LicenseState.Valid: return 5;
                case LicenseState.UpdatesEnded: return 4;
                case LicenseState.CheckInRequired: return 3;
                case LicenseState.TrialFileExpired: return 2;
                case LicenseState.OtherComputer: return 1;
                default: return 0;
            }
        }

        private static string ReadOrNull(string path)
        {
            // A missing file and an unreadable one look the same to the caller: null.
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                return null;
            }
        }
    }

    /// <summary>The result of judging license text against the running build.</summary>
    public sealed class LicenseVerdict
    {
        internal LicenseVerdict(LicenseState state, string message, LicenseFile file,
            DateTime? updatesUntil, SeatActivation seat = null)
        {
            State = state;
            Message = message;
            File = file;
            EffectiveUpdatesUntil = updatesUntil;
            Seat = seat;
        }

        /// <summary>This computer's seat in the license (null when the license names no seat for it).</summary>
        public SeatActivation Seat { get; }

        /// <summary>The trusted key that verified the signature (null when none did).</summary>
        public TrustedKey SignedBy { get; internal set; }

        public LicenseState State { get; }

        /// <summary>Short, user-facing explanation of the verdict.</summary>
        public string Message { get; }

        /// <summary>The associated license file, when the text parsed and its signature verified.</summary>
        public LicenseFile File { get; }

        /// <summary>
        /// The date the license's usable updates window ends, or null when it never ends
        /// or does not apply.
        /// </summary>
        public DateTime? EffectiveUpdatesUntil { get; }

        /// <summary>
        /// Only Valid allows work; UpdatesEnded, CheckInRequired and every other state do not.
        /// </summary>
        public bool Allows { get { return State == LicenseState.Valid; } }
    }

    /// <summary>Verdict logic. Pure and deterministic given its inputs.</summary>
    public static class LicenseVerifier
    {
        /// <summary>Convenience for production code: current build settings and the committed key set.</summary>
        public static LicenseVerdict Check(string text, DateTime today)
        {
            return Check(text, TrustedKeys.Production, TrustedKeys.Revoked,
                BuildStamp.Current, today, ThisComputer.Read(MachineIdSources.Default));
        }

        /// <summary>
        /// Judges license text for one Setwise build. A Valid verdict is the only state that
        /// allows commands. <paramref name="keys"/> is the set of accepted public keys; an empty
        /// set means no key is built into this build, so no license can be Valid.
        /// </summary>
        public static LicenseVerdict Check(string text, IReadOnlyList<TrustedKey> keys,
            IReadOnlyCollection<string> revoked, BuildStamp build, DateTime today, ThisComputer computer)
        {
            LicenseVerdict verdict = CheckCore(text, keys, revoked, build, today, computer);
            if (verdict.File != null)
            {
                byte[] signed = verdict.File.SignedBytes();
                // Prefers the key the file names, then any key that verifies. File is set only
                // after some key verified the signature, so SignedBy is non-null whenever File is.
                verdict.SignedBy = System.Linq.Enumerable.FirstOrDefault(keys,
                        k => string.Equals(k.KeyId, verdict.File.KeyId, StringComparison.Ordinal)
                             && k.Verify(signed, verdict.File.Signature))
                    ?? System.Linq.Enumerable.FirstOrDefault(keys, k => k.Verify(signed, verdict.File.Signature));
            }
            return verdict;
        }

        private static LicenseVerdict CheckCore(string text, IReadOnlyList<TrustedKey> keys,
            IReadOnlyCollection<string> revoked, BuildStamp build, DateTime today, ThisComputer computer)
        {
            if (computer == null) throw new ArgumentNullException("computer");
            if (keys == null) throw new ArgumentNullException("keys");
            if (build == null) throw new ArgumentNullException("build");

            LicenseFile file;
            try
            {
                file = LicenseFile.Parse(text);
            }
            catch (FormatException error)
            {
                return Invalid(error.Message);
            }

            // Parsing comes first, so malformed text reports its format error even on a build with
            // no key.
            if (keys.Count == 0)
            {
                return Invalid("This copy of Setwise has no license key built in (a development "
                    + "build), so no license file can be checked.");
            }

            // Prefer the key the file names; a file that names no known key is still tried
            // against every key (keys roll without breaking old installs).
            List<TrustedKey> candidates = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(keys, k => string.Equals(k.KeyId, file.KeyId, StringComparison.Ordinal)));
            // When no key id matches, every trusted key is tried, so a file naming an unknown id
            // still verifies under any known key.
            if (candidates.Count == 0)
            {
                candidates = System.Linq.Enumerable.ToList(keys);
            }

            byte[] signed = file.SignedBytes();
            if (!System.Linq.Enumerable.Any(candidates, k => k.Verify(signed, file.Signature)))
            {
                return Invalid("The license file's signature does not match. The file was changed after "
                    + "it was issued, or it was not issued by VelviFen. Use the file exactly as it "
                    + "was emailed to you.");
            }

            LicenseData data = file.Data;
            string problem = data.Problem();
            if (problem != null)
            {
                return Invalid(problem);
            }

            // Enumerable.Contains defers to the collection's own Contains, so a HashSet with a
            // case-insensitive comparer matches ids ignoring case.
            if (revoked != null && System.Linq.Enumerable.Contains(revoked, data.LicenseId))
            {
                return Invalid("License " + data.LicenseId + " is no longer valid. Contact VelviFen support.");
            }

            // Seat matching comes before the lease and date checks, so a file for another computer
            // reports that regardless of its dates.
            SeatActivation seat = data.SeatFor(computer.Code);
            if (seat == null)
            {
                return new LicenseVerdict(LicenseState.OtherComputer,
                    OtherComputerMessage(data, computer), file, null);
            }

            // Compared by date only: a lease ending on day N still passes on day N and needs
            // check-in from day N+1.
            if (data.LeaseUntil.HasValue && today.Date > data.LeaseUntil.Value.Date)
            {
                // The online lease ran out: the license has to check in.
                return new LicenseVerdict(LicenseState.CheckInRequired,
                    CheckInRequiredMessage(data.LeaseUntil.Value.Date), file,
                    data.Edition == LicenseEdition.Trial ? (DateTime?)null : EffectiveUpdatesUntil(data, build),
                    seat);
            }

            if (data.Edition == LicenseEdition.Trial)
            {
                // Same day rule as the lease: the evaluation file still works on its Expires day.
                DateTime ends = data.Expires.Value.Date;
                if (today.Date > ends)
                {
                    return new LicenseVerdict(LicenseState.TrialFileExpired,
                        "This evaluation license ended on " + LicenseData.FriendlyDate(ends) + ".", file, null, seat);
                }
                return new LicenseVerdict(LicenseState.Valid,
                    "Evaluation license until " + LicenseData.FriendlyDate(ends) + ".", file, null, seat);
            }

            DateTime? until = EffectiveUpdatesUntil(data, build);
            if (until == null)
            {
                return new LicenseVerdict(LicenseState.Valid,
                    "Founding license: every early-access build, then 12 months of updates after v1.0.", file, null, seat);
            }
            // Inclusive: a build released on the window's last day is still Valid.
            if (build.ReleaseDate <= until.Value)
            {
                return new LicenseVerdict(LicenseState.Valid,
                    "Licensed. Updates until " + LicenseData.FriendlyDate(until.Value) + ".", file, until, seat);
            }
            return new LicenseVerdict(LicenseState.UpdatesEnded,
                UpdatesEndedMessage(until.Value, build), file, until, seat);
        }

        /// <summary>
        /// The other-computer message: this computer's code (or why it is unknown), then the
        /// route to request the license for it.
        /// </summary>
        public static string OtherComputerMessage(LicenseData data, ThisComputer computer)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (computer == null) throw new ArgumentNullException("computer");
            if (!computer.Known)
            {
                return "License " + data.LicenseId + " could not be matched to this computer: "
                    + computer.Problem + " Email support@velvifen.com with your order number and this message.";
            }
            return "This license is for other computers. This computer's code is " + computer.Code
                + ". To use license " + data.LicenseId
                + " here, enter this code and your order number on the activation page at velvifen.com,"
                + " or email them to support@velvifen.com (the Copy button in the About window copies a"
                + " ready-to-send request). Each user can have up to " + 2 + " computers.";
        }

        /// <summary>
        /// The usable-updates end date: the file's own date, capped for founding licenses at
        /// twelve months after v1.0; null when the window never ends (a founding license on a
        /// build before v1.0, or a file without a date).
        /// </summary>
        public static DateTime? EffectiveUpdatesUntil(LicenseData data, BuildStamp build)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (build == null) throw new ArgumentNullException("build");

            DateTime? rule = null;
            // Only the exact ordinal rule string triggers the founding cap; any other rule value
            // is ignored.
            if (string.Equals(data.UpdatesRule, "v1-release-plus-12-months", StringComparison.Ordinal))
            {
                if (build.IsPreV1)
                {
                    // No v1.0 date exists yet, so there is no update window to speak of: the
                    // license is founding terms until this build finally is v1.0.
                    return null;
                }
                // For example, a v1.0 date of day D gives a cap of D plus 12 calendar months.
                rule = build.V1DateForFounding.AddMonths(12);
            }

            // The earlier of the file's date and the cap wins. With no cap, the file's date
            // stands; with neither, the result is null.
            if (data.UpdatesUntil.HasValue && (!rule.HasValue || data.UpdatesUntil.Value <= rule.Value))
            {
                return data.UpdatesUntil.Value.Date;
            }
            return rule;
        }

        public static string CheckInRequiredMessage(DateTime leaseUntil)
        {
            return "This license needs to check in with velvifen.com. Its online lease ended on "
                + LicenseData.FriendlyDate(leaseUntil) + ". Connect this computer to the internet and open the"
                + " About window to check in, or email support@velvifen.com for an offline license file.";
        }

        public static string UpdatesEndedMessage(DateTime until, BuildStamp build)
        {
            return "Your updates window ended on " + LicenseData.FriendlyDate(until)
                + ". This version of Setwise (" + build.VersionText + ", released "
                + LicenseData.FriendlyDate(build.ReleaseDate) + ") requires an update renewal. Your licensed"
                + " version keeps working: any Setwise release up to " + LicenseData.FriendlyDate(until)
                + " runs with this license file forever. Reinstall it from the download link in your license"
                + " email, or renew updates to use this version.";
        }

        private static LicenseVerdict Invalid(string message)
        {
            return new LicenseVerdict(LicenseState.Invalid, message, null, null);
        }
    }
}
