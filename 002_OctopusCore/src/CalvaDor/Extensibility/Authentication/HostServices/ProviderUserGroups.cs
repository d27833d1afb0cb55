namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// The groups an identity provider reports for a user: the provider's name and the group ids
/// (null when the provider reports none).
/// </summary>
public class ProviderUserGroups
{
    public ProviderUserGroups(string identityProviderName, IEnumerable<string>? groupIds)
    {
        IdentityProviderName = identityProviderName;
        GroupIds = groupIds;
    }

    public string IdentityProviderName { get; }

    public IEnumerable<string>? GroupIds { get; }
}
