/*
 * Decides which ArgoCD gateways a principal may see under MachineView, in two forms: a query
 * expression for listing and a check on a single gateway. Both forms treat a gateway with no
 * environments, or no tenants, as unscoped on that axis. When a gateway is scoped, both require at
 * least one viewable environment and at least one viewable tenant among those it links.
 * CreateExpressionFilterConditionFor works from the principal's grant lists, while ShouldInclude
 * asks for an authorization result for each linked environment and tenant.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArgoCDRestrictions;

public class ArgoCDGatewayRestrictionFilter : ISpacePartitionRestrictionFilter<ArgoCDGateway>
{
    private const Permission ViewPermission = Permission.MachineView;

    public Expression<Func<ArgoCDGateway, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
    {
        // Veto if they don't have the permission at all
        if (principal.HasPermission(Permission.MachineView).IsVetoed) return RestrictionExpressions.MatchNone<ArgoCDGateway>();

        var environmentGrant = principal.GetRestrictions(Permission.MachineView)
            .Select(g => g.GrantForEnvironments)
            .WhereNotNull()
            .ToList();
        var tenantGrant = principal.GetRestrictions(Permission.MachineView)
            .Select(g => g.GrantForTenants)
            .WhereNotNull()
            .ToList();

        Expression<Func<ArgoCDGateway, bool>> expression = g => true;

        // An unrestricted environment grant adds no condition. A restricted grant that yields no
        // ids matches no gateway at all.
        if (!environmentGrant.IsUnrestricted())
        {
            var viewableEnvironments = environmentGrant.GetAllRestrictedIds().ToArray();
            
            if (viewableEnvironments.None()) return RestrictionExpressions.MatchNone<ArgoCDGateway>();
            
            // Example: with viewable ids [Env-1], a gateway on Env-1 and Env-2 is kept, one with
            // no environments is kept, and one only on Env-3 is dropped.
            expression = expression.CombineWithAnd(g => g.Environments.Count == 0 || viewableEnvironments.Any(id => g.Environments.Any(ge => ge.DeploymentEnvironmentId.Value == id)));
        }

        if (!tenantGrant.IsUnrestricted())
        {
            var viewableTenants = tenantGrant.GetAllRestrictedIds().ToArray();
            
            if (viewableTenants.None()) return RestrictionExpressions.MatchNone<ArgoCDGateway>();
            
            // This is joined by AND to the environment condition, so a gateway must pass both axes
            // to be listed.
            expression = expression.CombineWithAnd(g => g.Tenants.Count == 0 || viewableTenants.Any(id => g.Tenants.Any(ge => ge.TenantId.Value == id)));
        }
        
        return expression;
    }

    public RestrictionResult ShouldInclude(ArgoCDGateway model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        var hasPermission = principal.HasPermission(Permission.MachineView);
        if (hasPermission.IsVetoed)
            return hasPermission;

        if (model.Environments.Any())
        {
            // Each environment is checked for any tenant, so a tenant limit on the grant does not
            // block this test; tenants are checked separately below.
            var environmentResults = model.Environments.Select(env => principal.When.Using(Permission.MachineView).ForEnvironment(env.DeploymentEnvironmentId).ForAnyTenant().GetAuthorizationResult().ToRestrictionResult(Permission.MachineView)).ToList();

            // One allowed environment is enough. When every environment is vetoed, the first veto
            // is returned as the reason.
            if (environmentResults.All(r => r.IsVetoed))
                return environmentResults.First();
        }

        if (model.Tenants.Any())
        {
            var tenantResults = model.Tenants.Select(tenant => principal.When.Using(Permission.MachineView).ForTenant(tenant.TenantId).ForAnyEnvironment().GetAuthorizationResult().ToRestrictionResult(Permission.MachineView)).ToList();

            if (tenantResults.All(r => r.IsVetoed))
                return tenantResults.First();
        }

        // Reached when neither axis vetoed, including when the gateway has no environments and no
        // tenants.
        return RestrictionResult.Allow();
    }
}
