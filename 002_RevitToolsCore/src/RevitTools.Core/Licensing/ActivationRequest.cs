using System.Text;

namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// The text of an activation email asking for this computer to be activated for a license.
    /// </summary>
    public static class ActivationRequest
    {
        /// <summary>Who activation requests go to.</summary>
        public const string SupportEmail = "support@velvifen.com";

        /// <summary>
        /// The bare domain of the activation page.
        /// </summary>
        public const string ActivationSite = "velvifen.com";

        /// <summary>
        /// The activation email, with the computer code already filled in, or the reason it could
        /// not be read.
        /// </summary>
        public static string EmailText(string product, ThisComputer computer, string licenseId)
        {
            // A null computer still yields text, "(could not be read: unknown)", so the Computer
            // code line is never blank. A computer without a code shows its Problem instead.
            string code = computer?.Code ?? "(could not be read: " + (computer?.Problem ?? "unknown") + ")";
            var body = new StringBuilder();
            // Every line ends with a bare '\n' rather than Environment.NewLine, so the text is the
            // same on every machine.
            body.Append("To: ").Append(SupportEmail).Append('\n');
            body.Append("Subject: Computer activation for ").Append(product).Append('\n');
            body.Append('\n');
            body.Append("Hello VelviFen,\n");
            body.Append('\n');
            body.Append("Please activate this computer for my license.\n");
            body.Append('\n');
            body.Append("Computer code: ").Append(code).Append('\n');
            body.Append("Order number: ").Append('\n');
            // A null or empty license id leaves the field blank for the sender to fill in.
            body.Append("License id: ").Append(string.IsNullOrEmpty(licenseId) ? string.Empty : licenseId).Append('\n');
            body.Append("Name: ").Append('\n');
            body.Append("Is this an added computer or a replacement (which code does it replace)? ").Append('\n');
            body.Append('\n');
            body.Append("(This computer code is the same for every VelviFen product on this computer. You can also enter it with\n");
            body.Append("your order number on the activation page at ").Append(ActivationSite).Append(" and download the license file there.)\n");
            return body.ToString();
        }
    }
}
