/*
 * Converts a PrivateSigningKey into a SecurityKey.
 */
using Microsoft.IdentityModel.Tokens;

namespace Octopus.Core.Infrastructure.Signing
{
    public interface IPrivateSigningKeyConverter
    {
        SecurityKey ConvertToPrivateSecurityKey(PrivateSigningKey signingKey);
    }
}
