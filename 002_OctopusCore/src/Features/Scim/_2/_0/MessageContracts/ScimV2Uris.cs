/*
 * Builds relative SCIM v2 API paths scoped by identity provider key, e.g. User(provider, "42")
 * ends in /users/42.
 */
namespace Octopus.Core.Features.Scim._2._0.MessageContracts;

public static class ScimV2Uris
{
    public static string User(IdentityProviderName identityProvider, string id)
    {
        return $"/api/scim/v2/{identityProvider.Key}/users/{id}";
    }

    public static string Group(IdentityProviderName identityProvider, string id)
    {
        return $"/api/scim/v2/{identityProvider.Key}/groups/{id}";
    }
}
