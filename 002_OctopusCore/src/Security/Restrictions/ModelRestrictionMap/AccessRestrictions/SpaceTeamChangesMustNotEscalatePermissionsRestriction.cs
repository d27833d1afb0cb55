/*
 * Stops team updates whose change of membership would hand someone access wider than the acting
 * principal's own. Space and system restrictions both pass CanUpdate to the shared
 * TeamEscalationChecker. The checker compares the stored team with the changed one and allows the
 * update outright when members and external security groups are unchanged. Otherwise it loads
 * every scoped user role of the team and asks the access escalation evaluator which permissions
 * would escalate. It vetoes with their names if there are any.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

[PermissionSurfaceAreaCheck]
public class SpaceTeamChangesMustNotEscalatePermissionsRestriction<T> : SpaceDocumentRestriction<T> where T : Team
{
    readonly TeamEscalationChecker teamEscalationChecker;

    public SpaceTeamChangesMustNotEscalatePermissionsRestriction(TeamEscalationChecker teamEscalationChecker)
    {
        this.teamEscalationChecker = teamEscalationChecker;
    }

    /// <summary>
    /// Only updates are checked here; views, creates and deletes keep the base class behaviour.
    /// </summary>
    public override RestrictionResult CanUpdate(T teamBeingChanged, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return teamEscalationChecker.HasSurfaceAreaNotIncreased(teamBeingChanged, principal, queryExecutor);
    }
}

public class SystemTeamChangesMustNotEscalatePermissionsRestriction<T> : SystemDocumentRestriction<T> where T : Team
{
    readonly TeamEscalationChecker teamEscalationChecker;

    public SystemTeamChangesMustNotEscalatePermissionsRestriction(TeamEscalationChecker teamEscalationChecker)
    {
        this.teamEscalationChecker = teamEscalationChecker;
    }

    public override RestrictionResult CanUpdate(T teamBeingChanged, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)

    {
        return teamEscalationChecker.HasSurfaceAreaNotIncreased(teamBeingChanged, principal, queryExecutor);
    }
}

public class TeamEscalationChecker
{
    readonly IAccessEscalationEvaluator accessEscalationEvaluator;
    readonly UnmodifiedDataProvider<Team, string> unmodifiedDataProvider;

    public TeamEscalationChecker(IAccessEscalationEvaluator accessEscalationEvaluator, UnmodifiedDataProvider<Team, string> unmodifiedDataProvider)
    {
        this.accessEscalationEvaluator = accessEscalationEvaluator;
        this.unmodifiedDataProvider = unmodifiedDataProvider;
    }

    /// <summary>
    /// Edits that leave members and external groups alone, such as other team fields, are allowed
    /// without the role query.
    /// </summary>
    public RestrictionResult HasSurfaceAreaNotIncreased(Team teamBeingChanged, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        bool IsMembershipUnchanged()
        {
            // Reads the stored version of the team through the query executor, for comparison with
            // the incoming one.
            var teamBeforeChanges = unmodifiedDataProvider.GetUnmodifiedDataFor(teamBeingChanged, queryExecutor);

            // EveryoneTeam has no member list, so it always counts as unchanged. ConfigurableTeam
            // membership is compared as sets, so reordering is not a change. Any other subtype
            // throws.
            var isTeamMembershipTheSame = teamBeingChanged switch
            {
                EveryoneTeam => true,
                ConfigurableTeam teamAfterChange => ((ConfigurableTeam) teamBeforeChanges).TeamMembers.SetEquals(teamAfterChange.TeamMembers),
                _ => throw new InvalidOperationException($"Unrecognised {typeof(Team)} subtype {teamBeingChanged.GetType()}")
            };

            // External security groups are compared for every team kind, including EveryoneTeam.
            return isTeamMembershipTheSame && teamBeforeChanges.TeamExternalSecurityGroups.SetEquals(teamBeingChanged.TeamExternalSecurityGroups);
        }

        if (IsMembershipUnchanged())
            return RestrictionResult.Allow();

        return CheckSurfaceAreaIncrease(teamBeingChanged, principal, queryExecutor);
    }

    RestrictionResult CheckSurfaceAreaIncrease(Team teamBeingChanged, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        // Runs with all permissions across all space partitions, so the check sees every role
        // attached to the team, including roles the principal cannot view.
        var scopedUserRolesForTeam = queryExecutor
            .AsUserWithAllPermissions()
            .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
            .Query<ScopedUserRole>()
            .Where(sur => sur.TeamId == teamBeingChanged.Id)
            .ToList();

        var permissionsWithEscalation = accessEscalationEvaluator
            .GetPermissionsThatResultedInEscalation(
                queryExecutor,
                principal.SwitchToSystemPrincipal(),
                scopedUserRolesForTeam)
            .ToArray();

        // No escalating permission means the membership change grants nothing beyond the
        // principal's access.
        if (!permissionsWithEscalation.Any())
            return RestrictionResult.Allow();

        return RestrictionResult.Veto($"You are attempting to modify the membership of a team that grants access that's higher than the access rights you currently have for the following permissions: {permissionsWithEscalation.ExtractPermissionsToEnglishAnd()}");
    }
}
