/*
 * Custom restriction for KubernetesResourceManifest documents. It routes per-document view checks
 * through KubernetesResourceManifestRestrictionFilter, the same filter used for queries, so both
 * paths share one rule set. A new filter is created on each access.
 */
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [NoApplicableSpacePermissions]
    public class KubernetesResourceManifestCustomRestriction : SpaceDocumentRestriction<KubernetesResourceManifest>
    {
        public override RestrictionResult CanView(KubernetesResourceManifest model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return CanViewFilters.ShouldInclude(model, principal, queryExecutor);
        }

        public override IRestrictionFilter<KubernetesResourceManifest, ISpacePartitionPrincipal> CanViewFilters => new KubernetesResourceManifestRestrictionFilter();
    }
}
