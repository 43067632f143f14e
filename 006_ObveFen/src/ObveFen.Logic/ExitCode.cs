namespace ObveFen.Logic
{
    /// <summary>Setup's exit codes that the logic itself returns; Outcome.ForInstall explains each.</summary>
    public static class ExitCode
    {
        /// <summary>Already installed for all users, so a per-user install stops.</summary>
        public const int PreflightStop = 8;

        /// <summary>The Revit 2027 add-in is installed for all users under Program Files.</summary>
        public const int PreflightStopProgramFiles = 9;
    }
}
