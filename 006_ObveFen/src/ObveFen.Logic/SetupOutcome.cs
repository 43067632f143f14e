/*
 * Maps an engine exit code to the dialog heading, message and retry flag shown when an install or
 * uninstall ends. Each method switches on the code, takes the wording from the product where it
 * differs by product, and builds an immutable Outcome. A code it does not recognise still gets a
 * generic failure message that quotes the number.
 */
namespace ObveFen.Logic
{
    /// <summary>The honest end-of-install dialog title and message for each exit code, named for the product: none ever claims "Done" when nothing was installed, and only the running-hosts case offers a retry.</summary>
    public sealed class Outcome
    {
        /// <summary>
        /// Stores the values exactly as given without checking them, so only the factory methods
        /// below keep Success in line with the code.
        /// </summary>
        public Outcome(int exitCode, bool success, string heading, string message, bool canRetry)
        {
            ExitCode = exitCode;
            Success = success;
            Heading = heading;
            Message = message;
            CanRetry = canRetry;
        }

        public int ExitCode { get; }
        public bool Success { get; }
        public string Heading { get; }
        public string Message { get; }
        public bool CanRetry { get; }

        /// <param name="programFiles64">Only for the one message that names a specifically known attempted path: the /ALLUSERS Revit 2027 add-in folder.</param>
        public static Outcome ForInstall(ProductInfo product, int code, string programFiles64)
        {
            string name = product.Name;
            // Only code 0 counts as success, and only code 4 (hosts still running) allows a retry;
            // every other code reports a failure with no retry.
            switch (code)
            {
                case 0:
                    return new Outcome(0, true, product.FinishTitle, product.FinishText, false);
                case 1:
                    return new Outcome(1, false, "Setup was cancelled", name + " Setup was cancelled before it finished.", false);
                case 3:
                    return new Outcome(3, false, "Administrator rights needed", "Installing for all users needs administrator rights. Run the installer from an elevated prompt (or without /ALLUSERS to install for yourself only).", false);
                case 4:
                    return new Outcome(4, false, product.HostsRunningHeading, product.HostsRunningMessage, true);
                case 5:
                    return new Outcome(5, false, "Nothing to install", product.NothingSelectedMessage, false);
                case 6:
                    // The wording depends on IsAddIn: an add-in product speaks of an add-in file,
                    // and any other product speaks of a program file.
                    return new Outcome(6, false, "A file could not be written", (product.IsAddIn ? "An add-in file could not be written." : "A program file could not be written.") + " Check that there is free disk space and that the folder is not read-only, then run Setup again.", false);
                case 7:
                    return new Outcome(7, false, "License file problem", product.IsAddIn ? "The license file was not found, is not a license, or could not be copied." : "The license file was not found or could not be copied.", false);
                // Codes 8 and 9 get their own text only when the product supports all-users
                // installs, and 9 also needs Revit; otherwise the break falls through to the
                // generic message after the switch.
                case 8:
                    if (product.SupportsAllUsers) return new Outcome(8, false, "Installed for all users", name + " is already installed for all users of this computer. Ask IT to update it (the installer's /ALLUSERS mode).", false);
                    break;
                case 9:
                    // programFiles64 is used only here, to name the folder under
                    // Autodesk\Revit\Addins\2027.
                    if (product.SupportsAllUsers && product.HasRevit) return new Outcome(9, false, "Installed for all users", name + " for Revit 2027 is already installed for all users in " + programFiles64 + "\\Autodesk\\Revit\\Addins\\2027. Ask IT to update or remove it (the installer's /ALLUSERS mode).", false);
                    break;
                case 2:
                    return new Outcome(2, false, "Setup stopped", name + " Setup stopped because of an unexpected problem. Nothing more was changed.", false);
            }
            // For example, code 12, or code 8 for a product without all-users support, ends here
            // as "Setup stopped" with the text "ended with exit code 12".
            return new Outcome(code, false, "Setup stopped", name + " Setup ended with exit code " + code + ".", false);
        }

        /// <summary>
        /// Uninstall recognises fewer codes than install. Code 3 names the all-users case in its
        /// message, and any code other than 0, 1, 3 and 4 goes to the default branch with the code
        /// quoted.
        /// </summary>
        public static Outcome ForUninstall(ProductInfo product, int code)
        {
            string name = product.Name;
            switch (code)
            {
                case 0:
                    return new Outcome(0, true, name + " is removed", name + " was removed from this computer.", false);
                case 3:
                    return new Outcome(3, false, "Administrator rights needed", name + " is installed for all users. Removing it needs administrator rights.", false);
                case 4:
                    return new Outcome(4, false, product.HostsRunningHeading, product.HostsRunningMessage, true);
                case 1:
                    return new Outcome(1, false, "Uninstall was cancelled", "The uninstall of " + name + " was cancelled before it finished.", false);
                default:
                    return new Outcome(code, false, "Uninstall stopped", "The uninstall of " + name + " ended with exit code " + code + ".", false);
            }
        }
    }
}
