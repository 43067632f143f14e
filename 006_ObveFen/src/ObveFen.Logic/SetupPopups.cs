namespace ObveFen.Logic
{
    /// <summary>The setup wizard's dialogs, each with answers named for what they do.</summary>
    public static class SetupPopups
    {
        /// <summary>Answers the tests hold Setup to.</summary>
        public const string QuitAnswer = "Quit setup";
        public const string RetryAnswer = "Retry";

        /// <summary>Nothing was selected, so the product's own message explains what to tick.</summary>
        public static Popup NothingTicked(ProductInfo product) =>
            new Popup(PopupKind.Information, "Nothing is ticked", product.NothingSelectedMessage, new[] { PopupButton.Acknowledge("OK") });

        /// <summary>
        /// Quit is destructive, so the safe "Keep installing" answer is what Enter, Esc and the
        /// window's Close give.
        /// </summary>
        public static Popup Quit(ProductInfo product) =>
            new Popup(PopupKind.Question, "Quit " + product.Name + " setup?",
                "Nothing has been installed yet. You can run Setup again at any time.",
                new[] { PopupButton.Destructive(QuitAnswer), PopupButton.Safe("Keep installing") });

        /// <summary>
        /// Retry is the Coral default and Cancel takes Esc. As a Warning, the popup offers Copy.
        /// </summary>
        public static Popup HostsRunning(Outcome outcome) =>
            new Popup(PopupKind.Warning, outcome.Heading, outcome.Message,
                new[] { PopupButton.Recommended(RetryAnswer), PopupButton.Cancel("Cancel") });

        /// <summary>
        /// As an Error it offers Copy, and the details join the copied text after the heading and
        /// the body.
        /// </summary>
        public static Popup Stop(string heading, string body, string details = null) =>
            new Popup(PopupKind.Error, heading, body, new[] { PopupButton.Acknowledge("Close") }, details);

        /// <summary>A notice with a single Close answer.</summary>
        public static Popup Notice(string heading, string body) =>
            new Popup(PopupKind.Information, heading, body, new[] { PopupButton.Acknowledge("Close") });
    }

    /// <summary>A precondition the page could not meet and the person has to fix before anything can run: kept as the data rather than a thrown exception so the wizard can put the remedy on the page the work belongs to.</summary>
    public sealed class PreflightStop
    {
        /// <summary>
        /// ExitCode and Message are stored as given, with no check.
        /// </summary>
        public PreflightStop(int exitCode, string message)
        {
            ExitCode = exitCode;
            Message = message;
        }

        public int ExitCode { get; }
        public string Message { get; }
    }
}
