using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RevitTools.Core.Diagnostics
{
    /// <summary>
    /// Text log per day: setwise-yyyyMMdd.log in the logs folder.
    ///
    /// Older files are history, not backup: the first write after start deletes
    /// the ones past the retention window. Never throws: the log cannot be what
    /// breaks running a tool.
    /// </summary>
    public static class Log
    {
        /// <summary>Days a log file lives before pruning.</summary>
        public const int KeepDays = 30;

        /// <summary>Start of a log's name.</summary>
        public const string FilePrefix = "setwise-";

        private static readonly object Gate = new object();
        /// <summary>
        /// Matching the old revittools- prefix as well lets pruning remove logs written before the
        /// rename. Names are matched case-sensitively.
        /// </summary>
        private static readonly Regex FileName = new Regex(@"^(?:setwise|revittools)-(\d{8})\.log$",
                                                           RegexOptions.CultureInvariant);

        private static bool _pruned;

        /// <summary>What gets written to, already counting the night crossing.</summary>
        public static string CurrentFile
        {
            get
            {
                // The date is read on each call, so a session running past midnight continues in
                // the next day's file.
                return Path.Combine(AppPaths.Logs,
                    FilePrefix + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Warn(string message)
        {
            Write("WARN", message, null);
        }

        public static void Error(string context, Exception exception)
        {
            Write("ERROR", context, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                  .Append(' ').Append(level).Append(' ').Append(message);

                if (exception != null)
                    sb.AppendLine().Append(exception);

                sb.AppendLine();

                lock (Gate)
                {
                    Directory.CreateDirectory(AppPaths.Logs);
                    File.AppendAllText(CurrentFile, sb.ToString(), System.Text.Encoding.UTF8);

                    // Pruning runs once per process, inside the lock so only one thread does it.
                    // The flag is set first so a prune that throws is not retried on every write.
                    if (!_pruned)
                    {
                        _pruned = true;
                        // With KeepDays 30, a file stamped exactly 30 days before today is kept
                        // and one stamped 31 days before is deleted.
                        Prune(AppPaths.Logs, DateTime.Now.Date.AddDays(-KeepDays));
                    }
                }
            }
            catch (Exception)
            {
                // The log cannot be what breaks running a tool.
            }
        }

        /// <summary>Deletes log files whose stamp is before <paramref name="cutoff"/>.</summary>
        internal static int Prune(string folder, DateTime cutoff)
        {
            int removed = 0;

            foreach (string file in Directory.GetFiles(folder))
            {
                Match m = FileName.Match(Path.GetFileName(file));
                if (!m.Success)
                    continue;

                // Eight digits that form no calendar day, such as month 13, pass the regex but are
                // skipped here.
                if (!DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
                    continue;

                if (day >= cutoff)
                    continue;

                try
                {
                    File.Delete(file);
                    removed++;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            return removed;
        }
    }
}
