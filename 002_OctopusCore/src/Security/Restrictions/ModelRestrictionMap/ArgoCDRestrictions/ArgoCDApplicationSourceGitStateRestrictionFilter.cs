/*
 * Limits which ArgoCD application source git states a principal may view under the machine view
 * permission, both as a query expression and as a check on one loaded state. Both forms treat a
 * state with neither environment nor tenant as visible. In the query form this holds even for a
 * principal whose view permission is vetoed. Scoped states are matched against the principal's
 * environment and tenant grants.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArgoCDRestrictions;

public class ArgoCDApplicationSourceGitStateRestrictionFilter : ISpacePartitionRestrictionFilter<ArgoCDApplicationSourceGitState>
{
    const Permission ViewPermission = Permission.MachineView;

    /// <summary>
    /// The query form of ShouldInclude: a state with neither environment nor tenant always passes; otherwise a
    /// state passes when its environment and its tenant are each viewable, and a missing one needs the grants
    /// for that kind to be unrestricted.
    /// </summary>
    public Expression<Func<ArgoCDApplicationSourceGitState, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
    {
        // This test is kept separate so it can be returned alone on a veto and ORed with the
        // scoped test at the end.
        Expression<Func<ArgoCDApplicationSourceGitState, bool>> unscoped = s => s.EnvironmentId == null && s.TenantId == null;
        if (principal.HasPermission(ViewPermission).IsVetoed) return unscoped;

        Expression<Func<ArgoCDApplicationSourceGitState, bool>> scoped = s => true;

        var environmentGrants = principal.GetRestrictions(ViewPermission).Select(g => g.GrantForEnvironments).WhereNotNull().ToList();
        if (!environmentGrants.IsUnrestricted())
        {
            var viewableEnvironments = environmentGrants.GetAllRestrictedIds().ToArray();
            // A missing environment fails here once environments are restricted. An empty id list
            // just matches nothing rather than returning early.
            scoped = scoped.CombineWithAnd(s => s.EnvironmentId != null && viewableEnvironments.Any(id => s.EnvironmentId.Value == id));
        }

        var tenantGrants = principal.GetRestrictions(ViewPermission).Select(g => g.GrantForTenants).WhereNotNull().ToList();
        if (!tenantGrants.IsUnrestricted())
        {
            var viewableTenants = tenantGrants.GetAllRestrictedIds().ToArray();
            scoped = scoped.CombineWithAnd(s => s.TenantId != null && viewableTenants.Any(id => s.TenantId.Value == id));
        }

        // For example, with environment grants for E1 only and unrestricted tenants, a state on E1
        // with tenant T2 passes and a state on E2 does not.
        return unscoped.CombineWithOr(scoped)!;
    }

    public RestrictionResult ShouldInclude(ArgoCDApplicationSourceGitState model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        if (model.EnvironmentId == null &&
            model.TenantId == null)
        {
            return RestrictionResult.Allow();
        }

        var permissionBuilder = principal.When.Using(ViewPermission);
        // A missing environment or tenant is checked with ForAllEnvironments or ForAllTenants,
        // which lines up with the query form's need for unrestricted grants of that kind.
        var scopedBuilder = model.EnvironmentId == null ? permissionBuilder.ForAllEnvironments() : permissionBuilder.ForEnvironment(model.EnvironmentId);
        scopedBuilder = model.TenantId == null ? scopedBuilder.ForAllTenants() : scopedBuilder.ForTenant(model.TenantId);
        return scopedBuilder.GetAuthorizationResult().ToRestrictionResult(ViewPermission);
    }
}
