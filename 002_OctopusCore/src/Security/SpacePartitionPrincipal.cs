/*
 * Pairs a root principal with the permission set narrowed to one space. Permission, role and
 * restriction questions are answered from that narrowed set, while the id, teams and system-user
 * status come from the root. The switch methods let a caller move to another space or to the
 * system partition while keeping the root. Each switch returns a new principal and leaves this one
 * unchanged.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using AuthorizationResult = CalvaDor.Extensibility.Authentication.HostServices.AuthorizationResult;

namespace Octopus.Core.Security
{
    public class SpacePartitionPrincipal : ISpacePartitionPrincipal
    {
        readonly IOctopusPrincipalInternal rootPrincipal;
        readonly ISpacePartitionPermissionSet permissionSet;
        readonly IPermissionScopes permissionScopes;

        public SpacePartitionPrincipal(IOctopusPrincipalInternal rootPrincipal, ISpacePartitionPermissionSet permissionSet, IPermissionScopes permissionScopes)
        {
            this.rootPrincipal = rootPrincipal;
            this.permissionSet = permissionSet;
            this.permissionScopes = permissionScopes;
        }

        /// <summary>
        /// A new query builder is made on every read, bound to this space's permission set and the
        /// shared scope lookup.
        /// </summary>
        public PermissionsQueryBuilder When { get => new PermissionsQueryBuilder(permissionScopes, permissionSet); }

        public string Id => rootPrincipal.Id;

        public bool HasAnyPermissions()
        {
            return permissionSet.HasAnyPermissions();
        }

        public IEnumerable<RestrictedGrant> GetRestrictions(Permission permission)
        {
            return permissionSet.GetRestrictionsFor(permission);
        }

        /// <summary>
        /// Narrows from the root's full permission set, not from this principal's set, so moving
        /// from one space to another does not carry over the first space's limits.
        /// </summary>
        public ISpacePartitionPrincipal SwitchToSpacePrincipal(SpaceId spaceId)
        {
            return new SpacePartitionPrincipal(rootPrincipal, rootPrincipal.PermissionSet.LimitToSpace(spaceId), permissionScopes);
        }

        public ISystemPartitionPrincipal SwitchToSystemPrincipal()
        {
            return new SystemPartitionPrincipal(rootPrincipal, rootPrincipal.PermissionSet.LimitToSystem(), permissionScopes);
        }

        public AuthorizationResult IsSystemRunner()
        {
            // Only the root's system-user flag counts here, so permissions held in this space
            // never make a caller a system runner.
            if (!rootPrincipal.IsSystemUser)
            {
                return new AuthorizationResult(false, new Lazy<string>(() => "This action requires system level permissions"));
            }

            return new AuthorizationResult(true);
        }

        public bool IsImpersonatedUserWithAllPermissions()
        {
            return rootPrincipal.IsImpersonatedUserWithAllPermissions();
        }

        public bool IsInRole(string roleId)
        {
            return permissionSet.IsInRole(roleId);
        }

        public IList<string> GetTeams()
        {
            return rootPrincipal.GetTeams();
        }
    }
}
