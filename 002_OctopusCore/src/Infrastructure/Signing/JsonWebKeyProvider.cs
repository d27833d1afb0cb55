/*
 * Builds the public JSON Web Keys that tokens can be checked against. It reads public key bytes
 * from the signing-key cache and turns each into a SecurityKey through the injected public-key
 * converter. Each SecurityKey then becomes an identity-model JsonWebKey, in the cache's order.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.IdentityModel.Tokens;

namespace Octopus.Core.Infrastructure.Signing
{
    public class JsonWebKeyProvider : IJsonWebKeyProvider
    {
        readonly ISigningKeyCache signingKeyCache;
        readonly IPublicSigningKeyConverter signingKeyConverter;

        public JsonWebKeyProvider(ISigningKeyCache signingKeyCache, IPublicSigningKeyConverter signingKeyConverter)
        {
            this.signingKeyCache = signingKeyCache;
            this.signingKeyConverter = signingKeyConverter;
        }

        public IReadOnlyList<Microsoft.IdentityModel.Tokens.JsonWebKey> GetKeysForValidation(bool includeExpiredKeys)
        {
            // The unexpired list filters only on expiry, so it still includes keys that are not
            // yet activated.
            if (!includeExpiredKeys)
            {
                return ParseSigningKeys(signingKeyCache.GetUnexpiredPublicKeysForValidation());
            }
            return ParseSigningKeys(signingKeyCache.GetPublicKeysForValidation());
        }

        IReadOnlyList<Microsoft.IdentityModel.Tokens.JsonWebKey> ParseSigningKeys(IReadOnlyCollection<PublicSigningKey> signingKeys)
        {
            // An empty cache yields an empty list rather than an error.
            return signingKeys.Select(signingKeyConverter.ConvertToPublicSecurityKey)
                .Select(key => JsonWebKeyConverter.ConvertFromSecurityKey(key))
                .ToList();
        }
    }
}
