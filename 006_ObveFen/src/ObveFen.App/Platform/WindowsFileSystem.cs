using System;
using System.IO;
using ObveFen.Logic;

namespace ObveFen.App.Platform
{
    public sealed class WindowsFileSystem : IFileSystem
    {
        public bool FileExists(string path)
        {
            // File.Exists on a directory is false, so the directory check is part of the same answer.
            try
            {
                return File.Exists(path) || Directory.Exists(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // A path that cannot be checked counts as missing.
                return false;
            }
        }
    }
}
