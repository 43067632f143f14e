/*
 * Keeps a changed system variable's earlier value in a small text file so it can be put back
 * later, possibly by another process. MarkerFileName builds a name per release, product and
 * profile. Save writes the variable line and an optional owner line, Pending and Owner read them
 * back, and Clear deletes the file. MayRecover decides from whose marker it is, ValueToRestore
 * from whether the forced value is still in place, and IdleMayRestore from the fallback delay.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalveRix.AutoCad.Logic
{
    // Remembers a system variable we changed, in a marker file, so it can be put back later.
    public sealed class PendingVariableRestore
    {
        private readonly string _path;

        public PendingVariableRestore(string path)
        {
            _path = path ?? throw new ArgumentNullException("path");
        }

        public string FilePath
        {
            get { return _path; }
        }

        // The marker file name, built from the release and product in the registry key and the profile.
        public static string MarkerFileName(string productRootKey, string profile)
        {
            var productKey = productRootKey ?? string.Empty;
            // The release number carried by the product key.
            string release = Regex.Match(productKey, @"R\d+\.\d+").Value;
            // The product part of the key.
            string umbrella = Regex.Match(productKey, @"[A-Za-z]+-[0-9A-Fa-f]+:[0-9A-Fa-f]+").Value;
            // A missing release becomes "unknown", and an empty product part or profile is left
            // out. A key holding R24.0 and ACAD-1234:409 with profile "Default" gives
            // "pending-restore-R24.0-ACAD-1234_409-Default.txt", with the colon made into an
            // underscore.
            var parts = new[]
            {
                release.Length > 0 ? release : "unknown",
                umbrella,
                profile ?? string.Empty
            };
            var name = new StringBuilder("pending-restore");
            foreach (var part in parts)
            {
                if (part.Length == 0)
                    continue;
                name.Append('-').Append(Safe(part));
            }
            return name.Append(".txt").ToString();
        }

        private static string Safe(string text)
        {
            var safe = new StringBuilder();
            foreach (char c in text.Trim())
                safe.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_');
            var readable = safe.ToString();
            // Names over 40 characters are cut to 31, then an underscore and an 8-digit hex hash
            // are added, giving exactly 40.
            if (readable.Length <= 40)
                return readable;
            // 32-bit FNV-1a runs over the untrimmed text one char at a time, so inputs that share
            // a sanitized prefix can still get different suffixes.
            uint hash = 2166136261;
            foreach (char c in text)
                hash = (hash ^ c) * 16777619U;
            return readable.Substring(0, 31) + "_" + hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        public bool Save(string variable, int value)
        {
            return Save(variable, value, null);
        }

        public bool Save(string variable, int value, MarkerOwner owner)
        {
            try
            {
                string directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                var text = variable +
                    "=" + value.ToString(CultureInfo.InvariantCulture) + "\n";
                if (owner != null)
                    text += "owner=" + owner.ProcessId.ToString(CultureInfo.InvariantCulture) +
                        ":" + owner.StartTicks.ToString(CultureInfo.InvariantCulture) + "\n";
                // The whole file is replaced, so it holds one variable at a time; the text is
                // written as UTF-8 without a byte order mark.
                File.WriteAllText(_path, text, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only I/O and permission errors become false; any other exception reaches the
                // caller.
                return false;
            }
        }

        public int? Pending(string variable)
        {
            try
            {
                if (!File.Exists(_path))
                    return null;
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    int equals = line.IndexOf('=');
                    // A line without a key before '=' is skipped, and keys match ignoring case.
                    // The first matching line whose value parses as an integer wins.
                    if (equals <= 0 ||
                        !string.Equals(line.Substring(0, equals).Trim(), variable,
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    int value;
                    if (int.TryParse(line.Substring(equals + 1).Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out value))
                        return value;
                }
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public MarkerOwner Owner()
        {
            try
            {
                if (!File.Exists(_path))
                    return null;
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    if (!line.StartsWith("owner=", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Six is the length of "owner=". The rest must be exactly two integer fields,
                    // process id and start ticks, or the line is ignored.
                    var parts = line.Substring(6).Split(':');
                    int processId;
                    long startTicks;
                    if (parts.Length == 2 &&
                        int.TryParse(parts[0], NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out processId) &&
                        long.TryParse(parts[1], NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out startTicks))
                        return new MarkerOwner(processId, startTicks);
                }
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        // A marker without an owner, or our own, may be recovered; another's only once that process is gone.
        public static bool MayRecover(MarkerOwner owner, int currentProcessId, Func<MarkerOwner, bool> isRunning)
        {
            // A marker from process 42 read by process 42 is recoverable; read by process 7, it is
            // recoverable only if isRunning says 42 is gone.
            if (owner == null || owner.ProcessId == currentProcessId)
                return true;
            return !isRunning(owner);
        }

        public void Clear()
        {
            try
            {
                // A missing file is a no-op and delete errors are dropped, so a marker that cannot
                // be removed stays on disk.
                if (File.Exists(_path))
                    File.Delete(_path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        // Restore only while the value is still our forced value, so a change the user made wins.
        public static int? ValueToRestore(int current, int? recorded, int setByUs = 0)
        {
            // With recorded 1, setByUs 0 and current 0, the result is 1. If the user has since set
            // 1, nothing is restored. A recorded 0 equals the forced value, so there is nothing to
            // undo.
            if (!recorded.HasValue || current != setByUs || recorded.Value == setByUs)
                return null;
            return recorded;
        }

        public static readonly TimeSpan IdleFallbackDelay = TimeSpan.FromSeconds(2);

        public static bool IdleMayRestore(DateTime armedUtc, DateTime nowUtc)
        {
            // Exactly two seconds already counts, and a clock that went backwards gives a negative
            // span and false.
            return nowUtc - armedUtc >= IdleFallbackDelay;
        }
    }

    public sealed class MarkerOwner
    {
        public MarkerOwner(int processId, long startTicks)
        {
            ProcessId = processId;
            StartTicks = startTicks;
        }

        public int ProcessId { get; }
        public long StartTicks { get; }

        public bool Matches(int processId, DateTime startUtc)
        {
            // The start time may differ from the stored ticks by less than one second; a gap of a
            // full second or more counts as a different process.
            return processId == ProcessId &&
                Math.Abs(startUtc.Ticks - StartTicks) < TimeSpan.TicksPerSecond;
        }
    }
}
