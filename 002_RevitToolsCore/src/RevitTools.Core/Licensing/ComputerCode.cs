using System;
using System.Security.Cryptography;
using System.Text;

namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// Turns a Windows MachineGuid into a computer code a person can read over the phone and type in:
    /// the same on every VelviFen product on the computer, different on every other computer.
    /// The MachineGuid itself is never shown.
    /// </summary>
    ///
    /// <remarks>
    /// Pipeline: lower-case the MachineGuid -> SHA-256 of a fixed VelviFen salt plus that value ->
    /// the first 75 bits, spelled in fifteen 32-symbol characters (5 bits each, high to low) -> a
    /// sixteenth check character that catches a mistyped letter -> grouped 4-4-4-4.
    ///
    /// The 32-symbol alphabet (digits 0-9 plus A-Z without I, L, O, U) reads aloud without confusing
    /// ambiguous letters. The check character is computed with the Luhn mod 32 algorithm (weights 2
    /// and 1 alternating from the right, each product added as its two base-32 digits, total mod 32,
    /// complement). It detects every single symbol substitution and most transpositions. It is not
    /// a signature: it catches a misread or mistyped code, not a deliberately forged one.
    ///
    /// The salt is a domain tag, not a secret. It keeps this code distinct from other values the same
    /// MachineGuid is used for. Never change it: every code already given to users becomes wrong.
    /// </remarks>
    public static class ComputerCode
    {
        /// <summary>
        /// The fixed domain tag mixed into the hash ahead of the MachineGuid (including its trailing
        /// newline). Never change it: every code already handed out would change.
        /// </summary>
        public const string Salt = "VelviFen computer code v1\n";

        /// <summary>
        /// The 32 symbols of a computer code, lowest value first. Never reorder or substitute a
        /// symbol: every code already handed out would change. Deliberately excludes I, L, O and U.
        /// </summary>
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Symbols in a computer code: 15 material plus the check character. Never change it: a
        /// computer code would change length.
        /// </summary>
        public const int Symbols = 16;

        /// <summary>
        /// A sample code in the standard shape.
        /// </summary>
        public const string Example = "7K3M-QX9T-2B4N-WH87";

        /// <summary>The code for a MachineGuid. Function of the MachineGuid alone.</summary>
        public static string FromMachineGuid(string machineGuid)
        {
            // Normalizing first makes " {1A2B} " and "1a2b" hash the same.
            string guid = NormalizeMachineGuid(machineGuid);
            // Null, blank or braces-only input throws here rather than hashing the bare salt.
            if (guid.Length == 0)
            {
                throw new ArgumentException("The computer id is empty.", nameof(machineGuid));
            }
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                // The hash covers the UTF-8 bytes of Salt followed by the normalized id. Changing
                // the encoding or the order changes every code.
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Salt + guid));
            }
            // 15 symbols of 5 bits each take 75 bits, all within the first 10 bytes of the 32-byte
            // hash (bit 74 is in byte 9). Each value is 0-31, so it always indexes Alphabet.
            var body = new char[Symbols - 1];
            for (int i = 0; i < body.Length; i++)
            {
                body[i] = Alphabet[Bits(hash, i * 5, 5)];
            }
            string material = new string(body);
            // The check symbol is computed over the 15 unformatted symbols, before the hyphens go
            // in.
            return Format(material + CheckSymbol(material));
        }

        /// <summary>
        /// Normalizes a code as it is typed, pasted or read off the computer's description:
        /// separators (hyphen, space, tab, underscore, period) are ignored, letters are raised to
        /// upper case, and O is folded into 0 and I and L into 1. U has no such pair: it is excluded
        /// by the alphabet, so typing U still reads as a mistyped code. Returns false when the text
        /// is not a valid computer code, with the reason in problem.
        /// </summary>
        public static bool TryNormalize(string text, out string code, out string problem)
        {
            code = string.Empty;
            problem = string.Empty;
            var body = new StringBuilder(Symbols);
            string source = text ?? string.Empty;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // Separators are skipped wherever they appear, so spaced, hyphenated and
                // run-together forms all normalize the same.
                if (c == '-' || c == ' ' || c == '\t' || c == '_' || c == '.')
                {
                    continue;
                }
                // Upper-casing is culture-invariant, so the result does not depend on the current
                // culture.
                char up = char.ToUpperInvariant(c);
                // Folding happens before the alphabet test, so a lower-case o or l is accepted
                // too.
                if (up == 'O')
                {
                    up = '0';
                }
                else if (up == 'I' || up == 'L')
                {
                    up = '1';
                }
                // The message quotes the character as typed (c), not the folded one.
                if (Alphabet.IndexOf(up) < 0)
                {
                    problem = "\"" + (text ?? string.Empty).Trim() + "\" is not a computer code: it contains \"" + c
                        + "\". A computer code has " + Symbols + " letters and digits, like " + Example + ".";
                    return false;
                }
                body.Append(up);
            }
            // The length counts symbols only, after separators are stripped.
            if (body.Length != Symbols)
            {
                problem = "\"" + (text ?? string.Empty).Trim() + "\" is not a computer code: it has " + body.Length
                    + " letters and digits, not " + Symbols + " (like " + Example + ").";
                return false;
            }
            string all = body.ToString();
            if (CheckSymbol(all.Substring(0, Symbols - 1)) != all[Symbols - 1])
            {
                problem = "\"" + (text ?? string.Empty).Trim() + "\" is not a valid computer code: its check " +
                    "character does not match, so a character was mistyped. Ask for the code again " +
                    "(the Copy button in the About window copies it exactly).";
                return false;
            }
            // The canonical grouped form is returned, so two spellings of one code compare equal
            // as strings.
            code = Format(all);
            return true;
        }

        /// <summary>True when the text is exactly a computer code in the standard shape.</summary>
        public static bool IsStandard(string text)
        {
            // The comparison is ordinal with the input. Lower case, missing hyphens, a folded
            // O/I/L or surrounding spaces all give false, even when the code is valid.
            return TryNormalize(text, out string code, out _)
                && string.Equals(code, text, StringComparison.Ordinal);
        }

        /// <summary>A code for display: only the last group is shown.</summary>
        public static string Mask(string code)
        {
            // Only the length is checked: 16 symbols plus 3 hyphens make 19 characters. Any other
            // length, null included, is masked entirely.
            if (code == null || code.Length != 4 + 1 + 4 + 1 + 4 + 1 + 4)
            {
                return "****";
            }
            // Position 15 starts the last group: "7K3M-QX9T-2B4N-WH87" gives
            // "****-****-****-WH87".
            return "****-****-****-" + code.Substring(15);
        }

        internal static string NormalizeMachineGuid(string machineGuid)
        {
            // Spaces are trimmed, then braces, then spaces again, so " { guid } " works. Null
            // becomes empty.
            return (machineGuid ?? string.Empty).Trim().Trim('{', '}').Trim().ToLowerInvariant();
        }

        /// <summary>Luhn mod 32: the check symbol of a body of valid symbols.</summary>
        internal static char CheckSymbol(string body)
        {
            int weight = 2;
            int total = 0;
            // Weights run from the right starting at 2, so the rightmost body symbol is doubled.
            for (int i = body.Length - 1; i >= 0; i--)
            {
                // Callers pass alphabet symbols only. Both callers have already guaranteed this.
                int product = weight * Alphabet.IndexOf(body[i]);
                weight = weight == 2 ? 1 : 2;
                // A product is at most 62, and its two base-32 digits are added: 2x31=62 gives
                // 1+30=31.
                total += (product / 32) + (product % 32);
            }
            // The outer % 32 maps a total that is a multiple of 32 to '0' instead of an
            // out-of-range index 32.
            return Alphabet[(32 - (total % 32)) % 32];
        }

        private static string Format(string s)
        {
            // The caller passes at least 16 symbols. Only the first 16 are used.
            return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-"
                + s.Substring(12, 4);
        }

        // `count` bits starting at bit `start`, high to low (the first bit is the most significant
        // bit of the first byte).
        private static int Bits(byte[] data, int start, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                int bit = start + i;
                // bit / 8 picks the byte and 7 - bit % 8 takes its highest bit first: bit 0 is the
                // top bit of byte 0, and bit 9 is the second-highest bit of byte 1.
                value = (value << 1) | ((data[bit / 8] >> (7 - (bit % 8))) & 1);
            }
            return value;
        }
    }
}
