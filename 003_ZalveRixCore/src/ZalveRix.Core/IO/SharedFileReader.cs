using System;
using System.IO;
using System.Threading;

namespace ZalveRix.Core.IO
{
    /// <summary>Small reader for the licence file: open it the way other programs are usually willing to share it.</summary>
    /// <remarks>
    /// A program that is reading a file the same moment it is replaced sometimes finds it gone for an instant, or held
    /// by an antivirus or a backup programme that has it open. Giving up on the first failure then reads as "not
    /// licensed", which is the one answer that must never be given in doubt.
    /// So the read says who it is willing to share with (<see cref="FileShare"/>) and, very briefly, tries again.
    ///
    /// The copy is read completely before it is parsed, so the file is not held open while it is parsed.
    /// </remarks>
    public sealed class SharedFileReader
    {
        private readonly int _attempts;
        private readonly TimeSpan _delay;

        /// <summary>
        /// attempts counts reads in total, not retries. The defaults, 4 attempts with 150 ms
        /// between them, mean at most three sleeps (about 450 ms) before the last failure is
        /// thrown.
        /// </summary>
        public SharedFileReader(int attempts = 4, TimeSpan? delay = null)
        {
            if (attempts < 1) throw new ArgumentOutOfRangeException("attempts");
            _attempts = attempts;
            _delay = delay ?? TimeSpan.FromMilliseconds(150);
        }

        /// <summary>Reads the file as it is now and returns a copy of it, rewound.</summary>
        /// <exception cref="IOException">
        /// The file could not be opened (or stayed in use) for the time allowed, or the folder it is in could not be
        /// reached. Distinct from "the file is not there": <c>FileNotFoundException</c>/<c>DirectoryNotFoundException</c>
        /// reach here at once and are not retried.
        /// </exception>
        public MemoryStream ReadAll(string path)
        {
            if (path == null) throw new ArgumentNullException("path");
            // This loop ends only by returning the copy or by an exception the catch filter lets
            // through.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // Sharing Write and Delete as well as Read lets another program replace the
                    // file while it is being read. Asking for less would make this open fail
                    // whenever that program already holds the file.
                    using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 81920, FileOptions.SequentialScan))
                    {
                        // The copy is sized to the file length (capped at int.MaxValue) so it need
                        // not grow while copying. A stream that cannot seek starts at zero.
                        var copy = new MemoryStream(file.CanSeek ? (int)Math.Min(file.Length, int.MaxValue) : 0);
                        file.CopyTo(copy);
                        copy.Position = 0;
                        return copy;
                    }
                }
                catch (IOException busy) when (attempt < _attempts && IsTransient(busy))
                {
                    // On the last attempt the filter is false, so the IOException leaves the
                    // method instead of sleeping again.
                    Thread.Sleep(_delay);
                }
            }
        }

        private static bool IsTransient(IOException ex)
        {
            // A missing file, a missing folder or an over-long path will not change by waiting, so
            // these are thrown at once. Any other IOException, such as a sharing violation, is
            // retried.
            return !(ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is PathTooLongException);
        }
    }
}
