using System;
using System.Security;

namespace RevitTools.Core.Licensing.Online
{
    /// <summary>Tells whether the offline switch is set (004 reads the registry side).</summary>
    public interface IOfflineSwitchSource
    {
        bool IsSet();
    }

    /// <summary>
    /// The computer-wide switch that turns online licensing off, set by IT through the environment
    /// variable SELFSAME_OFFLINE or the registry value SOFTWARE\VelviFen\Setwise\Offline.
    /// </summary>
    public static class OfflineSwitch
    {
        public const string EnvironmentVariable = "SELFSAME_OFFLINE";

        /// <summary>The registry side of the switch, or null when there is none.</summary>
        public static IOfflineSwitchSource Registry { get; set; }

        /// <summary>
        /// Whether the switch is on, by either source. It fails safe: a blocked read counts as on.
        /// </summary>
        public static bool IsSet()
        {
            try
            {
                if (IsOn(Environment.GetEnvironmentVariable(EnvironmentVariable))) return true;
            }
            catch (SecurityException)
            {
                return true;
            }
            var registry = Registry;
            if (registry == null) return false;
            try
            {
                return registry.IsSet();
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>Whether a value is yes: 1, true or yes, in any case.</summary>
        public static bool IsOn(string value)
        {
            var v = (value ?? string.Empty).Trim();
            return v == "1"
                || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>What a request to velvifen.com came back as.</summary>
    public enum OnlineOutcome { Success, Refused, Unreachable, Disabled }

    /// <summary>An answer from velvifen.com, or the reason there was none.</summary>
    public sealed class OnlineResponse
    {
        internal OnlineResponse(OnlineOutcome outcome, int status, string error, string message,
            string licenseFileText = null, LatestRelease latest = null)
        {
            Outcome = outcome;
            Error = error;
            Message = message;
            LicenseFileText = licenseFileText;
            Latest = latest;
        }

        public OnlineOutcome Outcome { get; }

        /// <summary>The machine-readable error code, or empty.</summary>
        public string Error { get; }

        /// <summary>A plain sentence to show the user.</summary>
        public string Message { get; }

        /// <summary>The signed license file, when one was returned.</summary>
        public string LicenseFileText { get; }

        /// <summary>The newest release velvifen.com reported, or null.</summary>
        public LatestRelease Latest { get; }

        /// <summary>The answer that stands for the off switch.</summary>
        internal static OnlineResponse Disabled() => new OnlineResponse(OnlineOutcome.Disabled, 0, string.Empty, OnlineApi.DisabledMessage);

        /// <summary>The answer for a server that could not be reached.</summary>
        internal static OnlineResponse Unreachable(string detail = null) => new OnlineResponse(OnlineOutcome.Unreachable, 0, string.Empty,
            OnlineApi.UnreachableMessage + (string.IsNullOrEmpty(detail) ? string.Empty : " (" + detail + ")"));
    }
}
