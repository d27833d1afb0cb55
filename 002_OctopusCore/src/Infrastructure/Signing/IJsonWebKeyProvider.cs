/*
 * Lists JSON web keys for token validation, with a flag to include expired keys.
 */
using System.Collections.Generic;
using Microsoft.IdentityModel.Tokens;

namespace Octopus.Core.Infrastructure.Signing
{
    public interface IJsonWebKeyProvider
    {
        IReadOnlyList<Microsoft.IdentityModel.Tokens.JsonWebKey> GetKeysForValidation(bool includeExpiredKeys);
    }
}
