using System.Collections.Generic;

namespace ObveFen.Logic
{
    /// <summary>The registry seam host detection and preflight read through; WindowsRegistry is the real one.</summary>
    public interface IRegistryView
    {
        /// <summary>
        /// The names of the subkeys directly under the key at the path.
        /// </summary>
        IReadOnlyList<string> SubKeyNames(string path);

        /// <summary>The value as text, or null when it is absent.</summary>
        string GetString(string path, string name);
    }
}
