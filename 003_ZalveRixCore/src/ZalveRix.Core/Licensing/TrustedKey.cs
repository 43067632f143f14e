namespace ZalveRix.Core.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;

    /// <summary>
    /// One ECDSA P-256 public key the verifier trusts, by the KeyId the license file
    /// itself carries (so a signing key can be retired and a new one added in a later
    /// release without breaking the files already issued).
    /// </summary>
    public sealed class TrustedKey
    {
        /// <summary>
        /// The two-argument form makes an Offline key.
        /// </summary>
        public TrustedKey(string keyId, string publicPointBase64)
            : this(keyId, publicPointBase64, KeyRole.Offline) { }

        /// <summary>Creates a key with an explicit role.</summary>
        public TrustedKey(string keyId, string publicPointBase64, KeyRole role)
        {
            if (keyId == null) { throw new ArgumentNullException("keyId"); }
            KeyId = keyId;
            Role = role;
            // Bad base64 throws FormatException, and a null string throws as well.
            byte[] point = Convert.FromBase64String(publicPointBase64);
            if (point.Length != 65 || point[0] != 0x04)
            {
                throw new ArgumentException(
                    "A P-256 public key is 65 bytes starting with 0x04 (uncompressed point).", "publicPointBase64");
            }
            // After the 0x04 prefix, bytes 1-32 are X and bytes 33-64 are Y.
            X = new byte[32];
            Y = new byte[32];
            Buffer.BlockCopy(point, 1, X, 0, 32);
            Buffer.BlockCopy(point, 33, Y, 0, 32);
        }

        public string KeyId { get; }

        /// <summary>What this key is trusted for.</summary>
        public KeyRole Role { get; }

        internal byte[] X { get; }
        internal byte[] Y { get; }

        /// <summary>The 65-byte uncompressed point (04||X||Y) of a P-256 key, base64d for source.</summary>
        public static string PublicPointBase64(ECDsa key)
        {
            if (key == null) { throw new ArgumentNullException("key"); }
            ECParameters ps = key.ExportParameters(false);
            // Only the coordinate lengths are checked, to tell a P-256 key.
            if (ps.Q.X == null || ps.Q.Y == null || ps.Q.X.Length != 32 || ps.Q.Y.Length != 32)
            {
                throw new ArgumentException("Not a P-256 key.", "key");
            }
            byte[] point = new byte[65];
            point[0] = 0x04;
            Buffer.BlockCopy(ps.Q.X, 0, point, 1, 32);
            Buffer.BlockCopy(ps.Q.Y, 0, point, 33, 32);
            return Convert.ToBase64String(point);
        }

        /// <summary>
        /// Verifies a P-256 signature over the exact bytes the customer was given
        /// (64-byte IEEE P1363 r||s).
        /// </summary>
        public bool Verify(byte[] data, byte[] signature)
        {
            // Only a 64-byte r||s signature is tried; any other length, such as DER, returns
            // false.
            if (signature == null || signature.Length != 64)
            {
                return false;
            }
            ECParameters ps = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = (byte[])X.Clone(), Y = (byte[])Y.Clone() }
            };
            try
            {
                using (ECDsa ecdsa = ECDsa.Create(ps))
                {
                    return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
                }
            }
            catch (CryptographicException)
            {
                // A malformed signature or a wrong-shaped key is a failed signature, not
                // an error the caller has to catch.
                return false;
            }
        }
    }

    /// <summary>
    /// The public keys this build accepts, and the licenses revoked with them.
    /// </summary>
    public static class TrustedKeys
    {
        /// <summary>Only the keys assigned a role, for a lookup that must not mix them.</summary>
        public static IReadOnlyList<TrustedKey> WithRole(KeyRole role)
        {
            List<TrustedKey> found = new List<TrustedKey>();
            // Production order is kept.
            foreach (TrustedKey key in Production)
            {
                if (key.Role == role)
                {
                    found.Add(key);
                }
            }
            return found;
        }

        /// <summary>True for a build with no production key: no file can be accepted.</summary>
        public static bool IsUnkeyedTestBuild { get { return Production.Count == 0; } }

        /// <summary>
        /// The production ring. A build with none refuses every license file and runs
        /// on the trial only.
        /// </summary>
        public static readonly IReadOnlyList<TrustedKey> Production = new TrustedKey[]
        {
            new TrustedKey("sl-2026-1", "BN2OJZ8/6gix6bipCK7AVXXFvCgpcaS6a0r//EpCvaoi5q0ADNHZerP4kdo7wrq57hrqp3jqYFLyduqUwiHIm4M="),

            new TrustedKey("web-2026-1", "BDbUXlqx6XxgQVcmPL1SVA8Koq0QyCQXpTKYgTAdRc2RhX8W32VJ/Hkn7md0i8duGQY1X+ktBcaqzZdQPvAQnH0=", KeyRole.Web),
        };

        /// <summary>
        /// License IDs that no longer verify even with a good signature.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Revoked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
        };
    }
}
