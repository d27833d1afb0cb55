using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class CantModifyMorePrivilegedUsers : SystemDocumentRestriction<User>
{
    readonly IAccessEscalationEvaluator accessEscalationEvaluator;
    readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;
    readonly IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore;
    readonly IReadOnlyDocumentStore<Space, string> spaceDocumentStore;

    public CantModifyMorePrivilegedUsers(IAccessEscalationEvaluator accessEscalationEvaluator,
                                          IReadOnlyDocumentStore<Team, string> teamDocumentStore,
                                          IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore,
                                          IReadOnlyDocumentStore<Space, string> spaceDocumentStore)
    {
        this.accessEscalationEvaluator = accessEscalationEvaluator;
        this.teamDocumentStore = teamDocumentStore;
        this.scopedUserRoleDocumentStore = scopedUserRoleDocumentStore;
        this.spaceDocumentStore = spaceDocumentStore;
    }

    public override IRestrictionFilter<User, ISystemPartitionPrincipal>? CanViewFilters => null;

    public override RestrictionResult CanDelete(User model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return UserIsManageable(model, queryExecutor, principal, "delete");
    }

    public override RestrictionResult CanUpdate(User model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return UserIsManageable(model, queryExecutor, principal, "modify");
    }

    /// <summary>
    /// A target counts as more privileged when any role reached through its teams is one the
    /// principal could not grant. Queries run with all permissions so that teams and roles hidden
    /// from the principal still count.
    /// </summary>
    RestrictionResult UserIsManageable(User targetUser, IOctopusQueryExecutor queryExecutor, ISystemPartitionPrincipal principal, string actionDescription)
    {
        // Still a deferred query here; it only runs when the loop below materialises it.
        var privateSpaces = spaceDocumentStore.AsUserWithAllPermissions()
            .Query()
            .Where(x => x.IsPrivate);

        // Teams from every space partition, because a user's memberships may span spaces.
        var allTeams = teamDocumentStore
            .WithQueryOptions(QueryOptions.AsUserWithAllPermissions().ForAllSpacePartitions())
            .WithFullTableCache()
            .Query()
            .ToList();

        var allScopedUserRoles = scopedUserRoleDocumentStore
            .AsUserWithAllPermissions()
            .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
            .WithFullTableCache()
            .Query()
            .ToList();

        // A set, so the private-space removals below are cheap and repeated ids collapse.
        var thisUsersTeamIds = targetUser
            .FilterToTeamIdsUserIsMemberOf(allTeams)
            .ToHashSet();

        // Membership of a private space's "Space Managers" team is left out of the comparison, so
        // owning a private space alone never makes a user count as more privileged.
        foreach (var privateSpace in privateSpaces.Select(x => new { SpaceId = x.Id }).ToList())
        {
            // First throws if a private space has no team named exactly "Space Managers", so a
            // rename or a missing team fails the whole check.
            var spaceManagerTeamForSpace = allTeams
                .First(x => x.SpaceId == privateSpace.SpaceId.ToSpaceId() && x.Name == "Space Managers");

            thisUsersTeamIds.Remove(spaceManagerTeamForSpace.Id);
        }

        // Retrieve the list of all the user roles of the target user
        var scopedUserRoles = allScopedUserRoles
            .Where(sur => thisUsersTeamIds.Contains(sur.TeamId))
            .ToList();

        // We need to check if there's any user role that the client is not allowed to grant, because the client doesn't have the role themselves.
        var permissionsThatMadeTheUserExceedTheClient = accessEscalationEvaluator.GetPermissionsThatResultedInEscalation(queryExecutor, principal, scopedUserRoles);

        // If the user has any user role that the client is not allowed to grant, then we are looking at a user who is
        // "more privileged" than the client, and the client should not be able to modify/delete them
        if (!permissionsThatMadeTheUserExceedTheClient.Any())
        {
            return RestrictionResult.Allow();
        }

        return RestrictionResult.Veto($"You can't {actionDescription} a user that has greater access than you.");
    }
}
