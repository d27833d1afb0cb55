/*
 * Custom restriction for KubernetesExecutionSensitiveValues that hands both per-document view
 * checks and query filtering to KubernetesExecutionSensitiveValuesRestrictionFilter. Single loads
 * and list queries therefore follow the same deployment versus runbook run permission split.
 */
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [NoApplicableSpacePermissions]
    public class KubernetesExecutionSensitiveValuesCustomRestriction : SpaceDocumentRestriction<KubernetesExecutionSensitiveValues>
    {
        public override RestrictionResult CanView(KubernetesExecutionSensitiveValues model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return CanViewFilters.ShouldInclude(model, principal, queryExecutor);
        }

        /// <summary>
        /// A new filter is created on each access; the filter keeps no fields, so nothing is shared
        /// between instances.
        /// </summary>
        public override IRestrictionFilter<KubernetesExecutionSensitiveValues, ISpacePartitionPrincipal> CanViewFilters => new KubernetesExecutionSensitiveValuesRestrictionFilter();
    }
}
