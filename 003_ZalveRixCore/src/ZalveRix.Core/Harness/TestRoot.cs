using System;
using System.IO;

namespace ZalveRix.Core.Harness
{
    /// <summary>
    ///     Decides whether a path an operation is about to delete or write to lies inside the
    ///     test root, and refuses when it cannot be sure.
    ///
    ///     This is a pure decision with no product type anywhere near it, because refusing the
    ///     wrong thing is data loss rather than a failed test, and a decision like this can be
    ///     tested in a place that needs no drawing application and no display.
    ///
    ///     Refused, and a refusal is the safe answer in each case: a network path, a path that
    ///     is not under the root, a path that goes through a junction or a link anywhere
    ///     between the root and itself (so the path that is named is not the path that is
    ///     reached), and the root itself (so nothing can be deleted by naming it).
    /// </summary>
    public static class TestRoot
    {
        /// <summary>
        ///     Refuses unless <paramref name="path"/> is inside <paramref name="root"/>. "Inside"
        ///     is a strict containment: the root itself is refused, because deleting the root is
        ///     the one mistake this guard exists to make impossible.
        /// </summary>
        /// <returns>Why it is refused, or null when it is safe to proceed.</returns>
        public static string Check(string root, string path)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                return "has no test root to check against.";
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                return "path is empty.";
            }
            // Tested before IsPathRooted, which accepts a UNC path, so a share gets its own
            // refusal. Both spellings of the prefix are caught.
            if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            {
                return "is on a network path, outside " + root + ": " + path;
            }
            // A relative path is refused rather than resolved against whatever the current folder
            // happens to be.
            if (!Path.IsPathRooted(path))
            {
                return "is not a full path: " + path;
            }

            string fullRoot;
            string fullPath;
            try
            {
                // Trimmed on both sides, so "C:\t\" and "C:\t" compare as the same root.
                fullRoot = Trim(Path.GetFullPath(root));
                fullPath = Trim(Path.GetFullPath(path));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return "is not a valid path: " + path;
            }

            // The separator appended to the root means "C:\tx\a" is not inside "C:\t". The root
            // itself also fails, because it lacks that trailing separator. Case is ignored, as
            // Windows does.
            if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return "is outside " + fullRoot + ": " + fullPath;
            }

            // Containment by spelling is not enough on its own. A junction or a link inside the
            // root points somewhere else, and deleting through it removes whatever it points
            // at, which is not under the root at all. Every element between the root and the
            // path is looked at, and one that is a link stops the operation.
            var here = fullPath;
            // The walk goes from the path itself up to the root, and the root is checked too.
            while (here.Length >= fullRoot.Length)
            {
                if (IsLink(here))
                {
                    return "goes through a junction or link: " + here;
                }
                // Prefix containment has already been proved, so a length equal to the root's
                // means this is the root.
                if (here.Length == fullRoot.Length)
                {
                    break;
                }
                // Null at a drive root, which ends the walk instead of looping.
                var parent = Path.GetDirectoryName(here);
                if (parent == null)
                {
                    break;
                }
                here = Trim(parent);
            }
            return null;
        }

        /// <summary>
        ///     True when the two paths name the same place, ignoring how they are spelled and
        ///     the letter case. Windows paths are case insensitive, and a guard that disagrees
        ///     with the operating system about that is wrong for any folder spelled in capitals.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            try
            {
                // A path that cannot be parsed counts as different rather than throwing.
                return string.Equals(Trim(Path.GetFullPath(a)), Trim(Path.GetFullPath(b)),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return false;
            }
        }

        private static string Trim(string path)
        {
            // "C:\" with nothing after it is a drive rather than a folder, so its separator
            // is kept.
            var root = Path.GetPathRoot(path) ?? string.Empty;
            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // "C:\" trims to "C:", which is shorter than its root "C:\", so the root is kept.
            // "C:\a\" gives "C:\a".
            return trimmed.Length < root.Length ? root : trimmed;
        }

        private static bool IsLink(string path)
        {
            try
            {
                // A missing element is not a link, so a path about to be created still passes.
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    return false;
                }
                // Junctions and symbolic links both carry the reparse point attribute.
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A path that cannot even be looked at is refused, as everything else in this
                // guard is: refusing when unsure is the whole point of it.
                return true;
            }
        }
    }
}
