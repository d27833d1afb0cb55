/*
 * Decides which Kubernetes resource manifests a space principal may see, both as a query condition
 * and as a check on one document. Deployment manifests are governed by DeploymentView and
 * runbook-run manifests by RunbookRunView. The query condition is built from whichever of the two
 * permissions is allowed. ShouldInclude picks the permission from the manifest's subtype and
 * scopes it to that manifest's project, environment and tenant.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public partial class KubernetesResourceManifestRestrictionFilter : ISpacePartitionRestrictionFilter<KubernetesResourceManifest>
    {
        public Expression<Func<KubernetesResourceManifest, bool>>? CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
        {
            // With both permissions allowed, each scoped filter is built. When neither reports a
            // specified scope, every manifest matches. Otherwise the two are joined with OR, so a
            // manifest passes if either filter accepts it.
            if (principal.HasPermission(Permission.DeploymentView).IsAllowed && principal.HasPermission(Permission.RunbookRunView).IsAllowed)
            {
                var (deploymentFilter, deploymentFilterSpecified) = CreateScopedViewExpressionFilter<DeploymentKubernetesResourceManifest>(principal, Permission.DeploymentView);
                var (runbookRunFilter, runbookRunFilterSpecified) = CreateScopedViewExpressionFilter<RunbookRunKubernetesResourceManifest>(principal, Permission.RunbookRunView);

                if (!deploymentFilterSpecified && !runbookRunFilterSpecified)
                {
                    return RestrictionExpressions.MatchAll<KubernetesResourceManifest>();
                }

                return deploymentFilter.CombineWithOr<KubernetesResourceManifest>(runbookRunFilter);
            }

            // With only deployment view allowed and runbook-run view vetoed, the deployment filter
            // alone decides, whatever its specified flag says.
            if (principal.HasPermission(Permission.DeploymentView).IsAllowed && principal.HasPermission(Permission.RunbookRunView).IsVetoed)
            {
                var (deploymentFilter, _) = CreateScopedViewExpressionFilter<DeploymentKubernetesResourceManifest>(principal, Permission.DeploymentView);
                return deploymentFilter;
            }

            // This is the mirror case: the runbook-run filter alone decides.
            if (principal.HasPermission(Permission.DeploymentView).IsVetoed && principal.HasPermission(Permission.RunbookRunView).IsAllowed)
            {
                var (runbookRunFilter, _) = CreateScopedViewExpressionFilter<RunbookRunKubernetesResourceManifest>(principal, Permission.RunbookRunView);
                return runbookRunFilter;
            }

            // Any other combination, such as both permissions vetoed, matches nothing.
            return RestrictionExpressions.MatchNone<KubernetesResourceManifest>();
        }
        
        public RestrictionResult ShouldInclude(KubernetesResourceManifest model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // A manifest of any subtype other than these two throws ArgumentOutOfRangeException.
            var permission = model switch
            {
                DeploymentKubernetesResourceManifest => Permission.DeploymentView,
                RunbookRunKubernetesResourceManifest => Permission.RunbookRunView,
                _ => throw new ArgumentOutOfRangeException(nameof(model))
            };

            var builder = principal.When.Using(permission)
                .ForProject(model.ProjectId)
                .ForEnvironment(model.EnvironmentId);
            
            // A null TenantId checks the permission across any tenant. For example, an untenanted
            // runbook-run manifest needs RunbookRunView for its project and environment with any
            // tenant.
            builder = model.TenantId is not null
                ? builder.ForTenant(model.TenantId)
                : builder.ForAnyTenant();
            
            return builder.GetAuthorizationResult().ToRestrictionResult(permission);
        }
    }
}
