using Octopus.Data.Model.User;

namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// The users one provider found for a search: the provider's name and an identity for each user.
/// </summary>
public class ExternalUserLookupResult
{
    public ExternalUserLookupResult(string identityProviderName, IReadOnlyList<Identity> identities)
    {
        IdentityProviderName = identityProviderName;
        Identities = identities;
    }

    public string IdentityProviderName { get; }

    public IReadOnlyList<Identity> Identities { get; }
}
