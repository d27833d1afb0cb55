/*
 * Returns the configuration manager for an issuer string.
 */
using Microsoft.IdentityModel.Tokens;

namespace Octopus.Core.Infrastructure.Signing
{
    public interface IIssuerOpenIdConnectConfigurationProvider
    {
        BaseConfigurationManager GetConfigurationManager(string issuer);
    }
}
