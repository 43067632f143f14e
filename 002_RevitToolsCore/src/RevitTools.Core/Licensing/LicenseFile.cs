using System;
using System.Text;
using RevitTools.Core.Json;

namespace RevitTools.Core.Licensing {
    /// <summary>
    /// A parsed license file: the document, the key it says signed it, and the raw
    /// signature. Parse only reads; trust comes from verifying the signature. Signing and
    /// verifying both go through the canonical form (MiniJson.Canonical), so a file that
    /// was edited fails verification: signatures cover bytes, and parsing alone never
    /// makes a file valid.
    /// </summary>
    public sealed class LicenseFile {
        public const string FileName = "Setwise.lic";
        /// <summary>
        /// Parse rejects files numbered higher than this.
        /// </summary>
        public const int    Format   = 2;                                   // 2 added computer activation

        /// <summary>
        /// Part of the signed bytes; changing it makes every signature already issued fail
        /// verification.
        /// </summary>
        internal const string SignedPrefix = "VelviFen-License-v2\n";

        private LicenseFile(LicenseData data, string keyId, byte[] signature, JsonObject payload) {
            Data     = data;
            KeyId    = keyId;
            Signature = signature;
            Payload  = payload;
        }

        public LicenseData Data      { get; }
        public string      KeyId     { get; }
        public byte[]      Signature { get; }   // the 64-byte P-256 r||s signature, exactly as read
        /// <summary>The license exactly as it was read, members in their original order: what
        /// the signature covers (see SignedBytesOf).</summary>
        internal JsonObject Payload { get; }

        /// <summary>The exact bytes the signature covers (see SignedBytesOf).</summary>
        public byte[] SignedBytes() { return SignedBytesOf(Payload); }

        /// <summary>The exact bytes the signature covers: the domain-separation prefix and the
        /// license member in canonical form (MiniJson.Canonical), so indentation and line
        /// endings in the file do not change the bytes.</summary>
        internal static byte[] SignedBytesOf(JsonObject license) {
            // UTF-8 of prefix plus canonical text; both signing and verifying must use this one
            // method.
            return Encoding.UTF8.GetBytes(SignedPrefix + MiniJson.Canonical(license));
        }

        /// <summary>Parses the file's text. Throws FormatException for non-license files,
        /// newer-format files, and damage (edits break the signature check, not the parse).
        /// Text before the first "{" and after the last "}" is ignored.</summary>
        public static LicenseFile Parse(string text) {
            if (string.IsNullOrWhiteSpace(text)) throw new FormatException("The license text is empty.");
            // Text outside the outermost braces, such as a trailing newline, is ignored.
            int start = text.IndexOf('{');
            int end = text.LastIndexOf('}');
            if (start < 0 || end < start) throw new FormatException("This is not a Setwise license file.");
            if (!(MiniJson.Parse(text.Substring(start, end - start + 1)) is JsonObject root))
                throw new FormatException("This is not a Setwise license file.");
            object format = root.Get("format");
            // The checks run newest first, then the old format, then anything else, including a
            // missing or non-numeric format.
            if (format is long && (long)format > Format)
                throw new FormatException("This license file needs a newer version of Setwise.");
            if (format is long && (long)format == 1)
                throw new FormatException("This license file is in the early test format, made before computer activation. "
                                          + "Email support@licensing.example with this computer's code (shown in the About window) for a current license file.");
            if (!(format is long) || (long)format != 2)
                throw new FormatException("This is not a Setwise license file (no format number).");
            if (!(root.Get("license") is JsonObject licenseObj))
                throw new FormatException("This is not a Setwise license file (no license section).");
            if (!(root.Get("signature") is string signatureText) || signatureText.Trim().Length == 0)
                throw new FormatException("The license file has no signature.");

            byte[] signature;
            // Whitespace is stripped first so a signature wrapped across lines still decodes.
            try { signature = Convert.FromBase64String(RemoveWhitespace(signatureText)); }
            catch (FormatException) { throw new FormatException("The license signature is damaged (not base64)."); }

            // The key id is optional: it is empty when missing or not text.
            string keyId = root.Get("keyId") as string ?? string.Empty;
            // Payload is the object as read, not Data.ToJson(), so verification sees exactly the
            // members that were signed.
            return new LicenseFile(LicenseData.FromJson(licenseObj), keyId, signature, licenseObj);
        }

        /// <summary>
        /// Builds and signs a license file. The terms are checked first exactly as a parsed
        /// file is, so an unsupported combination cannot be signed by mistake.
        /// The caller supplies the key.
        /// </summary>
        public static LicenseFile Sign(LicenseData data, System.Security.Cryptography.ECDsa privateKey, string keyId) {
            if (data == null) throw new ArgumentNullException("data");
            if (privateKey == null) throw new ArgumentNullException("privateKey");
            // The terms are checked before signing, so a file that Problem would reject is never
            // signed.
            string problem = data.Problem();
            if (problem != null) throw new ArgumentException(problem, "data");
            JsonObject payload = data.ToJson();
            byte[] signature = privateKey.SignData(SignedBytesOf(payload),
                System.Security.Cryptography.HashAlgorithmName.SHA256);
            // The file is round-tripped through text so the returned file is what Parse gives for
            // the file on disk.
            return Parse(new LicenseFile(data, keyId, signature, payload).ToText());
        }

        /// <summary>The license file's text: the document as first written, the key id, and
        /// the signature (base64 of the 64-byte P-256 r||s signature). Parse(ToText()) yields an
        /// equal file; the signature still verifies because verification uses the canonical
        /// form (SignedBytesOf), not these indented bytes.</summary>
        public string ToText() {
            JsonObject root = new JsonObject();
            root.Add("format",    (long)Format);
            root.Add("license",   Payload);
            root.Add("keyId",     KeyId);
            root.Add("signature", Convert.ToBase64String(Signature));
            // The trailing newline sits after the last brace, which Parse ignores.
            return MiniJson.Indented(root) + "\n";
        }

        private static string RemoveWhitespace(string s) {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s) if (!char.IsWhiteSpace(c)) sb.Append(c);   // covers spaces, line feeds, carriage returns, tabs
            return sb.ToString();
        }
    }
}
