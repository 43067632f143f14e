namespace ZalveRix.Core.Licensing.Online
{
    using System;
    using System.Security;

    /// <summary>
    /// The computer-wide switch that turns online licensing off, set by an IT administrator
    /// through an environment variable or the registry.
    /// </summary>
    public static class OfflineSwitch
    {
        /// <summary>The environment variable an IT administrator can set yes on a machine.</summary>
        public const string EnvironmentVariable = "SELFSAME_OFFLINE";

        /// <summary>The Windows registry key path where an administrator sets the switch.</summary>
        public const string RegistryKeyPath = @"SOFTWARE\VelviFen\SetwiseAutoCAD";

        /// <summary>The registry value name the administrator sets.</summary>
        public const string RegistryValueName = "Offline";

        /// <summary>
        /// The source of the registry side of the switch, or null when there is none.
        /// </summary>
        public static IOfflineSwitchSource Registry { get; set; }

        /// <summary>The environment reader, injectable so tests never touch the real environment.</summary>
        public static Func<string, string> ReadEnvironment { get; set; } = Environment.GetEnvironmentVariable;

        /// <summary>Whether the switch is on, by either source.</summary>
        /// <remarks>
        /// This switch turns online licensing off, so it must FAIL SAFE: if a read is blocked,
        /// the reader reports the switch as on rather than letting the exception escape.
        /// </remarks>
        public static bool IsSet()
        {
            try
            {
                // The environment is read first; a yes there wins without touching the registry.
                if (IsOn(ReadEnvironment(EnvironmentVariable))) return true;
            }
            catch (SecurityException)
            {
                // A blocked environment read counts as on. Only SecurityException is caught here.
                return true;
            }

            var registry = Registry;
            // With no registry source, the environment alone decides.
            if (registry == null) return false;
            try
            {
                return registry.IsSet();
            }
            catch (Exception)
            {
                // Any failure from the registry source counts as on.
                return true;
            }
        }

        /// <summary>Whether a value is yes: 1, true, or yes, in any case.</summary>
        public static bool IsOn(string value)
        {
            // Null reads as empty, so an unset variable is off. Surrounding whitespace is ignored:
            // " Yes " is on, while "2" or "on" is off.
            var v = (value ?? string.Empty).Trim();
            // "1" must match exactly; "true" and "yes" match in any case, using ordinal
            // comparison.
            return v == "1"
                || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>An answer from the licensing server, or the reason there was none.</summary>
    public sealed class OnlineResponse
    {
        /// <summary>
        /// Internal, so outside the assembly responses come only from this code and its factory
        /// methods.
        /// </summary>
        internal OnlineResponse(OnlineOutcome outcome, int status, string error, string message, string licenseFileText, LatestRelease latest = null)
        {
            Outcome = outcome;
            Status = status;
            Error = error;
            Message = message;
            LicenseFileText = licenseFileText;
            Latest = latest;
        }

        /// <summary>The result.</summary>
        public OnlineOutcome Outcome { get; }

        /// <summary>The HTTP status (0 when there was no response).</summary>
        public int Status { get; }

        /// <summary>The machine-readable error code, or empty.</summary>
        public string Error { get; }

        /// <summary>A plain sentence to show the user.</summary>
        public string Message { get; }

        /// <summary>The newly signed license file, when one was returned.</summary>
        public string LicenseFileText { get; }

        /// <summary>The available release, or null.</summary>
        public LatestRelease Latest { get; }

        /// <summary>Whether the response succeeded.</summary>
        public bool IsSuccess => Outcome == OnlineOutcome.Success;

        /// <summary>The response that stands for the IT off switch.</summary>
        internal static OnlineResponse Disabled() => new OnlineResponse(OnlineOutcome.Disabled, 0, string.Empty, OnlineApi.DisabledMessage, null, null);

        /// <summary>A response for when the server could not be reached.</summary>
        internal static OnlineResponse Unreachable(string detail = null) => new OnlineResponse(
            OnlineOutcome.Unreachable, 0, string.Empty,
            OnlineApi.UnreachableMessage + (string.IsNullOrEmpty(detail) ? string.Empty : " (" + detail + ")"), null, null);
    }
}
