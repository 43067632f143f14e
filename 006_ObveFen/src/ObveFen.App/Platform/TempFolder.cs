using System;
using System.IO;

namespace ObveFen.App.Platform
{
    /// <summary>Setup's own folders under TEMP, named "ObveFen-…" so that the uninstall's cleanup knows them.</summary>
    public static class TempFolder
    {
        public static string Create()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ObveFen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void Delete(string folder)
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A folder left in TEMP is all a failed delete costs.
            }
        }
    }
}
