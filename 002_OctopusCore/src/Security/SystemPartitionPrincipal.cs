/*
 * Pairs a root principal with the permission set limited to the system partition and checks
 * system-level permissions against it. A failed check returns an authorization result whose
 * explanation is only built when it is read. Switching partitions always narrows again from the
 * root's full set, the same way the space-partition principal does. This lets one principal move
 * between partitions without carrying over limits from the one it came from.
 */
using System.Text;
using Octopus.Core.Model.Users;
using Octopus.Core.Permissions;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;
using AuthorizationResult = CalvaDor.Extensibility.Authentication.HostServices.AuthorizationResult;

namespace Octopus.Core.Security
{
    public class SystemPartitionPrincipal : ISystemPartitionPrincipal
    {
        readonly IOctopusPrincipalInternal rootPrincipal;
        readonly ISystemPartitionPermissionSet permissionSet;
        readonly IPermissionScopes permissionScopes;

        public SystemPartitionPrincipal(IOctopusPrincipalInternal rootPrincipal, ISystemPartitionPermissionSet permissionSet, IPermissionScopes permissionScopes)
        {
            this.rootPrincipal = rootPrincipal;
            this.permissionSet = permissionSet;
            this.permissionScopes = permissionScopes;
        }
        public string Id => rootPrincipal.Id;

        public ISpacePartitionPrincipal SwitchToSpacePrincipal(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId)
        {
            return new SpacePartitionPrincipal(rootPrincipal, rootPrincipal.PermissionSet.LimitToSpace(spaceId), permissionScopes);
        }

        public ISystemPartitionPrincipal SwitchToSystemPrincipal()
        {
            return new SystemPartitionPrincipal(rootPrincipal, rootPrincipal.PermissionSet.LimitToSystem(), permissionScopes);
        }

        public AuthorizationResult HasSystemPermission(Permission permission)
        {
            // Checking a permission that cannot apply at system level is treated as a programming
            // error, so it throws instead of returning a denial.
            if (!permission.CanApplyAtSystemLevel())
            {
                throw new System.Exception($"Attempted to check that the principal has the space permission {permission:G} within a system partition");
            }

            if (!permissionSet.HasPermission(permission))
            {
                // The Lazy defers building the help text until a caller reads the reason, so a
                // denial whose reason is never read does no string work.
                return new AuthorizationResult(false, new System.Lazy<string>(() => GetPermissionHelp(permission)));
            }

            return new AuthorizationResult(true);
        }

        public AuthorizationResult IsSystemRunner()
        {
            // System-runner status depends only on the root being the system user, not on any
            // permission held in this partition.
            if (!rootPrincipal.IsSystemUser)
            {
                return new AuthorizationResult(false, new System.Lazy<string>(() => "This action requires system level permissions"));
            }

            return new AuthorizationResult(true);
        }

        public bool IsImpersonatedUserWithAllPermissions()
        {
            return rootPrincipal.IsImpersonatedUserWithAllPermissions();
        }

        /// <summary>
        /// Turns the permission's description into a sentence by lowercasing its first character.
        /// For example, a description such as "View users" becomes "This action requires permission
        /// to view users." An empty description would throw at the index.
        /// </summary>
        static string GetPermissionHelp(Permission permission)
        {
            var sb = new StringBuilder();
            var description = PermissionInfo.GetDescription(permission);
            description = char.ToLowerInvariant(description[0]) + description.Substring(1);
            sb.AppendFormat("This action requires permission to {0}.", description);
            return sb.ToString();
        }
    }
}
