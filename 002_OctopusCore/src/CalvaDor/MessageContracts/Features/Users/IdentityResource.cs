namespace CalvaDor.MessageContracts.Features.Users;

/// <summary>
/// How one identity provider knows a user, as the API shows it: the provider's name and its
/// claims by type.
/// </summary>
public class IdentityResource
{
    public string IdentityProviderName { get; set; } = default!;

    public Dictionary<string, IdentityClaimResource> Claims { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One claim of an identity: its value and whether a sign-in is matched on it.
/// </summary>
public class IdentityClaimResource
{
    public string? Value { get; set; }

    public bool IsIdentifyingClaim { get; set; }
}
