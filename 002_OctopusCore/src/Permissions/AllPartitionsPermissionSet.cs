/*
 * Builds a user's permissions as one partition per space plus one system-wide partition, and
 * answers role checks and hashing over them. Create turns scoped user roles into these partitions.
 * Space-scoped roles whose role grants system permissions are also copied without a space, so
 * those permissions reach the system partition. Project-group, tenant and ephemeral-environment
 * lookups are wrapped in Lazy, so they are built only if a space partition reads them.
 * AuthorizationHash digests the user id and each partition's contribution into one SHA-1 Base64
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Permissions
{
    public sealed class AllPartitionsPermissionSet : IAllPartitionsPermissionSet
    {
        /// <summary>
        /// Holds only spaces that had at least one scoped role; any other space is answered by
        /// GetPartitionedPermissions with a no-access set.
        /// </summary>
        readonly IReadOnlyDictionary<SpaceId, ISpacePartitionPermissionSet> permissionsBySpacePartition;
        readonly ISystemPartitionPermissionSet systemPermissions;

        public AllPartitionsPermissionSet(
            IReadOnlyDictionary<SpaceId, ISpacePartitionPermissionSet> permissionsBySpacePartition,
            ISystemPartitionPermissionSet systemPermissions)
        {
            this.permissionsBySpacePartition = permissionsBySpacePartition;
            this.systemPermissions = systemPermissions;
        }

        /// <summary>
        /// The hash input is the user id, then each space key followed by that partition's
        /// contribution, then the literal "system" and the system partition's contribution, so a
        /// change in any partition changes the result.
        /// </summary>
        public string AuthorizationHash(string userId)
        {
            using var buffer = new MemoryStream();
            using var writer = new StreamWriter(buffer);
            using var sha1 = SHA1.Create();

            writer.Write(userId);

            foreach (var item in permissionsBySpacePartition)
            {
                writer.Write(item.Key);
                item.Value.ContributeToAuthorizationHash(writer);
            }

            writer.Write("system");
            systemPermissions.ContributeToAuthorizationHash(writer);

            // StreamWriter buffers its text, so without Flush the stream could be incomplete and
            // the hash would cover partial data; the position is reset because ComputeHash reads
            // from the current position.
            writer.Flush();
            buffer.Position = 0;

            return Convert.ToBase64String(sha1.ComputeHash(buffer));
        }

        public ISpacePartitionPermissionSet LimitToSpace(SpaceId spaceId)
        {
            return GetPartitionedPermissions(spaceId);
        }

        public ISystemPartitionPermissionSet LimitToSystem()
        {
            return systemPermissions;
        }

        /// <summary>
        /// True if the role is held in any single space or at system level, so a role granted in
        /// one space counts for the whole set.
        /// </summary>
        public bool IsInRole(string roleId) =>
            permissionsBySpacePartition.Values.Any(spp => spp.IsInRole(roleId)) ||
            systemPermissions.IsInRole(roleId);

        /// <summary>
        /// An unknown space yields a fresh NoAccess set rather than null or an exception, so
        /// callers can query any space id.
        /// </summary>
        ISpacePartitionPermissionSet GetPartitionedPermissions(SpaceId spaceId)
        {
            if (!permissionsBySpacePartition.TryGetValue(spaceId, out var permissions))
            {
                var empty = SpacePartitionPermissionSet.NoAccess();
                return empty;
            }

            return permissions;
        }

        public static AllPartitionsPermissionSet Create(
            IEnumerable<ScopedUserRole> scopedUserRoles,
            IEnumerable<UserRole> roles,
            IEnumerable<Project> projects,
            IEnumerable<Tenant> tenants,
            IEnumerable<EphemeralDeploymentEnvironment> ephemeralEnvironments,
            IPermissionScopes permissionScopes)
        {
            // Materialized once because the roles are enumerated several times: by the elevation
            // step, the Union and both partition builders.
            var scopedUserRolesArray = scopedUserRoles.ToArray();
            var projectIdsByProjectGroup = new Lazy<ILookup<ProjectGroupId, ProjectId>>(() =>
                projects.ToLookup(p => p.ProjectGroupId.ToProjectGroupId(), p => p.Id.ToProjectId())
            );
            var projectIdsByTenantId = new Lazy<IDictionary<TenantId, ReferenceCollection<ProjectId>>>(() => tenants.ToDictionary(t => t.Id.ToTenantId(), t => t.GetConnectedProjectIds().ToReferenceCollection()));
            var ephemeralEnvironmentIdsByParentEnvironment = new Lazy<ILookup<CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId, CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId>>(() => ephemeralEnvironments.ToLookup(e => e.ParentEnvironmentId.ToDeploymentEnvironmentId(), e => e.Id.ToDeploymentEnvironmentId()));
            // ToDictionary throws on a duplicate role id. Later indexer lookups throw if a scoped
            // role names a role id missing from this list.
            var userRoleById = roles.ToDictionary(r => r.Id.ToUserRoleId());
            var elevated = ElevateSpaceScopedRolesToSystemLevel(scopedUserRolesArray, userRoleById);
            // Elevated copies carry a null SpaceId, so after the Union they feed only
            // CreateSystemPermissions, while the originals still feed their own space partition.
            var scopedRoles = scopedUserRolesArray.Union(elevated).ToArray();
            var spacePartitions = PartitionSpacePermissions(scopedRoles, permissionScopes, userRoleById, projectIdsByProjectGroup, projectIdsByTenantId, ephemeralEnvironmentIdsByParentEnvironment);
            var systemPartition = CreateSystemPermissions(scopedRoles, userRoleById);
            return new AllPartitionsPermissionSet(spacePartitions, systemPartition);
        }

        static ISystemPartitionPermissionSet CreateSystemPermissions(IEnumerable<ScopedUserRole> scopedUserRoles, IReadOnlyDictionary<Model.Projects.UserRoleId, UserRole> userRoleById)
        {
            // Only entries with no space count here, including elevated copies. Distinct means a
            // role held through several teams is resolved once.
            var distinctRoleIds = scopedUserRoles.Where(sur => sur.SpaceId == null).Select(sur => sur.UserRoleId.ToUserRoleId()).Distinct();
            var distinctRoles = distinctRoleIds.Select(urId => userRoleById[urId]).ToArray();
            var permissions = distinctRoles.SelectMany(ur => ur.GetSystemPermissions()).Distinct();
            // The roles are passed along with the merged permissions, which lets IsInRole on the
            // system partition see every system-level role.
            var systemPartition = new SystemPartitionPermissionSet(permissions, distinctRoles);
            return systemPartition;
        }

        static IReadOnlyDictionary<SpaceId, ISpacePartitionPermissionSet> PartitionSpacePermissions(
            IEnumerable<ScopedUserRole> scopedUserRoles,
            IPermissionScopes permissionScopes,
            Dictionary<Model.Projects.UserRoleId, UserRole> userRoleById,
            Lazy<ILookup<ProjectGroupId, ProjectId>> projectIdsByProjectGroup,
            Lazy<IDictionary<TenantId, ReferenceCollection<ProjectId>>> projectIdsByTenantId,
            Lazy<ILookup<CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId, CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId>> ephemeralEnvironmentIdsByParentEnvironment)
        {
            // Null-space entries are excluded because they belong to the system partition. Each
            // remaining group becomes exactly one space partition.
            var roleGroupsBySpace = scopedUserRoles.Where(sur => sur.SpaceId != null).GroupBy(sur => sur.SpaceId);

            var roleSetsByPartition = roleGroupsBySpace.ToDictionary(
                group => group.Key,
                group => (ISpacePartitionPermissionSet)SpacePartitionPermissionSet.Create(group.ToArray(), userRoleById, projectIdsByProjectGroup, projectIdsByTenantId, ephemeralEnvironmentIdsByParentEnvironment, permissionScopes));

            return roleSetsByPartition;
        }

        static IEnumerable<ScopedUserRole> ElevateSpaceScopedRolesToSystemLevel(ScopedUserRole[] scopedUserRoles, IReadOnlyDictionary<Model.Projects.UserRoleId, UserRole> userRoleById)
        {
            // For example, a role assigned to a team in space S whose role has any granted system
            // permission yields a new entry with the same Id, UserRoleId and TeamId but a null
            // space. Roles with no system permissions are not copied.
            return scopedUserRoles
                .Where(sur => sur.IsSpaceScoped())
                .Where(sur => userRoleById[sur.UserRoleId.ToUserRoleId()].GrantedSystemPermissions.Any())
                .Select(sur => new ScopedUserRole(sur.Id, null, sur.UserRoleId, sur.TeamId.ToTeamId()));
        }
    }
}
