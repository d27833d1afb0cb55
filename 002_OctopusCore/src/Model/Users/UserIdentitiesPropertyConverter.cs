/*
 * Converts a user's identities to and from the export form and produces the audit form. On import,
 * each Identity is rebuilt from its provider name and claims.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model.User;

namespace Octopus.Core.Model.Users
{
    internal class UserIdentitiesPropertyConverter : IExportablePropertyConverter<IReadOnlyCollection<Identity>, HashSet<IdentityExport>>, IAuditablePropertyConverter<IReadOnlyCollection<Identity>, HashSet<IdentityAudit>>
    {
        public static IReadOnlyCollection<Identity> Import(HashSet<IdentityExport> input)
        {
            return input.Select(i =>
                {
                    var identity = new Identity(i.IdentityProviderName);
                    // Each claim is added back with its value and its identifying and
                    // server-side-only flags.
                    foreach (var (claimName, claim) in i.Claims)
                    {
                        identity.AddClaim(claimName, claim.Value, claim.IsIdentifyingClaim, claim.IsServerSideOnly);
                    }

                    return identity;
                }
            ).ToList();
        }

        public static HashSet<IdentityExport> Export(IReadOnlyCollection<Identity> input)
        {
            // Collected into a set, so entries the export type treats as equal appear once.
            return input.Select(i => new IdentityExport(i)).ToHashSet();
        }
        public static HashSet<IdentityAudit> Audit(IReadOnlyCollection<Identity> input)
        {
            return input.Select(i => new IdentityAudit(i)).ToHashSet();
        }
    }
}
