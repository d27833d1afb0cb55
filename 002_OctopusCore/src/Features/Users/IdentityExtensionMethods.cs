// Missing class of this program (Octopus.Core.Features.Users), written from its callers: CreateUserResourceFromUser and the user command handlers.
using System.Linq;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users;

/// <summary>
/// Turns a user's identity into its API resource and back.
/// </summary>
public static class IdentityExtensionMethods
{
    /// <summary>
    /// Claims the server keeps to itself are left out of the resource.
    /// </summary>
    public static IdentityResource ToResource(this Identity identity)
    {
        var resource = new IdentityResource { IdentityProviderName = identity.IdentityProviderName };
        foreach (var claim in identity.IdentityClaims.Where(c => !c.IsServerSideOnly))
            resource.Claims[claim.Key] = new IdentityClaimResource { Value = claim.Value, IsIdentifyingClaim = claim.IsIdentifyingClaim };
        return resource;
    }

    public static Identity ToIdentity(this IdentityResource resource)
    {
        var identity = new Identity(resource.IdentityProviderName);
        foreach (var claim in resource.Claims)
            identity.AddClaim(claim.Key, claim.Value.Value ?? string.Empty, claim.Value.IsIdentifyingClaim);
        return identity;
    }
}
