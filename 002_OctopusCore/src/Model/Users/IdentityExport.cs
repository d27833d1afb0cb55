/*
 * Export form of an Identity and its claims, holding the same fields as the audit form but with
 * public setters and parameterless constructors. The IsExportModelFor attributes tie each class to
 * the domain type it exports, and the JsonConstructor markers tell Newtonsoft.Json to build
 * through the empty constructors and then fill the properties.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model.User;
using Octopus.Shared;

namespace Octopus.Core.Model.Users
{
    [IsExportModelFor(typeof(Identity))]
    public class IdentityExport
    {
        [JsonConstructor]
        public IdentityExport()
        {
        }

        public IdentityExport(Identity identity)
        {
            IdentityProviderName = identity.IdentityProviderName;
            Claims = identity.Claims.ToDictionary(kv => kv.Key, kv => new Claim(kv.Value));
        }

        public string IdentityProviderName { get; set; }
        public Dictionary<string, Claim> Claims { get; set; }

        [IsExportModelFor(typeof(IdentityClaim))]
        public class Claim
        {
            [JsonConstructor]
            public Claim()
            {
            }

            public Claim(IdentityClaim claim)
            {
                Value = claim.Value;
                IsIdentifyingClaim = claim.IsIdentifyingClaim;
                IsServerSideOnly = claim.IsServerSideOnly;
            }

            public string Value { get; set; }
            public bool IsIdentifyingClaim { get; set; }
            public bool IsServerSideOnly { get; set; }
        }
    }
}
