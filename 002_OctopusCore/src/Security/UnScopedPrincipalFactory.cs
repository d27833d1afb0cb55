/*
 * Builds principals that are not tied to a signed-in user. A system administrator and a system
 * runner both hold every permission; they are made once in the constructor and reused.
 * Single-purpose principals are made on each call from a chosen list of permissions. Each list is
 * split into a system-level set and a space-level set, and the same space-level permissions are
 * given for whatever space is asked for. Space grants are built from unrestricted grant types for
 * each scope the permission supports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Octopus.Core.Model.Users;
using Octopus.Core.Permissions;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Security
{
    public class UnScopedPrincipalFactory : IUnScopedPrincipalFactory
    {
        public const string AuthProcessorId = "AuthProcessor";
        public const string ImpersonatedSystemAdminId = "ImpersonatedSystemAdmin";
        public const string GrpcClientId = "GrpcClient";

        readonly IPermissionScopes permissionScopes;

        /// <summary>
        /// Every value of the Permission enum, read once when the type is initialized; both
        /// all-powerful principals are built from it.
        /// </summary>
        static readonly Permission[] AllPermissions = Enum.GetValues(typeof(Permission)).Cast<Permission>().ToArray();

        readonly IOctopusPrincipalInternal systemAdmin;
        readonly IOctopusPrincipalInternal systemRunner;

        public UnScopedPrincipalFactory(IPermissionScopes permissionScopes)
        {
            this.permissionScopes = permissionScopes;
            // The impersonated administrator is a single-purpose principal given a copy of the
            // array. The runner below is built from the system user itself instead.
            systemAdmin = CreateSinglePurpose(ImpersonatedSystemAdminId, AllPermissions.ToArray());
            systemRunner = OctopusPrincipal.CreateFrom(
                User.SystemUser,
                ToPermissionSet(AllPermissions),
                AuthenticationSourceDescriptor.None("System account used to execute work in the background."),
                new ReferenceCollection());
        }

        public IOctopusPrincipalInternal SystemAdmin() => systemAdmin;

        public IOctopusPrincipalInternal SystemRunner() => systemRunner;

        public IOctopusPrincipalInternal AuthProcessor()
        {
            return CreateSinglePurpose(AuthProcessorId,
                Permission.UserView,
                Permission.UserEdit,
                Permission.TeamView,
                Permission.TeamEdit,
                Permission.EventView,
                Permission.UserInvite,
                Permission.AdministerSystem);
        }

        public IOctopusPrincipalInternal GrpcClientAuthProcessor()
        {
            // Uses the same purpose id as AuthProcessor but an empty permission list, so this
            // principal holds no permissions in any partition.
            return CreateSinglePurpose(AuthProcessorId);
        }

        public IOctopusPrincipalInternal GrpcClient(Permission[] permissions)
        {
            return CreateSinglePurpose(GrpcClientId, permissions);
        }

        public IOctopusPrincipalInternal CreateSinglePurpose(string purpose, params Permission[] permissions)
        {
            var permissionSet = ToPermissionSet(permissions);
            return OctopusPrincipal.CreateSinglePurpose(purpose, permissionSet);
        }

        /// <summary>
        /// A permission goes into each set whose level it can apply at. One that applies at both
        /// levels lands in both, and one that applies at neither is dropped. The lambda ignores the
        /// space id, so each LimitToSpace call builds a new set from the same deferred filter.
        /// </summary>
        IAllPartitionsPermissionSet ToPermissionSet(Permission[] permissions)
        {
            var systemPermissions = permissions.Where(p => p.CanApplyAtSystemLevel());
            var spacePermissions = permissions.Where(p => p.CanApplyAtSpaceLevel());
            return new CustomAllPartitionsPermissionsSet(
                _ => new CustomPermissionSet(spacePermissions, permissionScopes),
                new SystemPartitionPermissionSet(systemPermissions, Array.Empty<UserRole>()));
        }

        class CustomPermissionSet : ISpacePartitionPermissionSet
        {
            readonly IPermissionScopes scopes;
            readonly HashSet<Permission> permissions;

            public CustomPermissionSet(IEnumerable<Permission> permissions, IPermissionScopes scopes)
            {
                this.scopes = scopes;
                this.permissions = permissions.ToHashSet();
            }

            /// <summary>
            /// Yields one grant when the permission is held and nothing otherwise, so callers see
            /// an empty sequence for a missing permission.
            /// </summary>
            public IEnumerable<RestrictedGrant> GetRestrictionsFor(Permission permission)
            {
                if (permissions.Contains(permission))
                {
                    yield return CreateUnrestrictedGrant(permission);
                }
            }

            public void ContributeToAuthorizationHash(StreamWriter writer)
            {
                writer.Write("CustomPermissionsSet");
                foreach (var permission in permissions)
                {
                    writer.Write(permission);
                }
            }

            RestrictedGrant CreateUnrestrictedGrant(Permission permission)
            {
                // Only the scope types that the permission supports get a grant; the rest stay
                // null. For example, a permission scoped to projects and environments only gets
                // project and environment grants, with null project group and tenant grants.
                var scopeTypes = scopes.GetScopeTypesFor(permission).ToList();
                IGrantForSpecificScope<Model.Projects.Project> ProjectGrant()
                    => scopeTypes.Contains(PermissionScopeType.Projects) ? new UnrestrictedGrantForSpecificScope<Model.Projects.Project>() : null;
                IGrantForSpecificScope<Model.Projects.ProjectGroup> ProjectGroupGrant()
                    => scopeTypes.Contains(PermissionScopeType.ProjectGroups) ? new UnrestrictedGrantForSpecificScope<Model.Projects.ProjectGroup>() : null;
                IGrantForSpecificScope<Model.Environments.StaticDeploymentEnvironment> EnvironmentGrant()
                    => scopeTypes.Contains(PermissionScopeType.Environments) ? new UnrestrictedGrantForSpecificScope<Model.Environments.StaticDeploymentEnvironment>() : null;
                IGrantForSpecificScope<Model.Tenants.Tenant> TenantGrant()
                    => scopeTypes.Contains(PermissionScopeType.Tenants) ? new UnrestrictedGrantForSpecificScope<Model.Tenants.Tenant>() : null;

                return new RestrictedGrant(ProjectGrant(), ProjectGroupGrant(), EnvironmentGrant(), TenantGrant());
            }

            public bool HasAnyPermissions() => permissions.Any();
            public bool IsInRole(string roleId)
            {
                // This set is built from bare permissions with no roles, so it never reports role
                // membership.
                return false;
            }
        }
        
        class CustomAllPartitionsPermissionsSet : IAllPartitionsPermissionSet
        {
            readonly Func<SpaceId, ISpacePartitionPermissionSet> getPermissionSet;
            readonly ISystemPartitionPermissionSet systemPermissionSet;

            public CustomAllPartitionsPermissionsSet(Func<SpaceId, ISpacePartitionPermissionSet> getPermissionSet, ISystemPartitionPermissionSet systemPermissionSet)
            {
                this.getPermissionSet = getPermissionSet;
                this.systemPermissionSet = systemPermissionSet;
            }

            /// <summary>
            /// The hash covers only the user id. The id is written as text and flushed so the
            /// writer's buffered characters reach the stream. The stream is then rewound to the
            /// start, and its SHA-1 digest is returned as Base64.
            /// </summary>
            public string AuthorizationHash(string userId)
            {
                using (var stream = new MemoryStream())
                using (var writer = new StreamWriter(stream))
                using (var sha = SHA1.Create())
                {
                    writer.Write(userId);
                    writer.Flush();
                    stream.Position = 0;
                    return Convert.ToBase64String(sha.ComputeHash(stream));
                }
            }
            public ISpacePartitionPermissionSet LimitToSpace(SpaceId spaceId)
            {
                return getPermissionSet(spaceId);
            }

            public ISystemPartitionPermissionSet LimitToSystem()
            {
                return systemPermissionSet;
            }

            public bool IsInRole(string roleId)
            {
                return false;
            }
        }
    }
}
