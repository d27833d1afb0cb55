/*
 * Generates a fresh 2048-bit RSA key pair and stores both halves as PKCS#1 bytes in a new
 * SigningKey, passing the clock's current UTC time to SigningKey.Create.
 */
using System.Security.Cryptography;
using Octopus.Core.Model.Signing;
using Octopus.Time;

namespace Octopus.Core.Infrastructure.Signing
{
    public class RsaSigningKeyCreator : ISigningKeyCreator
    {
        public const int KeySize = 2048;
        readonly IClock clock;

        public RsaSigningKeyCreator(IClock clock)
        {
            this.clock = clock;
        }

        public SigningKey CreateSigningKey()
        {
            var rsa = RSA.Create(KeySize);
            return SigningKey.Create(rsa.ExportRSAPublicKey(), rsa.ExportRSAPrivateKey(), clock.GetUtcTime());
        }
    }
}
