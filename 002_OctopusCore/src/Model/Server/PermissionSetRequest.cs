/*
 * Builds a per-user view of team memberships and permissions from a full principal. Load reads the
 * user, finds every team the user belongs to directly or through an external security group,
 * decides which query executor later queries should use, then runs BuildProjectedTeams and returns
 * the object through its restricted interface. The getters read that stored state. GetTeams
 * compares projected teams with the real membership, GetSpacePermissions crosses space-level
 * permissions with each specific space, and GetSystemPermissions filters system and mixed-scope
 * permissions. Permission grants come from the principal passed in, not from the loaded user
 * record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;

namespace Octopus.Core.Model.Server
{
    public partial class PermissionSetRequest : IId<UserId>, ICanBePersisted, IRestrictedPermissionSetRequest, IBuildPermissionSetRequest
    {
        /// <summary>
        /// Markers stored in restriction collections in place of ids. The "-all" value is used when
        /// a grant covers every item of a kind, and the "-unrelated" value when the grant has no
        /// scope of that kind at all.
        /// </summary>
        static class UserPermissionsConstants
        {
            public const string AllProjects = "projects-all";
            public const string AllEnvironments = "environments-all";
            public const string AllTenants = "tenants-all";
            public const string AllProjectGroups = "projectgroups-all";
            public const string UnrelatedToProjects = "projects-unrelated";
            public const string UnrelatedToEnvironments = "environments-unrelated";
            public const string UnrelatedToTenants = "tenants-unrelated";
            public const string UnrelatedToProjectGroups = "projectgroups-unrelated";
        }

        readonly IPermissionScopes permissionScopes;
        readonly IAllSpacePartitions allSpacePartitions;
        readonly IOctopusPrincipalInternal fullPrincipal;
        readonly User user;
        /// <summary>
        /// GetTeams reads this with a null-forgiving operator, so DetermineTeamMembership must run
        /// first, as Load ensures.
        /// </summary>
        string[]? teamIdsUserIsAMemberOf;
        /// <summary>
        /// Either an executor with all permissions or the caller's own, chosen in
        /// DetermineAccessLevelForQueries.
        /// </summary>
        IOctopusQueryExecutor queryExecutorWithPermissions;
        IReadOnlyDocumentStore<UserRole, string> userRoleDocumentStore;
        List<ProjectedTeamReferenceDataItem> projectedTeams;
        bool unrestrictedAccess;

        PermissionSetRequest(IOctopusPrincipalInternal fullPrincipal, User user, IPermissionScopes permissionScopes, IAllSpacePartitions allSpacePartitions, IReadOnlyDocumentStore<UserRole, string> userRoleDocumentStore)
        {
            this.fullPrincipal = fullPrincipal;
            this.user = user;
            this.permissionScopes = permissionScopes;
            this.allSpacePartitions = allSpacePartitions;
            this.userRoleDocumentStore = userRoleDocumentStore;
        }

        public UserId Id => user.Id;

        public static IRestrictedPermissionSetRequest Load(
            IOctopusPrincipalInternal fullPrincipal,
            UserId userId,
            IOctopusQueryExecutor queryExecutor,
            IReadOnlyDocumentStore<UserRole, string> userRoleDocumentStore,
            IPermissionScopes permissionScopes,
            IAllSpacePartitions allSpacePartitions)
        {
            var user = queryExecutor.LoadRequired<User, UserId>(userId);
            // The order matters. Team ids are set before the access check receives this object,
            // and the executor is chosen before BuildProjectedTeams runs.
            return new PermissionSetRequest(
                fullPrincipal,
                user,
                permissionScopes,
                allSpacePartitions,
                userRoleDocumentStore)
                .DetermineTeamMembership(queryExecutor)
                .DetermineAccessLevelForQueries(queryExecutor)
                .BuildProjectedTeams();
        }

        PermissionSetRequest DetermineTeamMembership(IOctopusQueryExecutor queryExecutor)
        {
            // The user's external group ids let teams match through external security groups as
            // well as direct membership.
            var userExternalGroups = user.GetSecurityGroups();
            // Runs with all permissions and across all space partitions, so teams the caller
            // cannot see, or that sit in other spaces, still count. For example, if the user is in
            // group G1 and team T lists G1 with no direct members, T is included.
            teamIdsUserIsAMemberOf = queryExecutor
                .AsUserWithAllPermissions("Need to check ALL the teams where the user may be (so run as user with ALL permissions). This is needed because the permissions logic later on needs the full list of teams the user is a member of.")
                .ForSpaceContext(SpacePartitionsDefinition.AllPartitions(), "Need to check ALL the teams where the user may be, regardless of space")
                .Query<TeamReadModel>()
                .AsSingleQuery()
                .Where(t => t.TeamMembers.Any(m => m.UserId == user.Id) ||
                            t.TeamExternalSecurityGroups.Any(g => userExternalGroups.Contains(g.GroupId)))
                .Select(t => t.Id)
                .ToArray();

            return this;
        }

        IBuildPermissionSetRequest DetermineAccessLevelForQueries(IOctopusQueryExecutor queryExecutor)
        {
            // If the caller may view this request, later queries run with all permissions.
            // Otherwise they keep the caller's own permissions, and results can be limited to what
            // the caller sees.
            unrestrictedAccess = queryExecutor.GetAccessChecker<PermissionSetRequest>().CanView(this).IsAllowed;
            queryExecutorWithPermissions = unrestrictedAccess
                                               ? queryExecutor.AsUserWithAllPermissions()
                                               : queryExecutor;

            return this;
        }

        public TeamMembership GetTeams()
        {
            // True only when the projected team ids and the membership ids form the same set,
            // ignoring order and duplicates. Membership {A,B} with projected {B,A} gives true,
            // while projected {A} gives false.
            var scopedToTeamsOnlyUserBelongsTo = new HashSet<string>(teamIdsUserIsAMemberOf!).SetEquals(projectedTeams.Select(x => x.Id));
            return new TeamMembership(projectedTeams, scopedToTeamsOnlyUserBelongsTo);
        }

        public SpacePermissions GetSpacePermissions()
        {
            var permissionsBySpace = new Dictionary<Resources.Permission, List<UserPermissionRestriction>>();

            // Only permissions that can apply at space level are checked, each against every
            // specific space partition, so the work grows with permissions times spaces.
            foreach (var permission in ((Resources.Permission[])Enum.GetValues(typeof(Resources.Permission)))
                     .Where(p => PermissionExtensionMethods.CanApplyAtSpaceLevel(p)))
            {
                foreach (var spacePartition in allSpacePartitions.AllSpecificSpacePartitions())
                {
                    // Each grant becomes one restriction per scope kind. A null scope becomes the
                    // "unrelated" marker, and otherwise Apply yields either the "all" marker or
                    // the grant's own ids. For example, a grant with no project scope and
                    // environments {Env-1} gives projects ["projects-unrelated"] and environments
                    // ["Env-1"]. Equal restrictions are then removed with the comparer.
                    var restrictionItem = fullPrincipal.PermissionSet.LimitToSpace(spacePartition.SpaceId).GetRestrictionsFor(permission)
                        .Select(grant => new UserPermissionRestriction
                        {
                            RestrictedToEnvironmentIds = (grant.GrantForEnvironments != null
                                ? grant.GrantForEnvironments.Apply(() => ReferenceCollection.One(UserPermissionsConstants.AllEnvironments), rc => rc)
                                : ReferenceCollection.One(UserPermissionsConstants.UnrelatedToEnvironments)).ToReferenceCollection<DeploymentEnvironmentId>(),
                            RestrictedToProjectIds = (grant.GrantForProjects != null
                                ? grant.GrantForProjects.Apply(() => ReferenceCollection.One(UserPermissionsConstants.AllProjects), rc => rc)
                                : ReferenceCollection.One(UserPermissionsConstants.UnrelatedToProjects)).ToReferenceCollection<ProjectId>(),
                            RestrictedToTenantIds = (grant.GrantForTenants != null
                                ? grant.GrantForTenants.Apply(() => ReferenceCollection.One(UserPermissionsConstants.AllTenants), rc => rc)
                                : ReferenceCollection.One(UserPermissionsConstants.UnrelatedToTenants)).ToReferenceCollection<TenantId>(),
                            RestrictedToProjectGroupIds = (grant.GrantForProjectGroups != null
                                ? grant.GrantForProjectGroups.Apply(() => ReferenceCollection.One(UserPermissionsConstants.AllProjectGroups), rc => rc)
                                : ReferenceCollection.One(UserPermissionsConstants.UnrelatedToProjectGroups)).ToReferenceCollection(),
                            SpaceId = spacePartition.SpaceId
                        })
                        .Distinct(UserPermissionRestriction.UserPermissionRestrictionComparer)
                        .ToList();

                    // Only add if the user has a permission.
                    if (restrictionItem.Any())
                    {
                        // Restrictions from different spaces for the same permission collect in
                        // one list, each entry tagged with its SpaceId.
                        AddRestrictionsFor(permission, restrictionItem, permissionsBySpace);
                    }
                }
            }

            return new SpacePermissions(permissionsBySpace, true);
        }

        // This only return restrictions to permissions that can be applied at a system level (not space level)
        public SystemPermissions GetSystemPermissions()
        {
            // Uses the system-partition view of the principal. The union of system-only and
            // mixed-scope permissions has duplicates removed, and only those the principal holds
            // are kept.
            var systemPartitionPrincipal = fullPrincipal.PermissionSet.LimitToSystem();
            return new SystemPermissions(
                    PermissionExtensionMethods.SystemOnly()
                        .Union(PermissionExtensionMethods.MixedScope())
                        .Where(p => systemPartitionPrincipal.HasPermission(p))
                        .ToList(),
                    true
            );
        }

        /// <summary>
        /// Gets or creates the list for the permission and appends to it. Existing entries are
        /// kept, so repeated calls accumulate.
        /// </summary>
        static void AddRestrictionsFor(Resources.Permission permission,
            List<UserPermissionRestriction> newRestrictions,
            Dictionary<Resources.Permission, List<UserPermissionRestriction>> result)
        {
            if (!result.TryGetValue(permission, out var values))
            {
                values = new List<UserPermissionRestriction>();
                result[permission] = values;
            }

            values.AddRange(newRestrictions);
        }
    }
}
