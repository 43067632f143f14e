using System;

namespace RevitTools.Core.Licensing.Online
{
    /// <summary>
    /// Whether to tell the user that a license with an online lease has stopped checking in, and
    /// what to say. With the offline switch set the license can never check in, so the notice
    /// says it stops on its lease date unless it is switched to an offline license file.
    /// </summary>
    public static class LeaseWarning
    {
        /// <summary>How many days before the lease date the failing check-in notice can appear.</summary>
        public const int WarningDays = 14;

        private const string Remedy = "velvifen.com/activate or support@velvifen.com";

        /// <summary>The notice for this status today, or null when there is nothing to say.</summary>
        public static string For(LicenseStatus status, bool offline, string onlineStateFile, DateTime today)
        {
            var data = Leased(status);
            if (data == null) return null;
            var lease = data.LeaseUntil.Value.Date;
            if (offline)
            {
                return lease < today.Date
                    ? "This computer is set to offline only, so this license cannot check in. It stopped working after "
                        + LicenseData.FriendlyDate(lease) + ". Get an offline license file: " + Remedy + "."
                    : "This computer is set to offline only, so this license cannot check in. Get an offline license file before "
                        + LicenseData.FriendlyDate(lease) + ": " + Remedy + ".";
            }
            var days = (lease - today.Date).TotalDays;
            if (days < 0 || days > WarningDays) return null;
            var signed = lease.AddDays(-OnlineLicensing.LeaseDays);
            var failed = OnlineState.Load(onlineStateFile).CheckInFailed;
            if (failed == null || failed.Value.Date < signed) return null;
            return "This license could not check in with velvifen.com since " + LicenseData.FriendlyDate(signed)
                + ". It stops working on " + LicenseData.FriendlyDate(lease.AddDays(1))
                + " unless it checks in. If your network blocks velvifen.com, get an offline license file: " + Remedy + ".";
        }

        /// <summary>
        /// The same notice at most once a day: the first call records the day, later ones that day
        /// get null. Read and write failures give null.
        /// </summary>
        public static string TakeDaily(LicenseStatus status, bool offline, string onlineStateFile, DateTime today)
        {
            try
            {
                var text = For(status, offline, onlineStateFile, today);
                if (text == null) return null;
                var state = OnlineState.Load(onlineStateFile);
                if (state.LeaseNoticeShown == today.Date) return null;
                state.LeaseNoticeShown = today.Date;
                state.Save();
                return text;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The terms of a license with a lease and a seat here that still counts; null otherwise.</summary>
        private static LicenseData Leased(LicenseStatus status)
        {
            var verdict = status?.Verdict;
            if (verdict?.File == null || verdict.Seat == null || verdict.File.Data.LeaseUntil == null) return null;
            return verdict.State == LicenseState.Valid || verdict.State == LicenseState.UpdatesEnded
                || verdict.State == LicenseState.CheckInRequired ? verdict.File.Data : null;
        }
    }
}
