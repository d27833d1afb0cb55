/*
 * Builds, from a user's scoped roles, one SpacePartitionPermissions per space and one for the
 * system partition, and answers permission queries against them. The constructor copies
 * space-scoped roles that carry system permissions into entries with only a role and team, unions
 * them with the originals and groups everything by SpaceId, a null SpaceId becoming the "system"
 * key. LimitTo picks a single partition's permissions, IsInRole asks every partition, and
 * AuthorizationHash condenses all partitions and their grant scopes into one SHA-1 digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Permissions
{
    public sealed class AllPartitionsPermissionSet : IAllPartitionsPermissionSet
    {
        /// <summary>
        /// Keyed by space id, or by SystemKey for entries whose SpaceId is null; filled once in the
        /// constructor and only read afterwards.
        /// </summary>
        readonly IReadOnlyDictionary<string, SpacePartitionPermissions> permissionsBySpacePartition;
        const string SystemKey = "system";

        public AllPartitionsPermissionSet(IEnumerable<ScopedUserRole> scopedUserRoles,
            IEnumerable<UserRole> roles,
            IEnumerable<Project> projects,
            IEnumerable<Tenant> tenants,
            IPermissionScopes permissionScopes)
        {
            var scopedRoles = scopedUserRoles.ToArray();
            // Both lookups are Lazy, so projects and tenants are enumerated only when a
            // SpacePartitionPermissions first reads them; the tenant ToDictionary throws on
            // duplicate tenant ids.
            var projectIdsByProjectGroup = new Lazy<ILookup<string, string>>(() => projects.ToLookup(p => p.ProjectGroupId, p => p.Id));
            var projectIdsByTenantId = new Lazy<IDictionary<string, ReferenceCollection>>(() => tenants.ToDictionary(t => t.Id, t => t.ProjectIds));
            // Throws on duplicate role ids, and every UserRoleId of a space-scoped role must be
            // present here because the elevation step indexes it directly.
            var userRoleById = roles.ToDictionary(r => r.Id);

            var spaceRolesThatHaveSystemlevelPermissionsAssigned =
                ElevateSpaceScopedRolesToSystemLevel(scopedRoles, userRoleById);

            // Union also drops repeats, as judged by ScopedUserRole's equality.
            var all = scopedRoles.Union(spaceRolesThatHaveSystemlevelPermissionsAssigned);

            permissionsBySpacePartition = PartitionSpacePermissions(
                all,
                permissionScopes,
                userRoleById,
                projectIdsByProjectGroup,
                projectIdsByTenantId
            );
        }

        /// <summary>
        /// Returns a copy of each space-scoped role whose UserRole grants any system permission,
        /// setting only UserRoleId and TeamId, so the copy keeps ScopedUserRole's default SpaceId
        /// and, when that is null, lands in the system partition while the original stays in its
        /// space.
        /// </summary>
        IEnumerable<ScopedUserRole> ElevateSpaceScopedRolesToSystemLevel(ScopedUserRole[] scopedUserRoles, Dictionary<string, UserRole> userRoleById)
        {
            return scopedUserRoles.Where(sur => sur.IsSpaceScoped())
                .Where(sur => userRoleById[sur.UserRoleId].GrantedSystemPermissions.Any())
                .Select(sur => new ScopedUserRole {UserRoleId = sur.UserRoleId, TeamId = sur.TeamId});
        }

        /// <summary>
        /// Groups roles by SpaceId and builds one SpacePartitionPermissions per group, all sharing
        /// the same role dictionary and lazy lookups; a null group key is stored under SystemKey.
        /// </summary>
        Dictionary<string, SpacePartitionPermissions> PartitionSpacePermissions(IEnumerable<ScopedUserRole> scopedUserRoles,
            IPermissionScopes permissionScopes,
            Dictionary<string, UserRole> userRoleById, Lazy<ILookup<string, string>> projectIdsByProjectGroup,
            Lazy<IDictionary<string, ReferenceCollection>> projectIdsByTenantId)
        {
            return scopedUserRoles
                .GroupBy(sur => sur.SpaceId)
                .ToDictionary(
                    group => SpacePartitionKey(group.Key),
                    group => new SpacePartitionPermissions(
                        group.ToArray(),
                        userRoleById,
                        projectIdsByProjectGroup,
                        projectIdsByTenantId,
                        permissionScopes
                    )
                );
        }

        public string AuthorizationHash(string userId)
        {
            // The stream collects a text form of everything written below, and its base64 SHA-1
            // digest changes whenever any written part changes.
            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream))
            using (var hasher = SHA1.Create())
            {
                writer.Write(userId);
                foreach (var spacePartition in permissionsBySpacePartition)
                {
                    writer.Write(spacePartition.Key);
                    foreach (var grants in spacePartition.Value.GetAllGrants())
                    {
                        writer.Write(grants.Key);
                        // For each constrained scope, For yields either a single "*" from its
                        // first callback or the scope's values; Distinct is case-sensitive but
                        // ordering ignores case, so {"B","a"} and {"a"} give "a","B". Partitions
                        // and grant keys are written in their collections' enumeration order.
                        foreach (var element in grants.SelectMany(rg =>
                            rg.ScopesThatAreConstrained.SelectMany(st =>
                                rg.For(st, () => new List<string> {"*"}, rc => rc.ToList()))).Distinct().OrderBy(x => x,
                            StringComparer.OrdinalIgnoreCase))
                        {
                            writer.Write(element);
                        }
                    }
                }

                // Flush pushes buffered text into the stream and resetting Position makes
                // ComputeHash read from the start; without either the digest would cover partial
                // or no data.
                writer.Flush();
                stream.Position = 0;
                return Convert.ToBase64String(hasher.ComputeHash(stream));
            }
        }

        
        /// <summary>
        /// Visit maps a space partition to its space id and any other partition to null, which the
        /// string overload turns into SystemKey.
        /// </summary>
        string SpacePartitionKey(ISpacePartition partition)
        {
            return SpacePartitionKey(partition.Visit(sp => sp.Space.Id, _ => null));
        }

        string SpacePartitionKey(string spaceId)
        {
            return spaceId ?? SystemKey;
        }
        
        public IPermissionSet LimitTo(ISpacePartition partition)
        {
            return new PermissionSet(GetPartitionedPermissions(partition));
        }

        /// <summary>
        /// True when any partition, the system one included, reports the role.
        /// </summary>
        public bool IsInRole(string roleId)
            => permissionsBySpacePartition.Values.Any(spp => spp.IsInRole(roleId));

        SpacePartitionPermissions GetPartitionedPermissions(ISpacePartition partition)
        {
            // A partition with no roles gets NoAccess rather than an exception.
            if (permissionsBySpacePartition.TryGetValue(SpacePartitionKey(partition), out var result))
                return result;
            return SpacePartitionPermissions.NoAccess();
        }

        
    }
}
