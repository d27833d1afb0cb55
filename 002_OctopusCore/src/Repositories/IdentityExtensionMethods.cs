/*
 * Treats two identities as matching when both have the same provider name and at least one
 * identifying claim of the first has the same value as the other's claim under the same key.
 */
using System.Linq;
using Octopus.Data.Model.User;

namespace Octopus.Core.Repositories;

public static class IdentityExtensionMethods
{
    public static bool Matches(this Identity @this, Identity other)
    {
        // Only the first identity's IsIdentifyingClaim flags are checked, and non-identifying
        // claims never produce a match.
        return @this.IdentityProviderName == other.IdentityProviderName &&
               @this.Claims
                   .Any(kvp => kvp.Value.IsIdentifyingClaim &&
                               other.Claims.ContainsKey(kvp.Key) &&
                               kvp.Value.Value == other.Claims[kvp.Key].Value);
    }
}
