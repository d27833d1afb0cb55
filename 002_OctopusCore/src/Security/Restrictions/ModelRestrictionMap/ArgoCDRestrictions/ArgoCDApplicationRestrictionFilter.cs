/*
 * Restricts which ArgoCD applications a principal may see under the machine view permission, once
 * as a query expression and once as a check on one loaded application. The expression starts as
 * match-all. It is then narrowed by an environment condition and by a tenant condition, each added
 * only when the principal's grants of that kind are restricted. An application is judged by its
 * list of sources, not by fields of its own.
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

public class ArgoCDApplicationRestrictionFilter : ISpacePartitionRestrictionFilter<ArgoCDApplication>
{
    /// <summary>
    /// Both the query and the single-application check are made against this one permission.
    /// </summary>
    const Permission ViewPermission = Permission.MachineView;

    public Expression<Func<ArgoCDApplication, bool>> CreateExpressionFilterConditionFor(
        ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
    {
        // A veto outranks any grant, so no application matches at all.
        if (principal.HasPermission(ViewPermission).IsVetoed)
        {
            return RestrictionExpressions.MatchNone<ArgoCDApplication>();
        }

        Expression<Func<ArgoCDApplication, bool>> filterExpression = app => true;

        // WhereNotNull drops grants without environment scope, so only environment-scoped grants
        // decide whether environments narrow the result.
        var oldUnrestricted = principal
            .GetRestrictions(ViewPermission)
            .Select(g => g.GrantForEnvironments)
            .WhereNotNull()
            .ToList();
        if (!oldUnrestricted.IsUnrestricted())
        {
            var viewableEnvironments = oldUnrestricted.GetAllRestrictedIds().ToArray();
            // Restricted grants that name no environment leave nothing viewable, so the method
            // returns match-none instead of building a condition that no row could pass.
            if (viewableEnvironments.None())
            {
                return RestrictionExpressions.MatchNone<ArgoCDApplication>();
            }

            // A source without an environment passes this test. For example, with only E1
            // viewable, an application with sources on E2 and on no environment matches, while one
            // with sources on E2 alone does not.
            filterExpression = filterExpression.CombineWithAnd(app =>
                app.ApplicationSources.Any(src =>
                    src.EnvironmentId == null || viewableEnvironments.Any(id => src.EnvironmentId.Value == id)));
        }

        var unrestricted = principal
            .GetRestrictions(ViewPermission)
            .Select(g => g.GrantForTenants)
            .WhereNotNull()
            .ToList();
        if (!unrestricted.IsUnrestricted())
        {
            var viewableTenants = unrestricted.GetAllRestrictedIds().ToArray();
            if (viewableTenants.None())
            {
                return RestrictionExpressions.MatchNone<ArgoCDApplication>();
            }

            // This Any is evaluated apart from the environment one, so one source can satisfy the
            // environment test while another satisfies the tenant test.
            filterExpression = filterExpression.CombineWithAnd(app =>
                app.ApplicationSources.Any(src =>
                    src.TenantId == null || viewableTenants.Any(id => src.TenantId.Value == id)));
        }

        return filterExpression;
    }

    public RestrictionResult ShouldInclude(ArgoCDApplication model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        // One source with neither environment nor tenant makes the whole application visible
        // to anyone holding the view permission, whatever its scope.
        if (model.ApplicationSources.Any(src => src.EnvironmentId == null && src.TenantId == null))
        {
            return principal.When.Using(ViewPermission).ForAnyScope().GetAuthorizationResult().ToRestrictionResult(ViewPermission);
        }

        var permissionBuilder = principal.When.Using(ViewPermission);
        // Any source lacking an environment widens the check to all environments. Otherwise every
        // source's environment is passed, so sources on E1 and E2 ask about both.
        var scopedBuilder = model.ApplicationSources.Any(src => src.EnvironmentId == null)
            ? permissionBuilder.ForAllEnvironments()
            : permissionBuilder.ForEnvironments(model.ApplicationSources.Select(src => src.EnvironmentId).WhereNotNull().ToArray());
        scopedBuilder = model.ApplicationSources.Any(src => src.TenantId == null)
            ? scopedBuilder.ForAllTenants()
            : scopedBuilder.ForTenants(model.ApplicationSources.Select(src => src.TenantId).WhereNotNull().ToArray());

        return scopedBuilder.GetAuthorizationResult().ToRestrictionResult(ViewPermission);
    }
}
