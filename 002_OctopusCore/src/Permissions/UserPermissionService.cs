/*
 * Builds a user's permissions inside a unit of work, from the principal loaded for that user and a
 * permission-set request over that user's teams and roles. GetUserPermissions, HasSystemPermission
 * and GetUserPermissionsConfiguration share one builder and differ only in the pair of space and
 * system loaders they pass, either effective or configuration permissions. The export loads
 * id-to-name maps for environments, projects, tenants and project groups. It then turns each
 * configured permission into rows whose restriction ids are replaced by names where known. Each
 * public method blocks on the asynchronous unit of work through AsSync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.UserPermissions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;

namespace Octopus.Core.Permissions
{
    public class UserPermissionService : IUserPermissionService
    {
        readonly IOctopusPrincipalLoader principalLoader;
        /// <summary>
        /// Decides whether system permissions are computed at all; when the system partition is not
        /// among the partitions, they are reported as an empty, complete list.
        /// </summary>
        readonly IAllSpacePartitions allSpacePartitions;
        readonly IPermissionScopes permissionScopes;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public UserPermissionService(
            IOctopusPrincipalLoader principalLoader,
            IAllSpacePartitions allSpacePartitions,
            IPermissionScopes permissionScopes,
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.principalLoader = principalLoader;
            this.allSpacePartitions = allSpacePartitions;
            this.permissionScopes = permissionScopes;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public UserPermissionSet GetUserPermissions(UserId userId)
        {
            return BuildUserPermissions(
                userId,
                (permissionSetLoader) => permissionSetLoader.GetSpacePermissions(),
                (permissionSetLoader) => permissionSetLoader.GetSystemPermissions());
        }

        /// <summary>
        /// Builds the whole permission set, teams and space permissions included, only to test one
        /// system permission. The answer is false whenever the system partition is absent, because
        /// system permissions are then empty.
        /// </summary>
        public bool HasSystemPermission(UserId userId, Permission systemPermission)
        {
            var permissions = BuildUserPermissions(
                userId,
                (permissionSetLoader) => permissionSetLoader.GetSpacePermissions(),
                (permissionSetLoader) => permissionSetLoader.GetSystemPermissions());
            return permissions.SystemPermissions.Contains(systemPermission);
        }

        /// <summary>
        /// The two delegates choose which permission views the loader computes; teams are fetched
        /// the same way for every caller. IsPermissionsComplete is true only when both the space
        /// and the system results report complete.
        /// </summary>
        UserPermissionSet BuildUserPermissions(UserId userId, Func<IRestrictedPermissionSetRequest, SpacePermissions> getSpacePermissions, Func<IRestrictedPermissionSetRequest, SystemPermissions> getSystemPermissions)
        {
            return unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, IReadOnlyDocumentStore<UserRole, string> userRoleDocumentStore, CancellationToken ct) =>
            {
                // A missing principal aborts the unit of work with InvalidOperationException
                // rather than yielding an empty set.
                var principal = await principalLoader.GetPrincipalForUser(userId, AuthenticationSourceDescriptor.None("UserPermissionService"), ct);
                if (principal == null)
                {
                    throw new InvalidOperationException($"Principal for user with ID {userId} not found");
                }

                var permissionSetLoader = PermissionSetRequest.Load(principal, userId, queryExecutor, userRoleDocumentStore, permissionScopes, allSpacePartitions);
                var teamMembership = permissionSetLoader.GetTeams();
                var spacePermissions = getSpacePermissions(permissionSetLoader);
                // Without the system partition the system delegate is never invoked. The empty
                // list is marked complete, so it cannot turn IsPermissionsComplete false on its
                // own.
                var systemPermissions = allSpacePartitions.ContainsSystemPartition() ? getSystemPermissions(permissionSetLoader) : new SystemPermissions(new List<Permission>(), true);
                return new UserPermissionSet
                {
                    Teams = teamMembership.Teams,
                    IsTeamsComplete = teamMembership.IsComplete,
                    SpacePermissions = spacePermissions.Permissions,
                    SystemPermissions = systemPermissions.Permissions,
                    IsPermissionsComplete = spacePermissions.IsComplete && systemPermissions.IsComplete
                };
            }, CancellationToken.None, nameof(BuildUserPermissions)).AsSync();
        }

        /// <summary>
        /// Uses the configuration variants of the loader; the export below reads the restriction
        /// records this produces for each space.
        /// </summary>
        public UserPermissionSet GetUserPermissionsConfiguration(UserId userId)
        {
            return BuildUserPermissions(
                userId,
                (permissionSetLoader) => permissionSetLoader.GetSpacePermissionsForConfiguration(),
                (permissionSetLoader) => permissionSetLoader.GetSystemPermissionsForConfiguration());
        }

        /// <summary>
        /// Produces one row per restriction record of each space permission, then one row per
        /// system permission with no space and four empty restriction lists.
        /// </summary>
        public List<PermissionExport> GetUserPermissionsExport(UserId userId)
        {
            return unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore,
                                                     IReadOnlyDocumentStore<Project, string> projectDocumentStore,
                                                     IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
                                                     IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
                                                     CancellationToken ct) =>
            {
                // Each lookup is read with all permissions, so the name maps are not narrowed by
                // the access of whoever runs the export.
                var environments = await environmentDocumentStore.AsUserWithAllPermissions().Query()
                    .Select(e => new {Id = e.Id, Name = e.Name})
                    .ToDictionaryAsync(de => de.Id.ToDeploymentEnvironmentId(), de => de.Name, ct);
                var projects = projectDocumentStore.AsUserWithAllPermissions().IdNameMap();
                // Tenants are loaded as whole documents and then reduced to a map from TenantId to
                // name, matching the typed ToNames overload.
                var tenants = await tenantDocumentStore.AsUserWithAllPermissions().WithFullTableCache().Query().ToListAsync(ct);
                var tenantsMap = tenants.ToDictionary(p => p.Id.ToTenantId(), p => p.Name);
                var projectGroups = await projectGroupDocumentStore.Query(QueryOptions.AsUserWithAllPermissions())
                    .AsAsyncEnumerable(ct)
                    .ToDictionaryAsync(p => p.Id, p => p.Name, cancellationToken: ct);

                // The name maps are built first, and the user's configuration permissions are
                // fetched afterwards.
                var permissionSet = GetUserPermissionsConfiguration(userId);
                var records = new List<PermissionExport>();
                // Each entry pairs a permission with its restriction records. Every record keeps
                // its own space id, so one permission granted in two spaces yields two rows.
                permissionSet.SpacePermissions.ForEach(p =>
                {
                    records.AddRange(p.Value.Select(userPermissionsRestriction => new PermissionExport(userPermissionsRestriction.SpaceId,
                                                                                                       p.Key,
                                                                                                       ToNames(
                                                                                                           userPermissionsRestriction.RestrictedToEnvironmentIds,
                                                                                                           environments),
                                                                                                       ToNames(
                                                                                                           userPermissionsRestriction.RestrictedToProjectIds,
                                                                                                           projects),
                                                                                                       ToNames(
                                                                                                           userPermissionsRestriction.RestrictedToTenantIds,
                                                                                                           tenantsMap),
                                                                                                       ToNames(
                                                                                                           userPermissionsRestriction.RestrictedToProjectGroupIds,
                                                                                                           projectGroups)
                    )));
                });
                permissionSet.SystemPermissions.ForEach(p => records.Add(new PermissionExport(null, p, [], [], [], [])));
                return records;
            }, CancellationToken.None, nameof(GetUserPermissionsExport)).AsSync();
        }

        /// <summary>
        /// An id with no entry in the map falls back to the raw id, so unknown items still appear.
        /// Output uses the default string ordering: ids P2 and P1 with map {P1: Web} give P2, Web.
        /// </summary>
        static IEnumerable<string> ToNames(ReferenceCollection ids, Dictionary<string, string> idToNameMap)
        {
            return ids.Select(id => idToNameMap.TryGetValue(id, out var name) ? name : id).OrderBy(x => x);
        }

        /// <summary>
        /// Typed overload for tiny-type ids. The lookup uses the tiny type itself as the key, and
        /// an unmatched id falls back to its Value string before sorting.
        /// </summary>
        static IEnumerable<string> ToNames<TId>(ReferenceCollection<TId> ids, Dictionary<TId, string> idToNameMap) where TId : CaseInsensitiveStringTinyType
        {
            return ids.Select(id => idToNameMap.TryGetValue(id, out var name) ? name : id.Value).OrderBy(x => x);
        }
    }
}
