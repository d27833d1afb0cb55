namespace CalvaDor.Extensibility.Authentication.Resources.Identities;

/// <summary>
/// What a provider's identities hold, as the user screens show it: the provider's name.
/// </summary>
public class IdentityMetadataResource
{
    public string IdentityProviderName { get; set; } = default!;
}
