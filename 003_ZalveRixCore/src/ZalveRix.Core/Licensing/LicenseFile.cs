namespace ZalveRix.Core.Licensing
{
    using System;
    using System.Text;

    /// <summary>
    /// A parsed license file: the terms, the key it says signed it, and the raw signature.
    /// Parse only reads; trust comes from verifying the signature over SignedBytes(),
    /// the canonical form, so an edited file fails verification.
    /// </summary>
    public sealed class LicenseFile
    {
        public const int Format = 2;   // 2 added computer activation
        private const string SignedPrefix = "VelviFen-License-v2\n";

        private readonly JsonObject _payload;   // the license member exactly as read: what the signature covers

        private LicenseFile(LicenseData data, string keyId, byte[] signature, JsonObject payload)
        {
            Data = data;
            KeyId = keyId;
            Signature = signature;
            _payload = payload;
        }

        public LicenseData Data { get; }

        public string KeyId { get; }

        /// <summary>The 64-byte P-256 r||s signature, exactly as read.</summary>
        public byte[] Signature { get; }

        /// <summary>The exact bytes the signature covers: the prefix and the license member in canonical form.</summary>
        public byte[] SignedBytes() { return Encoding.UTF8.GetBytes(SignedPrefix + LicenseJson.Canonical(_payload)); }

        /// <summary>
        /// Parses the file's text; text before the first "{" and after the last "}" is ignored.
        /// Throws FormatException for non-license files, newer formats and damage.
        /// </summary>
        public static LicenseFile Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { throw new FormatException("The license text is empty."); }
            int start = text.IndexOf('{');
            int end = text.LastIndexOf('}');
            if (start < 0 || end < start || !(LicenseJson.Parse(text.Substring(start, end - start + 1)) is JsonObject root))
            {
                throw new FormatException("This is not a Setwise for AutoCAD license file.");
            }
            object format = root.Get("format");
            if (format is long && (long)format > Format) { throw new FormatException("This license file needs a newer version of Setwise for AutoCAD."); }
            if (!(format is long) || (long)format != Format) { throw new FormatException("This is not a Setwise for AutoCAD license file (no format number)."); }
            if (!(root.Get("license") is JsonObject license)) { throw new FormatException("This is not a Setwise for AutoCAD license file (no license section)."); }
            if (!(root.Get("signature") is string signatureText) || signatureText.Trim().Length == 0)
            {
                throw new FormatException("The license file has no signature.");
            }
            byte[] signature;
            try
            {
                StringBuilder compact = new StringBuilder();
                foreach (char c in signatureText) { if (!char.IsWhiteSpace(c)) { compact.Append(c); } }
                signature = Convert.FromBase64String(compact.ToString());
            }
            catch (FormatException)
            {
                throw new FormatException("The license signature is damaged (not base64).");
            }
            return new LicenseFile(LicenseData.FromJson(license), root.Get("keyId") as string ?? string.Empty, signature, license);
        }

        /// <summary>The file's text: the terms as first written, the key id and the signature. Parse(ToText()) yields an equal file.</summary>
        public string ToText()
        {
            JsonObject root = new JsonObject();
            root.Add("format", (long)Format);
            root.Add("license", _payload);
            root.Add("keyId", KeyId);
            root.Add("signature", Convert.ToBase64String(Signature));
            return LicenseJson.Indented(root) + "\n";
        }
    }
}
