using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Core.Util
{
    /// <summary>
    /// Hashes secrets with salted PBKDF2 (HMAC-SHA256). The encoded form names the hasher that made
    /// it and the iteration count used, so a hash made with fewer iterations than that hasher now
    /// uses verifies as <see cref="PasswordVerificationResult.GoodRequiresUpgrade"/>.
    /// </summary>
    public class PasswordHasher
    {
        const string Scheme = "pbkdf2-sha256";
        const char Separator = ':';
        const int SaltBytes = 16;
        const int HashBytes = 32;

        /// <summary>
        /// People choose passwords, so these are stretched hard.
        /// </summary>
        public static PasswordHasher ForPasswords { get; } = new PasswordHasher("password", 600_000);

        /// <summary>
        /// API keys and tokens are long random values; they are checked on every request, so a
        /// light stretch is enough.
        /// </summary>
        public static PasswordHasher ForApiKeys { get; } = new PasswordHasher("apikey", 1_000);

        public static PasswordHasher ForKubernetesMonitorAuthenticationToken { get; } = new PasswordHasher("k8smonitortoken", 1_000);

        /// <summary>
        /// Stored in place of a password for service accounts; it is not a hash, so no password
        /// verifies against it.
        /// </summary>
        public static EncodedPasswordHash EncodedServiceAccountSpecifier { get; } = new EncodedPasswordHash("ServiceAccount");

        static readonly PasswordHasher[] Hashers = { ForPasswords, ForApiKeys, ForKubernetesMonitorAuthenticationToken };

        readonly string purpose;
        readonly int iterations;

        PasswordHasher(string purpose, int iterations)
        {
            this.purpose = purpose;
            this.iterations = iterations;
        }

        public EncodedPasswordHash Hash(string plainText)
        {
            if (plainText == null) throw new ArgumentNullException(nameof(plainText));

            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            var hash = Derive(plainText, salt, iterations);
            return new EncodedPasswordHash(string.Join(Separator, Scheme, purpose, iterations.ToString(), Convert.ToBase64String(salt), Convert.ToBase64String(hash)));
        }

        public static PasswordVerificationResult Verify(string plainText, EncodedPasswordHash? encodedHash)
        {
            if (plainText == null || encodedHash == null)
                return PasswordVerificationResult.Bad;

            var parts = encodedHash.Value.Split(Separator);
            if (parts.Length != 5 || parts[0] != Scheme || !int.TryParse(parts[2], out var storedIterations) || storedIterations < 1)
                return PasswordVerificationResult.Bad;

            byte[] salt, storedHash;
            try
            {
                salt = Convert.FromBase64String(parts[3]);
                storedHash = Convert.FromBase64String(parts[4]);
            }
            catch (FormatException)
            {
                return PasswordVerificationResult.Bad;
            }

            var hash = Derive(plainText, salt, storedIterations, storedHash.Length);
            if (!CryptographicOperations.FixedTimeEquals(hash, storedHash))
                return PasswordVerificationResult.Bad;

            var currentHasher = Hashers.FirstOrDefault(h => h.purpose == parts[1]);
            return currentHasher != null && storedIterations < currentHasher.iterations
                ? PasswordVerificationResult.GoodRequiresUpgrade
                : PasswordVerificationResult.Good;
        }

        static byte[] Derive(string plainText, byte[] salt, int iterations, int length = HashBytes)
            => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(plainText), salt, iterations, HashAlgorithmName.SHA256, length);
    }
}
