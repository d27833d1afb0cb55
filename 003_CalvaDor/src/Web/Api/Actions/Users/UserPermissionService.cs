/*
 * Builds a user's team memberships and permission sets in two forms: effective permissions
 * evaluated through the user's loaded principal, and configured permissions read directly from the
 * scoped user roles of the user's teams. Both forms go through BuildUserPermissions, which loads
 * the user, finds the user's teams, and passes their ids to a pair of delegates that compute space
 * and system permissions. System permissions are computed only when the available partitions
 * include the system partition. The export method loads id-to-name maps, builds the configured set
 * through a nested call that opens its own transaction, and flattens the result into rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using Octopus.Core.Spaces;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserPermissionService : IUserPermissionService
    {
        /// <summary>
        /// Source of every transaction; each public method opens its own and disposes it before
        /// returning.
        /// </summary>
        readonly IOctopusRelationalStore relationalStore;
        readonly IOctopusPrincipalLoader principalLoader;
        /// <summary>
        /// Decides which partitions are visited: system permissions need the system partition, and
        /// space permissions use only the specific-space partitions selected through Visit.
        /// </summary>
        readonly IAllSpacePartitions allSpacePartitions;
        /// <summary>
        /// Maps a permission to the scope kinds it can be restricted by; only
        /// BuildUserPermissionRestrictions uses it.
        /// </summary>
        readonly IPermissionScopes permissionScopes;

        public UserPermissionService(IOctopusRelationalStore relationalStore,
            IOctopusPrincipalLoader principalLoader,
            IAllSpacePartitions allSpacePartitions,
            IPermissionScopes permissionScopes)
        {
            this.relationalStore = relationalStore;
            this.principalLoader = principalLoader;
            this.allSpacePartitions = allSpacePartitions;
            this.permissionScopes = permissionScopes;
        }

        /// <summary>
        /// Effective permissions, evaluated through the principal, so they reflect grants as
        /// authorization checks see them.
        /// </summary>
        public UserPermissionSet GetUserPermissions(string id)
        {
            return BuildUserPermissions(id, GetSpacePermissions, GetSystemPermissions);
        }

        /// <summary>
        /// The delegates let one team lookup feed either the principal-based or the role-based
        /// strategy; both receive an executor running with all permissions, so the caller's own
        /// access does not narrow the result.
        /// </summary>
        UserPermissionSet BuildUserPermissions(string id,
            Func<IOctopusPrincipalInternal, IOctopusQueryExecutor, string[], Dictionary<Permission, List<UserPermissionRestriction>>> getSpacePermissions,
            Func<IOctopusPrincipalInternal, IOctopusQueryExecutor, string[], List<Permission>> getSystemPermissions)
        {
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, nameof(UserPermissionService)))
            {
                var user = transaction.LoadRequired<User>(id);

                var principal = principalLoader.GetPrincipalForUser(
                    id,
                    AuthenticationSourceDescriptor.None($"{nameof(UserPermissionService)}"));

                // The user's external security group ids go into a set, and each team's external
                // groups are matched against it by Id.
                var userExternalGroups = new HashSet<string>(user.GetSecurityGroups());

                // Every team in all partitions is loaded, then projected in memory. For example,
                // if user u2 belongs to external group g1 and a team has members [u1] and external
                // group g1 named Admins, the team is kept with IsDirectlyAssigned false and
                // ExternalGroupNames [Admins]. A team matching neither way is dropped.
                var teams = transaction.AsUserWithAllPermissions()
                    .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                    .Query<Team>()
                    .ToList()
                    .Select(tp => new ProjectedTeamReferenceDataItem(tp.Id, tp.Name, tp.SpaceId, tp.MemberUserIds.Contains(id), tp.ExternalSecurityGroups.Where(e => userExternalGroups.Contains(e.Id)).Select(x => x.DisplayName).ToArray()))
                    .Where(x => x.IsDirectlyAssigned || x.ExternalGroupNames.Any())
                    .ToList();

                var teamIds = teams
                    .Select(t => t.Id)
                    .ToArray();

                return new UserPermissionSet
                {
                    Teams = teams,
                    SpacePermissions = getSpacePermissions(principal, transaction.AsUserWithAllPermissions(), teamIds),
                    SystemPermissions = allSpacePartitions.ContainsSystemPartition()
                        ? getSystemPermissions(principal, transaction.AsUserWithAllPermissions(), teamIds)
                        : new List<Permission>()
                };
            }
        }

        /// <summary>
        /// Configured permissions, read from the role assignments of the user's teams rather than
        /// evaluated through the principal.
        /// </summary>
        public UserPermissionSet GetUserPermissionsConfiguration(string id)
        {
            return BuildUserPermissions(id, GetUserPermissionRestrictions, GetUserSystemPermissions);
        }

        /// <summary>
        /// Produces one row per space restriction and one row per system permission. System rows
        /// have a null space id and empty name lists.
        /// </summary>
        public List<PermissionExport> GetUserPermissionsExport(string id)
        {
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, nameof(UserPermissionService)))
            {
                // These id-to-name maps let ToNames show names; any id missing from a map is kept
                // as the raw id.
                var environments = transaction.Query<Core.Model.Environments.DeploymentEnvironment>().Stream()
                    .ToDictionary(de => de.Id, de => de.Name);
                var projects = transaction.Query<Core.Model.Projects.Project>().Stream()
                    .ToDictionary(p => p.Id, p => p.Name);
                var tenants = transaction.Query<Core.Model.Tenants.Tenant>().Stream()
                    .ToDictionary(p => p.Id, p => p.Name);
                var projectGroups = transaction.Query<Core.Model.Projects.ProjectGroup>().Stream()
                    .ToDictionary(p => p.Id, p => p.Name);
                // This nested call opens its own transaction to build the configured permission
                // set.
                var configuration = GetUserPermissionsConfiguration(id);
                var records = new List<PermissionExport>();

                configuration.SpacePermissions.ForEach(p =>
                {
                    records.AddRange(p.Value.Select(userPermissionsRestriction => new PermissionExport(
                        userPermissionsRestriction.SpaceId,
                        p.Key,
                        ToNames(userPermissionsRestriction.RestrictedToEnvironmentIds, environments),
                        ToNames(userPermissionsRestriction.RestrictedToProjectIds, projects),
                        ToNames(userPermissionsRestriction.RestrictedToTenantIds, tenants),
                        ToNames(userPermissionsRestriction.RestrictedToProjectGroupIds, projectGroups))));
                });

                configuration.SystemPermissions.ForEach(p => records.Add(new PermissionExport(null, p, Enumerable.Empty<string>(), Enumerable.Empty<string>(), Enumerable.Empty<string>(), Enumerable.Empty<string>())));

                return records;
            }
        }

        /// <summary>
        /// Gathers the scoped role assignments of the given teams across all partitions, then
        /// merges the system permissions granted by those roles. For example, roles granting {A, B}
        /// and {B, C} yield [A, B, C]. An empty team list yields an empty list.
        /// </summary>
        List<Permission> GetUserSystemPermissions(IOctopusPrincipalInternal principal, IOctopusQueryExecutor queryExecutor, string[] teamIds)
        {
            var teamScopedUserRoles = queryExecutor.ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                .Query<ScopedUserRole>()
                .Where(sur => teamIds.Contains(sur.TeamId))
                .ToList();

            // A role assigned through several teams appears more than once here; the Contains
            // filter still matches it once.
            var userRoleIds = teamScopedUserRoles.Select(sur => sur.UserRoleId).ToArray();

            return queryExecutor.Query<UserRole>()
                .Where(ur => userRoleIds.Contains(ur.Id))
                .ToList()
                .Where(ur => ur.GrantedSystemPermissions.Any())
                .SelectMany(ur => ur.GrantedSystemPermissions)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Reads role assignments only from specific-space partitions, because the first Visit
        /// branch handles those partitions. Each space permission a role grants is paired with one
        /// restriction per assignment of that role. For example, if role R grants P1 and is
        /// assigned once in Space-1 scoped to Env-1 and once in Space-2, P1 maps to two
        /// restrictions.
        /// </summary>
        Dictionary<Permission, List<UserPermissionRestriction>> GetUserPermissionRestrictions(
            IOctopusPrincipalInternal principal,
            IOctopusQueryExecutor queryExecutor,
            string[] teamIds)
        {
            var teamScopedUserRoles = queryExecutor.ForSpacePartitions(allSpacePartitions.All()
                    .Where(p => p.Visit(_ => true, _ => false))
                    .ToArray())
                .Query<ScopedUserRole>()
                .Where(sur => teamIds.Contains(sur.TeamId))
                .ToList();
            // The lookup gives each role all of its assignments, so one role assigned in several
            // places yields several restrictions.
            var spaceScopedUserRoleLookup = teamScopedUserRoles.ToLookup(sur => sur.UserRoleId);

            var userRoleIds = teamScopedUserRoles.Select(sur => sur.UserRoleId).ToArray();

            var result = queryExecutor.Query<UserRole>()
                .Where(ur => userRoleIds.Contains(ur.Id))
                .ToList()
                .SelectMany(ur => ur.GrantedSpacePermissions.Select(p =>
                {
                    var restrictions = spaceScopedUserRoleLookup[ur.Id]
                        .Select(sur => BuildUserPermissionRestrictions(sur, p));

                    return (p, restrictions);
                }))
                .GroupBy(p => p.p)
                .ToDictionary(
                    g => g.Key, // Permission
                    g => g.SelectMany(p => p.restrictions).Distinct(UserPermissionRestriction.UserPermissionRestrictionComparer).ToList());

            return result;
        }

        /// <summary>
        /// Copies only the scope id lists that apply to the permission and leaves the other lists
        /// empty. Tenant ids are kept for Tenants or ProjectsViaTenants, and project group ids for
        /// ProjectGroups or Projects. For example, a permission scoped only by Environments keeps
        /// just EnvironmentIds.
        /// </summary>
        UserPermissionRestriction BuildUserPermissionRestrictions(ScopedUserRole scopedUserRole, Permission permission)
        {
            var scopeRelationships = permissionScopes.GetScopeRelationshipsFor(permission).ToArray();
            return new UserPermissionRestriction
            {
                RestrictedToProjectIds = scopeRelationships.Contains(PermissionScopeRelationship.Projects) ? scopedUserRole.ProjectIds : new CalvaDor.MessageContracts.ReferenceCollection(),
                RestrictedToEnvironmentIds = scopeRelationships.Contains(PermissionScopeRelationship.Environments) ? scopedUserRole.EnvironmentIds : new CalvaDor.MessageContracts.ReferenceCollection(),
                RestrictedToTenantIds = scopeRelationships.Intersect(new[] { PermissionScopeRelationship.Tenants, PermissionScopeRelationship.ProjectsViaTenants }).Any() ? scopedUserRole.TenantIds : new CalvaDor.MessageContracts.ReferenceCollection(),
                RestrictedToProjectGroupIds = scopeRelationships.Intersect(new[] { PermissionScopeRelationship.ProjectGroups, PermissionScopeRelationship.Projects }).Any() ? scopedUserRole.ProjectGroupIds : new CalvaDor.MessageContracts.ReferenceCollection(),
                SpaceId = scopedUserRole.SpaceId
            };
        }

        /// <summary>
        /// Tries every Permission value that can apply at space level against the principal limited
        /// to each specific space. Each grant becomes a restriction, and grant.For fills each scope
        /// kind either with a single marker entry such as environments-all or with the grant's own
        /// collection.
        /// </summary>
        Dictionary<Permission, List<UserPermissionRestriction>> GetSpacePermissions(
            IOctopusPrincipalInternal principal,
            IOctopusQueryExecutor queryExecutor,
            string[] teamIds)
        {
            var result = new Dictionary<Permission, List<UserPermissionRestriction>>();
            var spaceScopedPermissions = Enum.GetValues(typeof(Permission))
                .Cast<Permission>()
                .Except(new[] { default(Permission) })
                .Where(p => p.CanApplyAtSpaceLevel());
            foreach (var permission in spaceScopedPermissions)
            {
                // The system partition maps to null and NotNull removes it, leaving only
                // specific-space partitions. This list is rebuilt for each permission.
                var spacePartitions = allSpacePartitions.All()
                    .Select(p => p.Visit(sp => sp, _ => null as ISpecificSpacePartition)).NotNull();
                foreach (var spacePartition in spacePartitions)
                {
                    var restrictions = principal.LimitToSinglePartition(spacePartition)
                        .GetRestrictions(permission)
                        .Select(grant => new UserPermissionRestriction
                        {
                            RestrictedToEnvironmentIds = grant.For(PermissionScopeType.Environments,
                                () => CalvaDor.MessageContracts.ReferenceCollection.One("environments-all"),
                                rc => rc),
                            RestrictedToProjectIds = grant.For(PermissionScopeType.Projects,
                                () => CalvaDor.MessageContracts.ReferenceCollection.One("projects-all"), rc => rc),
                            RestrictedToTenantIds = grant.For(PermissionScopeType.Tenants,
                                () => CalvaDor.MessageContracts.ReferenceCollection.One("tenants-all"), rc => rc),
                            RestrictedToProjectGroupIds = grant.For(PermissionScopeType.ProjectGroups,
                                () => CalvaDor.MessageContracts.ReferenceCollection.One("projectgroups-all"), rc => rc),
                            SpaceId = spacePartition.Space.Id
                        })
                        .Distinct(UserPermissionRestriction.UserPermissionRestrictionComparer)
                        .ToList();

                    // Because of this check, the result holds a key only for permissions granted
                    // in at least one space, never a key with an empty list.
                    if (restrictions.Any())
                    {
                        AddRestrictionsFor(permission, restrictions, result);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the permission's list on first use, then appends restrictions from later spaces
        /// to the same list.
        /// </summary>
        static void AddRestrictionsFor(Permission permission, List<UserPermissionRestriction> newRestrictions, Dictionary<Permission, List<UserPermissionRestriction>> result)
        {
            if (!result.TryGetValue(permission, out var list))
            {
                list = new List<UserPermissionRestriction>();
                result[permission] = list;
            }

            list.AddRange(newRestrictions);
        }

        /// <summary>
        /// Maps ids to names, keeps unknown ids as they are, and sorts the result. For example,
        /// [Env-2, Env-9] with the map {Env-2: Prod} gives [Env-9, Prod].
        /// </summary>
        static IEnumerable<string> ToNames(CalvaDor.MessageContracts.ReferenceCollection ids, Dictionary<string, string> idToNameMap)
        {
            return ids.Select(id => idToNameMap.TryGetValue(id, out var name) ? name : id).OrderBy(x => x);
        }

        /// <summary>
        /// Checks every system-only or mixed-scope permission against the principal limited to the
        /// system partition. Union removes any permission that appears in both sets.
        /// </summary>
        List<Permission> GetSystemPermissions(IOctopusPrincipalInternal principal, IOctopusQueryExecutor queryExecutor, string[] teamIds)
        {
            var systemPartitionPrincipal = principal.LimitToSinglePartition(SystemPartition.Instance);

            var result = new List<Permission>();
            var systemRestrictedPermissions = PermissionExtensions.SystemOnly()
                .Union(PermissionExtensions.MixedScope());
            var systemPermissions = systemRestrictedPermissions
                .Where(p => systemPartitionPrincipal.IsAuthorizedFor(p, new string[0]));

            result.AddRange(systemPermissions);

            return result;
        }
    }
}
