using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace RevitTools.Core.Licensing
{
    /// <summary>
    /// What a committed public key is meant to sign: the offline key signs licenses, the web
    /// key signs web-delivered responses. A key added without a role gets Offline.
    /// </summary>
    public enum KeyRole
    {
        Offline,
        Web
    }

    /// <summary>One ECDSA P-256 public key Setwise trusts. KeyId matches the license file's <c>key</c> field.</summary>
    public sealed class TrustedKey
    {
        public TrustedKey(string keyId, string publicPointBase64)
            : this(keyId, publicPointBase64, KeyRole.Offline)
        {
        }

        public TrustedKey(string keyId, string publicPointBase64, KeyRole role)
        {
            KeyId = keyId ?? throw new ArgumentNullException("keyId");
            Role = role;
            byte[] blob = Convert.FromBase64String(publicPointBase64);
            // Only the uncompressed form is accepted: a 0x04 prefix, then 32 bytes of X and 32 of
            // Y, 65 bytes in all.
            if (blob.Length != 65 || blob[0] != 0x04)
            {
                throw new ArgumentException("A P-256 public key is 65 bytes starting with 0x04 (uncompressed point).",
                    "publicPointBase64");
            }
            X = new byte[32];
            Y = new byte[32];
            // Bytes 1–32 become X and bytes 33–64 become Y.
            Buffer.BlockCopy(blob, 1, X, 0, 32);
            Buffer.BlockCopy(blob, 33, Y, 0, 32);
        }

        public string KeyId { get; }

        public KeyRole Role { get; }

        /// <summary>The 32-byte big-endian X coordinate (used to rebuild the key for verification).</summary>
        internal byte[] X { get; }

        internal byte[] Y { get; }

        /// <summary>The committable form of an ECDSA P-256 public key: the 65-byte uncompressed point, base64.</summary>
        public static string PublicPointBase64(ECDsa key)
        {
            if (key == null) throw new ArgumentNullException("key");
            ECParameters parameters = key.ExportParameters(false);
            // A P-256 point has 32-byte coordinates; any other length means another curve.
            if (parameters.Q.X == null || parameters.Q.Y == null
                || parameters.Q.X.Length != 32 || parameters.Q.Y.Length != 32)
            {
                throw new ArgumentException("Not a P-256 key.", "key");
            }
            byte[] blob = new byte[65];
            blob[0] = 0x04;
            Buffer.BlockCopy(parameters.Q.X, 0, blob, 1, 32);
            Buffer.BlockCopy(parameters.Q.Y, 0, blob, 33, 32);
            return Convert.ToBase64String(blob);
        }

        /// <summary>
        /// Verifies an ECDSA-P256-SHA256 signature over raw bytes, rebuilding the key from
        /// explicit parameters.
        /// </summary>
        public bool Verify(byte[] data, byte[] signature)
        {
            // A P-256 signature here is the fixed 64-byte r||s form that VerifyData expects by
            // default. DER-encoded signatures are rejected.
            if (signature == null || signature.Length != 64)
            {
                return false;
            }
            // The coordinates are cloned so the parameters never share the key's stored arrays.
            ECParameters parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = (byte[])X.Clone(), Y = (byte[])Y.Clone() }
            };
            try
            {
                using (ECDsa ecdsa = ECDsa.Create(parameters))
                {
                    return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Which public keys this Setwise build trusts. Verification is plain ECDSA P-256:
    /// the public keys are readable by anyone, but producing a signature that verifies needs
    /// the private key, which is never part of the build.
    /// </summary>
    public static class TrustedKeys
    {
        /// <summary>The keys this build trusts, each with its role.</summary>
        public static readonly IReadOnlyList<TrustedKey> Production = new[]
        {
            new TrustedKey("sl-2026-1", "BN2OJZ8/6gix6bipCK7AVXXFvCgpcaS6a0r//EpCvaoi5q0ADNHZerP4kdo7wrq57hrqp3jqYFLyduqUwiHIm4M=", KeyRole.Offline),
            new TrustedKey("web-2026-1", "BDbUXlqx6XxgQVcmPL1SVA8Koq0QyCQXpTKYgTAdRc2RhX8W32VJ/Hkn7md0i8duGQY1X+ktBcaqzZdQPvAQnH0=", KeyRole.Web)
        };

        /// <summary>
        /// The keys of one role this build trusts, for callers verifying objects of that
        /// role's transport.
        /// </summary>
        public static IReadOnlyList<TrustedKey> WithRole(KeyRole role)
        {
            // Returns a new list on each call, in Production order.
            List<TrustedKey> filtered = new List<TrustedKey>();
            foreach (TrustedKey key in Production)
            {
                if (key.Role == role)
                {
                    filtered.Add(key);
                }
            }
            return filtered;
        }

        /// <summary>
        /// License ids that no longer verify even with a valid signature (compared ignoring case).
        /// </summary>
        public static readonly IReadOnlyCollection<string> Revoked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True when this build trusts no production key (a test build).</summary>
        public static bool IsUnkeyedTestBuild { get { return Production.Count == 0; } }
    }
}
