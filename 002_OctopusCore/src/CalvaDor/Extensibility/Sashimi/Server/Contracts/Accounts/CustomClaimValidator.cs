using Octopus.Core.Authentication;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// Checks the custom claims an account adds to the tokens it is issued. A claim needs a name, and
/// may not take the name of a claim the token sets itself (those the token configuration lists), as
/// the token would then hold that claim twice.
/// </summary>
public static class CustomClaimValidator
{
    static readonly HashSet<string> ClaimsSetByTheToken =
        new(OidcStaticTokenConfiguration.SupportedClaims.Concat(OidcStaticTokenConfiguration.OtherDefaultClaims), StringComparer.Ordinal);

    /// <summary>
    /// Throws on the first claim that fails, so an invalid claim rejects the whole set.
    /// </summary>
    public static void ValidateClaims(IReadOnlyDictionary<string, string> claims)
    {
        foreach (var claim in claims)
            ValidateClaim(claim.Key, claim.Value);
    }

    public static void ValidateClaim(string name, string value)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A custom claim must have a name.", nameof(name));

        if (ClaimsSetByTheToken.Contains(name))
            throw new ArgumentException($"The custom claim '{name}' cannot be used: the token sets this claim itself.", nameof(name));
    }
}
