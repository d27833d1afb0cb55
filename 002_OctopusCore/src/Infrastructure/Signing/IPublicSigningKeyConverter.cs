/*
 * Converts a PublicSigningKey into a SecurityKey.
 */
using Microsoft.IdentityModel.Tokens;

namespace Octopus.Core.Infrastructure.Signing
{
    public interface IPublicSigningKeyConverter
    {
        SecurityKey ConvertToPublicSecurityKey(PublicSigningKey signingKey);
    }
}
