/*
 * Decides whether a per-user install must stop because an all-users copy already exists, returning
 * null to let setup continue or a PreflightStop with an exit code and a message. Checks run in a
 * fixed order, and the first hit wins: the uninstall registry entry, then the ProgramData add-in
 * folders for 2023 to 2026 when the product asks for it, then the Program Files folder for 2027.
 */
namespace ObveFen.Logic
{
    using System.Linq;

    /// <summary>
    /// Stops a per-user install of a product that is already installed for all users
    /// of this computer.
    /// </summary>
    public static class Preflight
    {
        /// <summary>
        /// Reads the uninstall entry through <see cref="IRegistryView"/>, then looks for
        /// all-users add-in files.
        /// </summary>
        public static PreflightStop Check(
            ProductInfo product,
            bool allUsers,
            IRegistryView hklm,
            IFileSystem files,
            string programFiles64,
            string programData)
        {
            // Only a per-user run of a product that supports all-users installs is checked; for
            // example, allUsers true returns null at once.
            if (!product.SupportsAllUsers || allUsers)
            {
                return null;
            }

            // Any non-empty UninstallString under the machine hive counts as an all-users install.
            if (!string.IsNullOrEmpty(hklm.GetString(product.UninstallKeyPath, "UninstallString")))
            {
                return new PreflightStop(
                    ExitCode.PreflightStop,
                    product.Name + " is already installed for all users of this computer. "
                    + "Ask IT to update it (the installer's /ALLUSERS mode).");
            }

            // An empty programData skips this loop but not the 2027 check below.
            if (product.ChecksProgramDataAddins && !string.IsNullOrEmpty(programData))
            {
                for (var year = 2023; year <= 2026; year++)
                {
                    var folder = programData + "\\Autodesk\\Revit\\Addins\\" + year;
                    // One matching add-in file name is enough; with an empty AddinFileNames list,
                    // Any is false and nothing is found.
                    var present = product.AddinFileNames.Any(name => files.FileExists(folder + "\\" + name));
                    if (present)
                    {
                        return new PreflightStop(
                            ExitCode.PreflightStop,
                            product.Name + " for Revit " + year + " is already installed for all users in " + folder
                            + ". Ask IT to update or remove it (the installer's /ALLUSERS mode).");
                    }
                }
            }

            // Revit 2027 keeps its all-users add-ins under Program Files.
            var folder2027 = programFiles64 + "\\Autodesk\\Revit\\Addins\\2027";
            var present2027 = product.AddinFileNames.Any(name => files.FileExists(folder2027 + "\\" + name));
            if (present2027)
            {
                // This stop has its own exit code, so callers can tell it apart from the other two
                // stops.
                return new PreflightStop(
                    ExitCode.PreflightStopProgramFiles,
                    product.Name + " for Revit 2027 is already installed for all users in " + folder2027
                    + ". Ask IT to update or remove it (the installer's /ALLUSERS mode).");
            }

            return null;
        }
    }
}
