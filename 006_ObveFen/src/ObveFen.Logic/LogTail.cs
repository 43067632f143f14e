/*
 * Turns a log file that is still growing into whole text lines, one batch per call. Each Poll
 * reopens the file through the supplied opener, seeks to the byte offset it reached last time,
 * reads to the end and returns the lines finished since then. Bytes after the last newline wait in
 * a buffer for a later call, and Flush also returns that unfinished tail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObveFen.Logic
{
    /// <summary>Follows a log file another process is still writing, returning each complete line once. Simple append and restart only.</summary>
    public sealed class LogTail
    {
        private readonly Func<Stream> _open;
        private readonly Encoding _encoding;
        private long _position;
        private readonly List<byte> _partial = new List<byte>();

        public LogTail(Func<Stream> open, Encoding encoding, long startAt)
        {
            _open = open ?? throw new ArgumentNullException(nameof(open));
            _encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
            _position = Math.Max(0, startAt);
        }

        public IReadOnlyList<string> Poll() => Read(false);

        public IReadOnlyList<string> Flush() => Read(true);

        private IReadOnlyList<string> Read(bool flush)
        {
            List<string> emitted = new List<string>();
            try
            {
                using (Stream stream = _open())
                {
                    if (stream != null)
                    {
                        // A file shorter than the saved offset is treated as started over, so
                        // reading resumes from byte 0 and the held-back bytes are dropped.
                        if (stream.Length < _position)
                        {
                            _position = 0;
                            _partial.Clear();
                        }

                        stream.Seek(_position, SeekOrigin.Begin);
                        byte[] chunk = new byte[8192];
                        int read;
                        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            _position += read;
                            for (int i = 0; i < read; i++)
                            {
                                byte b = chunk[i];
                                // Lines are split on the newline byte and carriage returns are
                                // thrown away, so "ab\r\ncd" gives "ab" now and keeps "cd" until a
                                // later newline or Flush.
                                if (b == (byte)'\n') Emit(emitted);
                                else if (b != (byte)'\r') _partial.Add(b);
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
                // Not there yet, or transiently in use; the next Poll retries.
            }
            catch (UnauthorizedAccessException)
            {
            }

            if (flush) Emit(emitted);
            return emitted;
        }

        private void Emit(List<string> lines)
        {
            // Blank lines are never returned, because an empty buffer adds nothing.
            if (_partial.Count > 0) lines.Add(_encoding.GetString(_partial.ToArray()));
            _partial.Clear();
        }
    }
}
