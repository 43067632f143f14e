using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace RevitTools.Core.Licensing
{
    /// <summary>The current state of the local trial clock.</summary>
    public sealed class TrialStatus
    {
        internal TrialStatus(DateTime started, int daysUsed, int length)
        {
            Started = started;
            DaysUsed = daysUsed;
            Length = length;
        }

        public DateTime Started { get; }

        /// <summary>Whole days elapsed since the trial began (never negative, even after a clock jump back).</summary>
        public int DaysUsed { get; }

        public int Length { get; }

        /// <summary>
        /// Clamped at zero once DaysUsed reaches or passes Length.
        /// </summary>
        public int DaysLeft { get { return Math.Max(0, Length - DaysUsed); } }

        /// <summary>
        /// With Length 14, days used 0 through 13 are active and day 14 is expired.
        /// </summary>
        public bool Active { get { return DaysUsed < Length; } }

        /// <summary>The last day the trial counts (it expires the day after).</summary>
        public DateTime LastDay { get { return Started.AddDays(Length - 1); } }

        /// <summary>
        /// True when nobody has used the trial yet: no clock is running now, so every
        /// number above is the full trial, not the elapsed part of one.
        /// </summary>
        public bool IsNotStarted { get; private set; }

        internal static TrialStatus NotStarted(DateTime today)
        {
            // A not-started status always reports the full length, anchored on today.
            return new TrialStatus(today.Date, 0, TrialPeriod.Days) { IsNotStarted = true };
        }
    }

    /// <summary>
    /// The local 14-day trial clock: anti-casual-use, not unbreakable. The state lives in its
    /// own small UTF-8 file.
    /// <para>
    /// The rules: the trial starts the first day it is evaluated, counts whole days, and once
    /// today is past its last day it is expired on this machine. The furthest date seen is
    /// remembered, so a clock set back never hands unused days back. The file is tiny and
    /// human-readable, never a license.
    /// </para>
    /// </summary>
    public sealed class TrialPeriod
    {
        public const int Days = 14;

        private readonly string _path;

        public TrialPeriod(string path)
        {
            _path = path ?? throw new ArgumentNullException("path");
        }

        public string Path { get { return _path; } }

        /// <summary>
        /// Reads the trial state and persists an advanced <c>lastSeen</c> so that rolling the
        /// clock back later cannot restore unused days. A missing or unreadable file starts the
        /// trial today (best effort: if the write also fails, the trial starts afresh on every run).
        /// </summary>
        public TrialStatus Evaluate(DateTime today)
        {
            // The time of day is dropped so all arithmetic counts whole calendar days.
            today = today.Date;
            if (!TryRead(out DateTime started, out DateTime lastSeen))
            {
                TryWrite(today, today);
                return new TrialStatus(today, 0, Days);
            }

            int daysUsed;
            // A clock set before the start date counts only the days already recorded, never fewer
            // than zero.
            if (today >= started)
            {
                // For example, started on day 0, lastSeen day 5, today day 3: 5 days used. The
                // furthest date seen counts.
                daysUsed = (int)((today > lastSeen ? today : lastSeen) - started).TotalDays;
                if (today > lastSeen)
                {
                    // lastSeen only moves forward: rolling the clock back later must not hand
                    // the trial its unused days back.
                    TryWrite(started, today);
                }
            }
            else
            {
                // lastSeen is never earlier than started after TryRead, so the Max is a floor of
                // zero.
                daysUsed = (int)Math.Max(0, (lastSeen - started).TotalDays);
            }
            return new TrialStatus(started, daysUsed, Days);
        }

        /// <summary>
        /// The same reading without writing anything: null when the trial has not started.
        /// Passive views only look.
        /// </summary>
        public TrialStatus Peek(DateTime today)
        {
            // Shares Evaluate's day arithmetic but never writes, so a passive look cannot start or
            // advance the clock.
            if (!TryRead(out DateTime started, out DateTime lastSeen))
            {
                return null;
            }
            today = today.Date;
            int daysUsed = today >= started
                ? (int)((today > lastSeen ? today : lastSeen) - started).TotalDays
                : (int)Math.Max(0, (lastSeen - started).TotalDays);
            return new TrialStatus(started, daysUsed, Days);
        }

        private bool TryRead(out DateTime started, out DateTime lastSeen)
        {
            started = lastSeen = default(DateTime);
            try
            {
                if (!File.Exists(_path))
                {
                    return false;
                }
                bool haveStart = false, haveSeen = false;
                foreach (string rawLine in File.ReadAllLines(_path))
                {
                    string line = rawLine.Trim();
                    int equals = line.IndexOf('=');
                    // Skips lines with no '=' and lines starting with '=', such as the header
                    // comment and blank lines.
                    if (equals <= 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    // A later line with the same key overrides an earlier one. An unparseable
                    // value is ignored, as if the line were absent.
                    if (key == "started" && LicenseData.TryParseDate(value, out DateTime parsed))
                    {
                        started = parsed;
                        haveStart = true;
                    }
                    else if (key == "lastSeen" && LicenseData.TryParseDate(value, out DateTime seen))
                    {
                        lastSeen = seen;
                        haveSeen = true;
                    }
                }
                // With no parseable start date, the file counts as no trial at all.
                if (!haveStart)
                {
                    return false;
                }
                // A missing or earlier lastSeen is raised to started, which keeps days used
                // non-negative.
                if (!haveSeen || lastSeen < started)
                {
                    lastSeen = started;
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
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
                    Directory.CreateDirectory(folder);
                }
                string text = new StringBuilder()
                    .Append("# Setwise trial.\n")
                    .Append("started=").Append(started.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n')
                    .Append("lastSeen=").Append(lastSeen.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n')
                    .ToString();
                string temp = _path + ".tmp";
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                // File.Move throws when the destination exists, so the old file is deleted first.
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
                File.Move(temp, _path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                // An unwritable trial file simply restarts on every run;
                // a licensed install is unaffected.
            }
        }
    }
}
