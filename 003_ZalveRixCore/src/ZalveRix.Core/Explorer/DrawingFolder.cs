using System;

namespace ZalveRix.Core.Explorer
{
    /// <summary>
    ///     The decision behind the Explorer button: given the path of a drawing, where should
    ///     Windows Explorer open.
    ///
    ///     Kept apart from the part that opens Explorer, because deciding it needs neither
    ///     Explorer nor a drawing.
    ///
    ///     The file is selected when it is there, and only its folder is opened when the
    ///     drawing has been moved since it was opened.
    /// </summary>
    public sealed class DrawingFolderTarget
    {
        private DrawingFolderTarget(string arguments, string folder, string message)
        {
            Arguments = arguments;
            Folder = folder;
            Message = message;
        }

        /// <summary>
        ///     The arguments for explorer.exe, or null when there is no folder to show. Whether
        ///     they select the drawing or only open its folder is the whole difference between
        ///     the two cases the decision has to be made for.
        /// </summary>
        public string Arguments { get; }

        public string Folder { get; }
        public string Message { get; }
        public bool Opens => Arguments != null;

        // The two roads into it, kept here so that no caller forms these: the decision is this
        // class's, and a second place that knew how to build the argument string would be a
        // second place to get it wrong.
        internal static DrawingFolderTarget Open(string arguments, string folder, string message)
        {
            return new DrawingFolderTarget(arguments, folder, message);
        }

        internal static DrawingFolderTarget Refuse(string message)
        {
            return new DrawingFolderTarget(null, null, message);
        }
    }

    public static class DrawingFolder
    {
        /// <summary>
        ///     Decides what the button should do for the active drawing.
        ///
        ///     <paramref name="fileExists"/> and <paramref name="folderExists"/> are asked rather
        ///     than the file system being asked directly, because whether the file is there is an
        ///     input and not something this class should go and look up.
        /// </summary>
        public static DrawingFolderTarget For(
            string path, bool saved, Func<string, bool> fileExists, Func<string, bool> folderExists)
        {
            // A null path becomes empty. When saved is true, FolderOf turns empty into null, so
            // the user is told to save.
            var full = path?.Trim() ?? string.Empty;
            // An unsaved drawing never gets a folder, whatever its path says.
            var folder = saved ? FolderOf(full) : null;

            // Null covers more than an unsaved drawing. A relative path, a path ending in a
            // separator and a file at the root of a share all get the same message.
            if (folder == null)
            {
                return DrawingFolderTarget.Refuse(
                    "This drawing has not been saved yet, so it has no folder. Save it first.");
            }

            // The file is where it says, and Explorer is asked to select it rather than to
            // open it.
            if (fileExists(full))
            {
                // For "C:\a\b.dwg" this gives /select,"C:\a\b.dwg", with the comma straight after
                // select and no space.
                return DrawingFolderTarget.Open(
                    "/select,\"" + full + "\"", folder, "Opened " + folder + " in Windows Explorer.");
            }

            // The drawing has moved or been renamed since it was opened. The folder is still
            // there, so that is where the button goes, and it says so.
            if (folderExists(folder))
            {
                // A folder that ends in a backslash can only be a drive root such as "C:\". It is
                // passed bare, because under the usual Windows argument rules a backslash before a
                // closing quote reads as an escaped quote.
                return DrawingFolderTarget.Open(
                    folder.EndsWith("\\", StringComparison.Ordinal) ? folder : "\"" + folder + "\"",
                    folder,
                    "Opened " + folder + " in Windows Explorer. The drawing is not in it any more (moved, renamed or deleted since it was opened).");
            }

            return DrawingFolderTarget.Refuse(
                "The folder of this drawing cannot be found: " + folder + ". It may have been moved, renamed or deleted, or the drive is not connected.");
        }

        /// <summary>
        ///     Everything before the last separator, which is the folder a file name lives in.
        ///
        ///     Both separators are taken, because a path can reach AutoCAD spelled with slashes.
        ///
        ///     The drive root keeps its separator (cutting "C:\temp" at the backslash leaves a
        ///     drive of "C:" that Windows reads as the current folder on C rather than as its
        ///     root), and a file at the root of a network share is refused, because everything
        ///     up to the last separator there is the server alone.
        /// </summary>
        internal static string FolderOf(string full)
        {
            // "C:x.dwg" is refused here. It is relative to the current folder on C and says
            // nothing about where it lives.
            var drive = full.Length >= 3 && char.IsLetter(full[0]) && full[1] == ':' && (full[2] == '\\' || full[2] == '/');
            var unc = full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal);
            if (!drive && !unc)
            {
                return null;
            }
            var cut = full.LastIndexOfAny(new[] { '\\', '/' });
            // A cut at the very end means the path names no file, only a folder, so there is
            // nothing to take the folder of.
            if (cut < 2 || cut == full.Length - 1)
            {
                return null;
            }
            // "C:\a.dwg" gives "C:\".
            if (drive && cut == 2)
            {
                return full.Substring(0, 3);
            }
            // The first separator after the leading two sits between server and share. When it is
            // also the last one, as in "\\srv\a.dwg", no share is left. "\\srv\share\a.dwg" gives
            // "\\srv\share".
            if (unc && full.IndexOfAny(new[] { '\\', '/' }, 2) == cut)
            {
                return null;
            }
            return full.Substring(0, cut);
        }
    }
}
