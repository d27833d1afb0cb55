/*
 * Guards updates that change a user's login identities. The stored copy of the user is loaded
 * first and its identity list is compared with the submitted one; if nothing changed, the update
 * passes at once. When editing their own account, a caller is vetoed if self-service identity
 * editing is switched off. Next, the roles reachable through the edited user's teams are gathered
 * with all-permissions options across every space partition. They go to the escalation evaluator,
 * which vetoes the update if they exceed the caller's own permissions.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.User;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class CannotModifyOwnIdentitiesIfSelfServiceIsDisabled : SystemDocumentRestriction<User>
{
    readonly IAccessEscalationEvaluator accessEscalationEvaluator;
    readonly IOctopusAuthenticationConfigurationStore authenticationConfigurationStore;
    /// <summary>
    /// Supplies the persisted version of the user being updated, which is the baseline for spotting
    /// identity changes.
    /// </summary>
    readonly UnmodifiedDataProvider<User, UserId> unmodifiedDataProvider;
    readonly IDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore;
    readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;

    public CannotModifyOwnIdentitiesIfSelfServiceIsDisabled(IAccessEscalationEvaluator accessEscalationEvaluator,
                                                            IOctopusAuthenticationConfigurationStore authenticationConfigurationStore,
                                                            UnmodifiedDataProvider<User, UserId> unmodifiedDataProvider,
                                                            IDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore,
                                                            IReadOnlyDocumentStore<Team, string> teamDocumentStore)
    {
        this.accessEscalationEvaluator = accessEscalationEvaluator;
        this.authenticationConfigurationStore = authenticationConfigurationStore;
        this.unmodifiedDataProvider = unmodifiedDataProvider;
        this.scopedUserRoleDocumentStore = scopedUserRoleDocumentStore;
        this.teamDocumentStore = teamDocumentStore;
    }

    public override RestrictionResult CanUpdate(User model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        var oldUser = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);
        var haveModifiedIdentities = HasModifiedIdentities(oldUser, model);

        // No need to check anything if the identities haven't changed.
        if (!haveModifiedIdentities)
        {
            return RestrictionResult.Allow();
        }

        // The self-service switch applies only to one's own account. Edits to another user's
        // identities go straight to the escalation check.
        if (IsMe(model, principal))
        {
            if (!authenticationConfigurationStore.GetIsSelfServiceIdentityEditingEnabled())
            {
                return RestrictionResult.Veto("Your Octopus administrators have disabled the ability to edit your own logins.");
            }
        }

        // Elevated options let the team and role lookup see everything in all space partitions,
        // not only what the caller can read. The comparison itself still uses the caller as
        // principal.
        var asUserWithAllPermissionsQueryOptions = QueryOptions.AsUserWithAllPermissions().ForAllSpacePartitions();
        var userWithAllPermissionsQueryExecutor = queryExecutor.WithQueryOptions(asUserWithAllPermissionsQueryOptions);

        var permissionsThatMadeTheUserExceedTheClient = CheckSurfaceAreaIncrease(userWithAllPermissionsQueryExecutor, asUserWithAllPermissionsQueryOptions, model, principal);

        if (!permissionsThatMadeTheUserExceedTheClient.Any())
        {
            return RestrictionResult.Allow();
        }

        return RestrictionResult.Veto("The identity changes for this user will grant access that's higher than the access rights you currently have for the following permissions: " +
                                      permissionsThatMadeTheUserExceedTheClient.ExtractPermissionsToEnglishAnd());
    }

    PermissionEscalation[] CheckSurfaceAreaIncrease(IOctopusQueryExecutor userWithAllPermissionsQueryExecutor, IQueryOptions asUserWithAllPermissionsQueryOptions, User userBeingModified, ISystemPartitionPrincipal principal)
    {
        // Each returned permission is one the edited user would hold beyond the caller, and an
        // empty array means allow.
        return accessEscalationEvaluator.GetPermissionsThatResultedInEscalation(userWithAllPermissionsQueryExecutor, principal, ProposedAndExistingScopedUserRolesForUser()).ToArray();

        List<ScopedUserRole> ProposedAndExistingScopedUserRolesForUser()
        {
            var allTeams = teamDocumentStore
                .WithQueryOptions(asUserWithAllPermissionsQueryOptions)
                .WithFullTableCache()
                .Query()
                .ToList();

            // Membership comes from the submitted model, so the team set reflects the proposed
            // state rather than the stored one.
            var fullSetOfTeamsUserWillBeIn = userBeingModified.FilterToTeamIdsUserIsMemberOf(allTeams).ToList();

            // Reuses the elevated executor's query context, so roles are read under the same
            // all-permissions options.
            return scopedUserRoleDocumentStore
                .WithQueryContext(userWithAllPermissionsQueryExecutor.QueryContext)
                .AsReadOnly()
                .Query()
                .Where(x => fullSetOfTeamsUserWillBeIn.Contains(x.TeamId))
                .ToList();
        }
    }

    static bool HasModifiedIdentities(User previousState, User newState)
    {
        // A differing count counts as a change. Otherwise, each old identity needs an equal entry
        // in the new list: with old {A, B} and new {A, C}, the counts match but B has no match, so
        // a change is reported.
        return previousState.Identities.Count != newState.Identities.Count ||
               previousState.Identities.Any(ui => !newState.Identities.Any(ui.Equals));
    }

    static bool IsMe(User user, ISystemPartitionPrincipal principal)
    {
        return user.Id == principal.Id.ToUserId();
    }
}
