namespace ZalveRix.Core.Licensing
{
    using System;
    using System.IO;

    /// <summary>
    /// The trial's day count as people read it: one short line, the same everywhere.
    /// </summary>
    public static class TrialNotice
    {
        /// <summary>The sentence a trial message ends with.</summary>
        public const string NextStep = "To keep using Setwise for AutoCAD after the trial, buy a license at velvifen.com/pricing. Enter a license key in About / License.";

        /// <summary>
        /// Days left when the user is still inside the trial; null when a paying
        /// license is in charge or nothing was ever started. Trial.DaysLeft counts
        /// today (day 1 of 14 leaves 14); a dated trial license file counts the same
        /// inclusive way against its Expires date.
        /// </summary>
        public static int? DaysLeft(LicenseStatus status, DateTime today)
        {
            if (status == null)
            {
                return null;
            }
            // A NotStarted status is Active (0 is less than 14), so IsNotStarted is what keeps it
            // out.
            if (status.Mode == LicenseMode.Trial && status.Trial != null && !status.Trial.IsNotStarted && status.Trial.Active)
            {
                return status.Trial.DaysLeft;
            }
            LicenseData data = status.Data;
            if (status.Mode == LicenseMode.Licensed && data != null && data.Edition == LicenseEdition.Trial && data.Expires.HasValue)
            {
                // Inclusive count. Expires on the 20th and today the 7th gives 13 + 1 = 14.
                // Expiring today gives 1, and a past date clamps to 0.
                return Math.Max(0, (int)(data.Expires.Value.Date - today.Date).TotalDays + 1);
            }
            return null;
        }

        /// <summary>The one-line day count.</summary>
        public static string Short(int days)
        {
            return "Setwise for AutoCAD trial: " + (days == 1 ? "1 day" : days + " days") + " left.";
        }

        /// <summary>
        /// The once-a-day print: the line, at most one time per calendar day, recorded in
        /// the per-user online state file. Returns null when there is nothing to print
        /// (licensed, not yet started) or when the day is already recorded.
        /// Never throws: a command must not fail over a daily notice.
        /// </summary>
        public static string TakeDaily(LicenseStatus status, string stateFile, DateTime today)
        {
            try
            {
                // Days are worked out first, so a status with no count never touches the state
                // file.
                int? days = DaysLeft(status, today);
                if (days == null)
                {
                    return null;
                }
                Online.OnlineState state = Online.OnlineState.Load(stateFile);
                // Only an exact date match suppresses the notice, so moving the clock to another
                // day shows it again.
                if (state.TrialNoticeShown.HasValue && state.TrialNoticeShown.Value == today.Date)
                {
                    return null;
                }
                // The day is recorded before returning. If Save throws, the catch returns null and
                // nothing prints on that call.
                state.TrialNoticeShown = today.Date;
                state.Save();
                return Short(days.Value);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>The state of the 14-day trial on a given day.</summary>
    public sealed class TrialStatus
    {
        internal TrialStatus(DateTime started, int daysUsed, int length)
        {
            Started = started;
            DaysUsed = daysUsed;
            Length = length;
        }

        /// <summary>Day 1 of the trial.</summary>
        public DateTime Started { get; }

        /// <summary>Days elapsed at the date the status was asked for (day 1 is 0.)</summary>
        public int DaysUsed { get; }

        public int Length { get; }

        /// <summary>
        /// Clamped, so DaysUsed beyond Length gives 0, never a negative count.
        /// </summary>
        public int DaysLeft { get { return Math.Max(0, Length - DaysUsed); } }

        /// <summary>
        /// DaysUsed 13 (day 14) is the last active day; DaysUsed 14 ends the trial.
        /// </summary>
        public bool Active { get { return DaysUsed < Length; }}

        /// <summary>The last day the trial covers.</summary>
        public DateTime LastDay { get { return Started.AddDays(Length - 1); } }

        public bool IsNotStarted { get; private set; }

        internal static TrialStatus NotStarted(DateTime today)
        {
            // IsNotStarted is set only here, so a status from TrialPeriod always reports false.
            return new TrialStatus(today.Date, 0, 14) { IsNotStarted = true };
        }
    }

    /// <summary>Reads and records the 14-day trial in a file at a path.</summary>
    public sealed class TrialPeriod
    {
        public const int Days = 14;

        private readonly string _path;

        public TrialPeriod(string path)
        {
            if (path == null) { throw new ArgumentNullException("path"); }
            _path = path;
        }

        public string Path { get { return _path; } }

        /// <summary>
        /// The trial as it stands today. The first call (no readable record) starts it:
        /// returns day 1 of 14 and records the start. Later calls count days from the
        /// start and record the furthest date reached; a clock set back before the
        /// start counts up to that furthest date.
        /// </summary>
        public TrialStatus Evaluate(DateTime today)
        {
            // Time of day is dropped, so a trial started at 23:59 counts that day as day 1.
            today = today.Date;
            DateTime started, lastSeen;
            if (!TryRead(out started, out lastSeen))
            {
                // If this write fails, the next call finds no record and starts again from that
                // day.
                TryWrite(today, today);
                return new TrialStatus(today, 0, Days);
            }
            int daysUsed;
            if (today >= started)
            {
                daysUsed = (int)(today - started).TotalDays;
                // lastSeen only moves forward, and the file is written only when a new furthest
                // date is reached: at most once a day.
                if (today > lastSeen)
                {
                    TryWrite(started, today);
                }
            }
            else
            {
                // The clock is before the record's start: count up to the furthest
                // date the clock ever reached.
                daysUsed = (int)Math.Max(0, (lastSeen - started).TotalDays);
            }
            return new TrialStatus(started, daysUsed, Days);
        }

        /// <summary>
        /// The trial as it stands today WITHOUT starting or extending it: null when it
        /// has never been started. Read-only; never writes.
        /// </summary>
        public TrialStatus Peek(DateTime today)
        {
            DateTime started, lastSeen;
            if (!TryRead(out started, out lastSeen))
            {
                return null;
            }
            today = today.Date;
            // Same counting as Evaluate, but lastSeen is never advanced.
            int daysUsed = today >= started ? (int)(today - started).TotalDays : (int)Math.Max(0, (lastSeen - started).TotalDays);
            return new TrialStatus(started, daysUsed, Days);
        }

        private bool TryRead(out DateTime started, out DateTime lastSeen)
        {
            lastSeen = started = default(DateTime);
            try
            {
                if (!System.IO.File.Exists(_path))
                {
                    return false;
                }
                bool hasStarted = false, hasLastSeen = false;
                foreach (string raw in System.IO.File.ReadAllLines(_path))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    // A line with no "=", or one that starts with it, is skipped; so is the "#"
                    // header line.
                    if (equals <= 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    DateTime parsed;
                    // Unparsable dates are ignored, and the last valid line for each key wins.
                    if (key == "started" && LicenseData.TryParseDate(value, out parsed))
                    {
                        started = parsed;
                        hasStarted = true;
                    }
                    else if (key == "lastSeen" && LicenseData.TryParseDate(value, out parsed))
                    {
                        lastSeen = parsed;
                        hasLastSeen = true;
                    }
                }
                // With no started date there is no record, and Evaluate starts a fresh trial.
                if (!hasStarted)
                {
                    return false;
                }
                // A missing or earlier lastSeen is raised to started, so lastSeen - started is
                // never negative.
                if (!hasLastSeen || lastSeen < started)
                {
                    lastSeen = started;
                }
                return true;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return false;
            }
        }

        private void TryWrite(DateTime started, DateTime lastSeen)
        {
            try
            {
                string folder = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }
                // Invariant culture keeps the written dates independent of the user's locale and
                // calendar.
                string text = new System.Text.StringBuilder()
                    .Append("# Setwise for AutoCAD trial record.\n")
                    .Append("started=").Append(started.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).Append('\n')
                    .Append("lastSeen=").Append(lastSeen.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).Append('\n')
                    .ToString();
                // The full record is in .tmp before the old file is removed.
                string temp = _path + ".tmp";
                System.IO.File.WriteAllText(temp, text);
                if (System.IO.File.Exists(_path))
                {
                    System.IO.File.Delete(_path);
                }
                System.IO.File.Move(temp, _path);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // A record that cannot be written only means the trial is not
                // persisted; the product must keep working.
            }
        }
    }
}
