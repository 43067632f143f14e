using System;
using System.IO;

namespace ZalveRix.Core.NumberSheets
{
    // Whether two paths are the same file. A case-only difference does not make two paths.
    public static class SamePaths
    {
        public static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Relative paths resolve against the current directory before comparing; case is
            // ignored.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                // When a path cannot be resolved, the raw texts are compared, still ignoring case.
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
