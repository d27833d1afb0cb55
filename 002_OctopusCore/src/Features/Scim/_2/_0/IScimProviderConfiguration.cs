/*
 * Checks that SCIM is enabled for an identity provider; it returns nothing, so the check cannot
 * report its result through a return value.
 */
namespace Octopus.Core.Features.Scim._2._0;

public interface IScimProviderConfiguration
{
    void EnsureScimIsEnabledForProvider(IdentityProviderName provider);
}
