/*
 * Decides whether creating or viewing an invitation would let the inviter grant more access than
 * they hold. The rules differ for system-scoped and space-scoped invitations, but both end by
 * checking that only holders of AdministerSystem can invite someone into a team that itself has
 * AdministerSystem. Results are RestrictionResult values combined with And.
 */
using System;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Spaces;

namespace Octopus.Core.Permissions.ModelRestrictionMap;

public class InvitationEscalationChecker
{
    readonly IOctopusPrincipalLoader principalLoader;
    readonly IPermissionScopes permissionScopes;

    public InvitationEscalationChecker(IOctopusPrincipalLoader principalLoader, IPermissionScopes permissionScopes)
    {
        this.principalLoader = principalLoader;
        this.permissionScopes = permissionScopes;
    }

    /// <summary>
    /// System-scoped invitations can do anything, but need TeamEdit to invite anyone,
    /// and need AdministerSystem to add to an admin team.
    /// </summary>
    public RestrictionResult SystemScopedInvitationDoesNotEscalate(Invitation model,
        ISystemPartitionPrincipal principal)
        => principal.HasPermission(Permission.TeamEdit)
            .And(() => CanAddToAdminTeams(model, principal));

    /// <summary>
    /// Space-scoped invitations can do anything to teams in the space, but anyone can create a space-scoped invitation
    /// to a team with no space, and only system scoped users can create an invitation to an adminTeam.
    /// </summary>
    public RestrictionResult SpaceScopedInvitationDoesNotEscalate(Invitation model, ISpacePartitionPrincipal principal,
        IOctopusQueryExecutor queryExecutor)
        => CanEditTeamsForSpaceScopedInvitation(model, principal, queryExecutor).And(() => CanAddToAdminTeams(model, principal.SwitchToSystemPrincipal()));

    /// <summary>
    /// Splits the invitation's teams by whether they belong to a space and asks for TeamEdit at the
    /// matching level. For example, one space team plus one system team needs TeamEdit both in the
    /// space and at system level; an empty AddToTeams list allows both checks.
    /// </summary>
    static RestrictionResult CanEditTeamsForSpaceScopedInvitation(Invitation model, ISpacePartitionPrincipal principal,
        IOctopusQueryExecutor queryExecutor)
    {
        if (model.SpaceId == null)
            throw new ArgumentException("SpaceId must be set for space scoped invitations", nameof(model));

        // Teams are loaded with all permissions, across the invitation's space plus the system
        // partition, so the check sees every target team whatever the inviter can view.
        var teamsToAddToInvitation = queryExecutor.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(model.SpaceId).AddSystem())
            .LoadMany<Team>(model.AddToTeams.Select(t => t.TeamId.Value)).ToList();

        var containsSpaceTeams = teamsToAddToInvitation.Any(t => t.SpaceId != null);
        var containsSystemTeams = teamsToAddToInvitation.Any(t => t.SpaceId == null);

        var systemPrincipal = principal.SwitchToSystemPrincipal();
        var spaceTeamEditResult = containsSpaceTeams ? principal.HasPermission(Permission.TeamEdit) : RestrictionResult.Allow();
        var systemTeamEditResult = containsSystemTeams ? systemPrincipal.HasPermission(Permission.TeamEdit) : RestrictionResult.Allow();

        return spaceTeamEditResult.And(systemTeamEditResult);
    }

    /// <summary>
    /// Returns the first veto found while walking AddToTeams in order, or Allow if none; an empty
    /// list is allowed.
    /// </summary>
    RestrictionResult CanAddToAdminTeams(Invitation model, ISystemPartitionPrincipal principal)
    {
        foreach (var team in model.AddToTeams)
        {
            // Each team's own principal is loaded synchronously, then limited to its system
            // permissions to test whether the team is an admin team.
            var octopusPrincipal = principalLoader.GetPrincipalForTeam(team.TeamId.Value, new AuthenticationSourceDescriptor(nameof(InvitationEscalationChecker)), CancellationToken.None).AsSync();
            if (new SystemPartitionPrincipal(octopusPrincipal, octopusPrincipal.PermissionSet.LimitToSystem(), permissionScopes).HasPermission(Permission.AdministerSystem).IsAllowed)
            {
                // The inviter needs AdministerSystem only for teams that have it; other teams add
                // no requirement.
                var administerCheck = principal.HasPermission(Permission.AdministerSystem);
                if (administerCheck.IsVetoed)
                    return administerCheck;
            }
        }

        return RestrictionResult.Allow();
    }
}
