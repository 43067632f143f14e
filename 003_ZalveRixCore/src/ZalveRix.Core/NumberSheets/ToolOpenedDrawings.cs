using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalveRix.Core.NumberSheets
{
    // Which open drawings Number Sheets opened to pick from, and when each may be
    // closed again. A drawing may only be closed by the tool when the tool opened it.
    public sealed class ToolOpenedDrawings
    {
        // Names differing only by case are one drawing, so paths are normalized before comparing.
        public static string Key(string path)
        {
            string full = path;
            // A path that cannot be resolved is kept as given.
            try { full = Path.GetFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { }

            string root = Path.GetPathRoot(full) ?? string.Empty;
            // Trailing separators are trimmed except on a root, so "C:\" stays as is and "C:\a\"
            // becomes "C:\A".
            if (full.Length > root.Length)
                full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Upper-casing here makes the ordinal dictionary compare paths without case.
            return full.ToUpperInvariant();
        }

        private readonly object _gate = new object();
        /// <summary>
        /// Maps each key to the path as first recorded.
        /// </summary>
        private readonly Dictionary<string, string> _paths = new Dictionary<string, string>(StringComparer.Ordinal);

        // True when newly recorded; false when it was already recorded.
        public bool Add(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            lock (_gate)
            {
                string key = Key(path);
                // A second spelling of a recorded path is not stored; the first spelling is kept.
                if (_paths.ContainsKey(key)) return false;
                _paths[key] = path;
                return true;
            }
        }

        public bool Contains(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            lock (_gate) return _paths.ContainsKey(Key(path));
        }

        // True when the path was recorded.
        public bool Remove(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            lock (_gate) return _paths.Remove(Key(path));
        }

        public IReadOnlyList<string> Paths()
        {
            // Returns a copy, so callers can iterate while other threads add or remove.
            lock (_gate) return _paths.Values.ToList();
        }

        public int Count { get { lock (_gate) return _paths.Count; } }

        // Whether an open drawing was opened by the tool or by the user.
        public OpenOrigin OriginOfOpen(string path)
        {
            // Anything not recorded counts as opened by the user.
            return Contains(path) ? OpenOrigin.ByTool : OpenOrigin.ByUser;
        }

        // The detail text used in log lines about an open.
        public static string OpenDetail(OpenOrigin origin)
        {
            switch (origin)
            {
                case OpenOrigin.ByUser: return "already open";
                case OpenOrigin.ByTool: return "opened by Number Sheets for the pick";
                default: return string.Empty;
            }
        }

        // Close-sweep decision from its inputs.
        public static SweepDecision Decide(bool stillOpen, bool pickUsesIt, bool isCommandDocument, bool openedReadOnly, bool changed)
        {
            // The checks run in this order; Close is reached only when no keep reason applies.
            if (!stillOpen)
                return new SweepDecision { Action = SweepAction.Forget, Reason = "it is no longer open in AutoCAD" };
            if (pickUsesIt)
                return new SweepDecision { Action = SweepAction.Keep, Reason = "a pick is still using it" };
            if (isCommandDocument)
                return new SweepDecision { Action = SweepAction.Keep, Reason = "it is the drawing the command runs in" };
            // A drawing that is no longer read-only or has changes is kept, since the user may now
            // be working in it.
            if (!openedReadOnly)
                return new SweepDecision { Action = SweepAction.Keep, Reason = "it is not read-only any more, so it may belong to the user now" };
            if (changed)
                return new SweepDecision { Action = SweepAction.Keep, Reason = "it has unsaved changes, so it may belong to the user now" };
            return new SweepDecision { Action = SweepAction.Close, Reason = "the tool opened it and nothing is using it" };
        }
    }

    public sealed class SweepDecision
    {
        public SweepAction Action { get; set; }
        public string Reason { get; set; } = string.Empty;
    }
}
