using System;

namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// This computer's identity as licensing sees it: its computer code, or a reason there is none.
    /// Licensing works with this one value, so a read failure becomes an Unknown value rather than
    /// an exception raised when a caller asks for the code.
    /// </summary>
    public sealed class ThisComputer
    {
        private ThisComputer(string code, string problem)
        {
            Code = code;
            Problem = problem;
        }

        /// <summary>The normalized computer code, or null when it could not be worked out.</summary>
        public string Code { get; }

        /// <summary>Why the code could not be worked out; empty when it could.</summary>
        public string Problem { get; }

        /// <summary>True when the code is known.</summary>
        public bool Known => Code != null;

        /// <summary>
        /// The value for a code typed into the About window. Normalized, like every other path in.
        /// </summary>
        public static ThisComputer FromCode(string code)
        {
            // Unlike Read, invalid text throws, with the reason from TryNormalize as the message.
            if (!ComputerCode.TryNormalize(code, out string normalized, out string problem))
            {
                throw new ArgumentException(problem, nameof(code));
            }
            // Problem is empty rather than null for a known code.
            return new ThisComputer(normalized, string.Empty);
        }

        /// <summary>The value for when the code could not be worked out. The problem should be sayable aloud.</summary>
        public static ThisComputer Unknown(string problem)
        {
            return new ThisComputer(null, problem);
        }

        /// <summary>
        /// Reads the MachineGuid from the source and works out the code; never throws. A missing
        /// source, a null or blank value, or a failed read all give an Unknown value.
        /// </summary>
        public static ThisComputer Read(IMachineIdSource source)
        {
            try
            {
                string guid = source?.ReadMachineGuid();
                // A null or blank id gets this readable message. Other malformed ids, such as
                // braces only, throw in FromMachineGuid and are caught below.
                if (string.IsNullOrWhiteSpace(guid))
                {
                    return Unknown("Windows did not report this computer's id (the MachineGuid value under " +
                        "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography).");
                }
                return new ThisComputer(ComputerCode.FromMachineGuid(guid), string.Empty);
            }
            catch (Exception ex)
            {
                // The exception type and message are kept in the problem so it can be read out or
                // reported.
                return Unknown("This computer's id could not be read (" + ex.GetType().Name + ": " + ex.Message + ").");
            }
        }
    }
}
