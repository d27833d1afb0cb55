/*
 * Copies an Identity into a read-only audit form: the provider name plus each claim, under the
 * same key, as a nested Claim holding its value and its identifying and server-side-only flags.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model.User;
using Octopus.Shared;

namespace Octopus.Core.Model.Users
{
    public class IdentityAudit
    {
        public IdentityAudit(Identity identity)
        {
            IdentityProviderName = identity.IdentityProviderName;
            // Builds a new dictionary, so later changes to the identity's claims do not reach this
            // copy.
            Claims = identity.Claims.ToDictionary(kv => kv.Key, kv => new Claim(kv.Value));
        }

        public string IdentityProviderName { get; }
        public Dictionary<string, Claim> Claims { get; }

        public class Claim
        {
            public Claim(IdentityClaim claim)
            {
                Value = claim.Value;
                IsIdentifyingClaim = claim.IsIdentifyingClaim;
                IsServerSideOnly = claim.IsServerSideOnly;
            }

            public string Value { get; }
            public bool IsIdentifyingClaim { get; }
            public bool IsServerSideOnly { get; }
        }
    }
}
