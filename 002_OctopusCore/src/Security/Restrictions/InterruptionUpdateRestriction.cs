/*
 * Decides whether a principal may update an interruption. A principal with system runner access
 * passes at once, and two interruption types are vetoed for everyone else. The rest split on
 * whether the interruption lists responsible teams. Both branches read the stored copy to see
 * whether ResponsibleUserId changed, require the incoming responsible user to be the principal,
 * then check permissions scoped to the interruption's project, environment and tenant. With teams,
 * the principal must also belong to one of them and only InterruptionViewSubmitResponsible is
 * checked; without teams, both InterruptionSubmit and InterruptionViewSubmitResponsible must pass.
 */
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Security.Restrictions;

/// <summary>
/// Lists the two permissions evaluated below and the project, tenant and environment scoping that
/// the ForProject, ForEnvironment and tenant calls rely on.
/// </summary>
[ApplicableSpacePermissions(Permission.InterruptionSubmit, Permission.InterruptionViewSubmitResponsible, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
public class InterruptionUpdateRestriction : SpaceDocumentRestriction<Interruption>
{
    /// <summary>
    /// Gives the stored, pre-update copy of an interruption, keyed by string, so a change to
    /// ResponsibleUserId can be detected.
    /// </summary>
    readonly UnmodifiedDataProvider<Interruption, string> unmodifiedDataProvider;

    public InterruptionUpdateRestriction(UnmodifiedDataProvider<Interruption, string> unmodifiedDataProvider)
    {
        this.unmodifiedDataProvider = unmodifiedDataProvider;
    }

    public override RestrictionResult CanUpdate(Interruption interruption, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        // Runner access is tested first so that it also bypasses the type veto below; these two
        // types can be updated only through this path.
        if (principal.SwitchToSystemPrincipal().HasSystemRunnerAccess().IsAllowed)
            return RestrictionResult.Allow();

        if (interruption.Type is InterruptionType.ArgoCDApplicationSync or InterruptionType.PullRequestCompletion)
            return RestrictionResult.Veto("Only system can update ArgoCDApplicationSync and PullRequestCompletion interruption types");

        // A null list and an empty list are treated the same, as an interruption without
        // responsible teams.
        if (interruption.ResponsibleTeamIds == null || !interruption.ResponsibleTeamIds.Any())
            return CanUpdateWhenDoesNotHaveResponsibleTeams(interruption, principal, queryExecutor);
        
        return CanUpdateWhenHasResponsibleTeams(interruption, principal, queryExecutor);
    }
    
    RestrictionResult CanUpdateWhenHasResponsibleTeams(Interruption interruption, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        // Select is lazy, so the team projection is enumerated again on each Contains call made by
        // the Any below.
        var memberships = principal.GetTeams().Select(x => x.ToTeamId());
        bool HasResponsibleViewPermissionForInterruption(TeamId team) => memberships.Contains(team);
        // True when any responsible team is one of the principal's teams; for example, responsible
        // teams {A, B} and principal teams {B, C} give true.
        bool hasResponsibleTeam = interruption.ResponsibleTeamIds.Any(HasResponsibleViewPermissionForInterruption);

        // The stored copy is read before the membership result is used, so both outcomes pay for
        // this lookup.
        var actual = unmodifiedDataProvider.GetUnmodifiedDataFor(interruption, queryExecutor);
        var unmodifiedResponsibleUserId = actual.ResponsibleUserId;
        
        if (hasResponsibleTeam)
        {
            // A differing ResponsibleUserId counts as an assignment, and an unchanged one as a
            // submission. Both paths demand that the incoming ResponsibleUserId equal principal.Id
            // and differ only in the veto message. For example, stored null and incoming equal to
            // the principal's id takes the assignment path and passes that test.
            bool HasInvalidChange() => interruption.ResponsibleUserId != unmodifiedResponsibleUserId;
            
            return HasInvalidChange() ? CanUpdateResponsibleUser() : CanSubmitInterruption();

            RestrictionResult CanUpdateResponsibleUser()
            {
                if (interruption.ResponsibleUserId != principal.Id)
                    return RestrictionResult.Veto("You cannot assign an interruption to someone other than yourself");

                return AssertHasInterruptionViewSubmitResponsiblePermission();
            }

            RestrictionResult CanSubmitInterruption()
            {
                if (interruption.ResponsibleUserId != principal.Id)
                    return RestrictionResult.Veto("You cannot submit this as you are not the responsible user");

                return AssertHasInterruptionViewSubmitResponsiblePermission();
            }

            RestrictionResult AssertHasInterruptionViewSubmitResponsiblePermission()
            {
                // The tenant scope is added last: a null TenantId checks across all tenants, and
                // otherwise the check is limited to the interruption's tenant.
                var result = ApplyTenantScope(interruption, principal.When.Using(Permission.InterruptionViewSubmitResponsible)
                    .ForProject(interruption.ProjectId)
                    .ForEnvironment(interruption.EnvironmentId))
                    .GetAuthorizationResult();
                if (!result.IsAuthorized)
                    return RestrictionResult.Veto(Permission.InterruptionViewSubmitResponsible, result.HelpText);

                return RestrictionResult.Allow();
            }
        }

        // Reached only when the principal belongs to none of the responsible teams, whatever the
        // user or permissions.
        return RestrictionResult.Veto("You cannot modify this interruption as you do not appear to be in any of the teams with permissions to do so");
    }

    /// <summary>
    /// Same user rules as the team branch, but with no membership requirement; in exchange, both
    /// permissions are required.
    /// </summary>
    RestrictionResult CanUpdateWhenDoesNotHaveResponsibleTeams(Interruption interruption, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        var actual = unmodifiedDataProvider.GetUnmodifiedDataFor(interruption, queryExecutor);
        var unmodifiedResponsibleUserId = actual.ResponsibleUserId;
        
        bool HasInvalidChange() => interruption.ResponsibleUserId != unmodifiedResponsibleUserId;

        return HasInvalidChange() ? CanUpdateResponsibleUser() : CanSubmitInterruption();

        RestrictionResult CanUpdateResponsibleUser()
        {
            if (interruption.ResponsibleUserId != principal.Id)
                return RestrictionResult.Veto("You cannot assign an interruption to someone other than yourself");

            return AssertHasInterruptionSubmitAndInterruptionViewSubmitResponsible();
        }

        RestrictionResult CanSubmitInterruption()
        {
            if (interruption.ResponsibleUserId != principal.Id)
                return RestrictionResult.Veto("You cannot submit this as you are not the responsible user");

            return AssertHasInterruptionSubmitAndInterruptionViewSubmitResponsible();
        }

        RestrictionResult AssertHasInterruptionSubmitAndInterruptionViewSubmitResponsible()
        {
            // Stays null unless a permission fails; the loop stops at the first failure, so when
            // both fail the veto names InterruptionSubmit.
            RestrictionResult? vetoingPermission = null;
            foreach (var permission in new[] { Permission.InterruptionSubmit, Permission.InterruptionViewSubmitResponsible })
            {
                var result = ApplyTenantScope(interruption, principal.When.Using(permission)
                    .ForProject(interruption.ProjectId)
                    .ForEnvironment(interruption.EnvironmentId))
                    .GetAuthorizationResult();
                if (!result.IsAuthorized)
                {
                    vetoingPermission = RestrictionResult.Veto(permission, result.HelpText);
                    break;
                }
            }

            return vetoingPermission ?? RestrictionResult.Allow();
        }
    }

    /// <summary>
    /// Chooses ForAllTenants for a null TenantId and ForTenant otherwise, so both branches scope
    /// tenants in the same way.
    /// </summary>
    static PermissionsQueryBuilderWithScope ApplyTenantScope(Interruption interruption, PermissionsScopeQueryBuilder builder)
    {
        return interruption.TenantId == null ? builder.ForAllTenants() : builder.ForTenant(interruption.TenantId);
    }
}
