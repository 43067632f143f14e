namespace RevitTools.Core.Xlsx;

/// <summary>
/// Reading files that may be open elsewhere, and writing files so that they
/// are never seen half-written. No Revit types here.
/// </summary>
public static class SafeFiles
{
    /// <summary>
    /// Reads a file that may be open in Excel.
    ///
    /// The read allows anyone to read, write or delete while it happens — the
    /// copy it returns is what was on disk at that moment.
    /// </summary>
    public static byte[] ReadShared(string path)
    {
        if (path == null)
            throw new System.ArgumentNullException(nameof(path));
        // Without the ReadWrite share, opening a file that Excel holds open would fail; Delete
        // lets it be removed or replaced during the read.
        using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
            System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
        using var copy = new System.IO.MemoryStream();
        // The whole file is copied to memory so the handle is closed before the bytes are
        // returned.
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Writes a file by filling a temporary beside it and then swapping it in.
    ///
    /// The write goes into a .tmp beside the target first and is flushed to
    /// disk; an existing target is then replaced without a backup, a missing
    /// one is created by a move. The temporary is removed if anything fails.
    /// </summary>
    public static void WriteAtomic(string path, System.Action<System.IO.Stream> write)
    {
        if (path == null)
            throw new System.ArgumentNullException(nameof(path));
        if (write == null)
            throw new System.ArgumentNullException(nameof(write));
        string full = System.IO.Path.GetFullPath(path);
        string? directory = System.IO.Path.GetDirectoryName(full);
        if (directory == null)
            throw new System.IO.IOException("No folder in " + path);
        System.IO.Directory.CreateDirectory(directory);

        // The temporary sits in the target's folder so Replace and Move stay on one volume; the
        // random suffix keeps two writes of the same file apart.
        string temp = System.IO.Path.Combine(directory, "~" + System.IO.Path.GetFileName(full) + "." + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
        try
        {
            // CreateNew fails rather than write into a file that already exists.
            using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                write(stream);
                // Flushed through to disk before the swap, so the replaced file is never left
                // without its data.
                stream.Flush(flushToDisk: true);
            }
            // File.Replace needs an existing target, so a new file goes in by Move.
            if (System.IO.File.Exists(full))
                System.IO.File.Replace(temp, full, destinationBackupFileName: null, ignoreMetadataErrors: true);
            else
                System.IO.File.Move(temp, full);
        }
        finally
        {
            // After a successful swap the temporary is gone, so this deletes only after a failure;
            // the exception still propagates.
            if (System.IO.File.Exists(temp))
                System.IO.File.Delete(temp);
        }
    }
}
