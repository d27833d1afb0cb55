/*
 * Adds an OpenID Connect configuration under an issuer address.
 */
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace Octopus.Core.Infrastructure.Signing
{
    public interface IWriteableOpenIdConnectConfigurationRetriever
    {
        void AddConfiguration(string issuerAddress, OpenIdConnectConfiguration configuration);
    }
}
