using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZalveRix.Core.CfmSum
{
    /// <summary>
    /// The running total a person is building up while they walk a drawing,
    /// and the log of every addition, so they can hand it on afterwards.
    /// </summary>
    public sealed class CfmSession
    {
        public const string LogFileName = "add-cfm-log.txt";
        public const string QuickCheckNotice = "Quick check only. Air balance must still be run for design. Check every number, and the airflows behind it, before you rely on it.";
        public const int MaxLogLines = 500;
        public const int MaxNotCountedNamed = 6;

        bool _loggedThisSession;

        /// <summary>
        /// Keys of things already added to this total, so adding the same tags again
        /// does not count them twice. It is cleared whenever the total starts again.
        /// </summary>
        readonly HashSet<string> _counted = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Treat the walk as one total across sheets. Off means each run starts again.</summary>
        public bool RunningTotal { get; set; } = true;

        /// <summary>Tags counted so far this session, already in reporting order.</summary>
        public List<CfmItem> Items { get; } = new List<CfmItem>();

        /// <summary>Things that read as airflows but could not be counted, worth a second look.</summary>
        public List<string> NotCounted { get; } = new List<string>();

        /// <summary>Every line added, with its time and source, so anyone can check it.</summary>
        public List<string> Log { get; } = new List<string>();

        /// <summary>How many things the newest selection skipped because already counted this session.</summary>
        public int LastSkipped { get; private set; }

        /// <summary>The running total and what adds up to it, recomputed from Items.</summary>
        public CfmTotals Totals
        {
            get
            {
                CfmTotals totals = new CfmTotals();
                foreach (CfmItem item in Items) totals.Add(item.Tag);
                // NotCounted entries are added as null tags, so they reach CfmTotals along with
                // the counted ones.
                foreach (string ignored in NotCounted) totals.Add(null);
                return totals;
            }
        }

        /// <summary>Folds the newest selection into the total, or starts it again.</summary>
        public void Apply(CfmSelection selection, DateTime now)
        {
            if (selection == null) throw new ArgumentNullException("selection");
            // A fresh start also clears the seen keys, so tags from before are counted again.
            bool fresh = !RunningTotal || (Items.Count == 0 && NotCounted.Count == 0);
            if (fresh)
            {
                Items.Clear();
                NotCounted.Clear();
                _counted.Clear();
            }

            int skipped = 0;
            List<CfmItem> added = new List<CfmItem>();
            foreach (CfmItem item in selection.Counted)
            {
                // Items with a null key are never treated as repeats. Counted and not-counted
                // entries share one key set, so a key seen in either is skipped afterwards.
                if (item.Key != null && !_counted.Add(item.Key)) skipped++;
                else added.Add(item);
            }

            List<string> notCounted = new List<string>();
            for (int index = 0; index < selection.NotCounted.Count; index++)
            {
                string key = selection.NotCountedKey(index);
                if (key != null && !_counted.Add(key)) skipped++;
                else notCounted.Add(selection.NotCounted[index]);
            }
            LastSkipped = skipped;

            Items.AddRange(added);
            NotCounted.AddRange(notCounted);

            CfmTotals fromHere = new CfmTotals();
            foreach (CfmItem item in added) fromHere.Add(item.Tag);

            // The summary line and the not-counted line share one stamp.
            string stamp = Stamp(now) + "  ";
            // The session line is written only before this session's first line, and only when
            // earlier lines exist.
            if (!_loggedThisSession && Log.Count > 0) Log.Add(SessionLine(now));
            _loggedThisSession = true;

            string summary = (fresh ? "Started new: " : "Added ") + Tags(added.Count);
            if (added.Count > 0) summary += ", " + Amounts(fromHere);
            if (skipped > 0) summary += ", " + SkippedText(skipped);
            // A fresh start has no earlier total to report.
            if (!fresh) summary += ". Running total " + Amounts(Totals) + " from " + Tags(Items.Count);
            Log.Add(stamp + summary);

            if (notCounted.Count > 0) Log.Add(stamp + "Not counted: " + string.Join(", ", notCounted));

            Trim();
        }

        /// <summary>"3 already counted, skipped" for the selection prompt and the log.</summary>
        public static string SkippedText(int skipped)
        {
            return skipped.ToString(CultureInfo.InvariantCulture) + " already counted, skipped";
        }

        public static string Stamp(DateTime now)
        {
            // The time is on a 12-hour clock with AM/PM, in invariant culture, whatever the
            // machine's settings.
            return now.ToString("yyyy-MM-dd h:mm tt", CultureInfo.InvariantCulture);
        }

        /// <summary>Written once per session, before its first line, when the log already holds earlier lines.</summary>
        public static string SessionLine(DateTime now)
        {
            return "New session, " + Stamp(now) + ". The lines above are from earlier sessions.";
        }

        /// <summary>
        /// One not-counted line naming what was left out and how many times,
        /// capped at MaxNotCountedNamed entries so a long list cannot turn the
        /// line into a wall. The full list is already in NotCounted.
        /// </summary>
        public static string NotCountedLine(IReadOnlyList<string> notCounted)
        {
            if (notCounted == null || notCounted.Count == 0) return string.Empty;
            // Repeats are merged in first-seen order. With 8 distinct entries, 6 are named and the
            // text ends ", and 2 more".
            List<string> distinct = notCounted.GroupBy(n => n).Select(g =>
                g.Count() > 1 ? g.Key + " (" + g.Count() + " objects)" : g.Key).ToList();
            string text = string.Join(", ", distinct.Take(MaxNotCountedNamed));
            if (distinct.Count > MaxNotCountedNamed)
                text += ", and " + (distinct.Count - MaxNotCountedNamed).ToString(CultureInfo.InvariantCulture) + " more (Copy log lists them all)";
            return "Not counted (no CFM or GPM): " + text;
        }

        public void ClearLog() { Log.Clear(); }

        /// <summary>The whole log, one entry per line, ready for a file or the clipboard.</summary>
        public string LogText()
        {
            return string.Join(Environment.NewLine, Log);
        }

        /// <summary>"215 CFM (MA 90, SA 125)" for each unit with tags, or "nothing to add".</summary>
        public static string Amounts(CfmTotals totals)
        {
            List<string> parts = new List<string>();
            foreach (FlowUnit unit in new[] { FlowUnit.Cfm, FlowUnit.Gpm })
            {
                // Units with no tags are left out. With no tags at all, the result is "nothing to
                // add".
                if (totals.Count(unit) == 0) continue;
                var sub = totals.ByType.Where(t => t.Unit == unit)
                    .Select(t => t.Type + " " + CfmSumText.Amount(t.Total)).ToList();
                parts.Add(CfmSumText.Amount(totals.Total(unit)) + " " + CfmSumText.UnitName(unit)
                    + (sub.Count > 0 ? " (" + string.Join(", ", sub) + ")" : string.Empty));
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "nothing to add";
        }

        /// <summary>
        /// Brings back the log a previous run left on disk. A file that cannot be
        /// read is passed over rather than blocking the command.
        /// </summary>
        public void LoadLog(string file)
        {
            try
            {
                if (!File.Exists(file)) return;
                Log.Clear();
                // Blank lines are dropped. Resetting the flag makes the next Apply mark where this
                // session starts.
                Log.AddRange(File.ReadAllLines(file).Where(l => l.Trim().Length > 0));
                _loggedThisSession = false;
                Trim();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
        }

        /// <summary>
        /// Writes the log for the next session to load. An empty log deletes the
        /// file, so Clear really does clear.
        /// </summary>
        public void SaveLog(string file)
        {
            try
            {
                // An empty log deletes the file, so a cleared log is not loaded again next
                // session.
                if (Log.Count == 0)
                {
                    if (File.Exists(file)) File.Delete(file);
                    return;
                }
                string folder = Path.GetDirectoryName(file);
                // The folder is created on first save. A bare file name has no folder to create.
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllLines(file, Log);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
        }

        /// <summary>
        /// One log line for a counted tag, with the text cut to 40 characters so a
        /// long note does not turn the log into a wall.
        /// </summary>
        public static string Describe(string kind, string text)
        {
            string flat = CfmTagReader.Clean(text);
            // The result is at most 43 characters: 40 plus "...".
            if (flat.Length > 40)
                flat = flat.Substring(0, 40) + "...";
            return flat.Length > 0 ? kind + ": " + flat : kind;
        }

        /// <summary>
        /// Cuts a log description back into where it came from. The separator is the
        /// first ": " from when it was written; descriptions are always written by
        /// Describe above, so a source that itself contains ": " still splits at
        /// that first separator and the rest comes back as the detail.
        /// </summary>
        public static (string Kind, string Detail) Split(string source)
        {
            string text = source ?? string.Empty;
            // The split is at the first ": ". For example, "Note: SA: 125" gives ("Note", "SA:
            // 125").
            int index = text.IndexOf(": ", StringComparison.Ordinal);
            return index >= 0 ? (text.Substring(0, index), text.Substring(index + 2)) : (text, string.Empty);
        }

        /// <summary>Keeps only the most recent lines, so one long day of drawings cannot grow without limit.</summary>
        void Trim()
        {
            // The oldest lines go first. For example, 520 lines drop the first 20.
            if (Log.Count > MaxLogLines) Log.RemoveRange(0, Log.Count - MaxLogLines);
        }

        static string Tags(int count)
        {
            return count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " tag" : " tags");
        }
    }
}
