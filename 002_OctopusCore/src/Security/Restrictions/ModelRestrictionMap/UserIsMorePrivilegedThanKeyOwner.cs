/*
 * Governs API keys by comparing the caller with the key's owner. Each check loads the owner User.
 * It then combines two tests: whether the owner is a service account, and whether managing the
 * owner would give the caller access beyond their own. Viewing needs either test to pass, creating
 * needs both, revoking needs only the second, and updating is reserved for system runner access.
 * The privilege test reads every team and scoped user role across all space partitions.
 */
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;
using Octopus.Core.Spaces;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class UserIsMorePrivilegedThanKeyOwner : SystemDocumentRestriction<ApiKey>
    {
        /// <summary>
        /// Asked which permissions the owner's roles would add beyond the caller's; any answer
        /// blocks the action.
        /// </summary>
        readonly IAccessEscalationEvaluator accessEscalationEvaluator;
        readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;
        readonly IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore;

        /// <summary>
        /// The scoped-user-role store arrives as a writable IDocumentStore but is kept as a
        /// read-only store, since it is only queried.
        /// </summary>
        public UserIsMorePrivilegedThanKeyOwner(IAccessEscalationEvaluator accessEscalationEvaluator, IReadOnlyDocumentStore<Team, string> teamDocumentStore, IDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore)
        {
            this.accessEscalationEvaluator = accessEscalationEvaluator;
            this.teamDocumentStore = teamDocumentStore;
            this.scopedUserRoleDocumentStore = scopedUserRoleDocumentStore;
        }

        /// <summary>
        /// Or: a key is viewable if its owner is a service account, or if the owner does not
        /// out-privilege the caller. Both checks are evaluated before Or is called, so the team and
        /// role loads always happen.
        /// </summary>
        public override RestrictionResult CanView(ApiKey model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var owner = queryExecutor.LoadRequired<User, CalvaDor.MessageContracts.Features.Users.UserId>(model.UserId);

            return IsKeyOwnedByServiceAccount(owner, "view").Or(IsKeyOwnerManageable(owner, queryExecutor, principal, "view"));
        }

        /// <summary>
        /// And: the key can be created only if both tests pass, so keys for non-service users are
        /// always vetoed here.
        /// </summary>
        public override RestrictionResult CanCreate(ApiKey model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var owner = queryExecutor.LoadRequired<User, CalvaDor.MessageContracts.Features.Users.UserId>(model.UserId);

            return IsKeyOwnedByServiceAccount(owner, "create").And(IsKeyOwnerManageable(owner, queryExecutor, principal, "create"));
        }

        /// <summary>
        /// No service-account test here, so a key of any owner can be revoked as long as the owner
        /// does not out-privilege the caller.
        /// </summary>
        public override RestrictionResult CanDelete(ApiKey model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var owner = queryExecutor.LoadRequired<User, CalvaDor.MessageContracts.Features.Users.UserId>(model.UserId);
            return IsKeyOwnerManageable(owner, queryExecutor, principal, "revoke");
        }

        public override RestrictionResult CanUpdate(ApiKey model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return principal.HasSystemRunnerAccess();
        }

        /// <summary>
        /// Loads all teams and all scoped user roles across every space partition, keeps the
        /// owner's team ids in a HashSet, and selects the roles bound to those teams. It then asks
        /// the evaluator for escalating permissions. An empty answer allows the action; any entry
        /// vetoes it, with actionDescription placed in the message.
        /// </summary>
        RestrictionResult IsKeyOwnerManageable(User targetUser, IOctopusQueryExecutor queryExecutor, ISystemPartitionPrincipal principal, string actionDescription)
        {
            // Queried with all-permission options across all partitions, so the owner's teams in
            // every space are counted, not just those the caller can see.
            var teams = teamDocumentStore.WithQueryOptions(QueryOptions.AsUserWithAllPermissions().ForAllSpacePartitions()).WithFullTableCache().Query().ToArray();
            var scopedUserRoles = scopedUserRoleDocumentStore.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions()).WithFullTableCache().Query().ToArray();
            var thisUsersTeamIds = targetUser.FilterToTeamIdsUserIsMemberOf(teams).ToHashSet();
            var thisUsersScopedUserRoles = scopedUserRoles.Where(sur => thisUsersTeamIds.Contains(sur.TeamId)).ToList();

            var escalations = accessEscalationEvaluator.GetPermissionsThatResultedInEscalation(queryExecutor, principal, thisUsersScopedUserRoles);

            return !escalations.Any()
                ? RestrictionResult.Allow()
                : RestrictionResult.Veto($"You can't {actionDescription} an API key for an account that has greater access than you.");
        }

        /// <summary>
        /// Static, with no stored state: the result depends only on the owner's IsService flag, and
        /// the action word is used in the veto text.
        /// </summary>
        static RestrictionResult IsKeyOwnedByServiceAccount(User user, string actionDescription)
        {
            return user.IsService
                ? RestrictionResult.Allow()
                : RestrictionResult.Veto($"You can't {actionDescription} API keys for another User, unless that User is a Service Account");
        }
    }
}
