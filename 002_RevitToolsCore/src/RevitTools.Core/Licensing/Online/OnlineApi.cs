/*
 * Holds the request timeout and the sentences shown to the user about online licensing. There are
 * fixed texts for an unreachable server and for the offline switch, a table that turns each known
 * error code into advice, and a cleaner for sentences the server sends. OnlineResponse builds its
 * Disabled and Unreachable answers from the two constants. DefaultMessage picks a sentence by
 * exact code. Clean limits what a server message can put on screen.
 */
using System;
using System.Text;

namespace RevitTools.Core.Licensing.Online
{
    /// <summary>How long a request to velvifen.com waits, and the plain wording for each refusal.</summary>
    public static class OnlineApi
    {
        /// <summary>How long a request waits for velvifen.com before giving up.</summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// OnlineResponse.Unreachable adds any detail after this in parentheses, so a detail of
        /// "timeout" gives this sentence followed by " (timeout)".
        /// </summary>
        public const string UnreachableMessage = "Could not reach velvifen.com.";

        /// <summary>
        /// The Message of the answer that OnlineResponse.Disabled returns whenever the offline
        /// switch stops a request.
        /// </summary>
        public const string DisabledMessage = "Online licensing is turned off on this computer by an IT setting. Use the offline license file instead.";

        /// <summary>The wording for a refusal whose answer carried no sentence of its own.</summary>
        public static string DefaultMessage(string error)
        {
            // String cases match exactly and are case-sensitive, so "Seats_Full" misses every case
            // and gets the generic sentence below. A null code matches no case either.
            switch (error)
            {
                case "seats_full": return "Every seat of this license is in use. Ask the person who manages licenses at your firm, or email support@velvifen.com.";
                case "computers_full": return "This license is already active on 2 computers for this user. Move it from one of them first: open the License window there and choose Move this license to another computer.";
                case "moves_exhausted": return "This license was already moved twice in the last 12 months, the most allowed. Email support@velvifen.com if you need help.";
                case "revoked": return "This license is no longer valid because the order was refunded or cancelled. Email support@velvifen.com if this is a mistake.";
                case "on_hold": return "This order is on hold, for example while a refund is being decided. Nothing changes on this computer. Try again later, or email support@velvifen.com.";
                case "rate_limited": return "Too many attempts in a short time. Wait a few minutes and try again.";
                case "trial_used": return "Your trial on this computer has ended.";
                case "not_open": return "Online activation is not open yet. Use Activate offline instead.";
                case "invalid_input": return "The license key or this computer's code was not accepted. Check the key and try again.";
                case "unknown_key": return "That license key was not found. Check it against your order email.";
                case "server_error": return "velvifen.com had a problem completing the request. Try again later, or use Activate offline.";
                // Both codes mean the server did not offer what was asked, so they share one
                // sentence.
                case "not_found":
                case "method_not_allowed": return "This version of Setwise asked velvifen.com for something it does not offer. Install the latest version, or use Activate offline.";
                case "not_activated_here": return "This license was moved to another computer, so it no longer works here. Enter your license key again to activate this computer, or email support@velvifen.com.";
                case "unknown_license": return "velvifen.com does not know this license. Email support@velvifen.com for help.";
                case "user_name_required": return "This license key is for a firm. Enter your name so your firm can see who uses each seat.";
                case "converted_offline": return "This license was switched to an offline license file, so it no longer checks in. Choose Switch to an offline license to get the file again, or email support@velvifen.com.";
            }
            // An unknown code is quoted, so "gone" gives "...request (gone). Try again...". A null
            // code gives "()" because concatenating null adds nothing.
            return "velvifen.com could not complete the request (" + error + "). Try again later, or use Activate offline.";
        }

        /// <summary>A server message, trimmed, at most 500 characters and free of control characters.</summary>
        public static string Clean(string message)
        {
            // Null, empty and whitespace-only messages all give empty, never null.
            if (string.IsNullOrWhiteSpace(message)) return string.Empty;
            var sb = new StringBuilder();
            foreach (var c in message)
            {
                // The limit counts characters after control characters are replaced and before
                // trimming. Leading spaces use up room, so the result can be shorter than 500. A
                // 600-letter message keeps its first 500.
                if (sb.Length >= 500) break;
                // Control characters such as newlines and tabs become spaces instead of being
                // dropped, so words on separate lines stay apart.
                sb.Append(char.IsControl(c) ? ' ' : c);
            }
            return sb.ToString().Trim();
        }
    }
}
