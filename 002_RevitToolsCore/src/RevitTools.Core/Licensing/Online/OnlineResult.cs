namespace RevitTools.Core.Licensing.Online
{
    /// <summary>How an online licensing action ended.</summary>
    public enum OnlineResultKind
    {
        Done,
        NothingToDo,
        Refused,
        /// <summary>The license key is a firm's: the licensee's name is still needed.</summary>
        NeedsUserName,
        Unreachable,
        Disabled,
        Unusable,
    }

    /// <summary>What an online licensing action did, in one sentence for the person who asked.</summary>
    public sealed class OnlineResult
    {
        internal static readonly OnlineResult Nothing = new OnlineResult(OnlineResultKind.NothingToDo, string.Empty, string.Empty);

        internal OnlineResult(OnlineResultKind kind, string message, string error, LicenseVerdict verdict = null)
        {
            Kind = kind;
            Message = message;
            Error = error;
            Verdict = verdict;
        }

        public OnlineResultKind Kind { get; }

        public string Message { get; }

        /// <summary>The machine-readable error code, or empty.</summary>
        public string Error { get; }

        /// <summary>The verdict on the license file installed, when there is one.</summary>
        public LicenseVerdict Verdict { get; }

        /// <summary>Whether offline activation should be offered instead.</summary>
        public bool OfferOffline => Kind == OnlineResultKind.Unreachable || Kind == OnlineResultKind.Disabled
            || (Kind == OnlineResultKind.Refused && string.Equals(Error, "not_open", System.StringComparison.Ordinal));
    }
}
