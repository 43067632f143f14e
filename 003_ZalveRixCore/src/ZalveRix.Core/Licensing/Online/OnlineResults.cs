namespace ZalveRix.Core.Licensing.Online
{
    /// <summary>
    /// The outcome of a background or explicit licensing run, as handed to Completed.
    /// </summary>
    public sealed class OnlineResult
    {
        /// <summary>
        /// The shared result for a run that did nothing; Completed is never raised with it.
        /// </summary>
        internal static readonly OnlineResult Nothing = new OnlineResult(OnlineResultKind.NothingToDo, string.Empty);

        /// <summary>
        /// The error defaults to empty rather than null, so comparisons need no null check.
        /// </summary>
        internal OnlineResult(OnlineResultKind kind, string message, string error = "", LicenseVerdict verdict = null)
        {
            Kind = kind;
            Message = message;
            Error = error;
            Verdict = verdict;
        }

        /// <summary>The kind.</summary>
        public OnlineResultKind Kind { get; }

        /// <summary>A plain sentence to show the user.</summary>
        public string Message { get; }

        /// <summary>The machine-readable error code, or empty.</summary>
        public string Error { get; }

        /// <summary>The verdict after a changed or refreshed state, when one is known; null when none is.</summary>
        public LicenseVerdict Verdict { get; }

        /// <summary>Whether offline activation should be offered instead.</summary>
        public bool OfferOffline => Kind == OnlineResultKind.Unreachable
            || Kind == OnlineResultKind.Disabled
            || ((Kind == OnlineResultKind.Refused && string.Equals(Error, OnlineApi.NotOpen, System.StringComparison.Ordinal)));
    }
}
