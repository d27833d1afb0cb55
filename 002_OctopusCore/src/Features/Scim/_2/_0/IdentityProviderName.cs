using System;
using Octopus.Core.Features.Users;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Scim._2._0;

public class IdentityProviderName : CaseInsensitiveStringTinyType
{
    public static string EntraIdProviderName = "Azure AD";
    public static string OktaProviderName = "Okta";

    public string Key { get; }

    /// <summary>
    /// Built from the provider key in the route ("entraid" or "okta"); the value is the provider's
    /// display name that identities are stored under.
    /// </summary>
    public IdentityProviderName(string identityProvider) : base(GetIdentityProviderName(identityProvider))
    {
        Key = identityProvider;
    }
    
    /// <summary>
    /// Matching ignores case, so "Okta" and "OKTA" both map; any other value throws
    /// ArgumentException.
    /// </summary>
    static string GetIdentityProviderName(string identityProvider)
    {
        return identityProvider.ToLower() switch
        {
            "entraid" => EntraIdProviderName,
            "okta" => OktaProviderName,
            _ => throw new ArgumentException("Unsupported identity provider: " + identityProvider)
        };
    }
}
