using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalveRix.Core.Licensing
{
    // The customer-visible name of a computer: a 16-character computer code derived from
    // the MachineGuid, shown in four groups of four.
    public static class ComputerCode
    {
        /// <summary>
        /// Part of the hashed text, so changing it, even its trailing newline, changes every
        /// computer code.
        /// </summary>
        public const string Salt = "VelviFen computer code v1\n";

        // 32 symbols (base-32), without I, L, O and U.
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Four groups of four give a 19-character code with hyphens, which Mask relies on.
        /// </summary>
        public const int Symbols = 16;   // 15 hashed + 1 check

        // The key shape, for a first-run example -- not anyone's key.
        public const string Example = "7K3M-QX9T-2B4N-WH87";

        // MachineGuid text -> the computer code, grouped.
        public static string FromMachineGuid(string machineGuid)
        {
            string canon = NormalizeMachineGuid(machineGuid);
            // A null, blank or braces-only id normalizes to empty and is refused rather than
            // hashed.
            if (canon.Length == 0)
                throw new ArgumentException("The computer id is empty.", nameof(machineGuid));

            byte[] digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = sha.ComputeHash(Encoding.UTF8.GetBytes(Salt + canon));
            }

            // 15 symbols of 5 bits use the first 75 bits of the 256-bit digest.
            char[] symbols = new char[15];
            for (int i = 0; i < symbols.Length; i++)
                symbols[i] = Alphabet[Bits(digest, i * 5, 5)];

            string body = new string(symbols);
            return Format(body + CheckSymbol(body));
        }

        // Reads a code a person typed in. Grouping marks, spaces and case are dropped;
        // O is read as 0, and I and L as 1. Returns the grouped code, or false with
        // `problem` describing the fault.
        public static bool TryNormalize(string text, out string code, out string problem)
        {
            code = string.Empty;
            problem = string.Empty;
            var sb = new StringBuilder(Symbols);
            foreach (char raw in text ?? string.Empty)
            {
                if (raw == '-' || raw == ' ' || raw == '\t' || raw == '_' || raw == '.') continue;
                char c = char.ToUpperInvariant(raw);
                // These letters are mapped before the alphabet check because they are not in it; U
                // has no mapping and is refused.
                if (c == 'O') c = '0';
                else if (c == 'I' || c == 'L') c = '1';
                if (Alphabet.IndexOf(c) < 0)
                {
                    problem = "\"" + (text ?? string.Empty).Trim() + "\" is not a computer code: it contains \"" + raw +
                        "\". A computer code has 16 letters and digits, like 7K3M-QX9T-2B4N-WH87.";
                    return false;
                }
                sb.Append(c);
            }
            if (sb.Length != Symbols)
            {
                problem = "\"" + (text ?? string.Empty).Trim() + "\" is not a computer code: it has " + sb.Length +
                    " letters and digits, not " + Symbols + " (like 7K3M-QX9T-2B4N-WH87).";
                return false;
            }

            string body = sb.ToString();
            // The check symbol is recomputed over the first 15 symbols and compared with the 16th.
            if (CheckSymbol(body.Substring(0, Symbols - 1)) != body[Symbols - 1])
            {
                problem = "\"" + (text ?? string.Empty).Trim() + "\" is not a valid computer code: its check character does not match," +
                    " so a character was mistyped. Ask for the code again (the Copy button in the About / License window copies it exactly).";
                return false;
            }
            code = Format(body);
            return true;
        }

        // Whether the text is exactly the standard form: four groups of four separated
        // by single hyphens, upper case.
        public static bool IsStandard(string text)
        {
            // Lower case or missing hyphens normalize fine but differ from the grouped form, so
            // they are not standard.
            return TryNormalize(text, out string code, out string _) && string.Equals(code, text, StringComparison.Ordinal);
        }

        // Only the last group is kept; the rest is masked.
        public static string Mask(string code)
        {
            // 19 is 16 symbols plus three hyphens; index 15 starts the last group.
            if (code == null || code.Length != 19)
                return "****";
            return "****-****-****-" + code.Substring(15);
        }

        // Trimmed, without braces, lower case.
        internal static string NormalizeMachineGuid(string machineGuid)
        {
            return (machineGuid ?? string.Empty).Trim().Trim('{', '}').Trim().ToLowerInvariant();
        }

        // Check symbol for the body: weights alternate 2-1 starting from the body's last
        // symbol, and the digit sums of the products are added modulo 32.
        internal static char CheckSymbol(string body)
        {
            int weight = 2;
            int sum = 0;
            for (int i = body.Length - 1; i >= 0; i--)
            {
                int product = weight * Alphabet.IndexOf(body[i]);
                weight = weight == 2 ? 1 : 2;
                // The index is at most 31 and the weight at most 2, so product is at most 62; for
                // example 2 × 20 = 40 gives 1 + 8 = 9.
                sum += product / Alphabet.Length + product % Alphabet.Length;   // digit sum in base 32 (product < 64)
            }
            // Picks the index that brings the total to a multiple of 32: a sum of 37 gives index
            // 27, and a sum of 0 gives index 0.
            return Alphabet[(Alphabet.Length - (sum % Alphabet.Length)) % Alphabet.Length];
        }

        private static string Format(string s)
        {
            // Expects at least 16 characters; only the first 16 are shown.
            return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4);
        }

        private static int Bits(byte[] data, int start, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                int bit = start + i;
                // Bits are read most significant first within each byte: bit 13 is byte 1, shifted
                // right by 2.
                value = (value << 1) | ((data[bit / 8] >> (7 - (bit % 8))) & 1);
            }
            return value;
        }
    }
}
