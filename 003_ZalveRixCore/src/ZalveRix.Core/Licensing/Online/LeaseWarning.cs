namespace ZalveRix.Core.Licensing.Online
{
    using System;

    /// <summary>
    /// Decides whether to tell the user that a computer-locked (Online) license has stopped
    /// checking in, and what to say. An Online license carries a lease that check-ins renew.
    /// When the offline switch is set, the license can never check in, so the notice says that
    /// it stops working on its lease date unless it is switched to an offline license file.
    /// </summary>
    public static class LeaseWarning
    {
        /// <summary>How many days before the lease date the check-in notice can appear.</summary>
        public const int WarningDays = 14;

        /// <summary>The shared closing line of every lease notice.</summary>
        public const string Remedy = "velvifen.com/activate or support@velvifen.com";

        /// <summary>Which notice, if any, this license calls for today.</summary>
        public static LeaseWarningKind KindFor(
            LicenseData data, bool offlineSwitch,
            DateTime? checkInFailed, DateTime today)
        {
            // No lease date means there is no lease to warn about, so a null license gets no
            // notice either.
            if (data?.LeaseUntil == null) return LeaseWarningKind.None;
            var lease = data.LeaseUntil.Value;
            // The switch is tested before the day window, so its notice appears however far off
            // the lease date is, and after it has passed.
            if (offlineSwitch) return LeaseWarningKind.OfflineSwitch;
            // Whole days between dates only, so the time of day never matters. Lease 20 May, today
            // 6 May gives 14, inside the window; 5 May gives 15, outside it.
            var days = (lease.Date - today.Date).TotalDays;
            // A lease date already past gets no check-in notice.
            if (days < 0 || days > WarningDays) return LeaseWarningKind.None;
            // A failure dated before the signing day predates this lease and does not count.
            if (checkInFailed.HasValue
                && checkInFailed.Value.Date >= SignedOn(lease))
                return LeaseWarningKind.CheckInFailing;
            return LeaseWarningKind.None;
        }

        /// <summary>
        /// The notice the user would be shown for this license today, or null when there is
        /// nothing to say.
        /// </summary>
        public static string For(
            LicenseData data, bool offlineSwitch,
            DateTime? checkInFailed, DateTime today)
        {
            // Must keep step with KindFor, because the status overload uses KindFor as its gate
            // before calling this.
            if (data?.LeaseUntil == null) return null;
            var lease = data.LeaseUntil.Value;
            if (offlineSwitch) return SwitchText(lease, today);
            var days = (lease.Date - today.Date).TotalDays;
            if (days < 0 || days > WarningDays) return null;
            if (checkInFailed.HasValue
                && checkInFailed.Value.Date >= SignedOn(lease))
                return FailingText(lease);
            return null;
        }

        /// <summary>
        /// The switch wording: the lease date is a stop date, because a license that cannot check
        /// in never renews. Once the date is past the text says the license STOPPED; before it,
        /// that it is coming up.
        /// </summary>
        public static string SwitchText(DateTime leaseUntil, DateTime today) =>
            leaseUntil.Date < today.Date
                ? "This computer is set to offline only, so this license cannot check in. It stopped"
                    + " working after " + LicenseData.FriendlyDate(leaseUntil) + ". Get an offline license"
                    + " file: " + Remedy + "."
                : "This computer is set to offline only, so this license cannot check in. Get an"
                    + " offline license file before " + LicenseData.FriendlyDate(leaseUntil) + ": "
                    + Remedy + ".";

        /// <summary>The failing-check-in wording, naming the exact stop date.</summary>
        public static string FailingText(DateTime leaseUntil) =>
            "This license could not check in with velvifen.com since "
                + LicenseData.FriendlyDate(SignedOn(leaseUntil))
                + ". It stops working on "
                + LicenseData.FriendlyDate(leaseUntil.Date.AddDays(1))
                + " unless it checks in. If your network blocks velvifen.com, get an offline"
                + " license file: " + Remedy + ".";

        /// <summary>
        /// The day the lease was signed: a lease runs sixty days from its signing.
        /// </summary>
        public static DateTime SignedOn(DateTime leaseUntil) => leaseUntil.Date.AddDays(-60);

        /// <summary>
        /// The same, read from the status the add-in gates on: the text, or null when nothing
        /// should be shown (no activation, a seat that no longer works, or no notice due).
        /// </summary>
        public static string For(
            LicenseStatus status, bool offlineSwitch, string stateFile, DateTime today)
        {
            // Null unless there is both a file and a seat and the state still works.
            var data = Activated(status);
            if (data == null) return null;
            // Today stands in for the failure date only to ask whether a notice could be due.
            // Inside the window, today is always on or after the signing day, so the state file is
            // read only when a notice is possible.
            var kind = KindFor(data, offlineSwitch, today, today);
            if (kind == LeaseWarningKind.None) return null;
            // The switch wording does not use the check-in state, so no file is read for it.
            return For(data, offlineSwitch, offlineSwitch ? null : OnlineState.Load(stateFile).CheckInFailed, today);
        }

        /// <summary>
        /// The first Save after a qualifying license loads hands over the wording and records
        /// the day; every Save after that gets null until the day turns. Read and write failures
        /// yield null: a lease notice is worth no disk error.
        /// </summary>
        public static string TakeDaily(
            LicenseStatus status, bool offlineSwitch, string stateFile, DateTime today)
        {
            try
            {
                var text = For(status, offlineSwitch, stateFile, today);
                if (text == null) return null;
                // Loaded afresh to read and write the day the notice was last shown.
                var state = OnlineState.Load(stateFile);
                // Compared by date, so the notice comes at most once per calendar day.
                if (state.LeaseNoticeShown == today.Date) return null;
                state.LeaseNoticeShown = today.Date;
                // If this Save throws, the text is withheld, so a notice is never handed over
                // without its day being recorded.
                state.Save();
                return text;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static LicenseData Activated(LicenseStatus status)
        {
            var verdict = status?.Verdict;
            // Both the file and the seat are needed; either one missing means no notice.
            if (verdict?.File == null || verdict.Seat == null) return null;
            switch (verdict.State)
            {
                case LicenseState.Valid:
                case LicenseState.UpdatesEnded:
                case LicenseState.CheckInRequired:
                    return verdict.File.Data;
                // Any other state gets no lease notice.
                default:
                    return null;
            }
        }
    }
}
