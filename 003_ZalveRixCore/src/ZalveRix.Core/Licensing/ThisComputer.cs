using System;

namespace ZalveRix.Core.Licensing
{
    // What the License command reports about the computer the software runs on.
    public sealed class ThisComputer
    {
        private ThisComputer(string code, string problem)
        {
            Code = code;
            Problem = problem;
        }

        // The computer code (16 symbols, hyphenated), or null when this computer's id
        // could not be read.
        public string Code { get; }

        // Why there is no code, when Code is null.
        public string Problem { get; }

        /// <summary>
        /// Known is false exactly when Read or Unknown gave a problem instead of a code.
        /// </summary>
        public bool Known { get { return Code != null; } }

        public static ThisComputer FromCode(string code)
        {
            // A typed code must pass the check symbol; a bad one throws with the problem text
            // rather than becoming Unknown.
            if (!ComputerCode.TryNormalize(code, out string normalized, out string problem))
                throw new ArgumentException(problem, nameof(code));
            return new ThisComputer(normalized, string.Empty);
        }

        public static ThisComputer Unknown(string problem)
        {
            return new ThisComputer(null, problem);
        }

        // The computer code for the MachineGuid the source reports, or Unknown when there
        // is none or reading it failed.
        public static ThisComputer Read(IMachineIdSource source)
        {
            // Any failure in the source or the hashing becomes Unknown with the exception type and
            // message, so Read does not throw.
            try
            {
                string guid = source == null ? null : source.ReadMachineGuid();
                // A whitespace-only id counts as not reported.
                if (string.IsNullOrWhiteSpace(guid))
                    return Unknown("Windows did not report this computer's id (the MachineGuid value under HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography).");

                return new ThisComputer(ComputerCode.FromMachineGuid(guid), string.Empty);
            }
            catch (Exception ex)
            {
                return Unknown("This computer's id could not be read (" + ex.GetType().Name + ": " + ex.Message + ").");
            }
        }
    }

    // Building the activation ask.
    public static class ActivationRequest
    {
        public const string SupportEmail = "support@velvifen.com";
        public const string ActivationSite = "velvifen.com";

        // The activation e-mail text. The license id is filled in when the caller has one
        // and left blank otherwise.
        public static string EmailText(string product, ThisComputer computer, string licenseId)
        {
            // With no code, the reason goes on the code line, so the mail still says why it is
            // missing.
            string code = computer?.Code
                ?? "(could not be read: " + (computer?.Problem ?? "unknown") + ")";

            var sb = new System.Text.StringBuilder();
            sb.Append("To: ").Append(SupportEmail).Append('\n');
            sb.Append("Subject: Computer activation for ").Append(product).Append('\n');
            sb.Append('\n');
            sb.Append("Hello VelviFen,\n");
            sb.Append('\n');
            sb.Append("Please activate this computer for my license.\n");
            sb.Append('\n');
            sb.Append("Computer code: ").Append(code).Append('\n');
            sb.Append("Order number: ").Append('\n');
            // Order number, Name and the replacement question stay blank for the customer to fill
            // in.
            sb.Append("License id: ").Append(string.IsNullOrEmpty(licenseId) ? string.Empty : licenseId).Append('\n');
            sb.Append("Name: ").Append('\n');
            sb.Append("Is this an added computer or a replacement (which code does it replace)? ").Append('\n');
            sb.Append('\n');
            sb.Append("(This computer code is the same for every VelviFen product on this computer. You can also enter it with\n");
            sb.Append("your order number on the activation page at ").Append(ActivationSite).Append(" and download the license file there.)\n");
            return sb.ToString();
        }
    }
}
