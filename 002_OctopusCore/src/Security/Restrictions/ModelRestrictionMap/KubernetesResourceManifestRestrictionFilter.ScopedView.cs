using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public partial class KubernetesResourceManifestRestrictionFilter
    {
        /// <summary>
        /// Matches the manifests of one kind that the principal's grants of the view permission
        /// reach by project, environment and tenant. The flag is false when some grant is unscoped,
        /// and the filter then only tests the kind.
        /// </summary>
        static (Expression<Func<KubernetesResourceManifest, bool>> Filter, bool FilterSpecified) CreateScopedViewExpressionFilter<TManifest>(
            ISpacePartitionPrincipal principal, Permission permission)
            where TManifest : KubernetesResourceManifest
        {
            var manifest = Expression.Parameter(typeof(KubernetesResourceManifest), "krm");
            var isOfKind = Expression.Lambda<Func<KubernetesResourceManifest, bool>>(Expression.TypeIs(manifest, typeof(TManifest)), manifest);

            var scopes = new ScopesBuilder<KubernetesResourceManifest, KubernetesResourceManifestId>()
                .Build(scoping => scoping
                    .Project(m => m.ProjectId)
                    .Environment(m => m.EnvironmentId)
                    .Tenant(m => m.TenantId));

            var scopedFilter = new RestrictionExpression()
                .GetRestrictingExpression(principal.GetRestrictions(permission), scopes.SingleValueScopes, scopes.MultiValueScopes);

            return scopedFilter == null
                ? (isOfKind, false)
                : (isOfKind.CombineWithAnd(scopedFilter), true);
        }
    }
}
