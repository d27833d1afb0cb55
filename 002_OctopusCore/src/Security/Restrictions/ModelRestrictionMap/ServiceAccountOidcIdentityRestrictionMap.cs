/*
 * Guards OIDC identities attached to service accounts. Access passes through the system-runner
 * restriction or, failing that, through a combined check. The combined check needs UserView to
 * read or UserEdit to write, and the principal must also pass
 * UserIsMorePrivilegedThanIdentityOwner. That nested check loads the account that owns the
 * identity and gathers the scoped user roles of every team the account belongs to, across all
 * spaces. It vetoes the write when the access escalation evaluator reports any of those
 * permissions as an escalation for the principal.
 */
using System.Linq;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ServiceAccountOidcIdentityRestrictionMap : SystemDocumentRestrictionDefinition<ServiceAccountOidcIdentity, ServiceAccountOidcIdentityId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ServiceAccountOidcIdentity, ServiceAccountOidcIdentityId> restrictionBuilder)
        {
            // Or joins the system-runner path with the permission path, and And requires both the
            // convention and the privilege comparison on that path.
            return restrictionBuilder.AddCustomRestriction<SystemRunnerOnlyRestriction<ServiceAccountOidcIdentity>>()
                                     .Or(orBuilder =>
                                         orBuilder
                                             .AddConventionalRestriction(c => c.View(Permission.UserView)
                                                                               .Edit(Permission.UserEdit)
                                                                               .Create(Permission.UserEdit)
                                                                               .Delete(Permission.UserEdit))
                                             .And()
                                             .AddCustomRestriction<UserIsMorePrivilegedThanIdentityOwner>());
        }

        /// <summary>
        /// Only create, update and delete are overridden here, so reading an identity never runs
        /// the privilege comparison.
        /// </summary>
        public class UserIsMorePrivilegedThanIdentityOwner : SystemDocumentRestriction<ServiceAccountOidcIdentity>
        {
            /// <summary>
            /// Decides which of the owner's role grants the calling principal does not itself hold.
            /// </summary>
            readonly IAccessEscalationEvaluator accessEscalationEvaluator;
            /// <summary>
            /// Read with all permissions, so the owner's team memberships are found even where the
            /// caller cannot view those teams.
            /// </summary>
            readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;
            /// <summary>
            /// Queried read-only across all space partitions, so roles in any space count toward
            /// the owner's access.
            /// </summary>
            readonly IDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore;

            public UserIsMorePrivilegedThanIdentityOwner(
                IAccessEscalationEvaluator accessEscalationEvaluator,
                IReadOnlyDocumentStore<Team, string> teamDocumentStore,
                IDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore)
            {
                this.accessEscalationEvaluator = accessEscalationEvaluator;
                this.teamDocumentStore = teamDocumentStore;
                this.scopedUserRoleDocumentStore = scopedUserRoleDocumentStore;
            }

            public override RestrictionResult CanCreate(ServiceAccountOidcIdentity model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                // Each operation loads the owning account fresh from model.ServiceAccountId; on
                // update this is the account named by the incoming model.
                var targetUser = queryExecutor.LoadRequired<User, UserId>(model.ServiceAccountId);
                return IsOidcIdentityOwnerManageable(targetUser, queryExecutor, principal, "create");
            }

            public override RestrictionResult CanDelete(ServiceAccountOidcIdentity model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                var targetUser = queryExecutor.LoadRequired<User, UserId>(model.ServiceAccountId);
                return IsOidcIdentityOwnerManageable(targetUser, queryExecutor, principal, "delete");
            }

            public override RestrictionResult CanUpdate(ServiceAccountOidcIdentity model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                var targetUser = queryExecutor.LoadRequired<User, UserId>(model.ServiceAccountId);
                return IsOidcIdentityOwnerManageable(targetUser, queryExecutor, principal, "update");
            }

            RestrictionResult IsOidcIdentityOwnerManageable(User targetUser, IOctopusQueryExecutor queryExecutor, ISystemPartitionPrincipal principal, string actionDescription)
            {
                // Every team in every space partition is loaded here, not just the caller's
                // visible ones; otherwise a team hidden from the caller would drop its roles from
                // the comparison.
                var allTeams = teamDocumentStore.Query(options: QueryOptions.AsUserWithAllPermissions().ForAllSpacePartitions()).ToList();
                var allUserRoles = scopedUserRoleDocumentStore.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions()).AsReadOnly().Query().ToList();
                // A HashSet, so the role filter below checks each role's team in constant time.
                var thisUsersTeamIds = targetUser.FilterToTeamIdsUserIsMemberOf(allTeams).ToHashSet();

                // Keeps only the roles granted through teams the owner belongs to.
                var thisUsersSurs = allUserRoles.Where(sur => thisUsersTeamIds.Contains(sur.TeamId)).ToList();
                // The evaluator compares these grants against the calling principal; any returned
                // permission is one the owner has beyond the caller.
                var escalatedPermissions = accessEscalationEvaluator.GetPermissionsThatResultedInEscalation(queryExecutor, principal, thisUsersSurs).ToList();

                // A single escalated permission vetoes the write. actionDescription fills the
                // message: "delete" gives "You can't delete an OIDC identity for an account that
                // has greater access than you."
                return escalatedPermissions.Any()
                    ? RestrictionResult.Veto($"You can't {actionDescription} an OIDC identity for an account that has greater access than you.")
                    : RestrictionResult.Allow();
            }
        }
    }
}
