/*
 * Decides which sensitive value documents a principal may see by their runtime subtype: deployment
 * values need DeploymentView and runbook run values need RunbookRunView.
 * CreateExpressionFilterConditionFor builds an expression tree for filtering queries.
 * ShouldInclude checks a single model that is already loaded.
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
    //This restriction exists to maintain parity with how _Kubernetes_ permission's work.
    //Normally, you'd simply put this logic in the restriction, but we can only have one custom restriction per model.
    //Since we want to return _different_ data when only one of the permissions exists, this class is used to return
    //different sets of filters.
    public class KubernetesExecutionSensitiveValuesRestrictionFilter : ISpacePartitionRestrictionFilter<KubernetesExecutionSensitiveValues>
    {
        /// <summary>
        /// Picks one of four filters from the two permission results. If both are allowed, every
        /// row matches. If one is allowed and the other vetoed, only that subtype matches. Any
        /// other combination matches nothing. For example, DeploymentView allowed with
        /// RunbookRunView vetoed keeps only KubernetesDeploymentSensitiveValues.
        /// </summary>
        public Expression<Func<KubernetesExecutionSensitiveValues, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
        {
            if (principal.HasPermission(Permission.DeploymentView).IsAllowed && principal.HasPermission(Permission.RunbookRunView).IsAllowed)
            {
                return RestrictionExpressions.MatchAll<KubernetesExecutionSensitiveValues>();
            }

            if (principal.HasPermission(Permission.DeploymentView).IsAllowed && principal.HasPermission(Permission.RunbookRunView).IsVetoed)
            {
                var param = Expression.Parameter(typeof(KubernetesExecutionSensitiveValues), "kesv");

                // Expression.TypeIs builds the tree form of "kesv is
                // KubernetesDeploymentSensitiveValues", so the result is a lambda expression
                // rather than a compiled delegate.
                return Expression.Lambda<Func<KubernetesExecutionSensitiveValues, bool>>(Expression.TypeIs(param, typeof(KubernetesDeploymentSensitiveValues)), param);
            }

            if (principal.HasPermission(Permission.DeploymentView).IsVetoed && principal.HasPermission(Permission.RunbookRunView).IsAllowed)
            {
                var param = Expression.Parameter(typeof(KubernetesExecutionSensitiveValues), "kesv");

                return Expression.Lambda<Func<KubernetesExecutionSensitiveValues, bool>>(Expression.TypeIs(param, typeof(KubernetesRunbookRunSensitiveValues)), param);
            }

            return RestrictionExpressions.MatchNone<KubernetesExecutionSensitiveValues>();
        }

        public RestrictionResult ShouldInclude(KubernetesExecutionSensitiveValues model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
                // Maps the model's runtime type to the permission it needs. Any other runtime type
                // throws ArgumentOutOfRangeException instead of yielding allow or veto.
                Permission permission = model switch
                                        {
                                            KubernetesDeploymentSensitiveValues => Permission.DeploymentView,
                                            KubernetesRunbookRunSensitiveValues => Permission.RunbookRunView,
                                            _                                   => throw new ArgumentOutOfRangeException("model")
                                        };

                // Checks the chosen permission for any project, environment and tenant. The result
                // is converted with that permission attached.
                return principal.When.Using(permission).ForAnyProject().ForAnyEnvironment().ForAnyTenant().GetAuthorizationResult().ToRestrictionResult(permission);
        }
    }
}
