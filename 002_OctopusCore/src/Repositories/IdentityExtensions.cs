/*
 * Treats two identities as the same user when the provider names are equal and the claims share at
 * least one identifying claim.
 */
using System.Linq;
using Octopus.Data.Model.User;

namespace Octopus.Core.Repositories
{
    public static class IdentityExtensions
    {
        public static bool Matches(this Identity @this, Identity other)
        {
            // Only the IsIdentifyingClaim flag on @this is checked. If @this has no identifying
            // claims, the result is false.
            return @this.IdentityProviderName == other.IdentityProviderName &&
                   @this.Claims.Any(kvp => kvp.Value.IsIdentifyingClaim &&
                                          other.Claims.ContainsKey(kvp.Key) &&
                                          kvp.Value.Value == other.Claims[kvp.Key].Value);
        }
    }
}
