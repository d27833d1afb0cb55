/*
 * Builds the OpenID configuration, optionally for a new issuer. Null means no issuer is given.
 */
using JetBrains.Annotations;

namespace Octopus.Core.Features.OpenIdConfigurations
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public interface IOpenIdConfigurationProvider
    {
        OpenIdConfiguration GetOpenIdConfiguration(string? newIssuer = null);
    }
}
