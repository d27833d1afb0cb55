/*
 * Turns stored RSA key bytes into identity-model RsaSecurityKey objects, one method for the
 * private half and one for the public half, and copies the key id onto each. The bytes are read as
 * PKCS#1 RSAPrivateKey and RSAPublicKey, the formats RsaSigningKeyCreator exports.
 */
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace Octopus.Core.Infrastructure.Signing
{
    public class RsaSigningKeyConverter : IPrivateSigningKeyConverter, IPublicSigningKeyConverter
    {
        public SecurityKey ConvertToPrivateSecurityKey(PrivateSigningKey signingKey)
        {
            var rsa = RSA.Create();
            rsa.ImportRSAPrivateKey(signingKey.PrivateKey, out _);
            // Exporting with true keeps the private parameters, so this key can sign.
            var key = new RsaSecurityKey(rsa.ExportParameters(true))
            {
                KeyId = signingKey.KeyId
            };
            return key;
        }

        public SecurityKey ConvertToPublicSecurityKey(PublicSigningKey signingKey)
        {
            var rsa = RSA.Create();
            rsa.ImportRSAPublicKey(signingKey.PublicKey, out _);
            var key = new RsaSecurityKey(rsa.ExportParameters(false))
            {
                KeyId = signingKey.KeyId
            };
            return key;
        }
    }
}
