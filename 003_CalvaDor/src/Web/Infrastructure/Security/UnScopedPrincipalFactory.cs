/*
 * Builds in-process principals that carry fixed permission sets instead of team grants: an
 * impersonated system admin, the system runner, an environment viewer, an auth processor, or any
 * named single-purpose set. Each set is wrapped so that every space partition returns the same
 * grants, and each granted permission is unrestricted by scope. The authorization hash is derived
 * from the user Id only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CalvaDor.MessageContracts;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class UnScopedPrincipalFactory : IUnScopedPrincipalFactory
    {
        public static string AuthProcessorId = "AuthProcessor";
        public static string EnvironmentViewerId = "EnvironmentViewer";
        public static string ImpersonatedSystemAdminId = "ImpersonatedSystemAdmin";
        
        private readonly Permission[] allPermissions;

        public UnScopedPrincipalFactory()
        {
            // Takes every defined Permission value except default(Permission).
            this.allPermissions = Enum.GetValues(typeof(Permission)).Cast<Permission>()
                .Except(new[]
                {
                    default(Permission)
                }).ToArray();
        }

        /// <summary>
        /// Holds every permission except SystemRunner.
        /// </summary>
        public IOctopusPrincipalInternal SystemAdmin()
        {
            // return a non system admin with all the permissions of a system admin.
            return CreateSinglePurpose(ImpersonatedSystemAdminId, 
                allPermissions.Where(p => p != Permission.SystemRunner).ToArray());
        }

        public IOctopusPrincipalInternal SystemRunner()
        {
            return CreateSystemRunner();
        }

        public IOctopusPrincipalInternal EnvironmentViewer()
        {
            return CreateSinglePurpose(EnvironmentViewerId, Permission.EnvironmentView);
        }

        public IOctopusPrincipalInternal AuthProcessor()
        {
            // This principal holds SystemAdministrator in addition to the listed view permissions.
            return CreateSinglePurpose(AuthProcessorId, 
                Permission.ServerStatusView,
                Permission.ProjectGroupViewAll,
                Permission.LibraryVariableSetSummaryViewAll,
                Permission.ProjectViewAll,
                Permission.NotificationSubscriptionView,
                Permission.SystemAdministrator);
        }

        public IOctopusPrincipalInternal CreateSinglePurpose(string purpose, params Permission[] permissions)
        {
            var perms = ToPermissionSet(permissions);
            return OctopusPrincipal.CreateSinglePurpose(purpose, perms);
        }

        /// <summary>
        /// The only principal built from a user here: the system user with all permissions, no
        /// teams and no references.
        /// </summary>
        private IOctopusPrincipalInternal CreateSystemRunner()
        {
            return OctopusPrincipal.CreateFrom(User.SystemUser, 
                new List<string>(),
                ToPermissionSet(allPermissions),
                AuthenticationSourceDescriptor.None("System account used to execute work in the background."),
                new ReferenceCollection());
        }

        IAllPartitionsPermissionSet ToPermissionSet(Permission[] permissions)
        {
            // The lambda ignores the partition, so LimitTo returns an equal grant set for every
            // space.
            return new CustomAllPartitionsPermissionsSet(_ => new CustomPermissionSet(permissions));
        }

        class CustomPermissionSet : IPermissionSet
        {
            private readonly System.Collections.Generic.HashSet<Permission> permissions;

            public CustomPermissionSet(params Permission[] permissions)
            {
                this.permissions = permissions.ToHashSet();
            }

            /// <summary>
            /// The document Ids are ignored, and the result depends only on whether the permission
            /// is in the set.
            /// </summary>
            public AuthorizationResult CheckAuthorized(Permission permission, string[] documentIds)
            {
                if (!permissions.Contains(permission))
                    return new AuthorizationResult(false, null);
                return new AuthorizationResult(true, null);
            }

            public System.Collections.Generic.IEnumerable<RestrictedGrant> GetRestrictionsFor(Permission permission)
            {
                // A held permission yields one grant unrestricted in all four scopes, and one that
                // is not held yields nothing.
                if (permissions.Contains(permission))
                    yield return new RestrictedGrant(new UnrestrictedGrantScope(), new UnrestrictedGrantScope(), new UnrestrictedGrantScope(), new UnrestrictedGrantScope());
            }

            public bool HasAnyPermissions()
            {
                return permissions.Any();
            }

            public bool IsInRole(string roleId)
            {
                return false;
            }
        }

        class CustomAllPartitionsPermissionsSet : IAllPartitionsPermissionSet
        {
            private readonly System.Func<Core.Spaces.ISpacePartition, IPermissionSet> getPermissionSet;

            public CustomAllPartitionsPermissionsSet(System.Func<Core.Spaces.ISpacePartition, IPermissionSet> getPermissionSet)
            {
                this.getPermissionSet = getPermissionSet;
            }

            /// <summary>
            /// Writes the user Id through a StreamWriter with its default UTF-8 encoding, hashes
            /// the bytes with SHA-1 and Base64-encodes the 20-byte digest into 28 characters, so
            /// principals sharing a user Id share a hash whatever their permissions.
            /// </summary>
            public string AuthorizationHash(string userId)
            {
                using (var ms = new MemoryStream())
                using (var sw = new StreamWriter(ms))
                using (var sha1 = SHA1.Create())
                {
                    sw.Write(userId);
                    sw.Flush();
                    // ComputeHash reads from the current position, so without rewinding it would
                    // start after the written bytes.
                    ms.Position = 0;
                    return Convert.ToBase64String(sha1.ComputeHash(ms));
                }
            }

            public IPermissionSet LimitTo(Core.Spaces.ISpacePartition partition)
            {
                return getPermissionSet(partition);
            }

            /// <summary>
            /// Role checks always fail because these principals get no roles.
            /// </summary>
            public bool IsInRole(string roleId)
            {
                return false;
            }
        }
    }
}
