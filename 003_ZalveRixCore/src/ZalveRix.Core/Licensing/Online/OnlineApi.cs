namespace ZalveRix.Core.Licensing.Online
{
    using System;
    using System.Text;

    /// <summary>
    /// The licensing server's address, routes and error codes, how long a request waits, and
    /// the plain wording for each refusal.
    /// </summary>
    public static class OnlineApi
    {
        /// <summary>The licensing host.</summary>
        public const string Host = "velvifen.com";

        /// <summary>The versioned base.</summary>
        public const string BaseAddress = "https://" + Host + "/api/v1/";

        /// <summary>The activation route.</summary>
        public const string ActivateRoute = "activate";

        /// <summary>The weekly check-in route.</summary>
        public const string CheckInRoute = "checkin";

        /// <summary>The deactivation route.</summary>
        public const string DeactivateRoute = "deactivate";

        /// <summary>The trial route.</summary>
        public const string TrialRoute = "trial";

        /// <summary>The read-only status route.</summary>
        public const string StatusRoute = "status";

        /// <summary>The convert-to-an-offline-license route.</summary>
        public const string OfflineRoute = "offline";

        /// <summary>The news-and-updates route: which release is current.</summary>
        public const string LatestRoute = "latest";

        /// <summary>The input was not accepted.</summary>
        public const string InvalidInput = "invalid_input";
        /// <summary>A key the server does not recognise.</summary>
        public const string UnknownKey = "unknown_key";
        /// <summary>All the firm's seats are in use.</summary>
        public const string SeatsFull = "seats_full";
        /// <summary>A licence can activate only so many computers at once.</summary>
        public const string ComputersFull = "computers_full";
        /// <summary>The licence was already moved the allowed number of times recently.</summary>
        public const string MovesExhausted = "moves_exhausted";
        /// <summary>The licence was refunded or cancelled.</summary>
        public const string Revoked = "revoked";
        /// <summary>Too many attempts in a short spell.</summary>
        public const string RateLimited = "rate_limited";
        /// <summary>Online activation is not open yet.</summary>
        public const string NotOpen = "not_open";
        /// <summary>The server does not know the license.</summary>
        public const string UnknownLicense = "unknown_license";
        /// <summary>The license is not activated on this computer.</summary>
        public const string NotActivatedHere = "not_activated_here";
        /// <summary>A trial was already used on the computer.</summary>
        public const string TrialUsed = "trial_used";
        /// <summary>The order is on hold.</summary>
        public const string OnHold = "on_hold";
        /// <summary>A method the route does not answer (an older add-in meeting a newer API).</summary>
        public const string MethodNotAllowed = "method_not_allowed";
        /// <summary>The software is not known to the server.</summary>
        public const string NotFound = "not_found";
        /// <summary>Any cause the server could not name.</summary>
        public const string ServerError = "server_error";
        /// <summary>The firm's software demands a person's name at activation.</summary>
        public const string UserNameRequired = "user_name_required";

        /// <summary>Converted to an offline license.</summary>
        public const string ConvertedOffline = "converted_offline";

        /// <summary>How long a conversation waits for the server before giving up.</summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>The message after a license was converted to an offline license.</summary>
        public const string ConvertedMessage = "This license now works offline and never needs a check-in.";

        /// <summary>The message for a conversation that could not be had.</summary>
        public const string UnreachableMessage = "Could not reach " + Host + ".";

        /// <summary>The message for an off switch.</summary>
        public const string DisabledMessage = "Online licensing is turned off on this computer by an IT setting. Use the offline license file instead.";

        /// <summary>The wording we keep for each refusal, when the server's sentence is absent.</summary>
        public static string DefaultMessage(string error)
        {
            // The switch matches the exact code. A null or unrecognised code falls through to the
            // general sentence below.
            switch (error)
            {
                case SeatsFull: return "Every seat of this license is in use. Ask the person who manages licenses at your firm, or email support@velvifen.com.";
                // The count of two is fixed in the wording, not read from the server's reply.
                case ComputersFull: return "This license is already active on " + 2
                    + " computers for this user. Move it from one of them first: open the License window there and choose Move this license to another computer.";
                case MovesExhausted: return "This license was already moved twice in the last 12 months, the most allowed. Email support@velvifen.com if you need help.";
                case Revoked: return "This license is no longer valid because the order was refunded or cancelled. Email support@velvifen.com if this is a mistake.";
                case OnHold: return "This order is on hold, for example while a refund is being decided. Nothing changes on this computer. Try again later, or email support@velvifen.com.";
                case RateLimited: return "Too many attempts in a short time. Wait a few minutes and try again.";
                case TrialUsed: return "Your trial on this computer has ended.";
                case NotOpen: return "Online activation is not open yet. Use Activate offline instead.";
                case InvalidInput: return "The license key or this computer's code was not accepted. Check the key and try again.";
                case UnknownKey: return "That license key was not found. Check it against your order email.";
                case ServerError: return "velvifen.com had a problem completing the request. Try again later, or use Activate offline.";
                // Both codes mean the add-in asked for a route or item the server does not answer,
                // so both point to a newer version.
                case NotFound:
                case MethodNotAllowed: return "This version of the add-in asked velvifen.com for something it does not offer. Install the latest version, or use Activate offline.";
                case NotActivatedHere: return "This license was moved to another computer, so it no longer works here. Enter your license key again to activate this computer, or email support@velvifen.com.";
                case UnknownLicense: return "velvifen.com does not know this license. Email support@velvifen.com for help.";
                case UserNameRequired: return "This license key is for a firm. Enter your name so your firm can see who uses each seat.";
                case ConvertedOffline: return "This license was switched to an offline license file, so it no longer checks in. Choose Switch to an offline license to get the file again, or email support@velvifen.com.";
            }
            // The raw code is shown in parentheses: "x" gives "(x)", and a null code gives "()".
            return "velvifen.com could not complete the request (" + error + "). Try again later, or use Activate offline.";
        }

        /// <summary>A server message, trimmed and kept free of control characters.</summary>
        public static string Clean(string message)
        {
            // Null, empty and whitespace-only messages all become empty.
            if (string.IsNullOrWhiteSpace(message)) return string.Empty;
            var sb = new StringBuilder();
            foreach (var c in message)
            {
                // The limit is checked before appending, so at most 500 characters are kept.
                // Longer text is cut without any marker.
                if (sb.Length >= 500) break;
                // Control characters such as line breaks become spaces rather than being dropped,
                // so the words on either side stay apart.
                sb.Append(char.IsControl(c) ? ' ' : c);
            }
            // Trimming comes after the replacement, so leading and trailing line breaks vanish
            // too.
            return sb.ToString().Trim();
        }
    }
}
