namespace ZalveRix.Core.Licensing
{
    using System;

    /// <summary>The one answer the verifier gives for a license file.</summary>
    public sealed class LicenseVerdict
    {
        /// <summary>
        /// Invalid verdicts carry no file, so their File, Seat and SignedBy stay null.
        /// </summary>
        internal LicenseVerdict(LicenseState state, string message, LicenseFile file, DateTime? updatesUntil, SeatActivation seat = null)
        {
            State = state;
            Message = message;
            File = file;
            EffectiveUpdatesUntil = updatesUntil;
            Seat = seat;
        }

        /// <summary>The seat entry this verdict used (null when no seat matched or the file is invalid).</summary>
        public SeatActivation Seat { get; }

        /// <summary>The key whose signature verified, or null.</summary>
        public TrustedKey SignedBy { get; internal set; }

        public LicenseState State { get; }

        /// <summary>One plain-words line about why, and what to do.</summary>
        public string Message { get; }

        /// <summary>The parsed file, kept when its shape was valid, so status screens can read it.</summary>
        public LicenseFile File { get; }

        /// <summary>The last build date this license still allows, or null when updates are not limited.</summary>
        public DateTime? EffectiveUpdatesUntil { get; }

        /// <summary>True only for Valid, the one state that stops the trial clock.</summary>
        public bool Allows { get { return State == LicenseState.Valid; } }
    }

    /// <summary>
    /// Checks a license file against this build and this computer. Pure: no file
    /// storage, no dialogs, no registry. The caller supplies the key ring, the
    /// revocation list, today's date, and this build's release date.
    /// </summary>
    public static class LicenseVerifier
    {
        /// <summary>
        /// Checks text against the compiled-in keys, the compiled-in revoked list,
        /// the build this running copy reports, and this computer's machine-ID snapshot.
        /// </summary>
        public static LicenseVerdict Check(string text, DateTime today)
        {
            return Check(text, TrustedKeys.Production, TrustedKeys.Revoked, BuildStamp.Current, today, ThisComputer.Read(MachineIdSources.Default));
        }

        /// <summary>
        /// Parses the file, verifies its signature, then checks in this order: the
        /// data's own problems, revocation, the seat for this computer, the lease date,
        /// a trial file's expiry, and the updates window for this build. The first
        /// failing check names the problem.
        /// </summary>
        public static LicenseVerdict Check(
            string text,
            System.Collections.Generic.IReadOnlyList<TrustedKey> keys,
            System.Collections.Generic.IReadOnlyCollection<string> revoked,
            BuildStamp build,
            DateTime today,
            ThisComputer computer)
        {
            LicenseVerdict verdict = CheckCore(text, keys, revoked, build, today, computer);
            // SignedBy is filled for every verdict that kept its file. It prefers a key whose
            // KeyId matches the file, then any key that verifies. This verification runs
            // separately from the one in CheckCore.
            if (verdict.File != null)
            {
                byte[] signed = verdict.File.SignedBytes();
                verdict.SignedBy = System.Linq.Enumerable.FirstOrDefault(keys,
                    k => string.Equals(k.KeyId, verdict.File.KeyId, StringComparison.Ordinal) && k.Verify(signed, verdict.File.Signature))
                    ?? System.Linq.Enumerable.FirstOrDefault(keys, k => k.Verify(signed, verdict.File.Signature));
            }
            return verdict;
        }

        private static LicenseVerdict CheckCore(
            string text,
            System.Collections.Generic.IReadOnlyList<TrustedKey> keys,
            System.Collections.Generic.IReadOnlyCollection<string> revoked,
            BuildStamp build,
            DateTime today,
            ThisComputer computer)
        {
            if (computer == null) { throw new ArgumentNullException("computer"); }
            if (keys == null) { throw new ArgumentNullException("keys"); }
            // Computer, keys and build must not be null; revoked may be.
            if (build == null) { throw new ArgumentNullException("build"); }

            LicenseFile file;
            try
            {
                // Only a FormatException counts as a malformed file; any other exception from
                // Parse propagates.
                file = LicenseFile.Parse(text);
            }
            catch (FormatException ex)
            {
                return Invalid(ex.Message);
            }

            // Parsing comes first, so a malformed file reports its parse error even in a build
            // with no keys.
            if (keys.Count == 0)
            {
                return Invalid("This copy of Setwise for AutoCAD has no license key built in (a development build), so no license file can be checked.");
            }

            // KeyId is matched ordinally and case-sensitively.
            var ringKeys = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(keys, k => string.Equals(k.KeyId, file.KeyId, StringComparison.Ordinal)));
            if (ringKeys.Count == 0)
            {
                // No key carries the file's KeyId: try every key in the ring.
                ringKeys = new System.Collections.Generic.List<TrustedKey>(keys);
            }

            byte[] signed = file.SignedBytes();
            // One verifying key is enough. The signature is checked before the data's own
            // problems, so unsigned text never reaches them.
            if (!System.Linq.Enumerable.Any(ringKeys, k => k.Verify(signed, file.Signature)))
            {
                return Invalid("The license file's signature does not match. The file was changed after it was issued, or it was not issued by Setwise for AutoCAD. Use the file exactly as it was emailed to you.");
            }

            LicenseData data = file.Data;
            string problem = data.Problem();
            if (problem != null)
            {
                return Invalid(problem);
            }

            // Enumerable.Contains uses a HashSet's own comparer, so the production list matches
            // IDs ignoring case.
            if (revoked != null && System.Linq.Enumerable.Contains(revoked, data.LicenseId))
            {
                return Invalid("License " + data.LicenseId + " is no longer valid. Contact Setwise for AutoCAD support.");
            }

            // A matching seat is required before any date is looked at. OtherComputer keeps the
            // file but carries no seat.
            SeatActivation seat = data.SeatFor(computer.Code);

            if (seat == null)
            {
                // No seat in the file matches this computer's code.
                return new LicenseVerdict(LicenseState.OtherComputer, OtherComputerMessage(data, computer), file, null);
            }

            // Only dates are compared, so the lease's last day still passes. A lease until the
            // 10th passes on the 10th and needs a check-in on the 11th.
            if (data.LeaseUntil.HasValue && today.Date > data.LeaseUntil.Value.Date)
            {
                return new LicenseVerdict(LicenseState.CheckInRequired, CheckInRequiredMessage(data.LeaseUntil.Value.Date), file,
                    data.Edition == LicenseEdition.Trial ? null : EffectiveUpdatesUntil(data, build), seat);
            }

            if (data.Edition == LicenseEdition.Trial)
            {
                // Read without a HasValue check, so a trial-edition file depends on Problem()
                // having passed it.
                DateTime expires = data.Expires.Value.Date;
                if (today.Date > expires)
                {
                    return new LicenseVerdict(LicenseState.TrialFileExpired,
                        "This evaluation license ended on " + LicenseData.FriendlyDate(expires) + ".", file, null, seat);
                }
                // A valid trial file carries no updates date, so Better treats it as unlimited
                // against other Valid files.
                return new LicenseVerdict(LicenseState.Valid,
                    "Evaluation license until " + LicenseData.FriendlyDate(expires) + ".", file, null, seat);
            }

            DateTime? until = EffectiveUpdatesUntil(data, build);
            if (until == null)
            {
                return new LicenseVerdict(LicenseState.Valid,
                    "Founding license: every early-access build, then 12 months of updates after v1.0.", file, null, seat);
            }
            // Inclusive: a build released on the last covered day still runs.
            if (build.ReleaseDate <= until.Value)
            {
                return new LicenseVerdict(LicenseState.Valid,
                    "Licensed. Updates until " + LicenseData.FriendlyDate(until.Value) + ".", file, until, seat);
            }
            return new LicenseVerdict(LicenseState.UpdatesEnded, UpdatesEndedMessage(until.Value, build), file, until, seat);
        }

        /// <summary>The plain-words message for a license that does not cover this computer.</summary>
        public static string OtherComputerMessage(LicenseData data, ThisComputer computer)
        {
            if (data == null) { throw new ArgumentNullException("data"); }
            if (computer == null) { throw new ArgumentNullException("computer"); }
            // An unreadable machine code gets a different message that carries the reading
            // problem.
            if (!computer.Known)
            {
                return "License " + data.LicenseId + " could not be matched to this computer: " + computer.Problem
                    + " Email support@velvifen.com with your order number and this message.";
            }
            return "This license is for other computers. This computer's code is " + computer.Code
                + ". To use license " + data.LicenseId + " here, enter this code and your order number on the activation page at velvifen.com, or email them to support@velvifen.com"
                + " (the Copy button in the About / License window copies a ready-to-send request). Each user can have up to 2 computers.";
        }

        /// <summary>
        /// The last build date this license pays for: the earlier of the file's
        /// UpdatesUntil and the founding rule (12 months after v1.0). Null means unlimited.
        /// </summary>
        public static DateTime? EffectiveUpdatesUntil(LicenseData data, BuildStamp build)
        {
            if (data == null) { throw new ArgumentNullException("data"); }
            if (build == null) { throw new ArgumentNullException("build"); }

            DateTime? fromRule = null;
            if (string.Equals(data.UpdatesRule, "v1-release-plus-12-months", StringComparison.Ordinal))
            {
                if (build.IsPreV1)
                {
                    return null;
                }
                // A v1 date of 1 June gives 1 June a year later. AddMonths clamps month ends, so
                // 29 February gives 28 February.
                fromRule = build.V1DateForFounding.AddMonths(12);
            }
            // The earlier of the two dates wins. With no rule, the file's date alone decides. Only
            // the file's date is cut to .Date here.
            if (data.UpdatesUntil.HasValue && (fromRule == null || data.UpdatesUntil.Value <= fromRule.Value))
            {
                return data.UpdatesUntil.Value.Date;
            }
            return fromRule;
        }

        public static string CheckInRequiredMessage(DateTime leaseUntil)
        {
            return "This license needs to check in with velvifen.com. Its online lease ended on "
                + LicenseData.FriendlyDate(leaseUntil) + ". Connect this computer to the internet and open the License window to check in, or email support@velvifen.com for an offline license file.";
        }

        public static string UpdatesEndedMessage(DateTime until, BuildStamp build)
        {
            return "Your updates window ended on " + LicenseData.FriendlyDate(until) + ". This version of Setwise for AutoCAD ("
                + build.VersionText + ", released " + LicenseData.FriendlyDate(build.ReleaseDate) + ") requires an update renewal. "
                + "Your licensed version keeps working: any Setwise for AutoCAD release up to " + LicenseData.FriendlyDate(until)
                + " runs with this license file forever. Reinstall it from the download link in your license email, or renew updates to use this version.";
        }

        private static LicenseVerdict Invalid(string message)
        {
            // An Invalid verdict drops the parsed file even when parsing succeeded.
            return new LicenseVerdict(LicenseState.Invalid, message, null, null);
        }
    }
}
