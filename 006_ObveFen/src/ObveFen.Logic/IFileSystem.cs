namespace ObveFen.Logic
{
    /// <summary>The file seam host detection and preflight read through; WindowsFileSystem is the real one.</summary>
    public interface IFileSystem
    {
        /// <summary>True for a file or a folder at the path.</summary>
        bool FileExists(string path);
    }
}
