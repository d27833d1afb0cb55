/*
 * Pairs a root principal with a permission set already narrowed to one partition. Id and teams
 * come from the root, while every permission and role check goes to the narrowed set.
 * VerifyAuthorizedFor and NotAllowed turn a denial into an OctopusSecurityException.
 * GetRootPrincipal lets callers step back out, for example to narrow to the system partition
 * instead.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class SinglePartitionPrincipal : ISinglePartitionPrincipal
    {
        private readonly IOctopusPrincipalInternal rootPrincipal;
        private readonly IPermissionSet permissionSet;
        private readonly ILog log = Log.Octopus();

        public SinglePartitionPrincipal(IOctopusPrincipalInternal rootPrincipal, IPermissionSet permissionSet)
        {
            this.rootPrincipal = rootPrincipal;
            this.permissionSet = permissionSet;
        }

        public string Id => rootPrincipal.Id;
        public IList<string> GetTeams()
        {
            return rootPrincipal.GetTeams();
        }

        public bool HasAnyPermissions()
        {
            return permissionSet.HasAnyPermissions();
        }

        public IEnumerable<RestrictedGrant> GetRestrictions(Permission permission)
        {
            return permissionSet.GetRestrictionsFor(permission);
        }

        public AuthorizationResult CheckAuthorizedFor(Permission permission, params string[] documentIds)
        {
            return permissionSet.CheckAuthorized(permission, documentIds);
        }

        public bool IsAuthorizedFor(Permission permission, params string[] documentIds)
        {
            // Shares CheckAuthorizedFor with VerifyAuthorizedFor, so both always agree on whether
            // access is granted.
            return CheckAuthorizedFor(permission, documentIds).IsAuthorized;
        }

        public void VerifyAuthorizedFor(Permission permission, params string[] documentIds)
        {
            var authorized = CheckAuthorizedFor(permission, documentIds);
            if (!authorized.IsAuthorized)
            {
                // Logs the denial at verbose level with the help text, then NotAllowed throws.
                // This method therefore returns only when access is authorized.
                log.Verbose(string.Format("Denying user {0} permission {1} for {2}: {3}", Id, permission, string.Join(", ", documentIds.NotNullOrWhiteSpace()), authorized.HelpText));
                NotAllowed(permission, authorized.HelpText);
            }
        }

        public AuthorizationResult HasPermission(Permission permission)
        {
            // Permission.None is granted without consulting the set. Any other permission is
            // checked against the wildcard Ids for projects, environments, tenants and project
            // groups rather than against specific documents.
            if (permission == Permission.None) return new AuthorizationResult(true, null);
            return CheckAuthorizedFor(permission, "projects-*", "environments-*", "tenants-*", "projectgroups-*");
        }

        public void NotAllowed(Permission permission, string helpText = null)
        {
            // Always throws, carrying the permission and the optional help text.
            throw new OctopusSecurityException(permission, helpText);
        }

        public IOctopusPrincipalInternal GetRootPrincipal()
        {
            return rootPrincipal;
        }

        public bool IsInRole(string roleId)
        {
            // Uses the narrowed set, so the answer may differ from the root principal's IsInRole,
            // which checks all partitions.
            return permissionSet.IsInRole(roleId);
        }
    }
}
